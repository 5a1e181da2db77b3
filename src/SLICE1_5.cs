/*
 * Adapts the SLICE2 service base to a device with its own protocol minimums, channel bridge types,
 * gain-range tables and sample-rate limits, and supplies a matching event-data download command.
 * SLICE1_5<T> records a minimum protocol version per command, builds channel descriptions from
 * reported module info and picks a rate limit by module count. QueryEventData_SLICE1_5 decodes
 * downloaded packets: WholePackage joins words left over from the previous packet with the new
 * payload into _data, and WholePackagePost splits _data into per-channel arrays and hands the
 * incomplete trailing frame back to the recorder for the next packet. The leftover is kept on the
 * recorder, so it carries between packets only when the recorder is a SLICE1_5 over WinUSB or
 * Ethernet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALMEDEX.DAS.Concepts;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.Utilities.Logging;
using Module = RALMEDEX.DASLib.Service.InfoResult.Module;


namespace RALMEDEX.DASLib.Service
{
    // 'T' represents the default connection type for this communication object
    // All other connection types are included for Covariance support

    public class SLICE1_5<T> : SLICE2_Base<T>,
        IConfigurationActions
        where T : IConnection, new()

    {
        /// <summary>
        /// Minimum protocol version recorded for most commands in InitMinProto; a few commands get
        /// higher minimums there.
        /// </summary>
        private const byte MIN_PROTOCOL_VER = 1;

        /// <summary>
        /// Returns false, so diagnostics on this device are not required to use the sample rate.
        /// </summary>
        public override bool RequireDiagnosticRateMatchSampleRate()
        {
            return false;
        }

        /// <summary>
        /// Fills the dictionary and then assigns it to MinimumProtocols. Dictionary.Add throws on a
        /// key already present, so this must run only once per instance, and each command may
        /// appear only once in the list.
        /// </summary>
        public override void InitMinProto()
        {
            SLICE1_5_MinimumProtocols.Add(Commands.CONFIG_SetGraphicEQ, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.CONFIG_SetChannelAttribute, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.CONFIG_Set_ErrCode_Delay, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_AmpZeroLevel, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_CalibrationSignalCheckReportAll, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_ChannelNoiseResult, MIN_PROTOCOL_VER);

            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_ExcitationCheckReportAll, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_GainPlotResult, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_InputZResult, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_OffsetResult, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.DIAG_ShuntCheckReportAll, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.GetSetting_AnemometerSerialNumber, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.GetSetting_AnemometerVersion, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_CHANNEL_AMPLIFIER_INFO, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_CONFIG_SAMPLERATE, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_CONFIG_TRIGGER_PREEVENT_SEC, MIN_PROTOCOL_VER);

            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_CONFIG_TRIGGER_POSTEVENT_SEC, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_EVENTDATA_RAW, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_REBOOT, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_ReprogramRTCC, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SET_CONFIG_SAMPLERATE, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SET_CONFIG_TRIGGER_PREEVENT_SEC, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SET_CONFIG_TRIGGER_POSTEVENT_SEC, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SETTING_ChargeBatteryUntilFull, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SETTING_ClearLowBatteryRecording, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.SETTING_ClearMemoryProbeEvent, MIN_PROTOCOL_VER);

            SLICE1_5_MinimumProtocols.Add(Commands.SETTING_ConfigureChannelsDefaults, MIN_PROTOCOL_VER);
			SLICE1_5_MinimumProtocols.Add(Commands.SETTING_SetMemoryProbeEventTime, MIN_PROTOCOL_VER);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_LOW_VOLTAGE_STATUS, MIN_PROTOCOL_VER);

            // These three commands need higher protocol versions: 3, 4 and 9 respectively.
            SLICE1_5_MinimumProtocols.Add(Commands.SET_SYSTEM_ATTRIBUTES, 3);
            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_TRIGGERCHECKREPORT, 4);

            SLICE1_5_MinimumProtocols.Add(Commands.QUERY_DOWNSAMPLE_INFO, 9);


            MinimumProtocols = SLICE1_5_MinimumProtocols;
        }

        /// <summary>
        /// Builds one AnalogInputDASChannel per reported channel, indexed from 0. Modules of type
        /// SLICEIEPE or SliceIEPE2High get channels limited to the IEPE bridge; every other module
        /// type gets full- and half-bridge support. Example: a bridge module reporting 3 channels
        /// yields Channels[0] to Channels[2], each allowing FullBridge and HalfBridge.
        /// </summary>
        protected override DASModule MakeConfigModuleFromInfoModule(Module infoModule)
        {
            DASModule ret = new DASModule(infoModule.ModuleArrayIndex, this);
            ret.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
            for (int i = 0; i < infoModule.NumberOfChannels; ++i)
            {
                AnalogInputDASChannel newChannel = new AnalogInputDASChannel(ret, i);
                if (infoModule.TypeOfModule == Module.ModuleType.SLICEIEPE || infoModule.TypeOfModule == Module.ModuleType.SliceIEPE2High)
                {
                    newChannel.IEPEChannel = true;
                    newChannel.SupportedBridges = new[] {BridgeType.IEPE};
                }
                else
                {
                    newChannel.IEPEChannel = false;
                    newChannel.SupportedBridges = new[] {BridgeType.FullBridge, BridgeType.HalfBridge};
                }
                ret.Channels[i] = newChannel;
            }
            return ret;
        }

        /// <summary>
        /// Performs no measurement: for each channel flagged for voltage insertion it clears
        /// MeasuredGain and TargetGain in the result at the same index, so results must hold at
        /// least as many entries as ChannelActions. Unflagged channels keep their results.
        /// </summary>
        protected override void PerformVoltageInsertionCheck(DiagnosticsActions[] ChannelActions, SliceServiceAsyncInfo info, ref DiagnosticsResult[] results)
        {
            if (ChannelActions.Count(a => a.PerformVoltageInsertCheck) == 0) return;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].PerformVoltageInsertCheck)
                {
                    results[i].MeasuredGain = null;
                    results[i].TargetGain = null;
                }
            }

            return;
        }
        /// <summary>
        /// Ranges come from the 1_5 tables declared below.
        /// </summary>
        protected override double[] GetNominalRanges(BridgeType bridgeType)
        {
            // IEPE gets the two-entry IEPE table; any other bridge type, not only full and half
            // bridge, gets the sixteen-entry bridge table.
            if (bridgeType == BridgeType.IEPE)
            {
                return StaticDASIEPE1_5Info.NominalRanges;
            }
            else
            {
                return StaticDASBridge1_5Info.NominalRanges;
            }
        }
        /// <summary>
        /// Accepts every rate; no anti-alias filter limit is checked here.
        /// </summary>
        public override bool CheckAAF(float rate)
        {
            return true;

        }
        protected override uint MaxAAFilterRateHz => 40000;

        protected override uint MaxSampleRateHz => 500000;

        /// <summary>
        /// The limit falls as modules are added: 1 module gives 500000, 2 modules 400000, 3 modules
        /// 300000. The default branch covers four or more modules and also zero modules, both
        /// giving 200000.
        /// </summary>
        public override uint MaxSampleRate()
        {
            uint maxSampleRate = 0;

            switch (DASInfo.Modules.Length)
            {
                case 1:
                    maxSampleRate = MaxSampleRateHz;
                    break;
                case 2:
                    maxSampleRate = 400 * 1000;
                    break;
                case 3:
                    maxSampleRate = 300 * 1000;
                    break;
                default:
                    maxSampleRate = 200 * 1000;
                    break;
            }

            return maxSampleRate;
        }
        protected override QueryEventDataBase GetQueryEventData()
        {
            // The timeout argument is in milliseconds, so 120000 allows two minutes.
            return new QueryEventData_SLICE1_5(this, 120000);
        }

        /// <summary>
        /// Field initializers run before the base constructor, so this dictionary already exists
        /// even if InitMinProto is reached during base construction.
        /// </summary>
        private readonly Dictionary<Commands, byte> SLICE1_5_MinimumProtocols = new Dictionary<Commands, byte>();

        /// <summary>
        /// Sixteen ranges, 2400 divided by each gain step. Example: gain 1 gives 2400, gain 40
        /// gives 60, gain 1280 gives 1.875.
        /// </summary>
        public static StaticInformation StaticDASBridge1_5Info = new StaticInformation(new[]
        {
            2400/1.0,
            2400/2.0,
            2400/4.0,
            2400/8.0,
            2400/10.0,
            2400/16.0,
            2400/20.0,
            2400/32.0,
            2400/40.0,
            2400/64.0,
            2400/80.0,
            2400/128.0,
            2400/160.0,
            2400/320.0,
            2400/640.0,
            2400/1280.0

        });

        /// <summary>
        /// Static initializers run in textual order, so this must stay declared above
        /// StaticDASIEPE1_5Info; declared below it, the table would be built while the divider is
        /// still 0, and 2400/(1/0.0) evaluates to 0.
        /// </summary>
        private static double IEPE_GAIN_DIVIDER = 4.9;
        /// <summary>
        /// Dividing by gain/4.9 multiplies by 4.9: gain 1 gives 2400 × 4.9 = 11760, gain 10 gives
        /// 1176.
        /// </summary>
        public static StaticInformation StaticDASIEPE1_5Info = new StaticInformation(new[]
        {
            2400/(1/IEPE_GAIN_DIVIDER),
            2400/(10/IEPE_GAIN_DIVIDER),
        });
    }

    /// <summary>
    /// Download command whose decoding swaps bytes, drops data ahead of the requested start and
    /// carries incomplete frames between packets through the owning recorder.
    /// </summary>
    public class QueryEventData_SLICE1_5 : QueryEventDataBase
    {
        public override UInt64 FirstSample
        { 
            get { return base.FirstSample; }
            set { base.FirstSample = value; }
        }

        public override UInt64 LastSample
        {
            get { return base.LastSample; }
            set { base.LastSample = value; }
        }

        /// <summary>
        /// Both constructors turn off command logging; the second also passes a timeout in
        /// milliseconds to the base.
        /// </summary>
        public QueryEventData_SLICE1_5(ICommunication sock)
            : base(sock)
        {
            LogCommands = false;
        }

        public QueryEventData_SLICE1_5(ICommunication sock, int TimeoutMillisec)
            : base(sock, TimeoutMillisec)
        {
            LogCommands = false;
        }

        /// <summary>
        /// Reads the requested start sample from the recorder's download selection. Ethernet is
        /// checked before WinUSB; a recorder of any other type raises NotSupportedException.
        /// GetChannelData calls this up to three times per channel, and WholePackagePost once more
        /// per packet.
        /// </summary>
        private UInt64 GetRequestedStartSpot()
        {
            SLICE1_5<WINUSBConnection> TypeCheck = recorder as SLICE1_5<WINUSBConnection>;
            SLICE1_5<EthernetConnection> TypeCheck2 = recorder as SLICE1_5<EthernetConnection>;
            if (TypeCheck2 != null)
            {
                WhatToDownloadSlice2 target = TypeCheck2.WhatToDownload as WhatToDownloadSlice2;
                return target.RequestedStartSpot;
            }
            if (TypeCheck != null)
            {
                WhatToDownloadSlice2 target = TypeCheck.WhatToDownload as WhatToDownloadSlice2;
                return target.RequestedStartSpot;
            }
            throw new System.NotSupportedException("SLICE1_5::GetRequestedStartSport not supported for " + recorder.ConnectString);
        }

        /// <summary>
        /// Stores the leftover words on the recorder; for a recorder of any other type the words
        /// are not stored.
        /// </summary>
        private void PushLeftOverData(UInt16[] daters)
        {
            SLICE1_5<WINUSBConnection> TypeCheck = recorder as SLICE1_5<WINUSBConnection>;
            SLICE1_5<EthernetConnection> TypeCheck2 = recorder as SLICE1_5<EthernetConnection>;
            if (TypeCheck != null)
            {
                TypeCheck.PushLeftOverData(daters);
            }
            else if (TypeCheck2 != null)
            {
                TypeCheck2.PushLeftOverData(daters);
            }
        }

        /// <summary>
        /// Any status other than SUCCESS_BIT is logged with its label and hex code, and the report
        /// is marked FAIL_BIT.
        /// </summary>
        protected override CommandReceiveAction WholePackagePost()
        {
            RALMEDEX.DASLib.Command.CommandStatus Success = RALMEDEX.DASLib.Command.CommandStatus.SUCCESS_BIT;
            if (response.Status != (CommandPacketBase.CommandStatus)(CommandStatus.SUCCESS_BIT))
            {
                int responseCode = (int)response.Status;
                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" +
                    CommandPacketBase.StatusLabels[responseCode] + " (0x" + responseCode.ToString("X") + ")");
                Success = RALMEDEX.DASLib.Command.CommandStatus.FAIL_BIT;
            }

            QueryEventDataReport rtn = new QueryEventDataReport(Success, UserCallbackData);
            // One array per downloaded channel, indexed by channel number.
            rtn.data = new short[_channelsDownloaded][];
            for (int i = 0; i < _channelsDownloaded; i++)
            {
                // A failed packet brought no samples, so nothing is decoded for it.
                rtn.data[i] = new short[0];
                if (Success == RALMEDEX.DASLib.Command.CommandStatus.SUCCESS_BIT)
                {
                    GetChannelData(i, out rtn.data[i]);
                }
            }

            UInt64 requestedStartSpot = GetRequestedStartSpot();
            // Nothing is carried over while this packet ends before the requested start, nor
            // after a failed packet, which leaves the earlier leftover in place.
            if (Success == RALMEDEX.DASLib.Command.CommandStatus.SUCCESS_BIT && FirstSample + (UInt64)_data.Length >= requestedStartSpot)
            {

                // The whole buffer lies after the requested start, so only the incomplete trailing
                // frame is kept. Example: 10 words and 3 channels give nStartSample 3 complete
                // frames, and the single word _data[9] is pushed.
                if (FirstSample > requestedStartSpot)
                {
                    int nStartSample = Convert.ToInt32(Math.Truncate(_data.Length / (double)ChannelsDownloaded));
                    UInt16[] leftOverUintData = new UInt16[_data.Length - nStartSample * ChannelsDownloaded];
                    for (int i = 0; i < leftOverUintData.Length; i++)
                    {
                        leftOverUintData[i] = _data[i + (nStartSample * ChannelsDownloaded)]; 
                    }
                    PushLeftOverData(leftOverUintData);
                }
                else
                {
                    // The requested start lies inside the buffer, or equals FirstSample, which
                    // gives offset 0. Frames are counted from offset, and the words after the last
                    // complete frame are pushed. Example: 10 words, FirstSample 0, requested start
                    // 2 and 3 channels give offset 2 and start 2, so the 2 words _data[8] and
                    // _data[9] are carried over.
                    int offset = Convert.ToInt32(requestedStartSpot - FirstSample);
                    int start = Convert.ToInt32(Math.Truncate((_data.Length - offset) / (double)ChannelsDownloaded));
                    UInt16[] leftOverUintData = new UInt16[_data.Length - offset - start * ChannelsDownloaded];
                    for (int i = 0; i < leftOverUintData.Length; i++)
                    {
                        leftOverUintData[i] = _data[i + offset + start * ChannelsDownloaded];
                    }
                    PushLeftOverData(leftOverUintData);
                }
            }

            APILogger.Log($"StartSample: {FirstSample}, EndSample: {LastSample}");
            // The report, data included, goes to the user callback, whose return value becomes the
            // receive action.
            return UserCallback(rtn);
        }

        /// <summary>
        /// Takes the leftover words stored by the previous packet from the recorder; any recorder
        /// other than the two SLICE1_5 connection types raises NotSupportedException.
        /// </summary>
        protected virtual UInt16[] PopLeftOverData()
        {
            SLICE1_5<WINUSBConnection> TypeCheck = recorder as SLICE1_5<WINUSBConnection>;
            SLICE1_5<EthernetConnection> TypeCheck2 = recorder as SLICE1_5<EthernetConnection>;
            if (TypeCheck != null)
            {
                return TypeCheck.PopLeftOverData();
            }
            if (TypeCheck2 != null)
            {
                return TypeCheck2.PopLeftOverData();
            }
            throw new System.NotSupportedException("SLICE1_5::PopLeftOverData not supported for " + recorder.ConnectString);
        }

        protected override CommandReceiveAction WholePackage()
        {
            // On a non-success status nothing is decoded and _data keeps its earlier contents.
            if (response.Status != CommandPacketBase.CommandStatus.SUCCESS_BIT) return CommandReceiveAction.NONE;
            
            // The payload is 16-bit words of two bytes each, so the word count is half the byte
            // length; an odd trailing byte is not read.
            _samplesDownloaded = (UInt64)response.Parameter.Length / 2;
            //Get cached data from object in case it exists
            UInt16[] leftOverUintData = PopLeftOverData();
            // Leftover words go first so that an incomplete frame from the previous packet joins
            // the start of this one. Example: 2 leftover words and 100 payload bytes give a
            // 52-word buffer, with the new words at indices 2 to 51.
            _data = new UInt16[_samplesDownloaded + (UInt64)leftOverUintData.Length];
            leftOverUintData.CopyTo(_data, 0);
            
            for (int i = 0; i < (long)_samplesDownloaded; i++)
            {
                // Byte offset i*2 of the payload fills word i, shifted past the leftover words.
                response.GetParameter(i * 2, ref _data[i + leftOverUintData.Length]);
            }
            return CommandReceiveAction.NONE;
        }

        /// <summary>
        /// Channels are interleaved: sample i of a channel sits at i*ChannelsDownloaded + channel +
        /// offset, where offset skips the words before the requested start. A channel number
        /// outside 0 to _channelsDownloaded-1 raises ApplicationException.
        /// </summary>
        public override void GetChannelData(int channel, out short[] signedADC)
        {
            if (channel < 0 || channel >= _channelsDownloaded)
            {
                throw new ApplicationException("QueryEventData.GetChannelData: Data requested on a channel that wasn't downloaded.");
            }
            else
            {
                // An empty array means the whole buffer lies before the requested start, or ends
                // right at it.
                if ((unchecked((UInt64)_data.Length) + FirstSample) <= GetRequestedStartSpot())
                {
                    signedADC = new short[0] {};
                }
                else 
                {
                    int offset = 0;
                    if (GetRequestedStartSpot() > FirstSample)
                    {
                        offset = Convert.ToInt32(GetRequestedStartSpot() - FirstSample);
                    }

                    UInt16 tmp;

                    System.Collections.Generic.List<short> samples = new System.Collections.Generic.List<short>(1024);

                    System.Diagnostics.Trace.Assert(_data.Length > offset, string.Format("data length: {0} is less than offset: {1}", _data.Length, offset));
                    // Counts complete frames after offset; an incomplete tail frame yields no
                    // sample. Example: 10 words, offset 2 and 3 channels give len 2.
                    int len = Convert.ToInt32(Math.Truncate((_data.Length - offset) / (double)ChannelsDownloaded));

                    for (int i = 0; i < len; ++i)
                    {
                        tmp = _data[i * ChannelsDownloaded + channel + offset];
                        // Swaps the two bytes of each word, adds 32768 and casts to short, which
                        // in an unchecked context keeps the low 16 bits. Example: word 0x0080
                        // swaps to 0x8000, plus 32768 is 65536, and the cast gives 0; word 0x0000
                        // gives 32768, which casts to -32768.
                        samples.Add((short)(((tmp & 0xff) << 8 | (tmp >> 8 & 0xff)) + 32768));
                    }

                    signedADC = samples.ToArray();
                }
            }
        }
        /// <summary>
        /// Copies _samplesDownloaded words starting at index from the combined buffer, which also
        /// holds leftover words at its front; index plus that count must not pass _data.Length, or
        /// the copy throws IndexOutOfRangeException.
        /// </summary>
        public override void GetRawIndexedData(int index, out UInt16[] data)
        {
            data = new UInt16[_samplesDownloaded];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[i + index];
            }
        }
    }
}
