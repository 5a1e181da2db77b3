using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib;
using RALMEDEX.Utilities.Logging;
using System.Windows.Forms;
using RALMEDEX.Utilities;
using RALMEDEX.DASLib.Command;
using System.Diagnostics;
using DCIConvertExceptionCode = RALMEDEX.DASLib.DASResource.Strings;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// base class for all services
    /// </summary>
    public abstract class ServiceBase : IDisposable
    {
        #region additional types
        /// <summary>
        /// exception, to be thrown by ServiceLocking.SetUnitsBusy if the service fails to start.
        /// </summary>
        [Serializable]
        public class ServiceStartException : ApplicationException
        {
            /// <summary>
            /// this is true if one or more units that this start had already
            /// started are still running.
            /// </summary>
            public bool ServicesAreRunning { get; set;  }

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="ex">ex The exception to wrap</param>
            ///  <param name="_running">_running is true if one or more units that this start had already started are still running.</param>
            public ServiceStartException( Exception ex, bool _running ) : base( "A unit failed to start", ex )
            {
                ServicesAreRunning = _running;
            }
        } //end ServiceStartException

        /// <summary>
        /// object that exists wholely for our service to call back in to the 
        /// caller of our service and let the caller know our progress.
        /// </summary>
        public class CallbackData
        {
            /// <summary>
            /// enumeration indicating the overall status of callbacks
            /// </summary>
            public enum CallbackStatus
            {
                /// <summary>
                /// This callback will contain a new progress value
                /// </summary>
                Progress,

                /// <summary>
                /// This callback will contain new, acquired data
                /// </summary>
                NewData,

                /// <summary>
                /// This is the callback saying we're done, all units are finished
                /// </summary>
                AllFinished,

                /// <summary>
                /// The provided unit succeeded in whatever the calling service was
                /// setup to do
                /// </summary>
                Success,

                /// <summary>
                /// The provided unit failed in whatever the calling service was setup
                /// to do
                /// </summary>
                Failure,

                /// <summary>
                /// This callback will contain Cancel
                /// </summary>
                Canceled
            } //CallbackStatus

            /// <summary>
            /// Indicates the overall status of the callback
            /// </summary>
            public CallbackStatus Status { get; set; }

            /// <summary>
            /// Identifies the unit that the service is working on
            /// This may be null if the service is supposed to have more than one
            /// target unit
            /// </summary>
            public IDASCommunication Target { get; set; }

            /// <summary>
            /// Gets or sets a mes sg to be associated in the case of error results.
            /// </summary>
            public string ErrorMessage { get; set; }

            /// <summary>
            /// this might contain an exception if this is an error callback due to an
            /// exception being raise
            /// </summary>
            public Exception ErrorException { get; set; }

            /// <summary>
            /// Gets or sets the progress value. between 0 and 100;
            /// </summary>
            public int ProgressValue { get; set; }

            /// <summary>
            /// Gets or sets the user data.
            /// </summary>
            public object UserData { get; set; }

            /// <summary>
            /// Gets or sets the data.
            /// </summary>
            public SampleData[] Data { get; set; }

            /// <summary>
            /// constructor
            /// </summary>
            public CallbackData()
            {
                Status = CallbackStatus.Failure;
                Target = null;
                ErrorMessage = string.Empty;
                ErrorException = null;
                // Default progress is 100 and default status is Failure. Callbacks that set
                // neither field still read as complete and failed.
                ProgressValue = 100;
                UserData = null;
                Data = null;
            } //constructor
        };//end class CallbackData

        /// <summary>
        /// glue object carrying the user's callback and user object, along with an
        /// event signalling that the service is available
        /// </summary>
        protected class ServiceGlueClass
        {
            public object UserObject { get; set; }
            public Callback UserCallback { get; set; }
            public ManualResetEvent availableEvent { get; set; }

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="_UserCallback">_UserCallback the user's callback</param>
            /// <param name="_UserObject">_UserObject the user's object</param>
            public ServiceGlueClass(Callback _UserCallback, object _UserObject)
            {
                UserObject = _UserObject;
                UserCallback = _UserCallback;
                availableEvent = new ManualResetEvent(false);
            }
        } //end ServiceGlueClass

        #endregion additional types

        /// <summary>
        /// Get a stirng indicating the name of this service
        /// </summary>
        /// <returns>The name of this service</returns>
        public abstract string ServiceName();

        /// <summary>
        /// time at which the service was started
        /// </summary>
        private DateTime _serviceStart = DateTime.MinValue;

        /// <summary>
        /// lock for MyCallback
        /// </summary>
        private readonly object MyCallbackLock = new object();

        #region ProgressCallbacks
        /// <summary>
        /// Callbacks used to return progress or service status
        /// </summary>
        /// <param name="data">data Data being returned to the caller</param>
        public delegate void Callback( CallbackData data );
        #endregion ProgressCallbacks

        public event ServiceBaseEventHandler ServiceAvailable;
        public delegate void ServiceBaseEventHandler(object sender, CallbackData data);

        /// <summary>
        /// This is the actual callback provided to each unit to be watching
        /// for and in-turn providing the actual user callbacks to the caller
        /// </summary>
        /// <param name="data">data Data provided the the callback</param>
        internal virtual void MyCallback( ServiceCallbackData data )
        {
            // Unit callbacks are handled one at a time, so per-unit callbacks, the AllFinished
            // callback and the release of the lock never interleave between units.
            lock( MyCallbackLock )
            {
                // UserData must be the ServiceBaseCallbackData that SetUnitsBusy passed to the
                // unit's start call.
                ServiceBaseCallbackData sbcb = data.UserData as ServiceBaseCallbackData;
                CallbackData userData = new CallbackData();

                userData.Target = sbcb.unit;
                userData.UserData = sbcb.callbackObject;

                bool bCallback = false;

                switch ( data.Status )
                {
                    case ServiceCallbackData.CallbackStatus.Success:

                        userData.Status = CallbackData.CallbackStatus.Success;

                        // Success, failure, invalid parameters, timeout and cancel each mark the
                        // unit finished. Progress and new-data reports do not, so they never
                        // trigger AllFinished.
                        sbcb.progress.Finished( sbcb.unit );

                        break;

                    case ServiceCallbackData.CallbackStatus.Failure:

                        userData.Status = CallbackData.CallbackStatus.Failure;
                        userData.ErrorMessage = data.ErrorMessage;
                        userData.ErrorException = data.ErrorException;

                        sbcb.progress.Finished( sbcb.unit );

                        break;

                    case ServiceCallbackData.CallbackStatus.InvalidParameters:

                        userData.Status = CallbackData.CallbackStatus.Failure;
                        userData.ErrorMessage = data.ErrorMessage;

                        sbcb.progress.Finished( sbcb.unit );

                        break;

                    case ServiceCallbackData.CallbackStatus.Timeout:

                        userData.Status = CallbackData.CallbackStatus.Failure;
                        userData.ErrorMessage = data.ErrorMessage;

                        sbcb.progress.Finished( sbcb.unit );

                        break;

                    case ServiceCallbackData.CallbackStatus.ProgressReport:

                        if( AggregateProgress )
                        {
                            userData.ProgressValue = sbcb.progress.Update( sbcb.unit, data.ProgressValue );
                        }
                        else
                        {
                            userData.ProgressValue = data.ProgressValue;
                        }
                        userData.Status = CallbackData.CallbackStatus.Progress;

                        break;

                    case ServiceCallbackData.CallbackStatus.Canceled:

                        sbcb.progress.Finished( sbcb.unit );
                        userData.Status = CallbackData.CallbackStatus.Canceled;

                        break;

                    case ServiceCallbackData.CallbackStatus.NewData:

                        userData.Status = CallbackData.CallbackStatus.NewData;
                        userData.Data = data.DataSamples;

                        break;

                    // An unknown status is reported as a failure, but the unit is not marked
                    // finished, so on its own it never completes the service.
                    default:

                        userData.Status = CallbackData.CallbackStatus.Failure;

                        userData.ErrorMessage = string.Format(
                            DCIConvertExceptionCode.ServiceBase_MyCallback_Err1, sbcb.unit );

                        break;
                } //end switch case( status )


                #region finish tally
                /* NOTE: We call the callback attached to sbcb: this is the user's callback
                 * if it has been passed to us.  *
                 * */
                try
                {
                    if (sbcb.callback != null )
                    {
                        sbcb.callback(userData);
                        // After the unit's own callback, the last unit to finish also sends
                        // AllFinished to the same callback and clears the cancel flags.
                        if( sbcb.progress.NumRemaining == 0 )
                        {
                            CallbackData s_accumlatedUserData = new CallbackData
                            {
                                Status = CallbackData.CallbackStatus.AllFinished,
                                UserData = sbcb.callbackObject
                            };
                            bCallback = true;
                            sbcb.callback(s_accumlatedUserData);

                            DASServiceLock.ClearCancel(this); //clear out the cancel flag
                        }

                    }
                }
                catch( Exception ex )
                {
                    // bCallback tells whether the exception came from the AllFinished call or from
                    // the per-unit callback, so the report can name which one threw.
                    if( !bCallback )
                        CallbackExceptionReporting( ex, data.Status.ToString(), data.Status.ToString() );
                    else
                        CallbackExceptionReporting( ex, "AllFinished", data.Status.ToString() );
                } //end catch
                finally
                {
                    try
                    {
                        if (LogService)
                        { 
                        // TotalMinutes is truncated to whole minutes. Seconds and Milliseconds are
                        // the remainders, so 125.3 s logs as 2m 5s 300ms.
                        APILogger.Log(string.Format("{0} finished - total time ({1}m {2}s {3}ms)", ServiceName(),
                            (uint)DateTime.Now.Subtract(_serviceStart).TotalMinutes,
                            DateTime.Now.Subtract(_serviceStart).Seconds,
                            DateTime.Now.Subtract(_serviceStart).Milliseconds));
                        }
                    }
                    catch( Exception) { }
                    // This is in finally so the units are released even when the user's callback
                    // throws. With no user callback, this is the only place the units are
                    // released.
                    if( sbcb.progress.NumRemaining == 0 )
                    {
                        DASServiceLock.RunAllAvailable( this, null );
                    }
                }
                #endregion finish tally
            }
        } //end MyCallback method

        /// <summary>
        /// Create a new base service class 
        /// </summary>
        public ServiceBase()
        {
            AggregateProgress = true;
        }

        /// <summary>
        /// exits to make Dispose explicit
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// destructor, to make sure these things exit as expected
        /// </summary>
        ~ServiceBase()
        {
            // The finalizer releases any units still registered to this service. A service that is
            // never finished does not keep its units locked after it is collected.
            DASServiceLock.RunAllAvailable(this, null);
        }

        /// <summary>
        /// Gets or sets a value to determine whether this service should consider
        /// an overall progress or individual
        /// </summary>
        public bool AggregateProgress
        {
            get;
            set;
        }

        /// <summary>
        /// when we're done and ready for the next service, we raise this event
        /// </summary>
        /// <param name="sender">sender we don't care</param>
        /// <param name="data">data we don't care</param>
        protected void ServiceIsAvailable(object sender, CallbackData data)
        {
            // The handler removes itself, so it runs once per subscription. UserData must be a
            // ServiceGlueClass, whose event is set to release a waiting caller.
            ServiceAvailable -= new ServiceBaseEventHandler(ServiceIsAvailable);
            //make sure our manual data event isn't hung.
            (data.UserData as ServiceGlueClass).availableEvent.Set();
        }

        #region event handlers

        #region errors
        /// <summary>
        /// This event is raised when a service callback has an exception thrown
        /// by the callback function (and we're not in a call to Cancel)
        /// </summary>
        public event ServiceCallbackErrorEventHandler ServiceCallbackError;
        public delegate void ServiceCallbackErrorEventHandler(object sender, string msg, Exception caught);

        /// <summary>
        /// This event instance is raised when a service callback has an exception thrown
        /// by the callback funciton, if the event was not raised by the service itself
        /// </summary>
        public static event ServiceCallbackErrorEventHandler GlobalServiceCallbackError;

        /// <summary>
        /// Verify all units are released
        /// </summary>
        public static void VerifyGlobalDASUnitsEmpty()
        {
            DASServiceLock.VerifyEmpty();
        }
        #endregion errors

        #endregion event handlers

        /// <summary>
        /// cancel all ongoing service calls
        /// </summary>
        public virtual void Cancel()
        {
            APILogger.LogString(
                   string.Format("Entering {0}.Cancel on thread {1}", ServiceName(), Thread.CurrentThread.ManagedThreadId)  );

            DASServiceLock.Cancel(this);
        }

        /// <summary>
        /// The client service callbacks all go through this function: the user callback held in the
        /// glue class is called with the user object.
        /// </summary>
        /// <param name="data"></param>
        protected void ServiceCallback(CallbackData data)
        {
            // UserData must be a ServiceGlueClass. The user callback receives the callback data
            // with the user object in place of the glue object.
            ServiceGlueClass sgc = data.UserData as ServiceGlueClass;
            data.UserData = sgc.UserObject;
            sgc.UserCallback(data);
        }

        /// <summary>
        /// All services need to check this before starting - it may be overridden on other derived services to do additional checks
        /// </summary>
        /// <param name="Units">Units The units to run this service against</param>
        /// <param name="callback">(required by all services) The callback methodology used to present results</param>
        protected virtual void Verify(List<IDASCommunication> Units, Callback callback)
        {
            if (Units == null || Units.Count == 0)
            {
                throw new System.ArgumentException(DCIConvertExceptionCode.ServiceBase_Verify_Err1);
            }

            if (callback == null)
            {
                throw new System.ArgumentException(DCIConvertExceptionCode.ServiceBase_Verify_Err2);
            }

        } //end Verify method

        /// <summary>
        /// Enable/disable logging (can be overridden for derived services that want to control logging.
        /// </summary>
        protected virtual bool LogService
        {
            get { return true; }
        }

        /// <summary>
        /// Logs the beginning of a service.
        /// </summary>
        /// <param name="serviceName">The name of the service to start.</param>
        /// <param name="Units">Units The units to run this service against</param>
        protected void LogServiceStart(string serviceName, List<IDASCommunication> Units)
        {
            // This start time is shared by the whole object, and the finish log in MyCallback
            // measures from the latest start.
            _serviceStart = DateTime.Now;
            APILogger.LogString(
                   string.Format("Entering {0} on thread {1} with units: {2}{3}{4}", 
                                    serviceName, 
                                    Thread.CurrentThread.ManagedThreadId, 
                                    ArrayToString.ArrayObjectToString( Units ),
                                    Environment.NewLine,
                                    GetCaller() )  );
        }

        /// <summary>
        /// Gets the caller.
        /// </summary>
        /// <returns>A string indicating the calling function..</returns>
        protected virtual string GetCaller()
        {
            // Frame 3 reaches the public service method's caller through GetCaller,
            // LogServiceStart and the service method. If another call layer is added in between, a
            // different method is reported.
            var frame = new StackFrame(3, true);
            var method = frame.GetMethod();
            return string.Format("Called from: {0}.{1} Line: {2}", method.DeclaringType.Name, method.Name, frame.GetFileLineNumber());
        }

        /// <summary>
        /// Catch the exception in callbacks, to stop propogating of exceptions causing
        /// an unknown state
        /// </summary>
        /// <param name="ex">The ex.</param>
        /// <param name="callbackName">Name of the callback.</param>
        /// <param name="status">The status.</param>
        internal void CallbackExceptionReporting(Exception ex, string callbackName, string status)
        {
            try
            {
                var message = string.Format("Service {0} caught an exception in the {1} callback, Status: {2}", ServiceName(),
                callbackName, status);
                APILogger.LogString(message);
                // An instance handler takes precedence, and the static handler is used only when
                // no instance handler is attached. Exceptions from either handler are swallowed.
                if (ServiceCallbackError != null)
                {
                    ServiceCallbackError(this, message, ex);
                }
                else if (GlobalServiceCallbackError != null)
                {
                    GlobalServiceCallbackError(this, message, ex);
                }
            }
            catch (Exception)
            {
                //eat
            }
        }
        #region Support data/class

        /// <summary>
        /// supporting class
        /// </summary>
        protected class ServiceBaseCallbackData
        {
            public IDASCommunication unit { get; set; }
            public Callback callback { get; set; }
            public object callbackObject { get; set; }
            public ProgressAccumulator progress { get; set; }
            public string currentService { get; set; }

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="_unit">unit current unit</param>
            /// <param name="_progress">progress accumulator object</param>
            /// <param name="_callback">callback either internal or external</param>
            /// <param name="_callbackObject">callbackObject userdata object</param>
            /// <param name="_currentService">_currentService calling function in service</param>
            public ServiceBaseCallbackData(IDASCommunication _unit, 
                                            ProgressAccumulator _progress,
                                            Callback _callback,
                                            object _callbackObject,
                                            string _currentService )
            {
                unit = _unit;
                progress = _progress;
                callback = _callback;
                callbackObject = _callbackObject;
                currentService = _currentService;

            } //end constructor

        } //end supporting class

        /// <summary>
        /// service lock class, keeping track of which units are in use by which service
        /// </summary>
        protected class ServiceLocking
        {
            /// <summary>
            /// supporting delegate
            /// </summary>
            /// <param name="data">data instance of unit callback data</param>
            public delegate void ServiceStartDelegate(ServiceBaseCallbackData data);

            /// <summary>
            /// Global list of units currently in use by any service execution
            /// </summary>
            protected Dictionary<ServiceBase, List<ServiceBaseCallbackData>> DASUnits = new Dictionary<ServiceBase, List<ServiceBaseCallbackData>>();
            /// <summary>
            /// lock object to handle simultaneous add/removes that might be intermixed on the lists
            /// </summary>
            protected object DASUnitsLock = new Object();

            /// <summary>
            /// This cancels running services on the units associated with this caller.
            /// </summary>
            /// <param name="service">service instance of this service</param>
            public void Cancel(ServiceBase service)
            {
                int initial = Thread.CurrentThread.ManagedThreadId;
                try
                {
                    lock (DASUnitsLock)
                    {
                        if (!DASUnits.Keys.Contains(service))
                            return;
                        foreach (ServiceBaseCallbackData sbcb in DASUnits[service])
                        {
                            // Only unfinished units are asked to cancel. The cast to
                            // IDownloadActions assumes every unit implements it.
                            if (sbcb.progress != null &&
                                sbcb.unit != null &&
                                !sbcb.progress.IsFinished(sbcb.unit) )
                            {
                                (sbcb.unit as IDownloadActions).Cancel();
                            }

                        } //end foreach sbcb in DASUnits list
                    } //end lock
                }
                catch (SynchronizationLockException /* exception */)
                {
                    int exception = Thread.CurrentThread.ManagedThreadId;
                    APILogger.LogString(string.Format("ServiceLocking.Cancel: caught SynchronizationLockException at start, Managed({0}), at exception Managed({1})", initial, exception));
                }
            }

            /// <summary>
            /// Clear the canceled flag on all units owned by a service (when
            /// the service is clearned up sometime after the overall callback)
            /// </summary>
            /// <param name="service">service The service that should be cleared</param>
            public void ClearCancel(ServiceBase service)
            {
                lock (DASUnitsLock)
                {
                    if (!DASUnits.Keys.Contains(service))
                        return;
                    foreach (ServiceBaseCallbackData sbcb in DASUnits[service])
                    {
                        (sbcb.unit as IDownloadActions).ClearCancel();
                    } //end foreach sbcb in DASUnits list
                } //end lock
            } //end ClearCancel method

            /// <summary>
            /// Waits for the units to become available, throwing a BusyException if they are still
            /// busy after a number of retries
            /// </summary>
            /// <param name="service">service Calling service object</param>
            /// <param name="Units">Units list of units this service is going to work against</param>
            /// <param name="caller">(from CallerMemberNameAttribute) calling function in service</param>
            protected void CheckUnitsAvailable(ServiceBase service, List<IDASCommunication> Units, 
                                               string caller) 
            {
                bool good = false;
                int passes = 0;
                // The check is tried up to 10 times with a 50 ms wait after each busy pass, about
                // half a second in all. After that a BusyException is thrown.
                while (!good && passes < 10 )
                {
                    lock (DASUnitsLock)
                    {
                        good = true;
                        // A service object with an empty list can be reused. A non-empty list
                        // means this same object is still running, and in that branch units held
                        // by other services are not checked.
                        if (DASUnits.Keys.Contains(service)) //does this particular service already have a unit lock?
                        {
                            if (DASUnits[service].Count != 0)
                            {
                                var currentUnits = DASUnits[service].Select(u => u.unit.ToString()).ToArray();
                                var stackTrace = new StackTrace(true);
                                APILogger.LogString(
                                    string.Format(
                                        "SetUnitsBusy.Local: {0} wants access on thread {1} with units {2}, but this service is busy doing {3} on units {4}. Stacktrace: {5}",
                                        caller, Thread.CurrentThread.ManagedThreadId,
                                        ArrayToString.ArrayObjectToString( Units ),
                                        DASUnits[service][0].currentService,
                                        ArrayToString.ArrayObjectToString(currentUnits), stackTrace.ToString()
                                    ));
                                good = false;
                            }
                            //if it is empty, we're good to go - we're just reusing this guy
                        }
                        else
                        {
                            //If this unit is busy in a service running from another ServiceBase object
                            //we need to make sure we know about it
                            foreach (KeyValuePair<ServiceBase, List<ServiceBaseCallbackData>> kvp in DASUnits)
                            {
                                foreach (ServiceBaseCallbackData sbcb in kvp.Value)
                                {
                                    // Units.Contains compares by the unit objects' own equality,
                                    // so a unit held in any other service's list blocks this
                                    // start.
                                    if (Units.Contains(sbcb.unit))
                                    {
                                        APILogger.LogString(string.Format("SetUnitsBusy.Global: {0} wants access on thread {1} with units {2}, but one or more units are busy in {3}",caller,Thread.CurrentThread.ManagedThreadId,ArrayToString.ArrayObjectToString( Units ),sbcb.currentService ));
                                        good = false;
                                    }
                                }
                            }
                        }
                    } //end DASUnits lock

                    passes++;
                    // Application.DoEvents keeps the Windows Forms message loop running while this
                    // thread waits. Callbacks that reach the UI thread can then still arrive and
                    // free the units.
                    if (!good) { Application.DoEvents(); Thread.Sleep(50); }
                } //end good while loop
                if (!good)
                {
                    throw new BusyException(string.Format("Timing/threading error in application, check log for more details"));
                }
                return;
            }

            /// <summary>
            /// This method is used to set the working units to busy, and register a "work unit" for them to keep us safe
            /// from double usage.
            /// </summary>
            /// <param name="service">service Calling service class</param>
            /// <param name="Units">Units that this service is going to work against</param>
            /// <param name="callback">callback that this service is going to use</param>
            /// <param name="callbackData">callbackData what userdata value this service is using</param>
            /// <param name="caller">(from CallerMemberNameAttribute) the name of the function calling us</param>
            /// <param name="serviceStart">serviceStart functional delegate performing the actual service start command using the above data</param>
            public void SetUnitsBusy( ServiceBase service,
                                      List<IDASCommunication> Units,
                                      Callback callback,
                                      object callbackData,
                                      string caller,
                                      ServiceStartDelegate serviceStart)
            {
                // This first check waits outside DASUnitsLock for busy units to be released. The
                // check is repeated under the lock, so no other start can register the same units
                // between the check and the registration below.
                CheckUnitsAvailable(service, Units, caller);
                Exception startException = null;
                lock(DASUnitsLock)
                {
                    CheckUnitsAvailable(service, Units, caller);
                    // One accumulator is shared by every entry of this start, so all units of the
                    // call feed one overall progress and one remaining count.
                    ProgressAccumulator prog = new ProgressAccumulator( Units );
                    if( !DASUnits.Keys.Contains( service ) )
                        DASUnits.Add(  service,
                                    new List<ServiceBaseCallbackData>( Units.Count ) );

                    foreach( IDASCommunication uCommunication in Units )
                    {
                        var s = new ServiceBaseCallbackData(uCommunication, prog, callback, callbackData, caller);

                        DASUnits[service].Add( s );
                        try
                        {
                            serviceStart(s);
                        }
                        catch( Exception ex )
                        {
                            // Count is 1 only when the failing unit is the first added under this
                            // service. The loop stops and the exception is kept, so
                            // RunAllAvailable can release the service outside the lock before the
                            // throw.
                            if (DASUnits[service].Count == 1)
                            {
                                startException = ex;
                                break;
                            }
                            else
                            {
                                // Only the failing entry is removed. Units already started stay
                                // registered under the service; the failing and unstarted units
                                // are marked finished in the shared accumulator, so the started
                                // units' callbacks end the service with AllFinished. If those
                                // have all finished already, the service is released here and
                                // the exception tells that no unit is running.
                                DASUnits[ service ].Remove( s );
                                foreach( IDASCommunication notStarted in Units.Skip( DASUnits[ service ].Count ) )
                                    prog.Finished( notStarted );
                                if( prog.NumRemaining != 0 )
                                    throw new ServiceStartException(ex,true);
                                startException = ex;
                                break;
                            }
                        }
                    }
                }
                if(startException!=null)
                {
                    RunAllAvailable(service, startException); //and let the rest of the world know
                    throw new ServiceStartException(startException, false);
                }
            } //end SetUnitsBusy method

            /// <summary>
            /// Clear all the values out of the lock - and ignore callback errors that might occur
            /// </summary>
            /// <param name="service">service that is going to clear this unit's busy state</param>
            /// <param name="startException">Any start exception that might have occurred</param>
            public void RunAllAvailable(ServiceBase service, Exception startException)
            {
                try
                {
                    var serviceName = "";
                    object userData = null;
                    lock (DASUnitsLock)
                    {
                        // The service is removed from the lock table before ServiceAvailable is
                        // raised, so a handler can start a new service on the same units.
                        if (service == null || !DASUnits.Keys.Contains(service) || DASUnits[service] == null ||
                            DASUnits[service].Count == 0 )
                            return;
                        serviceName = DASUnits[service][0].currentService;
                        userData = DASUnits[service][0].callbackObject;
                        // Only the first entry's service name and user object are kept, since all
                        // entries of one start share them.
                        DASUnits[service].Clear();
                        DASUnits.Remove(service);

                    }
                    APILogger.LogString(string.Format("{0}: All units are now finished, calling ServiceAvailable", serviceName));
                    if (service.ServiceAvailable != null)
                    {
                        CallbackData data = new CallbackData();
                        data.UserData = userData;

                        if (startException == null)
                        {
                            data.Status = CallbackData.CallbackStatus.AllFinished;
                        }
                        else
                        {
                            data.ErrorException = startException;
                            data.ErrorMessage = startException.Message;
                            data.Status = CallbackData.CallbackStatus.Failure;
                        }
                        service.ServiceAvailable(service, data);
                    }
                }
                catch (Exception ex)
                {
                    // Errors from the ServiceAvailable handler are passed to the service's error
                    // reporting and are not rethrown.
                    service.CallbackExceptionReporting(ex, "ServiceAvailable", "???");
                }
            } //end RunAllAvailable method

            /// <summary>
            /// This verifies/reports the empty state of the calling unit.
            /// </summary>
            public void VerifyEmpty()
            {
            }
        }
        /// <summary>
        /// lock for all internal services to provide busy states, work done
        /// callbacks, and "work unit" cleanups
        /// </summary>
        protected static ServiceLocking DASServiceLock = new ServiceLocking();

        /// <summary>
        /// Local reporter for accumulating progress data, and determining when everything
        /// is finished and the overall progress callback is ready to be sent
        /// back
        /// </summary>
        protected class ProgressAccumulator
        {
            /// <summary>
            /// int/bool internal progress class
            /// </summary>
            protected class IntBool
            {
                public int Progress { get; set; }
                public bool Finished { get; set; }

                public IntBool()
                {
                    Progress = 0;
                    Finished = false;
                }
            }

            /// <summary>
            /// our units for the accumulator
            /// </summary>
            protected Dictionary<IDASCommunication, IntBool> OurUnits;
            /// <summary>
            /// dictionary lock to stop smashups on the dictionary access
            /// </summary>
            protected object DicLock;

            /// <summary>
            /// The current overall progress
            /// </summary>
            /// <value>The current.</value>
            public int Current { get; set; }
            /// <summary>
            /// the number of units that aren't yet complete/timed out/failed.
            /// </summary>
            /// <value>The num remaining.</value>
            public int NumRemaining { get; set; }

            /// <summary>
            /// constructor
            /// </summary>
            /// <param name="Units">Units The units that will be data providers to this class</param>
            public ProgressAccumulator( List<IDASCommunication> Units )
            {
                OurUnits = new Dictionary<IDASCommunication, IntBool>(Units.Count);
                foreach (IDASCommunication idas in Units)
                {
                    // A unit listed twice gets a single progress entry, so the average and the
                    // finished count use distinct units.
                    if (!OurUnits.ContainsKey(idas))
                    {
                        OurUnits.Add(idas, new IntBool());
                    }
                }
                DicLock = new Object();
                Current = 0;
                // This starts at Units.Count, duplicates included, while the dictionary holds
                // distinct units. With a list of A, A, B it reads 3 until the first Finished call
                // recounts it to the distinct total.
                NumRemaining = Units.Count;
            } //end constructor

            /// <summary>
            /// Update current progress
            /// </summary>
            /// <param name="com">The com.</param>
            /// <param name="newValue">The new value.</param>
            /// <returns>new overall progress number</returns>
            public int Update(IDASCommunication com, int newValue)
            {

                if (newValue < 0 || newValue > 100)
                {
                    APILogger.Log("ProgressAccumulator: new value is not between 0 and 100 ", newValue, com.SerialNumber);
                    if( newValue > 100 ) newValue = 100; else newValue = 0;
                }
                lock (DicLock)
                {
                    OurUnits[com].Progress = newValue;
                    // Overall progress is the integer mean over distinct units, and finished units
                    // still count. Three units at 100, 50 and 0 give 150 / 3 = 50.
                    Current = OurUnits.Sum(pair => pair.Value.Progress) / OurUnits.Count;
                }
                return Current;
            }

            /// <summary>
            /// indicate that a unit has completed its work (successfully or not)
            /// </summary>
            /// <param name="com">The com.</param>
            /// <returns>Number Remaining</returns>
            public int Finished(IDASCommunication com)
            {
                lock ( DicLock )
                {
                    OurUnits[com].Finished = true;
                    // NumRemaining is recounted from the finished flags rather than decremented,
                    // so a second Finished for the same unit does not lower the count twice.
                    NumRemaining = OurUnits.Count(pair => !pair.Value.Finished);
                }
                return NumRemaining;
            }

            /// <summary>
            /// Determine if a unit is finished.
            /// </summary>
            /// <param name="com">The com.</param>
            /// <returns>
            ///   <c>true</c> if the specified com is finished; otherwise, <c>false</c>.
            /// </returns>
            public bool IsFinished(IDASCommunication com)
            {
                lock (DicLock)
                {
                    return OurUnits[com].Finished;

                }
            }
        } //end ProgressAccumulator class
        #endregion Support data/class
    } //end ServiceBase class

    /// <summary>
    /// Configuration service.  Used to send settings to the unit and test the setting stayed
    /// set into the unit/memory.
    /// </summary>
	public class ConfigurationService : ServiceBase
	{
		/// <summary>
		/// Indicates the name of this service
		/// </summary>
		/// <returns>The name of the service</returns>
		public override string ServiceName()
		{
			return "ConfigurationService";
		}

		/// <summary>
		/// Detetmine if the configuration data object is valid
		/// </summary>
		/// <param name="Units">Units The units that the configuration data will be tested against</param>
		/// <param name="DoStrictCheck">DoStrictCheck any additional validation that can be done to the config</param>
		public void ConfigurationValidEx( List<IDASCommunication> Units, bool DoStrictCheck)
		{
			foreach (IDASCommunication u in Units)
			{
				if ( u.ConfigData == null )
					throw new System.ArgumentException( DCIConvertExceptionCode.ConfigurationService_ConfigurationValidEx_Err1 );
				( u as IConfigurationActions ).VerifyConfig( DoStrictCheck );
			}
		} //end ConfigurationValid method

        /// <summary>
        /// Tell the DAS units to take on their default configure parameters
        /// </summary>
        /// <param name="Units">Units The units to run this service against</param>
        /// <param name="DoStrictCheck">DoStrictCheck If set to <c>true</c> [do strict check].</param>
        /// <param name="EventConfig">If set to <c>true</c> then perform event configuration.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackData">The callback data.</param>
		public void SetConfiguration( List<IDASCommunication> Units, bool DoStrictCheck, bool EventConfig,
								  Callback callback, object callbackData)
		{
			LogServiceStart("ConfigurationService.SetConfiguration", Units);
			Verify( Units, callback );
			// Every unit must have config data and pass its own check before any unit is locked.
			// The first bad unit throws, and nothing is started.
			ConfigurationValidEx( Units, DoStrictCheck ); 
			DASServiceLock.SetUnitsBusy( this, Units, callback, callbackData, "ConfigurationService.SetConfiguration",
								   ( data ) => (data.unit as IConfigurationActions).Configure( MyCallback, data, EventConfig)  );

		} //end SetConfiguration method

        /// <summary>
        /// Conduct a readback of the configuration from the units
        /// </summary>
        /// <param name="Units">Units The units to run this service against</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackData">The callback data.</param>
        public void GetConfiguration( List<IDASCommunication> Units, Callback callback, object callbackData )
        {
            LogServiceStart( "ConfigurationService.GetConfiguration", Units );
            Verify( Units, callback );
            foreach (IDASCommunication uIDAS in Units)
            {
                // Every unit's ConfigureHasBeenRun flag is cleared before the read-back starts.
                uIDAS.ConfigureHasBeenRun = false;
            }
			DASServiceLock.SetUnitsBusy( this, Units, callback, callbackData, "ConfigurationService.GetConfiguration",
									( data ) => (data.unit as IConfigurationActions).QueryConfiguration( MyCallback, data ));
        }
		/// <summary>
		/// Ask the unit to update it's ID
		/// </summary>
		/// <param name="Units">Units The units to run this service against</param>
		/// <param name="callback">The callback.</param>
		/// <param name="callbackData">The callback data.</param>
		public void UpdateIDs( List<IDASCommunication> Units, Callback callback, object callbackData)
		{
			LogServiceStart("ConfigurationService.UpdateIDs", Units);
			Verify(Units, callback);
			DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ConfigurationService.UpdateIDs",
									(data) => (data.unit as IConfigurationActions).UpdateIDs(MyCallback, data));
		}
		/// <summary>
		/// Verifies the units and callback, and that every unit supports configuration actions.
		/// </summary>
		/// <param name="Units">The units.</param>
		/// <param name="callback">The callback.</param>
		/// <exception cref="System.ArgumentException">
		/// Configuration.Verify - one or more units is null
		/// or
		/// Configuration.Verify - Configuration actions not available with one or more units
		/// </exception>
		protected override void Verify(List<IDASCommunication> Units, Callback callback)
		{
			// Base checks run first, so a null or empty list fails before units are checked for
			// null or for IConfigurationActions.
			base.Verify(Units, callback);
			foreach (IDASCommunication u in Units)
			{
				if (u == null)
					throw new System.ArgumentException(DCIConvertExceptionCode.ConfigurationService_Verify_Err1);
				if (!(u is IConfigurationActions))
					throw new System.ArgumentException(DCIConvertExceptionCode.ConfigurationService_Verify_Err2);
			}
		} //end Verify method

		/// <summary>
		/// Determines whether [is safety state] [the specified units].
		/// </summary>
		/// <param name="Units">The units.</param>
		/// <param name="bArmed">if set to <c>true</c> [b armed], TOM is in ARMED state.  If <c>false</c>, TOM is in SAFE state</param>
		/// <param name="callback">The callback.</param>
		/// <param name="callbackData">The callback data.</param>
		public void CheckSafetyState( List<IDASCommunication> Units, bool bArmed,
								  Callback callback, object callbackData )
		{
			Verify(Units, callback);

			bool bRetVal = true;
			bool bHaveOneInWrongState = false;
			// The check repeats while a unit reports failure and the user picks Retry. Cancel ends
			// the loop with the failure kept.
			while( bRetVal )
			{

				// This is a new wait handle and flag for each pass, set by the AllFinished
				// callback of that pass's run.
				ManualResetEvent waitHandle = new ManualResetEvent( false );
				bHaveOneInWrongState = false;
				// local delegate
				Callback localcallback = new Callback(
					delegate(CallbackData localcallbackdata)
					{
						if( localcallbackdata.Status == CallbackData.CallbackStatus.Success )
						{
						}
						else if( localcallbackdata.Status == CallbackData.CallbackStatus.Failure )
						{
							bHaveOneInWrongState = true;
						}
						else if( localcallbackdata.Status == CallbackData.CallbackStatus.AllFinished )
						{
							waitHandle.Set();
						}
					} );

				// The safety check goes through the same locking as the other operations. Each
				// pass must finish and release the units before the next pass's busy check.
				DASServiceLock.SetUnitsBusy( this, Units, localcallback, callbackData, "ConfigurationService.CheckSafetySwitch",
					( data ) => (data.unit as IConfigurationActions).CheckSafetyState( bArmed, MyCallback, data ));
				// wait for the manual reset event to be set.
				waitHandle.WaitOne();
				waitHandle.Close();
				if( !bHaveOneInWrongState )
				{
					bRetVal = false;
				}
				else
				{
					// pop box up, ask for retry, and exit when they hit cancel.
					string message = string.Format( "Please ensure all TOMs are switched to {0}",
													bArmed ? "ARM" : "SAFE" );
					DialogResult result = MessageBox.Show( null, message, "Safety Switch Check",
														   MessageBoxButtons.RetryCancel,
														   MessageBoxIcon.Asterisk );
					APILogger.Log( message, result );
					if( result == DialogResult.Cancel )
						bRetVal = false;
				}

			}

			// The user's callback receives a single Success or Failure with no target, followed by
			// AllFinished after a one-second pause.
			if( bHaveOneInWrongState )
			{
				CallbackData userCallback = new CallbackData();
				userCallback.Status = CallbackData.CallbackStatus.Failure;
				callback( userCallback );
			}
			else
			{
				CallbackData userCallback = new CallbackData();
				userCallback.Status = CallbackData.CallbackStatus.Success;
				callback( userCallback );
			}

			Thread.Sleep( 1000 );
           
			// Send off where everything is actually done - Safety Switch Check.
			CallbackData localCallback = new CallbackData();
			localCallback.Status = CallbackData.CallbackStatus.AllFinished;
			callback( localCallback );
		}

		/// <summary>
		/// Gets or sets a value indicating whether ConfigurationService should read LastID and ServerID slice2 registers during device discovery.
		/// </summary>
		/// <value><c>true</c> if [read ids]; otherwise, <c>false</c>.</value>
		public static bool ReadIDs { get; set; } = true;
	} //end ConfigurationService class
} //end namespace RALMEDEX.DASLib.Service
