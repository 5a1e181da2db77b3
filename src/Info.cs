/*
 * Holds what a DAS device reports: its module list, storage and sample-clock figures, battery ID
 * and calibration date, plus a link to the owning device that XML serialization skips. The
 * channel-mapping methods turn a flat 0-based DAS channel number into a module position, a module
 * device ID or a per-module channel number, and back again. The methods that walk Modules expect
 * it in ascending ModuleArrayIndex order. The device-ID and per-module channel maths only divide
 * by NumberOfBridgeChannels. StaticInformation separately wraps an array of nominal ranges.
 */
using RALMEDEX.DAS.Concepts;
using RALMEDEX.Utilities;
using RALMEDEX.Utilities.Logging;
using System;
using System.Xml.Serialization;

namespace RALMEDEX.DASLib.Service
{
    public class InfoResult
    {

        /// <summary>
        /// Channels per module assumed by the divide and modulo mappings. With the default 3, DAS
        /// channel 7 gives device 7/3+1 = 3 and module channel 7%3 = 1. A value of 0 makes those
        /// mappings throw DivideByZeroException.
        /// </summary>
        public int NumberOfBridgeChannels = 3;
        public Module[] Modules { get; set; }

        /// <summary>
        /// XmlIgnore keeps XmlSerializer from writing the owning device, so after deserialization
        /// OwningDAS stays null until code sets it.
        /// </summary>
        [XmlIgnore]
        public IDASCommunication OwningDAS { get; set; }

        public UInt32 MaxNumberOfModules { get; set; }

        public UInt64? MaxEventStorageSpaceInBytes { get; set; }

        public UInt32? NumberOfBytesPerSampleClock { get; set; }

        public EID BatteryID { get; set; }

        public DateTime? CalibrationDate { get; set; }

        #region Publics
        /**
         * True when a battery ID is present and is not all zeros.
         */
        public bool HasBattery
        {
            get
            {
                if (BatteryID == null) return false;
                if (string.IsNullOrEmpty(BatteryID.ID)) return false;
                if (BatteryID.ID == "0000000000000000") return false;
                return true;
            }
        }
        #endregion Publics


        #region Publics, not used
        /**
        * @param channelNumber index of the channel to get the type for
        * @returns returns the MODULE Channel Number from the DAS
        */
        public Byte MapDASChannelNumber2RealtimeChannelNumber(int channelNumber)
        {
            try
            {
                InfoResult.Module.ModuleType deviceType = InfoResult.Module.ModuleType.SliceBridge;
                // Only the first module's type decides the mapping for every channel. G5, ProDIM,
                // ProSIM and ProTOM types reduce the channel modulo NumberOfBridgeChannels, and
                // every other type passes the channel through unchanged.
                deviceType = this.Modules[0].TypeOfModule;
                switch (deviceType)
                {
                    case InfoResult.Module.ModuleType.G5Analog:
                    case InfoResult.Module.ModuleType.G5Digital:
                        return this.MapDASChannelNumber2ModuleChannelNumber(channelNumber);
                    case InfoResult.Module.ModuleType.ProDIM:
                        return this.MapDASChannelNumber2ModuleChannelNumber(channelNumber);
                    case InfoResult.Module.ModuleType.ProSIM:
                        return this.MapDASChannelNumber2ModuleChannelNumber(channelNumber);
                    case InfoResult.Module.ModuleType.ProTOM:
                        return this.MapDASChannelNumber2ModuleChannelNumber(channelNumber);
                    case InfoResult.Module.ModuleType.RibeyeLED:
                        return Convert.ToByte(channelNumber);
                    case InfoResult.Module.ModuleType.SliceARS:
                        return Convert.ToByte(channelNumber);
                    case InfoResult.Module.ModuleType.SliceBridge:
                        return Convert.ToByte(channelNumber);
                    case InfoResult.Module.ModuleType.SLICEIEPE:
                        return Convert.ToByte(channelNumber);
                    default:
                        return Convert.ToByte(channelNumber);
                        
                }

            }
            catch (Exception ex)
            {
                // Null or empty Modules, or a channel outside 0..255 in Convert.ToByte, ends up
                // here. The return after the catch calls Convert.ToByte again, so an out-of-range
                // channel still reaches the caller as an OverflowException.
                APILogger.Log("MapDASChannelNumber2RealtimeChannelNumber failed", ex);

            }
            return Convert.ToByte(channelNumber);
        }
        #endregion Publics, not used


        /**
         * @param channelNumber index of the channel to get the type for
         * @returns returns the index of the module which has this channel 
         */
        public Byte MapDASChannelNumber2ModuleArrayIndex(int channelNumber)
        {
            // Subtracts each module's channel count until the remainder fits. With two 3-channel
            // modules, channel 4 becomes 1 on the second module, and the method returns that
            // module's ModuleArrayIndex.
            foreach (Module m in this.Modules)
            {
                int thisModuleNumberOfChannels = Convert.ToInt32(m.NumberOfChannels);
                if (channelNumber >= thisModuleNumberOfChannels)
                {
                    //  move on to the next module
                    channelNumber -= thisModuleNumberOfChannels;
                }
                else
                {
                    //  the channel is on this module
                    return (Byte)m.ModuleArrayIndex;
                }
            }
            // A channel past the total count maps to the last array position, Modules.Length - 1,
            // and not to a ModuleArrayIndex. With an empty array, the cast yields 255 in an
            // unchecked context.
            return (Byte)(this.Modules.Length - 1);
        }


