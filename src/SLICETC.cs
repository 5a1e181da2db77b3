/*
 * Defines the SLICETC device service on SLICE6_Base with the same per-command minimum protocol
 * table and rate limits as the SLICE6AIR service. InitMinProto writes each command's required
 * protocol version into an instance dictionary, and as its last step assigns that dictionary to
 * base.MinimumProtocols. Every command gets version 1 except QueryProperty and
 * RecordAndStreamSubsample. MaxAAFilterRateHz reads the device's maximum advertised filter
 * frequency on first use, scales it by 1000 and keeps it, or uses 50000 if that fails.
 * MaxSampleRateHz is the constant 400000.
 */
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Connection;
using System;
using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The connection type T must be an IConnection with a public parameterless constructor, as the
    /// new() constraint demands.
    /// </summary>
    public class SLICETC<T> : SLICE6_Base<T> where T : IConnection, new()
    {
        /// <summary>
        /// Starts at -1 and keeps that value until a caller assigns another.
        /// </summary>
        public int DASIndex { get; set; } = -1;

        /// <summary>
        /// Small int constants used as byte protocol versions in the command map. Their values lie
        /// within 0..255, so the implicit constant conversion to byte compiles.
        /// </summary>
        public const int MIN_PROTOCOL_VER = 1;
        public const int UDP_REALTIME_STREAM = 1;
        /// <summary>
        /// Used only for QueryProperty, while 29 applies only to RecordAndStreamSubsample.
        /// </summary>
        public const int SET_DSP_FILTER_SETTINGS = 28;
        public const int RECORD_AND_STREAM_SUBSAMPLE = 29;

        /// <summary>
        /// The map is created once per instance. InitMinProto rewrites its entries in place rather
        /// than replacing the dictionary.
        /// </summary>
        private readonly Dictionary<Communication.ProtocolLimited.Commands, byte> SLICETC_MinimumProtocols = new Dictionary<Communication.ProtocolLimited.Commands, byte>();
        public override void InitMinProto()
        {
            // Writing through the indexer either creates or replaces an entry. A repeated command,
            // such as GetRealtimeData, simply ends with the last value written and raises no
            // duplicate-key error.
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryInfo] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryDeviceSupport] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryAttribute] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryMarker] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetAttribute] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.GetRawSampleClockCount] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.GetRealtimeData] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.GetEventInformation] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryFirmwareData] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryRawDeviceInfo] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.ProgramNextArm] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.InitiateLinearTimeAlignment] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.InitiateSystemDiagnostics] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryFIFOSizeInMegaBytes] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryRecordingMode] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryRecordingStorageSpace] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryStorageModel] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryTestLength] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryBatteryReport] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryEvents] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryFIFO] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryStreamingEvent] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryNumberOfEvents] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.DownloadEvent] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.EraseEvents] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.ArmDevice] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.DisarmDevice] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.TriggerDevice] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.StartRecording] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.StopRecording] = MIN_PROTOCOL_VER;

            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.ResetDevice] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.StopCommunications] = MIN_PROTOCOL_VER;

            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryDigitalInputs] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetDigitalOutputs] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryClockSource] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetClockSource] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryTimeSync] = MIN_PROTOCOL_VER;

            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryDiagnosticsResults] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryHardwareRevision] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QuerySensorIDs] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.UpdateFirmware] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.GetRealtimeData] = MIN_PROTOCOL_VER;

            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryNetworkSettings] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetNetworkSettings] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryUserData] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetUserData] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryTriggerSettings] = MIN_PROTOCOL_VER;
            // The only command here set to 28 rather than 1.
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.QueryProperty] = SET_DSP_FILTER_SETTINGS;

            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.ScatterMessage] = MIN_PROTOCOL_VER;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.RecordAndStreamSubsample] = RECORD_AND_STREAM_SUBSAMPLE;
            // RecordAndStreamSubsample is assigned twice with the same value, so it ends at
            // version 29.
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.RecordAndStreamSubsample] = RECORD_AND_STREAM_SUBSAMPLE;
            SLICETC_MinimumProtocols[Communication.ProtocolLimited.Commands.SetSamplerateDSP] = MIN_PROTOCOL_VER;
            // Assigned after all writes, so the base class receives the completed map.
            base.MinimumProtocols = SLICETC_MinimumProtocols;
        }

        #region Protected Props
        private uint _maxAAFilterRateHz = 0;
        protected override uint MaxAAFilterRateHz
        {
            get
            {
                // Queries lazily. The first get contacts the device and later gets reuse the
                // stored number. If the stored result is 0, because the device reported a value
                // that scales to 0, each get sends the query again.
                if (_maxAAFilterRateHz == 0)
                {
                    QuerySystemAttribute_BridgeSlice6 cmd = new QuerySystemAttribute_BridgeSlice6(this)
                    {
                        Key = SystemAttributes_BridgeSlice6.MAX_ADVERTISED_AA_FILTER_FREQ,
                        DeviceID = 1 // this might always be 1
                    };
                    try
                    {
                        cmd.SyncExecute();
                        // The reported value times 1000, truncated to uint; for example, a
                        // reported 12 gives 12000.
                        _maxAAFilterRateHz = (uint)((Single)cmd.Value * 1000f);
                    }
                    catch
                    {
                        // Every failure, whether from executing the command or converting its
                        // value, is caught and turned into a cached 50000. Later gets then skip
                        // the device.
                        _maxAAFilterRateHz = 50000;
                    }
                }
                return _maxAAFilterRateHz;
            }
        }
        protected override uint MaxSampleRateHz
        {
            get
            {
                // Constant 400000 Hz, independent of the connected device.
                return 400000;
            }
        }

        #endregion Protected Props
    }
}
