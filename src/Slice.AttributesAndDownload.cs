using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Connection;
using static RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// This class contians common members associated with central control
    /// units in the SLICE hardware platform.
    /// </summary>
    public partial class Slice<T> : Communication.Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload,
        IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization,
        IConfigurationActions, IDiagnosticsActions, ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions
        where T : Connection.IConnection, new()
    {
        int[] GetLevelTriggerQualificationSamples()
        {
            try
            {
                QueryArmAttribute query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.NumLevelTriggerQualificationSamples };
                query.SyncExecute();
                return query.Value as int[];
            }
            catch (Exception e)
            {
                throw new ApplicationException("encountered problem getting number of level trigger qualification samples from hardware", e);
            }
        }

        bool[] GetLevelTriggerSeen()
        {
            try
            {
                QueryArmAttribute query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerSeenFlags };
                query.SyncExecute();
                return query.Value as bool[];
            }
            catch (Exception e)
            {
                throw new ApplicationException("encountered problem getting \"level trigger seen\" condition from hardware", e);
            }
        }

        int?[] GetLevelTriggerT0AdjustmentSamples()
        {
            try
            {
                QueryArmAttribute query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerT0AdjustmentSamples };
                query.SyncExecute();
                int?[] receivedLevelTriggerT0AdjustmentSamples = query.Value as int?[];
                // Adjustments are reported only for channels whose level trigger fired. A channel
                // that did not fire gets null, even if the hardware sent a value for it. The flag
                // array must be at least as long as the adjustment array.
                bool[] seen = GetLevelTriggerSeen();
                int?[] returnValue = new int?[receivedLevelTriggerT0AdjustmentSamples.Length];
                for (int ch = 0; ch < returnValue.Length; ++ch)
                {
                    returnValue[ch] = (seen[ch])
                        ? receivedLevelTriggerT0AdjustmentSamples[ch]
                        : (int?)null;
                }
                return returnValue;
            }
            catch (Exception e)
            {
                throw new ApplicationException("encountered problem getting number of level trigger T0 adjustment samples from hardware", e);
            }
        }

        void ConfigureRange(float[] ranges)
        {
            SetArmAttribute armAttrib = new SetArmAttribute(this);
            armAttrib.SetValue(ArmAndEventAttributes.Ranges, ranges, true);
            armAttrib.SyncExecute();
        }

        void ConfigureBridge(byte[] bridgeModeArray)
        {
            SetArmAttribute armAttrib = new SetArmAttribute(this);
            armAttrib.SetValue(ArmAndEventAttributes.BridgeModes, bridgeModeArray, true);
            armAttrib.SyncExecute();
        }

        void ConfigureBridgeResistance(ushort[] BridgeResistanceArray)
        {
            SetArmAttribute armAttrib = new SetArmAttribute(this);
            armAttrib.SetValue(ArmAndEventAttributes.BridgeResistance, BridgeResistanceArray, true);
            armAttrib.SyncExecute();
        }

        LevelTriggers GetLevelTriggers()
        {
            try
            {
                LevelTriggers returnValue = new LevelTriggers();

                // On units without SetLevelTriggerInfo all four arrays come back null and no query
                // is sent. Callers must check for null before indexing.
                if (this.IsCommandSupported(Commands.SetLevelTriggerInfo))
                {
                    QueryArmAttribute query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerEnableTriggerBelowLower };
                    query.SyncExecute();
                    returnValue.enableLowerTriggerThreshold = query.Value as bool[];

                    query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerEnableTriggerAboveUpper };
                    query.SyncExecute();
                    returnValue.enableUpperTriggerThreshold = query.Value as bool[];

                    query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerLowerThreshold };
                    query.SyncExecute();
                    returnValue.lowerTriggerThreshold = query.Value as float[];

                    query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.LevelTriggerUpperThreshold };
                    query.SyncExecute();
                    returnValue.upperTriggerThreshold = query.Value as float[];
                }
                else
                {
                    returnValue.enableLowerTriggerThreshold = null;
                    returnValue.enableUpperTriggerThreshold = null;
                    returnValue.lowerTriggerThreshold = null;
                    returnValue.upperTriggerThreshold = null;
                }
                return returnValue;
            }
            catch (Exception e)
            {
                throw new ApplicationException("encountered problem getting level triggers", e);
            }
        }

        /// <summary>
        /// Returns the configured channel scale (LSB value for one data 
        /// sample).
        /// </summary>
        protected float[] GetScaleFactors()
        {
            var query = new QueryArmAttribute(this) { Key = ArmAndEventAttributes.Scalings };
            query.SyncExecute();
            return query.Value as float[];
        }

        UInt32 SampleRate
        {
            get
            {
                UInt32 val;
                GetArmAttribute(ArmAndEventAttributes.SampleRate, out val);
                return val;
            }
            set { SetArmAttribute(ArmAndEventAttributes.SampleRate, value); }
        }

        float AAFilter
        {
            get
            {
                float val;
                GetArmAttribute(ArmAndEventAttributes.AAFilter, out val);
                return val;
            }
            set { SetArmAttribute(ArmAndEventAttributes.AAFilter, value); }
        }

        /// <summary>
        /// Returns/sets the test ID in the Device.
        /// </summary>
        protected string TestID
        {
            get {
                string returnstring;
                this.GetArmAttribute(ArmAndEventAttributes.TestId, out returnstring);
                // Hack - Slice doesn't always return the same thing when this is called, so override it with the original value if it exists.
                try
                {
                    // The cached configuration value replaces whatever the device returned
                    // whenever it can be read. If reading the cache throws, the device value is
                    // kept.
                    returnstring = ConfigData.TestID;
                }
                catch (Exception)
                {
                }
                return returnstring;
            }
            set
            {
                // The device is written first. If that write throws, the cache is never updated.
                this.SetArmAttribute(ArmAndEventAttributes.TestId, value);
                try
                {
                    // The cache is updated after a successful device write so that later reads
                    // return this value. A failure here is ignored.
                    ConfigData.TestID = value;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns/sets the test description in the Device.
        /// </summary>
        protected string TestDescription
        {
            get
            {
                string val;
                GetArmAttribute(ArmAndEventAttributes.TestDescription, out val);
                // Hack - Slice doesn't always return the same thing eache time this is called, so override it with the original value if it exists.
                try
                {
                    // As with TestID, the cached description takes precedence over the device
                    // reply, and the device value is used only when reading the cache throws.
                    val = ConfigData.Description;
                }
                catch (Exception)
                {
                }
                return val;
            }
            set
            {
                SetArmAttribute(ArmAndEventAttributes.TestDescription, value);
                try
                {
                    // The cache is updated after a successful device write, and a failure here is
                    // ignored.
                    ConfigData.Description = value;
                }
                catch (Exception)
                {
                }
            }
        }

        ulong PreTriggerSamples
        {
            get
            {
                ulong val;
                GetArmAttribute(ArmAndEventAttributes.PreTriggerSamples, out val);
                return val;
            }
            set { SetArmAttribute(ArmAndEventAttributes.PreTriggerSamples, value); }
        }

        ulong PostTriggerSamples
        {
            get
            {
                ulong val;
                GetArmAttribute(ArmAndEventAttributes.PostTriggerSamples, out val);
                return val;
            }
            set { SetArmAttribute(ArmAndEventAttributes.PostTriggerSamples, value); }
        }

        RecordingMode TestType
        {
            get
            {
                RecordingMode val;
                GetArmAttribute(ArmAndEventAttributes.TestType, out val);
                return val;
            }
            set { SetArmAttribute(ArmAndEventAttributes.TestType, value); }
        }

        /// <summary>
        /// A convenient wrapper around ThreadPool.QueueUserWorkItem for
        /// Slice-based commands that depend on an established connection.
        /// Throws if the device is not connected or the work item could
        /// not be queued.
        /// </summary>
        public void LaunchAsyncWorker(string Invoker, WaitCallback cb, Object asyncInfo)
        {
            // Checked before queuing so a call without a connection fails on the caller's thread
            // instead of inside the worker.
            if (!this.Connected)
                throw new NotConnectedException(String.Format(Strings.Slice_LaunchAsyncWorker_Err1, Invoker));

            // QueueUserWorkItem returns false rather than throwing when it cannot queue, so the
            // result has to be checked here.
            if (false == ThreadPool.QueueUserWorkItem(cb, asyncInfo))
                throw new Exception(String.Format(Strings.Slice_LaunchAsyncWorker_Err2, Invoker));
        }

        /// <summary>
        /// Determines if this instance is equal to another.  This
        /// overridden method is used by the IList.IndexOf() method.
        /// </summary>
        /// <remarks>
        /// Compatible SLICE-6 Devices only.  The serial numbers
        /// determine equality.
        /// </remarks>
        public override bool Equals(Object right)
        {
            if (right == null)
                return false;

            if (this == right)
                return true;

            Slice<T> info = right as Slice<T>;
            if (null == info)
                return false;

            // NULL for SerialNumber indicates an unknown
            // or unavailable value, so cannot determine
            // equality based on a NULL value.
            if (string.IsNullOrEmpty(SerialNumber))
                return false;

            if (string.IsNullOrEmpty(info.SerialNumber))
                return false;

            return (SerialNumber == info.SerialNumber);
        }

        /// <summary>
        /// Overriding methods for testing two objects for equality should
        /// also override the class's GetHashCode() method.
        /// </summary>
        public override int GetHashCode()
        {
            // Null and empty serial numbers both hash to 0; Equals tells such instances apart by
            // reference only.
            return (string.IsNullOrEmpty(SerialNumber)) ? 0 : SerialNumber.GetHashCode();
        }

        /// <summary>
        /// Standard DAS Communication property.
        /// <br>
        /// Note: This base class does not have any way to respond to this
        /// request.
        /// </br>
        /// </summary>
        public virtual DateTime SystemBaseTime
        {
            get
            {
                // MinValue stands for a base time this class cannot report.
                var date = new DateTime(System.DateTime.MinValue.Ticks);
                return date;
            }
        }

        /// <summary>
        /// Indicates whether the current device supports time
        /// synchronization. (via the GPS receiver or some other
        /// means)
        /// <br>
        /// Note: This base class does not have any way to respond to this
        /// request.
        /// </br>
        /// </summary>
        public virtual bool SupportsTimeSynchronization
        {
            get
            {
                return (false);
            }
        }

        /// <summary>
        /// Overridable method that determins if device has a bandwidth
        /// limitation depending on the recorded range of a DAS Channel.
        ///  The base consrtuctor will always return false, so if the
        /// device actually has the limitation, it will continue to behave
        /// as if the limitation is not there.  Devices capable of issueing
        /// the limitation will overridde this to return true.
        /// <br>
        /// Note: This base class does not have any way to respond to this
        /// request.
        /// </br>
        /// </summary>
        public virtual bool RangeBandwidthLimited
        {
            get { return (false); }
        }

        /// <summary>
        /// Overridable method that determines if the diagnostic command
        /// must run at a max rate based on the sample rate of the device.
        ///  The base constructor will always return false.  If it were
        /// necessary for a device class to prevent the user from attempting
        /// getting diagnostic response faster than the device is capable of
        /// producing, that subclass will override this to return true.
        /// </summary>
        public virtual bool RequireDiagnosticRateMatchSampleRate()
        {
            return (false);
        }

        #region IDownloadActions

        /// <summary>
        /// Public Set Event Info to the Device method.
        /// <br>
        /// Call GetConfiguration First!
        /// </br>
        /// </summary>
        /// <param name="eventIndex">Each internal test configuration is has
        /// a numeric reference.  Current event info has an event index of
        /// zero.</param>
        /// <param name="id">Test ID.  Must be null-terminated string less
        /// than 64 characters.  10 characters or less is recommended.</param>
        /// <param name="guid">A number suitable for identifying the test</param>
        /// <param name="totalSamples">For defining a post-trigger recording
        /// time based on the Sample Rate.</param>
        /// <param name="triggerSamples">For defining a pre-trigger recording
        /// time.  The values in the array need to be equal (though there is
        /// no checking for this.  It is the responsibility of the calling
        /// class)</param>
        /// <param name="startRecordSample">Where to start recording.</param>
        /// <param name="callback">The class's SignalNotification delegate.
        /// Signals the completion of this asynchronous method.</param>
        /// <param name="userData">Object handed back to the caller in the
        /// completion delegate.  Useful for having meaningful completion
        /// notification.</param>
        void IDownloadActions.SetEventInfo(
            int eventIndex, string id, Guid guid, ulong totalSamples,
            ulong[] triggerSamples, ulong startRecordSample, ServiceCallback callback,
            Object userData)

        {
            SliceSetEventInfoAsync asyncInfo = new SliceSetEventInfoAsync(
                callback, userData, eventIndex, startRecordSample,
                totalSamples, triggerSamples, guid, id);

            LaunchAsyncWorker("Slice.SetEventInfo", new WaitCallback(AsyncSetEventInfo), asyncInfo);

            return;
        }

        void AsyncSetEventInfo(Object asyncInfo)
        {
            SliceSetEventInfoAsync info = asyncInfo as SliceSetEventInfoAsync;
            try
            {
                if (!String.IsNullOrEmpty(info.Id))
                {
                    // Convert.ToUInt16 throws OverflowException for an event index that is
                    // negative or above 65535. That exception is reported through info.Error like
                    // any other failure.
                    var idCmd = new SetEventAttribute(this) { EventNumber = Convert.ToUInt16(info.EventIndex) };
                    idCmd.SetValue(ArmAndEventAttributes.TestId, info.Id.ToCharArray(), true);
                    idCmd.SyncExecute();
                }

                if (Guid.Empty != info.Guid)
                {
                    var guidCmd = new SetEventAttribute(this);
                    guidCmd.SetValue(ArmAndEventAttributes.TestGuid, info.Guid.ToString(), true);
                    guidCmd.EventNumber = Convert.ToUInt16(info.EventIndex);
                    guidCmd.SyncExecute();
                }

                // UInt64.MaxValue marks this field as not supplied and skips the write. Each of
                // the five attributes is written only when its value was given.
                if (UInt64.MaxValue != info.StartRecordSample)
                {
                    var startRecordCmd = new SetEventAttribute(this) { EventNumber = Convert.ToUInt16(info.EventIndex) };
                    startRecordCmd.SetValue(ArmAndEventAttributes.StartRecordSample, info.StartRecordSample, true);
                    startRecordCmd.SyncExecute();
                }

                if (UInt64.MaxValue != info.TotalSamples)
                {
                    var postTriggerSampleCmd = new SetEventAttribute(this) { EventNumber = Convert.ToUInt16(info.EventIndex) };
                    postTriggerSampleCmd.SetValue(ArmAndEventAttributes.PostTriggerSamples, info.TotalSamples, true);
                    postTriggerSampleCmd.SyncExecute();
                }

                if (info.TriggerSamples != null)
                {
                    var preTriggerSampleCmd = new SetEventAttribute(this) { EventNumber = Convert.ToUInt16(info.EventIndex) };
                    // Only the first element is sent as the pre-trigger count. The caller must
                    // pass an array whose entries are all equal and that has at least one element.
                    preTriggerSampleCmd.SetValue(ArmAndEventAttributes.PreTriggerSamples, info.TriggerSamples[0], true);
                    preTriggerSampleCmd.SyncExecute();
                }
            }
            catch (Exception e)
            {
                // The first failing write stops the sequence, and any attribute already written
                // stays on the device. Only one of Error or Success reaches the caller.
                info.Error("Failed to set event info", e);
                return;
            }

            info.Success();
            return;
        }

        /// <summary>
        /// Gets max allowed overall sample rate for the device.
        /// </summary>
        public virtual UInt32 MaxSampleRate()
        {
            // The overall limit is 120000 shared out by integer division across modules. For
            // example, with 7 modules the limit is 17142. With no modules the full 120000 is
            // allowed.
            var chs = DASInfo.Modules.Length;
            if (chs <= 0)
            {
                return 120000U;
            }
            return Convert.ToUInt32(120000 / chs);
        }

        void IDownloadActions.Download(ServiceCallback callback, Object userData)
        {
            if (!this.Connected)
                throw new Exception(Strings.Slice_Download_Err1);

            // A SamplesToSkip of 0 or 1 means every sample is wanted, so the block download path
            // is used. Values of 2 or more take the one-sample-per-step path.
            if (this.WhatToDownload.SamplesToSkip < 2)
            {
                SliceDownloadState state = new SliceDownloadState(callback, userData, this.WhatToDownload);
                // This path queues the work directly and skips the connection check in
                // LaunchAsyncWorker, so it relies on the Connected test made at the top of the
                // method.
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.ExtraDownloadStart), state);
            }
            else
            {
                SliceDownloadState state = new SliceDownloadState(callback, userData, this.WhatToDownload);
                LaunchAsyncWorker("Slice.Download", new WaitCallback(this.DownloadSubSampled), state);
            }
            return;
        }

        protected void ExtraDownloadStart(object obj)
        {
            try
            {
                // Any exception that escapes here is shown in a message box and logged. The
                // state's callback is not told about it.
                DownloadEventStartCmd(obj as SliceDownloadState);
            }
            catch (Exception x)
            {
                DialogResult result = MessageBox.Show(Strings.SLICEDownloadExtraDownloadStartError + x.Message);
                APILogger.Log("MessageBox", Strings.SLICEDownloadExtraDownloadStartError, x, result);
            }
        }

        protected virtual QueryEventDataBase GetQueryEventData()
        {
            return new QueryEventData(this, Slice6ConnectionProps.maxSF);
        }

        protected virtual void DownloadEventStartCmd(SliceDownloadState state)
        {
            try
            {
                // The window is inclusive on both ends, so StartSample 100 and EndSample 199 give
                // 100 samples to fetch. The check returns without issuing a command once
                // everything has arrived.
                if (state.SamplesDownloaded < state.Request.EndSample - state.Request.StartSample + 1UL)
                {
                    state.DownloadCommand = GetQueryEventData();

                    state.DownloadCommand.LogCommands = false;
                    state.DownloadCommand.EventNumber = state.Request.EventNumber;
                    state.DownloadCommand.Channel = state.Request.DASChannelNumber;
                    // For a whole-event download the channel count is the sum over every module in
                    // that event. The callback sizes its per-channel arrays from
                    // ChannelsDownloaded, so this must be set before Execute.
                    if (state.Request.DASChannelNumber == (byte)DOWNLOAD.entireEvent)
                    {
                        state.DownloadCommand.ChannelsDownloaded = this.EventInfo.Events[state.Request.EventNumber].
                            Modules.Sum(module => module.NumberOfChannels());
                    }
                    state.DownloadCommand.LastSample = state.Request.EndSample;
                    // Each new command resumes right after the samples already received. With
                    // StartSample 100 and 250 samples downloaded, the next block starts at sample
                    // 350 and runs toward the same EndSample.
                    state.DownloadCommand.FirstSample = state.Request.StartSample + state.SamplesDownloaded;

                    state.DownloadCommand.Execute(this.DownloadEventCallback, state);
                }
                return;
            }
            catch (Communication.CanceledException)
            {
                state.Cancel();
            }
            catch (Exception exception)
            {
                state.Error(exception.Message, exception);
            }
            return;
        }

        /// <summary>
        /// Callback to allow an inherited class to pay attention to the
        /// command without requiring notification to the base command.
        /// </summary>
        protected CommandReceiveAction DownloadEventCallback(ICommandReport report)
        {
            SliceDownloadState state = report.CallbackObject as SliceDownloadState;
            try
            {
                if (report.Status == CommandStatus.Failed || report.Status == CommandStatus.ErrorInCommunications)
                {
                    state.Error(Strings.Slice_DownloadEventCallback_Err1);
                    return (CommandReceiveAction.Stop);
                }
                if (report.Status == CommandStatus.Canceled)
                {
                    state.Cancel();
                    return (CommandReceiveAction.Stop);
                }
                var query_event_data_report = (report as QueryEventDataReport);
                // Count comes from the command object, not the report, and it is added before the
                // data is copied. The progress and continuation checks below depend on this
                // running total.
                state.SamplesDownloaded += (UInt64)state.DownloadCommand.Count;
                // One array is made per downloaded channel. The report must hold at least
                // ChannelsDownloaded channel buffers.
                short[][] new_data = new short[state.DownloadCommand.ChannelsDownloaded][];

                for (int i = 0; i < state.DownloadCommand.ChannelsDownloaded; ++i)
                {
                    new_data[i] = query_event_data_report.data[i].ToArray();
                }

                state.NewData(new_data, 0UL);

                // Progress is capped at 1.0 because the last block can return more samples than
                // remain in the window, pushing SamplesDownloaded past the requested count.
                double percent = Math.Min(1.0, (double)state.SamplesDownloaded /
                    (double)(state.Request.EndSample - state.Request.StartSample + 1));
                state.Progress((int)(percent * 100.0));

                // Each reply asks for the next block from inside the callback, so the download is
                // a chain of commands rather than a loop. Success and the downloaded flag are set
                // only after the final block.
                if (state.SamplesDownloaded < state.Request.EndSample - state.Request.StartSample + 1UL)
                {
                    this.DownloadEventStartCmd(state);
                }
                else
                {
                    // The event is marked as downloaded only after every sample in the window has
                    // been received.
                    GetConfigAttributes(this).SetEventDownloaded(state.Request.EventNumber, 1U);
                    state.Success();
                }
                return (CommandReceiveAction.Stop);
            }
            catch (Communication.CanceledException)
            {
                state.Cancel();
            }
            catch (Exception exception)
            {
                state.Error(exception.Message, exception);
            }
            return (CommandReceiveAction.Stop);
        }

        private void DownloadSubSampled(Object asyncInfo)
        {
            SliceDownloadState state = asyncInfo as SliceDownloadState;
            try
            {
                int chs = this.EventInfo.Events[this.WhatToDownload.EventNumber].Modules
                 .Sum(module => module.NumberOfChannels());

                // Integer division drops any leftover that would not fill a whole step. For
                // example, a window of 1000 samples with SamplesToSkip 3 gives 333 output points
                // per channel.
                UInt64 samples = (this.WhatToDownload.EndSample - this.WhatToDownload.StartSample + 1UL) /
                    this.WhatToDownload.SamplesToSkip;
                var newData = new short[chs][];

                for (int ch = 0; ch < chs; ch++)
                {
                    newData[ch] = new short[samples];
                }

                int q = 0;
                // The loop ends at whichever comes first: EndSample itself (the test is strictly
                // less than) or a full output buffer. If EndSample is reached first, the trailing
                // entries keep their default value of zero.
                for (UInt64 sample = this.WhatToDownload.StartSample;
                    sample < this.WhatToDownload.EndSample && (UInt64)q < samples;
                    sample += this.WhatToDownload.SamplesToSkip)
                {
                    // Each thinned point costs one synchronous round trip for a single sample
                    // across all channels. The time taken therefore grows with the number of
                    // output points, not with the window length.
                    var data = GetSingleSample(this.WhatToDownload.EventNumber, chs, sample);

                    for (int t = 0; t < chs; ++t)
                    {
                        newData[t][q] = data[t][0];
                    }

                    q++;

                    double percent = Math.Min(1.0, (double)q / (double)samples);
                    state.Progress((int)(percent * 100.0));

                    // Pumps the message queue between single-sample queries. This lets progress
                    // and cancel reporting be handled while the loop runs on a pool thread.
                    Application.DoEvents();
                }

                // The thinned data is delivered once, after all points are read. A cancel or error
                // partway through throws away everything collected so far.
                state.NewData(newData, 0UL);
                state.Success();
                return;
            }
            catch (Communication.CanceledException)
            {
                state.Cancel();
            }
            catch (Exception exception)
            {
                state.Error(exception.Message, exception);
            }
            return;
        }

        private short[][] GetSingleSample(ushort eventNumber, int numberOfChannels, UInt64 sampleNumber)
        {
            QueryEventDataBase qedb = GetQueryEventData();
            qedb.LogCommands = false;
            qedb.EventNumber = eventNumber;
            qedb.Channel = (byte)DOWNLOAD.entireEvent;
            qedb.ChannelsDownloaded = numberOfChannels;
            qedb.FirstSample = sampleNumber;
            qedb.LastSample = sampleNumber;
            qedb.SyncExecute();

            var returnValue = new short[numberOfChannels][];
            for (int i = 0; i < numberOfChannels; ++i)
            {
                qedb.GetChannelData(i, out returnValue[i]);
            }

            return (returnValue);
        }

        /// <summary>
        /// Overridable check whether the given anti-alias filter rate is
        /// acceptable.  The base class accepts every rate.
        /// </summary>
        public virtual bool CheckAAF(float rate)
        {
            return true;
        }

        /// <summary>
        /// Issues request to the Device to check the flag indicating whether or
        /// not a single event index has data stored from a prior run.
        /// <br>
        /// There is a member in the class to store the calling class's callback
        /// </br>
        /// <br>
        /// Any exception to this command throws an Application Exception to
        /// the calling class.
        /// </br>
        /// </summary>
        /// <param name="callback">Calling object's callback.  This object
        /// is notified through this mechanism that the new command was
        /// successful or not.</param>
        /// <param name="userData">Data necesssary for the calling class to
        /// set up before executing this command.  This property is returned
        /// to the calling object when its callback is called.</param>
        /// <param name="eventIndex">Event number (zero-based).</param>
        void IDownloadActions.QueryDownload(ServiceCallback callback, Object userData, int eventIndex)
        {
            QueryDownloadAsyncInfo info = new QueryDownloadAsyncInfo(callback, userData, eventIndex);

            this.LaunchAsyncWorker("Slice.QueryDownload",
                new WaitCallback(this.AsyncQueryDownload), info);

            return;
        }

        /// <summary>
        /// The device allows specifying configuration information from the current
        /// DAS Configuration.  In slice, this will be the Event Info to specify whether
        /// the number of channels in the DAS Config changes.
        /// </summary>
        /// <param name="eventIdx"></param>
        /// <returns></returns>
        public string GetEventConfigString(Int32 eventIdx)
        {
            try
            {
                return GetConfigAttributes(this).RetrieveEventXMLConfig(eventIdx, null);
            }
            catch 
            {
                // Any failure while reading the stored XML is turned into an empty string, so
                // callers cannot tell a failed read from an empty configuration.
                return String.Empty;
            }
        }
        #endregion IDownloadActions
    }
}
