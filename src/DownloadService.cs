/*
 * Coordinates download operations across a list of DAS units. Each entry point logs the call, and
 * most validate the list first. Each then hands a per-unit call to DASServiceLock.SetUnitsBusy,
 * which invokes the unit's IDownloadActions method with MyCallback and that unit's callback data.
 * QueryDownload also holds back per-unit Success results until all units finish. It then shifts
 * trigger and record-start sample numbers so units line up on the largest level-trigger time-zero
 * correction, and only then replays those results. VerifyDownload adds request checks that only
 * Download applies.
 */
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Communication;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALMEDEX.DASLib.Service
{
    public class DownloadService : ServiceBase
    {
        /// <summary>
        /// Returns the name of the service.  Used for logging, etc.
        /// </summary>
        /// <returns></returns>
        public override string ServiceName()
        {
            return typeof(DownloadService).Name;
        }

        /// <summary>
        /// Forwards the event values to each unit's IDownloadActions.SetEventInfo, but in a
        /// different order than received: totalSamples and triggerSamples come before
        /// startRecordSample in the forwarded call.
        /// </summary>
        public void SetEventInfo(List<IDASCommunication> Units, ServiceBase.Callback callback, object callbackData, int eventIndex, Guid guid, string id,
            ulong startRecordSample, ulong totalSamples, ulong[] triggerSamples)
        {
            LogServiceStart("DownloadService.SetEventInfo", Units);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "DownloadService.SetEventInfo",
                delegate(ServiceBaseCallbackData data)
                {
                    (data.unit as IDownloadActions).SetEventInfo(eventIndex, id, guid, totalSamples, triggerSamples, startRecordSample,
                        MyCallback, data);
                });
        }

        /// <summary>
        /// Download the data from the given units.
        /// </summary>
        /// <param name="Units">A list of devices to retrieve data from</param>
        /// <param name="callback">A callback call once after each request is made to know when the caller should poll for
        /// data
        /// </param>
        /// <param name="callbackData">A data structure to returned to the caller for each callback</param>
        public void Download(List<IDASCommunication> Units, ServiceBase.Callback callback, object callbackData)
        {
            LogServiceStart("DownloadService.Download", Units);

            // Verify runs first, so VerifyDownload can read WhatToDownload and EventInfo from
            // entries already known to be non-null download-capable units.
            Verify(Units, callback);
            VerifyDownload(Units);

            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "DownloadService.Download", delegate(ServiceBaseCallbackData data)
            {
                (data.unit as IDownloadActions).Download(MyCallback, data);
            });
        }  

        public void QueryDownload(List<IDASCommunication> Units, ServiceBase.Callback callback, 
            object callbackData, int eventIndex)
        {
            LogServiceStart("DownloadService.QueryDownload", Units);
            Verify(Units, callback);
            // Holds Success callbacks from every unit in this call so they reach the caller only
            // after the trigger adjustments have run.
            List<ServiceBase.CallbackData> successUnits = new List<ServiceBase.CallbackData>();
            DASServiceLock.SetUnitsBusy(this, Units, delegate(ServiceBase.CallbackData data)
            {
                switch (data.Status)
                {
                    // Once every unit has answered, event data on all units is adjusted first.
                    // Buffered successes are then replayed in arrival order, and AllFinished comes
                    // last, so callers see adjusted trigger numbers while handling each success.
                    case ServiceBase.CallbackData.CallbackStatus.AllFinished:
                        MakeLevelTriggerAdjustments(Units, eventIndex);
                        foreach (var successData in successUnits)
                        {
                            callback(successData);
                        }
                        callback(data);
                        break;
                    case ServiceBase.CallbackData.CallbackStatus.Success:
                        successUnits.Add(data);
                        break;
                    // Progress, failure and any other status pass straight through without
                    // waiting.
                    default:
                        callback(data);
                        break;
                }
            }, 
            callbackData, "DownloadService.QueryDownload", 
            delegate(ServiceBase.ServiceBaseCallbackData data)
            {
                (data.unit as IDownloadActions).QueryDownload(MyCallback, data, eventIndex); 
            });
        }

        /// <summary>
        /// For each event index, finds the largest level-trigger time-zero shift in seconds that
        /// any module auto-applied. It then moves trigger and record-start sample numbers earlier
        /// on units where none of the triggered modules applied a shift.
        /// </summary>
        private void MakeLevelTriggerAdjustments(List<IDASCommunication> communicationDevices, int eventIndex)
        {

            int start = eventIndex;
            int stop = eventIndex;

            // -1 selects every event: stop begins at -1, takes the longest Events array length,
            // then drops by one. Lengths 2 and 3 give indices 0 to 2; with no EventInfo anywhere,
            // stop ends at -2 and the loop never runs.
            if (-1 == eventIndex)
            {
                start = 0;
                foreach (IDASCommunication communicationDevice in communicationDevices)
                {
                    if (communicationDevice.EventInfo != null)
                    {
                        stop = Math.Max(stop, communicationDevice.EventInfo.Events.Length);
                    }
                }

                stop--;
            }

            for (int index = start; index <= stop; index++)
            {
                var levelTriggerCorrections = new List<LevelTriggerCorrection>();
                foreach (IDASCommunication communicationDevice in communicationDevices)
                {
                    if (null != communicationDevice.EventInfo && index < communicationDevice.EventInfo.Events.Length)
                    {
                        foreach (DASModule module in communicationDevice.EventInfo.Events[index].Modules)
                        {
                            // Only positive auto-applied shifts count, each turned into seconds by
                            // the module's rate, so 50 samples at 10000 Hz give 0.005 s.
                            if (0 < module.GetLevelTriggerT0AdjustmentSamplesAutoApplied())
                            {
                                levelTriggerCorrections.Add(
                                    new LevelTriggerCorrection(communicationDevice.SerialNumber,
                                                               (double) module.GetLevelTriggerT0AdjustmentSamplesAutoApplied()/
                                                               (double) module.SampleRateHz));
                            }
                        }
                    }
                }

                // Takes the correction with the largest offset, the first one found on ties; null
                // when no module had a shift, which leaves this event untouched.
                LevelTriggerCorrection correctionThisStationSourceStation = levelTriggerCorrections
                    .FirstOrDefault(ltc => ltc.TimeZeroOffsetSec == levelTriggerCorrections.Max(m => m.TimeZeroOffsetSec));

                if (null != correctionThisStationSourceStation)
                {
                    foreach (IDASCommunication communicationDevice in communicationDevices)
                    {
                        if (null != communicationDevice.EventInfo && index < communicationDevice.EventInfo.Events.Length)
                        {
                            // A unit is adjusted only if none of its modules that have trigger
                            // samples reports a nonzero auto-applied shift; a module with no
                            // trigger samples never clears the flag.
                            bool bAdjustTrigger = true;
                            foreach (DASModule module in communicationDevice.EventInfo.Events[index].Modules)
                            {
                                for (int i = 0; i < module.TriggerSampleNumbers.Length; i++)
                                {
                                    if (0 != module.GetLevelTriggerT0AdjustmentSamplesAutoApplied())
                                    {
                                        bAdjustTrigger = false;
                                    }
                                }
                            }

                            if (bAdjustTrigger)
                            {
                                foreach (DASModule module in communicationDevice.EventInfo.Events[index].Modules)
                                {
                                    for (int i = 0; i < module.TriggerSampleNumbers.Length; i++)
                                    {
                                        // The chosen offset goes back into samples at this
                                        // module's own rate and is floored, so 0.005 s at 20000 Hz
                                        // gives 100 samples.
                                        double adjustmentInSamples 
                                            = Math.Floor(correctionThisStationSourceStation.TimeZeroOffsetSec 
                                            * module.SampleRateHz);

                                        // The module's own applied shift is subtracted, using 0
                                        // when that would go negative, so the unsigned result
                                        // cannot wrap.
                                        ulong thisStationAutoAdjustment
                                            = adjustmentInSamples
                                            >= module.GetLevelTriggerT0AdjustmentSamplesAutoApplied()
                                            ? Convert.ToUInt64(adjustmentInSamples
                                            - Convert.ToDouble(module.GetLevelTriggerT0AdjustmentSamplesAutoApplied())) : 0;

                                        // Triggers move earlier and clamp at 0: 1500 less 100
                                        // gives 1400, while 60 less 100 gives 0.
                                        module.TriggerSampleNumbers[i]
                                            = module.TriggerSampleNumbers[i] >= thisStationAutoAdjustment
                                            ? module.TriggerSampleNumbers[i] - thisStationAutoAdjustment : 0;

                                        // The start of the recording is moved once per module,
                                        // not once per trigger sample.
                                        if (0 == i)
                                        {
                                            module.StartRecordSampleNumber
                                                = module.StartRecordSampleNumber >= thisStationAutoAdjustment
                                                ? module.StartRecordSampleNumber = module.StartRecordSampleNumber
                                                    - thisStationAutoAdjustment : 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a unit serial number with a time-zero offset. The caller passes seconds, not
        /// samples, as the second argument, and these offsets are compared across units to pick the
        /// largest.
        /// </summary>
        private class LevelTriggerCorrection
        {
            public LevelTriggerCorrection(string dasId, double sampleOffset)
            {
                try
                {
                    DasId = dasId;
                    TimeZeroOffsetSec = sampleOffset;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(
                        "encountered problem initializing " + GetType().FullName, ex);
                }
            }

            public string DasId { get; private set; }
            public double TimeZeroOffsetSec { get; private set; }
        }


        public void QueryDownloadedStatus(List<IDASCommunication> Units, ServiceBase.Callback callback, object callbackData)
        {
            LogServiceStart("DownloadService.QueryDownloadedStatus", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "DownloadService.QueryDownloadedStatus",
            delegate(ServiceBaseCallbackData data)
            { (data.unit as IDownloadActions).QueryDownloadedStatus(MyCallback, data); });
        }

        public void SetTriggerSampleNumbers(List<IDASCommunication> Units, ServiceBase.Callback callback, object callbackData)
        {
            LogServiceStart("DownloadService.SetTriggerSampleNumbers", Units);
            Verify(Units, callback);
            DASServiceLock.SetUnitsBusy(this, Units, callback, callbackData, "DownloadService.SetTriggerSampleNumbers",
            delegate(ServiceBaseCallbackData data)
            { (data.unit as IDownloadActions).SetTriggerSampleNumbers(MyCallback, data); });
        }

        /// <summary>
        /// Checks run in this order so later lambdas can dereference WhatToDownload and EventInfo
        /// safely. An empty list also fails the event-number check, since it yields zero distinct
        /// values.
        /// </summary>
        protected void VerifyDownload(List<IDASCommunication> Units)
        {
            if (Units.Exists(das => das.WhatToDownload == null))
            {
                throw new ArgumentException("One or more DAS units have no data to download");
            }
            if (Units.Exists(das => das.EventInfo == null || das.EventInfo.Events == null || das.EventInfo.Events.Length == 0))
            {
                throw new ArgumentException("One or more DAS units have EventInfo==null");
            }
            if(Units.Select(das => das.WhatToDownload.EventNumber).Distinct().Count() != 1)
            {
                throw new ArgumentException("All DAS units must have the same event number");
            }
            // The range is inclusive: StartSample 0 to EndSample 99 is 100 samples. That passes
            // with SamplesToSkip 4 but fails with 3, since 100 mod 3 is 1; SamplesToSkip of 0 or 1
            // skips the check.
            if(Units.Exists(das => (das.WhatToDownload.SamplesToSkip > 1 && ((das.WhatToDownload.EndSample - das.WhatToDownload.StartSample + 1) % das.WhatToDownload.SamplesToSkip != 0))))
            {
                throw new ArgumentException("DownloadService.Download: When doing sub-sampling, number of samples must be a multiple of SamplesToSkip");
            }
        }

        /// <summary>
        /// Adds per-entry checks after the base ones, so every unit is non-null and implements
        /// IDownloadActions before the delegates cast to it.
        /// </summary>
        protected override void Verify(List<IDASCommunication> Units, Callback callback)
        {
            base.Verify(Units, callback);
            foreach (IDASCommunication das in Units)
            {
                if (das == null)
                {
                    throw new ArgumentException(DASResource.Strings.DownloadService_Verify_Err1);
                }
                if (!(das is IDownloadActions))
                {
                    throw new ArgumentException();
                }
            }
        }
    }
}
