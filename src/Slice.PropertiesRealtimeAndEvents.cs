using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Command;
using static RALMEDEX.DASLib.Command.CommandPacketBase;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using SliceResources = RALMEDEX.DASLib.DASResource.Strings;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Used as a base class for all real SLICE implementations
    /// </summary>
    /// <typeparam name="T"></typeparam>

    public partial class Slice<T>
       : Communication<T>
       , IDASCommunication
       , IConfiguration
       , IDiagnos
       , ITriggerCheck
       , IRealTime
       , IArmStatus
       , IDownload
       , IInformation
       , IComparable<IDASCommunication>
       , IDisposable
       , IAutoArmStatus
       , IAutoArmed
       , IRangeBandwidthLimited
       , ITimeSynchronization
       , IConfigurationActions
       , IDiagnosticsActions
       , ITriggerCheckActions
       , IRealTimeActions
       , IArmActions
       , IDownloadActions
       where T: IConnection, new()
    {
        /// <summary>
        /// holds all SLICE1 minimum protocol supported values.
        /// </summary>
        private Dictionary<Commands, byte> SLICE1_MinimumProtocols = new Dictionary<Commands, byte>();

        /// Default input voltage below which the device will not arm is 7.0 volts.
        private float _inputVoltageLow = 7.0f;
        /// Default input voltage above which the device will not arm is 15.0 volts.
        private float _inputVoltageHigh = 15.0f;

        /// Default battery voltage below which the device will not arm is 8.0 volts.
        private float _batteryVoltageLow = 8.0f;
        /// Default battery voltage above which the device will not arm is 9.0 volts.
        private float _batteryVoltageHigh = 9.0f;
        /// <summary>
        /// Used to determine whether or not this SLICE supports the new multiple sample
        /// real time streaming
        /// </summary>
        protected bool _bSupportsMultipleSampleRealtime = true;

        /// <summary>
        /// Bridge sample rates in Hz. Each value after 2500 is 2500 divided by a whole number.
        /// </summary>
        public static StaticInformation StaticDASBridgeInfo = new StaticInformation(new double[] { 2500, 1250, 625, 312.5, 250, 156.25, 125,
                                        78.125, 62.5, 39.0625, 31.25, 19.53125, 15.625, 7.8125, 3.90625, 1.953125});
        public static StaticInformation StaticDASIEPEInfo = new StaticInformation(new double[] { 12249.9999971825, 1225.000000018375 });

        /// <summary>
        /// The InputLowVoltage is used to determine the minimum voltage at which we want
        /// to allow the DAS to arm.   For SLICE 1.0 it is tested exteranlly, while for MGH
        /// SLICE, we test it internal to the firmware beginning with protocol 5.4
        /// </summary>
        public float InputLowVoltage
        {
            get
            {
                return _inputVoltageLow;
            }
            set
            {
                _inputVoltageLow = value;
            }
        }

        /// <summary>
        /// The InputHighVoltage is used to determine the maximum voltage at which we want
        /// to allow the DAS to arm.   For SLICE 1.0 it is tested exteranlly, while for MGH
        /// SLICE, we test it internal to the firmware beginning with protocol 5.4.
        /// </summary>
        public float InputHighVoltage
        {
            get
            {
                return _inputVoltageHigh;
            }
            set
            {
                _inputVoltageHigh = value;
            }
        }

        /// <summary>
        /// The BatteryLowVoltage is used to determine the minimum voltage at which we want
        /// to allow the DAS to arm.   For SLICE 1.0 it is tested exteranlly, while for MGH
        /// SLICE, we test it internal to the firmware beginning with protocol 5.4
        /// </summary>
        public float BatteryLowVoltage
        {
            get
            {
                return _batteryVoltageLow;
            }
            set
            {
                _batteryVoltageLow = value;
            }
        }

        /// <summary>
        /// The BatteryHighVoltage is used to determine the maximum voltage at which we want
        /// to allow the DAS to arm.   For SLICE 1.0 it is tested exteranlly, while for MGH
        /// SLICE, we test it internal to the firmware beginning with protocol 5.4.
        /// </summary>
        public float BatteryHighVoltage
        {
            get
            {
                return _batteryVoltageHigh;
            }
            set
            {
                _batteryVoltageHigh = value;
            }
        }
        /// <summary>  
        /// Configuration data is what is read from the DAS that contains the configuration as well
        /// as the calibration data about the modules and channels.
        /// <remarks>This can be null prior to this object being used in calls to Configuration</remarks>
        /// </summary>        
        public ConfigurationData ConfigData { get; set; }

        /// <summary>
        /// Containing values indicating which diagnostics are to be run when
        /// calls are made to the service.
        /// </summary>
        /// <remarks>This is null until it is explicitly set by the caller.   However,
        /// the communications level Diagnostics isn't implemented as a service yet.
        /// In other words, the top-level diagnostics doesn't know what this is, so it
        /// sets it to defaults and does it's work.
        /// </remarks>
        public DiagnosticsActions[] ChannelDiagnostics { get; set; }

        /// <summary>
        /// Container to house results for the diagnostics.   As the system is failing or passing
        /// it adds on to the list of error strings.
        /// </summary>
        /// <remarks>This is null until the diagnostics are called and it's usage for reporting 
        /// diagnsotics in general is not defined.   The code in DAS initializes this to an empty list
        /// at the end of all the service calls related to diagnostics.</remarks>
        public DiagnosticsResult[] ChannelDiagnosticsResults { get; set; }
        #region IDiagnostics
        /// <summary>
        /// The BaseInputValues structure is used to keep track of the values of the 
        /// pre-test device checks.
        /// </summary>
        public BaseInputValues BaseInput { get; set; }


        #endregion

        #region ITriggerCheck

        /// <summary>
        /// ITriggerCheck::TriggerResult.   This is stuffed with the TriggerCheckResult at the end
        /// of the service call DoTriggerCheck.
        /// </summary>
        /// <remarks>This implementation is in DAStoDASrv.   DAStoDASrv will not keep a copy of
        /// TriggerCheckResult all the time, because it gets re-parsed, for each of the DAS 
        /// modules.   Practically speaking, it doesn't hold on to this value, except through 
        /// this variable.
        /// </remarks>
        public TriggerCheckResult TriggerResult { get; set; }

        #endregion

        #region IRealTime
        /// <summary>
        /// Returns a list of all the channels on the individual DAS and their 
        /// offsets within the arrays that are returned through getrealtimesamples
        /// </summary>
        public List<int> RealtimeDASChannels { get; set; }

        #endregion

        #region ITriggerCheck
        /// <summary>
        /// Used to fill in the arm status informatino for a single DAS
        /// </summary>
        public FlashEraseStatus DASFlashEraseStatus { get; set; }
        public ArmStatus DASArmStatus { get; set; }

        #endregion

        public CommandPacketBase.CommandStatus AutoArmStatus
        {
            get
            {
                // AutoArmStatus only wraps _AutoArmStatus and does no checking of its own.
                return _AutoArmStatus;
            }
            set
            {
                _AutoArmStatus = value;
            }
        }

        #region IDownload
        /// <summary>
        /// The download request is a serializable class.   It is filled 
        /// out at the DAS level, because we use it to return more than just
        /// the list of sample numbers
        /// </summary>
        public virtual DownloadRequest WhatToDownload { get; set; }

        /// <summary>
        /// Events is the list of the event breakdown, Channels/Modules/samples for 
        /// each event number.
        /// </summary>
        public DownloadReport EventInfo { get; set; }
        /// <summary>
        /// Used to tell the caller if certain events have been downloaded or not
        /// </summary>
        public bool[] EventDownloadedStatus { get; set; }

        /// <summary>
        /// The guid of each event stored in the DAS.
        /// </summary>
        public Guid[] EventGuids { get; set; }

        /// <summary>
        /// fault flags are not part of the download request.   We need a way to 
        /// be able to return this information when the events are downloaded because it
        /// has nothing to do with the individual Modules that compose the event.
        /// </summary>
        public ushort[] FaultFlags { get; set; }

        /// <summary>
        /// Arm attempts are not part of the download request either.   This is the holding 
        /// place for the data.
        /// </summary>
        public byte[] ArmAttempts { get; set; }

        #endregion IDownload



        /// <summary>
        /// Indicates whether the DAS supports inverting the trigger input.
        /// </summary>
        public bool SupportsTriggerInversion()
        {
            return true;
        }

        /// <summary>
        /// Indicates whether the DAS supports inverting the start input.
        /// </summary>
        public bool SupportsStartInversion()
        {
            return true;
        }

        /// <summary>
        /// When not ignoring shorted trigger .  . .  should trigger and start be inverted
        /// </summary>
        public bool InvertTrigger { get; set; }

        /// <summary>
        /// When not ignoring shorted start . . . should start be inverted
        /// </summary>
        public bool InvertStart { get; set; }

        /// <summary>
        /// If running into this error .  . . this was set to true carte_blanche .  .. 
        /// </summary>
        public bool IgnoreShortedStart { get; set; }

        /// <summary>
        /// If running into this error .  . . this was set to true carte_blanche .  .. 
        /// </summary>
        public bool IgnoreShortedTrigger { get; set; }

        #region IDASCommunication overrides

        /// <summary>
        /// DAS Information retrieved from InfoResult::DASInfo
        /// <remarks>This is really a cache to speed up Test validation, because we use it
        /// in several different places over a period of time.   The configurationcontrol
        /// has a command called to return this info, but it is slow.</remarks>
        /// </summary>
        public InfoResult DASInfo { get; set; }

        /// <summary>
        /// Returns the SerialNumber given to us by fwutil.  IDASCommunication::SerialNumber is actually
        /// supposed to have this serial number, but SLICE 1.0 only keeps track of it here.
        /// </summary> 
        public string FWUtilSerialNumber { get; set; }

        /// <summary>
        /// System attributes by key.
        /// </summary>
        public Dictionary<ushort, object> SystemAttributes { get; set; }

        /// <summary>
        /// User attributes by key.
        /// </summary>
        public Dictionary<ushort, object> UserAttributes { get; set; }

        /// <summary>
        /// Arm attributes by key.
        /// </summary>
        public Dictionary<ushort, object> ArmAttributes { get; set; }

        /// <summary>
        /// Event attributes by key.
        /// </summary>
        public Dictionary<ushort, object> EventAttributes { get; set; }

        /// <summary>
        /// The event number that the event attributes belong to.
        /// </summary>
        public ushort EventAttributeEventNumber { get; set; }

        /// <summary>
        /// Overrides the base ToString().   We use the SerialNumber, because the DeviceDescriptor
        /// may have been torn off from the DAS by now.
        /// </summary>
        /// <returns>string representation of the object</returns>
        public override string ToString()
        {
            // SerialNumber is used here because it stays readable even after the device connection
            // is gone.
            string retStr = SerialNumber;

            if (!string.IsNullOrEmpty(retStr))
            {
                return retStr;
            }
            return "Unknown DAS";
        }

        /// <summary>
        /// Number of channels for all modules on the DAS
        /// </summary>
        /// <returns></returns>
        public int NumberOfConfiguredChannels()
        {
            // With no configuration loaded, both channel counts report 0 instead of throwing.
            if (ConfigData == null)
            {
                return 0;
            }
            return ConfigData.NumberOfConfiguredChannels();
        }

        /// <summary>
        /// Number of channels for all modules on the DAS
        /// </summary>
        /// <returns></returns>
        public int NumberOfChannels()
        {
            if (ConfigData == null)
            {
                return 0;
            }
            return ConfigData.NumberOfChannels();
        }

        /// <summary>
        /// Compares if two DAS are the same, or which should be placed ahead of others based on the
        /// serial numbers. 
        /// </summary>
        /// <param name="das"></param>
        /// <returns></returns>
        public int CompareTo(IDASCommunication das)
        {
            // A missing serial number on either side counts as equal, so such DAS objects keep
            // their relative order when sorted.
            if (das == null || string.IsNullOrEmpty(das.SerialNumber) || string.IsNullOrEmpty(SerialNumber))
            {
                return 0;
            }
            return SerialNumber.CompareTo(das.SerialNumber);
        }

        #endregion

        void IDisposable.Dispose()
        {
            base.Dispose();
        }

        #region general slice service implementation
        /// <summary>
        /// indicates if the diagnostics have been run or not
        /// </summary>
        public bool DiagnosticsHasBeenRun
        {
            get;
            set;
        }

        /// <summary>
        /// ConfigureHasBeenRun is a tag that is meant to
        /// indicate that at least one successful configure
        /// has taken place in between the last time:
        /// a) the serial number was set or
        /// the connection to the das was established.
        /// 
        /// Since there is no NotifyConnectionLost() in this
        /// interface, we use the set operator of the connection
        /// object to clear this flag out.   That means we don't
        /// have to do this call from the outside.
        /// </summary>
        public bool ConfigureHasBeenRun
        {
            get { return _configureHasBeenRun; }
            set
            {
                // Clearing the flag also sets ClearSetup on any loaded configuration, which forces
                // a full setup on the next configure.
                if ((!value) && (ConfigData != null))
                {
                    ConfigData.ClearSetup = true;
                }
                _configureHasBeenRun = value;
            }
        }

        /// <summary>
        /// For now all bridge instruments that the DAS supports
        /// will simulataneously control data aquisition.   No individual
        /// support for a can control DAQ callback is implemented.
        /// </summary>
        /// <returns>True if the device as a whole controls DAQ</returns>
        public bool ControlsDAQ()
        {
            return true;
        }

        /// <summary>
        /// Indicates to the caller whether the DAS object supports realtime or not.
        /// </summary>
        /// <returns></returns>
        public bool SupportsRealtime()
        {
            return true;
        }

        /// <summary>
        /// Virtual method which distinguishes whether or not the DAS supports multiple events.   SLICE1.0 for example
        /// overrides this and says it does not.
        /// </summary>
        /// <returns></returns>
        public virtual bool SupportsMultipleEvents()
        {
            // These feature checks are based on the protocol commands the connected device
            // supports, so their results can change from one device to the next.
            return IsCommandSupported(Commands.etQueryEventData);
        }

        /// <summary>
        /// Supports AutoArm?   That is the setting?   We check the protocol in the DAS and in firmware 
        /// we have results that determine whether or not we want to allow this feature or not.
        /// </summary>
        /// <returns></returns>
        public virtual bool SupportsAutoArm()
        {
            return IsCommandSupported(Commands.etSetAutoArmDataAcquisition);
        }

        /// <summary>
        /// Indicates whether or not this DAS software supports level trigger or not.
        /// This will cause the UI to display level trigger on or off.
        /// </summary>
        /// <returns></returns>
        public virtual bool SupportsLevelTrigger()
        {
            return IsCommandSupported(Commands.etSetLevelTriggerLevel);
        }

        /// <summary>
        /// Indicates whether or not the hardware input check is supported or not.
        /// </summary>
        /// <returns></returns>
        public bool SupportsHardwareInputCheck()
        {
            return IsCommandSupported(Commands.etInitializeHardwareLines);
        }

        /// <summary>
        /// Supports multiple sample real time?   That is the setting?   We check the protocol in the DAS and in firmware 
        /// we have results that determine whether or not we want to allow this feature or not.
        /// </summary>
        /// <returns></returns>
        public bool SupportsMultipleSampleRealtime()
        {
            return _bSupportsMultipleSampleRealtime;
        }

        /// <summary>
        /// Starts real time data collection on a worker, which executes the getrealtimesamples
        /// command in a tight loop.
        /// </summary>
        void IRealTimeActions.RealTime(int samplesPerSecond, int millisecBetweenSamples, ServiceCallback callback, object userData, bool allowMultipleSampleRealtime)
        {
            RealTimeAsyncPacket rtap = new RealTimeAsyncPacket();
            rtap.info = new SliceServiceAsyncInfo(callback, userData);
            rtap.millisecBetweenSamples = millisecBetweenSamples;
            rtap.samplesPerSecond = samplesPerSecond;
            rtap.AllowMultipleSampleRealtime = allowMultipleSampleRealtime;
            LaunchAsyncWorker("Slice.RealTime", new WaitCallback(AsyncRealTime), rtap);
        }
        
        /// <summary>
        /// Virtual method that allows derived classes to create their own instances of the GetRealtimeSamples command.
        /// </summary>
        /// <param name="sock"></param>
        /// <returns></returns>
        protected virtual GetRealtimeSamples GetRealtimeSamplesClass(ICommunication sock)
        {
            return new GetRealtimeSamples(sock);
        }


        /// <summary>
        /// Virtual method that allows derived classes to create their own instances of the GetRealtimeStreamSamples command.
        /// </summary>
        /// <param name="sock"></param>
        /// <returns></returns>
        protected virtual GetRealtimeStreamSamples GetRealtimeStreamSamplesClass(ICommunication sock)
        {
            return new GetRealtimeStreamSamples(sock);
        }

        /// <summary>
        /// Executes the getrealtimesamples command in a tight loop to collect data.
        /// <remarks>
        /// This could be implemented via the command execution thread if necessary.
        /// In this case we choose not to , because a failed command would indicate the other
        /// command failed in some way.   There isn't a way to propagate this error back to
        /// the socket command thread.
        /// </remarks>
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncRealTime(object asyncInfo)
        {
            RealTimeAsyncPacket rtap = asyncInfo as RealTimeAsyncPacket;
            try
            {
                // set the invert trigger here
                var setSystem = new SetSystemAttribute(this, 120 * 1000);
                // Trigger and start inversion are sent to the device before real-time starts, so
                // the shorted-line flags reported below reflect the current inversion settings.
                setSystem.SetValue(AttributeTypes.SystemAttributes.TriggerInversion, (byte)(InvertTrigger ? 1 : 0));
                setSystem.SyncExecute();
                // set the invert start here
                setSystem = new SetSystemAttribute(this, 120 * 1000);
                setSystem.SetValue(AttributeTypes.SystemAttributes.StartInversion, (byte)(InvertStart ? 1 : 0));
                setSystem.SyncExecute();

                uint samplesPerSecond = Convert.ToUInt32(rtap.samplesPerSecond);
                int millisecBetweenSamples = rtap.millisecBetweenSamples;

                // because we don't have a chance to try to set this up again once real time starts,
                // we give it a chance to fail.
                SetRealtimeSampleRate setRate = new SetRealtimeSampleRate(this);
                setRate.SetValue(samplesPerSecond);
                setRate.SyncExecute();

                // 1/5 second of data
                float fifthSecondOfSamples = (float)samplesPerSecond / 5;
                SetArmAttribute setTimeSpan = new SetArmAttribute(this);
                setTimeSpan.SetValue(AttributeTypes.ArmAndEventAttributes.ArmTimeSpan, fifthSecondOfSamples);
                setTimeSpan.SyncExecute();

                // start tha real time activity
                DateTime LastTimeStamp = DateTime.MinValue;

                StartRealtimeMode startRealtime = new StartRealtimeMode(this);
                // Multi-sample streaming is used only when the caller allows it and this device
                // supports it.
                startRealtime.SupportsMultipleSampleRealtime = rtap.AllowMultipleSampleRealtime && SupportsMultipleSampleRealtime();
                startRealtime.SyncExecute();

                List<ulong> sampleNumbers = new List<ulong>(SLICE_MAX_NUMBER_EVENTS);
                List<short[][]> shortsData = new List<short[][]>(SLICE_MAX_NUMBER_EVENTS);

                // try it over and over, calling back with the results each time. 
                GetRealtimeSamples rtSamples = GetRealtimeSamplesClass(this);  // < this will throw if things are broken . . but we don't try to catch it here.
                rtSamples.LogCommands = false;
                // The channel count is summed from DASInfo, so DASInfo must be set before
                // real-time starts.
                rtSamples.Channels = (ushort)DASInfo.Modules.Sum(m => m.NumberOfChannels);

                // The loop never exits normally. It ends only on an exception: CanceledException
                // reports cancel and any other exception reports an error.
                while(true)
                {
                    rtSamples.SyncExecute();
                    // Accumulate the returned samples before sending them to the caller.  This is to save CPU time.   We are
                    // following an arbitrary 50ms time interval between sending events.
                    if (rtSamples.SamplesReturned > 0)
                    {
                        short[][] singleSampleData = new short[rtSamples.Channels][];

                        for (int channel = 0; channel < rtSamples.Channels; channel++)
                        {
                            singleSampleData[channel] = rtSamples.GetChannelData(channel);
                        }

                        sampleNumbers.Add(rtSamples.SampleNumber);
                        shortsData.Add(singleSampleData);
                    }
                    // LastTimeStamp starts at DateTime.MinValue, so the first pass always sends a
                    // batch straight away.
                    DateTime now = DateTime.Now;
                    TimeSpan interval = now.Subtract(LastTimeStamp);
                    if (interval.TotalMilliseconds >= 50)
                    {
                        // record the new time stamp
                        LastTimeStamp = DateTime.Now;

                        // NOTE: This has the effect of keeping the number of samples accumulated pretty low.
                        // At 6000 samples/sec 50 milliseconds is about 300 samples, so it looks like this guarantees an event with
                        // less than 300 samples in it.

                        // Here we only want to send the shorted pins event once every 50 ms. . . It's a rare condition, but
                        // since it isn't valid data, it looks to be sent up all the time when it is present.
                        InitializeHardwareLines ihl = new InitializeHardwareLines(this, 120 * 1000);
                        ihl.LogCommands = false;
                        try
                        {
                            // don't do if not supported.
                            // this gets shut off for systems past Hybrid3 that won't be family 4 compatible.
                            if (IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.etInitializeHardwareLines))
                            {
                                ihl.SyncExecute();
                            }
                        }
                        // Eat all the errors, because there's not enough time to log them in the real-time event.
                        catch (Exception)
                        {
                        }
                        // The event is sent even if it contains no samples.
                        // stick the fact that the IO lines are shorted on the end of the arrays.   We just make up a sample number of all ones, which is silly,
                        // but it's the least impact on existing code.
                        short[][] singleSampleData = new short[1][];
                        singleSampleData[0] = new short[2];
                        singleSampleData[0][0] = (short)(ihl.StartRecordShorted ? 1 : 0);
                        singleSampleData[0][1] = (short)(ihl.TriggerInputShorted ? 1 : 0);
                        shortsData.Add(singleSampleData);
                        sampleNumbers.Add(UInt64.MaxValue); // the event number that could never exist
                        // The lists are copied with ToArray before they are cleared, so the
                        // callback thread never sees them being reused.
                        ThreadPool.QueueUserWorkItem(rtap.info.NewData, new SliceServiceAsyncInfo.NewDataData(shortsData.ToArray(), sampleNumbers.ToArray()));
                        sampleNumbers.Clear();
                        shortsData.Clear();
                    }

                    // Sleep for our quantum.
                    Thread.Sleep(millisecBetweenSamples);
                }
            }
            catch (CanceledException)
            {
                rtap.info.Cancel();
            }
            catch (Exception ex)
            {
                rtap.info.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Restores the DAS to a normal state, and it also causes data to stop. Should no DAS recording have taken
        /// place since we entered real time mode, this call will shut off real-time mode cleanly, and allow the UI to 
        /// re-enable the arming of the DAS.
        /// 
        /// The result of this operation will bring back the StreamingDownloadCompleteEvent. At this point the user may
        /// either insert a new thumb drive to retain the streamed data, or start another real-time session.
        /// <remarks>There isn't anything special here to recover from an error.   The caller ignores the issue
        /// </remarks>
        /// </summary>
        void IRealTimeActions.ExitRealTimeMode(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo rtap = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.ExitRealTimeMode", new WaitCallback(AsyncExitRealTimeMode), rtap);
        }

        /// <summary>
        /// Executes the endrealtime command .
        /// <remarks>
        /// This could be implemented via the command execution thread if necessary.
        /// In this case we choose not to , because a failed command would indicate the other
        /// command failed in some way.   There isn't a way to propagate this error back to
        /// the socket command thread.   If this wasn't a separate command - nobody could call it
        /// once the real-time got too desperate to kick out of.
        /// </remarks>
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncExitRealTimeMode(object asyncInfo)
        {
            SliceServiceAsyncInfo rtap = asyncInfo as SliceServiceAsyncInfo;
            // EndRealtimeMode runs on its own worker, so real-time can still be ended while the
            // streaming worker is stuck in its loop.
            try
            {
                EndRealtimeMode endRealtime = new EndRealtimeMode(this);
                endRealtime.SyncExecute();
                rtap.Success();
            }
            catch (CanceledException)
            {
                rtap.Cancel();
            }
            catch (Exception ex)
            {
                rtap.Error(ex.Message, ex);
            }
        }

        #endregion

        #region ITriggerCheck
        /// <summary>
        /// Entry point for the Trigger Check mechanism.
        /// 
        /// The result of this call is the TriggerCheckStartedEvent.
        /// <remarks>The caller does not support any means of doing anything if this call fails.
        /// </remarks>
        /// </summary>
        void ITriggerCheckActions.StartTriggerCheck(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo rtap = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.StartTriggerCheck", new WaitCallback(AsyncStartTriggerCheck), rtap);
        }

        /// <summary>
        /// Runs the StartTriggerCheck in an asynchronous task
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncStartTriggerCheck(object asyncInfo)
        {
            SliceServiceAsyncInfo trap = asyncInfo as SliceServiceAsyncInfo;
            try
            {

                trap.Success();
            }
            catch (CanceledException)
            {
                trap.Cancel();
            }
            catch (Exception ex)
            {
                trap.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs the trigger check.  The results of this call will
        /// be delivered through the TriggerCheckCompleteEvent.
        /// </summary>
        void ITriggerCheckActions.DoTriggerCheck(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo trap = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.DoTriggerCheck", new WaitCallback(AsyncDoTriggerCheck), trap);
        }

        /// <summary>
        /// Runs the DoTriggerCheck in an asynchronous task
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncDoTriggerCheck(object asyncInfo)
        {
            SliceServiceAsyncInfo trap = asyncInfo as SliceServiceAsyncInfo;
            try
            {
                trap.Success();
            }
            catch (CanceledException)
            {
                trap.Cancel();
            }
            catch (Exception ex)
            {
                trap.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Cancels the trigger check operation.
        /// 
        /// The result of this call is the TriggerCheckCompleteEvent.
        /// </summary>
        void ITriggerCheckActions.CancelTriggerCheck(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo trap = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.CancelTriggerCheck", new WaitCallback(AsyncCancelTriggerCheck), trap);
        }

        /// <summary>
        /// Runs the CancelTriggerCheck in an asynchronous task
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncCancelTriggerCheck(object asyncInfo)
        {
            SliceServiceAsyncInfo trap = asyncInfo as SliceServiceAsyncInfo;
            try
            {
                trap.Success();
            }
            catch (CanceledException)
            {
                trap.Cancel();
            }
            catch (Exception ex)
            {
                trap.Error(ex.Message, ex);
            }
        }
        #endregion

        #region pre-arm async info data

        /// <summary>
        /// Holds the call back information and settings for an arm request.
        /// </summary>
        class ArmPacket : SliceServiceAsyncInfo
        {
            public Guid eventGuid
            {
                get;
                set;
            }

            /// <summary>
            /// ArmNowTimeout is the timeout for this command.
            /// </summary>
            public int ArmNowTimeout
            {
                get;
                set;
            }

            /// <summary>
            /// Testing mode allows the arm now to fail for testing.
            /// </summary>
            public bool TestingMode
            {
                get;
                set;
            }
            public int MaxNumberEvents
            {
                get;
                set;
            }
            public ushort AutoDiagLevel
            {
                get;
                set;
            }

            public ArmPacket(ServiceCallback cb, object ud, Guid eg, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel)
                : base(cb, ud)
            {
                eventGuid = eg;
                ArmNowTimeout = armNowTimeout;
                TestingMode = testingMode;
                MaxNumberEvents = maxNumberEvents;
                AutoDiagLevel = autoDiagLevel;
            }
        }

        /// <summary>
        /// Holds the call back information and settings for an auto-arm request.
        /// </summary>
        class AutoArmPacket : ArmPacket
        {
            /// <summary>
            /// AutoArmErrorChecking describes whether or not we want to verify that the data 
            /// collection actually reached 100%.
            /// </summary>
            public ushort AutoArmErrorChecking
            {
                get;
                set;
            }

            /// <summary>
            /// DiagnosticsDelayMs tells us how long to wait before initilaing the diagnostics after auto-arm.
            /// </summary>
            public uint DiagnosticsDelayMs
            {
                get;
                set;
            }

            /// <summary>
            /// MaxEventCount is passed on to the base class as MaxNumberEvents.
            /// </summary>
            public AutoArmPacket(ServiceCallback cb, object ud, Guid eg, int armNowTimeout, bool testingMode, ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int MaxEventCount)
                : base(cb, ud, eg, armNowTimeout, testingMode, MaxEventCount, autoDiagLevel)
            {
                AutoArmErrorChecking = autoArmErrorChecking;
                DiagnosticsDelayMs = diagnosticsDelayMs;
                AutoDiagLevel = autoDiagLevel;
            }
        }

        #endregion

        #region pre-diagnostics async info
        /// <summary>
        /// Called when we deliver the IDiagnostics::PrePostEventCompletedEvent event back to the caller.
        /// We store away all the call back function information for when the DiagnosticsHandlers
        /// are called.
        /// </summary>
        class DiagnosticsAsyncPacket
        {
            /// <summary>
            /// SliceServiceAsyncInfo is primarily responsible for calling back to the callee when complete.
            /// </summary>
            public SliceServiceAsyncInfo info
            {
                get;
                set;
            }

            /// <summary>
            /// Hz that we are going to do the diagnostics at.    This is important, because we cannot do diagnostics at a high 
            /// sample rate for a long period of time.    It takes too long.
            /// </summary>
            public uint DiagnosticsSampleRateHz
            {
                get;
                set;
            }

            /// <summary>
            /// Anti alias filter frequency
            /// </summary>
            public float DiagnosticsAAFilterFrequencyHz
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Called when we deliver the IDiagnostics::PrePostEventCompletedEvent event back to the caller.
        /// We store away all the call back function information for when the DiagnosticsHandlers
        /// are called.
        /// </summary>
        class EventDiagnosticsAsyncPacket
        {
            /// <summary>
            /// SliceServiceAsyncInfo is primarily responsible for calling back to the callee when complete.
            /// </summary>
            public SliceServiceAsyncInfo info
            {
                get;
                set;
            }

            /// <summary>
            /// The sequence number of the event in the DAS to verify against the hardware line status
            /// </summary>
            public Int32 EventNumber
            {
                get;
                set;
            }

            /// <summary>
            /// Called to let the client know which result this is. PreEvent or PostEvent.
            /// </summary>
            public PrePostResults WhichResult
            {
                get;
                set;
            }
        }
        #endregion

        #region pre-GetArmStatus
        protected class GetArmStatusPacket
        {
            public SliceServiceAsyncInfo Info
            {
                get;
                set;
            }

            public UInt32 InputVoltageCutoff
            {
                get;
                set;
            }

            public GetArmStatusPacket(SliceServiceAsyncInfo info, UInt32 inputVoltageCutoff)
            {
                this.Info = info;
                this.InputVoltageCutoff = inputVoltageCutoff;
            }
        }
        #endregion

        /// <summary>
        /// ConfigAttributes is the grouping of config attribute functions used
        /// over and over when getting and setting attributes.
        /// </summary>
        protected partial class ConfigAttributes
        {
            protected ICommunication com
            {
                get;
                set;
            }

            public ConfigAttributes(ICommunication _com)
            {
                com = _com;
            }
        }


        void IDownloadActions.QueryDownloadedStatus(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.QueryDownloadedStatus", new WaitCallback(AsyncQueryDownloadedStatus), info);
        }

        /// <summary>
        /// Queries the DAS for which events have been downloaded and the guid of each event.
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void AsyncQueryDownloadedStatus(object asyncInfo)
        {
            SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
            try
            {
                QueryTotalEventCount cmd = new QueryTotalEventCount(this);
                cmd.SyncExecute();

                ConfigAttributes att = GetConfigAttributes(this);

                // The progress total is one more than the event count, and only one step is taken
                // per event.
                QueryDownloadProgress progress = new QueryDownloadProgress(info, cmd.Count + 1, 1);
                bool[] downloadedStatus = new bool[cmd.Count];
                Guid[] eventGuids = new Guid[cmd.Count];
                for (int events = 0; events < cmd.Count; events++)
                {
                    uint bitfield = 0;
                    downloadedStatus[events] = att.EventHasBeenDownloaded(events, out bitfield);
                    progress.Step();

                    try
                    {
                        // A guid that cannot be read is replaced with a new random one, so the
                        // status query still finishes for every event.
                        eventGuids[events] = GetEventGuid(events);
                    }
                    catch (Exception)
                    {
                        eventGuids[events] = Guid.NewGuid();
                    }
                }
                // Both arrays are published only after every event has been read. A failure
                // partway through leaves the earlier values in place.
                EventDownloadedStatus = downloadedStatus;
                EventGuids = eventGuids;
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Queries the DAS for the information about its events, either all of them or the single
        /// event requested, and builds the event breakdown of modules and channels from it.
        /// </summary>
        private void AsyncQueryDownload(object asyncInfo)
        {
            QueryDownloadAsyncInfo dlap = asyncInfo as QueryDownloadAsyncInfo;
            try
            {
                QueryTotalEventCount cmd = new QueryTotalEventCount(this);
                cmd.SyncExecute();

                ConfigAttributes att = GetConfigAttributes(this);

                // Initialize the size to the total number of samples for all modules/events/channels
                // This initializes the DAS's version of the total event count, and we are going to build our version from it
                // modified by the events (because we can choose to download individual events). We also do some other miscellaneous
                // things like initialize some of the arrays so they are zero length and can be built as time goes on.
                QueryDownloadProgress progress = new QueryDownloadProgress(dlap, 168 * cmd.Count, 1);
                // A negative EventIndex means every event is queried, so the per-event arrays are
                // rebuilt at the full event count. For a single event the arrays from an earlier
                // full query are reused and indexed by event number.
                if (0 > dlap.EventIndex)
                {
                    EventGuids = new Guid[cmd.Count];
                    FaultFlags = new UInt16[cmd.Count];
                    ArmAttempts = new byte[cmd.Count];
                }

                DownloadReport return_info = new DownloadReport();
                if (0 > dlap.EventIndex)
                {
                    return_info.Events = new DownloadReport.EventInfo[cmd.Count];
                }

                for (int events = 0; events < cmd.Count; events++)
                {
                    if (dlap.EventIndex >= 0 && events != dlap.EventIndex)
                        continue;
                    ConfigurationData cd = ConfigurationData.DeserializeFromString(att.RetrieveEventXMLConfig(events, progress));
                    
                    DownloadReport.EventInfo one_event_info = new DownloadReport.EventInfo();

                    // description
                    one_event_info.Description = att.GetEventDescription(events);
                    try
                    {
                        // The description of the event's own stored setup takes the place of the
                        // event's description attribute whenever it can be read. If that setup is
                        // null the exception is swallowed and the attribute's description stays.
                        one_event_info.Description = cd.Description;
                    }
                    catch (Exception)
                    { }
                    progress.Step();

                    // test id
                    one_event_info.TestID = att.GetEventID(events).TrimEnd(new char[] { '\0' });
                    progress.Step();

                    // event number
                    one_event_info.EventNumber = events;
                    progress.Step();

                    // If the guid cannot be read, a fresh random guid is used, so the event still
                    // gets a unique, non-empty id. It will differ on every query.
                    try
                    {
                        one_event_info.TestGUID = GetEventGuid(events);
                    }
                    catch (Exception)
                    {
                        one_event_info.TestGUID = Guid.NewGuid();
                    }

                    try
                    {
                        // A failure reading fault flags or arm attempts is logged only. The field
                        // keeps its default and the event is still reported.
                        one_event_info.FaultFlags = att.GetEventFaultFlags(events);
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("could not get fault flags", ex);
                    }

                    try
                    {
                        one_event_info.ArmAttempts = att.GetEventArmAttempts(events);
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("could not get arm attempts", ex);
                    }

                    // Save off the guids, faults and attempts there.
                    EventGuids[events] = one_event_info.TestGUID;
                    FaultFlags[events] = one_event_info.FaultFlags;
                    ArmAttempts[events] = one_event_info.ArmAttempts;

                    // has been downloaded
                    uint bitfield = 0;
                    one_event_info.HasBeenDownloaded = att.EventHasBeenDownloaded(events, out bitfield);
                    progress.Step();

                    // total channels
                    uint totalChannels = att.GetEventTotalChannels(events);
                    progress.Step();

                    // number of modules
                    uint nModules = att.CalculateNumberOfModules(cd, totalChannels);
                    // When the module count worked out from the channel total disagrees with the
                    // event's stored configuration, the whole query ends with an error. Success is
                    // never reported for a partial result.
                    if (nModules != cd.Modules.Length)
                    {
                        dlap.Error(SliceResources.Slice_QueryDownload_Err1);
                        return;
                    }
                    one_event_info.Modules = new DASModule[nModules];

                    // total samples
                    ulong totalSamples = att.GetEventTotalSamples(events);
                    ulong triggerSampleNr = att.GetEventTriggerSampleNumber(events);
                    ulong startRecordSampleNr = att.GetEventStartRecordSampleNumber(events);

                    // event time
                    DateTime start = att.GetEventStartTime(events);

                    // level trigger stuff
                    int?[] ltt0as = att.GetEventLevelTriggerT0AdjustmentSamples(events);
                    bool[] ltSeen = att.GetEventLevelTriggerSeen(events);

                    // Use the ActualSampleRate event attribute (46), falling back to the
                    // attribute helper's ActualSampleRate.
                    float actualSampleRate = float.NaN;
                    try
                    {
                        QueryEventAttribute qe = new QueryEventAttribute(this);
                        qe.EventNumber = Convert.ToUInt16(events);
                        qe.Key = AttributeTypes.ArmAndEventAttributes.ActualSampleRate;
                        qe.SyncExecute();
                        actualSampleRate = Convert.ToSingle(qe.Value);
                    }
                    catch (Exception e)
                    {
                        APILogger.Log(e);
                    }

                    if (Single.IsNaN(actualSampleRate))
                    {
                        actualSampleRate = att.ActualSampleRate;
                    }

                    if (Single.IsNaN(actualSampleRate))
                    {                        
                        APILogger.Log("WARNING! Failed to get any actual sample rates! defaulting to 10,000 sps");
                        actualSampleRate = 10000;
                    }

                    int das_channel_index = 0;
                    for (int modules = 0; modules < nModules; modules++)
                    {
                        DASModule one_module = cd.Modules[modules];
                        // The float rate is rounded to a whole number of Hz. Every module in the
                        // event gets the same rate.
                        one_module.SampleRateHz = Convert.ToUInt32(actualSampleRate);

                        one_module.OwningDAS = this;

                        // Every module gets the event-wide sample total and trigger sample number,
                        // so all modules in the event share one timeline.
                        one_module.NumberOfSamples = totalSamples;
                        progress.Step();

                        one_module.TriggerSampleNumbers = new ulong[] { triggerSampleNr };
                        progress.Step();

                        // Modes other than record-on-trigger always start recording at sample 0.
                        one_module.StartRecordSampleNumber = 0;
                        if (one_module.RecordingMode == RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.RecordOnTrigger ||
                            one_module.RecordingMode == RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.RecordOnTriggerWithPrecaptureSamples)
                        {
                            // Samples before the trigger that the module keeps, plus one: 0.5 s
                            // pre-trigger at 10,000 Hz gives 5001. Math.Abs makes a negative
                            // PreTriggerSeconds count the same as a positive one.
                            ulong start_sample = Convert.ToUInt64(Math.Abs(one_module.PreTriggerSeconds * one_module.SampleRateHz + 1));
                            // When the pre-trigger span reaches back to or past sample zero,
                            // StartRecordSampleNumber stays 0 and the subtraction below cannot
                            // wrap the unsigned value.
                            if (start_sample < triggerSampleNr)
                                one_module.StartRecordSampleNumber = triggerSampleNr - start_sample;
                        }
                        progress.Step();

                        for (int channel = 0; channel < one_module.Channels.Length; channel++)
                        {
                            DASChannel one_channel = one_module.Channels[channel];

                            one_channel.OwningModule = one_module;

                            one_channel.EventStartTime = start;

                            // Level-trigger values are indexed by a running count that goes up
                            // once per channel across all modules, not once per module. Any index
                            // past the end of the device array falls back to 0 or false.
                            if (ltt0as == null)
                                one_channel.LevelTriggerT0AdjustmentSamples = 0;
                            else if (das_channel_index < ltt0as.Length)
                                one_channel.LevelTriggerT0AdjustmentSamples = ltt0as[das_channel_index];
                            else
                                one_channel.LevelTriggerT0AdjustmentSamples = 0;

                            if (ltSeen == null)
                                one_channel.LevelTriggerSeen = false;
                            else if (das_channel_index < ltSeen.Length)
                                one_channel.LevelTriggerSeen = ltSeen[das_channel_index];
                            else
                                one_channel.LevelTriggerSeen = false;

                            ++das_channel_index;
                            progress.Step();
                        }

                        one_event_info.Modules[modules] = one_module;
                    }

                    if (0 > dlap.EventIndex)
                    {
                        return_info.Events[events] = one_event_info;
                    }
                    else
                    {
                        // In single-event mode the new breakdown replaces that slot of the
                        // EventInfo report already held, so a full query must have filled
                        // EventInfo first.
                        EventInfo.Events[events] = one_event_info;
                    }
                }
                if (0 > dlap.EventIndex)
                {
                    EventInfo = return_info;
                }
                dlap.Success();
            }
            catch (CanceledException)
            {
                dlap.Cancel();
            }
            catch (Exception ex)
            {
                dlap.Error(ex.Message, ex);
            }
        }

        void IDownloadActions.SetTriggerSampleNumbers(ServiceCallback callback, object userData)
        {
            SliceServiceAsyncInfo info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.SetTriggerSampleNumbers", new WaitCallback(AsyncSetTriggerSampleNumbers), info);
        }

        private void AsyncSetTriggerSampleNumbers(object asyncInfo)
        {
            SliceServiceAsyncInfo info = asyncInfo as SliceServiceAsyncInfo;
            try
            {
                // Event 0 must have at least one module before anything is written. Later events
                // that have no modules or no trigger numbers are skipped without error.
                if ((EventInfo == null) ||
                    (EventInfo.Events == null) || (EventInfo.Events.Length == 0) ||
                    (EventInfo.Events[0].Modules == null) || (EventInfo.Events[0].Modules.Length == 0))
                {
                    info.Error("SetTriggerSampleNumbers: EventInfo, Events or Modules are null or empty");
                    return;
                }

                ConfigAttributes att = GetConfigAttributes(this);
                for (int i = 0; i < EventInfo.Events.Length; ++i)
                {
                    if ((EventInfo.Events[i].Modules != null) &&
                        (EventInfo.Events[i].Modules.Length > 0) &&
                        (EventInfo.Events[i].Modules[0].TriggerSampleNumbers.Length > 0))
                    {
                        // Only the first module's first trigger sample number is written back for
                        // each event, since the device keeps one trigger sample number per event.
                        att.SetEventTriggerSampleNumber(i, EventInfo.Events[i].Modules[0].TriggerSampleNumbers[0]);
                    }
                }

                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }
    }
}
