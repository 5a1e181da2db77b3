/*
 * Declares the internal (assembly-only) arming operations: flash erase, arming, disarming, status
 * queries, low power, record start and trigger. Every method returns void and takes a
 * ServiceCallback and userData first, so results can only come back through the callback.
 */
using System;

namespace RALMEDEX.DASLib.Service
{
    interface IArmActions
    {
        void BeginFlashErase(ServiceCallback callback, Object userData);

        void QueryFlashEraseStatus(ServiceCallback callback, Object userData);

        void ReadyForArming(ServiceCallback callback, Object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel);

        void ArmNow(ServiceCallback callback, Object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel);

        /// <summary>
        /// Unlike ReadyForArming and ArmNow, the event-count limit is the last argument here, after
        /// the error-checking flags and diagnostics delay, so argument lists must not be copied
        /// between these calls.
        /// </summary>
        void AutoArmNow(ServiceCallback callback, Object userData, Guid eventGuid, int armNowTimeout, bool testingMode, ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int MaxEventCount);

        void EnableFaultChecking(ServiceCallback callback, Object userData);

        void Disarm(ServiceCallback callback, Object userData);

        void DisAutoArm(ServiceCallback callback, Object userData);

        /// <summary>
        /// This is the only status query that takes an extra argument, a voltage cutoff.
        /// </summary>
        void GetArmStatus(ServiceCallback callback, Object userData, uint inputVoltageCutoff);

        void GetAutoArmStatus(ServiceCallback callback, Object userData);

        void EnterLowPowerMode(ServiceCallback callback, Object userData);

        void StartRecord(ServiceCallback callback, Object userData);

        void Trigger(ServiceCallback callback, Object userData);
    }
}
