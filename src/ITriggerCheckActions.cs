/*
 * Declares the internal operations to start, perform and cancel a trigger check, each reporting
 * through a ServiceCallback with userData.
 */
namespace RALMEDEX.DASLib.Service
{
    interface ITriggerCheckActions
    {
        void StartTriggerCheck(ServiceCallback callback, object userData);

        void DoTriggerCheck(ServiceCallback callback, object userData);

        void CancelTriggerCheck(ServiceCallback callback, object userData);
    }
}
