/*
 * Starts and ends real-time sampling on DAS units by forwarding requests to IRealTimeActions on
 * data.unit through DASServiceLock.SetUnitsBusy. One Start overload returns at once and reports
 * through the callback. The other wraps the caller's callback in a ServiceGlueClass and blocks
 * until the service signals availability or the wait times out, cancelling on any failure. Exit
 * requires a non-empty unit list.
 */
using System;
using System.Collections.Generic;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Common.Interface;


namespace RALMEDEX.DASLib.Service
{
    public class RealtimeService : ServiceBase
    {

        public override string ServiceName()
        {
            return "RealtimeService";
        }

        /// <summary>
        /// Returns false, overriding the base class's LogService value for this service.
        /// </summary>
        protected override bool LogService
        {
            get { return false; }
        }


        /// <summary>
        /// samplesPerSecond, millisecBetweenSamples and allowMultipleSampleRealtime reach the
        /// unit's RealTime call unchanged; Verify runs first, so bad units throw before any is made
        /// busy.
        /// </summary>
        public void Start(List<IDASCommunication> Units, int samplesPerSecond, int millisecBetweenSamples, Callback callback, object callbackData, bool allowMultipleSampleRealtime)
        {
            LogServiceStart("RealtimeService.Start", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "RealtimeService.Start", 
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IRealTimeActions).RealTime(samplesPerSecond, millisecBetweenSamples, MyCallback, data, allowMultipleSampleRealtime); 
                }
            );
        }

        /// <summary>
        /// Blocking overload. The glue object goes in as the callback data, ServiceCallback hands
        /// the caller's callback its own object, and the call waits up to milliSecTimeoutWait ms
        /// on the glue object's availableEvent.
        /// </summary>
        public void Start(List<IDASCommunication> Units, int samplesPerSecond, int millisecBetweenSamples, Callback callback, object callbackData, int milliSecTimeoutWait, bool allowMultipleSampleRealtime)
        {
            ServiceBase.ServiceGlueClass service = new ServiceBase.ServiceGlueClass(callback, callbackData);
            // ServiceIsAvailable removes itself when it sets the event, so after a successful wait
            // the handler is no longer attached; on a failure it is removed here.
            ServiceAvailable += ServiceIsAvailable;
            try
            {
                Start(Units, samplesPerSecond, millisecBetweenSamples, ServiceCallback, service, allowMultipleSampleRealtime);
                // A false result means milliSecTimeoutWait elapsed; the TimeoutException is then
                // caught by the handler below like any other failure.
                if (!service.availableEvent.WaitOne(milliSecTimeoutWait, false))
                    throw new TimeoutException();
            }
            catch (Exception e)
            {
                ServiceAvailable -= ServiceIsAvailable;
                // Cancel runs for every exception, whether it came from the inner Start, its
                // Verify or the timeout, and the exception is then rethrown to the caller.
                Cancel();
                throw e;
            }
        }

        public void Exit(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("RealtimeService.Exit", Units);
            // A null or empty list is treated as a disconnection: NotConnectedException is thrown,
            // no unit is made busy, and Verify only runs for a non-empty list.
            if (Units != null && Units.Count > 0)
            {
                Verify(Units, callback);
                DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "RealtimeService.Exit",
                    (ServiceBase.ServiceBaseCallbackData data) =>
                    {
                        (data.unit as IRealTimeActions).ExitRealTimeMode(MyCallback, data);
                    }
                );
            }
            else
            {
                throw new RALMEDEX.DASLib.Connection.NotConnectedException("no units in exit, we appear disconnected");
            }
        }
        /// <summary>
        /// After the base checks, throws ArgumentException at the first null entry or first unit
        /// lacking IRealTimeActions.
        /// </summary>
        protected override void Verify(List<IDASCommunication> Units, Callback callback)
        {
            base.Verify(Units, callback);
            foreach (IDASCommunication unit in Units)
            {
                if (unit == null)
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.RealtimeService_Verify_Err1);
                }
                if (!(unit is IRealTimeActions))
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.RealtimeService_Verify_Err2);
                }
            }
        }
    }
}
