/*
 * Runs diagnostics and trigger-check commands on DAS units through DASServiceLock.SetUnitsBusy,
 * with results delivered to the caller's callback. The single-step methods log entry with thread
 * id, units and caller, run Verify, then hand SetUnitsBusy a lambda that casts data.unit to
 * IDiagnosticsActions. Diagnos chains four such batches in order: diagnostics with results, an arm
 * check, a trigger check and a download check. Each batch starts only after the previous one
 * reports AllFinished through a shared ManualResetEvent. The delay and duration sent to the arm
 * and download checks come from squib channels on modules whose serial number contains tom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RALMEDEX.DASLib;
using RALMEDEX.Common.Interface.DASFactory;
using RALMEDEX.Common.Interface;
using RALMEDEX.Utilities;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    public class DiagnosticsService : ServiceBase
    {
        public override string ServiceName()
        {
            return "DiagnosticsService";
        }


        /// <summary>
        /// Passes the sample rate in Hz and the anti-aliasing filter frequency in Hz to the unit's
        /// PrepareForBridgeResistanceMeasurement; PrepareForDiagnostics below has the same shape
        /// but calls the unit's PrepareForDiagnostics.
        /// </summary>
        public void PrepareForBridgeResistanceMeasurement(List<IDASCommunication> Units, uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, Callback callback, object callbackData)
        {
            APILogger.LogString(String.Format(
                "Entering DiagnosticsService.PrepareForBridgeResistanceMeasurement on thread {0} with units: {1}{2}{3}",
                Thread.CurrentThread.ManagedThreadId,
                ArrayToString.ArrayObjectToString(Units),
                System.Environment.NewLine,
                GetCaller()));
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "CalibrationService.PrepareForBridgeResistanceMeasurement",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IDiagnosticsActions).PrepareForBridgeResistanceMeasurement(DiagnosticsSampleRateHz, DiagnosticsAAFilterFrequencyHz, MyCallback, data);
                }
            );
        }

        public void PrepareForDiagnostics(List<IDASCommunication> Units, uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, Callback callback, object callbackData)
        {
            APILogger.LogString(string.Format(
                "Entering DiagnosticsService.PrepareForDiagnostics on thread {0} with units: {1}{2}{3}",
                Thread.CurrentThread.ManagedThreadId,
                ArrayToString.ArrayObjectToString(Units),
                System.Environment.NewLine,
                GetCaller()));
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "CalibrationService.PrepareForCalibration", 
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IDiagnosticsActions).PrepareForDiagnostics(DiagnosticsSampleRateHz, DiagnosticsAAFilterFrequencyHz, MyCallback, data);
                }
            );
        }

        /// <summary>
        /// Blocks the calling thread until all four batches finish, pumping Windows Forms messages
        /// during the first and last waits but not during the arm and trigger waits. The caller
        /// sees Failure from every phase, the non-AllFinished statuses of the first phase, the
        /// Success statuses of the download phase and, last of all, the AllFinished data saved from
        /// the first phase.
        /// </summary>
        public void Diagnos(List<IDASCommunication> Units, Callback callback, object callbackData)
        {
            APILogger.LogString(String.Format(
                "Entering DiagnosticsService.Diagnos on thread {0} with units: {1}{2}{3}",
                Thread.CurrentThread.ManagedThreadId,
                ArrayToString.ArrayObjectToString(Units),
                System.Environment.NewLine,
                GetCaller()));
            Verify(Units, callback);
            // Largest squib delay and duration found, in ms; both start at 0.0, so with no
            // qualifying channel the arm and download checks receive zeros.
            double maxDelay = 0.0;
            double maxDuration = 0.0;
            foreach (IDASCommunication unit in Units)
            {
                // Reads ConfigData from every unit, which relies on Verify above having already
                // thrown for any null entry.
                foreach (DASModule module in unit.ConfigData.Modules)
                {
                    if (IsTom(module))
                    {
                        foreach (DASChannel channel in module.Channels)
                        {
                            if (channel is OutputSquibChannel)
                            {
                                OutputSquibChannel squibChannel = channel as OutputSquibChannel;
                                if(squibChannel.IsConfigured() && squibChannel.MeasurementType != OutputSquibChannel.SquibMeasurementType.CURRENT)
                                {
                                    // Each maximum is taken on its own: channels with delay 5 and
                                    // duration 10, and delay 20 and duration 2, give maxDelay 20
                                    // and maxDuration 10, a pair no single channel has.
                                    maxDuration = Math.Max(maxDuration, squibChannel.DurationMS);
                                    maxDelay = Math.Max(maxDelay, squibChannel.DelayMS);
                                }
                            }
                        }
                    }
                }
            }
            // One event is reused across all four phases and Reset after each wait, so only the
            // next phase's AllFinished can release the next wait.
            ManualResetEvent waitHandle = new ManualResetEvent(false);
            // Holds the first phase's AllFinished data, which reaches the caller only at the very
            // end; it stays null until that status arrives.
            CallbackData originalCallbackData = null;

            // Holds back AllFinished from the diagnostics batch so the caller does not see
            // completion yet, while every other status of this batch goes straight to the caller.
            ServiceBase.Callback continueOnCallback = (cbd) =>
            {
                if(cbd.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    originalCallbackData = cbd;
                    waitHandle.Set();
                }
                else
                {
                    callback(cbd);
                }
            };
            // get the data and wait for it 
            DASServiceLock.SetUnitsBusy(this, Units, continueOnCallback, callbackData, "CalibrationService.DiagnosAndGetResults",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IDiagnosticsActions).DiagnosAndGetResults(MyCallback, data);
                });

            // Polls every 100 ms and calls Application.DoEvents between polls, so a UI thread
            // running this method keeps handling messages while the batch reports in.
            while(waitHandle.WaitOne(100) == false)
            {
                Application.DoEvents();
            }
            waitHandle.Reset();
            // check the arm
            ServiceBase.Callback continueOnTriggerCheckCallback = (cbd3) =>
            {
                if (cbd3.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    waitHandle.Set();
                }
                else if (cbd3.Status == CallbackData.CallbackStatus.Failure)
                {
                    callback(cbd3);
                }
            };
            // In the arm and trigger phases only Failure reaches the caller; Success and other
            // statuses are dropped and AllFinished only releases the wait. A fixed 100 ms pause
            // precedes each of the last three batches.
            Thread.Sleep(100);
            // maxDelay and maxDuration from the squib scan go to TriggerCheckArm here and again to
            // TriggerCheckDownload later.
            DASServiceLock.SetUnitsBusy(this, Units, continueOnTriggerCheckCallback, callbackData, "CalibrationService.TriggerCheckArm",
                 (ServiceBase.ServiceBaseCallbackData data) =>
                 {
                     (data.unit as IDiagnosticsActions).TriggerCheckArm(maxDelay, maxDuration, MyCallback, data);
                 }
            );
            // Waits with no timeout and no message pumping, so Diagnos does not continue until
            // this batch reports AllFinished.
            waitHandle.WaitOne();

            waitHandle.Reset();
            // check the trigger
            continueOnTriggerCheckCallback = (cbd3) =>
            {
                if (cbd3.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    waitHandle.Set();
                }
                else if (cbd3.Status == CallbackData.CallbackStatus.Failure)
                {
                    callback(cbd3);
                }
            };
            Thread.Sleep(100);
            // Reassigning continueOnTriggerCheckCallback gives this batch a new delegate with the
            // same rules; the arm batch keeps the delegate it was given.
            DASServiceLock.SetUnitsBusy(this, Units, continueOnTriggerCheckCallback, callbackData, "CalibrationService.TriggerCheckTrigger",
                 (ServiceBase.ServiceBaseCallbackData data) =>
                 {
                     (data.unit as IDiagnosticsActions).TriggerCheckTrigger(MyCallback, data);
                 }
            );
            waitHandle.WaitOne();
            waitHandle.Reset();

            // A 1.5 s pause, plus the 100 ms one below, separates the end of the trigger check
            // from the start of the download check.
            Thread.Sleep(1500);

            // From the download phase only Success and Failure statuses reach the caller; its own
            // AllFinished only releases the wait, so the caller sees just one AllFinished in total.
            ServiceBase.Callback continueOnFinalCheckCallback = (cbd3) =>
            {
                if(cbd3.Status == CallbackData.CallbackStatus.Success || cbd3.Status == CallbackData.CallbackStatus.Failure)
                {
                    callback(cbd3);
                }
                if (cbd3.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    waitHandle.Set();
                }
            };

            // check the download
            Thread.Sleep(100);
            DASServiceLock.SetUnitsBusy(this, Units, continueOnFinalCheckCallback, callbackData, "CalibrationService.TriggerCheckDownload",
                 (ServiceBase.ServiceBaseCallbackData data) =>
                 {
                     (data.unit as IDiagnosticsActions).TriggerCheckDownload(maxDelay, maxDuration, MyCallback, data);
                 }
            );

            // Same pumping wait as the first phase, ending once the download batch reports
            // AllFinished.
            while (waitHandle.WaitOne(100) == false)
            {
                Application.DoEvents();
            }
            // The caller's completion signal is the AllFinished data saved from the diagnostics
            // batch, not the download batch's, so its contents reflect the first phase.
            callback(originalCallbackData);

        }

        /// <summary>
        /// Matches case-insensitively by lowercasing the serial number, so TOM, Tom and tom all
        /// count; any exception from SerialNumber is logged and treated as no match, so one
        /// unreadable module does not stop the squib scan in Diagnos.
        /// </summary>
        private bool IsTom(DASModule module)
        {
            try
            {
                if(module.SerialNumber().ToLower().Contains("tom"))
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                APILogger.Log("problem getting serial number", e);
            }
            return false;
        }

        /// <summary>
        /// Asks the unit for the stored diagnostics of event EventNumber, choosing the result set
        /// named by WhichResult.
        /// </summary>
        public void GetEventDiagnosticsResults(List<IDASCommunication> Units, int EventNumber, PrePostResults WhichResult, Callback callback, object callbackData)
        {
            APILogger.LogString(string.Format(
                "Entering DiagnosticsService.GetEventDiagnosticsResults on thread {0} with units: {1}{2}{3}",
                Thread.CurrentThread.ManagedThreadId,
                ArrayToString.ArrayObjectToString(Units),
                System.Environment.NewLine,
                GetCaller()));
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "CalibrationService.GetEventCalibrationResults",
                (ServiceBase.ServiceBaseCallbackData data) =>
                {
                    (data.unit as IDiagnosticsActions).GetEventDiagnosticsResults(EventNumber, WhichResult, MyCallback, data);
                }
            );
        }


        /// <summary>
        /// Same checks as the other services' Verify but against IDiagnosticsActions: the base
        /// checks first, then ArgumentException at the first null entry or first unit lacking the
        /// interface.
        /// </summary>
        protected override void Verify(List<IDASCommunication> Units, Callback callback)
        {
            base.Verify(Units, callback);
            foreach (IDASCommunication unit in Units)
            {
                if (unit == null)
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.DiagnosticsService_Verify_Err1);
                }
                if (!(unit is IDiagnosticsActions))
                {
                    throw new ArgumentException(RALMEDEX.DASLib.DASResource.Strings.DiagnosticsService_Verify_Err2);
                }
            }
        }


    }
}
