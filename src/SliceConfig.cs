/*
 * Defines the state objects that asynchronous Slice operations carry and use to report back to a
 * ServiceCallback. SliceServiceAsyncInfo keeps the callback and user data, and its Error,
 * Progress, NewData, Success and Cancel methods each build a ServiceCallbackData with the matching
 * status and the same UserData before invoking the callback. Exceptions thrown by the callback are
 * caught, shown in a MessageBox and logged, so they never reach the operation that is reporting.
 * The derived classes add the parameters that a particular operation needs: an event-config flag,
 * event placement and trigger data, or a module and channel.
 */
namespace RALMEDEX.DASLib.Service
{
    using System;
    using System.Xml.Serialization;
    using System.Windows.Forms;

    using RALMEDEX.DAS.Concepts;
    using RALMEDEX.DAS.Concepts.Test.Module;
    using RALMEDEX.DASLib.Command.SLICE;
    using RALMEDEX.DASLib.Communication;
    using static RALMEDEX.DASLib.Communication.ProtocolLimited;
    using RALMEDEX.DASLib.Connection;
    using RALMEDEX.Utilities;

    using IConnection = RALMEDEX.DASLib.Connection.IConnection;
    using ICommunication = RALMEDEX.DASLib.Communication.ICommunication;

    using RALMEDEX.DASLib.Command.Ribeye;
    using RALMEDEX.DASLib.Command;
    using RALMEDEX.DASLib.DASResource;
    using RALMEDEX.Utilities.Logging;
    using System.Runtime.CompilerServices;

    partial class Slice<T>
    {
        /// <summary>
        /// Groups four arrays of threshold enables and values; nothing in this class checks that
        /// their lengths match.
        /// </summary>
        private class LevelTriggers
        {
            public bool[] enableLowerTriggerThreshold { get; set; }

            public bool[] enableUpperTriggerThreshold { get; set; }

            public float[] lowerTriggerThreshold { get; set; }

            public float[] upperTriggerThreshold { get; set; }
        }

        /// <summary>
        /// Base state for an asynchronous call; every report method passes the stored userData back
        /// so the caller can match callbacks to requests.
        /// </summary>
        public class SliceServiceAsyncInfo
        {
            public ServiceCallback callback { get; set; }
            public object userData { get; set; }
            /// <summary>
            /// Never set in this class; it is left for the operation to fill in.
            /// </summary>
            public object functionData { get; set; }

