/*
 * Starts a trigger check on units implementing ITriggerCheckActions, using the same log, Verify
 * and SetUnitsBusy sequence as the other services, with outcomes reported through the callback.
 */
using System;
using System.Collections.Generic;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Service
{
    public class TriggerCheckService : ServiceBase
    {
        public override string ServiceName()
        {
            return "TriggerCheckService";
        }


        /// <summary>
        /// Verify runs before SetUnitsBusy, so a null entry or a unit lacking ITriggerCheckActions
        /// throws ArgumentException and no unit is made busy.
        /// </summary>
        public void Start(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("TriggerCheckService.Start", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "TriggerCheckService.Start",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as ITriggerCheckActions).StartTriggerCheck(MyCallback, data);
                }
            );
        }

        /// <summary>
        /// The base checks run before either per-unit test, and the loop stops at the first failing
        /// unit.
        /// </summary>
        protected override void Verify(List<IDASCommunication> Units, Callback callback)
        {
            base.Verify(Units, callback);
            foreach (IDASCommunication unit in Units)
            {
                if (unit == null)
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.TriggerCheckService_Verify_Err1);
                }
                if (!(unit is ITriggerCheckActions))
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.TriggerCheckService_Verify_Err2);
                }
            }
        }
    }
}
