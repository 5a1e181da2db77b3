/*
 * Exposes arming, recording, trigger, flash-erase and status commands for a list of DAS units, and
 * every public method follows one pattern. Each logs the call through LogServiceStart and, except
 * ReadyForArm, checks the list with the overridden Verify. It then passes
 * DASServiceLock.SetUnitsBusy the caller's callback, the callback data, a label and a lambda. The
 * lambda casts data.unit to IArmActions and starts the matching command with MyCallback and that
 * data as context, so outcomes reach the caller through the callback rather than as return values.
 * Timeouts, event limits and diagnostic levels go to the unit unchanged.
 */
using System.Collections.Generic;
using RALMEDEX.Common.Interface;
using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Holds no fields; any state for a running command travels in the ServiceBaseCallbackData
    /// handed to each lambda.
    /// </summary>
    public class ArmingService : ServiceBase
    {
        /// <summary>
        /// Returns the fixed name of this service, overriding the base class member.
        /// </summary>
        public override string ServiceName()
        {
            return "ArmingService";
        }

        /// <summary>
        /// Forwards the caller's eventGuid, timeout, testing flag, event limit and diagnostic level
        /// to the unit's ReadyForArming, and unlike the other commands here it does not call Verify
        /// before taking the units busy.
        /// </summary>
        public void ReadyForArm(List<IDASCommunication> Units, Callback callback, object callbackData, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel, Guid eventGuid)
        {
            LogServiceStart("ArmingService.ReadyArm", Units);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.ArmNow",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {

                    (data.unit as IArmActions).ReadyForArming(MyCallback, data, eventGuid, armNowTimeout, testingMode, maxNumberEvents, autoDiagLevel);
                }
            );
        }

        /// <summary>
        /// Takes the same parameters as ReadyForArm but runs Verify first, so a null entry or a
        /// unit without IArmActions throws ArgumentException before any unit is made busy; the
        /// caller's eventGuid is passed through as is.
        /// </summary>
        public void ArmNow(List<IDASCommunication> Units, Callback callback, object callbackData, int armNowTimeout, bool testingMode, int maxNumberEvents, ushort autoDiagLevel, Guid eventGuid)
        {
            LogServiceStart("ArmingService.ArmNow", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.ArmNow",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {

                    (data.unit as IArmActions).ArmNow(MyCallback, data, eventGuid, armNowTimeout, testingMode, maxNumberEvents, autoDiagLevel);
                }
            );
        }

        /// <summary>
        /// Adds an error-checking flag and a delay in milliseconds before diagnostics; note that
        /// the unit's AutoArmNow takes the Guid third and maxNumberEvents last, unlike this
        /// method's parameter order.
        /// </summary>
        public void AutoArmNow(List<IDASCommunication> Units, Callback callback, object callbackData, int armNowTimeout, bool testingMode,
                               ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int maxNumberEvents)
        {
            LogServiceStart("ArmingService.AutoArmNow", Units);
            Verify(Units, callback);
            // The Guid is created once, outside the lambda, so every invocation of the lambda for
            // this call sends the same event identifier, and unlike ArmNow the caller cannot
            // choose it.
            Guid eventGuid = Guid.NewGuid();
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.AutoArmNow",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {

                    (data.unit as IArmActions).AutoArmNow(MyCallback, data, eventGuid, armNowTimeout, testingMode, autoArmErrorChecking, diagnosticsDelayMs, autoDiagLevel, maxNumberEvents);
                }
            );
        }

        /// <summary>
        /// This and the following commands through Trigger differ only in the log label and the
        /// IArmActions method called; only GetArmStatus passes an argument beyond MyCallback and
        /// the data.
        /// </summary>
        public void EnableFaultChecking(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.EnableFaultChecking", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.EnableFaultChecking",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).EnableFaultChecking(MyCallback, data);
                }
            );
        }

        public void DisAutoArm(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.DisAutoArm", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.DisAutoArm",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).DisAutoArm(MyCallback, data);
                }
            );
        }

        public void Disarm(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.Disarm", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.Disarm",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).Disarm(MyCallback, data);
                }
            );
        }
        public void EnterLowPowerMode(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.EnterLowPowerMode", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.EnterLowPowerMode",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).EnterLowPowerMode(MyCallback, data);
                }
            );
        }

        public void BeginFlashErase(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.BeginFlashErase", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.BeginFlashErase",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).BeginFlashErase(MyCallback, data);
                }
            );
        }

        /// <summary>
        /// The unit method invoked is QueryFlashEraseStatus; the status arrives through the
        /// callback, not as a return value.
        /// </summary>
        public void GetFlashEraseStatus(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.GetFlashEraseStatus", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.GetFlashEraseStatus",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).QueryFlashEraseStatus(MyCallback, data);
                }
            );
        }

        /// <summary>
        /// inputVoltageCutoff is captured by the lambda and handed to the unit's GetArmStatus
        /// unchanged, so its meaning and range are set by the unit implementation.
        /// </summary>
        public void GetArmStatus(List<IDASCommunication> Units, Callback callback, object callbackData, uint inputVoltageCutoff)
        {
            LogServiceStart("ArmingService.GetArmStatus", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.GetArmStatus",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).GetArmStatus(MyCallback, data, inputVoltageCutoff);
                }
            );
        }

        public void GetAutoArmStatus(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.GetAutoArmStatus", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.GetAutoArmStatus",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).GetAutoArmStatus(MyCallback, data);
                }
            );
        }

        public void StartRecord(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.StartRecord", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.StartRecord",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).StartRecord(MyCallback, data);
                }
            );
        }

        public void Trigger(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            LogServiceStart("ArmingService.Trigger", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "ArmingService.Trigger",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IArmActions).Trigger(MyCallback, data);
                }
            );
        }

        /// <summary>
        /// Runs the base checks first, then walks the list in order and throws ArgumentException at
        /// the first null entry or first unit not implementing IArmActions, so the cast in each
        /// lambda cannot yield null for a list that passed; units after a failing one are not
        /// examined.
        /// </summary>
        protected override void Verify(List<IDASCommunication> Units, Callback callback)
        {
            base.Verify(Units, callback);
            foreach (IDASCommunication unit in Units)
            {
                if (unit == null)
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.ArmingService_Verify_Err1);
                }
                if (!(unit is IArmActions))
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.ArmingService_Verify_Err2);
                }
            }
        }
    }
}