            public SliceServiceAsyncInfo(ServiceCallback _callback, object _userData)
            {
                callback = _callback;
                userData = _userData;
            }
            /// <summary>
            /// ErrorException may be null, as it is when the single-argument overload is used.
            /// </summary>
            public void Error(string msg, Exception ex)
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
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    // The message box runs on whichever thread made the report, and that thread
                    // waits until it is dismissed.
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoError, exxx, dlgRes);
                }
            }
            public void Error(string msg)
            {
                this.Error(msg, null);
            }
            /// <summary>
            /// Passes the value through unchanged; QueryDownloadProgress is one caller that keeps
            /// it within 0 to 100.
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
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoProgressError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoProgressError, exxx, dlgRes);
                }
            }
            /// <summary>
            /// Pairs blocks of sample data with their sample numbers so both can travel as a single
            /// object argument.
            /// </summary>
            public class NewDataData
            {
                public short[][][] datas { get; set; }
                public ulong[] samplenumbers { get; set; }

                public NewDataData(Int16[][][] data, ulong[] sns)
                {
                    datas = data;
                    samplenumbers = sns;
                }
            }

            /// <summary>
            /// Takes an object parameter so it can be passed where a single-object callback is
            /// expected.
            /// </summary>
            public void NewData(object obj)
            {
                // The unpacking happens before the try, so an obj that is not a NewDataData throws
                // a NullReferenceException to the caller instead of reaching the message box.
                NewDataData d = obj as NewDataData;
                short[][][] datas = d.datas;
                ulong[] samplenumbers = d.samplenumbers;
                try
                {
                    ServiceCallbackData data = new ServiceCallbackData();
                    data.Status = ServiceCallbackData.CallbackStatus.NewData;
                    data.ProgressValue = 0;
                    data.UserData = userData;
                    int numDatas = datas.Length;
                    // Adds pairs only up to the shorter of the two arrays; for example, 3 data
                    // blocks with 2 sample numbers add 2 entries, and the whole batch goes out in
                    // one callback.
                    for (int i = 0; i < numDatas && i < samplenumbers.Length; ++i)
                    {
                        data.AddSampleData(datas[i], samplenumbers[i]);
                    }
                    callback(data);
                }
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoNewDataError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoNewDataError, exxx, dlgRes);
                }
            }

            /// <summary>
            /// Sends one block with its starting sample number in a single NewData callback.
            /// </summary>
            public void NewData(short[][] data, ulong samplenumber)
            {
                try
                {
                    ServiceCallbackData cbData = new ServiceCallbackData();
                    cbData.Status = ServiceCallbackData.CallbackStatus.NewData;
                    cbData.ProgressValue = 0;
                    cbData.UserData = userData;
                    cbData.AddSampleData(data, samplenumber);
                    callback(cbData);
                }
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoNewDataError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoNewDataError, exxx, dlgRes);
                }
            }
            /// <summary>
            /// The Success report sets no ProgressValue, unlike NewData and Cancel, which set it to
            /// 0.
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
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoSuccessError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoSuccessError, exxx, dlgRes);
                }
            }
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
                catch (Exception exxx)
                {   //Show a message box, logically, this shouldn't happen
                    var dlgRes = MessageBox.Show(DASResource.Strings.SLICEAsyncInfoCancelError + exxx.Message);
                    APILogger.Log("MessageBox", DASResource.Strings.SLICEAsyncInfoCancelError, exxx, dlgRes);
                }
            }
        }

        public class SliceConfigServiceAsyncInfo : SliceServiceAsyncInfo
        {
            /// <summary>
            /// The eventConfig flag marks whether the request targets event configuration; this
            /// class only stores it.
            /// </summary>
            public SliceConfigServiceAsyncInfo(ServiceCallback callback, object userData, bool eventConfig)
                : base(callback, userData)
            {
                this.EventConfig = eventConfig;
            }

            private bool _bEventConfig;
            public bool EventConfig { get { return _bEventConfig; } set { _bEventConfig = value; } }

        }

        public class SliceSetEventInfoAsync : SliceServiceAsyncInfo
        {
            public string Id { get; set; }
            public Guid Guid { get; set; }
            public int EventIndex { get; set; }
            public UInt64 StartRecordSample { get; set; }
            public UInt64 TotalSamples { get; set; }
            public ulong[] TriggerSamples { get; set; }
            /// <summary>
            /// Stores the references it is given; the triggerSamples array is not copied, so later
            /// changes by the caller are visible here.
            /// </summary>
            public SliceSetEventInfoAsync(ServiceCallback callback, object userData, int eventIndex, UInt64 startRecordSample, UInt64 totalSamples, ulong[] triggerSamples, Guid guid, string id )
                : base(callback, userData)
            {
                this.EventIndex = eventIndex;
                this.StartRecordSample = startRecordSample;
                this.TriggerSamples = triggerSamples;
                this.TotalSamples = totalSamples;
                this.Id = id;
                this.Guid = guid;
            }
        }

        /// <summary>
        /// Carries the module and channel whose ID is being updated alongside the base callback
        /// state.
        /// </summary>
        internal class UpdateIdAsyncInfo : SliceServiceAsyncInfo
        {
            public UpdateIdAsyncInfo(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
                : base(callback, userData)
            {
                this.Module = module;
                this.Channel = channel;
            }

            public DASModule Module { get; set; }
            public DASChannel Channel { get; set; }
        }
    }
}
