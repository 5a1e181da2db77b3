namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// The attribute keys of the SLICE recorders, and the data types their values travel as.
    /// Every key is a u16 on the wire. Names for one attribute share one value. The comment on
    /// each key gives the type its value is stored and answered as (callers unbox it as that
    /// type).
    /// </summary>
    public class AttributeTypes
    {
        /// <summary>
        /// The type tag of an attribute value on the wire (the value's TypeCode; 0x80 marks an
        /// array). Names for one type share one value.
        /// </summary>
        public enum AttributeDataTypes : byte
        {
            Boolean = 3,
            Char = 4,
            Int8 = 5,
            UInt8 = 6,
            Int16 = 7,
            UInt16 = 8,
            Int32 = 9,
            UInt32 = 10,
            Int64 = 11,
            UInt64 = 12,
            Float32 = 13,
            IEEEFloat32 = Float32,
            Double = 14,
            String = 18,
            Utf8 = String,
            Array = 0x80,
            BinaryData = Array | UInt8
        }

        #region System attributes

        /// <summary>
        /// Keys of the recorder's system attribute store (QuerySystemAttribute,
        /// SetSystemAttribute, device 0). One key space with SystemAttributesSLICE2.
        /// </summary>
        public enum SystemAttributes : ushort
        {
            /// <summary>String: the recorder's serial number.</summary>
            SerialNumber = 1,

            /// <summary>UInt16: how many events the recorder holds.</summary>
            EventsStored = 2,

            /// <summary>UInt8: how many events an auto-arm may record.</summary>
            MaxNumberEvents = 3,

            /// <summary>UInt8: 1 while auto-arm is on, 0 off.</summary>
            AutoArm = 4,

            /// <summary>UInt16: the diagnostics an auto-arm runs before it arms.</summary>
            ArmDiagnosticsLevel = 5,

            /// <summary>UInt8: auto-arm state: 0 idle, 1 armed or recording, 2 a recording finished.</summary>
            Trigger = 6,

            /// <summary>UInt16: the CommandPacketBase.CommandStatus the last auto-arm recording ended with.</summary>
            LastRecording = 7,

            /// <summary>UInt8: 1 when the start-record line is active low.</summary>
            InvertStart = 8,
            StartInversion = InvertStart,

            /// <summary>UInt8: 1 when the trigger line is active low.</summary>
            InvertTrigger = 9,
            TriggerInversion = InvertTrigger,

            /// <summary>UInt64: the sample store's size, in samples.</summary>
            MaxSamplesEventStoreSize = 10,

            /// <summary>UInt64: the part of the sample store kept for attributes, in samples.</summary>
            TotalAttributeStoreSegmentCount = 11,

            /// <summary>UInt32: when a device file header was last written (seconds since 1970, UTC).</summary>
            HeaderVersionTime = 12,

            /// <summary>UInt8: 0 idle, 1 busy storing.</summary>
            SystemState = 13
        }

        /// <summary>
        /// System keys of the SLICE2 generation and later (QuerySystemAttributeSLICE2,
        /// SetSystemAttributeSLICE2); same store and key space as SystemAttributes.
        /// </summary>
        public enum SystemAttributesSLICE2 : ushort
        {
            /// <summary>UInt8: how many stacked modules the recorder uses.</summary>
            MaxModuleCount = 100,
            MaxModuleCountRep = MaxModuleCount,
            MAX_CHANNEL_MODULES = MaxModuleCount,
            MAX_NUMBER_OF_MODULES = MaxModuleCount,
            NUMBER_OF_MODULES_ENABLED = MaxModuleCount,
            REQUIRED_MODULES = MaxModuleCount,

            /// <summary>UInt8: the base unit type (0 SLICE PRO SIM, 6 SLICE6, 7 SLICE6DB, 8 SLICE6 AIR, 10 TSR AIR, 14 SLICE TC, ...).</summary>
            BaseUnitType = 101,
            BaseType = BaseUnitType,

            /// <summary>UInt8: the hardware revision.</summary>
            HWRevision = 102,

            /// <summary>UInt8: the SLICE PRO generation (0 GEN2, 1 GEN3, 2 REV C).</summary>
            SliceproGenerationInstalled = 103
        }

        // The per-family system key types below are browsed by the maintenance utility: the
        // recorder lists its keys (QuerySystemAttributeKeys) and each is cast to the family's
        // type, so they name no keys of their own. Their values are those of SystemAttributes
        // and SystemAttributesSLICE2.

        /// <summary>System keys as a SLICE6 lists them.</summary>
        public enum SystemAttributesSLICE6 : ushort
        {
        }

        /// <summary>System keys as a SLICE6 AIR lists them.</summary>
        public enum SystemAttributesSLICE6AIR : ushort
        {
        }

        /// <summary>System keys as a SLICE6 ABR lists them.</summary>
        public enum SystemAttributesSLICE6ABR : ushort
        {
        }

        /// <summary>System keys as a SLICE TC lists them.</summary>
        public enum SystemAttributesSLICETC : ushort
        {
        }

        /// <summary>System keys as a TSR AIR lists them.</summary>
        public enum SystemAttributesTSRAIR : ushort
        {
        }

        /// <summary>System keys as a SLICE6 DB lists them.</summary>
        public enum SystemAttributesSLICE6DB : ushort
        {
        }

        /// <summary>System keys as a SLICE6 DB3 lists them.</summary>
        public enum SystemAttributesSLICE6DB3 : ushort
        {
        }

        /// <summary>System keys as a power unit lists them.</summary>
        public enum SystemAttributesPowerPro : ushort
        {
        }

        /// <summary>System keys as a SLICE PRO DB lists them.</summary>
        public enum SystemAttributesSLICEPRODB : ushort
        {
        }

        #endregion

        #region Module attributes

        // Module attribute stores are per module (QueryModuleAttribute, SetModuleAttribute, the
        // module's device id). Every module kind shares these keys; the maintenance utility tries
        // each key of a type against a module, so each type lists all of them.

        /// <summary>
        /// Keys of a bridge module's attribute store.
        /// </summary>
        public enum SystemAttributes_Bridge : ushort
        {
            /// <summary>Float32: the highest anti-alias filter frequency the module offers, in kHz.</summary>
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,

            /// <summary>UInt16: the TEDS read threshold.</summary>
            TEDSHighThreshold = 2,

            /// <summary>UInt16: 1 when TEDS reads on the high level.</summary>
            TEDSHighLow = 3,

            /// <summary>UInt16: 1 when TEDS reads on the rising edge.</summary>
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of an IEPE module's attribute store (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_IEPE : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a SLICE6 bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_BridgeSlice6 : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a SLICE6 ABR bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_BridgeSlice6ABR : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a SLICE6 AIR bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_BridgeSlice6Air : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a SLICE TC bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_BridgeSTC : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a TSR AIR bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_BridgeTSRAir : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a SLICE2 bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_Bridge_SLICE2 : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a third-generation SLICE2 bridge module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_Bridge_SLICE2_GEN3 : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        /// <summary>Keys of a TOM module (values as SystemAttributes_Bridge).</summary>
        public enum SystemAttributes_Bridge_SLICE_TOM : ushort
        {
            MAX_ADVERTISED_AA_FILTER_FREQ = 1,
            TEDSHighThreshold = 2,
            TEDSHighLow = 3,
            TEDSEdgeRisingFalling = 4
        }

        #endregion

        #region User attributes

        /// <summary>
        /// Keys of the recorder's user attribute store (QueryUserAttribute, SetUserAttribute).
        /// </summary>
        public enum SliceUserAttributes : ushort
        {
            /// <summary>UInt8: where the recorder shows among the units (SLICE2 and later keep it as a string).</summary>
            DASDisplayOrder = 1,
            DASDisplayOrderId = DASDisplayOrder,
            UnitDisplayOrder = DASDisplayOrder,

            /// <summary>Int32[]: the order the channels show in (SLICE2 and later keep it as a string).</summary>
            ChannelDisplayOrder = 2,
            ChannelDisplayOrderId = ChannelDisplayOrder,
            RecordingOrder = ChannelDisplayOrder,

            /// <summary>String: the date the recorder was first used (invariant short date).</summary>
            FirstUseDate = 3
        }

        #endregion

        #region Arm and event attributes

        /// <summary>
        /// Keys of the arm attribute store (QueryArmAttribute, SetArmAttribute: the settings the
        /// next recording uses) and of each recorded event's store (QueryEventAttribute,
        /// SetEventAttribute), which starts as a copy of the arm store when the event is
        /// recorded. Keys 3000 to 3999 hold the blocks of a stored configuration (block n under
        /// 3000 + n, String or BinaryData); ARM_SUBJECTID lists the block keys in use.
        /// </summary>
        public enum ArmAndEventAttributes : ushort
        {
            /// <summary>UInt32: the sample rate, in samples per second.</summary>
            SAMPLE_RATE = 1,
            SampleRate = SAMPLE_RATE,
            samplerate = SAMPLE_RATE,
            SpecifySampleRate = SAMPLE_RATE,
            SetSample = SAMPLE_RATE,

            /// <summary>Float32: the anti-alias filter frequency, in Hz.</summary>
            AA_FILTER = 2,
            AAFilter = AA_FILTER,
            SpecifyAAF = AA_FILTER,

            /// <summary>String: the test id.</summary>
            TEST_ID = 3,
            TestId = TEST_ID,
            EVENT_ID = TEST_ID,
            eventId = TEST_ID,

            /// <summary>String: the test description.</summary>
            TEST_DESCRIPTION = 4,
            TestDescription = TEST_DESCRIPTION,
            EVENT_DESCRIPTION = TEST_DESCRIPTION,
            description = TEST_DESCRIPTION,

            /// <summary>UInt64: samples kept before the trigger.</summary>
            PRE_TRIGGER = 5,
            PreTriggerSamples = PRE_TRIGGER,
            pretrigger = PRE_TRIGGER,

            /// <summary>UInt64: samples recorded after the trigger.</summary>
            POST_TRIGGER = 6,
            PostTriggerSamples = POST_TRIGGER,
            posttrigger = POST_TRIGGER,

            /// <summary>UInt8: the recording mode (RecordingMode).</summary>
            TEST_TYPE = 7,
            TestType = TEST_TYPE,

            /// <summary>Float32[]: per channel, millivolts per ADC count.</summary>
            SCALE_FACTORS = 8,
            Scalefactors = SCALE_FACTORS,
            Scalings = SCALE_FACTORS,
            ChannelScaleFactorMilliVoltsPerADC = SCALE_FACTORS,

            /// <summary>Float32[]: per channel, the input range in millivolts.</summary>
            ARM_RANGE = 9,
            Ranges = ARM_RANGE,
            ChannelArray = ARM_RANGE,

            /// <summary>Boolean[]: per channel, true when AC coupled.</summary>
            ARM_ACCOUPLING = 10,

            /// <summary>UInt8[]: per channel, the bridge mode.</summary>
            ARM_BRIDGE = 11,
            BridgeModes = ARM_BRIDGE,

            /// <summary>UInt16[]: per channel, the bridge resistance in ohms.</summary>
            ARM_BRIDGERESISTANCE = 12,
            BridgeResistance = ARM_BRIDGERESISTANCE,

            /// <summary>UInt16[]: per module, TEDS high/low, rising/falling edge and high threshold.</summary>
            ARM_RECORDERTEDSOPTIMIZE = 13,

            /// <summary>String: the comma-separated keys (3000, 3001, ...) of the stored configuration blocks.</summary>
            ARM_SUBJECTID = 14,
            ArmConfigMetaData = ARM_SUBJECTID,

            /// <summary>String: the event's GUID.</summary>
            EventGuid = 15,
            ShortHash = EventGuid,
            TestGuid = EventGuid,

            /// <summary>Float32: the realtime time span, in samples.</summary>
            ArmTimeSpan = 16,

            /// <summary>UInt32: how long auto-arm diagnostics wait before they run, in milliseconds.</summary>
            DiagnosticsDelayMs = 17,

            /// <summary>UInt16[]: per channel, the diagnostics an auto-arm runs (bit 0 remove offset, 1 voltage insertion, 2 shunt, 3 excitation, 4 noise, 8 cal signal).</summary>
            StackChannelArmDiagnosticsLevel = 18,

            /// <summary>Boolean[]: per channel, a level trigger below the lower threshold is on.</summary>
            LTALowerTriggerStatus = 20,
            LevelTriggerEnableTriggerBelowLower = LTALowerTriggerStatus,

            /// <summary>Boolean[]: per channel, a level trigger above the upper threshold is on.</summary>
            LTAUpperTriggerStatus = 21,
            LevelTriggerEnableTriggerAboveUpper = LTAUpperTriggerStatus,

            /// <summary>Float32[]: per channel, the lower level-trigger threshold in millivolts.</summary>
            LTALowerTriggerThreshold = 22,
            LevelTriggerLowerThreshold = LTALowerTriggerThreshold,

            /// <summary>Float32[]: per channel, the upper level-trigger threshold in millivolts.</summary>
            LTAUpperTriggerThreshold = 23,
            LevelTriggerUpperThreshold = LTAUpperTriggerThreshold,

            /// <summary>Int32[]: per channel, samples a level must hold to trigger.</summary>
            LTAQualificationSamples = 24,
            NumLevelTriggerQualificationSamples = LTAQualificationSamples,
            LEVEL_TRIGGER_QUALIFICATION_SAMPLES = LTAQualificationSamples,

            /// <summary>Boolean[]: per channel, whether its level trigger fired.</summary>
            LEVEL_TRIGGERED = 25,
            LevelTriggerSeenFlags = LEVEL_TRIGGERED,

            /// <summary>Int32[]: per channel, samples from its level trigger to time zero.</summary>
            LEVEL_TRIGGER_T0_ADJUSTMENT_SAMPLES = 26,
            LevelTriggerT0AdjustmentSamples = LEVEL_TRIGGER_T0_ADJUSTMENT_SAMPLES,

            /// <summary>UInt8: how many channels the event recorded.</summary>
            ACTIVE_CHANNELS = 40,
            totalchannels = ACTIVE_CHANNELS,

            /// <summary>UInt64: how many samples the event holds.</summary>
            EVENT_TOTAL_SAMPLES = 41,
            totalsamples = EVENT_TOTAL_SAMPLES,

            /// <summary>UInt64: the sample the event triggered at.</summary>
            EVENT_TRIGGER_SAMPLE_NUMBER = 42,

            /// <summary>UInt64: the sample the recording started at.</summary>
            EVENT_START_RECORDING_SAMPLE_NUMBER = 43,
            StartRecordSample = EVENT_START_RECORDING_SAMPLE_NUMBER,

            /// <summary>UInt16: the event's fault flags (0 none).</summary>
            EVENT_FAULT_FLAGS = 44,
            EventFaultStatus = EVENT_FAULT_FLAGS,
            Stop = EVENT_FAULT_FLAGS,

            /// <summary>UInt8: how many arm attempts the event took.</summary>
            EVENT_ARM_ATTEMPTS = 45,
            ArmAttempts = EVENT_ARM_ATTEMPTS,

            /// <summary>Float32: the sample rate the ADC ran at, in samples per second.</summary>
            ACTUAL_SAMPLE_RATE = 46,
            ActualSampleRate = ACTUAL_SAMPLE_RATE,
            actualSampleRate = ACTUAL_SAMPLE_RATE,

            /// <summary>UInt32: nonzero once the event was downloaded.</summary>
            EVENT_HAS_BEEN_DOWNLOADED = 47,

            /// <summary>Float32[]: per channel, the factory excitation in millivolts.</summary>
            FactoryExcitations = 60,
            FactoryExcitation = FactoryExcitations,

            /// <summary>Float32[]: per channel, the measured excitation in volts.</summary>
            ExpectedExcitations = 61,

            /// <summary>Float32[]: per channel, the expected shunt deflection in millivolts.</summary>
            TargetShunts = 62,

            /// <summary>Float32[]: per channel, the measured shunt deflection in millivolts.</summary>
            MeasuredShunts = 63,

            /// <summary>Float32[]: per channel, the measured gain.</summary>
            MeasuredGains = 64,

            /// <summary>Float32[]: per channel, the expected cal signal in millivolts.</summary>
            TargetCals = 65,

            /// <summary>Float32[]: per channel, the measured cal signal in millivolts.</summary>
            MeasuredCals = 66,

            /// <summary>Float32[]: per channel, the measured offset in millivolts.</summary>
            MeasuredOffsets = 67,

            /// <summary>Int16[]: per channel, the offset left after offset removal, in ADC counts.</summary>
            OffsetsAfterRemove = 68,

            /// <summary>Int16[]: per channel, the final offset (the average of the last samples before arming), in ADC counts.</summary>
            FinalOffsets = 69,
            RuntimeAverages = FinalOffsets,

            /// <summary>Float32[]: per channel, the noise in percent of full scale.</summary>
            NoisePercentFullScale = 70
        }

        #endregion

        /// <summary>
        /// Named by an alias in the Ribeye unit; the service layer's own EID is the one used.
        /// </summary>
        public class EID
        {
        }

        /// <summary>
        /// Named by an alias in the Ribeye unit; the service layer's own InfoResult is the one
        /// used.
        /// </summary>
        public class InfoResult
        {
        }
    }
}
