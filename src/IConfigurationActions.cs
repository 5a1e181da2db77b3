/*
 * Declares the internal configuration operations. VerifyConfig alone takes no callback, and
 * CheckSafetyState takes its armed flag before the callback rather than after.
 */
namespace RALMEDEX.DASLib.Service
{
    interface IConfigurationActions
    {
        void VerifyConfig(bool DoStrictCheck);

        void Configure(ServiceCallback callback, object userData, bool bEventConfig);

        void QueryConfiguration(ServiceCallback callback, object userData);

        void UpdateIDs(ServiceCallback callback, object userData);

        void UpdateId(ServiceCallback callback, object userData, DASModule module, DASChannel channel);

        void CheckSafetyState(bool bArmed, ServiceCallback callback, object userData);
    }
}
