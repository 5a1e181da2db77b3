/*
 * Holds the arming, auto-arming, flash-erase and display-order operations of a generic DAS service
 * over a connection type T. Each interface entry point wraps the callback and user data in a
 * packet and hands it to LaunchAsyncWorker. The matching private or protected Async method then
 * runs on that worker, sends command objects one after another with SyncExecute, and reports the
 * outcome through the packet's Success, Cancel, Error or Progress. Several workers take the
 * connection lock for the length of their command sequence and release it before invoking the
 * completion callback. The workers also read and update shared state such as AutoArmed, EventInfo
 * and DASFlashEraseStatus.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;

#endregion

namespace RALMEDEX.DASLib.Service
{
    public partial class Slice<T> : Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions
        where T : IConnection, new()
    {
        #region IAutoArmed Members

        /// <summary>
        /// Backing field for AutoArmed
        /// </summary>
        private bool _autoArmed;

        /// <summary>
        /// This is limited to 100 events right now
        /// </summary>
        private const int SLICE_MAX_NUMBER_EVENTS = 100;

        /// <summary>
        /// Declared volatile so a count written on one worker thread is seen by reads on other
        /// threads without taking a lock.
        /// </summary>
        protected volatile int straightFailures;
        protected const int PERMITTED_FAILURES = 30;
        private const short ZeroTargetValue = 0;
        private const ushort TargetToleranceValue = 50;
        private const double MilliVoltsPerCount = 0.0762939453125;
        private const byte NoiseMeasurementPercent = 80;
        private const byte NoiseMeasurementGainCode = 0;
        private const float BridgeResistanceMeasurementRangeMV = 250f;
        private const double MinBridgeResistanceOhms = 100d;
        private const double MaxBridgeResistanceOhms = 32000d;
        private const double InputRangeMV = 2500d;
        private const double HeadRoomPercent = 0d;
        private const ulong ReservedFlashSpace = 1382023168UL;
        private CommandPacketBase.CommandStatus _AutoArmStatus;

        /// <summary>
        /// SLICE Specific.  Get and set the first use date for the DAS
        /// </summary>
        public DateTime? FirstUseDate { get; set; }


        private bool _configureHasBeenRun = false;

        protected const int MIN_CALLBACK_UPDATE_TIME = 50;

        /// <summary>
        /// Check if slice first use date is supported
        /// </summary>
        public bool IsFirstUseDateSupported { get; set; }

        /// <summary>
        /// Writes the display order as a one-byte user attribute. Convert.ToByte throws for values
        /// outside 0 to 255, for example 300 or -1. That exception is caught and logged along with
        /// any command failure, so the caller never sees an error and the DAS keeps its previous
        /// value.
        /// </summary>
        public virtual void SetDASDisplayOrder(int order)
        {
            try
            {
                var cmd = new SetUserAttribute(this);
                // The order must fit in a byte, because the value is converted before the command
                // is built and sent.
                cmd.SetValue(SliceUserAttributes.DASDisplayOrderId, System.Convert.ToByte(order));
                cmd.SyncExecute();
            }
            catch (Exception ex)
            {
                APILogger.Log("failed to set das display order,", ex);
            }
        }

        /// <summary>
        /// Sends the whole array unchanged as the channel display order attribute. Any failure is
        /// only logged, so callers cannot tell whether the write reached the device.
        /// </summary>
        public virtual void SetChannelDisplayOrder(int[] order)
        {
            try
            {
                var cmd = new SetUserAttribute(this);
                cmd.SetValue(SliceUserAttributes.ChannelDisplayOrderId, order);
                cmd.SyncExecute();
            }
            catch (Exception ex)
            {
                APILogger.Log("failed to set channel display order,", ex);
            }
        }

        /// <summary>
        /// Reads the display order back from the user attribute store. If the query fails or its
        /// value cannot be converted to an int, -1 is returned, so callers must treat -1 as
        /// "unknown" rather than as a real position.
        /// </summary>
        public virtual int GetDASDisplayOrder()
        {
            var returnValue = -1;
            try
            {
                var cmd = new QueryUserAttribute(this);
                cmd.Key = SliceUserAttributes.DASDisplayOrderId;
                cmd.SyncExecute();
                // A successful query returns straight from inside the try block; only an exception
                // reaches the -1 fallback below.
                return System.Convert.ToInt32(cmd.Value);
            }
            catch (Exception ex)
            {
                //just means we couldn't query it.
            }
            return returnValue;
        }

        public virtual string GetUserAttribute(SliceUserAttributes attribute)
        {
            return null;
        }

        /// <summary>
        /// Builds one string for every value Enum.GetValues yields for SliceUserAttributes, in that
        /// order. The result therefore has exactly as many entries as the enum has values, and each
        /// position lines up with one attribute.
        /// </summary>
        public virtual string[] GetUserAttributes()
        {
            var attList = new List<string>();
            foreach (var att in Enum.GetValues(typeof(SliceUserAttributes)).Cast<SliceUserAttributes>().ToArray())
            {
                // The call goes through the IConfiguration interface, so whichever implementation
                // that interface maps GetUserAttribute to is the one used for each entry.
                attList.Add(((IConfiguration)this).GetUserAttribute(att));
            }
            return attList.ToArray();
        }

        public virtual void SetUserAttribute(SliceUserAttributes attribute, string value)
        {

        }

        /// <summary>
        /// Mirrors GetDASDisplayOrder for channels. On any failure, including a stored value that
        /// is not an int array and so fails the cast, the result is a one-element array holding -1.
        /// </summary>
        public virtual int[] GetChannelDisplayOrder()
        {
            int[] returnValue = { -1 };
            try
            {
                var cmd = new QueryUserAttribute(this);
                cmd.Key = SliceUserAttributes.ChannelDisplayOrderId;
                cmd.SyncExecute();
                // The cast throws InvalidCastException when the device returns some other type;
                // the catch below turns that into the -1 fallback.
                return (int[])cmd.Value;
            }
            catch (Exception ex)
            {
                //just means we couldn't query it.
            }
            return returnValue;
        }

        #endregion //IConfiguration Members

        #region IDiagnos Members

        /// <summary>
        /// Builds an ArmPacket from the arm parameters and reports success at once. No command is
        /// sent to the device and no worker is launched.
        /// </summary>
        void IArmActions.ReadyForArming(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            var arm = new ArmPacket(callback, userData, eventGuid, armNowTimeout, testingMode, maxNumberEvents, autoDiagLevel);
            arm.Success();
        }

        /// <summary>
        /// Gets and Sets AutoArmed field
        /// </summary>
        public bool AutoArmed
        {
            get
            {
                return _autoArmed;
            }
            set
            {
                _autoArmed = value;
            }
        }

        #endregion //IDiagnos Members

        #region Flash Erase Members

        /// <summary>
        /// Asychronously launch the BeginFlashErase command
        /// </summary>
        /// <param name="callback">The callback routine.</param>
        /// <param name="userData">User data to be passed back ByRef.</param>
        void IArmActions.BeginFlashErase(ServiceCallback callback, object userData)
        {
            // The packet carries the callback and user data to the worker, which reports
            // completion through it.
            var arm = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.BeginFlashErase", AsyncBeginFlashErase, arm);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the BeginFlashErase command
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncBeginFlashErase(object asyncInfo)
        {
            // When the device's protocol lacks BeginFlashErase, this reports success at once
            // without touching the connection, so callers can treat the erase as already done.
            var arm = asyncInfo as SliceServiceAsyncInfo;
            if (!IsCommandSupported(ProtocolLimited.Commands.BeginFlashErase))
            {
                arm.Success();
                return;
            }

            // The unlocked flag records whether this worker holds the lock. It turns false only
            // after Lock returns, so a Lock that throws is never followed by a Release. Every exit
            // path checks the flag and sets it back to true before calling Release, which makes
            // Release run exactly once. The later checks, including the one in finally, then do
            // nothing.
            bool unlocked = true;
            try
            {
                Lock();
                unlocked = false;
                var cmd = new BeginFlashErase(this);
                cmd.SyncExecute();
                if(!unlocked)
                {
                    unlocked = true;
                    // The lock is released before Success so the callback can issue commands of
                    // its own on this connection.
                    Release();
                }
                arm.Success();
            }
            catch (CanceledException)
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }

                // A cancelled command is reported as a cancellation rather than as an error, so
                // callers can tell the two apart.
                arm.Cancel();
            }
            catch (Exception ex)
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
                arm.Error(ex.Message, ex);
            }
            finally
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
            }
        }

        /// <summary>
        /// Query the status of a flash erase operation
        /// </summary>
        /// <param name="callback">The callback to be invoked when the command is completed.</param>
        /// <param name="userData">User-defined data that is passed back upon command completion.</param>
        void IArmActions.QueryFlashEraseStatus(ServiceCallback callback, object userData)
        {
            // The work runs on a background worker, and the callback later receives progress
            // updates as well as the final result.
            var flash = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.QueryFlashEraseStatus", AsyncQueryFlashEraseStatus, flash);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the Query Flash Erase command. 
        /// Polls the status of the flash erase until it completes or fails.
        /// Returns the current status and updates the erase percent complete.
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncQueryFlashEraseStatus(object asyncInfo)
        {
            // When the protocol lacks BeginFlashErase, this reports 100 percent and success,
            // matching the immediate success from AsyncBeginFlashErase.
            var flash = asyncInfo as SliceServiceAsyncInfo;
            if (!IsCommandSupported(ProtocolLimited.Commands.BeginFlashErase))
            {
                flash.Progress(100);
                flash.Success();
                return;
            }
            try
            {
                bool returnStatus = false;
                // Polls until the device reports an error or 100 percent. The loop also ends when
                // an exception is thrown, which reaches the outer catches.
                while (!returnStatus)
                {
                    bool unlocked = true;
                    try
                    {
                        // The lock is taken again on each pass and released before the sleep, so
                        // other commands can use the connection between polls.
                        Lock();
                        unlocked = false;
                        // Each status query may wait up to 30000 ms, which is 30 seconds, for a
                        // reply.
                        var cmd = new QueryFlashEraseStatus(this, 30000);
                        cmd.SyncExecute();
                        var status = new FlashEraseStatus
                                         {
                                             PercentComplete = cmd.PercentComplete,
                                             LastError = cmd.LastError
                                         };
                        // The latest poll result is stored on the instance, so other code can read
                        // erase progress without sending another query.
                        DASFlashEraseStatus = status;
                        // Any LastError other than Success ends the poll with progress reset to 0
                        // and an error message naming the status.
                        if (status.LastError != CommandPacketBase.CommandStatus.Success)
                        {
                            flash.Progress(0);
                            if(!unlocked)
                            {
                                unlocked = true;
                                Release();
                            }
                            flash.Error("Error while clearing flash: " + status.LastError);
                            returnStatus = true;
                        }
                        else if (status.PercentComplete < 100)
                        {
                            flash.Progress((int)status.PercentComplete);
                            if(!unlocked)
                            {
                                unlocked = true;
                                Release();
                            }
                            // The wait happens after the lock is released, so the 500 ms pause
                            // never blocks other users of the connection.
                            Thread.Sleep(500); //Checking too fast can lock on this and make it so it doesn't return
                        }
                        else
                        {
                            flash.Progress(100);
                            if(!unlocked)
                            {
                                unlocked = true;
                                Release();
                            }
                            flash.Success();
                            returnStatus = true;
                        }
                    }
                    catch (Exception e)
                    {
                        if(!unlocked)
                        {
                            unlocked = true;
                            Release();
                        }
                        // The exception is rethrown after the lock is released, so the outer
                        // handlers below can map it to Cancel or Error for the callback.
                        throw (e);
                    }
                    finally
                    {
                        if(!unlocked)
                        {
                            unlocked = true;
                            Release();
                        }
                    }
                }
            }
            catch (CanceledException)
            {
                flash.Cancel();
            }
            catch (Exception ex)
            {
                flash.Error(ex.Message, ex);
            }
        }
        #endregion

        #region IArmStatus Members
        /// <summary>
        /// Arm the Slice DAS (blocking command)
        /// </summary>
        /// <param name="callback">The callback to be invoked when the command is completed.</param>
        /// <param name="userData">User-defined data that is passed back upon command completion.</param>
        void IArmActions.ArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
        {
            // Runs AsyncArmNow on a worker. The packet carries the event guid, arm timeout,
            // testing flag, event limit and diagnostics level to that worker.
            var arm = new ArmPacket(callback, userData, eventGuid, armNowTimeout, testingMode, maxNumberEvents, autoDiagLevel);
            LaunchAsyncWorker("Slice.ArmNow", AsyncArmNow, arm);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the Arm Now command.
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        protected virtual void AsyncArmNow(object asyncInfo)
        {
            // The lock is held across the whole sequence below, so no other command can interleave
            // between preparing the device and arming it.
            var arm = asyncInfo as ArmPacket;

            bool unlocked = true;
            try
            {
                Lock();
                unlocked = false;
                var reader = new SLICEBaseInputReader(this);
                // Arming is refused when the measured input is under 7000 mV, which is 7 V, unless
                // TestingMode is set. For example, a reading of 6500 mV reports an error and arms
                // nothing.
                if (reader.InputMilliVolts < 7000 && !arm.TestingMode)
                {
                    if(!unlocked)
                    {
                        unlocked = true;
                        Release();
                    }
                    arm.Error(string.Format("{0}: Input is less than 7 volts", SerialNumber));
                    return;
                }
                // Sets the limit only on protocols that support it. Convert.ToByte throws when
                // MaxNumberEvents is outside 0 to 255; that error is logged and arming continues
                // with the device's existing limit.
                if (IsCommandSupported(ProtocolLimited.Commands.MaxNumberEvents))
                {
                    try
                    {
                        // The timeout is 2 * 60 * 1000 = 120000 ms, which is two minutes. DeviceID
                        // 0 addresses the attribute to the unit itself.
                        var cmd = new SetSystemAttribute(this, 2 * 60 * 1000);
                        cmd.DeviceID = 0;

                        cmd.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.MaxNumberEvents, Convert.ToByte(arm.MaxNumberEvents));
                        cmd.SyncExecute();
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("Exception setting max number of events", ex);
                    }
                }
                //clear all the event attributes from any previous events
                var prepCmd = new PrepareForDataCollection(this);
                prepCmd.SyncExecute();


                //reset the event list
                var resetList = new ResetEventList(this);
                resetList.SyncExecute();
                // Clears the cached event list so it isn't reused after the device's list has been
                // reset.
                EventInfo = null;


                SetEventGuid(arm.eventGuid);

                // Any failure to set the diagnostics level is ignored, and arming continues with
                // whatever level the device already holds.
                if (IsCommandSupported(ProtocolLimited.Commands.ArmDiagnosticsLevel))
                {
                    try
                    {
                        var cmd = new SetSystemAttribute(this, 2 * 60 * 1000);
                        cmd.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.ArmDiagnosticsLevel, arm.AutoDiagLevel);
                        cmd.SyncExecute();
                    }
                    catch (Exception ex)
                    {
                        //just means the attribute can't be set.
                    }
                }

                // The Arm command is sent last, after every attribute above is in place, and it
                // uses the caller's arm timeout.
                var armCmd = new Arm(this, arm.ArmNowTimeout);
                armCmd.SyncExecute();
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
                arm.Success();
            }
            catch (CanceledException)
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
                arm.Cancel();
            }
            catch (CommandException cmdEx)
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
                // ErrorOccurred and Disconnected both produce the disconnect message. Every other
                // command error reason produces the generic command-failure message.
                if (cmdEx.Error == CommandErrorReason.ErrorOccurred || cmdEx.Error == CommandErrorReason.Disconnected)
                {
                    arm.Error(string.Format(Resources.ArmFailtureDisconnect, SerialNumber));
                }
                else
                {
                    arm.Error(string.Format(Resources.ArmFailureCommandException, SerialNumber));
                }
            }
            catch (Exception ex)
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
                // Detects a shorted trigger input by a substring of the exception message, so this
                // case depends on that exact text appearing in the message.
                if (ex.Message.Contains("StatusArmShortedTriggerInput"))
                {
                    arm.Error(string.Format(Resources.ArmTriggerShorted, SerialNumber));
                }
                else
                {
                    arm.Error(string.Format(Resources.ArmFailureGeneralException, SerialNumber));
                }
            }
            finally
            {
                if(!unlocked)
                {
                    unlocked = true;
                    Release();
                }
            }
        }

        /// <summary>
        /// AutoArm the Slice DAS
        /// </summary>
        /// <param name="callback">The callback to be invoked when the command is completed.</param>
        /// <param name="userData">User-defined data that is passed back upon command completion.</param>
        /// <param name="eventGuid"></param>
        /// <param name="armNowTimeout"></param>
        /// <param name="testingMode"></param>
        /// <param name="autoArmErrorChecking"></param>
        void IArmActions.AutoArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode,
            ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int MaxEventCount)
        {
            // The packet adds auto-arm error checking, the diagnostics delay and the event limit
            // to the usual arm parameters.
            var aPacket = new AutoArmPacket(callback, userData, eventGuid, armNowTimeout, testingMode,autoArmErrorChecking, diagnosticsDelayMs, autoDiagLevel, MaxEventCount);
            LaunchAsyncWorker("Slice.AutoArmNow", AsyncAutoArmNow, aPacket);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the AutoArm Now command.
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncAutoArmNow(object asyncInfo)
        {
            // Auto-arming repeats the same input-voltage check as ArmNow. The AutoArm attribute
            // must be set, and any failure there ends the operation. The attributes that follow
            // are best effort: their failures are logged and do not stop AutoArmed from being set.
            var arm = asyncInfo as AutoArmPacket;

            try
            {
                var reader = new SLICEBaseInputReader(this);
                // The same 7000 mV floor as ArmNow applies, and TestingMode bypasses it.
                if (reader.InputMilliVolts < 7000 && !arm.TestingMode)
                {
                    arm.Error(string.Format("{0}: Input is less than 7 volts", SerialNumber));
                    return;
                }

                //reset the event list
                var resetList = new ResetEventList(this);
                resetList.SyncExecute();
                EventInfo = null;

                // The guid is written after the event list is reset, so it applies to the next
                // recorded event.
                SetEventGuid(arm.eventGuid);

                var cmd = new SetSystemAttribute(this, 2 * 60 * 1000);
                cmd.DeviceID = 0;
                // Writing 1 to the AutoArm system attribute switches auto-arming on. A failure
                // here is not caught locally, so it goes to the outer handlers and AutoArmed stays
                // unchanged.
                cmd.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.AutoArm, (byte)1);
                cmd.SyncExecute();

                try
                {
                    var cmd1 = new SetSystemAttribute(this, 2 * 60 * 1000);
                    cmd1.DeviceID = 0;
                    cmd1.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.ArmDiagnosticsLevel, arm.AutoDiagLevel);
                    cmd1.SyncExecute();
                }
                catch (Exception ex)
                {
                    APILogger.Log("Failed to set AutoArm failure checking", ex);
                }

                try
                {
                    // The diagnostics delay is sent only on protocols that support it, and its
                    // failure is only logged.
                    if (IsCommandSupported(ProtocolLimited.Commands.DiagnosticsDelayMs))
                    {
                        var cmd1 = new SetArmAttribute(this, 2 * 60 * 1000);
                        cmd1.LogCommands = true;
                        cmd1.SetValue(ArmAndEventAttributes.DiagnosticsDelayMs, arm.DiagnosticsDelayMs);
                        cmd1.SyncExecute();
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log("Failed to set diagnostics delay time");
                }

                try
                {
                    if (IsCommandSupported(ProtocolLimited.Commands.StackChannelArmDiagnosticsLevel))
                    {
                        // Builds one 16-bit word per entry of ChannelDiagnostics, in enumeration
                        // order. The bits are: RemoveOffset at bit 0, PerformVoltageInsertCheck at
                        // bit 1, PerformShuntCheck at bit 2, MeasureExcitation at bit 3,
                        // MeasureNoise at bit 4 and PerformCalSignalCheck at bit 8. For example, a
                        // channel with only RemoveOffset and MeasureNoise at 1 gives 1 + 16 = 17.
                        var stack = new List<UInt16>();
                        foreach (var diageval in ChannelDiagnostics)
                        {
                            stack.Add((UInt16)
                                (
                                (Convert.ToUInt16(diageval.RemoveOffset) << 0) +
                                (Convert.ToUInt16(diageval.PerformShuntCheck) << 2) +
                                (Convert.ToUInt16(diageval.MeasureExcitation) << 3) +
                                (Convert.ToUInt16(diageval.MeasureNoise) << 4) + 
                                (Convert.ToUInt16(diageval.PerformVoltageInsertCheck) << 1) + 
                                (Convert.ToUInt16(diageval.PerformCalSignalCheck) << 8)
                                ));
                        }
                        var cmd1 = new SetArmAttribute(this, 2 * 60 * 1000);
                        cmd1.LogCommands = true;
                        // The whole array is sent in one attribute write, so the device receives
                        // every channel's word together.
                        cmd1.SetValue(ArmAndEventAttributes.StackChannelArmDiagnosticsLevel, stack.ToArray());
                        cmd1.SyncExecute();
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log("Failed to set stack channel auto arm diagnostic level attribute");
                }
                //if available, set this
                if (IsCommandSupported(ProtocolLimited.Commands.MaxNumberEvents))
                {
                    try
                    {
                        cmd = new SetSystemAttribute(this, 2 * 60 * 1000);
                        cmd.DeviceID = 0;

                        cmd.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.MaxNumberEvents, Convert.ToByte(arm.MaxNumberEvents));
                        cmd.SyncExecute();
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("Exception setting max number of events", ex);
                    }
                }
                // The flag is set only after the AutoArm attribute was written, even when some of
                // the optional attributes above failed.
                AutoArmed = true;
                arm.Success();
            }
            catch (CanceledException)
            {
                arm.Cancel();
            }
            catch (CommandException cmdEx)
            {
                if (cmdEx.Error == CommandErrorReason.ErrorOccurred || cmdEx.Error == CommandErrorReason.Disconnected)
                {
                    arm.Error(string.Format(Resources.ArmFailtureDisconnect, SerialNumber));
                }
                else
                {
                    arm.Error(string.Format(Resources.ArmFailureCommandException, SerialNumber));
                }
            }
            catch (Exception ex)
            {
                // Every non-command exception, whatever its message, produces the generic arm
                // failure text.
                arm.Error(string.Format(Resources.ArmFailureGeneralException, SerialNumber));
            }
        }

        /// <summary>
        /// Sets the event guid (on the DAS) for the coming event
        /// </summary>
        /// <param name="guid">GUid to be set on the DAS</param>
        protected virtual void SetEventGuid(Guid guid)
        {
            // The guid is sent as text in the default Guid.ToString format. GetEventGuid parses
            // that same text back.
            var cmd = new SetArmAttribute(this);
            cmd.SetValue(ArmAndEventAttributes.EventGuid, guid.ToString());
            cmd.SyncExecute();
        }

        /// <summary>
        /// Gets the event guid from the system.  This was how the event name is tricked into what it reallt needs to be for eDAS.
        /// </summary>
        /// <param name="eventNum"></param>
        protected virtual Guid GetEventGuid(int eventNum)
        {
            // Reads the guid text stored for one event and parses it. The parse throws when the
            // stored value is null or not a guid string. The event number is cast to 16 bits, so
            // it should stay between 0 and 65535.
            var cmd = new QueryEventAttribute(this);
            cmd.EventNumber = (UInt16)eventNum;
            cmd.Key = ArmAndEventAttributes.EventGuid;
            cmd.SyncExecute();
            return new Guid(cmd.Value as string);
        }

        /// <summary>
        /// Enables signalling from the DAS that something has gone wrong (loss of power, arm disconnect, etc)
        /// </summary>
        /// <param name="callback">Callback to be invoked when done</param>
        /// <param name="userData">User data to be returned when callback is invoked</param>
        void IArmActions.EnableFaultChecking(ServiceCallback callback, object userData)
        {
            // Runs AsyncEnableFaultChecking on a worker, and the result comes back through the
            // callback.
            var arm = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.EnableFaultChecking", AsyncEnableFaultChecking, arm);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the EnableFaultChecking command
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncEnableFaultChecking(object asyncInfo)
        {
            var arm = asyncInfo as SliceServiceAsyncInfo;

            try
            {
                // A single command with no lock taken; its outcome maps directly to Success,
                // Cancel or Error.
                var cmd = new EnableFaultChecking(this);
                cmd.SyncExecute();
                arm.Success();
            }
            catch (CanceledException)
            {
                arm.Cancel();
            }
            catch (Exception ex)
            {
                arm.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Send DAS in to non-arming mode so that it can respond as usual
        /// </summary>
        /// <param name="callback">Callback to be invoked when done</param>
        /// <param name="userData">User data to be returned when callback is invoked</param>
        void IArmActions.DisAutoArm(ServiceCallback callback, object userData)
        {
            // Runs AsyncDisAutoArm on a worker, and completion is reported through the callback.
            var arm = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.DisAutoArm", AsyncDisAutoArm, arm);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the DisAutoArm command
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncDisAutoArm(object asyncInfo)
        {
            var arm = asyncInfo as SliceServiceAsyncInfo;

            try
            {
                var cmd = new SetSystemAttribute(this, 2 * 60 * 1000);
                cmd.DeviceID = 0;
                // Writing 0 to the AutoArm system attribute turns auto-arming off. The 120000 ms
                // timeout and DeviceID 0 match the values used when auto-arming was enabled.
                cmd.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.AutoArm, (byte)0);
                cmd.SyncExecute();

                // The flag is cleared only after the device accepted the change. If the command
                // fails, AutoArmed keeps its previous value.
                AutoArmed = false;
                arm.Success();
            }
            catch (CanceledException)
            {
                arm.Cancel();
            }
            catch (Exception ex)
            {
                arm.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Disarms the Slice DAS
        /// </summary>
        /// <param name="callback">The callback to be invoked when the command is completed.</param>
        /// <param name="userData">User-defined data that is passed back upon command completion.</param>
        void IArmActions.Disarm(ServiceCallback callback, object userData)
        {
            var arm = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.Disarm", AsyncDisarm, arm);
        }

        /// <summary>
        /// Actually (Asynchronously) executes the Disarm command
        /// </summary>
        /// <param name="asyncInfo">The Async info.</param>
        private void AsyncDisarm(object asyncInfo)
        {
            var arm = asyncInfo as SliceServiceAsyncInfo;

            try
            {
                // The Disarm command waits up to 30000 ms for the device to answer.
                var cmd = new Disarm(this, 30000);
                cmd.SyncExecute();
                arm.Success();
            }
            catch (CanceledException)
            {
                arm.Cancel();
            }
            catch (Exception ex)
            {
                arm.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the current arm status for the DAS
        /// </summary>
        /// <param name="callback">The callback to be invoked when the command is completed.</param>
        /// <param name="userData">User-defined data that is passed back upon command completion.</param>
        /// <param name="inputVoltageCutoff">input voltage level at which we currently want to arm</param>
        void IArmActions.GetArmStatus(ServiceCallback callback, object userData, uint inputVoltageCutoff)
        {
            // Wraps the callback packet together with the voltage cutoff, so AsyncGetArmStatus
            // receives both the completion target and the threshold on its worker.
            var arm = new GetArmStatusPacket(new SliceServiceAsyncInfo(callback, userData), inputVoltageCutoff);
            LaunchAsyncWorker("Slice.GetArmStatus", AsyncGetArmStatus, arm);
        }

        void IArmActions.GetAutoArmStatus(ServiceCallback callback, object userdata)
        {
            // No parameters beyond the callback and user data are needed, so the plain async info
            // packet is handed straight to AsyncGetAutoArmStatus.
            var arm = new SliceServiceAsyncInfo(callback, userdata);
            LaunchAsyncWorker("Slice.GetAutoArmStatus", AsyncGetAutoArmStatus, arm);
        }

        #endregion
    }
}
