using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib;
using RALMEDEX.DASLib.Command;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using CommandStatus = RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Derived class of the Service library class to provide abstraction class for T-DAS
    /// </summary>
    public partial class TDAS<T> : Communication.Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited
        , ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions
        where T : IConnection, new()
    {
        internal bool _bExcitationOn;
        /// <summary>
        /// Separator between the GUID, description and CRC fields in a module's stored test config.
        /// The arm, diagnostics and trigger-check setup loads write it too.
        /// </summary>
        private const char SETUPDASREAD_SENTINEL = '\u007F';
        /// <summary>
        /// Bounds in ohms that VerifyConfig applies to the bridge resistance of an analog channel
        /// that has its shunt enabled. A value below 100 or above 32000 rejects the whole config
        /// with an ArgumentException. Channels with the shunt disabled are not range-checked.
        /// </summary>
        private const double MinBridgeResistanceOhms = 100;
        private const double MaxBridgeResistanceOhms = 32000;
        /// <summary>
        /// Backing field for AutoArmStatus. The only writer in this class is AsyncGetAutoArmStatus,
        /// which stores a failure status in it before reporting success.
        /// </summary>
        private CommandStatus _autoArmStatus;
        /// <summary>
        /// Backing field for ConfigureHasBeenRun. AsyncConfigure sets it to true only after every
        /// module's XML file has been written. A failure partway through leaves the flag unchanged,
        /// even though earlier files are already on disk.
        /// </summary>
        private bool _configureHasBeenRun;

        /// <summary>
        /// Returns null for every attribute, and GetUserAttributes below returns null rather than
        /// an empty array, so callers must check for null. Both are virtual, so a derived class can
        /// supply real values.
        /// </summary>
        public virtual string GetUserAttribute(SliceUserAttributes attribute)
        {
            return null;
        }

        public virtual string[] GetUserAttributes()
        {
            return null;
        }

        /// <summary>
        /// Discards the value for every attribute. A later GetUserAttribute call therefore still
        /// returns null.
        /// </summary>
        public virtual void SetUserAttribute(SliceUserAttributes attribute, string value) { }

        /// <summary>
        /// Starts out unset. ReadFirstUseDate resets it to null, and SetFirstUseDate throws, so
        /// this class never sets it to a date.
        /// </summary>
        public DateTime? FirstUseDate { get; set; }

        public bool IsFirstUseDateSupported { get; set; }

        /// <summary>
        /// Throws on the caller's thread, before any worker is queued. Callers that reorder several
        /// DAS types need to catch NotSupportedException for this one.
        /// </summary>
        public void SetDASDisplayOrder(int order)
        {
            //not supported, just a bonus
            throw new NotSupportedException("Not supported for TDAS");
        }

        public void SetChannelDisplayOrder(int[] order)
        {
            //not supported, just a bonus
            throw new NotSupportedException("Not supported for TDAS");
        }

        /// <summary>
        /// Returns -1 in place of a real order. GetChannelDisplayOrder likewise returns one element
        /// holding -1, not one entry per channel, so callers must not index it by channel.
        /// </summary>
        public int GetDASDisplayOrder()
        {
            //just a bonus
            return -1;
        }

        public int[] GetChannelDisplayOrder()
        {
            //just a bonus
            return new int[] { -1 };
        }

        /// <summary>
        /// Returning false lets the diagnostics rate differ from the test sample rate.
        /// AsyncPrepareForDiagnostics picks its own rate and clamps it to 10000 Hz.
        /// </summary>
        public bool RequireDiagnosticRateMatchSampleRate()
        {
            return false;
        }

        /// <summary>
        /// Fixed values: no base time, no range-bandwidth limit and no time synchronization. Code
        /// that branches on these flags always takes the unsupported path for T-DAS.
        /// </summary>
        public DateTime SystemBaseTime { get { return DateTime.MinValue; } }
        public bool RangeBandwidthLimited { get { return false; } }
        public bool SupportsTimeSynchronization { get { return false; } }

        #region Arming
        /// <summary>
        /// Packs the callback, user data, event GUID and arm-now timeout into an ArmPacket and
        /// queues AsyncReadyArming. LaunchAsyncWorker throws here, on the caller's thread, when the
        /// DAS is not connected, and in that case no callback ever fires.
        /// </summary>
        void IArmActions.ReadyForArming(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            ArmPacket packet = new ArmPacket(callback, userData, eventGuid, armNowTimeout);
            LaunchAsyncWorker("TDAS.ReadyArming", new WaitCallback(AsyncReadyArming), packet);
        }
        /// <summary>
        /// Returns an empty string for any event index.
        /// </summary>
        public string GetEventConfigString(int eventIdx)
        {
            return string.Empty;
        }

        /// <summary>
        /// Carries the event GUID into the worker. AsyncReadyArming writes the GUID as the first
        /// field of every module's TestConfig, and AsyncQueryDownloadedStatus later parses it back
        /// from that field.
        /// </summary>
        private class ArmPacket : TDASServiceAsyncInfo
        {
            public Guid eventGuid { get; set; }
            public int ArmNowTimeout { get; set; }
            public ArmPacket(ServiceCallback cb, object ud, Guid eg, int armNowTimeout)
            : base(cb, ud)
            {
                eventGuid = eg;
                ArmNowTimeout = armNowTimeout;
            }
        }
        /// <summary>
        /// Prepares the whole rack for arming in a fixed order. First it switches excitation on for
        /// every populated module. Next it sends a setup load to each populated module. Then it
        /// arms each module. Last it sends the rack-level setup load, whose mode is taken from
        /// module 0. A failure at any step reports Error and skips every later step; modules
        /// already loaded keep their setups.
        /// </summary>
        private void AsyncReadyArming(object asyncInfo)
        {
            ArmPacket packet = asyncInfo as ArmPacket;

            try
            {
                // Turns on excitation before any setup load. TurnOnExcitation queries each module
                // first and only switches on the modules that are off, so repeating this call is
                // harmless.
                TurnOnExcitation();

                // Walks DASInfo.Modules by position and reads ConfigData.Modules at the same
                // position, so the two arrays must line up index for index.
                // AsyncQueryConfiguration builds ConfigData in exactly that way.
                for (int ii = 0; ii < DASInfo.Modules.Length; ii++)
                {
                    if (DASInfo.Modules[ii].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                    {
                        // The query is lazy and is run again by Count(). A single channel in
                        // DummyArm mode is enough to send the whole module's load with IsDummyArm
                        // set.
                        var DummyArmChannels = ConfigData.Modules[ii].Channels.Where(c => c.ConfigurationMode == DASChannel.ConfigMode.DummyArm);
                        if (DASInfo.Modules[ii].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                        {
                            // Setup Load
                            if (IsTom(ConfigData.Modules[ii]))
                            {
                                SetupTOMDASLoad Cmdtomload = new SetupTOMDASLoad(this);
                                if (DummyArmChannels != null && DummyArmChannels.Count() > 0)
                                    Cmdtomload.IsDummyArm = true;
                                // Writes "GUID, sentinel, description, sentinel, module CRC" into
                                // the module's stored setup. AsyncQueryDownloadedStatus splits
                                // this string on the sentinel and takes field 0 as the GUID and
                                // field 1 as the description. A description that itself contains
                                // the sentinel character would therefore move the fields that
                                // follow it.
                                Cmdtomload.TestConfig = string.Format("{0}{1}{2}{3}{4}", packet.eventGuid.ToString(), SETUPDASREAD_SENTINEL,
                                                           ConfigData.Description, SETUPDASREAD_SENTINEL, ConfigData.Modules[ii].GetCRC32());
                                // Maps the recording mode to the TOM arm mode. Undefined and
                                // TriggerStopFlush get their own message. Any other mode also
                                // throws, and the outer catch turns that into an Error for the
                                // whole arm.
                                switch (ConfigData.Modules[ii].RecordingMode)
                                {
                                    case RecordingMode.TriggerStop:
                                        Cmdtomload.ArmMode = SetupTOMDASLoad.ARMMode.TriggerStop;
                                        break;
                                    case RecordingMode.TriggerRestart:
                                        Cmdtomload.ArmMode = SetupTOMDASLoad.ARMMode.TriggerRestart;
                                        break;
                                    case RecordingMode.Undefined:
                                    case RecordingMode.TriggerStopFlush:
                                        throw new NotSupportedException("TOM does not support Auto Mode");
                                    default:
                                        throw new NotSupportedException("Mode not supported for TOM: " + ConfigData.Modules[ii].RecordingMode);
                                }

                                // Only the TOM path clamps the filter here, to MaxAAFilterRateHz,
                                // which starts at 4300 and can be lowered by
                                // AsyncQueryConfiguration. For example, a 5000 Hz request is sent
                                // as 4300. Convert.ToInt32 rounds to the nearest integer, and
                                // exact halves go to the even neighbour.
                                double targetrate = ConfigData.Modules[ii].AAFilterRateHz;
                                if (targetrate > MaxAAFilterRateHz)
                                    targetrate = MaxAAFilterRateHz;

                                Cmdtomload.HardwareAAFilter = Convert.ToInt32(targetrate);
                                // Uses ConfigData's ModuleArrayIndex, while the bridge path uses
                                // DASInfo's. When ConfigData was built by AsyncQueryConfiguration,
                                // both values come from the same DASInfo entry.
                                Cmdtomload.ModuleIndex = ConfigData.Modules[ii].ModuleArrayIndex;
                                Cmdtomload.PostTriggerSeconds = ConfigData.Modules[ii].PostTriggerSeconds;
                                Cmdtomload.PreTriggerSeconds = ConfigData.Modules[ii].PreTriggerSeconds;
                                Cmdtomload.SampleRate = ConfigData.Modules[ii].SampleRateHz;
                                Cmdtomload.TestId = ConfigData.TestID;
                                Cmdtomload.TriggerType = SetupTOMDASLoad.TriggerTypes.Zero;
                                Cmdtomload.SyncExecute();
                            }
                            else
                            {
                                // Bridge-module setup load. It gets the same TestConfig stamp as
                                // the TOM load, so both kinds of module can be matched to the same
                                // event later.
                                SetupDASLoad Cmdload = new SetupDASLoad(this);
                                if (DummyArmChannels != null && DummyArmChannels.Count() > 0)
                                    Cmdload.IsDummyArm = true;
                                Cmdload.TestConfig = string.Format("{0}{1}{2}{3}{4}", packet.eventGuid.ToString(), SETUPDASREAD_SENTINEL,
                                                           ConfigData.Description, SETUPDASREAD_SENTINEL, ConfigData.Modules[ii].GetCRC32());
                                Cmdload.ModuleIndex = DASInfo.Modules[ii].ModuleArrayIndex;
                                // Restart recording maps to SetupDASLoad's TriggerStart member, so
                                // the enum names differ between the two load commands. Modes other
                                // than TriggerStop and TriggerRestart throw and abort the arm.
                                switch (ConfigData.Modules[ii].RecordingMode)
                                {
                                    case RecordingMode.TriggerStop:
                                        Cmdload.ArmMode = SetupDASLoad.ARMMode.TriggerStop;
                                        break;
                                    case RecordingMode.TriggerRestart:
                                        Cmdload.ArmMode = SetupDASLoad.ARMMode.TriggerStart;
                                        break;
                                    default:
                                        throw new NotSupportedException("mode not supported for TDAS: " + ConfigData.Modules[ii].RecordingMode);
                                }

                                // No clamp is applied on this path. VerifyConfig has already
                                // lowered AAFilterRateHz to MaxAAFilterRateHz for every module
                                // whenever it ran on this config.
                                Cmdload.HardwareAAFilter = Convert.ToInt32(ConfigData.Modules[ii].AAFilterRateHz);
                                Cmdload.PreTriggerSeconds = ConfigData.Modules[ii].PreTriggerSeconds;
                                Cmdload.PostTriggerSeconds = ConfigData.Modules[ii].PostTriggerSeconds;
                                Cmdload.SampleRate = ConfigData.Modules[ii].SampleRateHz;
                                Cmdload.TestId = ConfigData.TestID;
                                Cmdload.SyncExecute();
                                // An errored load is reported with its error string, and the
                                // worker returns at once. Later modules get no load and nothing is
                                // armed.
                                if (Cmdload.IsErrored())
                                {
                                    packet.Error(Cmdload.GetErrorString(), new Exception(Cmdload.GetErrorString()));
                                    return;
                                }
                            }
                        }
                    }
                }

                // Setup Arm
                ArmSetupLoad Cmdarmload = new ArmSetupLoad(this);
                // The rack arm mode comes from module 0 alone. VerifyConfig does not align
                // recording modes across modules, so module 0's mode stands for the whole rack.
                switch (ConfigData.Modules[0].RecordingMode)
                {
                    case RecordingMode.TriggerStop:
                        Cmdarmload.ArmMode = ArmSetupLoad.ArmModes.TriggerStop;
                        break;
                    case RecordingMode.TriggerRestart:
                        Cmdarmload.ArmMode = ArmSetupLoad.ArmModes.TriggerRestart;
                        break;
                    default:
                        throw new NotSupportedException("unsupported recording mode " + ConfigData.Modules[0].RecordingMode);
                }
                //arm now
                for (int ii = 0; ii < ConfigData.Modules.Length; ii++)
                {
                    if (DASInfo.Modules[ii].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                    {
                        // A module that fails to arm fails the rack arm, since it would not record.
                        new ModuleArm(this, 60000) { ModuleIndex = ConfigData.Modules[ii].ModuleArrayIndex }.SyncExecute();
                    }
                }
                // The rack load receives the total recording length in its PostTriggerSeconds
                // field. For example, 1 s pre-trigger plus 2 s post-trigger sends 3 s. The sample
                // rate also comes from module 0.
                Cmdarmload.RackArmMode = ArmSetupLoad.RackArmModes.StopRestart;
                Cmdarmload.PostTriggerSeconds = ConfigData.Modules[0].PostTriggerSeconds + ConfigData.Modules[0].PreTriggerSeconds;
                Cmdarmload.SampleRate = ConfigData.Modules[0].SampleRateHz;
                Cmdarmload.SyncExecute();

                // Reports success only after every module load, every module arm and the rack load
                // have run without throwing. A CanceledException is reported as Cancel rather than
                // Error.
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }

        }
        /// <summary>
        /// Always reads false, and the setter discards the value. AutoArmNow and DisAutoArm below
        /// throw, so this DAS never enters an auto-armed state.
        /// </summary>
        public bool AutoArmed { get { return false; } set { } }
        void IArmActions.AutoArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int maxNumberEvents)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }
        #endregion
        #region Flash
        /// <summary>
        /// Queues AsyncBeginFlashErase. The caller follows progress through QueryFlashEraseStatus.
        /// </summary>
        void IArmActions.BeginFlashErase(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.BeginFlashErase", new WaitCallback(AsyncBeginFlashErase), packet);
        }
        /// <summary>
        /// determine if the module is a G5 Module
        /// </summary>
        /// <returns>T if we are a G5 Module, F pro</returns>
        private bool IsG5()
        {
            // look to see if the serial number is a match
            return (SerialNumber.StartsWith("5M") || SerialNumber.StartsWith("PI"));
        }

        /// <summary>
        /// Treats a module as a TOM when its serial number contains "tom" in any letter case. If
        /// reading the serial throws, the error is logged and the module counts as a bridge module,
        /// so it receives bridge-module commands.
        /// </summary>
        private bool IsTom(DASModule module)
        {
            try
            {
                string serNum = module.SerialNumber();
                if (serNum.ToLower().Contains("tom"))
                    return true;
            }
            catch (Exception ex)
            {
                APILogger.Log("problem getting serial number", ex);
            }
            return false;
        }
        /// <summary>
        /// Clears the recording flash only when IsG5 holds, that is, when the rack serial starts
        /// with "5M" or "PI". Every other rack reports success without sending any command. The
        /// clear is sized from module 0's sample rate and its pre-trigger plus post-trigger time,
        /// for example 10000 Hz over 3 s.
        /// </summary>
        private void AsyncBeginFlashErase(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                if (IsG5())
                {

                    RackFlashClear fcc = new RackFlashClear(this);
                    fcc.SampleRate = Convert.ToDouble(ConfigData.Modules[0].SampleRateHz);
                    fcc.RecordingTime = ConfigData.Modules[0].PreTriggerSeconds + ConfigData.Modules[0].PostTriggerSeconds;
                    //we dont want a timeout for this, it could be a long time
                    fcc.SyncExecute();
                }
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        void IArmActions.QueryFlashEraseStatus(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.QueryFlashEraseStatus", new WaitCallback(AsyncQueryFlashEraseStatus), packet);
        }
        /// <summary>
        /// Polls QueryFlashClear every 500 ms until it reports Done and stores each poll's state in
        /// DASFlashEraseStatus. Progress only ever reports 1 percent while the clear runs and 100
        /// when it is done; no values in between are reported. Racks that fail IsG5 report 100 and
        /// success at once.
        /// </summary>
        private void AsyncQueryFlashEraseStatus(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            if (IsG5())
            {
                try
                {
                    bool finished = false;
                    while (!finished)
                    {
                        QueryFlashClear qfc = new QueryFlashClear(this);
                        qfc.SyncExecute();
                        FlashEraseStatus fes = new FlashEraseStatus();
                        fes.LastError = CommandStatus.STATUS_SUCCESS;
                        if (qfc.Done)
                        {
                            fes.PercentComplete = 100;
                            finished = true;
                        }
                        else
                        {
                            finished = false;
                            fes.PercentComplete = 1;
                        }
                        DASFlashEraseStatus = fes;

                        if (fes.LastError != CommandStatus.STATUS_SUCCESS)
                        {
                            packet.Progress(0);
                            packet.Error("Error while clearing flash: " + fes.LastError);
                            finished = true;
                        }
                        else if (fes.PercentComplete < 100)
                        {
                            packet.Progress((int)fes.PercentComplete);
                            Thread.Sleep(500);
                        }
                        else
                        {
                            packet.Progress(100);
                            packet.Success();
                            finished = true;
                        }
                    }
                }
                catch (CanceledException)
                {
                    packet.Cancel();

                }
                catch (Exception ex)
                {
                    packet.Error(ex.Message, ex);
                }
            }
            else
            {
                packet.Progress(100);
                packet.Success();
            }
        }

        /// <summary>
        /// Public, and also called by arming, diagnostics preparation and realtime. It queries each
        /// populated module's test-prepare state and sends TestPrepare On only to modules that
        /// report off.
        /// </summary>
        public void TurnOnExcitation()
        {
            for (int mIdx = 0; mIdx < DASInfo.Modules.Length; mIdx++)
            {
                if (DASInfo.Modules[mIdx].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                {
                    QueryTestPrepare queryprep = new QueryTestPrepare(this);
                    queryprep.ModuleIndex = DASInfo.Modules[mIdx].ModuleArrayIndex;

                    queryprep.SyncExecute();
                    if (!queryprep.On)
                    {
                        TestPrepare testprep = new TestPrepare(this);
                        testprep.On = true;
                        testprep.ModuleIndex = DASInfo.Modules[mIdx].ModuleArrayIndex;
                        testprep.SyncExecute();
                    }
                }
            }
        }
        /// <summary>
        /// Unlike TurnOnExcitation, sends TestPrepare Off to every populated module without
        /// querying its state first. Empty banks are skipped.
        /// </summary>
        public void TurnOffExcitation()
        {
            for (int mIdx = 0; mIdx < DASInfo.Modules.Length; mIdx++)
            {
                if (DASInfo.Modules[mIdx].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                {
                    TestPrepare testprep = new TestPrepare(this);
                    testprep.On = false;
                    testprep.ModuleIndex = DASInfo.Modules[mIdx].ModuleArrayIndex;
                    testprep.SyncExecute();
                }
            }
        }
        #endregion

        #region ArmCommands
        /// <summary>
        /// Queues AsyncArmNow with the same ArmPacket as ReadyForArming. Modules should already
        /// hold their setup loads from AsyncReadyArming before this is called.
        /// </summary>
        void IArmActions.ArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            ArmPacket packet = new ArmPacket(callback, userData, eventGuid, armNowTimeout);
            LaunchAsyncWorker("TDAS.ArmNow", new WaitCallback(AsyncArmNow), packet);
        }
        /// <summary>
        /// Puts the rack in the armed state with a single RackArm command. There is no separate
        /// CanceledException catch, so a cancellation here is reported as an Error.
        /// </summary>
        private void AsyncArmNow(object asyncInfo)
        {
            ArmPacket packet = asyncInfo as ArmPacket;
            try
            {
                //arm now
                new RackArm(this) { ArmState = RackArm.ArmStates.Armed }.SyncExecute();
                //success
                packet.Success();
            }
            catch (Exception ex)
            {
                //this is here specifically for a bug where the test settings are in memory but not
                //on the SDR.  It can only be cleared with a new ARMON command
                try
                {
                    // A failure of this recovery query is only logged. The caller always receives
                    // the original arm error, reported without its exception object.
                    new QueryModules(this).SyncExecute();
                }
                catch (Exception queryEx)
                {
                    APILogger.Log("problem querying modules after a failed arm", queryEx);
                }
                packet.Error(ex.Message);
            }
        }


        /// <summary>
        /// Queues AsyncEnableFaultChecking. That worker puts the rack in the Checking arm state
        /// rather than Armed.
        /// </summary>
        void IArmActions.EnableFaultChecking(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.EnableFaultChecking", new WaitCallback(AsyncEnableFaultChecking), packet);
        }
        private void AsyncEnableFaultChecking(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                //enable fault checking
                new RackArm(this) { ArmState = RackArm.ArmStates.Checking }.SyncExecute(); //if anything is wrong, the exception will be caught
                //success
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Throws on the caller's thread; no worker is queued and no callback fires.
        /// </summary>
        void IArmActions.DisAutoArm(ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }
        void IArmActions.Disarm(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.Disarm", new WaitCallback(AsyncDisarm), packet);
        }
        /// <summary>
        /// Disarms the whole rack with one ARMOFF command. It does not turn excitation off;
        /// EnterLowPowerMode does that.
        /// </summary>
        private void AsyncDisarm(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                //disarm the system
                ARMOFF cmd = new ARMOFF(this);
                cmd.SyncExecute();
                //success
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        void IArmActions.GetAutoArmStatus(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.GetAutoArmStatus", new WaitCallback(AsyncGetAutoArmStatus), packet);
        }
        /// <summary>
        /// Queues AsyncGetArmStatus. The result is read from DASArmStatus once the Success callback
        /// arrives.
        /// </summary>
        void IArmActions.GetArmStatus(ServiceCallback callback, object userData, uint inputVoltageCutoff)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.GetArmStatus", new WaitCallback(AsyncGetArmStatus), packet);
        }

        /// <summary>
        /// Wall-clock time of the first poll that saw the Recording status. MinValue means not yet
        /// seen. The Armed and PreDisplayed statuses reset it, and the time-remaining estimate for
        /// restart mode is measured from it.
        /// </summary>
        DateTime recordTime = DateTime.MinValue;

        /// <summary>
        /// Wall-clock time of the first poll that saw the Triggered status, with the same MinValue
        /// convention and resets as recordTime. Because both are taken when a poll runs, the
        /// estimates lag the hardware by up to one polling interval.
        /// </summary>
        DateTime triggerTime = DateTime.MinValue;
        /// <summary>
        /// Builds an ArmStatus from one QueryArmStatus in three steps. First the status code sets
        /// the base flags. Then the hardware flag bits can only add the triggered, recording and
        /// faulted states. Last the Pretest status clears everything. When armed, the worker also
        /// estimates sample progress from the recorded wall-clock times and module 0's settings.
        /// </summary>
        private void AsyncGetArmStatus(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            try
            {
                //query the arm status
                QueryArmStatus cmd = new QueryArmStatus(this);
                cmd.SyncExecute();
                //all statuses are good now issue the new data callback
                //copy data over
                ArmStatus info = new ArmStatus();
                info.IsRearming = false;
                // Faulted starts from the module and rack fault bits. The flag checks further down
                // can also set it from LowPower.
                info.IsFaulted = ((cmd.ModuleFault || cmd.RackFault) ? true : false);
                switch (cmd.Status)
                {
                    case QueryArmStatus.ARMStatus.Cmd_ArmingNow:
                        info.IsArmed = false;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_Pretest:
                        info.IsArmed = false;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_Armed:
                        recordTime = DateTime.MinValue;
                        triggerTime = DateTime.MinValue;
                        info.IsArmed = true;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_Recording:
                        {
                            // Latches only on the first Recording poll, so later polls keep the
                            // original start time.
                            if (DateTime.MinValue == recordTime)
                                recordTime = DateTime.Now;
                            info.IsArmed = true;
                            info.IsRecording = true;
                        }
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_Triggered:
                        if (DateTime.MinValue == triggerTime)
                            triggerTime = DateTime.Now;
                        info.IsArmed = true;
                        info.IsTriggered = true;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_PostTest:
                        info.IsArmed = false;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_PreDisplayed:
                        recordTime = DateTime.MinValue;
                        triggerTime = DateTime.MinValue;
                        info.IsArmed = true;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_CheckingSafe:
                        info.IsArmed = true;
                        info.IsRecording = true;
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_CheckingFaults:
                        break;
                    case QueryArmStatus.ARMStatus.Cmd_PostDisplayed:
                        info.IsArmed = true;
                        break;
                    default:
                        break;
                }

                // The trigger and start bits override the status code. A Cmd_Armed status with
                // HardwareTrigger set still reports as triggered.
                if (cmd.HardwareTrigger == true)
                {
                    info.IsTriggered = true;
                }
                else if (cmd.LevelTrigger == true)
                {
                    info.IsTriggered = true;
                }
                if (cmd.StartRecord == true)
                {
                    info.IsRecording = true;
                }

                if (cmd.ModuleFault == true)
                {
                    info.IsFaulted = true;
                }
                else if (cmd.RackFault == true)
                {
                    info.IsFaulted = true;
                }
                else if (cmd.LowPower == true)
                {
                    info.IsFaulted = true;
                }
                // Applied after the flag bits on purpose. Pretest clears armed, recording and
                // triggered even when the hardware bits were set, and moving this block above the
                // flag checks would let those bits set them again.
                if (cmd.Status == QueryArmStatus.ARMStatus.Cmd_Pretest)
                {
                    info.IsRecording = false;
                    info.IsTriggered = false;
                    info.IsArmed = false;
                }
                // Progress fields are filled only when the DAS is armed and a config is loaded;
                // otherwise all four are zeroed. The estimate uses module 0 alone, which matches
                // VerifyConfig aligning every module's timing to module 0.
                if (info.IsArmed && ConfigData != null)
                {
                    double acquiredSeconds = ConfigData.Modules[0].PreTriggerSeconds + ConfigData.Modules[0].PostTriggerSeconds;
                    info.CurrentSample = 0;

                    switch (ConfigData.Modules[0].RecordingMode)
                    {
                        // After a trigger, the remaining time is the post-trigger time minus the
                        // time since the trigger. The current sample is rate × pre-trigger plus
                        // rate × elapsed. For example, at 10000 Hz with 1 s pre-trigger and 2 s
                        // post-trigger, 0.5 s after the trigger gives 1.5 s remaining and sample
                        // 15000. Before a trigger, the remaining time stays at 3 s and the sample
                        // at 0.
                        case RecordingMode.TriggerStop:
                            if (DateTime.MinValue != triggerTime)
                            {
                                double atg = (DateTime.Now.Subtract(triggerTime)).TotalSeconds;
                                acquiredSeconds = ConfigData.Modules[0].PostTriggerSeconds - atg;
                                info.CurrentSample = Convert.ToUInt64((ConfigData.Modules[0].SampleRateHz * ConfigData.Modules[0].PreTriggerSeconds) + (ConfigData.Modules[0].SampleRateHz * atg));
                            }
                            else
                            {
                            }
                            break;
                        // Restart mode measures from the first Recording poll. The remaining time
                        // is pre plus post minus the elapsed time, and the current sample is
                        // elapsed × rate. With the same settings, 1.2 s after recording starts
                        // gives 1.8 s remaining and sample 12000.
                        case RecordingMode.TriggerRestart:
                            if (DateTime.MinValue != recordTime)
                            {
                                double aatg = (DateTime.Now.Subtract(recordTime)).TotalSeconds;
                                acquiredSeconds = acquiredSeconds - aatg;
                                info.CurrentSample = Convert.ToUInt64(aatg * ConfigData.Modules[0].SampleRateHz);
                            }
                            else
                            {
                            }
                            break;
                        // Any other mode throws, and the worker reports that as an Error.
                        // VerifyConfig accepts only the two modes handled above.
                        default:
                            throw new NotSupportedException("unknown recording mode for tdas");
                    }

                    // Total samples are rate × (pre + post), for example 10000 × 3 = 30000. This
                    // is independent of the elapsed time.
                    info.TotalSamples = Convert.ToUInt64(ConfigData.Modules[0].SampleRateHz * (ConfigData.Modules[0].PreTriggerSeconds + ConfigData.Modules[0].PostTriggerSeconds));
                    info.SampleRate = ConfigData.Modules[0].SampleRateHz;
                    info.TimeRemainingSeconds = acquiredSeconds;
                }
                else
                {
                    info.SampleRate = 0;
                    info.TimeRemainingSeconds = 0;
                    info.TotalSamples = 0;
                    info.CurrentSample = 0;
                }
                // The event number and recording mode are always reported as 0.
                info.EventNumber = 0;
                info.RecordingMode = 0;
                // The new status is stored before Success, so a callback that reads DASArmStatus
                // sees this poll's result.
                DASArmStatus = info;

                //success
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// Sends no command. It stores STATUS_EXEC_SOFT_CTRLR_FAILED in AutoArmStatus and then
        /// reports Success, so a caller learns the outcome from the property rather than from the
        /// callback status.
        /// </summary>
        private void AsyncGetAutoArmStatus(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            AutoArmStatus = CommandStatus.STATUS_EXEC_SOFT_CTRLR_FAILED;

            //success
            packet.Success();
        }
        void IArmActions.EnterLowPowerMode(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.EnterLowPowerMode", new WaitCallback(AsyncEnterLowPowerMode), packet);
        }
        /// <summary>
        /// Low-power mode only switches excitation off on every populated module; the arm state is
        /// not touched.
        /// </summary>
        private void AsyncEnterLowPowerMode(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                TurnOffExcitation();
                //success
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        void IArmActions.StartRecord(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.StartRecord", new WaitCallback(AsyncStartRecord), packet);
        }
        /// <summary>
        /// Sends a single rack-wide start command. There is no separate CanceledException catch, so
        /// a cancellation is reported as an Error.
        /// </summary>
        private void AsyncStartRecord(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                //issue the start
                new RackStartCommand(this).SyncExecute();
                //success
                packet.Success();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        void IArmActions.Trigger(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.Trigger", new WaitCallback(AsyncTrigger), packet);
        }
        /// <summary>
        /// Sends a single rack-wide software trigger. As in AsyncStartRecord, a cancellation is
        /// reported as an Error.
        /// </summary>
        private void AsyncTrigger(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;

            try
            {
                new RackTriggerCommand(this).SyncExecute();
                //success
                packet.Success();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        #endregion
        #region Diagnostics
        /// <summary>
        /// Carries the requested diagnostics rate and filter to the worker.
        /// AsyncPrepareForDiagnostics clamps both values before using them.
        /// </summary>
        void IDiagnosticsActions.PrepareForDiagnostics(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            packet.DiagnosticsSampleRateHz = DiagnosticsSampleRateHz;
            packet.DiagnosticsAAFilterFrequencyHz = DiagnosticsAAFilterFrequencyHz;

            LaunchAsyncWorker("TDAS.PrepareForDiagnostics", new WaitCallback(AsyncPrepareForDiagnostics), packet);
        }

        /// <summary>
        /// used to hold parameters for the async worker thread
        /// </summary>
        private class DiagnosticsAsyncPacket
        {
            /// <summary>
            /// holds info from the SLICE object that queued this request
            /// </summary>
            public TDASServiceAsyncInfo info { get; set; }
            /// <summary>
            /// AsyncTriggerCheckTrigger reuses this packet type with only info set, so these two
            /// fields can be zero there.
            /// </summary>
            public uint DiagnosticsSampleRateHz { get; set; }
            public float DiagnosticsAAFilterFrequencyHz { get; set; }
        }
        /// <summary>
        /// Loads a short diagnostics setup into each populated module and then turns excitation on.
        /// The TestConfig written here has only the label and the CRC. When
        /// AsyncQueryDownloadedStatus later reads it, the text "DIAGNOSTICS" fails to parse as a
        /// GUID, which is logged and skipped, so a diagnostics load never shows up as a
        /// downloadable event.
        /// </summary>
        private void AsyncPrepareForDiagnostics(object asyncInfo)
        {
            DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;

            // Clamps the filter to MaxAAFilterRateHz and the sample rate to 10000 Hz. For example,
            // a request for 20000 Hz at a 5000 Hz filter is sent as 10000 Hz at 4300 Hz.
            // Convert.ToInt32 rounds the float filter value to the nearest integer.
            int Prep_TargetFilterRate = Convert.ToInt32(packet.DiagnosticsAAFilterFrequencyHz);
            if (Prep_TargetFilterRate > MaxAAFilterRateHz)
                Prep_TargetFilterRate = Convert.ToInt32(MaxAAFilterRateHz);

            int Prep_TargetSampleRate = Convert.ToInt32(packet.DiagnosticsSampleRateHz);
            if (Prep_TargetSampleRate > 10000)
                Prep_TargetSampleRate = 10000;  // tdas max for diagnostics/trigger check?!

            //do a setup load for each module.
            foreach (DASModule mod in ConfigData.Modules)
            {
                // Both lazy queries are evaluated again at each Count() call. The normal-channel
                // query matters only on the bridge path below.
                IEnumerable<DASChannel> DummyArmChannels = mod.Channels.Where(c => c.ConfigurationMode == DASChannel.ConfigMode.DummyArm);
                IEnumerable<DASChannel> normalArmChannels = mod.Channels.Where(c => c.ConfigurationMode == DASChannel.ConfigMode.Normal);
                // Do a setup load
                if (DASInfo.Modules[mod.ModuleArrayIndex].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                {
                    // Indexes DASInfo.Modules by ModuleArrayIndex rather than by position, so this
                    // assumes each module's ModuleArrayIndex equals its position in
                    // DASInfo.Modules.
                    SetupTOMDASLoad tCmdtomload;
                    // Need to check which devices we are working with to issue the correct command
                    if (IsTom(mod))
                    {
                        // The TOM diagnostics load sets only its mode, module, ID, TestConfig and
                        // trigger type; no rate or filter is assigned to it. A failure reports
                        // Error and stops before later modules are loaded and before excitation is
                        // turned on.
                        tCmdtomload = new SetupTOMDASLoad(this);
                        tCmdtomload.ArmMode = SetupTOMDASLoad.ARMMode.AutoDisk;
                        tCmdtomload.ModuleIndex = mod.ModuleArrayIndex;
                        tCmdtomload.TestId = "DIAGNOSTICS";
                        tCmdtomload.TestConfig = string.Format("{0}{1}{2}", "DIAGNOSTICS", SETUPDASREAD_SENTINEL, mod.GetCRC32());
                        tCmdtomload.TriggerType = SetupTOMDASLoad.TriggerTypes.Zero;
                        if (DummyArmChannels != null && DummyArmChannels.Count() > 0)
                            tCmdtomload.IsDummyArm = true;
                        try
                        {
                            tCmdtomload.SyncExecute();
                        }
                        catch (Exception ex)
                        {
                            packet.info.Error(ex.Message);
                            return;
                        }
                    }
                    else
                    {
                        SetupDASLoad cmdLoad = new SetupDASLoad(this);
                        try
                        {
                            // The && binds tighter than ||. A module is therefore loaded as
                            // dummy-arm when it has any DummyArm channel or has no Normal channel
                            // at all. For example, a module whose channels are all Disabled is
                            // sent as dummy-arm.
                            if (DummyArmChannels != null && DummyArmChannels.Count() > 0 || normalArmChannels == null || normalArmChannels.Count() < 1)
                                cmdLoad.IsDummyArm = true;
                            // Bridge modules record 1 s before and 1 s after the trigger at the
                            // clamped diagnostics rate, in TriggerStop mode.
                            cmdLoad.ArmMode = SetupDASLoad.ARMMode.TriggerStop;
                            cmdLoad.ModuleIndex = mod.ModuleArrayIndex;
                            cmdLoad.SampleRate = Prep_TargetSampleRate;
                            cmdLoad.PreTriggerSeconds = 1;
                            cmdLoad.PostTriggerSeconds = 1;
                            cmdLoad.TestConfig = string.Format("{0}{1}{2}", "DIAGNOSTICS", SETUPDASREAD_SENTINEL, mod.GetCRC32()); 
                            cmdLoad.TestId = "DIAGNOSTICS";
                            cmdLoad.TriggerType = SetupDASLoad.TriggerTypes.Zero;
                            cmdLoad.HardwareAAFilter = Prep_TargetFilterRate;
                        }
                        catch (NotSupportedException) { cmdLoad.HardwareAAFilter = 250; }
                        catch (Exception error) { packet.info.Error(error.Message); return; }
                        try
                        {
                            cmdLoad.SyncExecute();
                        }
                        catch (Exception ex)
                        {
                            packet.info.Error(ex.Message);
                            return;
                        }
                    }
                }
            }

            try
            {
                // Excitation goes on only after every module has been loaded, and Success is
                // reported only if that also completes.
                TurnOnExcitation();
            }
            catch (Exception ex)
            {
                packet.info.Error(ex.Message);
                return;
            }
            //arm the system
            packet.info.Success();
        }
        void IDiagnosticsActions.PrepareForBridgeResistanceMeasurement(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }

        void IDiagnosticsActions.DiagnosAndGetResults(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.DiagnosAndGetResults", new WaitCallback(AsyncDiagnosAndGetResults), packet);
        }

        /// <summary>
        /// Fills one DiagnosticsResult per entry of ChannelDiagnostics, in the same order. First it
        /// records the rack input voltage. Then it resets the stored channel runs, either rack-wide
        /// or per module. Then it measures each selected channel with squib or bridge commands.
        /// Results are stored in ChannelDiagnosticsResults, which stays null when
        /// ChannelDiagnostics is null or empty.
        /// </summary>
        private void AsyncDiagnosAndGetResults(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            try
            {
                //prep the diag results
                DiagnosticsResult[] Results;
                // Each result starts out holding only its DAS channel number and event 0. Entries
                // whose measurement flags are all false stay that way.
                if (ChannelDiagnostics != null && ChannelDiagnostics.Length > 0)
                {
                    Results = new DiagnosticsResult[ChannelDiagnostics.Length];
                    for (int jj = 0; jj < ChannelDiagnostics.Length; jj++)
                    {
                        Results[jj] = new DiagnosticsResult();
                        Results[jj].DASChannelNumber = ChannelDiagnostics[jj].DASChannelNumber;
                        Results[jj].EventNumber = 0;
                    }
                }
                else
                {
                    Results = null;
                }
                // The loop count and loop total are fixed. The single progress report at the end
                // therefore always sends 1 / 10 × 100 = 10 percent.
                double NumLoops = 10.0;
                int iLoopCount = 1;
                //query the voltage
                QueryModules cmd = new QueryModules(this);
                cmd.SyncExecute();
                BaseInput = new BaseInputValues();
                // Takes the first module's input power reading and multiplies it by 1000, so 12.3
                // becomes 12300 millivolts.
                BaseInput.InputMilliVolts = cmd.ModuleInputPowers[0] * 1000.0;
                //now, run diags on each channel
                if (Results != null)
                {
                    // Tracks the last module that was reset, so consecutive channels on the same
                    // module share one reset. Only consecutive repeats are caught: channels
                    // ordered A, B, A reset module A twice.
                    int oldMod = -1;  // tdas thing only, don't need it for g5
                    // A rack that passes IsG5 is reset once with a rack-wide command, channel -1
                    // and a 256000 timeout argument. Other racks are reset per module in the loop
                    // below.
                    if (IsG5())
                    {
                        //zero out the channel runs
                        TestChannelRun cmdReset = new TestChannelRun(this, 256000);
                        cmdReset.ChannelIndex = -1;
                        cmdReset.RackCommand = true;
                        cmdReset.SyncExecute();
                    }
                    for (int ii = 0; ii < ChannelDiagnostics.Length; ii++)
                    {
                        // A channel takes part only if at least one measurement flag is set. The
                        // same test is repeated in the measuring loop, so the two loops select the
                        // same channels.
                        if (ChannelDiagnostics[ii].MeasureBridgeResistance
                            || ChannelDiagnostics[ii].MeasureExcitation
                            || ChannelDiagnostics[ii].MeasureNoise
                            || ChannelDiagnostics[ii].MeasureOffset
                            || ChannelDiagnostics[ii].PerformShuntCheck
                            || ChannelDiagnostics[ii].RemoveOffset)
                        {
                            //get the mod array index
                            int moduleArrayIndex = DASInfo.MapDASChannelNumber2ModuleArrayIndex(ChannelDiagnostics[ii].DASChannelNumber);
                            int ChannelNumber = DASInfo.MapDASChannelNumber2ModuleChannelNumber(ChannelDiagnostics[ii].DASChannelNumber);
                            int ModuleNumber = DASInfo.Modules[moduleArrayIndex].ModuleArrayIndex;
                            if (ModuleNumber != oldMod && !IsG5())
                            {
                                TestChannelRun cmdReset = new TestChannelRun(this);
                                cmdReset.ModuleIndex = ModuleNumber;
                                cmdReset.ChannelIndex = -1;
                                cmdReset.SyncExecute();
                                oldMod = ModuleNumber;
                            }
                        }
                    }
                    oldMod = -1;
                    //now run each channel
                    for (int ii = 0; ii < ChannelDiagnostics.Length; ii++)
                    {
                        // see if it's a tom
                        if (ChannelDiagnostics[ii].MeasureBridgeResistance
                            || ChannelDiagnostics[ii].MeasureExcitation
                            || ChannelDiagnostics[ii].MeasureNoise
                            || ChannelDiagnostics[ii].MeasureOffset
                            || ChannelDiagnostics[ii].PerformShuntCheck
                            || ChannelDiagnostics[ii].RemoveOffset)
                        {
                            //get the mod array index
                            int moduleArrayIndex = DASInfo.MapDASChannelNumber2ModuleArrayIndex(ChannelDiagnostics[ii].DASChannelNumber);
                            int ChannelNumber = DASInfo.MapDASChannelNumber2ModuleChannelNumber(ChannelDiagnostics[ii].DASChannelNumber);
                            int ModuleNumber = DASInfo.Modules[moduleArrayIndex].ModuleArrayIndex;
                            // TOM channels come in pairs: an even voltage channel followed by an
                            // odd current channel, as AsyncQueryConfiguration lays them out. One
                            // squib read per pair runs on the even channel and fills both that
                            // channel's result and the next one, so the odd partner must directly
                            // follow the even channel in ChannelDiagnostics.
                            if (IsTom(ConfigData.Modules[moduleArrayIndex]))
                            {
                                // Maps the pair to the read's 1-based channel index. For example,
                                // module channel 4 gives pair 2 and read index 3; its current
                                // values go to Results[ii + 1], that is module channel 5.
                                int ChNum = Convert.ToInt32(Math.Floor((double)ChannelNumber / 2));
                                if (1 != ChannelNumber % 2)
                                {
                                    OutputSquibChannel ch = ConfigData.Modules[moduleArrayIndex].Channels[(ChNum * 2) + 1] as OutputSquibChannel;
                                    OutputSquibChannel ch2 = ConfigData.Modules[moduleArrayIndex].Channels[(ChNum * 2)] as OutputSquibChannel;
                                    TestSquibChannelRead cmdCurrent = new TestSquibChannelRead(this);
                                    cmdCurrent.ModuleIndex = ModuleNumber;
                                    cmdCurrent.ChannelIndex = 1 + ChNum;
                                    cmdCurrent.SyncExecute();
                                    double evalue = cmdCurrent.CurrentStdDevADC;
                                    // Noise is the standard deviation as a percentage of 32768
                                    // counts, so a deviation of 327.68 counts reads as 1 percent.
                                    Results[ii + 1].NoisePercentFullScale = 100.0 * evalue / 32768;
                                    Results[ii + 1].FinalOffsetADC = Convert.ToInt16(cmdCurrent.CurrentPreZero);
                                    Results[ii + 1].ScalefactorMilliVoltsPerADC = cmdCurrent.CurrentScaleFactorMv;
                                    // Also writes the measured scale factor and pre-test zero back
                                    // into the ConfigData channels, so running diagnostics changes
                                    // the config that later downloads use.
                                    ch.ScaleFactorMv = cmdCurrent.CurrentScaleFactorMv;
                                    ch.PreTestDataZeroLevelADC = Convert.ToInt16(cmdCurrent.CurrentPreZero);
                                    evalue = cmdCurrent.VoltageStdDevADC;
                                    Results[ii].NoisePercentFullScale = 100.0 * evalue / 32768;
                                    Results[ii].FinalOffsetADC = Convert.ToInt16(cmdCurrent.VoltagePreZero);
                                    Results[ii].ScalefactorMilliVoltsPerADC = cmdCurrent.VoltageScaleFactorMv;
                                    ch2.ScaleFactorMv = cmdCurrent.VoltageScaleFactorMv;
                                    ch2.PreTestDataZeroLevelADC = Convert.ToInt16(cmdCurrent.VoltagePreZero);
                                    // The squib resistance and voltage tests use the even module
                                    // channel number directly, not the 1-based pair index used by
                                    // the read above.
                                    TestSquib cmdSquib = new TestSquib(this);
                                    cmdSquib.ModuleIndex = ModuleNumber;
                                    cmdSquib.ChannelIndex = ChannelNumber;
                                    cmdSquib.SyncExecute();
                                    Results[ii].BridgeResistance = cmdSquib.ResistanceOhms;
                                    TestSquibVoltage cmdSquibVoltage = new TestSquibVoltage(this);
                                    cmdSquibVoltage.ModuleIndex = ModuleNumber;
                                    cmdSquibVoltage.SyncExecute();
                                    Results[ii].MeasuredExcitationMilliVolts = cmdSquibVoltage.SquibVoltage;
                                    //now, always do array
                                    TestSquibArray cmdSquibArray = new TestSquibArray(this);
                                    cmdSquibArray.ModuleIndex = ModuleNumber;
                                    cmdSquibArray.SyncExecute();
                                }

                            }
                            else
                            {
                                //run the test channel read cmd
                                TestChannelRead cmdTest = new TestChannelRead(this);
                                cmdTest.ModuleIndex = ModuleNumber;
                                cmdTest.ChannelIndex = ChannelNumber + 1;
                                cmdTest.SyncExecute();
                                cmdTest.CheckData();
                                // The measured excitation arrives in volts and is stored in
                                // millivolts, so 4.998 becomes 4998.
                                Results[ii].MeasuredExcitationMilliVolts = cmdTest.Excitation * 1000;
                                AnalogInputDASChannel theChan = ConfigData.Modules[moduleArrayIndex].Channels[ChannelNumber] as AnalogInputDASChannel;
                                // Expected excitation comes from the configured option: 2 V, 5 V
                                // or 10 V, stored in millivolts. Any other option throws
                                // InvalidDataException, which fails the whole diagnostics run.
                                switch (theChan.Excitation)
                                {
                                    case RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ExcitationVoltageOption.FiveVolt: Results[ii].ExpectedExcitationMilliVolts = 5000; break;
                                    case RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ExcitationVoltageOption.TwoVolt: Results[ii].ExpectedExcitationMilliVolts = 2000; break;
                                    case RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ExcitationVoltageOption.Voltage_5: Results[ii].ExpectedExcitationMilliVolts = 5000; break;
                                    case RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ExcitationVoltageOption.TenVolt: Results[ii].ExpectedExcitationMilliVolts = 10000; break;
                                    default: throw new System.IO.InvalidDataException("invalid excitation " + theChan.Excitation);
                                }
                                double evalue = cmdTest.ZeroStdDevAtGainADC;
                                Results[ii].NoisePercentFullScale = 100.0 * evalue / 32768;
                                Results[ii].FinalOffsetADC = Convert.ToInt16(cmdTest.ZeroAverageADCValue);
                                Results[ii].ZeroMVInADC = Convert.ToInt16(cmdTest.ZeroMvADC);
                                Results[ii].ScalefactorMilliVoltsPerADC = cmdTest.MvScaleFactorADC;
                                Results[ii].MeasuredOffsetMilliVolts = cmdTest.SensorOffsetMv;
                                // The shunt deflection is the ADC delta times the mV-per-ADC scale
                                // factor. The target is the constant 26213.6 times the same
                                // factor, so both sides change together with the channel's gain.
                                Results[ii].MeasuredShuntDeflectionMv = cmdTest.ShuntCalibrationDeltaADC * cmdTest.MvScaleFactorADC;
                                Results[ii].TargetShuntDeflectionMv = 26213.6 * cmdTest.MvScaleFactorADC;
                            }
                        }
                    }
                }

                //success
                if (Results != null)
                    packet.Progress((int)(iLoopCount / NumLoops * 100.0));

                // The results are stored before Success, so the callback sees them. When there
                // were no channel requests, the stored value is null.
                ChannelDiagnosticsResults = Results;
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                // A CommandStatus of 0xB7 in the exception's Data["Status"] is reported with the
                // shunt DAC message and without the exception object. Every other failure passes
                // on its own message and exception.
                if (ex.Data.Contains("Status") && ex.Data["Status"] is CommandStatus && 0xB7 == (int)(CommandStatus)ex.Data["Status"])
                {
                    packet.Error("Shunt DAC output exceeded while running diagnostics on channel.\n  Calibration stopped.");
                }
                else
                    packet.Error(ex.Message, ex);
            }
        }
        void IDiagnosticsActions.GetEventDiagnosticsResults(int EventNumber, PrePostResults WhichResult, ServiceCallback callback, object userData)
        {
            EventDiagnosticsAsyncPacket packet = new EventDiagnosticsAsyncPacket();
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            packet.EventNumber = EventNumber;
            packet.WhichResult = WhichResult;
            LaunchAsyncWorker("TDAS.GetEventDiagnosticsResults", new WaitCallback(AsyncGetEventDiagnosticsResults), packet);
        }

        /// <summary>
        /// used to hold parameters for the async worker thread
        /// </summary>
        private class EventDiagnosticsAsyncPacket
        {
            /// <summary>
            /// holds info from the SLICE object that queued this request
            /// </summary>
            public TDASServiceAsyncInfo info { get; set; }
            public int EventNumber { get; set; }
            public PrePostResults WhichResult { get; set; }
        }
        /// <summary>
        /// Measures every channel of every module right now, in module-then-channel order, and
        /// returns the list through ChannelDiagnosticsResults. Normal bridge channels get a full
        /// channel read. A squib voltage channel gets one squib read that also fills the result of
        /// its current partner. Every other channel gets a result carrying only its DAS channel
        /// number.
        /// </summary>
        private void AsyncGetEventDiagnosticsResults(object asyncInfo)
        {
            EventDiagnosticsAsyncPacket packet = asyncInfo as EventDiagnosticsAsyncPacket;
            string attribute = "";

            List<DiagnosticsResult> Results = new List<DiagnosticsResult>();

            //only the post results are supported, the pre results don't exist
            try
            {
                for (int modIdx = 0; modIdx < DASInfo.Modules.Length; modIdx++)
                {
                    List<DiagnosticsResult> SubResults = new List<DiagnosticsResult>();
                    for (int chIdx = 0; chIdx < DASInfo.Modules[modIdx].NumberOfChannels; chIdx++)
                    {
                        DiagnosticsResult ret = new DiagnosticsResult();
                        DiagnosticsResult ret2 = null;
                        ret.DASChannelNumber = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(DASInfo.Modules[modIdx].ModuleArrayIndex, chIdx);

                        //make sure the channel isn't in config only mode!!
                        if (ConfigData.Modules[modIdx].Channels[chIdx].ConfigurationMode == DASChannel.ConfigMode.Normal)
                        {
                            //handle squib channels specially
                            if (ConfigData.Modules[modIdx].Channels[chIdx] is OutputSquibChannel)
                            {
                                OutputSquibChannel sqch = ConfigData.Modules[modIdx].Channels[chIdx] as OutputSquibChannel;
                                if (sqch.ConfigurationMode != DASChannel.ConfigMode.Normal)
                                    continue;
                                // A current channel gets no entry here at all. Its values come
                                // from the voltage partner's pass, which adds ret2 for the next
                                // DAS channel. For example, channels 0 and 1 give two entries
                                // while processing channel 0 and none while processing channel 1.
                                if (sqch.MeasurementType == OutputSquibChannel.SquibMeasurementType.CURRENT)
                                {   // skip 
                                    ret = null;
                                    continue;
                                }
                                ret2 = new DiagnosticsResult();
                                ret2.EventNumber = 1;
                                //grab the current diag step 1.5 and 3 if we aren't standard
                                TestSquibChannelRead ts = new TestSquibChannelRead(this);
                                // Integer division maps the pair to a 1-based read index, so
                                // channel 4 reads index 3.
                                ts.ChannelIndex = 1 + chIdx / 2;
                                ts.ModuleIndex = ConfigData.Modules[modIdx].ModuleArrayIndex;
                                // A failed read fails the query, as a failed bridge channel
                                // read does, rather than reporting an unexecuted command's
                                // default values as measured.
                                ts.SyncExecute();
                                ret.NoisePercentFullScale = 100.0 * ts.VoltageStdDevADC / 32768;
                                ret.FinalOffsetADC = Convert.ToInt16(ts.VoltagePreZero);
                                ret.ScalefactorMilliVoltsPerADC = ts.VoltageScaleFactorMv;
                                ret2.NoisePercentFullScale = 100.0 * ts.CurrentStdDevADC / 32768;
                                ret2.ScalefactorMilliVoltsPerADC = ts.CurrentScaleFactorMv;
                                ret2.FinalOffsetADC = Convert.ToInt16(ts.CurrentPreZero);
                                //squib data has 1 bridge channel and 1 num channel
                                ret2.DASChannelNumber = ret.DASChannelNumber + 1;
                            }
                            else if (!(ConfigData.Modules[modIdx].Channels[chIdx] is OutputTOMDigitalChannel))
                            {
                                // A bridge read with a 4000 timeout argument. Values are copied as
                                // in AsyncDiagnosAndGetResults, except that no expected excitation
                                // or target shunt deflection is set.
                                TestChannelRead ts = new TestChannelRead(this, 4000);
                                ts.ChannelIndex = chIdx + 1;
                                ts.ModuleIndex = ConfigData.Modules[modIdx].ModuleArrayIndex;
                                ts.SyncExecute();
                                ret.MeasuredExcitationMilliVolts = ts.Excitation * 1000;
                                double evalue = ts.ZeroStdDevAtGainADC;
                                ret.NoisePercentFullScale = 100.0 * evalue / 32768;
                                ret.FinalOffsetADC = Convert.ToInt16(ts.ZeroAverageADCValue);
                                ret.ZeroMVInADC = Convert.ToInt16(ts.ZeroMvADC);
                                ret.ScalefactorMilliVoltsPerADC = ts.MvScaleFactorADC;
                                ret.MeasuredOffsetMilliVolts = ts.SensorOffsetMv;
                                ret.MeasuredShuntDeflectionMv = ts.ShuntCalibrationDeltaADC * ts.MvScaleFactorADC;
                            }
                            // Only Normal channels are stamped as event 1; other channels keep
                            // event 0.
                            if (ret != null)
                                ret.EventNumber = 1;
                        }
                        if (ret != null)
                            SubResults.Add(ret);
                        if(ret2 != null)
                            SubResults.Add(ret2);  
                    }
                    Results.AddRange(SubResults);
                }
                //success
                packet.info.Progress(100);
                // Replaces the whole result array, so results from an earlier DiagnosAndGetResults
                // run are discarded.
                ChannelDiagnosticsResults = Results.ToArray();
                packet.info.Success();
            }
            catch (CanceledException)
            {
                packet.info.Cancel();
            }
            catch (Exception ex)
            {
                packet.info.Error(ex.Message + " Attribute: " + attribute, ex);
            }
        }
        /// <summary>
        /// The delay and duration are in milliseconds. AsyncTriggerCheckArm extends each module's
        /// post-trigger window by their sum.
        /// </summary>
        void IDiagnosticsActions.TriggerCheckArm(double delay, double duration, ServiceCallback callback, object userData)
        {
            DiagnosticsTriggerCheckArmPacket packet = new DiagnosticsTriggerCheckArmPacket();
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            packet.duration = duration;
            packet.delay = delay;
            LaunchAsyncWorker("TDAS.TriggerCheckArm", new WaitCallback(AsyncTriggerCheckArm), packet);
        }

        /// <summary>
        /// used to hold parameters for the async worker thread
        /// </summary>
        private class DiagnosticsTriggerCheckArmPacket
        {
            /// <summary>
            /// holds info from the SLICE object that queued this request
            /// </summary>
            public TDASServiceAsyncInfo info { get; set; }
            public uint DiagnosticsSampleRateHz { get; set; }
            public float DiagnosticsAAFilterFrequencyHz { get; set; }
            /// <summary>
            /// Only delay and duration are filled in by TriggerCheckArm. The rate and filter fields
            /// stay at zero.
            /// </summary>
            public double duration;
            public double delay;
        }

        /// <summary>
        /// used to hold parameters for the async worker thread
        /// </summary>
        private class DiagnosticsTriggerCheckDownloadPacket
        {
            /// <summary>
            /// holds info from the SLICE object that queued this request
            /// </summary>
            public TDASServiceAsyncInfo info { get; set; }
            /// <summary>
            /// Filled by TriggerCheckDownload with the same delay and duration that were passed to
            /// TriggerCheckArm. AsyncTriggerCheckDownload sizes its download window from them.
            /// </summary>
            public uint DiagnosticsSampleRateHz { get; set; }
            public float DiagnosticsAAFilterFrequencyHz { get; set; }
            public double duration;
            public double delay;
        }
        /// <summary>
        /// Loads every populated module with a 10000 Hz, 2000 Hz-filter test setup. The
        /// post-trigger window is 0.5 s plus the delay and duration, so 10 ms plus 5 ms gives 0.515
        /// s. Only when at least one TOM is present does it go on to arm the modules, send the rack
        /// setup load and arm the rack. Without a TOM, only the loads are sent before Success is
        /// reported.
        /// </summary>
        private void AsyncTriggerCheckArm(object asyncInfo)
        {
            DiagnosticsTriggerCheckArmPacket packet = asyncInfo as DiagnosticsTriggerCheckArmPacket;

            try
            {
                bool bDelayDurationSupported = false;
                foreach (DASModule module in ConfigData.Modules)
                {
                    if (DASInfo.Modules[module.ModuleArrayIndex].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                    {
                        if (IsTom(module))
                        {
                            bDelayDurationSupported = true;
                            try
                            {
                                new SetupTOMDASLoad(this)
                                {
                                    ModuleIndex = module.ModuleArrayIndex,
                                    ArmMode = SetupTOMDASLoad.ARMMode.AutoDisk,
                                    HardwareAAFilter = 2000,
                                    SampleRate = 10000,
                                    OutputRate = 0,
                                    PreTriggerSeconds = .1,
                                    PostTriggerSeconds = .5 + (packet.delay + packet.duration) / 1000.0,
                                    PostADWaitTime = -1,
                                    TriggerType = SetupTOMDASLoad.TriggerTypes.Zero,
                                    TestId = "_TESTTRIG_",
                                    TestConfig = string.Format("{0}{1}{2}", "TEST", SETUPDASREAD_SENTINEL, ConfigData.Modules[module.ModuleArrayIndex].GetCRC32())
                                }.SyncExecute();
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged with the rack serial and rethrown. The
                                // outer catch then reports only its message, without the exception
                                // object.
                                APILogger.Log("problem with test trigger setup das load ", SerialNumber, ex);
                                throw;
                            }
                        }
                        else
                        {
                            new SetupDASLoad(this)
                            {
                                ModuleIndex = module.ModuleArrayIndex,
                                ArmMode = SetupDASLoad.ARMMode.TriggerStop,
                                HardwareAAFilter = 2000,
                                SampleRate = 10000,
                                OutputRate = 0,
                                IsDummyArm = false,
                                PreTriggerSeconds = .1,
                                PostTriggerSeconds = .5 + (packet.delay + packet.duration) / 1000.0,
                                PostADWaitTime = -1,
                                TriggerType = SetupDASLoad.TriggerTypes.Zero,
                                TestId = "TESTTRIG",
                                TestConfig = string.Format("{0}{1}{2}", "TEST", SETUPDASREAD_SENTINEL, ConfigData.Modules[module.ModuleArrayIndex].GetCRC32())
                            }.SyncExecute();
                        }
                    }
                }
                if (bDelayDurationSupported)
                {
                    foreach (DASModule mod in ConfigData.Modules)
                    {
                        if (DASInfo.Modules[mod.ModuleArrayIndex].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                        {
                            new ModuleArm(this) { ModuleIndex = mod.ModuleArrayIndex }.SyncExecute();
                        }
                    }
                    new ArmSetupLoad(this) { ArmMode = ArmSetupLoad.ArmModes.TriggerStop, PostADWait = -1, RackArmMode = ArmSetupLoad.RackArmModes.StopRestart, SampleRate = 10000 }.SyncExecute();
                    new RackArm(this) { ArmState = RackArm.ArmStates.Armed }.SyncExecute();
                }
                //success
                packet.info.Success();
            }
            catch (Exception ex)
            {
                packet.info.Error(ex.Message);
            }
        }
        void IDiagnosticsActions.TriggerCheckTrigger(ServiceCallback callback, object userData)
        {
            DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.TriggerCheckTrigger", new WaitCallback(AsyncTriggerCheckTrigger), packet);
        }
        /// <summary>
        /// Fires the rack trigger only when some module is a TOM, which matches
        /// AsyncTriggerCheckArm arming the rack only in that case. Without a TOM, it reports
        /// success without sending anything. IsTom is checked on every module here, including empty
        /// banks.
        /// </summary>
        private void AsyncTriggerCheckTrigger(object asyncInfo)
        {
            DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;

            bool bDelayDurationSupported = false;
            foreach (DASModule module in ConfigData.Modules)
                if (IsTom(module))
                    bDelayDurationSupported = true;
           
            if (bDelayDurationSupported)
            {
                try
                {
                    new RackTriggerCommand(this).SyncExecute();
                }
                catch (Exception ex)
                {
                    packet.info.Error(ex.Message);
                    return;
                }
            }

            //success
            packet.info.Success();
        }
        void IDiagnosticsActions.TriggerCheckDownload(double delay, double duration, ServiceCallback callback, object userData)
        {
            DiagnosticsTriggerCheckDownloadPacket packet = new DiagnosticsTriggerCheckDownloadPacket();
            packet.delay = delay;
            packet.duration = duration;
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.TriggerCheckDownload", new WaitCallback(AsyncTriggerCheckDownload), packet);
        }
        /// <summary>
        /// Waits a fixed 10 seconds on the pool thread, then checks each configured squib voltage
        /// channel on the TOM modules. For each one it reads the current channel's scale and zero,
        /// downloads that channel's current trace around the trigger, and finds when the current
        /// crossed its fire threshold. The measured delay, a pass or fail flag and a slice of the
        /// trace go into ChannelDiagnosticsResults at the channel's DAS number.
        /// </summary>
        private void AsyncTriggerCheckDownload(object asyncInfo)
        {
            DiagnosticsTriggerCheckDownloadPacket packet = asyncInfo as DiagnosticsTriggerCheckDownloadPacket;

            Thread.Sleep(10000);

            foreach (DASModule module in ConfigData.Modules)
            {
                if (IsTom(module))
                {
                    if (IsTom(module))
                    {
                        foreach (var channel in module.Channels)
                        {
                            if (channel.IsConfigured())
                            {
                                OutputSquibChannel ch = channel as OutputSquibChannel;
                                if (ch != null && ch.MeasurementType != OutputSquibChannel.SquibMeasurementType.CURRENT)
                                {
                                    try
                                    {
                                        //collect the drv,dsv at current
                                        QueryDataAvailable Report = new QueryDataAvailable(this);
                                        Report.ModuleIndex = module.ModuleArrayIndex;
                                        Report.SyncExecute();
                                        TestSquibChannelRead cmdC = new TestSquibChannelRead(this);
                                        cmdC.ModuleIndex = module.ModuleArrayIndex;
                                        // The squib read uses the 1-based pair index, while the
                                        // download below uses the 0-based pair index, so channel 4
                                        // reads index 3 and downloads index 2.
                                        cmdC.ChannelIndex = 1 + Convert.ToInt32(Math.Floor((double)channel.ModuleChannelNumber / 2));
                                        try
                                        {
                                            // A failed read is retried once with a fresh command.
                                            // A second failure reaches the catch below and ends
                                            // the whole check with an Error.
                                            cmdC.SyncExecute();
                                        }
                                        catch (Exception)
                                        {
                                            cmdC = new TestSquibChannelRead(this);
                                            cmdC.ModuleIndex = module.ModuleArrayIndex;
                                            cmdC.ChannelIndex = 1 + Convert.ToInt32(Math.Floor((double)channel.ModuleChannelNumber / 2));
                                            cmdC.SyncExecute();
                                        }
                                        RALMEDEX.DASLib.Command.TDAS.Download cmd = new RALMEDEX.DASLib.Command.TDAS.Download(this);
                                        cmd.ModuleIndex = module.ModuleArrayIndex;
                                        cmd.DoCurrentDownload = true;
                                        cmd.DoVoltageOrInsertionDownload = false;
                                        // The window runs from 1000 samples before the trigger to
                                        // 5000 samples plus 10 per millisecond of delay and
                                        // duration after it, matching the 0.1 s pre-trigger at the
                                        // 10000 Hz rate that TriggerCheckArm loads. With a 10 ms
                                        // delay and 5 ms duration, the last point is 5150.
                                        cmd.FirstPoint = Convert.ToInt64(-1.0 * 100.0 * 10);
                                        cmd.LastPoint = Convert.ToInt64(500.0 * 10 + (packet.delay + packet.duration) * 10);
                                        cmd.ChannelIndex = channel.ModuleChannelNumber / 2;
                                        cmd.SyncExecute();
                                        System.Threading.Thread.Sleep(200);
                                        short[] post = cmd.GetData();
                                        double threshold = 0;
                                        // The fire threshold depends on the fire mode: 2.1 for
                                        // FIREACTIVE and 1.5 for FIRE1 or FIRE2. Any other mode
                                        // leaves it at 0, so any sample above the zero level
                                        // counts as firing.
                                        switch (ch.FireMode)
                                        {
                                            case OutputSquibChannel.SquibFireMode.FIREACTIVE:
                                                threshold = 2.1;
                                                break;
                                            case OutputSquibChannel.SquibFireMode.FIRE1:
                                                threshold = 1.5;
                                                break;
                                            case OutputSquibChannel.SquibFireMode.FIRE2:
                                                threshold = 1.5;
                                                break;
                                        }
                                        int start = int.MaxValue;
                                        int duration = int.MaxValue;
                                        int chan = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(module.ModuleArrayIndex, channel.ModuleChannelNumber);
                                        double cmdCsf = cmdC.CurrentScaleFactorMv;
                                        double cmdCpre = cmdC.CurrentPreZero;
                                        // Start is the first sample whose zero-corrected, scaled
                                        // value is above the threshold. The end is the first
                                        // sample after that at or below it. The loop stops as soon
                                        // as an end is found. If nothing crosses the threshold,
                                        // both stay at int.MaxValue.
                                        for (int j = 0; j < post.Length && duration == int.MaxValue; j++)
                                        {
                                            if ((post[j] - cmdCpre) * cmdCsf > threshold)
                                            {
                                                start = Math.Min(j, start);
                                            }
                                            else if (start < int.MaxValue)
                                            {
                                                duration = Math.Min(j, duration);
                                            }
                                        }
                                        // The window begins 1000 samples before the trigger, so
                                        // delay = (start − 1000) / 10 ms. For example, start 1100
                                        // gives 10 ms, and an end at 1150 gives a 5 ms duration.
                                        // When nothing fired, the delay comes out huge and the
                                        // duration 0, so the channel fails.
                                        double realdelay = (start - 100.0 * 10) / 10;
                                        double realduration = (duration - start) / 10.0;
                                        double firediff = realdelay - ch.DelayMS;
                                        bool passed = true;
                                        // Passes when the delay is within 1 ms of the configured
                                        // delay and the duration is at least the smaller of 6 ms
                                        // and 96 percent of the configured duration. A 5 ms pulse
                                        // needs 4.8 ms; a 10 ms pulse needs 6 ms.
                                        if (Math.Abs(firediff) < 1.0 && realduration >= Math.Min(6, 0.96 * ch.DurationMS))
                                        {
                                            passed = true;
                                        }
                                        else
                                        {
                                            passed = false;
                                        }

                                        // Indexes ChannelDiagnosticsResults by DAS channel number,
                                        // so the array must already be filled so that each
                                        // position equals that DAS number, for example by an
                                        // earlier diagnostics results query.
                                        ChannelDiagnosticsResults[chan].MeasuredDelayMS = realdelay;
                                        ChannelDiagnosticsResults[chan].SquibFirePassed = passed;
                                        var l = new List<short>(post);
                                        // Keeps the samples from 1 ms before the expected fire to
                                        // 2 ms after its expected end. With a 10 ms delay and a 5
                                        // ms duration, that is 80 samples starting at index 1090.
                                        // If the range reaches past the downloaded data, GetRange
                                        // throws and the check ends with an Error.
                                        int offset = 990 + Convert.ToInt32(ch.DelayMS * 10);
                                        ChannelDiagnosticsResults[chan].SquibFireData = l.GetRange(offset, Convert.ToInt32(ch.DurationMS * 10 + 30)).ToArray();
                                    }
                                    catch (Exception ex)
                                    {
                                        // One failing channel stops the whole check. Channels
                                        // after it keep whatever results they had before.
                                        packet.info.Error(ex.Message);
                                        return;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            packet.info.Success();
        }

        #endregion
        #region IDASCommunication
        /// <summary>
        /// returns the max sample rate for this DAS
        /// </summary>
        uint IDASCommunication.MaxSampleRate()
        {
            // A rack that passes IsG5 gets a flat 100000. Other racks share 305000 samples per
            // second across their configured channels, so 8 channels give 38125. With no
            // configured channels, including no config at all, the result is uint.MaxValue.
            if (IsG5())
                return 100000;
            else
            {
                if (NumberOfConfiguredChannels() <= 0)
                    return uint.MaxValue;
                //modify this for the future to reflect the ideal maximum datarate for comm (USB 2) - this is akin to 305ksa/sec in g4/g5
                return (uint)(_MaxSamplingRate / NumberOfConfiguredChannels());
            }
        }
        /// <summary>
        /// Total sample throughput shared by all configured channels in MaxSampleRate.
        /// </summary>
        const double _MaxSamplingRate = 305000;
        /// <summary>
        /// Reads the first use date from the das.  Usually the first use date is set upon first connection, however some das do not support
        /// first use date to enhance performance (though this library does not currently support that restriction, at this time)
        /// </summary>
        public void ReadFirstUseDate()
        {
            // Sends no command: the date is marked unsupported and cleared every time this is
            // called.
            IsFirstUseDateSupported = false;
            FirstUseDate = null;
        }
        /// <summary>
        /// Sets the first use date of the das.
        /// Usually the first use date is set upon first connection, however some das do not support
        /// first use date to enhance performance (though this library does not currently support that restriction, at this time)
        /// </summary>
        /// <param name="date">Date to set the dates first use value</param>
        public void SetFirstUseDate(System.DateTime date)
        {
            // Always throws, which matches ReadFirstUseDate reporting the date as unsupported.
            throw new NotSupportedException("Not supported for TDAS");
        }

        /// <summary>
        /// Gains for racks that pass IsG5, in ascending order. CalculateMaxRangeAndGain scans this
        /// table from the end and depends on that order.
        /// </summary>
        private double[] G5GainOptions = new double[]{
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        8,
                        9,
                        10,
                        11,
                        12,
                        13,
                        14,
                        16,
                        18,
                        20,
                        22,
                        24,
                        26,
                        28,
                        30,
                        32,
                        36,
                        40,
                        44,
                        48,
                        52,
                        56,
                        60,
                        128,
                        192,
                        256,
                        320,
                        384,
                        448,
                        512,
                        576,
                        640,
                        704,
                        768,
                        832,
                        896,
                        960,
                        1024,
                        2048,
                        4096
                    };


        /// <summary>
        /// Gains for all other racks, also in ascending order and starting at 0.8, which is below
        /// the lowest gain in the other table.
        /// </summary>
        private double[] ProGainOptions = new double[]{
                        0.8,
                        1,
                        2,
                        3,
                        4,
                        5,
                        6,
                        7,
                        8,
                        9,
                        10,
                        11,
                        12,
                        13,
                        14,
                        16,
                        18,
                        20,
                        22,
                        24,
                        26,
                        28,
                        30,
                        32,
                        36,
                        40,
                        44,
                        48,
                        52,
                        56,
                        60,
                        64,
                        72,
                        80,
                        88,
                        96,
                        104,
                        112,
                        120,
                        128,
                        144,
                        160,
                        176,
                        192,
                        208,
                        224,
                        240,
                        256,
                        288,
                        320,
                        352,
                        384,
                        426,
                        468,
                        512,
                        598,
                        682,
                        768,
                        854,
                        938,
                        1024,
                        1194,
                        1364,
                        1536,
                        1892,
                        2000
                    };
        /// <summary>
        /// Returns the PGAGain required for a given full scale or zero engineering range on a G5
        /// </summary>
        /// <param name="bProportialToExcitation">Proportional to excitation (determined using GetPGAGain command)</param>
        /// <param name="sensitivityMilliVoltsPerVolt">Sensitivity given in millivolts per volt.</param>
        /// <param name="desiredRange">The desired engineering unit range (i.e. for a 2000 g accelerometer, the engineering unit range is 2000)</param>
        /// <param name="excitationVoltage">The bridge excitation voltage or null (only required for a proportional to excitation accelerometer)</param>
        /// <returns>the PGA gain for the provided arguments</returns>
        private double CalculateMaxRangeAndGain(bool G5, double maxInputRange, bool bProportialToExcitation, double sensitivity,
            double desiredRange, double? excitationVoltage)
        {
            // Tries gains from highest to lowest and returns the first one whose range is above
            // the desired range. The range is maxInputRange / (gain × |sensitivity|), also
            // multiplied by the excitation when bProportialToExcitation is set. For example, on
            // the G5 table with 2500, sensitivity 0.5 and a desired range of 100, gain 48 gives
            // 104.2 and is returned. If no gain fits, the lowest gain is returned. A null
            // excitation with the proportional flag set throws.
            double[] gainOptions = (G5) ? G5GainOptions : ProGainOptions;
            for (int i = gainOptions.Length - 1; i >= 0; i--)
            {
                double range;
                if (bProportialToExcitation)
                    range = maxInputRange / (gainOptions[i] * Math.Abs(sensitivity) * (double)excitationVoltage);
                else
                    range = maxInputRange / (gainOptions[i] * Math.Abs(sensitivity));

                if (range > desiredRange) return gainOptions[i];
            }

            return gainOptions[0];
        }

        #endregion

        #region IConfiguration Actions

        const int MaxG5InputRange = 2500;
        const int MaxPROInputRange = 5000;
        /// <summary>
        /// Sample-rate ceiling for VerifyConfig. uint.MaxValue is exempt from this check.
        /// </summary>
        const uint MaxSampleRateHz = 200000;
        /// <summary>
        /// Checks the config and also changes it. A blank description becomes "". When the event
        /// storage size is known, every module's sample rate and pre- and post-trigger times are
        /// copied from module 0. Filters above MaxAAFilterRateHz are lowered after the user
        /// confirms a dialog. The first rule that fails throws an ArgumentException, and the
        /// changes made before it stay in ConfigData.
        /// </summary>
        void IConfigurationActions.VerifyConfig(bool DoStrictCheck)
        {
            //check to see if config object is provided
            if (ConfigData == null)
                throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err1);

            //check attributes
            //test description
            if (string.IsNullOrEmpty(ConfigData.Description))
                ConfigData.Description = "";

            //test id
            if (DoStrictCheck)
                if (string.IsNullOrEmpty(ConfigData.TestID))
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err3);

            //check modules
            if (ConfigData.Modules == null || ConfigData.Modules.Length == 0 || ConfigData.Modules.Length > DASInfo.Modules.Length)
                throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err4);

            //memory capacity calculations
            if (DASInfo.MaxEventStorageSpaceInBytes.HasValue)
            {
                // With a known storage size, the bytes needed are ((pre + post) × rate + 1) ×
                // bytes per sample clock. For example, 1 s plus 2 s at 10000 Hz with 16 bytes
                // needs 30001 × 16 = 480016 bytes. The storage check runs only after modules 1 and
                // up have been aligned to module 0.
                if (!DASInfo.NumberOfBytesPerSampleClock.HasValue)
                    throw new ArgumentException("Slice.VerifyConfig: DAS is missing NumberOfBytesPerSampleClock");

                //align the sample rates
                if (ConfigData.Modules.Select(module => module.SampleRateHz).Distinct().Count() != 1)
                    for (int moduleArrayIndex = 1; moduleArrayIndex < ConfigData.Modules.Length; moduleArrayIndex++)
                        ConfigData.Modules[moduleArrayIndex].SampleRateHz = ConfigData.Modules[0].SampleRateHz;

                //align pre triggers
                if (ConfigData.Modules.Select(module => module.PreTriggerSeconds).Distinct().Count() != 1)
                    for (int moduleArrayIndex = 1; moduleArrayIndex < ConfigData.Modules.Length; moduleArrayIndex++)
                        ConfigData.Modules[moduleArrayIndex].PreTriggerSeconds = ConfigData.Modules[0].PreTriggerSeconds;

                //align post triggers
                if (ConfigData.Modules.Select(module => module.PostTriggerSeconds).Distinct().Count() != 1)
                    for (int moduleArrayIndex = 1; moduleArrayIndex < ConfigData.Modules.Length; moduleArrayIndex++)
                        ConfigData.Modules[moduleArrayIndex].PostTriggerSeconds = ConfigData.Modules[0].PostTriggerSeconds;

                //check to make sure there is enough memory for the test
                if ((((ConfigData.Modules[0].PreTriggerSeconds + ConfigData.Modules[0].PostTriggerSeconds) * ConfigData.Modules[0].SampleRateHz + 1) *
                    DASInfo.NumberOfBytesPerSampleClock) > DASInfo.MaxEventStorageSpaceInBytes)
                    throw new ArgumentException("Slice.VerifyConfig: DAS doesn't have space to record requested number of samples");
            }

            //check and validate each module
            bool adjusted = false;
            // DASInfo.Modules is indexed by the same position as ConfigData.Modules, so the
            // channel count check compares each config module with the hardware module in the same
            // slot.
            for (int module = 0; module < ConfigData.Modules.Length; module++)
            {
                //get a reference
                DASModule mod = ConfigData.Modules[module];
                //check anti-alias rates
                if (mod.AAFilterRateHz > MaxAAFilterRateHz)
                {
                    // The lowered value is kept even if the user cancels the dialog below.
                    mod.AAFilterRateHz = MaxAAFilterRateHz;
                    adjusted = true;
                }
                // Only TriggerStop and TriggerRestart pass, which are the two modes the arm and
                // status workers handle.
                if (mod.RecordingMode != RecordingMode.TriggerStop &&
                    mod.RecordingMode != RecordingMode.TriggerRestart)
                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err7, module));

                //check to make sure the sample rate is 200ksps (u64 max) or less
                if (mod.SampleRateHz > MaxSampleRateHz && mod.SampleRateHz != uint.MaxValue)
                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err8, module, MaxSampleRateHz));

                //does the module have any channels, and less than or equal to the modules channels
                if (mod.Channels == null || mod.Channels.Length == 0 || mod.Channels.Length > DASInfo.Modules[module].NumberOfChannels)
                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err10, module));

                //check and validate each channel (all channels should be present).
                for (int channel = 0; channel < mod.Channels.Length; channel++)
                {
                    //get a reference
                    DASChannel chan = mod.Channels[channel];
                    // Rejects any channel in diagnostics mode, including disabled ones, because
                    // this check runs before the disabled test.
                    if (chan.DiagnosticsMode)
                    {
                        throw new ArgumentException("No Diagnostics mode support in TDAS");
                    }
                    // Disabled channels skip all the remaining checks, so their other settings can
                    // be incomplete.
                    if (chan.ConfigurationMode != DASChannel.ConfigMode.Disabled)
                    {
                        //make sure the channel is properly configured
                        if (chan.OwningModule != mod)
                            throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err11, module, channel));
                        // Requires each channel's position in the array to equal its
                        // ModuleChannelNumber. AsyncQueryConfiguration builds channels in that
                        // order, and the OwningModule check above depends on that worker setting
                        // OwningModule.
                        if (chan.ModuleChannelNumber != channel)
                            throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err12, module, channel));
                        if (chan.ConfigurationMode != DASChannel.ConfigMode.Normal &&
                            chan.ConfigurationMode != DASChannel.ConfigMode.DummyArm &&
                            chan.ConfigurationMode != DASChannel.ConfigMode.Disabled)
                            throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err13, module, channel));
                        AnalogInputDASChannel AnalogChannel = chan as AnalogInputDASChannel;
                        // Analog channels must be full bridges or temperature-compensated quarter
                        // bridges. They may not bypass the filter, must have a non-negative range,
                        // and must use one of three zero methods. A strict check also requires
                        // engineering units and an averaging window with start before stop and
                        // stop within the post-trigger time, so a 2.5 s stop fails against 2 s
                        // post-trigger.
                        if (AnalogChannel != null)
                        {
                            //make sure the analog chanel is a bridge device.
                            if (AnalogChannel.TypeOfBridge != Sensor.BridgeType.FullBridge &&
                                AnalogChannel.TypeOfBridge != Sensor.BridgeType.QuarterBridgeTemperatureCompensated)
                                throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err15, module, channel));
                            if (AnalogChannel.ShuntIsEnabled)
                            {
                                //is the bridge resistance within range
                                if (AnalogChannel.BridgeResistanceOhms < MinBridgeResistanceOhms ||
                                    AnalogChannel.BridgeResistanceOhms > MaxBridgeResistanceOhms)
                                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err16,
                                        module, channel, MinBridgeResistanceOhms, MaxBridgeResistanceOhms));
                            }
                            if (AnalogChannel.BypassAAFilter)
                                throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err17, module, channel));

                            //did the channel specify a valid expected range
                            if (AnalogChannel.DesiredRangeWithHeadroomEU < 0)
                                throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err18, module, channel));

                            //does the channel have valid engineering units
                            if (DoStrictCheck && string.IsNullOrEmpty(AnalogChannel.EngineeringUnits))
                                throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err19, module, channel));

                            if (AnalogChannel.ZeroMethod != Sensor.ZeroMethodType.AverageBetween &&
                                AnalogChannel.ZeroMethod != Sensor.ZeroMethodType.AverageAtEnd &&
                                AnalogChannel.ZeroMethod != Sensor.ZeroMethodType.UserSpecified)
                                throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err22, module, channel));

                            if (DoStrictCheck && AnalogChannel.ZeroMethod == Sensor.ZeroMethodType.AverageBetween)
                            {
                                if (AnalogChannel.ZeroAverageStartSeconds >= AnalogChannel.ZeroAverageStopSeconds)
                                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err23, module, channel));
                                if (AnalogChannel.ZeroAverageStopSeconds > mod.PostTriggerSeconds)
                                    throw new ArgumentException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_VerifyConfig_Err25, module, channel));
                            }
                        }

                    }
                }
            }

            //dialog the warning
            if (adjusted)
            {
                // The dialog runs on the calling thread and names the rack serial. OK continues
                // with the lowered filter rates; Cancel throws ArgumentOutOfRangeException naming
                // AAFilterRateHz.
                string str = $"Default hardware filter frequency for {this.SerialNumber} is out of range.  " +
                     $"Press OK to continue and use the max hardware rate or cancel to cancel.";
                DialogResult result = MessageBox.Show(str, "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                APILogger.Log("MessageBox", str, result);
                if (result == DialogResult.Cancel)
                {
                    throw new ArgumentOutOfRangeException(nameof(DASModule.AAFilterRateHz));
                }
            }
        }

        /// <summary>
        /// Filter ceiling shared by VerifyConfig, the TOM arm load and diagnostics preparation. It
        /// starts at 4300, and AsyncQueryConfiguration lowers it with Math.Min from each bridge
        /// module's reported maximum on racks that fail IsG5, so on one instance it can only go
        /// down.
        /// </summary>
        protected uint MaxAAFilterRateHz = 4300;

        /// <summary>
        /// Initializes the minimum protocols allowed by the DAS that support specific functions on
        /// </summary>
        public override void InitMinProto()
        {
            // Assigns TDAS_MinimumProtocols, which is created empty and gets no entries in this
            // class.
            this.MinimumProtocols = TDAS_MinimumProtocols;
        }
        Dictionary<ProtocolLimited.Commands, byte> TDAS_MinimumProtocols = new Dictionary<ProtocolLimited.Commands, byte>();
        void IConfigurationActions.QueryConfiguration(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.QueryConfiguration", new System.Threading.WaitCallback(AsyncQueryConfiguration), packet);
        }

        ///<summary>
        ///Asynchronously updates ConfigData from the DAS
        ///</summary>
        private void AsyncQueryConfiguration(object configAsyncInfo)
        {
            // Replaces ConfigData with a new object built for every module slot. Populated modules
            // first lower MaxAAFilterRateHz from the hardware, then build typed channels that
            // moduleConfig.GetChannel fills from "serial".xml. Empty banks get analog channels
            // from their file. Populated modules then take IDs from their EIDs and have
            // OwningModule set. The test ID and description come from the last module whose file
            // has a non-empty value.
            TDASServiceAsyncInfo packet = configAsyncInfo as TDASServiceAsyncInfo;
            try
            {
                //long thing, doing it now because T-DAS doesn't support config only
                ConfigData = new ConfigurationData();
                ConfigData.Modules = new DASModule[DASInfo.Modules.Length];
                for (int modIdx = 0; modIdx < DASInfo.Modules.Length; modIdx++)
                {
                    //keep the attributes set at test run
                    if (DASInfo.Modules[modIdx].TypeOfModule == InfoResult.Module.ModuleType.EMPTYBANK)
                    {
                        // Empty banks still read their XML file and get analog channels. Their DAS
                        // channel numbers are computed from the position modIdx rather than from
                        // ModuleArrayIndex.
                        TDASModuleConfig moduleConfig = new TDASModuleConfig(DASInfo.Modules[modIdx].SerialNumber + ".xml");
                        //initialize the config to keep pre-test non-settable attributes
                        ConfigData.Modules[modIdx] = new DASModule(DASInfo.Modules[modIdx].ModuleArrayIndex, DASInfo.OwningDAS);
                        ConfigData.Modules[modIdx].Channels = new DASChannel[DASInfo.Modules[modIdx].NumberOfChannels];
                        for (int chIdx = 0; chIdx < ConfigData.Modules[modIdx].Channels.Length; chIdx++)
                        {
                            AnalogInputDASChannel ch =
                                new AnalogInputDASChannel(ConfigData.Modules[modIdx],
                                (int)DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(modIdx, chIdx));
                            ch.ModuleChannelNumber = chIdx;
                            ConfigData.Modules[modIdx].Channels[chIdx] = moduleConfig.GetChannel(ch);
                        }
                        if (moduleConfig.TestId.Length > 0)
                            ConfigData.TestID = moduleConfig.TestId;
                        if (moduleConfig.TestDescription.Length > 0)
                            ConfigData.Description = moduleConfig.TestDescription;
                    }
                    else //load all the channels from the file
                    {
                        try
                        {
                            if (!IsG5())
                            {
                                QueryAAFMax cmdMax = new QueryAAFMax(this);
                                cmdMax.ModuleIndex = DASInfo.Modules[modIdx].ModuleArrayIndex;
                                cmdMax.SyncExecute();
                                // A failed query is only logged, and the previous ceiling stays in
                                // place.
                                MaxAAFilterRateHz = Math.Min(MaxAAFilterRateHz, cmdMax.AAFMax);
                            }
                        }
                        catch (Exception e) { APILogger.Log("Failed to retrieve max filter rate - ", e); }

                        TDASModuleConfig moduleConfig = new TDASModuleConfig(DASInfo.Modules[modIdx].SerialNumber + ".xml");
                        //initialize the config to keep pre-test non-settable attributes
                        ConfigData.Modules[modIdx] = new DASModule(DASInfo.Modules[modIdx].ModuleArrayIndex, DASInfo.OwningDAS);
                        ConfigData.Modules[modIdx].Channels = new DASChannel[DASInfo.Modules[modIdx].NumberOfChannels];
                        for (int chIdx = 0; chIdx < ConfigData.Modules[modIdx].Channels.Length; chIdx++)
                        {
                            if (IsTom(ConfigData.Modules[modIdx]))
                            {
                                // TOM layout: channels 8 and up are digital outputs, and channels
                                // 0 to 7 form voltage and current squib pairs, with the odd
                                // channel of each pair measuring current. This is the pairing that
                                // diagnostics, trigger check and download rely on.
                                if (chIdx >= 8)
                                {
                                    OutputTOMDigitalChannel AnalogOutChannel =
                                        new OutputTOMDigitalChannel(ConfigData.Modules[modIdx],
                                        (int)DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(modIdx, chIdx));
                                    AnalogOutChannel.ModuleChannelNumber = chIdx;
                                    ConfigData.Modules[modIdx].Channels[chIdx] = moduleConfig.GetChannel(AnalogOutChannel);
                                }
                                else
                                {
                                    OutputSquibChannel SquibChannel =
                                    new OutputSquibChannel(ConfigData.Modules[modIdx],
                                    (int)DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(modIdx, chIdx));
                                    if (chIdx % 2 != 0) // set odd channels for current
                                        SquibChannel.MeasurementType = OutputSquibChannel.SquibMeasurementType.CURRENT;
                                    SquibChannel.ModuleChannelNumber = chIdx;
                                    ConfigData.Modules[modIdx].Channels[chIdx] = moduleConfig.GetChannel(SquibChannel);
                                }
                            }
                            else
                            {
                                AnalogInputDASChannel AnalogChannel =
                                    new AnalogInputDASChannel(ConfigData.Modules[modIdx],
                                    (int)DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(modIdx, chIdx));
                                AnalogChannel.ModuleChannelNumber = chIdx;
                                ConfigData.Modules[modIdx].Channels[chIdx] = moduleConfig.GetChannel(AnalogChannel);
                            }
                        }
                        if (moduleConfig.TestId.Length > 0)
                            ConfigData.TestID = moduleConfig.TestId;
                        if (moduleConfig.TestDescription.Length > 0)
                            ConfigData.Description = moduleConfig.TestDescription;
                    }
                }
                // The EID pass runs only for populated modules, so empty-bank channels keep the
                // IDs from their file and never get OwningModule set here.
                if (ConfigData.Modules != null)
                {
                    foreach (DASModule Module in ConfigData.Modules)
                    {
                        if (DASInfo.Modules[Module.ModuleArrayIndex].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                        {
                            EID[] eids = null;
                            // A null result is allowed and leaves every ID as loaded from the
                            // file.
                            eids = EIDReader.RetriveEIDs(this, Module.ModuleArrayIndex);

                            for (int ii = 0; ii < Module.Channels.Length; ii++)
                            {
                                // Invalid EIDs and channels beyond the EID count keep their file
                                // IDs.
                                if (eids != null && ii < eids.Length && eids[ii].IsValid())
                                {
                                    if (IsTom(Module))
                                    {
                                        // On a TOM, EID number ii goes to the even voltage channel
                                        // of pair ii, so eids[1] lands on channel 2.
                                        Module.Channels[ii * 2].IDs = new EID[1] { eids[ii] };
                                    }
                                    else
                                    {
                                        Module.Channels[ii].IDs = new EID[1] { eids[ii] };
                                    }
                                }
                                // Sets the back-reference that VerifyConfig checks. Without it,
                                // every enabled channel would fail the owning-module test.
                                Module.Channels[ii].OwningModule = Module;
                            }
                        }
                    }
                }
                packet.Success();
            }
            catch (CanceledException)
            {
                //able to cancel and start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns |sensitivity| in mV per EU, multiplied by the excitation in volts when the
        /// sensor output is proportional to excitation. For example, 0.2 at 5 V gives 1.0. Any
        /// failure is rethrown as an ApplicationException naming the channel serial, or
        /// "&lt;NULL&gt;".
        /// </summary>
        private double GetMvPerEu(AnalogInputDASChannel analog)
        {
            try
            {
                return Math.Abs(analog.SensitivityMilliVoltsPerEU) *
                    (analog.IsProportionalToExcitation ? Sensor.GetExcitationVoltageMagnitudeFromEnum(analog.Excitation) : 1);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("encountered problem getting EU to MV conversion factor for channel " + (analog?.SerialNumber ?? "<NULL>"), ex);
            }
        }
        /// <summary>
        /// The expected armed state travels in functionData and is unboxed by
        /// AsyncCheckSafetyState.
        /// </summary>
        void IConfigurationActions.CheckSafetyState(bool bArmed, ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            packet.functionData = bArmed;
            LaunchAsyncWorker("TDAS.CheckSafetyState", new WaitCallback(AsyncCheckSafetyState), packet);
        }
        /// <summary>
        /// Queues AsyncConfigure, which writes each module's channel setup to its XML file.
        /// </summary>
        void IConfigurationActions.Configure(ServiceCallback callback, object userData, bool EventConfig)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.Configure", new WaitCallback(AsyncConfigure), packet);
        }

        /// <summary>
        /// T-DAS keeps no channel setup of its own: each module's channels, with the test id and
        /// description, are written to "module serial".xml, the file QueryConfiguration and
        /// QueryDownload read back.
        /// </summary>
        private void AsyncConfigure(object configAsyncInfo)
        {
            TDASServiceAsyncInfo packet = configAsyncInfo as TDASServiceAsyncInfo;
            try
            {
                // Writes one file per module, named from DASInfo's serial at the module's
                // ModuleArrayIndex. A null test ID or description is stored as "".
                foreach (DASModule module in ConfigData.Modules)
                {
                    TDASModuleConfig moduleConfig = new TDASModuleConfig(DASInfo.Modules[module.ModuleArrayIndex].SerialNumber + ".xml");
                    moduleConfig.TestId = ConfigData.TestID ?? "";
                    moduleConfig.TestDescription = ConfigData.Description ?? "";
                    foreach (DASChannel channel in module.Channels)
                    {
                        // Only squib, TOM digital and analog channels are stored. Channels of any
                        // other type are left out of the file.
                        if (channel is OutputSquibChannel)
                            moduleConfig.SetChannel(channel as OutputSquibChannel);
                        else if (channel is OutputTOMDigitalChannel)
                            moduleConfig.SetChannel(channel as OutputTOMDigitalChannel);
                        else if (channel is AnalogInputDASChannel)
                            moduleConfig.SetChannel(channel as AnalogInputDASChannel);
                    }
                    // XmlWriter.Create overwrites an existing file. The using block disposes the
                    // writer so the file is flushed before the next module is written.
                    using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(moduleConfig.FileName))
                    {
                        moduleConfig.WriteXml(writer);
                    }
                }
                ConfigureHasBeenRun = true;
                packet.Success();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// IEPE bridges read their nominal ranges from the IEPE table; every other bridge type
        /// reads the bridge table. Both tables are static members of Slice&lt;WINUSBConnection&gt;.
        /// </summary>
        private double[] GetNominalRanges(Sensor.BridgeType bridgeType)
        {
            return (bridgeType == Sensor.BridgeType.IEPEBridge ? Slice<WINUSBConnection>.StaticDASIEPEInfo.NominalRanges
                                                        : Slice<WINUSBConnection>.StaticDASBridgeInfo.NominalRanges);
        }
        private void AsyncCheckSafetyState(object configAsyncInfo)
        {
            TDASServiceAsyncInfo packet = configAsyncInfo as TDASServiceAsyncInfo;
            // An Error is reported when there is no config or no module list.
            if (ConfigData == null || ConfigData.Modules == null)
            {
                packet.Error("DAS is empty");
                return;
            }
            bool armed = (bool)packet.functionData;
            foreach (DASModule module in ConfigData.Modules)
            {
                // Only TOM modules are queried. A switch mode other than the three handled cases
                // falls through to the next TOM, and the Error("") calls carry an empty message.
                if (IsTom(module))
                {
                    try
                    {
                        GetTOMSwitch cmd2 = new GetTOMSwitch(this);
                        cmd2.ModuleIndex = module.ModuleArrayIndex;
                        cmd2.SyncExecute();

                        // The first TOM's switch decides the result: NotSafe passes only when armed
                        // is expected, and Safe passes only when disarmed is expected. With no
                        // TOM, the result is success.
                        switch (cmd2.SwitchMode)
                        {
                            case GetTOMSwitch.TomSwitchMode.Safe:
                                if (!armed)
                                    packet.Success();
                                else
                                    packet.Error("");
                                return;
                            case GetTOMSwitch.TomSwitchMode.NotSafe:
                                if (!armed)
                                    packet.Error("");
                                else
                                    packet.Success();
                                return;
                            case GetTOMSwitch.TomSwitchMode.SwitchError:
                                packet.Error("");
                                return;
                        }
                    }
                    catch (Exception ex)
                    {
                        packet.Error(ex.Message, ex);
                        return;
                    }
                }
            }
            packet.Success();
        }

        void IConfigurationActions.UpdateIDs(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.UpdateIDs", new WaitCallback(AsyncUpdateIDs), packet);
        }
        /// <summary>
        /// Queues the same AsyncUpdateIDs worker as UpdateIDs with a plain packet, so the EIDs of
        /// every module are read again.
        /// </summary>
        void IConfigurationActions.UpdateId(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.UpdateIDs", new WaitCallback(AsyncUpdateIDs), packet);
        }

        private class UpdateIDSInfo: TDASServiceAsyncInfo
        {
            public DASModule Module { get; set; }
            public DASChannel Channel { get; set; }
            public UpdateIDSInfo(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
                : base(callback, userData)
            {
                Module = module;
                Channel = channel;
            }
        }

        /// <summary>
        /// Reads EIDs for every module in ConfigData, including empty banks, and writes them into
        /// channel IDs. A module whose read returns nothing keeps its IDs. Unlike
        /// AsyncQueryConfiguration, an invalid EID here replaces the channel's ID with an EID built
        /// from "" instead of keeping the old one.
        /// </summary>
        private void AsyncUpdateIDs(object configAsyncInfo)
        {
            TDASServiceAsyncInfo packet = configAsyncInfo as TDASServiceAsyncInfo;
            if (ConfigData == null)
            {
                packet.Error("DAS doesn't have any ConfigData");
                return;
            }
            try
            {
                if (ConfigData.Modules != null)
                {
                    foreach (DASModule Module in ConfigData.Modules)
                    {
                        EID[] eids = EIDReader.RetriveEIDs(this, Module.ModuleArrayIndex);

                        if (eids != null && eids.Length > 0)
                        for (int ii = 0; ii < Module.Channels.Length; ii++)
                        {
                            if (eids != null && ii < eids.Length)
                            {
                                // On a TOM, EID ii goes to even channel ii × 2, matching
                                // AsyncQueryConfiguration.
                                int offset = ii;
                                //handle odd/even for tom
                                if (IsTom(Module))
                                    offset = ii * 2;
                                if (eids[ii].IsValid())
                                    Module.Channels[offset].IDs = new EID[1] { eids[ii] };
                                else
                                    Module.Channels[offset].IDs = new EID[1] { new EID("") };
                            }
                            else if (!IsTom(Module))
                            {
                                Module.Channels[ii].IDs = new EID[1] { new EID("") };
                            }
                        }
                    }
                }

                //success
                packet.Success();
            }
            catch (CanceledException)
            {
                //able to cancel and start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Throws on the caller's thread before anything is queued when the DAS is not connected,
        /// so no callback fires in that case. If QueueUserWorkItem refuses the work item, a plain
        /// Exception names the invoking action.
        /// </summary>
        private void LaunchAsyncWorker(string Invoker, WaitCallback cb, object asyncInfo)
        {
            if (!Connected)
                throw new NotConnectedException(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_LaunchAsyncWorker_Err1, Invoker));

            if (!ThreadPool.QueueUserWorkItem(cb, asyncInfo))
                throw new Exception(string.Format(RALMEDEX.DASLib.DASResource.Strings.Slice_LaunchAsyncWorker_Err2, Invoker));
        }

        #endregion

        #region Equality
        /// <summary>
        /// Only TDAS instances with the same generic argument can be equal, because the cast to
        /// TDAS&lt;T&gt; fails for any other type. Two distinct instances are equal when both
        /// serials are non-empty and match exactly.
        /// </summary>
        public override bool Equals(object right)
        {
            if (right == null)
                return false;
            if (ReferenceEquals(this, right))
                return true;
            TDAS<T> other = right as TDAS<T>;
            if (ReferenceEquals(other, null))
                return false;
            // An instance with an empty serial number equals only itself; GetHashCode returns 0
            // for it.
            if (string.IsNullOrEmpty(SerialNumber))
                return false;
            if (string.IsNullOrEmpty(other.SerialNumber))
                return false;
            return SerialNumber == other.SerialNumber;
        }

        /// <summary>
        /// Hashes the serial so that equal instances hash alike. An empty serial hashes to 0, and
        /// in that case Equals matches only the same reference.
        /// </summary>
        public override int GetHashCode()
        {
            if (string.IsNullOrEmpty(SerialNumber))
                return 0;
            return SerialNumber.GetHashCode();
        }
        #endregion

        #region IDownload
        /// <summary>
        /// Reports Error through the callback on the caller's thread, before this method returns;
        /// no worker is queued.
        /// </summary>
        void IDownloadActions.SetEventInfo(int eventindex, string id, Guid guid, ulong totalSamples, ulong[] triggerSamples, ulong startRecordSample, ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            packet.Error("Setting event info not supported on TDAS");
        }

        /// <summary>
        /// Throws with its own message when not connected, before LaunchAsyncWorker's check runs.
        /// The state captures WhatToDownload as it is now for the progress total, but the worker
        /// reads the live WhatToDownload for the event and sample range, so it must not be changed
        /// while a download runs.
        /// </summary>
        void IDownloadActions.Download(ServiceCallback callback, object userData)
        {
            if (!Connected)
                throw new Exception(string.Format(RALMEDEX.DASLib.DASResource.Strings.TDAS_Download_NotConnected, DASInfo.OwningDAS.SerialNumber));
            TDASDownloadState state = new TDASDownloadState(callback, userData, WhatToDownload);
            LaunchAsyncWorker("TDAS.Download", new WaitCallback(TDASDownload), state);
        }

        private void TDASDownload(object asyncInfo)
        {
            TDASDownloadState state = asyncInfo as TDASDownloadState;
            try
            {
                // The event modules come from EventInfo as built by AsyncQueryDownloadedStatus.
                // Every module's trigger is aligned to the last module's trigger.
                DASModule[] eventModules = EventInfo.Events[(int)WhatToDownload.EventNumber].Modules;
                int totalChannels = eventModules.Sum(module => module.NumberOfChannels());
                ulong lastTriggerSample = eventModules.Last().TriggerSampleNumbers[0];

                // Each block covers up to uint.MaxValue samples past its start and is clamped to
                // EndSample, so normal requests finish in one block.
                for (ulong blockStart = WhatToDownload.StartSample; blockStart <= WhatToDownload.EndSample; blockStart += uint.MaxValue)
                {
                    ulong blockEnd = blockStart + uint.MaxValue;
                    if (blockEnd > WhatToDownload.EndSample)
                        blockEnd = WhatToDownload.EndSample;

                    // Allocates one array per channel for the block's sample count, for example
                    // 30000 values for samples 0 to 29999. Channels that are not downloaded keep
                    // these zero-filled arrays.
                    short[][] data = new short[totalChannels][];
                    for (int ch = 0; ch < totalChannels; ch++)
                        data[ch] = new short[blockEnd + 1 - blockStart];

                    // Advances once for every channel, downloaded or not, so data[dataIndex] stays
                    // in module-then-channel order.
                    int dataIndex = -1;
                    for (int modIdx = 0; modIdx < eventModules.Length && blockStart <= WhatToDownload.EndSample; modIdx++)
                    {
                        for (int chIdx = 0; chIdx < eventModules[modIdx].Channels.Length; chIdx++)
                        {
                            dataIndex++;
                            if (eventModules[modIdx].Channels[chIdx].ConfigurationMode != DASChannel.ConfigMode.Normal)
                                continue;

                            DASModule module = eventModules[modIdx];
                            RALMEDEX.DASLib.Command.TDAS.Download cmd = new RALMEDEX.DASLib.Command.TDAS.Download(this);
                            // A TOM downloads only squib channels: voltage and insertion channels
                            // set the voltage flag, and every other measurement type sets the
                            // current flag. Digital outputs are skipped.
                            if (IsTom(module))
                            {
                                OutputSquibChannel squib = module.Channels[chIdx] as OutputSquibChannel;
                                if (squib == null)
                                    continue;
                                switch (squib.MeasurementType)
                                {
                                    case OutputSquibChannel.SquibMeasurementType.VOLTAGE:
                                    case OutputSquibChannel.SquibMeasurementType.INSERTION:
                                        cmd.DoVoltageOrInsertionDownload = true;
                                        break;
                                    default:
                                        cmd.DoCurrentDownload = true;
                                        break;
                                }
                            }
                            cmd.ModuleIndex = module.ModuleArrayIndex;
                            cmd.ChannelIndex = chIdx;
                            // The TOM index is halved to the pair number, so channels 4 and 5 both
                            // download pair 2.
                            if (IsTom(module))
                                cmd.ChannelIndex = Convert.ToInt32(Math.Floor(cmd.ChannelIndex / 2.0));

                            //align each module to the last module's trigger
                            double triggerOffset = (double)module.TriggerSampleNumbers[0] - (double)lastTriggerSample;
                            double firstPoint = blockStart + triggerOffset;
                            double lastPoint = blockEnd + triggerOffset;
                            firstPoint -= module.PreTriggerSeconds * module.SampleRateHz;
                            lastPoint -= module.PreTriggerSeconds * module.SampleRateHz;
                            cmd.FirstPoint = Convert.ToInt64(firstPoint);
                            cmd.LastPoint = Convert.ToInt64(lastPoint);
                            cmd.SyncExecute();
                            // Replaces the preallocated array with whatever the command returns,
                            // so a channel's length can differ from the block size.
                            data[dataIndex] = cmd.GetData();
                        }
                    }
                    // SamplesDownloaded is end minus start, so a 0 to 29999 block stores 29999 and
                    // is passed to NewData as sample number 30000.
                    state.SamplesDownloaded = blockEnd - blockStart;
                    state.NewData(data, state.SamplesDownloaded + 1);
                    // Progress is blockEnd divided by the requested span, capped at 1. For 0 to
                    // 29999 that is 29999 / 30000, reported as 99 percent until the final 100.
                    double fraction = Math.Min(1.0, (double)blockEnd / (double)(state.Request.EndSample - state.Request.StartSample + 1));
                    state.Progress((int)(fraction * 100.0));
                }

                //mark the data as downloaded
                foreach (DASModule module in ConfigData.Modules)
                {
                    try
                    {
                        if (DASInfo.Modules[module.ModuleArrayIndex].TypeOfModule == InfoResult.Module.ModuleType.EMPTYBANK)
                            continue;
                        new ClearDataAvailable(this) { ModuleIndex = module.ModuleArrayIndex }.SyncExecute();
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("Failed to set event downloaded status", ex);
                    }
                }
                state.Progress(100);
                state.Success();
            }
            catch (CanceledException)
            {
                state.Cancel();
            }
            catch (Exception ex)
            {
                state.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Any event index above 0 fails at once through the callback. Index 0 and negative values
        /// run the same worker as QueryDownloadedStatus.
        /// </summary>
        void IDownloadActions.QueryDownload(ServiceCallback callback, object userData, int eventIndex)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            if (eventIndex > 0)
            {
                packet.Error("only single event support for TDAS");
                return;
            }
            LaunchAsyncWorker("TDAS.QueryDownload", new WaitCallback(AsyncQueryDownloadedStatus), packet);
        }

        void IDownloadActions.QueryDownloadedStatus(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.QueryDownloadedStatus", new WaitCallback(AsyncQueryDownloadedStatus), packet);
        }

        /// <summary>
        /// Builds the download report from the hardware. Each populated module's stored setup gives
        /// the event GUID and description, and QueryDataAvailable gives its event codes and pre-
        /// and post-trigger sample counts. Modules are grouped into events by event code. Each
        /// event's timing is then cut to the shortest pre-trigger and post-trigger of its modules,
        /// and the results are stored in EventInfo, EventGuids and EventDownloadedStatus.
        /// </summary>
        private void AsyncQueryDownloadedStatus(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            try
            {
                List<bool> downloaded = new List<bool>();
                List<string> testIds = new List<string>();
                List<string> descriptions = new List<string>();
                List<Guid> guids = new List<Guid>();
                List<ushort> faults = new List<ushort>();
                List<List<DASModule>> eventModules = new List<List<DASModule>>();
                DateTime eventStart = DateTime.Now;

                for (int modIdx = 0; modIdx < DASInfo.Modules.Length; modIdx++)
                {
                    string testGuidText = "";
                    string description = "";
                    double sampleRate = 1;
                    float hardwareFilter = 1;
                    // Empty banks get a zero-length module that is added only to the first event.
                    // Banks that come before the first populated module are dropped, because no
                    // event exists yet when they are processed.
                    if (DASInfo.Modules[modIdx].TypeOfModule == InfoResult.Module.ModuleType.EMPTYBANK)
                    {
                        new TDASModuleConfig(DASInfo.Modules[modIdx].SerialNumber + ".xml");
                        DASModule emptyModule = new DASModule(DASInfo.Modules[modIdx].ModuleArrayIndex, this);
                        emptyModule.StartRecordSampleNumber = 0;
                        emptyModule.PreTriggerSeconds = 0;
                        emptyModule.PostTriggerSeconds = 0;
                        emptyModule.NumberOfSamples = ulong.MaxValue;
                        emptyModule.TriggerSampleNumbers = new ulong[] { 0 };
                        emptyModule.AAFilterRateHz = hardwareFilter;
                        emptyModule.SampleRateHz = Convert.ToUInt32(Math.Abs(sampleRate));
                        // Array.Clone copies only the references, so setting EventStartTime
                        // changes the same channel objects that ConfigData holds.
                        emptyModule.Channels = (DASChannel[])ConfigData.Modules[modIdx].Channels.Clone();
                        foreach (DASChannel channel in emptyModule.Channels)
                            channel.EventStartTime = eventStart;
                        if (eventModules.Count > 0)
                            eventModules[0].Add(emptyModule);
                    }
                    else
                    {
                        //read back the setup stored on the module
                        if (IsTom(ConfigData.Modules[modIdx]))
                        {
                            try
                            {
                                SetupTOMDASRead tomRead = new SetupTOMDASRead(this);
                                tomRead.ModuleIndex = DASInfo.Modules[modIdx].ModuleArrayIndex;
                                tomRead.SyncExecute();
                                // Splits the stored stamp that AsyncReadyArming wrote. With a
                                // single field, a TOM keeps an empty description, while a bridge
                                // module uses that field as both GUID text and description.
                                string[] parts = tomRead.TestConfig.Split(SETUPDASREAD_SENTINEL);
                                if (parts.Length >= 2)
                                {
                                    testGuidText = parts[0];
                                    description = parts[1];
                                }
                                else
                                {
                                    testGuidText = parts[0];
                                }
                                // If the read throws, the module keeps an empty GUID text, so its
                                // new event codes are skipped, and the sample rate and filter stay
                                // at 1.
                                sampleRate = tomRead.ActualSampleRate;
                                hardwareFilter = tomRead.HardwareFilter;
                            }
                            catch (Exception ex)
                            {
                                APILogger.Log("Error get SDR (TOM)", ex);
                            }
                        }
                        else
                        {
                            try
                            {
                                SetupDASRead dasRead = new SetupDASRead(this);
                                dasRead.ModuleIndex = DASInfo.Modules[modIdx].ModuleArrayIndex;
                                dasRead.SyncExecute();
                                string[] parts = dasRead.TestConfig.Split(SETUPDASREAD_SENTINEL);
                                if (2 <= parts.Length)
                                {
                                    testGuidText = parts[0];
                                    description = parts[1];
                                }
                                else
                                {
                                    testGuidText = parts[0];
                                    description = parts[0];
                                }
                                sampleRate = dasRead.ActualSampleRate;
                                hardwareFilter = dasRead.HardwareFilter;
                            }
                            catch (Exception ex)
                            {
                                APILogger.Log("Error get SDR", ex);
                            }
                        }

                        QueryDataAvailable available = new QueryDataAvailable(this);
                        available.ModuleIndex = DASInfo.Modules[modIdx].ModuleArrayIndex;
                        available.SyncExecute();
                        new TDASModuleConfig(DASInfo.Modules[modIdx].SerialNumber + ".xml");
                        if (available.eventCodes != null && available.eventCodes.Length > 0)
                        {
                            foreach (string eventCode in available.eventCodes)
                            {
                                // A new event code is registered only when this module's GUID text
                                // parses. An empty or unparsable GUID skips the code and does not
                                // add this module to it. For a code that is already known, the
                                // module is added regardless, and the GUID and description stay
                                // those of the first module that reported the code.
                                if (!testIds.Contains(eventCode))
                                {
                                    if (testGuidText.Length <= 0)
                                        continue;
                                    try
                                    {
                                        guids.Add(new Guid(testGuidText));
                                    }
                                    catch (Exception ex)
                                    {
                                        APILogger.Log("invalid test guid - ", testGuidText, ex);
                                        continue;
                                    }
                                    // The test ID, description, fault and downloaded lists grow
                                    // together with guids, so one index refers to the same event
                                    // in all of them.
                                    testIds.Add(eventCode);
                                    descriptions.Add(description);
                                    faults.Add(0);
                                    downloaded.Add(available.IsDownloaded);
                                    eventModules.Add(new List<DASModule>());
                                }
                                DASModule module = new DASModule(DASInfo.Modules[modIdx].ModuleArrayIndex, this);
                                module.StartRecordSampleNumber = 0;
                                // Converts sample counts to seconds at the stored rate, so 10000
                                // pre-trigger samples at 10000 Hz give 1 s. The trigger sample set
                                // here is replaced in the trimming pass below.
                                module.PreTriggerSeconds = available.PreTriggerSamples / sampleRate;
                                module.PostTriggerSeconds = available.PostTriggerSamples / sampleRate;
                                module.NumberOfSamples = Convert.ToUInt64(available.PreTriggerSamples + available.PostTriggerSamples);
                                module.TriggerSampleNumbers = new ulong[] { Convert.ToUInt64(available.PreTriggerSamples + 1) };
                                module.AAFilterRateHz = hardwareFilter;
                                module.SampleRateHz = Convert.ToUInt32(Math.Abs(sampleRate));
                                module.Channels = (DASChannel[])ConfigData.Modules[modIdx].Channels.Clone();
                                foreach (DASChannel channel in module.Channels)
                                    channel.EventStartTime = eventStart;
                                eventModules[testIds.IndexOf(eventCode)].Add(module);
                            }
                        }
                    }
                }

                // ArmAttempts is cleared, and every event gets fault flags of 0.
                EventGuids = guids.ToArray();
                FaultFlags = faults.ToArray();
                ArmAttempts = null;

                DownloadReport report = new DownloadReport();
                report.Events = new DownloadReport.EventInfo[EventGuids.Length];
                for (int eventIdx = 0; eventIdx < EventGuids.Length; eventIdx++)
                {
                    report.Events[eventIdx] = new DownloadReport.EventInfo();
                    report.Events[eventIdx].Description = descriptions[eventIdx];
                    report.Events[eventIdx].EventNumber = eventIdx;
                    report.Events[eventIdx].TestID = testIds[eventIdx];
                    // Always false in the report itself. The per-event downloaded flags are
                    // published separately in EventDownloadedStatus.
                    report.Events[eventIdx].HasBeenDownloaded = false;
                    report.Events[eventIdx].TestGUID = EventGuids[eventIdx];
                    report.Events[eventIdx].FaultFlags = 0;
                    report.Events[eventIdx].Modules = eventModules[eventIdx].ToArray();
                }

                //use the shortest pre and post trigger of all modules in each event
                for (int eventIdx = 0; eventIdx < EventGuids.Length; eventIdx++)
                {
                    // Empty-bank modules are left out of the minimum but still receive the trimmed
                    // values. For example, 1.0 s/2.0 s and 0.8 s/2.5 s give 0.8 s/2.0 s; at 10000
                    // Hz that is 28000 samples with the trigger at sample 8000. The rate comes
                    // from the event's first module.
                    double preTrigger = double.MaxValue;
                    double postTrigger = double.MaxValue;
                    foreach (DASModule module in eventModules[eventIdx])
                    {
                        if (DASInfo.Modules[module.ModuleArrayIndex].TypeOfModule != InfoResult.Module.ModuleType.EMPTYBANK)
                        {
                            preTrigger = Math.Min(module.PreTriggerSeconds, preTrigger);
                            postTrigger = Math.Min(module.PostTriggerSeconds, postTrigger);
                        }
                    }
                    ulong totalSamples = Convert.ToUInt64((preTrigger + postTrigger) * report.Events[eventIdx].Modules[0].SampleRateHz);
                    foreach (DASModule module in report.Events[eventIdx].Modules)
                    {
                        module.PreTriggerSeconds = preTrigger;
                        module.PostTriggerSeconds = postTrigger;
                        module.TriggerSampleNumbers = new ulong[] { Convert.ToUInt64(preTrigger * Math.Abs((long)module.SampleRateHz)) };
                        module.NumberOfSamples = totalSamples;
                    }
                }

                // Replaces the report that TDASDownload reads, so a query between two downloads
                // changes what the second one fetches.
                EventInfo = report;
                EventDownloadedStatus = downloaded.ToArray();
                packet.Success();
            }
            catch (CanceledException)
            {
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Throws on the caller's thread; no worker is queued.
        /// </summary>
        void IDownloadActions.SetTriggerSampleNumbers(ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }
        #endregion

        #region Properties
        public float InputLowVoltage { get; set; }
        public float InputHighVoltage { get; set; }
        public float BatteryLowVoltage { get; set; }
        public float BatteryHighVoltage { get; set; }

        /// <summary>
        /// Accepts any rate. Filter limits are applied in VerifyConfig and the setup loads instead.
        /// </summary>
        public bool CheckAAF(float rate)
        {
            return true;
        }

        /// <summary>
        /// Shared by every worker. AsyncQueryConfiguration replaces it, VerifyConfig and
        /// diagnostics change it, and the arm, diagnostics and download workers read it on pool
        /// threads, so operations that touch it should not overlap.
        /// </summary>
        public ConfigurationData ConfigData { get; set; }
        /// <summary>
        /// ChannelDiagnostics is the input to AsyncDiagnosAndGetResults. ChannelDiagnosticsResults
        /// is written by both diagnostics workers and read by trigger-check download by DAS channel
        /// number.
        /// </summary>
        public DiagnosticsActions[] ChannelDiagnostics { get; set; }
        public DiagnosticsResult[] ChannelDiagnosticsResults { get; set; }
        public BaseInputValues BaseInput { get; set; }
        public TriggerCheckResult TriggerResult { get; set; }
        public FlashEraseStatus DASFlashEraseStatus { get; set; }
        public ArmStatus DASArmStatus { get; set; }
        public CommandStatus AutoArmStatus
        {
            get { return _autoArmStatus; }
            set { _autoArmStatus = value; }
        }
        public DownloadRequest WhatToDownload { get; set; }
        public DownloadReport EventInfo { get; set; }
        public bool[] EventDownloadedStatus { get; set; }
        public Guid[] EventGuids { get; set; }
        public ushort[] FaultFlags { get; set; }
        public byte[] ArmAttempts { get; set; }
        public InfoResult DASInfo { get; set; }

        /// <summary>
        /// Falls back to "Unknown DAS" when there is no serial.
        /// </summary>
        public override string ToString()
        {
            string serial = SerialNumber;
            if (!string.IsNullOrEmpty(serial))
                return serial;
            return "Unknown DAS";
        }

        /// <summary>
        /// Returns 0 without a config. MaxSampleRate turns that 0 into an unlimited rate.
        /// </summary>
        public int NumberOfConfiguredChannels()
        {
            if (ConfigData == null)
                return 0;
            return ConfigData.NumberOfConfiguredChannels();
        }

        /// <summary>
        /// Returns 0 without a config. AsyncRealTime uses this count to size each realtime sample.
        /// </summary>
        public int NumberOfChannels()
        {
            if (ConfigData == null)
                return 0;
            return ConfigData.NumberOfChannels();
        }

        /// <summary>
        /// Returns 0 when either serial is missing, so such a DAS sorts as equal to every other.
        /// Otherwise the comparison is string.CompareTo, which depends on the current culture.
        /// </summary>
        public int CompareTo(IDASCommunication das)
        {
            if (das == null || string.IsNullOrEmpty(das.SerialNumber) || string.IsNullOrEmpty(SerialNumber))
                return 0;
            return SerialNumber.CompareTo(das.SerialNumber);
        }

        public bool DiagnosticsHasBeenRun { get; set; }

        public bool ConfigureHasBeenRun
        {
            get { return _configureHasBeenRun; }
            set { _configureHasBeenRun = value; }
        }

        public bool ControlsDAQ()
        {
            return false;
        }

        public bool SupportsHardwareInputCheck()
        {
            return false;
        }

        /// <summary>
        /// Setting false is accepted and ignored; setting true throws. The three properties below
        /// follow the same rule.
        /// </summary>
        public bool InvertStart
        {
            get { return false; }
            set
            {
                if (value)
                    throw new NotSupportedException("TDAS does not support inverted start");
            }
        }

        public bool InvertTrigger
        {
            get { return false; }
            set
            {
                if (value)
                    throw new NotSupportedException("TDAS does not support inverted trigger");
            }
        }

        public bool IgnoreShortedStart
        {
            get { return false; }
            set
            {
                if (value)
                    throw new NotSupportedException("TDAS does not support ignore shorted start");
            }
        }

        public bool IgnoreShortedTrigger
        {
            get { return false; }
            set
            {
                if (value)
                    throw new NotSupportedException("TDAS does not support ignore shorted trigger");
            }
        }

        public bool SupportsTriggerInversion()
        {
            return false;
        }

        public bool SupportsStartInversion()
        {
            return false;
        }

        /// <summary>
        /// The only capability reported as true here. AsyncRealTime checks it before polling.
        /// </summary>
        public bool SupportsRealtime()
        {
            return true;
        }

        public bool SupportsAutoArm()
        {
            return false;
        }

        public bool SupportsLevelTrigger()
        {
            return false;
        }

        public bool SupportsMultipleEvents()
        {
            return false;
        }

        public bool SupportsMultipleSampleRealtime()
        {
            return false;
        }

        public bool SupportsMultiChannelRealtime()
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Used to hold information about an async packet request
        /// </summary>
        private class TDASServiceAsyncInfo
        {
            /// <summary>
            /// holds the callback to the client
            /// </summary>
            public ServiceCallback callback { get; set; }

            /// <summary>
            /// Used to hold info about the client
            /// </summary>
            public object userData { get; set; }

            /// <summary>
            /// Extra argument for a worker, such as the expected armed state that
            /// AsyncCheckSafetyState unboxes as a bool.
            /// </summary>
            public object functionData { get; set; }
            /// <summary>
            /// Constructor for a request info
            /// </summary>
            /// <param name="_callback"></param>
            /// <param name="_userData"></param>
            public TDASServiceAsyncInfo(ServiceCallback _callback, object _userData)
            {
                // No null check is made. A null callback makes every report method throw inside
                // its own try, which then shows a message box.
                this.callback = _callback;
                this.userData = _userData;
            }


            #region Async function caller summaries
            /// <summary>
            /// Sends an error packet to the client
            /// </summary>
            /// <param name="msg">A string containing the error message to be passed back</param>
            /// <param name="ex">Argument value explaining the error message, Argument may be null to signify no exception is provided</param>
            public void Error(string msg, Exception ex)
            {
                // Every report method builds one ServiceCallbackData and calls the client directly
                // on the worker thread. An exception thrown by the client's callback is caught,
                // shown in a MessageBox on that thread and logged, so it never reaches the worker.
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Failure;
                    data.ErrorMessage = msg;
                    data.ErrorException = ex;
                    data.UserData = this.userData;
                    this.callback(data);
                }
                catch (Exception e)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoError + e.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoError, e, dr);
                }
            }

            /// <summary>
            /// A specialized error function to improve code clarity by eliminating the use of null
            /// </summary>
            /// <param name="msg"></param>
            public void Error(string msg)
            {
                // Error without an exception object, used where only a message is available.
                Error(msg, null);
            }

            /// <summary>
            /// Used to give some progress updates to the client
            /// </summary>
            /// <param name="value">The progress percent complete.</param>
            public void Progress(int value)
            {
                // The value is passed on unchecked; callers send percentages from 0 to 100.
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.ProgressReport;
                    data.ProgressValue = value;
                    data.UserData = this.userData;
                    this.callback(data);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoProgressError + ex.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoProgressError, ex, dr);
                }
            }

            /// <summary>
            /// Used by download to pass a block of downloaded data back to the caller.
            /// </summary>
            /// <param name="datas">The data blocks, one two dimensional array per sample.</param>
            /// <param name="samplenumbers">The sample number associated with each data block.</param>
            public void NewData(IList<short[][]> datas, IList<UInt64> samplenumbers)
            {
                // Pairs each data block with the sample number at the same index, stopping at the
                // shorter list, and sends them all in one callback. The realtime workers clear
                // both lists after this returns.
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.NewData;
                    data.ProgressValue = 0;
                    data.UserData = this.userData;

                    for (int ii = 0; ii < datas.Count && ii < samplenumbers.Count; ++ii)
                        data.AddSampleData(datas[ii], samplenumbers[ii]);

                    this.callback(data);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoNewDataError + ex.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoNewDataError, ex, dr);
                }
            }
            /// <summary>
            /// Sends one block under one sample number; TDASDownload uses this form for each block.
            /// </summary>
            public void NewData(short[][] data, UInt64 samplenumber)
            {
                try
                {
                    ServiceCallbackData datablock = new ServiceCallbackData();
                    datablock.Status = ServiceCallbackData.CallbackStatus.NewData;
                    datablock.ProgressValue = 0;
                    datablock.UserData = this.userData;
                    datablock.AddSampleData(data, samplenumber);
                    this.callback(datablock);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoNewDataError + ex.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoNewDataError, ex, dr);
                }
            }

            /// <summary>
            /// Signals to the client of successful async operation
            /// </summary>
            public void Success()
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Success;
                    data.UserData = this.userData;
                    this.callback(data);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoSuccessError + ex.Message);
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoSuccessError, ex, dr);
                }
            }

            /// <summary>
            /// Used to communicate that the requested task was canceled by the user
            /// </summary>
            public void Cancel()
            {
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.Canceled;
                    data.ProgressValue = 0;
                    data.UserData = this.userData;
                    this.callback(data);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.DialogResult dr = MessageBox.Show(RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoCancelError + ex.Message + " ");
                    APILogger.Log("MessageBox", RALMEDEX.DASLib.DASResource.Strings.TDASAsyncInfoCancelError, ex, dr);
                }
            }

            #endregion
        }
        /// <summary>
        /// Class stores information about the ongoing async download activity, to enable fast cancelling with async download by the client
        /// </summary>
        private class TDASDownloadState : TDASServiceAsyncInfo
        {
            /// <summary>
            /// Holds a reference to the request that this download is in response
            /// </summary>
            public DownloadRequest Request;
            /// <summary>
            /// Holds the total number of samples downloaded
            /// </summary>
            public ulong SamplesDownloaded;
            /// <summary>
            /// Holds a reference to the download command
            /// </summary>
            public RALMEDEX.DASLib.Command.TDAS.Download DownloadCommand;
            /// <summary>
            /// constructor for the specialized data structure
            /// </summary>
            /// <param name="cb"></param>
            /// <param name="cbObj"></param>
            /// <param name="_Request"></param>
            public TDASDownloadState(ServiceCallback cb, object cbObj, DownloadRequest _Request) :
                base(cb, cbObj)
            {
                // Keeps the request that was current when Download was called; TDASDownload uses
                // it only for the progress total. SamplesDownloaded is updated after each block.
                this.Request = _Request;
                this.SamplesDownloaded = 0;
                this.DownloadCommand = null;
            }
        }
        /// <summary>
        /// Used to pass information about an async call to the worker thread
        /// </summary>
        private class RealTimeAsyncPacket
        {
            /// <summary>
            /// Stores the service information
            /// USED
            /// </summary>
            public TDASServiceAsyncInfo info { get; set; }
            /// <summary>
            /// Stores the realtime timer
            /// USED
            /// </summary>
            public System.Threading.Timer timer { get; set; }
            /// <summary>
            /// Stores the desired samples per second for the op
            /// </summary>
            public int samplesPerSecond { get; set; }
            /// <summary>
            /// Stores the desired millisecond between data blocks
            /// </summary>
            public int millisecBetweenSamples { get; set; }
            /// <summary>
            /// Stores wether to allow multiple samples per callback
            /// </summary>
            public bool realtimeMultipleSamplesEnabled { get; set; }
        }

        #region IRealTime
        /// <summary>
        /// Serializes ProcessData callbacks. lastUpdate is also shared with AsyncRealTime's loop to
        /// limit how often data callbacks are sent.
        /// </summary>
        Object CallbackLock = new Object();
        DateTime lastUpdate = DateTime.MinValue;

        /// <summary>
        /// Buffers for socket samples between callbacks. Both lists are flushed and cleared
        /// together so the timestamps stay paired with their samples.
        /// </summary>
        List<UInt64> _timeStamps = new List<ulong>();
        List<short[][]> _dataSamples = new List<short[][]>();
        /// <summary>
        /// Minimum interval in milliseconds between realtime data callbacks, which is about 25 per
        /// second at most.
        /// </summary>
        const int MIN_CALLBACK_UPDATE_TIME = 40;
        /// <summary>
        /// see interface definition
        /// </summary>
        public List<int> RealtimeDASChannels { get; set; }
        /// <summary>
        /// Receive buffer reused by every BeginReceive, so the text is decoded before the next
        /// receive is started.
        /// </summary>
        const int BUFFER_SIZE = 4096;
        byte[] myBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Defaults to 8 until AsyncRealTime sets it from NumberOfChannels; each sample array gets
        /// this many channels.
        /// </summary>
        int numChannels = 8;
        /// <summary>
        /// Multiplies the time in seconds from the socket into a sample-number timestamp.
        /// </summary>
        uint _sampleRate;
        /// <summary>
        /// First channel that the socket fields fill; channels below it keep the fill value.
        /// </summary>
        int startChannel = 0;
        /// <summary>
        /// The most recent RealTime packet. ProcessData sends its data through this packet.
        /// </summary>
        private RealTimeAsyncPacket _packet;
        /// <summary>
        /// Decodes one receive as ASCII, turns CRLF into a separator and parses every block
        /// containing "MD" with at least 8 tokens. For example, "MD 0.5 10 20 30 40 50 60" with
        /// _sampleRate 1000 and startChannel 0 gives timestamp 500, channels 0 to 5 set to 10
        /// through 60, and channels 6 and 7 at 32767. A value token that fails to parse sets its
        /// channel to 0, because TryParse writes 0 on failure.
        /// </summary>
        private void ProcessData(IAsyncResult ar)
        {
            //prevent mutliple from joining here at the same time
            lock (CallbackLock)
            {
                //try to get the data
                int nBytes = sock.EndReceive(ar);
                // Zero bytes returns without starting a new receive, which ends the receive chain.
                if (0 == nBytes)
                {
                    //sent when socket closes
                    return;
                }
                string s = Encoding.ASCII.GetString(myBuffer, 0, nBytes);
                string rn = "\r\n";
                char SEP = Convert.ToChar(191);
                string[] datablocks = s.Replace(rn, SEP.ToString()).Split(SEP);
                foreach (string block in datablocks)
                {
                    short[][] data = new short[numChannels][];
                    if (block.Contains("MD"))
                    {
                        string[] splits = block.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (splits.Length >= 8)
                        {
                            UInt64 timeStamp = Convert.ToUInt64(double.Parse(splits[1]) * _sampleRate);
                            _timeStamps.Add(timeStamp);
                            for (int channel = 0; channel < numChannels; ++channel)
                            {
                                data[channel] = new short[] { 32767 };
                                if (channel >= startChannel && (channel - startChannel + 2) < splits.Length)
                                    short.TryParse(splits[channel - startChannel + 2], out data[channel][0]);
                            }
                            _dataSamples.Add(data);
                        }
                    }
                }
                // Flushes the buffered samples when more than 40 ms have passed since the last
                // send; otherwise they wait for a later receive.
                if ((DateTime.Now.Subtract(lastUpdate)).TotalMilliseconds > MIN_CALLBACK_UPDATE_TIME)
                {
                    _packet.info.NewData(_dataSamples, _timeStamps);
                    _dataSamples.Clear();
                    _timeStamps.Clear();
                    lastUpdate = DateTime.Now;
                }
            }
            // Starts the next receive outside the lock after every non-empty receive, which keeps
            // the chain running.
            sock.BeginReceive(myBuffer, 0, BUFFER_SIZE, new AsyncCallback(ProcessData), null);
        }
        /// <summary>
        /// Turns excitation on, then loops with no exit condition. Each pass takes one SingleSample
        /// from each bridge module and builds a full-width sample per module, and the samples are
        /// sent at most once per 40 ms. The loop ends only through an exception: CanceledException
        /// reports Cancel and any other error reports Error.
        /// </summary>
        private void AsyncRealTime(object asyncInfo)
        {
            RealTimeAsyncPacket packet = asyncInfo as RealTimeAsyncPacket;
            _packet = packet;
            try
            {
                if (!SupportsRealtime())
                {
                    packet.info.Success();
                    return;
                }
                //start excitiaton (lib already checks this value)
                TurnOnExcitation();
                numChannels = NumberOfChannels();
                DateTime StartTime = DateTime.Now;
                List<UInt64> timeStamps = new List<UInt64>();
                List<short[][]> datas = new List<short[][]>();
                #region multiplexed
                //enter a nice infinite loop
                while (true)
                {
                    //now, loop querying the RT data on servicepost
                    for (int modIdx = 0; modIdx < ConfigData.Modules.Length; modIdx++)
                    {
                        DASModule mod = ConfigData.Modules[modIdx];
                        if (!IsTom(mod))
                        {
                            SingleSample cmd = new SingleSample(this);
                            cmd.ModuleIndex = mod.ModuleArrayIndex;
                            cmd.SyncExecute();
                            DateTime Now = DateTime.Now;
                            TimeSpan delta = Now.Subtract(StartTime);
                            // The timestamp is the elapsed time scaled by the requested rate, so
                            // 2.5 s at 100 samples per second gives 250.
                            timeStamps.Add(Convert.ToUInt64(delta.TotalSeconds * packet.samplesPerSecond));
                            short[][] data;
                            data = new short[numChannels][];
                            for (int modChannel = 0; modChannel < numChannels; modChannel++)
                            {
                                // Channel c belongs to module c / NumberOfBridgeChannels. With 8
                                // bridge channels, polling module 1 fills channels 8 to 15 from
                                // RTData[0..7] and sets the others to short.MaxValue. This assumes
                                // every module before it has exactly that many channels.
                                int channelModule = modChannel / DASInfo.NumberOfBridgeChannels;
                                int moduleChannel = modChannel % DASInfo.NumberOfBridgeChannels;
                                if (channelModule != modIdx)
                                    data[modChannel] = new short[] { short.MaxValue };
                                else
                                    data[modChannel] = new short[] { cmd.RTData[moduleChannel] };
                            }
                            datas.Add(data);
                        }
                    }

                    DateTime CurrentTime = DateTime.Now;
                    TimeSpan span = CurrentTime.Subtract(lastUpdate);
                    // Uses the same 40 ms gate as ProcessData and the same lastUpdate field.
                    if (span.TotalMilliseconds >= MIN_CALLBACK_UPDATE_TIME)
                    {
                        //update the check time
                        lastUpdate = DateTime.Now;
                        //send off the datablock
                        packet.info.NewData(datas, timeStamps);
                        timeStamps.Clear();
                        datas.Clear();
                    }
                }
                #endregion
            }
            catch (CanceledException)
            {
                //data queue canceled
                packet.info.Cancel();
            }
            catch (Exception ex)
            {
                packet.info.Error(ex.Message, ex);
            }
        }
        /// <summary>
        /// see interface definition
        /// </summary>
        void IRealTimeActions.RealTime(int samplesPerSecond, int millisecBetweenSamples, ServiceCallback callback, object userData, bool realtimeMultipleSamplesEnabled)
        {
            RealTimeAsyncPacket packet = new RealTimeAsyncPacket();
            packet.info = new TDASServiceAsyncInfo(callback, userData);
            packet.millisecBetweenSamples = millisecBetweenSamples;
            packet.samplesPerSecond = samplesPerSecond;
            packet.realtimeMultipleSamplesEnabled = realtimeMultipleSamplesEnabled;
            LaunchAsyncWorker("TDAS.RealTime", new WaitCallback(AsyncRealTime), packet);
        }
        void IRealTimeActions.ExitRealTimeMode(ServiceCallback callback, object userData)
        {
            TDASServiceAsyncInfo packet = new TDASServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("TDAS.ExitRealTimeMode", new WaitCallback(AsyncExitRealTimeMode), packet);
        }
        /// <summary>
        /// Reports success without sending any command.
        /// </summary>
        private void AsyncExitRealTimeMode(object asyncInfo)
        {
            TDASServiceAsyncInfo packet = asyncInfo as TDASServiceAsyncInfo;
            try
            {
                packet.Success();
            }
            catch (CanceledException)
            {
                //start canceled
                packet.Cancel();
            }
            catch (Exception ex)
            {
                packet.Error(ex.Message, ex);
            }
        }
        #endregion

        /// <summary>
        /// The trigger check interface is not supported; all three methods throw on the caller's
        /// thread.
        /// </summary>
        void ITriggerCheckActions.StartTriggerCheck(ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }
        void ITriggerCheckActions.DoTriggerCheck(ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }
        void ITriggerCheckActions.CancelTriggerCheck(ServiceCallback callback, object userData)
        {
            throw new NotSupportedException("Not supported for TDAS");
        }

        #region IDisposable
        /// <summary>
        /// The explicit IDisposable implementation hands off to the base class Dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            base.Dispose();
        }
        #endregion
    }
}
