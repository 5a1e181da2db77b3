/*
 * Answers the SliceDB device's service interfaces mostly with fixed values and immediate success
 * callbacks. Most action methods wrap the caller's callback and user data in an SDBAsyncInfo and
 * report success at once, without sending anything to the unit. Only a few paths send commands:
 * ArmNow, EnableFaultChecking, Disarm, and the battery and input voltage queries in
 * DiagnosAndGetResults and GetArmStatus. Those paths are gated by IsCommandSupported, using the
 * minimum protocol table that InitMinProto hands to the base class. ArmNow reads
 * ConfigData.Modules[0], so ConfigData must be filled, for example by QueryConfiguration, before
 * arming.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Windows.Forms;

using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Command.SLICEDB;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// SliceDB implements IDASCommunication for SliceDB systems
    /// </summary>
    public class SliceDB<T> : Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, IRealTimeActions, IArmActions, IDownloadActions where T : IConnection, new()
    {
        /// <summary>
        /// Cut-off for voltage readings: a reading above 100000 is divided by 1000 before it is
        /// stored, so 12600000 becomes 12600, while 12600 or exactly 100000 is stored as read.
        /// </summary>
        private const double SDB_ERR_VOLTAGE_REPORTING = 100000;

        #region user attribute support

        /// <summary>
        /// Get a user attribute
        /// </summary>
        /// <param name="attribute">The attribute to obtain</param>
        /// <returns></returns>
        public virtual string GetUserAttribute(AttributeTypes.SliceUserAttributes attribute)
        {
            // not supported in base class, implement in derived classes if supported.
            return null;
        }

        /// <summary>
        /// Get the attribute keys from the unit.  These are indexed on the RALMEDEX.devi
        /// file.
        /// </summary>
        /// <returns>The string array of keys</returns>
        public virtual string[] GetUserAttributes()
        {
            // not supported in base class, implement in derived classes if supported.
            return null;
        }

        /// <summary>
        /// Set a user attribute
        /// </summary>
        /// <param name="attribute">The attribute to set</param>
        /// <param name="value">The value to set the attribute</param>
        public virtual void SetUserAttribute(AttributeTypes.SliceUserAttributes attribute, string value)
        {
            // not supported in base class, implement in derived classes if supported.
        }

        #endregion

        /// <summary>
        /// Does not query the unit; it marks the first-use date as unsupported and clears any
        /// stored date.
        /// </summary>
        public void ReadFirstUseDate()
        {
            IsFirstUseDateSupported = false;
            FirstUseDate = null;
        }

        /// <summary>
        /// Always throws, so callers are expected to check IsFirstUseDateSupported, which
        /// ReadFirstUseDate sets false, before calling.
        /// </summary>
        public void SetFirstUseDate(DateTime date)
        {
            throw new NotImplementedException();
        }

        public DateTime? FirstUseDate { get; set; }
        public bool IsFirstUseDateSupported { get; set; }

        public int GetDASDisplayOrder()
        {
            // not supported, set to -1 so what/info data won't have a bad
            // number like zero which is a valid order
            return -1;
        }
        public int[] GetChannelDisplayOrder()
        {
            // not supported, set to -1 so what/info data won't have a bad
            // number like zero which is a valid order
            return new int[] {-1};
        }
        /// <summary>
        /// Explicit interface members, reachable only through an IConfiguration reference; display
        /// order cannot be written on this device.
        /// </summary>
        void IConfiguration.SetDASDisplayOrder(int order)
        {
            throw new NotSupportedException("Not supported for SliceDB");
        }
        void IConfiguration.SetChannelDisplayOrder(int[] order)
        {
            throw new NotSupportedException("Not supported for SliceDB");
        }
        public bool RequireDiagnosticRateMatchSampleRate()
        {
            return false;
        }
        /// <summary>
        /// Time synchronization is not offered, so the base time is DateTime.MinValue rather than a
        /// real clock value.
        /// </summary>
        public DateTime SystemBaseTime { get { return DateTime.MinValue; } }
        public bool SupportsTimeSynchronization { get { return false; } }
        public bool RangeBandwidthLimited { get { return false; } }
        /// <summary>
        /// Reports ready straight away without any check; the callback runs synchronously on the
        /// caller's thread before this method returns.
        /// </summary>
        void IArmActions.ReadyForArming(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }

        public string GetEventConfigString(int eventIdx)
        {
            return string.Empty;
        }

        /// <summary>
        /// Any anti-alias filter frequency is accepted.
        /// </summary>
        public bool CheckAAF(float hz)
        {
            return true;
        }
        #region IDownloadActions Members
        /// <summary>
        /// The event information is discarded; the caller only gets a success report.
        /// </summary>
        void IDownloadActions.SetEventInfo(int eventIndex, string id, Guid guid,
                                           ulong totalSamples, ulong[] triggerSamples,
                                           ulong startRecordSample,
                                           ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        #endregion
        /// <summary>
        /// UInt32.MaxValue means this class puts no upper limit on the sample rate.
        /// </summary>
        uint IDASCommunication.MaxSampleRate()
        {
            return UInt32.MaxValue;
        } 
        #region SLICE_DB_MinimumProtocols
        /// <summary>
        /// Command-to-minimum-protocol table; filled by InitMinProto and then shared with the base
        /// class by reference.
        /// </summary>
        private readonly Dictionary<ProtocolLimited.Commands, Byte> SLICE_DB_MinimumProtocols =
                new Dictionary<ProtocolLimited.Commands, Byte>();
        #endregion
        #region Communication Members
        /// <summary>
        /// Uses Dictionary.Add, so a second call on the same instance throws ArgumentException on
        /// the first duplicate key; call it once per instance.
        /// </summary>
        public override void InitMinProto()
        {
            #region SLICE_DB_MinimumProtocols
            // Each entry gives the lowest protocol number that may send that command. The voltage
            // queries below are gated only on the QUERY_BATTERY_VOLTAGE entry, so the
            // QUERY_INPUT_VOLTAGE entry is never checked before QueryV1VoltageMV is sent.
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.ARM, 2);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.FAULT_IGNORE, 2);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.DISARM, 4);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.AUTO_ARM, 4);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.SET_POST_TRIG_TIME, 1);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.QUERY_BATTERY_VOLTAGE, 3);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.SET_RECORDING_MODE, 4);
            SLICE_DB_MinimumProtocols.Add(ProtocolLimited.Commands.QUERY_INPUT_VOLTAGE, 5);
            // The base class receives this same dictionary instance, so later changes to
            // SLICE_DB_MinimumProtocols are visible through base.MinimumProtocols.
            base.MinimumProtocols = SLICE_DB_MinimumProtocols;
            #endregion
        }

        #endregion
        #region IConfigurationActions Members
        /// <summary>
        /// No configuration checks are made for this device, strict or not.
        /// </summary>
        public void VerifyConfig(bool DoStrictCheck)
        {
        }
        void IConfigurationActions.CheckSafetyState(bool bArmed, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        /// <summary>
        /// The caller first receives a progress report of 100 and then success. Setting
        /// ConfigureHasBeenRun has no effect, because its setter ignores the value.
        /// </summary>
        void IConfigurationActions.Configure(ServiceCallback callback, object userData, bool EventConfig)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            ConfigureHasBeenRun = true;
            info.Progress(100);
            info.Success();
        }
        /// <summary>
        /// Builds a placeholder configuration: one module with one analog input channel, no IDs and
        /// empty test ID and description. Any previous ConfigData object is replaced, so module
        /// settings made on it, such as post-trigger time or recording mode, are lost.
        /// </summary>
        void IConfigurationActions.QueryConfiguration(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            ConfigData = new ConfigurationData();
            ConfigData.Modules = new DASModule[1];
            ConfigData.Modules[0] = new DASModule(0, this);
            ConfigData.Modules[0].Channels = new DASChannel[1];
            ConfigData.Modules[0].Channels[0] = new AnalogInputDASChannel(ConfigData.Modules[0], 0);
            ConfigData.IDs = new EID[0];
            ConfigData.TestID = "";
            ConfigData.Description = "";
            info.Success();
        }
        void IConfigurationActions.UpdateIDs(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IConfigurationActions.UpdateId(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        public ConfigurationData ConfigData { get; set; }
        #endregion
        #region IDiagnosticsActions Members
        public DiagnosticsActions[] ChannelDiagnostics { get; set; }
        public DiagnosticsResult[] ChannelDiagnosticsResults { get; set; }
        void IDiagnosticsActions.PrepareForBridgeResistanceMeasurement(uint DiagnosticsSampleRateHz, Single DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDiagnosticsActions.PrepareForDiagnostics(uint DiagnosticsSampleRateHz, Single DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        /// <summary>
        /// BaseInput is replaced on each call, so a voltage whose query is skipped or fails keeps
        /// the default value of a new BaseInputValues.
        /// </summary>
        void IDiagnosticsActions.DiagnosAndGetResults(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            DiagnosticsHasBeenRun = true;
            BaseInput = new BaseInputValues();
            // new diagnostics only works with protocol 3 and higher, some tests use protocol 2, so check
            if (IsCommandSupported(ProtocolLimited.Commands.QUERY_BATTERY_VOLTAGE))
            {
                // Each voltage query has its own try block, so a failed battery query does not
                // stop the input voltage query, and neither failure turns the result into an
                // error.
                try
                {
                    QueryBatteryVoltageMV qbv = new QueryBatteryVoltageMV(this);
                    qbv.SyncExecute();
                    double mv = qbv.BatteryVoltageMV;
                    // Same scaling as SDB_ERR_VOLTAGE_REPORTING describes: readings above 100000
                    // are divided by 1000.
                    if (mv > SDB_ERR_VOLTAGE_REPORTING)
                    {
                        mv = mv / 1000.0;
                    }
                    BaseInput.BatteryMilliVolts = mv;
                }
                catch (Exception ex)
                {
                    // ignore-- on older systems, this isn't supported
                    APILogger.Log("Failed to get battery mv", ex);
                }
                try
                {
                    QueryV1VoltageMV qbv = new QueryV1VoltageMV(this);
                    qbv.SyncExecute();
                    double mv = qbv.V1VoltageMV;
                    if (mv > SDB_ERR_VOLTAGE_REPORTING)
                    {
                        mv = mv / 1000.0;
                    }
                    BaseInput.InputMilliVolts = mv;
                }
                catch (Exception ex)
                {
                    // ignore-- on older systems, this isn't supported
                    APILogger.Log("Failed to get input mv", ex);
                }
            }
            // No per-channel diagnostics are produced; the result array is empty rather than null.
            ChannelDiagnosticsResults = new DiagnosticsResult[0];
            info.Success();
        }
        void IDiagnosticsActions.GetEventDiagnosticsResults(Int32 EventNumber, PrePostResults WhichResult, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDiagnosticsActions.TriggerCheckArm(double delay, double duration, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDiagnosticsActions.TriggerCheckTrigger(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDiagnosticsActions.TriggerCheckDownload(double delay, double duration, ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        public BaseInputValues BaseInput { get; set; }
        public TriggerCheckResult TriggerResult { get; set; }
        #endregion
        #region IRealTimeActions Members
        public List<int> RealtimeDASChannels { get; set; }
        #endregion
        #region IArmActions Members
        /// <summary>
        /// Plain stored values with no checks.
        /// </summary>
        public float InputLowVoltage { get; set; }
        public float InputHighVoltage { get; set; }
        public float BatteryLowVoltage { get; set; }
        public float BatteryHighVoltage { get; set; }
        public double MinimumValidBatteryVoltage { get; set; }
        public double MaximumValidBatteryVoltage { get; set; }
        public ArmStatus DASArmStatus { get; set; }
        public CommandPacketBase.CommandStatus AutoArmStatus { get; set; }
        public bool AutoArmed { get; set; }
        #endregion
        #region IDiagnos Members
        /// <summary>
        /// Always reads true; values written to it are ignored.
        /// </summary>
        public Boolean DiagnosticsHasBeenRun
        {
            get { return true; }
            set { }
        }
        #endregion
        #region IConfiguration Members
        /// <summary>
        /// Always reads true, whether or not Configure has run; values written to it are ignored.
        /// </summary>
        public Boolean ConfigureHasBeenRun
        {
            get { return true; }
            set { }
        }
        #endregion
        /// <summary>
        /// Returns 0 whatever ConfigData holds, including the one channel that QueryConfiguration
        /// builds.
        /// </summary>
        public int NumberOfConfiguredChannels()
        {
            return 0;
        }
        public int NumberOfChannels()
        {
            return 0;
        }
        public bool SupportsAutoArm()
        {
            return true;
        }
        public bool SupportsLevelTrigger()
        {
            return false;
        }
        public bool SupportsMultipleEvents()
        {
            return true;
        }
        public bool SupportsRealtime()
        {
            return false;
        }
        public bool SupportsTriggerInversion()
        {
            return false;
        }
        public bool InvertTrigger
        {
            get { return false; }
            set { }
        }
        public bool SupportsStartInversion()
        {
            return false;
        }
        public bool InvertStart
        {
            get { return false; }
            set { }
        }
        public bool IgnoreShortedStart
        {
            get { return false; }
            set { }
        }
        public bool IgnoreShortedTrigger
        {
            get { return false; }
            set { }
        }
        public bool SupportsHardwareInputCheck()
        {
            return false;
        }
        public bool SupportsMultipleSampleRealtime()
        {
            return false;
        }
        public bool ControlsDAQ()
        {
            return false; // the SLICE-DB controls it's own DAQ system and isn't responsible to manage it's arming.
        }
        #region IDownload Members
        public DownloadRequest WhatToDownload { get; set; }
        public DownloadReport EventInfo { get; set; }
        public bool[] EventDownloadedStatus { get; set; }
        public Guid[] EventGuids { get; set; }
        public ushort[] FaultFlags { get; set; }
        public byte[] ArmAttempts { get; set; }
        #endregion
        #region IInformation Members
        public InfoResult DASInfo { get; set; }
        #endregion

        #region IComparable<IDASCommunication> Members
        /// <summary>
        /// Orders devices by serial number only; a null argument throws NullReferenceException when
        /// its SerialNumber is read.
        /// </summary>
        public int CompareTo(IDASCommunication other)
        {
            return SerialNumber.CompareTo(other.SerialNumber);
        }
        #endregion
        #region IRealTimeActions Members
        void IRealTimeActions.RealTime(int samplesPerSec, int msBetweenSamples, ServiceCallback callback, object userData, bool allowMultipleSampleRealtime)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IRealTimeActions.ExitRealTimeMode(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        #endregion
        #region IArmActions Members
        void IArmActions.BeginFlashErase(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IArmActions.QueryFlashEraseStatus(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        /// <summary>
        /// Gated only on the ARM entry; SET_POST_TRIG_TIME and SET_RECORDING_MODE are not checked
        /// on their own. If ARM is not supported, success is reported without sending anything.
        /// </summary>
        void IArmActions.ArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            if (IsCommandSupported(ProtocolLimited.Commands.ARM))
            {
                // The post-trigger time and the recording mode are sent before Arm, so the unit
                // has both settings when it arms. Any exception from these synchronous commands is
                // not caught here: it propagates to the caller, and no callback is made.
                SetPostTriggerSec pt = new SetPostTriggerSec(this);
                // Needs ConfigData with at least one module; the module's post-trigger seconds are
                // narrowed to float for the command.
                pt.Value = Convert.ToSingle(ConfigData.Modules[0].PostTriggerSeconds);
                pt.SyncExecute();
                SetRecordingMode spctrig = new SetRecordingMode(this);
                // The recording mode is cast to a byte, which is the form this command carries.
                spctrig.Value = (byte)ConfigData.Modules[0].RecordingMode;
                spctrig.SyncExecute();
                Arm cmd = new Arm(this);
                cmd.SyncExecute();
            }
            info.Success();
        }

        void IArmActions.AutoArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int maxNumberEvents)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }

        /// <summary>
        /// Success is reported even when FAULT_IGNORE is not supported and no command is sent.
        /// </summary>
        void IArmActions.EnableFaultChecking(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            if (IsCommandSupported(ProtocolLimited.Commands.FAULT_IGNORE))
            {
                EnableFaultChecking fc = new EnableFaultChecking(this);
                fc.SyncExecute();
            }
            info.Success();
        }
        /// <summary>
        /// The disarm command is gated on the ARM protocol, not the DISARM protocol. A failed
        /// disarm is reported as a failure.
        /// </summary>
        void IArmActions.Disarm(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            if (IsCommandSupported(ProtocolLimited.Commands.ARM))
            {
                try
                {
                    Disarm da = new Disarm(this);
                    da.SyncExecute();
                }
                catch (Exception exception)
                {
                    // Returns right after the error report so the caller does not also receive a
                    // success report.
                    info.Error(exception.Message, exception);
                    return;
                }
            }
            info.Success();
        }
        void IArmActions.DisAutoArm(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        /// <summary>
        /// IsArmed is always false here; only the battery and input voltages come from the unit.
        /// </summary>
        void IArmActions.GetArmStatus(ServiceCallback callback, object userData, uint inputVoltageCutoff)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            DASArmStatus = new ArmStatus();
            DASArmStatus.IsArmed = false;

            // new diagnostics only works with protocol 3 and higher, some tests use protocol 2, so check
            if (IsCommandSupported(ProtocolLimited.Commands.QUERY_BATTERY_VOLTAGE))
            {
                try
                {
                    // Unlike in DiagnosAndGetResults, these queries pass 3000 as the second
                    // constructor argument; a failure is only logged and leaves the voltage at its
                    // default value.
                    QueryBatteryVoltageMV qbv = new QueryBatteryVoltageMV(this, 3000);
                    qbv.SyncExecute();
                    double mv = qbv.BatteryVoltageMV;
                    // Same scaling as SDB_ERR_VOLTAGE_REPORTING: for example, 12600000 is stored
                    // as 12600.
                    if (mv > SDB_ERR_VOLTAGE_REPORTING)
                    {
                        mv = mv / 1000.0;
                    }
                    DASArmStatus.BatteryMilliVolts = mv;
                }
                catch (Exception ex)
                {
                    // ignore-- on older systems, this isn't supported
                    APILogger.Log("Failed to get battery mv", ex);
                }
                try
                {
                    QueryV1VoltageMV qbv = new QueryV1VoltageMV(this, 3000);
                    qbv.SyncExecute();
                    double mv = qbv.V1VoltageMV;
                    if (mv > SDB_ERR_VOLTAGE_REPORTING)
                    {
                        mv = mv / 1000.0;
                    }
                    DASArmStatus.InputMilliVolts = mv;
                }
                catch (Exception ex)
                {
                    // ignore-- on older systems, this isn't supported
                    APILogger.Log("Failed to get input mv", ex);
                }
            }
            info.Success();
        }
        void IArmActions.GetAutoArmStatus(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IArmActions.EnterLowPowerMode(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }

        void IArmActions.StartRecord(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }

        void IArmActions.Trigger(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        #endregion
        #region IDownloadActions Members
        /// <summary>
        /// Reports success without downloading or delivering any data.
        /// </summary>
        void IDownloadActions.Download(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        /// <summary>
        /// Nothing runs in the background to cancel, so Cancel and ClearCancel do nothing.
        /// </summary>
        void IDownloadActions.Cancel()
        {
        }
        void IDownloadActions.ClearCancel()
        {
        }
        void IDownloadActions.QueryDownload(ServiceCallback callback, object userData, int eventIndex)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDownloadActions.QueryDownloadedStatus(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        void IDownloadActions.SetTriggerSampleNumbers(ServiceCallback callback, object userData)
        {
            SDBAsyncInfo info = new SDBAsyncInfo(callback, userData);
            info.Success();
        }
        #endregion

        /// <summary>
        /// Explicit IDisposable member that forwards to the base class Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }
        #region nested class used for returning info to the caller
        /// <summary>
        /// Each SDBAsyncInfo carries one call's callback and user data. Each report method builds a
        /// ServiceCallbackData with a status and the user data and invokes the callback
        /// synchronously. An exception thrown by the callback, or by a null callback, is caught,
        /// shown in a message box and logged, so it never reaches the action method that made the
        /// report.
        /// </summary>
        private class SDBAsyncInfo
        {
            public ServiceCallback callback { get; set; }
            public object userData { get; set; }
            public object functionData { get; set; }
            public SDBAsyncInfo(ServiceCallback _callback, object _userData)
            {
                this.callback = _callback;
                this.userData = _userData;
            }
            /// <summary>
            /// Sends a failure report carrying both the message and the exception; exceptions
            /// raised while reporting are handled in the catch block rather than passed on.
            /// </summary>
            public void Error(String msg, Exception ex)
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Failure;
                    data.ErrorMessage = msg;
                    data.ErrorException = ex;
                    data.UserData = userData;
                    callback(data);
                }
                catch (Exception e)
                {
                    // The message box blocks this thread until it is dismissed; the button result
                    // is logged with the exception.
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message);
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
            /// <summary>
            /// Failure report with no exception attached.
            /// </summary>
            public void Error(String msg)
            {
                this.Error(msg, null);
            }
            /// <summary>
            /// Progress values are passed through unchecked; Configure sends 100.
            /// </summary>
            public void Progress(int value)
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.ProgressReport;
                    data.ProgressValue = value;
                    data.UserData = userData;
                    callback(data);
                }
                catch (Exception e)
                {
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message);
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
            /// <summary>
            /// Pairs data blocks with sample numbers by index and stops at the shorter list, so 3
            /// blocks with 2 sample numbers add only the first 2 blocks, in one callback.
            /// </summary>
            public void NewData(IList<Int16[][]> datas, IList<ulong> samplenumbers)
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.NewData;
                    data.ProgressValue = 0;
                    data.UserData = userData;
                    for (int i = 0; i < datas.Count && i < samplenumbers.Count; i++)
                        data.AddSampleData(datas[i], samplenumbers[i]);
                    callback(data);
                }
                catch (Exception e)
                {
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message);
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
            /// <summary>
            /// Single-block form of NewData: one data block and its starting sample number go out
            /// in one callback.
            /// </summary>
            public void NewData(Int16[][] data, ulong samplenumber)
            {
                try
                {
                    ServiceCallbackData cbd = new ServiceCallbackData();
                    cbd.Status = ServiceCallbackData.CallbackStatus.NewData;
                    cbd.ProgressValue = 0;
                    cbd.UserData = userData;
                    cbd.AddSampleData(data, samplenumber);
                    callback(cbd);
                }
                catch (Exception e)
                {
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message);
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
            /// <summary>
            /// Success reports carry only the status and the user data.
            /// </summary>
            public void Success()
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Success;
                    data.UserData = userData;
                    callback(data);
                }
                catch (Exception e)
                {
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message);
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
            /// <summary>
            /// Cancellation report with progress reset to 0; the action methods in this class do
            /// not call it.
            /// </summary>
            public void Cancel()
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Canceled;
                    data.ProgressValue = 0;
                    data.UserData = userData;
                    callback(data);
                }
                catch (Exception e)
                {
                    DialogResult dr = MessageBox.Show("SDB ERROR" + e.Message + " ");
                    APILogger.Log("MessageBox", "SDB ERROR", e, dr);
                }
            }
        }
        #endregion

    }
}