        //********************************************//
        //********************************************//
        #region Modules

        /**
         * @param channelNumber index of the channel to get the type for
         * @returns returns the device ID of the module which has this channel
         */
        public Byte MapDASChannelNumber2ModuleDeviceID(int channelNumber)
        {
            // Integer division groups consecutive channels per module, and the +1 makes device IDs
            // start at 1. With 3 channels per module, channels 0-2 give 1 and channels 3-5 give 2.
            return (Byte)((channelNumber / NumberOfBridgeChannels) + 1);
        }


        /**
         * @param channelNumber index of the channel to get the type for
         * @returns returns the channel number on the module which has this channel 
         */
        public Byte MapDASChannelNumber2ModuleChannelNumber(int channelNumber)
        {
            // With 3 channels per module, channel 5 gives 5%3 = 2, the third channel on device 2
            // from the device-ID mapping.
            return (Byte)(channelNumber % NumberOfBridgeChannels);
        }

        /**
        * @param moduleArrayIdx index of the module that has the channel
        * @param channelNumber number of the channel to convert
        * @returns the proper 0-based channel number
        */
        public Byte MapModuleArrayIndexAndChannelNum2DASChannel(int moduleArrayIdx, int channelNumber)
        {
            // Inverse of MapDASChannelNumber2ModuleArrayIndex: it adds the channel counts of all
            // modules before the target, then the channel number on the target. With three
            // 3-channel modules indexed 0, 1 and 2, the inputs (2, 1) give 3+3+1 = 7.
            UInt32 sum = 0;
            foreach (Module m in this.Modules)
            {
                if (m.ModuleArrayIndex < moduleArrayIdx)
                {
                    sum += m.NumberOfChannels;
                }
                else if (m.ModuleArrayIndex > moduleArrayIdx)
                {
                    // Stopping at the first larger index relies on ascending order. If no module
                    // has the requested index, the result is only the sum of the preceding
                    // modules' counts.
                    break;
                }
                else
                {
                    sum += Convert.ToUInt32(channelNumber);
                    break;
                }
            }
            return (Byte)sum;
        }

        #endregion Modules


        /// <summary>
        /// Describes one module: its identity, channel count, supported sample rates with a
        /// rate-to-frequency map, storage figures and recording modes, plus a link back to an
        /// InfoResult.
        /// </summary>
        public class Module
        {
            #region Properties
            public String SerialNumber { get; set; }

            public String FirmwareVersion { get; set; }

            public InfoResult OwningInfoResult { get; set; }

            public Int32 ModuleArrayIndex { get; set; }

            public UInt32 NumberOfChannels { get; set; }

            public UInt32[] SupportedSampleRates { get; set; }

            public System.Collections.Generic.Dictionary<UInt32, float> SampleRate2AAFrequency { get; set; }

            public UInt64? MaxEventStorageSpaceInBytes { get; set; }

            public UInt32? NumberOfBytesPerSampleClock { get; set; }

            public Double MaxRecordingSamples { get; set; }

            public DateTime? CalibrationDate { get; set; }

            public ModuleType TypeOfModule { get; set; }

            /// <summary>
            /// A module counts as non-programmable unless a caller sets IsProgrammable.
            /// </summary>
            private Boolean _Programmable = false;
            public Boolean IsProgrammable
            {
                get { return _Programmable; }
                set { _Programmable = value; }
            }

            public RALMEDEX.DAS.Concepts.Test.Module.RecordingMode[] SupportedModes { get; set; }

            #endregion Properties

            //  types of modules that we support
            public enum ModuleType
            {
                /// <summary>
                /// Members take implicit values from 0 upward in declaration order, so inserting or
                /// reordering a member changes the number of every later one.
                /// </summary>
                SliceBridge,
                SliceARS,
                G5Analog,
                G5Digital,
                ProSIM,
                ProTOM,
                ProDIM,
                RibeyeLED,
                SLICEIEPE,
                SliceBridge2High,
                SliceBridge2Low,
                SliceIEPE2High,
                SliceIEPE2Low,
                EMPTYBANK,
                SLICEPro_TOM,
                EmbeddedLinearAccelLowG,
                EmbeddedLinearAccelHighG,
                EmbeddedAngularAccel,
                EmbeddedARSAngularAccel,
                EmbeddedAtmospheric,
                EmbeddedMicrophone,       
                EmbeddedMagnetometer,
                EmbeddedMagnetInput,
                EmbeddedOptical,
                EmbeddedClockSecondsAndMarker,
                EmbeddedClockNanosAndPad
            }
        }
        
    }

    /// <summary>
    /// Keeps the array reference it is given. Readonly stops the field from being reassigned, but
    /// the array's elements can still change through any reference to it.
    /// </summary>
    public class StaticInformation
    {
        public readonly double[] NominalRanges;
        public StaticInformation(
            double [] _NominalRanges
            )
        {
            NominalRanges = _NominalRanges;
        }
    }
}
