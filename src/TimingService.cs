/*
 * Sends time synchronization and time queries to units implementing ITimeActions through
 * DASServiceLock.SetUnitsBusy, with results returned through the callback.
 */
using RALMEDEX.Common.Interface;
using System;
using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    public class TimingService : ServiceBase
    {
        /// <summary>
        /// Reports the name TimeSyncService, which also prefixes the log and busy labels used
        /// below.
        /// </summary>
        public override string ServiceName()
        {
            return "TimeSyncService";
        }


        /// <summary>
        /// The DateTime given is captured by the lambda and sent to the unit's Synchronize
        /// unchanged.
        /// </summary>
        public void Synchronize(List<IDASCommunication> Units, Callback callback, object callbackData, DateTime time)
        {
            LogServiceStart("TimeSyncService.Synchronize", Units);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "TimeSyncService.Synchronize", 
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as ITimeActions).Synchronize(MyCallback, data, time);
                }
            );
        }

        public void QueryTime(List<IDASCommunication> Units, Callback callback, object callbackData, DateTime time)
        {
            LogServiceStart("TimeSyncService.QueryTime", Units);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "TimeSyncService.QueryTime",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as ITimeActions).QueryTime(MyCallback, data);
                }
            );
        }
    }
}
