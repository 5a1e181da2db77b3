/*
 * Builds per-channel diagnostics for one recorded event by querying event attributes from the
 * device one after another and merging them into an array of DiagnosticsResult. The scale-factor
 * query is required and fixes the channel count. Every later attribute is optional: it is copied
 * only when its array length matches that count, and otherwise the field is cleared. The finished
 * array is published through ChannelDiagnosticsResults, and the caller is told through the
 * packet's info object. The trigger-check actions launch workers that only report success, and
 * first-use-date support is reported as absent for this device.
 */
using System;

using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.Service
{
    public partial class Slice<T> : Communication<T>
        where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// Expects asyncInfo to be an EventDiagnosticsAsyncPacket. It reports progress in steps of
        /// 11 (11, 22, 33, 44, 55, 66, 77, 88) and then 100. It ends in exactly one of Error,
        /// Cancel or Success, except that no Success follows the early return for missing scale
        /// factors.
        /// </summary>
        private void AsyncGetEventDiagnosticsResults(object asyncInfo)
        {
            EventDiagnosticsAsyncPacket packet = asyncInfo as EventDiagnosticsAsyncPacket;
            // Holds the attribute name quoted in the outer error message. Only the first two
            // queries set it, because every later query has its own catch and does not reach the
            // outer handler.
            var attrUsed = "";
            try
            {
                DiagnosticsResult[] results = null;
                // One query object is reused for most attributes. Each step changes Key and
                // executes again, so Value must be copied into a local before the next SyncExecute
                // replaces it.
                QueryEventAttribute queryEvt = new QueryEventAttribute(this);
                queryEvt.EventNumber = (ushort)packet.EventNumber;
                queryEvt.Key = ArmAndEventAttributes.Scalefactors;
                attrUsed = ArmAndEventAttributes.Scalefactors.ToString();
                queryEvt.SyncExecute();
                float[] ScaleFactors = queryEvt.Value as float[];
                // Without scale factors there is no channel count, so it reports an error and
                // returns. It does not call Success and does not touch ChannelDiagnosticsResults.
                if (ScaleFactors == null || ScaleFactors.Length == 0)
                {
                    packet.info.Error("Slice.GetEventDiagnosticsResults: no scale factors found");
                    return;
                }
                // The channel number is the array index. For example, 4 scale factors yield
                // results for DAS channels 0 through 3, all tagged with the packet's event number.
                results = new DiagnosticsResult[ScaleFactors.Length];
                for (int i = 0; i < ScaleFactors.Length; i++)
                {
                    results[i] = new DiagnosticsResult();
                    results[i].DASChannelNumber = i;
                    results[i].EventNumber = packet.EventNumber;
                    results[i].ScalefactorMilliVoltsPerADC = ScaleFactors[i];
                }
                packet.info.Progress(11);

                // Any failure here, including a wrong-length array turned into an
                // ApplicationException, is caught by the bare catch. That catch sets every
                // expected excitation to 0 rather than null, unlike the optional fields further
                // on.
                queryEvt.Key = ArmAndEventAttributes.FactoryExcitations;
                attrUsed = ArmAndEventAttributes.FactoryExcitations.ToString();
                try
                {
                    queryEvt.SyncExecute();
                    float[] factoryExcitations = queryEvt.Value as float[];
                    if (factoryExcitations == null || factoryExcitations.Length != results.Length)
                    {
                        throw new ApplicationException();
                    }
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].ExpectedExcitationMilliVolts = factoryExcitations[i];
                    }
                }
                catch
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].ExpectedExcitationMilliVolts = 0;
                    }
                }
                packet.info.Progress(22);

                try
                {
                    // The MeasuredExcitationMilliVolts field is filled from the
                    // ExpectedExcitations attribute. For example, a returned 5.0 becomes 5000.
                    queryEvt.Key = ArmAndEventAttributes.ExpectedExcitations;
                    queryEvt.SyncExecute();
                    float[] expectedExcitations = queryEvt.Value as float[];
                    if (expectedExcitations == null || expectedExcitations.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredExcitationMilliVolts = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredExcitationMilliVolts = expectedExcitations[i] * 1000d; // Service returns volts, we need mV
                        }
                    }

                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].MeasuredExcitationMilliVolts = null;
                    }
                }
                packet.info.Progress(33);

                try
                {
                    // Target shunts are queried only when the device supports READ_INPUT_GAINS.
                    // Otherwise the array stays null and every target shunt value becomes null.
                    float[] targetShunts = null;
                    if (IsCommandSupported(Commands.READ_INPUT_GAINS))
                    {
                        queryEvt.Key = ArmAndEventAttributes.TargetShunts;
                        queryEvt.SyncExecute();
                        targetShunts = queryEvt.Value as float[];
                    }

                    if (targetShunts == null || targetShunts.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].TargetShuntDeflectionMv = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].TargetShuntDeflectionMv = targetShunts[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].TargetShuntDeflectionMv = null;
                    }
                }
                packet.info.Progress(44);

                try
                {
                    // Measured shunt deflections follow the same pattern: they are copied when the
                    // lengths match and set to null on mismatch or on any exception.
                    queryEvt.Key = ArmAndEventAttributes.MeasuredShunts;
                    queryEvt.SyncExecute();
                    float[] measuredShunts = queryEvt.Value as float[];

                    if (measuredShunts == null || measuredShunts.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredShuntDeflectionMv = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredShuntDeflectionMv = measuredShunts[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].MeasuredShuntDeflectionMv = null;
                    }
                }
                packet.info.Progress(55);

                try
                {
                    // No progress is reported after the gains or calibration steps. The next
                    // report is 66, after the offsets.
                    queryEvt.Key = ArmAndEventAttributes.MeasuredGains;
                    queryEvt.SyncExecute();
                    float[] measuredGains = queryEvt.Value as float[];
                    if (measuredGains == null || measuredGains.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredGain = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredGain = measuredGains[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].MeasuredGain = null;
                    }
                }

                try
                {
                    // Target calibration signals are copied per channel. A missing or wrong-length
                    // array, or a failed query, clears them all to null.
                    queryEvt.Key = ArmAndEventAttributes.TargetCals;
                    queryEvt.SyncExecute();
                    float[] targetCals = queryEvt.Value as float[];

                    if (targetCals == null || targetCals.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].TargetCalSignalMv = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].TargetCalSignalMv = targetCals[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].TargetCalSignalMv = null;
                    }
                }
                try
                {
                    // Measured calibration signals use the same match-or-null rule as the target
                    // calibration signals above.
                    queryEvt.Key = ArmAndEventAttributes.MeasuredCals;
                    queryEvt.SyncExecute();
                    float[] measuredCals = queryEvt.Value as float[];

                    if (measuredCals == null || measuredCals.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredCalSignalMv = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredCalSignalMv = measuredCals[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].MeasuredCalSignalMv = null;
                    }
                }

                try
                {
                    // Measured offsets must be filled before the offset step below, which divides
                    // them by the scale factor to compute RemovedOffsetADC.
                    queryEvt.Key = ArmAndEventAttributes.MeasuredOffsets;
                    queryEvt.SyncExecute();
                    float[] measuredOffsets = queryEvt.Value as float[];
                    if (measuredOffsets == null || measuredOffsets.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredOffsetMilliVolts = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].MeasuredOffsetMilliVolts = measuredOffsets[i];
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].MeasuredOffsetMilliVolts = null;
                    }
                }
                packet.info.Progress(66);

                try
                {
                    // Two offset arrays are read. OffsetsAfterRemove is the primary value, and
                    // FinalOffsets, read through a second query object, is used only as a fallback
                    // for channels whose primary value is zero.
                    queryEvt.Key = ArmAndEventAttributes.OffsetsAfterRemove;
                    queryEvt.SyncExecute();
                    short[] offsetAfterRemove = queryEvt.Value as short[];
                    QueryEventAttribute queryEvt2 = new QueryEventAttribute(this);
                    queryEvt2.EventNumber = (ushort)packet.EventNumber;
                    queryEvt2.Key = ArmAndEventAttributes.FinalOffsets;
                    queryEvt2.SyncExecute();
                    short[] offsetOperation = queryEvt2.Value as short[];

                    // If OffsetsAfterRemove is missing or its length does not match, the whole
                    // block is skipped. FinalOffsetADC and RemovedOffsetADC then keep whatever
                    // values the DiagnosticsResult constructor gave them.
                    if (offsetAfterRemove != null && offsetAfterRemove.Length == results.Length)
                    {
                        // Flattens RemoveOffset from the configured modules and channels in order.
                        // This relies on channel order matching the result index and on every
                        // channel being an AnalogInputDASChannel. A failed cast or an index past
                        // the results length throws into the catch below, which nulls every
                        // FinalOffsetADC.
                        bool[] isBridge = new bool[results.Length];
                        int i = 0;
                        foreach (DASModule module in ConfigData.Modules)
                        {
                            foreach (DASChannel chan in module.Channels)
                            {
                                isBridge[i] = ((AnalogInputDASChannel)chan).RemoveOffset;
                                i++;
                            }
                        }

                        var count = results.Length;
                        for (int idx = 0; idx < count; idx++)
                        {
                            results[idx].FinalOffsetADC = offsetAfterRemove[idx];
                            // A zero offset is replaced by the FinalOffsets entry at the same
                            // index. This happens only when that array exists and is long enough,
                            // so a shorter array leaves trailing channels at zero.
                            if (results[idx].FinalOffsetADC == 0 && offsetOperation != null)
                            {
                                if (idx < offsetOperation.Length)
                                    results[idx].FinalOffsetADC = offsetOperation[idx];
                            }
                            // An exception while computing one channel's removed offset, such as
                            // an Int32 overflow in the conversion, is swallowed. Only that
                            // channel's RemovedOffsetADC is affected, and the loop continues.
                            try
                            {
                                // A zero scale factor would make the division below meaningless,
                                // so the removed offset is set to 0. Channels without
                                // RemoveOffset, or without a measured offset, also get 0.
                                if (results[idx].ScalefactorMilliVoltsPerADC == 0) 
                                {
                                    results[idx].RemovedOffsetADC = 0; 
                                }
                                else if (results[idx].MeasuredOffsetMilliVolts == null || !isBridge[idx])
                                {
                                    results[idx].RemovedOffsetADC = 0;
                                }
                                else 
                                { 
                                    // Converts the measured offset to ADC counts and subtracts the
                                    // final offset, rounding to the nearest integer. For example,
                                    // 2.5 mV at 0.01 mV per ADC gives 250 counts, and a final
                                    // offset of 30 then gives 220.
                                    results[idx].RemovedOffsetADC = System.Convert.ToInt32((results[idx].MeasuredOffsetMilliVolts.Value / results[idx].ScalefactorMilliVoltsPerADC) - results[idx].FinalOffsetADC.Value);
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception)
                {
                    // Only FinalOffsetADC is cleared here. RemovedOffsetADC values already
                    // computed for earlier channels in the loop are left as they are.
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].FinalOffsetADC = null;
                    }
                }
                packet.info.Progress(77);

                try
                {
                    queryEvt.Key = ArmAndEventAttributes.NoisePercentFullScale;
                    queryEvt.SyncExecute();
                    // The noise value read here is rescaled below rather than copied as-is.
                    float[] noise = queryEvt.Value as float[];
                    if (noise == null || noise.Length != results.Length)
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            results[i].NoisePercentFullScale = null;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < results.Length; i++)
                        {
                            // Scales the raw value by MinBridgeResistanceOhms and divides by
                            // 32768. For example, a factor of 100 and a raw value of 327.68 give
                            // 1.0.
                            results[i].NoisePercentFullScale = (MinBridgeResistanceOhms * noise[i]) / 32768.0;
                        }
                    }
                }
                catch (Exception)
                {
                    for (int i = 0; i < results.Length; i++)
                    {
                        results[i].NoisePercentFullScale = null;
                    }
                }
                packet.info.Progress(88);
                // Progress ends on 100, after 88 above, so callers see the final step before
                // Success.
                packet.info.Progress(100);
                // Results are published only after every step has finished. An early return or an
                // exception leaves the previous ChannelDiagnosticsResults in place.
                ChannelDiagnosticsResults = results;
                packet.info.Success();
            }
            catch (CanceledException)
            {
                // Cancellation reported by the scale-factor or factory-excitation queries ends
                // here. Later queries catch Exception themselves, so any cancellation they raise
                // is absorbed there instead.
                packet.info.Cancel();
            }
            catch (Exception ex)
            {
                // The message names the last attribute recorded in attrUsed. This helps identify
                // which of the first two queries failed.
                packet.info.Error(ex.Message + " Attribute: " + attrUsed, ex);
            }
        }

        /// <summary>
        /// The delay and duration arguments are not used. The callback and user data are wrapped in
        /// a new async info object, and the named worker is started, which then reports success.
        /// </summary>
        void IDiagnosticsActions.TriggerCheckArm(double delay, double duration, ServiceCallback callback, object userData)
        {
            DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
            packet.info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("SLICE.TriggerCheckArm", AsyncTriggerCheckArm, packet);
        }

        // does nothing -- just returns success
        private void AsyncTriggerCheckArm(object asyncInfo)
        {
            // Reports success straight away without sending any command to the device.
            DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;
            packet.info.Success();
        }

        /// <summary>
        /// The callback and user data are wrapped in a new async info object and passed to a worker
        /// that only reports success.
        /// </summary>
        void IDiagnosticsActions.TriggerCheckTrigger(ServiceCallback callback, object userData)
        {
            DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
            packet.info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("SLICE.TriggerCheckTrigger", AsyncTriggerCheckTrigger, packet);
        }

        // does nothing -- just returns success
        private void AsyncTriggerCheckTrigger(object asyncInfo)
        {
            // No device work is done, so success is signalled immediately.
            DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;
            packet.info.Success();
        }

        /// <summary>
        /// The delay and duration arguments are ignored, as they are in TriggerCheckArm.
        /// </summary>
        void IDiagnosticsActions.TriggerCheckDownload(double delay, double duration, ServiceCallback callback, object userData)
        {
            DiagnosticsAsyncPacket packet = new DiagnosticsAsyncPacket();
            packet.info = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("SLICE.TriggerCheckDownload", AsyncTriggerCheckDownload, packet);
        }

        // does nothing -- just returns success
        private void AsyncTriggerCheckDownload(object asyncInfo)
        {
            // Completes with success at once, the same as the other two trigger-check workers.
            DiagnosticsAsyncPacket packet = asyncInfo as DiagnosticsAsyncPacket;
            packet.info.Success();
        }

        /// <summary>
        /// Declared virtual, so a subclass can return a different ConfigAttributes for the given
        /// communication object.
        /// </summary>
        protected virtual ConfigAttributes GetConfigAttributes(RALMEDEX.DASLib.Communication.ICommunication com)
        {
            return new ConfigAttributes(com);
        }

        public virtual void SetFirstUseDate(DateTime date)
        {
            // Throws for every date. No device command is sent.
            throw new NotSupportedException("Not supported for SLICE");
        }

        public virtual void ReadFirstUseDate()
        {
            // Does not query the device. It marks the feature unsupported and clears any stored
            // date, so callers should check IsFirstUseDateSupported before reading FirstUseDate.
            IsFirstUseDateSupported = false;
            FirstUseDate = null;
        }
    }
}
