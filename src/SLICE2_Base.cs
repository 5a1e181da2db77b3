/*
 * Gives one family of data acquisition units its behaviour on top of the generic Slice<T> service.
 * Nominal ranges, excitation options and bridge options are picked from the hardware revision and
 * base type read from the unit, and features are gated by per-command minimum protocol versions
 * that InitMinProto registers. Time sync, time query, low-power entry and sensor-ID refresh run on
 * async workers and report back through SliceServiceAsyncInfo. User attributes are cached in a
 * lock-guarded serializable dictionary that is loaded lazily from a device file store and written
 * back whole on every change. The nested SLICE2ConfigAttributes stores and reads gzip-compressed
 * XML in unit files laid out as a four-byte marker, a four-byte length and a chunked payload, with
 * a per-serial-number XML file beside the assembly as the fallback copy.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Utility;
using RALMEDEX.Utilities;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// T must be a connection type with a parameterless constructor. The class adds configuration
    /// and time actions as explicit interface members, so callers reach Synchronize, QueryTime and
    /// QueryConfiguration only through the IConfigurationActions or ITimeActions interface.
    /// </summary>
    public class SLICE2_Base<T> : Slice<T>, IConfigurationActions, ITimeActions where T : IConnection, new()
    {
        /// <summary>
        /// Class capturing additional information used during Time Synchronization.
        /// </summary>
        internal class TimeSynchronizationAsyncInfo : SliceServiceAsyncInfo
        {
            /// <summary>
            /// The time (UTC) that the PC thinks the DAS should be set to.
            /// </summary>
            public DateTime Time { get; set; }

            /// <summary>
            /// The constructor with needed information from the parent Service API.
            /// </summary>
            /// <param name="callback">The ServiceCallback function that should be called to return asynchronous data.</param>
            /// <param name="userData">The UserData argument passed in by the caller that should be passed back in the callback.</param>
            public TimeSynchronizationAsyncInfo(ServiceCallback callback, object userData, DateTime time)
                : base(callback, userData)
            {
                Time = time;
            }
        }

        /// <summary>
        /// Backs RangeBandwidthLimited. It is volatile so that a read on any thread sees the latest
        /// write without taking a lock.
        /// </summary>
        private volatile bool _rangeBandwidthLimited;
        /// <summary>
        /// Starts as true and backs SupportsTimeSynchronization, so units of this type report time
        /// sync support unless this field is changed.
        /// </summary>
        private volatile bool _supportsTimeSynchronization = true;

        /// <summary>
        /// Baseline protocol version for commands in InitMinProto that need nothing newer. Commands
        /// that need later firmware are registered there with larger literal versions, from 130 up
        /// to 156.
        /// </summary>
        private const byte MIN_PROTOCOL_VER = 128;
        /// <summary>
        /// QueryHardwareRevision returns this when the revision command is not allowed or fails. It
        /// is also the starting value of _hardwareRevision, so GetNominalRanges uses the
        /// non-revision-1 tables until a query succeeds.
        /// </summary>
        private const int UNKNOWN_REVISION = -1;
        private const int GEN2_REV_A = 0;
        private const int GEN3_REV_B = 1;
        /// <summary>
        /// Base type codes as read from the BaseType system attribute. QueryBaseType returns
        /// UNKNOWNBaseType on any failure, and only PROBaseType is compared against below.
        /// </summary>
        private const int UNKNOWNBaseType = -1;
        private const int PROBaseType = 0;
        private const int NANOBaseType = 1;

        /// <summary>
        /// Null means not loaded yet, or that the last load failed with a command error. Keys are
        /// the SliceUserAttributes enum values cast to ushort, and values are the raw strings
        /// stored on the unit.
        /// </summary>
        private SerializableDictionary<int, string> _userAttributes;
        /// <summary>
        /// This lock is static, so user attribute reads, writes and loads are serialized across
        /// every instance and every connected unit, not only per unit.
        /// </summary>
        private static object USER_ATTRIBUTE_LOCK = new object();

        /// <summary>
        /// Filled once by InitMinProto and then published as MinimumProtocols. Dictionary.Add
        /// throws on a repeated key, so InitMinProto can run only once per instance.
        /// </summary>
        private readonly Dictionary<ProtocolLimited.Commands, byte> SLICE2_MinimumProtocols = new Dictionary<ProtocolLimited.Commands, byte>();

        /// <summary>
        /// Each IEPE range below is 2400 divided by (gain / 4.9), which equals 2400 * 4.9 / gain.
        /// For example, gain 1 gives 11760 and gain 100 gives 117.6.
        /// </summary>
        private static double IEPE_GAIN_DIVIDER = 4.9;

        /// <summary>
        /// IEPE ranges for any hardware that is not revision 1, with gains 1, 2, 5, 10, 20, 50 and
        /// 100. For example, gain 10 gives 2400 * 4.9 / 10 = 1176. GetNominalRanges returns these
        /// for CurrentLoopShuntedIEPE.
        /// </summary>
        public static StaticInformation StaticDASIEPESLICE2Info = new StaticInformation( new[]
            {
                2400d / (1d / IEPE_GAIN_DIVIDER),
                2400d / (2d / IEPE_GAIN_DIVIDER),
                2400d / (5d / IEPE_GAIN_DIVIDER),
                2400d / (10d / IEPE_GAIN_DIVIDER),
                2400d / (20d / IEPE_GAIN_DIVIDER),
                2400d / (50d / IEPE_GAIN_DIVIDER),
                2400d / (100d / IEPE_GAIN_DIVIDER)
            });

        /// <summary>
        /// Bridge ranges for revision 1 hardware: twenty values descending from 2400 to 0.0375. The
        /// bare literals such as 75 and 15 are widened, so the inferred array is double[]. Every
        /// bridge type except CurrentLoopShuntedIEPE gets this table on that revision.
        /// </summary>
        public static StaticInformation StaticDASRevCBridgeInfo = new StaticInformation( new[]
            {
                2400d,
                1200d,
                600d,
                300d,
                150d,
                120d,
                75,
                60,
                37.5,
                30,
                15,
                7.5,
                3.75,
                3,
                1.5,
                0.75,
                0.375,
                0.15,
                0.075,
                0.0375
            });

        /// <summary>
        /// Revision 1 IEPE ranges, which use power-of-two gains from 1 to 64. For example, gain 8
        /// gives 2400 * 4.9 / 8 = 1470, and gain 64 gives 183.75.
        /// </summary>
        public static StaticInformation StaticDASRevCIEPEInfo = new StaticInformation( new[]
            {
                2400d / (1d / IEPE_GAIN_DIVIDER),
                2400d / (2d / IEPE_GAIN_DIVIDER),
                2400d / (4d / IEPE_GAIN_DIVIDER),
                2400d / (8d / IEPE_GAIN_DIVIDER),
                2400d / (16d / IEPE_GAIN_DIVIDER),
                2400d / (32d / IEPE_GAIN_DIVIDER),
                2400d / (64d / IEPE_GAIN_DIVIDER)
            });

        public SLICE2_Base()
        {
        }
        /// <summary>
        /// Writes the date with the invariant short-date pattern. ReadFirstUseDate parses with the
        /// same invariant culture, so the value reads back the same on any machine locale. The time
        /// of day is dropped.
        /// </summary>
        public override void SetFirstUseDate(DateTime date)
        {
            SetUserAttribute(AttributeTypes.SliceUserAttributes.FirstUseDate, date.ToString("d", CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Maps the stored attribute onto two properties. Blank or missing gives unsupported with
        /// null. Parseable text gives supported with the parsed date. Present but unparseable text
        /// still counts as supported, with the SQL minimum datetime. Any exception, including a
        /// command error from loading the attribute cache, is logged and gives unsupported with
        /// null.
        /// </summary>
        public override void ReadFirstUseDate()
        {
            try
            {
                string attValue = GetUserAttribute(AttributeTypes.SliceUserAttributes.FirstUseDate);
                if (String.IsNullOrWhiteSpace(attValue))
                {
                    IsFirstUseDateSupported = false;
                    FirstUseDate = null;
                    return;
                }
                DateTime parsed;
                if (DateTime.TryParse(attValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                {
                    IsFirstUseDateSupported = true;
                    FirstUseDate = parsed;
                    return;
                };
                IsFirstUseDateSupported = true;
                // Keeps "present but unreadable" apart from "never set": the first leaves
                // FirstUseDate non-null and IsFirstUseDateSupported true.
                FirstUseDate = SqlDateTime.MinValue.Value;
            }
            catch(Exception ex)
            {
                APILogger.Log(ex);
                IsFirstUseDateSupported = false;
                FirstUseDate = null;
            }
        }
        /// <summary>
        /// Returns at once. The SetBaseSystemTime command runs later on the worker started here,
        /// and the caller learns the outcome only through the callback in info.
        /// </summary>
        void ITimeActions.Synchronize(ServiceCallback callback, object userData, DateTime time)
        {
            TimeSynchronizationAsyncInfo info = new TimeSynchronizationAsyncInfo(callback, userData, time);
            LaunchAsyncWorker("Slice2.Synchronize", AsyncSynchronize, info);
        }

        /// <summary>
        /// Sends the time carried in the info as a SetBaseSystemTime command and waits for it.
        /// Success is reported only when SyncExecute returns. Any exception ends the worker through
        /// Error with just the exception message.
        /// </summary>
        private void AsyncSynchronize(object info)
        {
            TimeSynchronizationAsyncInfo data = info as TimeSynchronizationAsyncInfo;

            try
            {
                SetBaseSystemTime setBaseSystemTime = new SetBaseSystemTime(this);
                setBaseSystemTime.SystemTime = data.Time;
                setBaseSystemTime.SyncExecute();
            }
            catch (Exception exception)
            {
                data.Error(exception.Message);
                return;
            }
            data.Success();
        }

        /// <summary>
        /// Returns the time last stored by a successful AsyncQueryTime. It stays DateTime.MinValue
        /// until the first query succeeds.
        /// </summary>
        public override DateTime SystemBaseTime
        {
            get { return _systemDateTime; }
        }

        /// <summary>
        /// Starts the worker that reads the unit's clock. Callers read the result from
        /// SystemBaseTime once their callback reports success.
        /// </summary>
        void ITimeActions.QueryTime(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice2.QueryTime", AsyncQueryTime, info);
        }

        private void AsyncQueryTime(object info)
        {
            // The time is kept in SystemBaseTime before Success, so a caller can read it there
            // once the query succeeds.
            SliceServiceAsyncInfo data = info as SliceServiceAsyncInfo;

            try
            {
                QueryBaseSystemTime query = new QueryBaseSystemTime(this);
                query.SyncExecute();
                // The field is written only after the command completes, so a failed query leaves
                // the previously read time in place.
                _systemDateTime = query.SystemTime;
            }
            catch (Exception exception)
            {
                data.Error(exception.Message);
                return;
            }
            data.Success();
        }

        /// <summary>
        /// Tells the base class that, for every unit of this type, diagnostics must run at the
        /// acquisition sample rate.
        /// </summary>
        public override bool RequireDiagnosticRateMatchSampleRate()
        {
            return true;
        }

        public override bool RangeBandwidthLimited
        {
            get { return _rangeBandwidthLimited; }
        }

        public override bool SupportsTimeSynchronization
        {
            get { return _supportsTimeSynchronization; }
        }

        /// <summary>
        /// Picks the range table from the cached _hardwareRevision without checking base type,
        /// unlike MakeConfigModuleFromInfoModule. Revision 1 uses the RevC tables. Anything else,
        /// including the unknown value -1, uses the SLICE2 IEPE table or the inherited
        /// StaticDASBridgeInfo.
        /// </summary>
        protected override double[] GetNominalRanges(BridgeType bridgeType)
        {
            if (_hardwareRevision == 1)
            {
                if (bridgeType == BridgeType.CurrentLoopShuntedIEPE)
                {
                    return StaticDASRevCIEPEInfo.NominalRanges;
                }

                return StaticDASRevCBridgeInfo.NominalRanges;
            }

            if (bridgeType == BridgeType.CurrentLoopShuntedIEPE)
            {
                return StaticDASIEPESLICE2Info.NominalRanges;
            }

            return StaticDASBridgeInfo.NominalRanges;
        }

        /// <summary>
        /// Sends no command. For each channel that asks for a cal signal check, the measured and
        /// target millivolts are set to null. results must be index-aligned with ChannelActions and
        /// be at least as long.
        /// </summary>
        protected override void PerformCalSignalCheck(DiagnosticsActions[] ChannelActions, SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            // When no channel asks for the check, results are left exactly as passed in.
            if (ChannelActions.Count(a => a.PerformCalSignalCheck) == 0)
            {
                return;
            }

            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].PerformCalSignalCheck)
                {
                    results[i].MeasuredCalSignalMv = null;
                    results[i].TargetCalSignalMv = null;
                }
            }
        }

        /// <summary>
        /// Builds the list of requested channel numbers in ChannelActions order and queries
        /// insertion gains only on PRO hardware of revision 1 or above. It then maps the returned
        /// gains back by walking the same order. The base type and revision are read from the unit
        /// on every call, which costs two attribute round trips before any check runs.
        /// </summary>
        protected override void PerformVoltageInsertionCheck(DiagnosticsActions[] ChannelActions, SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            int performCount = ChannelActions.Count(a => a.PerformVoltageInsertCheck);
            if (performCount == 0)
            {
                return;
            }

            int baseType = QueryBaseType();
            int hwRevision = QueryHardwareRevision();
            // Any base type other than PRO, or a revision below 1 (including the unknown -1), sets
            // the requested entries to null at this point, before the channel list is built.
            if (baseType != PROBaseType || hwRevision < 1)
            {
                //PRO only and support Rev A hardware only for now
                for(int i=0; i<ChannelActions.Length; i++)
                {
                    if(ChannelActions[i].PerformVoltageInsertCheck)
                    {
                        results[i].MeasuredGain = null;
                        results[i].TargetGain = null;
                    }
                }
            }

            QueryVoltageInsertaionResult_SLICE2 query = new QueryVoltageInsertaionResult_SLICE2(this);
            query.DeviceID = 0;

            // Sized to exactly the number of requested channels, with each DAS channel number cast
            // to byte. For example, flags {true, false, true} on channels 3, 4 and 5 give {3, 5}.
            byte[] channels = new byte[performCount];
            int channelIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].PerformVoltageInsertCheck)
                {
                    channels[channelIndex] = (byte)ChannelActions[i].DASChannelNumber;
                    channelIndex++;
                }
            }
            query.StackChannelList = channels;
            try
            {
                //PRO
                if (hwRevision >= 1 && baseType == PROBaseType)
                {
                    query.SyncExecute();
                    // ActualGain and ExpectedGain follow StackChannelList order, so a second
                    // counter walks them while i walks ChannelActions. In the example above,
                    // results[0] reads entry 0 and results[2] reads entry 1.
                    channelIndex = 0;
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformVoltageInsertCheck)
                        {
                            results[i].MeasuredGain = query.ActualGain[channelIndex];
                            results[i].TargetGain = query.ExpectedGain[channelIndex];
                            channelIndex++;
                        }
                    }
                }
                else
                {
                    //NANO and other future platforms
                    channelIndex = 0;
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformVoltageInsertCheck)
                        {
                            results[i].MeasuredGain = null;
                            results[i].TargetGain = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the command or in reading its arrays, clears every
                // requested entry, including gains already copied earlier in the loop.
                APILogger.Log("Failed to perform voltageinsertion check", ex);
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformVoltageInsertCheck)
                    {
                        results[i].MeasuredGain = null;
                        results[i].TargetGain = null;
                    }
                }
            }
        }

        /// <summary>
        /// True only when the protocol table allows SetMultipleEventMode, which InitMinProto
        /// registers at version 134.
        /// </summary>
        public override bool SupportsMultipleEvents()
        {
            if (IsCommandSupported(Commands.SetMultipleEventMode))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gated the same way as multiple events, also at protocol version 134.
        /// </summary>
        public override bool SupportsAutoArm()
        {
            return IsCommandSupported(Commands.SetAutoArm);
        }

        public override bool SupportsLevelTrigger()
        {
            return true;
        }

        /// <summary>
        /// Reads the first module's anti-alias filter rate; if that read throws, for example
        /// because there are no modules, the rate stays 0. The rate is accepted when both values
        /// are below 100000, both equal 200000, or both lie in 100000..199000. For example, filter
        /// 150000 with rate 120000 passes, while filter 150000 with rate 200000 fails. With a
        /// failed read (0), any rate below 100000 passes.
        /// </summary>
        public override bool CheckAAF(float rate)
        {
            float aafilterRateHz = 0;
            try
            {
                aafilterRateHz = ConfigData.Modules.First().AAFilterRateHz;
            }
            catch (Exception)
            {
            }

            if (aafilterRateHz < 100000 && rate < 100000)
            {
                return true;
            }

            if (aafilterRateHz == 200000 && rate == 200000)
            {
                return true;
            }

            if (aafilterRateHz >= 100000 && aafilterRateHz <= 199000 && rate >= 100000 && rate <= 199000)
            {
                return true;
            }

            if (aafilterRateHz < 100000 && rate < 100000)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Fixed page size that the WhatToDownload setter passes to WhatToDownloadSlice2.
        /// </summary>
        public int PageSize
        {
            get { return 16384; }
        }

        /// <summary>
        /// Samples left over from the previous page, kept between calls. The guarding lock is
        /// static, so it is shared across all instances.
        /// </summary>
        private ushort[] _leftOverData;
        private WhatToDownloadSlice2 _whatToDownload;
        private static object LeftOverDataLock = new object();

        /// <summary>
        /// Replaces any earlier leftover with the caller's array reference rather than a copy.
        /// </summary>
        public void PushLeftOverData(ushort[] data)
        {
            lock (LeftOverDataLock)
            {
                _leftOverData = data;
            }
        }

        /// <summary>
        /// Does not clear the stored data, so repeated calls return the same array until
        /// PushLeftOverData or the WhatToDownload setter replaces it. When nothing was pushed, it
        /// returns a new empty array.
        /// </summary>
        public ushort[] PopLeftOverData()
        {
            lock (LeftOverDataLock)
            {
                if (_leftOverData == null)
                {
                    return new ushort[0];
                }

                return _leftOverData;
            }
        }
        /// <summary>
        /// The setter discards leftover samples and wraps the request. The channel count is
        /// NumberOfChannels() for ALL_CHANNELS and 1 otherwise, and the page size is PageSize. The
        /// getter returns that wrapper, not the object that was assigned.
        /// </summary>
        public override DownloadRequest WhatToDownload
        {
            get
            {
                return _whatToDownload;
            }
            set
            {
                _leftOverData = new ushort[0];
                _whatToDownload = new WhatToDownloadSlice2(value, value.DASChannelNumber == DownloadRequest.ALL_CHANNELS ? NumberOfChannels() : 1, PageSize);
            }
        }

        /// <summary>
        /// Each call builds a fresh event data query, passing 120000 as its timeout argument.
        /// </summary>
        protected override QueryEventDataBase GetQueryEventData()
        {
            return new QueryEventData_SLICE2(this, 120000);
        }

        /// <summary>
        /// Writes the GUID text to a file named after the serial number plus "_GUID". The relative
        /// path resolves against the process's current directory. Each call overwrites the file, so
        /// only the latest GUID is kept, and failures are only logged.
        /// </summary>
        protected override void SetEventGuid(Guid guid)
        {
            try
            {
                File.WriteAllText(string.Format("{0}_GUID", SerialNumber),guid.ToString());
                APILogger.Log("SetEventGuid (", SerialNumber, "): ", guid.ToString());
            }
            catch (Exception ex)
            {
                APILogger.Log("Failed to set guid", ex);
            }
        }

        /// <summary>
        /// The event number is not used, so every event of a unit gets the GUID in that file. A
        /// missing file, or text that the Guid constructor rejects, yields Guid.Empty.
        /// </summary>
        protected override Guid GetEventGuid(int eventNum)
        {
            try
            {
                if (File.Exists(string.Format("{0}_GUID", SerialNumber)))
                {
                    string guidStr = File.ReadAllText(string.Format("{0}_GUID", SerialNumber));
                    APILogger.Log("GetEventGuid: ",SerialNumber, ": ", guidStr);
                    return new Guid(guidStr);
                }
            }catch(Exception ex)
            {
                APILogger.Log("Failed to get event guid", SerialNumber, ex);
            }

            return Guid.Empty;
        }

        protected override uint MaxAAFilterRateHz
        {
            get
            {
                return 200000; // The value in Hertz for the maximum supported AA Filter on the DAS.  Used when building an experiment.
            }
        }

        protected override uint MaxSampleRateHz
        {
            get
            {
                return 1000000;// The value in Hertz for the maximum supported sample rate on the DAS.  Used when building an experiment.
            }
        }

        /// <summary>
        /// Up to three modules get the full 1000000. Beyond that the rate is (12 - modules) *
        /// 100000, so 4 modules give 800000 and 6 give 600000. At 12 modules the rate is 0, and
        /// above 12 the negative product makes Convert.ToUInt32 throw OverflowException.
        /// </summary>
        public override uint MaxSampleRate()
        {
            //2/3 bandwidth allocation for modules > 3
            if (DASInfo.Modules.Length <= 3)
            {
                return MaxSampleRateHz;
            }
            return Convert.ToUInt32((12-DASInfo.Modules.Length)*100000);
        }

        /// <summary>
        /// The stream path builds GetRealtimeSamplesSLICE, while GetRealtimeSamplesClass builds
        /// GetRealtimeSamplesSLICE2. Both decode packets the same way and differ only in their base
        /// class.
        /// </summary>
        protected override GetRealtimeStreamSamples GetRealtimeStreamSamplesClass(ICommunication sock)
        {
            return new GetRealtimeSamplesSLICE(sock);
        }

        protected override GetRealtimeSamples GetRealtimeSamplesClass(ICommunication sock)
        {
            return new GetRealtimeSamplesSLICE2(sock);
        }

        /// <summary>
        /// Pairs each command with the lowest protocol version it needs. The dictionary is
        /// published only after every entry is added, and the same object is assigned rather than
        /// copied, so later changes to SLICE2_MinimumProtocols show through MinimumProtocols.
        /// </summary>
        public override void InitMinProto()
        {
            //SLICE2 revB
            SLICE2_MinimumProtocols.Add(Commands.GetRealtimeSamples, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.GetChannelParams, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SetChannelParams, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SetMultipleEventMode, 134);
            SLICE2_MinimumProtocols.Add(Commands.SetAutoArm, 134);
            SLICE2_MinimumProtocols.Add(Commands.GetSingleEvent, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Shunt_Parameters, 133);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Cal_Parameters_Backend, 140);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Relay_Status, 137);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Set_Global_Bin_Name, 130);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Set_Configuration_Mode, 136);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Configuration_Value_Backend, 140);
            SLICE2_MinimumProtocols.Add(Commands.PreTestSelfTestEnable, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.PreTestOffsetEnable, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SetStackLowPowerMode, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.RestoreDefaultConfig, 134);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Base_System_Time, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_System_Attribute2, 142);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Device_HWRevision, 140);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Detect_DIN, 134);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Stack_Sensor_ID, 136);
            SLICE2_MinimumProtocols.Add(Commands.SetFaultFlags, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_File_Write, 145);
            SLICE2_MinimumProtocols.Add(Commands.QueryEventAttribute, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_File_Parameters, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_File_Data, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SetStackSensorActivateBridge, 138);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Get_Supply_Voltage, 133);
            SLICE2_MinimumProtocols.Add(Commands.EnableExternalEventMode, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.QueryNetIdentifier, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SetNetOverride, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.ReloadComSettings, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.AbandonDownload, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.GetActualSampleRateParams, 133);
            SLICE2_MinimumProtocols.Add(Commands.DefaultComSettings, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.DefaultComSettingsForEthernet, 133);
            SLICE2_MinimumProtocols.Add(Commands.SetCertDate, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Set_Continuous_Baseline_Reset, 147);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Continous_Baseline_Reset_Complete_Test, 148);
            SLICE2_MinimumProtocols.Add(Commands.ResetToDefaultAAFilter, MIN_PROTOCOL_VER);
            SLICE2_MinimumProtocols.Add(Commands.ClearEventStorage, 139);
            SLICE2_MinimumProtocols.Add(Commands.SLICE_Trigger_Sweep_Now, 156);
            MinimumProtocols = SLICE2_MinimumProtocols;
        }
        /// <summary>
        /// Returns a new attributes object over the given communication on every call. No state
        /// survives between uses except the statics inside SLICE2ConfigAttributes.
        /// </summary>
        protected override Slice<T>.ConfigAttributes GetConfigAttributes(ICommunication com)
        {
            return new SLICE2ConfigAttributes(com);
        }
        /// <summary>
        /// Adds nothing to the base arm behaviour.
        /// </summary>
        protected override void AsyncArmNow(object asyncInfo)
        {
            base.AsyncArmNow(asyncInfo);
        }
        /// <summary>
        /// Builds one module with one analog input per reported channel. The IEPE flag is set from
        /// the module type, and the excitation and bridge lists from revision, base type and
        /// programmability. Revision and base type are queried inside the channel loop, so every
        /// channel costs two attribute round trips and refreshes the cached fields.
        /// </summary>
        protected override DASModule MakeConfigModuleFromInfoModule(InfoResult.Module infoModule)
        {
            DASModule module = new DASModule(infoModule.ModuleArrayIndex, this);

            module.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
            for (int count = 0; count < infoModule.NumberOfChannels; count++)
            {
                AnalogInputDASChannel channel = new AnalogInputDASChannel(module, count);

                switch (infoModule.TypeOfModule)
                {
                    case InfoResult.Module.ModuleType.SLICEIEPE:
                    case InfoResult.Module.ModuleType.SliceIEPE2High:
                        channel.IEPEChannel = true;
                        break;

                    case InfoResult.Module.ModuleType.SliceBridge:
                    case InfoResult.Module.ModuleType.SliceBridge2High:
                        channel.IEPEChannel = false;
                        break;
                }

                int hardwareRevision = QueryHardwareRevision();
                int baseType = QueryBaseType();
                //SLICE2 revC
                if (hardwareRevision == 1 && baseType == PROBaseType)
                {
                    // PRO hardware at revision 1 offers three excitation settings, listed with 4
                    // mA first.
                    channel.SupportedExcitation = new ExcitationVoltageOption[]
                    {
                        ExcitationVoltageOption._4Ma,
                        ExcitationVoltageOption._2Ma,
                        ExcitationVoltageOption._0Ma,
                    };
                }
                else
                {
                    // On other hardware, a switchable 0 mA option exists only when
                    // SetStackSensorActivateBridge is allowed (protocol 138). Otherwise 4 mA is
                    // the only choice.
                    if (IsCommandSupported(Commands.SetStackSensorActivateBridge))
                    {
                        channel.SupportedExcitation = new ExcitationVoltageOption[]
                        {
                            ExcitationVoltageOption._0Ma,
                            ExcitationVoltageOption._4Ma
                        };
                    }
                    else
                    {
                        channel.SupportedExcitation = new ExcitationVoltageOption[]
                        {
                            ExcitationVoltageOption._4Ma
                        };
                    }
                }

                // Revision 1 PRO adds the 3-wire setting to the three choices that programmable
                // modules get. Non-programmable modules are limited by their IEPE flag.
                if (hardwareRevision == 1 && baseType == PROBaseType)
                {
                    channel.SupportedBridges = new BridgeType[]
                    {
                        BridgeType.Bridge120OhmHalf, //300E series support these two
                        BridgeType.Bridge350OhmHalf,
                        BridgeType.CurrentLoopShuntedIEPE,
                        BridgeType.Bridge120OhmHalf_3Wire //under revC's interpretation this is the CSG 3-wire setting, (which DAS supports a 3-wire V2 measurement.)
                    };
                }
                else if(infoModule.IsProgrammable)
                {
                    channel.SupportedBridges = new BridgeType[]
                    {
                        BridgeType.Bridge120OhmHalf, //300E series support these two
                        BridgeType.Bridge350OhmHalf,
                        BridgeType.CurrentLoopShuntedIEPE
                    };
                }
                else
                {
                    // A fixed module offers only IEPE when its type marks it IEPE, and only the
                    // two half-bridge types otherwise.
                    if (channel.IEPEChannel)
                    {
                        channel.SupportedBridges = new BridgeType[] {
                            BridgeType.CurrentLoopShuntedIEPE
                        };
                    }
                    //TEDs doesn't support constant current... supporting cause we don't know the bridge type
                    else
                    {
                        channel.SupportedBridges = new BridgeType[] {
                        BridgeType.Bridge120OhmHalf,
                        BridgeType.Bridge350OhmHalf
                    };
                    }

                }

                module.Channels[count] = (channel);
            }
            return module;
        }

        /// <summary>
        /// Prefers the single stack low-power command. Without it, each module's power supply is
        /// disabled using a 1-based module number. One module failing is logged and skipped, so
        /// Success is still reported. With no DASInfo or modules, nothing is sent and Success is
        /// still reported.
        /// </summary>
        protected override void AsyncEnterLowPowerMode(object asyncInfo)
        {
            SliceServiceAsyncInfo data = asyncInfo as SliceServiceAsyncInfo;
            try
            {
                if (IsCommandSupported(Commands.SetStackLowPowerMode))
                {
                    var cmd = new SetStackLowPowerMode(this);
                    cmd.SyncExecute();
                }
                else if (DASInfo != null && DASInfo.Modules != null)
                {
                    for (int j = 0; j < this.DASInfo.Modules.Length; j++)
                    {
                        try
                        {
                            DisablePowerSupply(this.DASInfo.Modules[j].TypeOfModule, (byte)(j + 1));
                        }
                        catch (Exception ex2)
                        {
                            APILogger.Log("problem disabling power supply", ex2);
                        }
                    }
                }
                data.Success();
            }
            catch (CanceledException)
            {
                // Cancellation is reported separately from errors, so the caller can tell a cancel
                // apart from a failure.
                data.Cancel();
                return;
            }
            catch (Exception ex)
            {
                data.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads the unit's total event count, then gathers four things for each event: GUID, fault
        /// flags, downloaded status and arm attempts. It then publishes them together. With zero
        /// events the GUID, fault and arm lists are cleared, but EventDownloadedStatus keeps its
        /// previous value.
        /// </summary>
        protected override void RetrieveEventGuids()
        {
            try
            {
                QueryTotalEventCount totalEventCountCmd = new QueryTotalEventCount(this, 120000);
                totalEventCountCmd.SyncExecute();
                if (totalEventCountCmd.Count > 0)
                {
                    // Cleared before the per-event work starts. If anything later throws out of
                    // the loop, these stay null while EventDownloadedStatus keeps its old array.
                    EventGuids = null;
                    FaultFlags = null;
                    ArmAttempts = null;
                    // The lists are built locally and published only at the end, so readers never
                    // see a half-filled array.
                    Guid[] guidLists = new Guid[totalEventCountCmd.Count];
                    byte[] armAttempts = new byte[totalEventCountCmd.Count];
                    bool[] eventDownloadedStatus = new bool[totalEventCountCmd.Count];
                    // One attribute query is reused for every event, with only EventNumber
                    // changing. The Stop attribute's value is taken as the event's fault flags and
                    // cast to ushort.
                    QueryEventAttribute faultFlagsCmd = new QueryEventAttribute(this, 120000);
                    ushort[] faultFlagsList = new ushort[totalEventCountCmd.Count];
                    faultFlagsCmd.Key = AttributeTypes.ArmAndEventAttributes.Stop;

                    for (ushort eventNum = 0; eventNum < totalEventCountCmd.Count; eventNum++)
                    {
                        faultFlagsCmd.EventNumber = eventNum;
                        guidLists[eventNum] = GetEventGuid(eventNum);
                        faultFlagsList[eventNum] = 0;
                        // Support is checked again for each event. A failed fault flag read is
                        // logged, and that event's flags stay 0.
                        if (IsCommandSupported(Commands.SetFaultFlags))
                        {
                            try
                            {
                                faultFlagsCmd.SyncExecute();
                                faultFlagsList[eventNum] = (ushort) faultFlagsCmd.Value;
                            }
                            catch (Exception ex)
                            {
                                APILogger.Log("could not get fault flags", ex);
                            }
                        }
                        try
                        {
                            // If the download-status check fails, that event is left marked as not
                            // downloaded (false) with no arm attempts.
                            ConfigAttributes ca = GetConfigAttributes(this);
                            uint futureTime;
                            // The future time that this call returns is discarded; only the
                            // downloaded flag is kept.
                            eventDownloadedStatus[eventNum] = ca.EventHasBeenDownloaded(eventNum, out futureTime);
                            armAttempts[eventNum] = ca.GetEventArmAttempts(eventNum);
                        }
                        catch(Exception)
                        {
                        }
                    }

                    // All four arrays are assigned together, after every event has been visited.
                    EventGuids = guidLists;
                    FaultFlags = faultFlagsList;
                    ArmAttempts = armAttempts;
                    EventDownloadedStatus = eventDownloadedStatus;
                }
                else
                {
                    EventGuids = null;
                    FaultFlags = null;
                    ArmAttempts = null;
                }
            }
            catch (CommandException ex)
            {
                //A timeout waiting for the response from this command can
                //happen with the original SLICE2 board even on successful
                //arms.  For now, it seems the most reasonable to just ignore
                //the noResponse error.
                if (ex.Error != CommandErrorReason.NoResponse)
                {
                    APILogger.LogString("DASFactory.RetriveEventGuids: ");
                    APILogger.LogException(ex);
                }
            }
            catch(Exception ex)
            {
                APILogger.LogString("DASFactory.RetriveEventGuids: ");
                APILogger.LogException(ex);
            }
            
                
        }

        protected override void AsyncUpdateIDs(object configAsyncInfo)
        {
            SliceServiceAsyncInfo info = configAsyncInfo as SliceServiceAsyncInfo;

            // Falls back to the base implementation when the unit lacks the stack sensor ID
            // command (protocol 136) or its first module is not programmable. Only module 0 is
            // checked, and it is read outside the try.
            if (!IsCommandSupported(Commands.SLICE_Get_Stack_Sensor_ID) || !DASInfo.Modules[0].IsProgrammable)
            {
                base.AsyncUpdateIDs(configAsyncInfo);
                return;
            }

            try
            {
                // One query returns IDs and type codes for the whole stack. These are read by a
                // running index over every channel of every configured module in order.
                QueryStackSensorIDs queryIds = new QueryStackSensorIDs(this);
                queryIds.SyncExecute();

                int index = 0;

                foreach (DASModule mod in ConfigData.Modules)
                {
                    foreach (DASChannel anyChannel in mod.Channels)
                    {
                        if (anyChannel is AnalogInputDASChannel)
                        {
                            AnalogInputDASChannel chan = anyChannel as AnalogInputDASChannel;

                            // Each ID's bytes are hex-encoded into an EID. An ID that fails
                            // validation leaves the channel with an empty ID array rather than an
                            // invalid one.
                            EID newEID = new EID(HexEncoding.ToString(queryIds.IDs[index]));
                            if (newEID.IsValid())
                            {
                                chan.IDs = new EID[] { newEID };
                            }
                            else
                            {
                                chan.IDs = new EID[0];
                            }

                            // A type code of 0x02 sets the IEPE flag, and any other code clears
                            // it, so this overrides the flag set from the module type in
                            // MakeConfigModuleFromInfoModule.
                            if (Convert.ToInt32(queryIds.Types[index]) == 0x02)
                            {
                                chan.IEPEChannel = true;
                            }
                            else
                            {
                                chan.IEPEChannel = false;
                            }

                            
                        }
                        // Advances for non-analog channels too, so the n-th channel overall always
                        // reads entry n of IDs and Types.
                        index++;
                    }
                }

                info.Success();
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported, including an index past the end of the
                // returned arrays. Channels updated before the failure keep their new values.
                APILogger.Log("Failed to update ids - ", ex);
                info.Error("Failed to update IDS", ex);
            }
        }

        /// <summary>
        /// Queues the configuration query on a worker and returns at once. The result comes back
        /// through the callback.
        /// </summary>
        void IConfigurationActions.QueryConfiguration(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice2.QueryConfiguration", AsyncQueryConfiguration, info);
        }

        /// <summary>
        /// Returns -1 when the revision command is not allowed (protocol 140) or the query fails.
        /// Only a successful read updates _hardwareRevision, which GetNominalRanges relies on, so a
        /// failure keeps the last good value.
        /// </summary>
        private int QueryHardwareRevision()
        {
            if (!IsCommandSupported(Commands.SLICE_Get_Device_HWRevision))
            {
                return UNKNOWN_REVISION;
            }

            try
            {
                QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(this);
                query.Key = AttributeTypes.SystemAttributesSLICE2.HWRevision;
                query.SyncExecute();
                _hardwareRevision = Convert.ToInt32(query.Value);
                return Convert.ToInt32(query.Value);
            }
            catch(Exception ex)
            {
                APILogger.Log("failed to get hardware revision", ex);
                
            }
            return UNKNOWN_REVISION;
        }

        /// <summary>
        /// Unlike the revision query, this sends the attribute query without a protocol check. On
        /// success it caches the value in _baseType.
        /// </summary>
        private int QueryBaseType()
        {
            try
            {
                // Any exception gives -1.
                var query = new QuerySystemAttributeSLICE2(this);
                query.Key = AttributeTypes.SystemAttributesSLICE2.BaseType;
                query.SyncExecute();
                _baseType = Convert.ToInt32(query.Value);
                return Convert.ToInt32(query.Value);
            }
            catch (Exception ex)
            {
                APILogger.Log("failed to get base type", ex);

            }
            return UNKNOWNBaseType;
        }

        /// <summary>
        /// Written by AsyncQueryTime and read by SystemBaseTime; it stays DateTime.MinValue until a
        /// query succeeds.
        /// </summary>
        private DateTime _systemDateTime = DateTime.MinValue;
        private int _hardwareRevision = UNKNOWN_REVISION;
        private int _baseType = UNKNOWNBaseType;

        /// <summary>
        /// Loads the cache first, which can throw a CommandException when the unit's attributes
        /// cannot be read. After that, a key that is not present yields an empty string rather than
        /// null.
        /// </summary>
        public override string GetUserAttribute(AttributeTypes.SliceUserAttributes attribute)
        {
            //SUPPORT_CONFIG_PARITY
            CreateUserAttributesIfNeeded();
            lock (USER_ATTRIBUTE_LOCK)
            {
                if (!_userAttributes.ContainsKey((ushort) attribute))
                {
                    return String.Empty;
                }
                return _userAttributes[(ushort) attribute];
            }
        }

        /// <summary>
        /// Updates the cached value first, then serializes the whole dictionary and stores it as
        /// the UserAttributes file. A storage failure is only logged, and the cache keeps the new
        /// value. If serialization throws and leaves the builder empty, the store returns early and
        /// nothing is written.
        /// </summary>
        public override void SetUserAttribute(AttributeTypes.SliceUserAttributes attribute, string value)
        {
            //SUPPORT_CONFIG_PARITY
            CreateUserAttributesIfNeeded();
                lock (USER_ATTRIBUTE_LOCK)
                {
                    _userAttributes[(ushort) attribute] = value;
                    StringBuilder builder = new StringBuilder();
                    try
                    {
                        using (XmlWriter writer = XmlWriter.Create(builder))
                        {
                            _userAttributes.WriteXml(writer);
                        }
                    }
                    catch
                    {
                        
                    }
                    try
                    {
                        GetConfigAttributes(this).StoreXMLConfig(builder.ToString(), ConfigAttributes.FileStore.UserAttributes);
                    }
                    catch (Exception exc)
                    {
                        APILogger.Log(exc);
                    }
                }
            

        }

        /// <summary>
        /// Loads the cache at most once under the static lock. A blank store leaves an empty
        /// dictionary. An UnknownAttribute command error also leaves it empty but loaded.
        /// </summary>
        private void CreateUserAttributesIfNeeded()
        {
            lock (USER_ATTRIBUTE_LOCK)
            {
                if (_userAttributes == null)
                {
                    //Files are causing us issues on Linux.  They're not being written with the correct permissions for some reason
                    //so we're using dictionary s instead.
                    _userAttributes= new SerializableDictionary<int, string>();
                    try
                    {
                        // Reads and decompresses the UserAttributes store from the unit. That read
                        // returns an empty string when the marker bytes are all 0xFF, so a unit
                        // with no stored attributes starts with an empty dictionary.
                        string config = GetConfigAttributes(this).RetrieveXMLConfig(ConfigAttributes.FileStore.UserAttributes, this);
                        if (!String.IsNullOrEmpty(config))
                        {
                            config = config.Replace("\0",string.Empty);//prevent XmlReader from choking on null char
                            XmlReaderSettings settings = new XmlReaderSettings();
                            settings.IgnoreComments = true;//this is necessary because .net writes contentType as a comment to the xml header and the deserializer dies
                            settings.IgnoreWhitespace = true;
                            using (StringReader stringReader = new StringReader(config))
                            {
                                using (XmlReader reader = XmlReader.Create(stringReader, settings))
                                {
                                    _userAttributes.ReadXml(reader);
                                }
                            }

                            
                        }
                    }
                    catch (CommandException exception)
                    {
                        // An attribute the unit does not hold reads as no attributes. After any
                        // other failed read nothing is kept, so a set cannot write its one
                        // attribute over the unit's others; the next call reads again.
                        if (exception.Error != CommandErrorReason.UnknownAttribute)
                        {
                            _userAttributes = null;
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    
                }
                
            }
        }

        /// <summary>
        /// Parses with NumberStyles.Any and the invariant culture. For example, "12" gives 12,
        /// while a missing attribute or text such as "abc" gives -1.
        /// </summary>
        public override int GetDASDisplayOrder()
        {
            int value;
            if (int.TryParse(GetUserAttribute(AttributeTypes.SliceUserAttributes.DASDisplayOrder), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return -1;
        }
        public override void SetDASDisplayOrder(int order)
        {
            SetUserAttribute(AttributeTypes.SliceUserAttributes.DASDisplayOrder,order.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Joins the order as comma-separated invariant integers, so {2, 0, 1} is stored as
        /// "2,0,1". An empty array stores an empty string.
        /// </summary>
        public override void SetChannelDisplayOrder(int[] order)
        {

            var existing = GetUserAttribute(AttributeTypes.SliceUserAttributes.ChannelDisplayOrder);
            
            StringBuilder builder = new StringBuilder();
            foreach(int o in order)
            {
                if(builder.Length > 0)
                {
                    builder.Append(",");
                }
                builder.Append(o.ToString(CultureInfo.InvariantCulture));
            }

            SetUserAttribute(AttributeTypes.SliceUserAttributes.ChannelDisplayOrder,builder.ToString());
        }

        /// <summary>
        /// Splits on commas and drops any piece that does not parse, so "2,x,1" reads as {2, 1}.
        /// Parsing here uses the current culture, while writing uses the invariant one.
        /// </summary>
        public override int[] GetChannelDisplayOrder()
        {
            List<int> list = new List<int>();
            var str = GetUserAttribute(AttributeTypes.SliceUserAttributes.ChannelDisplayOrder);
            if (!String.IsNullOrWhiteSpace(str))
            {
                foreach (var s in str.Split(','))
                {
                    int value;
                    if (int.TryParse(s, out value))
                    {
                        list.Add(value);
                    }
                }
            }

            return list.ToArray();

        }

        /// <summary>
        /// Decodes one realtime packet. The 8-byte parameter header holds the sample number at
        /// offset 0, and after it come 16-bit samples interleaved by channel, one frame per sample
        /// index.
        /// </summary>
        public class GetRealtimeSamplesSLICE : GetRealtimeStreamSamples
        {
            public GetRealtimeSamplesSLICE(ICommunication sock) : base(sock)
            {
            }
            public GetRealtimeSamplesSLICE(ICommunication sock, int TimeoutMillisec) : base(sock,TimeoutMillisec)
            {
            }
            protected override CommandReceiveAction WholePackage()
            {
                try
                {
                    if (response.Status == CommandPacketBase.CommandStatus.NoError)
                    {
                        ushort sampleData = 0;
                        int totalSamples, startData, index, currentChan;

                        // Integer division drops any partial frame. For example, 8 channels with
                        // 168 parameter bytes give (168 - 8) / 16 = 10 samples per channel. A
                        // length below 8 gives a negative count, so the array allocation throws
                        // and the catch reports 0 samples.
                        totalSamples = (response.ParameterLength - 8) / (_channels * 2);
                        _samplesreturned = totalSamples;
                        uint channels = _channels;

                        _data = new List<short[]>((int)channels);

                        if (response.ParameterLength > 0)
                        {
                            // The sample number is read only when there are parameter bytes at
                            // all. The sample count above is already computed by this point.
                            response.GetParameter(0, ref _samplenumber);
                        }

                        for (currentChan = 0; currentChan < _channels; currentChan++)
                        {
                            _data.Add(new short[totalSamples]);
                        }

                        startData = 8;

                        for (index = 0; index < totalSamples; index++)
                        {
                            for (currentChan = 0; currentChan < _channels; currentChan++)
                            {
                                response.GetParameter(startData, ref sampleData);
                                // Swaps the two bytes and adds 32768, and the cast to short keeps
                                // the low 16 bits. A swapped value of 0x8000 therefore becomes 0,
                                // 0x0000 becomes -32768, and 0xFFFF becomes 32767.
                                _data[currentChan][index] = (short)((((sampleData & 0xFF) << 8) | ((sampleData >> 8) & 0xFF)) + 32768);
                                startData += 2;
                            }
                        }
                        
                        return CommandReceiveAction.Done;
                    }
                }
                catch
                {
                    // A decoding error sets the count to 0 but can leave _data partly filled. Done
                    // is returned in every case, and a non-NoError status changes no fields.
                    _samplesreturned = 0;
                }
                return CommandReceiveAction.Done;
            }
        }

        /// <summary>
        /// Decodes packets exactly as GetRealtimeSamplesSLICE does, but for the non-stream realtime
        /// request.
        /// </summary>
        public class GetRealtimeSamplesSLICE2 : GetRealtimeSamples
        {
            public GetRealtimeSamplesSLICE2(ICommunication sock)
                : base(sock)
            {
            }
            public GetRealtimeSamplesSLICE2(ICommunication sock, int TimeoutMillisec)
                : base(sock, TimeoutMillisec)
            {
            }
            protected override CommandReceiveAction WholePackage()
            {
                try
                {
                    if (response.Status == CommandPacketBase.CommandStatus.NoError)
                    {
                        ushort sampleData = 0;
                        int totalSamples, startData, index, currentChan;

                        totalSamples = (response.ParameterLength - 8) / (_channels * 2);
                        _samplesreturned = totalSamples;
                        uint channels = _channels;

                        _data = new List<short[]>((int)channels);

                        if (response.ParameterLength > 0)
                        {
                            response.GetParameter(0, ref _samplenumber);
                        }

                        for (currentChan = 0; currentChan < _channels; currentChan++)
                        {
                            _data.Add(new short[totalSamples]);
                        }

                        startData = 8;

                        for (index = 0; index < totalSamples; index++)
                        {
                            for (currentChan = 0; currentChan < _channels; currentChan++)
                            {
                                response.GetParameter(startData, ref sampleData);
                                _data[currentChan][index] = (short)((((sampleData & 0xFF) << 8) | ((sampleData >> 8) & 0xFF)) + 32768);
                                startData += 2;
                            }
                        }

                        return CommandReceiveAction.Done;
                    }
                }
                catch
                {
                    _samplesreturned = 0;
                }
                return CommandReceiveAction.Done;
            }
        }

        /// <summary>
        /// Stores and reads configuration XML in unit files. Each file starts with a four-byte
        /// marker and a four-byte payload length, followed by gzip data from byte 8. For the
        /// general and non-user-attribute stores, a copy is also kept on the PC.
        /// </summary>
        protected class SLICE2ConfigAttributes : ConfigAttributes
        {
            /// <summary>
            /// Does nothing for this unit type.
            /// </summary>
            public override void PurgeStaleData(IDASCommunication das)
            {
            }

            public SLICE2ConfigAttributes(ICommunication _com) : base(_com)
            {
            }

            /// <summary>
            /// The length field starts at half of this value (byte 4), and the payload starts at
            /// this value (byte 8).
            /// </summary>
            private static uint XML_HEADER_LENGTH = 8;
            /// <summary>
            /// Written byte by byte at offset 0. The read methods compare it as a single uint built
            /// with BitConverter, which matches because both sides use the same byte order.
            /// </summary>
            private static byte[] XML_STORE_MAGIC_BYTES = new byte[] { 0xAA, 0x55, 0xA5, 0x5A };

            /// <summary>
            /// Static, so every instance serializes store and retrieve on one lock.
            /// RetrieveEventXMLConfig re-enters it through RetrieveXMLConfig, which works because
            /// Monitor locks are reentrant.
            /// </summary>
            private static object _storeXMLConfigLock = new object();

            /// <summary>
            /// Writes the config in a fixed order: marker, length, payload chunks, then a 100 ms
            /// pause and a serial-number query. After that it reads back the marker and writes the
            /// PC copy. Empty input returns before anything is sent, so an existing stored file is
            /// kept.
            /// </summary>
            public override void StoreXMLConfig(string data, SliceServiceAsyncInfo info, double ProgressSteps, bool EventConfig)
            {
                lock (_storeXMLConfigLock)
                {
                    if (String.IsNullOrEmpty(data))
                    {
                        //Return early, no need to write back an empty file!
                        return;
                    }

                    byte[] buffer = null;
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (GZipStream zipStream = new GZipStream(memoryStream, CompressionMode.Compress, false))
                        {
                            byte[] inData = Encoding.UTF8.GetBytes(data);
                            zipStream.Write(inData, 0, inData.Length);
                            zipStream.Flush();
                            zipStream.Close();
                            // The gzip stream must be closed before the buffer is read, so the
                            // trailer gets flushed. ToArray holds only the bytes written, and
                            // still works on the closed stream.
                            buffer = memoryStream.ToArray();
                        }
                    }

                    // File 1 holds event config and file 0 holds the general config, matching the
                    // IDs that RetrieveXMLConfig(bool) reads.
                    var fileId = EventConfig ? Convert.ToUInt16(1) : Convert.ToUInt16(0);

                    SetFileData xmlDataInfo = new SetFileData(com, 600000);
                    xmlDataInfo.StartByteCount = 0;
                    xmlDataInfo.FileID = fileId;
                    xmlDataInfo.Data = XML_STORE_MAGIC_BYTES;
                    xmlDataInfo.SyncExecute();

                    xmlDataInfo.StartByteCount = (XML_HEADER_LENGTH / 2);
                    xmlDataInfo.FileID = fileId;
                    // The compressed length is written in machine byte order. The read side
                    // decodes it with BitConverter, which uses the same order.
                    xmlDataInfo.Data = BitConverter.GetBytes((uint) buffer.Length);
                    xmlDataInfo.SyncExecute();

                    {
                        // The loop writes chunks of MaximumFileStreamBytes and trims the last one.
                        // With a 256-byte maximum and a 600-byte buffer, it writes 256 bytes at
                        // offset 8, 256 at 264 and 88 at 520. count then jumps to 768 and the loop
                        // ends.
                        for (uint count = 0; count < buffer.Length; )
                        {
                            long length = xmlDataInfo.MaximumFileStreamBytes;
                            if ((count + xmlDataInfo.MaximumFileStreamBytes) > buffer.Length)
                            {
                                length = buffer.Length - count;
                            }
                            byte[] subBuffer = new byte[length];
                            Array.Copy(buffer, count, subBuffer, 0, length);
                            xmlDataInfo.Data = subBuffer;
                            // The chunk's CRC is logged so that the write side can be compared
                            // with the per-chunk CRCs the read side logs.
                            APILogger.Log("Writing " + count.ToString() + ", CRC: " + CalculateCrc32(new List<byte>(subBuffer)).ToString());

                            xmlDataInfo.FileID = fileId;
                            xmlDataInfo.StartByteCount = (count + XML_HEADER_LENGTH);

                            xmlDataInfo.SyncExecute();
                            count += xmlDataInfo.MaximumFileStreamBytes;
                        }

                        Thread.Sleep(100);
                        QuerySystemAttribute systemQuery = new QuerySystemAttribute(com);
                        systemQuery.Key = AttributeTypes.SystemAttributes.SerialNumber;
                        systemQuery.SyncExecute();

                        QueryFileData verify = new QueryFileData(com);
                        verify.FileID = fileId;
                        verify.StartByteCount = 0;
                        verify.EndByteCount = ((XML_HEADER_LENGTH / 2) - 1);
                        verify.SyncExecute();
                        // All four magic bytes are compared here. A mismatch is only logged, and
                        // the PC copy is still written.
                        if (verify.Data[0] != XML_STORE_MAGIC_BYTES[0]
                            || verify.Data[1] != XML_STORE_MAGIC_BYTES[1]
                            || verify.Data[2] != XML_STORE_MAGIC_BYTES[2]
                            || verify.Data[3] != XML_STORE_MAGIC_BYTES[3])
                        {
                            APILogger.Log("magic byte mismatch");
                        }

                        StoreXmlConfigPC(data);
                    }
                }
            }

            /// <summary>
            /// Pads odd-length input with one zero byte, which changes the list passed in. It then
            /// feeds each 16-bit word, read in machine order, through Math_DoCRC16Step starting
            /// from 0xFFFF. The result always fits in 16 bits. Callers pass a fresh copy, so their
            /// buffers are unchanged.
            /// </summary>
            private static uint CalculateCrc32(List<byte> data)
            {
                if (data.Count % 2 > 0)
                {
                    data.Add(0);
                }

                ushort crc = 0xFFFF;

                Byte[] buffer = data.ToArray();

                for (Int32 i = 0; i < buffer.Length; i += 2)
                {
                    ushort data16 = BitConverter.ToUInt16(buffer, i);
                    crc = Utility.Utility.Math_DoCRC16Step(data16, crc);
                }


                return crc;
            }



            /// <summary>
            /// Reads the marker, length and payload of file 1 or file 0, then decompresses it. A
            /// marker read shorter than 4 bytes gives "". Any failure is logged, after which
            /// general config falls back to the PC copy and event config yields "".
            /// </summary>
            public override string RetrieveXMLConfig(bool EventConfig)
            {
                lock (_storeXMLConfigLock)
                {
                    string str = "";
                    try
                    {

                        var data = new List<byte>();
                        data.Clear();
                        QueryFileData query = new QueryFileData(com, 600000);

                        var fileId = EventConfig ? Convert.ToUInt16(1) : Convert.ToUInt16(0); //event config 1 - general config 0 - control with defines in c file

                        query.FileID = fileId;
                        query.StartByteCount = 0;
                        // End offsets are inclusive, so 0 to 3 reads the four marker bytes.
                        query.EndByteCount = ((XML_HEADER_LENGTH / 2)  - 1);
                        query.SyncExecute();

                        if (query.Data.Length < 4)
                        {
                            return "";
                        }

                        if (BitConverter.ToUInt32(query.Data, 0) != BitConverter.ToUInt32(XML_STORE_MAGIC_BYTES, 0))
                        {
                            throw new InvalidDataException("Magic bytes not found");
                        }

                        query.FileID = fileId;
                        query.StartByteCount = (XML_HEADER_LENGTH / 2);
                        query.EndByteCount = (XML_HEADER_LENGTH - 1);
                        query.SyncExecute();
                        uint maxDataLength = BitConverter.ToUInt32(query.Data, 0);

                        // Rejects stored lengths above 2^21 (2097152 bytes) before any payload is
                        // read.
                        if (Math.Pow(2, 21) < maxDataLength)
                        {
                            throw new InvalidDataException("data length is greater than store size");
                        }

                        // The loop reads inclusive byte windows. A 600-byte payload with a
                        // 256-byte maximum reads 8..263, 264..519 and 520..607.
                        for (uint count = 0; count < maxDataLength; )
                        {
                            uint length = query.MaximumFileStreamBytes;
                            if (((long)count + query.MaximumFileStreamBytes) > (long)maxDataLength)
                            {
                                length = maxDataLength - count;
                            }
                            query.StartByteCount = (XML_HEADER_LENGTH + count);
                            query.EndByteCount = ((XML_HEADER_LENGTH - 1) + (count + length));
                            query.FileID = fileId;
                            query.SyncExecute();
                            APILogger.Log("Read " + count.ToString() + " CRC: " + CalculateCrc32(new List<byte>(query.Data)).ToString());

                            // Inserting at count is the same as appending only while every earlier
                            // read returned its full chunk. A short read makes the index exceed
                            // the list length, which throws and lands in the fallback.
                            data.InsertRange((int)count, query.Data);
                            count += query.MaximumFileStreamBytes;
                        }
                        if (data.Count < 1)
                        {
                            throw new Exception("Attributes are empty");
                        }

                        var buffer = new byte[4096];
                        using (MemoryStream memoryStream = new MemoryStream(data.ToArray()))
                        {
                            using (GZipStream sourceStream = new GZipStream(memoryStream, CompressionMode.Decompress, false))
                            {
                                // str is still empty here, so the result stream starts with no
                                // preset capacity and grows as it is written.
                                using (MemoryStream resultStream = new MemoryStream(str.Length * 10))
                                {
                                    try
                                    {
                                        int count = sourceStream.Read(buffer, 0, buffer.Length);
                                        while (count > 0)
                                        {
                                            resultStream.Write(buffer, 0, count);
                                            count = sourceStream.Read(buffer, 0, buffer.Length);
                                        }
                                        sourceStream.Close();
                                        str = (Encoding.UTF8.GetString(resultStream.ToArray()));
                                    }
                                    catch (InvalidDataException)
                                    {
                                        //handles case of legacy non-gzipped data
                                        str = (Encoding.UTF8.GetString(data.ToArray()));
                                        if (!str.Contains("xml"))
                                        {
                                            //somehow InvalidDataException may occur when we don't have
                                            //legacy but random garbage.. make the best attempt to convert
                                            //to garbage
                                            str = "";
                                            throw new Exception("Invalid data");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        APILogger.Log("failed to retrieve xml config - EventConfig: ", EventConfig.ToString(),
                                      " error: ", exception);
                        //try to read legacy non-gzipped archive 
                        if (!EventConfig)
                        {
                            // Uses the serial-number XML file beside the assembly, or an empty
                            // string if that file is missing or unreadable.
                            str = RetrieveXmlConfigPC();
                        }
                    }
                    //logging will be turned off in unit tests which can cause an exception
                    try
                    {
                        APILogger.Log(com.SerialNumber, "XML Config\n", Slice<T>.ConfigAttributes.PrettyPrint(str));
                    }
                    catch (Exception)
                    {
                    }


                    return str;
                }
            }

            /// <summary>
            /// Deletes any existing copy before writing, so a failed write can leave no file at
            /// all. Exceptions are only logged.
            /// </summary>
            private void StoreXmlConfigPC(string data)
            {
                try
                {
                    var xmlPath = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName,
                                             string.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(xmlPath))
                    {
                        File.Delete(xmlPath);
                    }
                    using (var sw = File.CreateText(xmlPath))
                    {
                        sw.Write(data);
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log(ex);
                }
            }

            /// <summary>
            /// Same layout and chunking as the EventConfig overload, but the file ID is the
            /// FileStore enum value. There is no pause and no marker read-back. The PC copy is
            /// skipped for user attributes, so those live only on the unit.
            /// </summary>
            public override void StoreXMLConfig(string data, ConfigAttributes.FileStore fileStore)
            {
                lock (_storeXMLConfigLock)
                {
                    if (String.IsNullOrEmpty(data))
                    {
                        //Return early, no need to write back an empty file!
                        return;
                    }


                    byte[] buffer = null;
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (GZipStream zipStream = new GZipStream(memoryStream, CompressionMode.Compress, false))
                        {
                            byte[] inData = Encoding.UTF8.GetBytes(data);
                            zipStream.Write(inData, 0, inData.Length);
                            zipStream.Flush();
                            zipStream.Close();
                            // The gzip stream must be closed before the buffer is read, so the
                            // trailer gets flushed. ToArray holds only the bytes written, and
                            // still works on the closed stream.
                            buffer = memoryStream.ToArray();
                        }
                    }

                    var fileId = (ushort) fileStore;


                    {
                        //StartByteCount == 0
                        SetFileData xmlDataInfo = new SetFileData(com, 600000);
                        xmlDataInfo.StartByteCount = 0;
                        xmlDataInfo.FileID = fileId;
                        xmlDataInfo.Data = XML_STORE_MAGIC_BYTES;
                        xmlDataInfo.SyncExecute();

                        xmlDataInfo.StartByteCount = (XML_HEADER_LENGTH / 2); //4;
                        xmlDataInfo.FileID = fileId;
                        xmlDataInfo.Data = BitConverter.GetBytes((uint) buffer.Length);
                        xmlDataInfo.SyncExecute();

                        // The payload always starts right after the 8-byte header, and each chunk
                        // is written at that offset plus its position in the compressed buffer.
                        uint streamOffset = (XML_HEADER_LENGTH); //8
                        for (uint count = 0; count < buffer.Length; )
                        {
                            long length = xmlDataInfo.MaximumFileStreamBytes;
                            if ((count + xmlDataInfo.MaximumFileStreamBytes) > buffer.Length)
                            {
                                length = buffer.Length - count;
                            }
                            byte[] subBuffer = new byte[length];
                            Array.Copy(buffer, count, subBuffer, 0, length);
                            xmlDataInfo.Data = subBuffer;

                            xmlDataInfo.FileID = fileId;
                            xmlDataInfo.StartByteCount = (streamOffset + count);

                            xmlDataInfo.SyncExecute();
                            count += xmlDataInfo.MaximumFileStreamBytes;
                        }

                        //backwards compatibility
                        if (Slice<T>.ConfigAttributes.FileStore.UserAttributes != fileStore)
                        {
                            StoreXmlConfigPC(data);
                        }
                    }
                  
                }
            }

            /// <summary>
            /// Returns an empty string when the file is missing or cannot be read. Read errors are
            /// logged rather than thrown.
            /// </summary>
            private string RetrieveXmlConfigPC()
            {
                try
                {
                    var xmlPath = Path.Combine(
                        new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName,
                        string.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(xmlPath))
                    {
                        return File.ReadAllText(xmlPath);
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log(ex);
                }
                return "";
            }

            /// <summary>
            /// Tries event config first, then falls back to the general config when the result is
            /// empty. The event number is used only in log messages.
            /// </summary>
            public override string RetrieveEventXMLConfig(int eventNum, QueryDownloadProgress progress)
            {
                lock (_storeXMLConfigLock)
                {
                    string str = string.Empty;

                    try
                    {
                        str = this.RetrieveXMLConfig(true);
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("failed to retrieve event xml config for event ", eventNum, ex);
                    }

                    if (String.IsNullOrEmpty(str))
                    {
                        APILogger.Log("failed to retrieve event xml config (it was empty) for event ", eventNum);
                        str = this.RetrieveXMLConfig(false);
                    }

                    return str;
                }
            }

            /// <summary>
            /// Works like the EventConfig read, with one addition: a marker of all 0xFF counts as
            /// no config and gives "". On failure, non-user-attribute stores fall back to the PC
            /// copy. A CommandException on user attributes is rethrown, and other user-attribute
            /// failures yield "".
            /// </summary>
            public override string RetrieveXMLConfig(ConfigAttributes.FileStore fileStore, IDASCommunication das)
            {
                lock (_storeXMLConfigLock)
                {
                    string str = "";
                    try
                    {

                        var data = new List<byte>();
                        data.Clear();
                        QueryFileData query = new QueryFileData(com, 600000);

                        var fileId = (ushort) fileStore;

                        query.FileID = fileId;
                        query.StartByteCount = 0;
                        query.EndByteCount = ((XML_HEADER_LENGTH / 2) - 1);
                        query.SyncExecute();

                        if (query.Data.Length < 4)
                        {
                            return "";
                        }

                        //handle devices that have no XML Config
                        if (query.Data[0] == 0xFF
                            && query.Data[1] == 0xFF
                            && query.Data[2] == 0xFF
                            && query.Data[3] == 0xFF)
                        {
                            return "";
                        }

                        if (BitConverter.ToUInt32(query.Data, 0) != BitConverter.ToUInt32(XML_STORE_MAGIC_BYTES, 0))
                        {
                            throw new InvalidDataException("Magic bytes not found");
                        }

                        query.FileID = fileId;
                        query.StartByteCount = (XML_HEADER_LENGTH / 2);
                        query.EndByteCount = (XML_HEADER_LENGTH - 1);
                        query.SyncExecute();
                        // Like the marker, this length is read as one uint, from bytes 4 to 7.
                        uint maxDataLength = BitConverter.ToUInt32(query.Data, 0);

                        if (Math.Pow(2, 21) < maxDataLength)
                        {
                            throw new InvalidDataException("data length is greater than store size");
                        }

                        for (uint count = 0; count < maxDataLength; )
                        {
                            uint length = query.MaximumFileStreamBytes;
                            if (((long)count + query.MaximumFileStreamBytes) > (long)maxDataLength)
                            {
                                length = maxDataLength - count;
                            }
                            query.StartByteCount = (XML_HEADER_LENGTH + count);
                            query.EndByteCount = ((XML_HEADER_LENGTH - 1) + (count + length));
                            query.FileID = fileId;
                            query.SyncExecute();

                            // Appends in effect only while every chunk arrives in full. A short
                            // chunk makes InsertRange throw, and that exception is handled by the
                            // catch below.
                            data.InsertRange((int)count, query.Data);
                            count += query.MaximumFileStreamBytes;
                        }
                        if (data.Count < 1)
                        {
                            throw new Exception("Attributes are empty");
                        }

                        var buffer = new byte[4096];
                        using (MemoryStream memoryStream = new MemoryStream(data.ToArray()))
                        {
                            using (GZipStream sourceStream = new GZipStream(memoryStream, CompressionMode.Decompress, false))
                            {
                                using (MemoryStream resultStream = new MemoryStream(str.Length * 10))
                                {
                                    try
                                    {
                                        int count = sourceStream.Read(buffer, 0, buffer.Length);
                                        while (count > 0)
                                        {
                                            resultStream.Write(buffer, 0, count);
                                            count = sourceStream.Read(buffer, 0, buffer.Length);
                                        }
                                        sourceStream.Close();
                                        str = (Encoding.UTF8.GetString(resultStream.ToArray()));
                                    }
                                    catch (InvalidDataException)
                                    {
                                        //handles case of legacy non-gzipped data
                                        str = (Encoding.UTF8.GetString(data.ToArray()));
                                        if (!str.Contains("xml"))
                                        {
                                            //somehow InvalidDataException may occur when we don't have
                                            //legacy but random garbage.. make the best attempt to convert
                                            //to garbage
                                            str = "";
                                            throw new Exception("Invalid data");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        APILogger.Log("failed to retrieve xml config - EventConfig: ", fileStore.ToString(),
                                      " error: ", exception);
                        //try to read legacy non-gzipped archive 
                        if (Slice<T>.ConfigAttributes.FileStore.UserAttributes != fileStore)
                        {
                            // Only non-user-attribute stores have a PC copy, because
                            // StoreXMLConfig never writes one for UserAttributes.
                            str = RetrieveXmlConfigPC();
                        }
                        else if (exception is CommandException)
                        {
                            // The unit did not give its user attributes: the caller must not take
                            // them as none.
                            throw;
                        }
                    }
                    //logging will be turned off in unit tests which can cause an exception
                    try
                    {
                        APILogger.Log(com.SerialNumber, "XML Config\n", Slice<T>.ConfigAttributes.PrettyPrint(str));
                    }
                    catch (Exception)
                    {
                    }


                    return str;
                }
            }
        }
    }
}
