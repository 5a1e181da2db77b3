/*
 * Runs channel and base-unit diagnostics on a SLICE stack: each step builds a device command, runs
 * it synchronously and writes the readings into a DiagnosticsResult array that is indexed the same
 * way as the DiagnosticsActions array. Most channel steps count the channels whose flag is set and
 * pack their DAS channel numbers as bytes into one request, in array order. They then walk the
 * actions again with a second cursor, so the n-th reply entry lands in the result of the n-th
 * flagged channel. Checks the device may lack either test IsCommandSupported first or catch
 * NotImplementedException, and both paths null the affected result fields instead of failing.
 * MeasureFinalOffset derives RemovedOffsetADC only where MeasuredOffsetMilliVolts already holds a
 * value, so it depends on MeasureOffset having filled that field earlier.
 */
using System;
using System.Linq;
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Service
{
    public partial class Slice<T> where T : IConnection, new()
    {
        /// <summary>
        /// Fills the excitation readings for the channels in ChannelActions; results must be at
        /// least as long as ChannelActions, because both are indexed by i.
        /// </summary>
        private void MeasureExcitation(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            // Returns without sending anything when no action asks for excitation.
            if (ChannelActions.Count(a => a.MeasureExcitation) <= 0)
                return;
                
            // One command object of each kind is reused for every channel; DeviceID and the
            // selected field are reassigned on each pass.
            var _BridgeChannel = new Command.SLICE.MeasureBridgeDiagnosticChannel(this);
            var _IEPEChannel = new Command.SLICE.MeasureIEPEDiagnosticChannel(this);
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                // The module type decides which command applies, so the module is looked up before
                // the channel's own MeasureExcitation flag is read.
                var moduleArrayIndex = Convert.ToInt32(DASInfo.MapDASChannelNumber2ModuleArrayIndex(ChannelActions[i].DASChannelNumber));
                if (DASInfo.Modules[moduleArrayIndex].TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE)
                {
                    // IEPE channels read the Voltage diagnostic field of their module.
                    _IEPEChannel.DeviceID = DASInfo.MapDASChannelNumber2ModuleDeviceID(ChannelActions[i].DASChannelNumber);
                    _IEPEChannel.DiagnosticField = Command.SLICE.MeasureIEPEDiagnosticChannel.IEPEDiagnosticChannelList.Voltage;
                    _IEPEChannel.SyncExecute();
                    // Measurement is scaled by 1000 into millivolts; a reading of 23.9 gives
                    // 23900.
                    results[i].MeasuredExcitationMilliVolts = _IEPEChannel.Measurement * 1000;
                    // The expected IEPE value is the fixed 24000 mV, not a value taken from the
                    // configuration.
                    results[i].ExpectedExcitationMilliVolts = 24000;

                }
                else
                    if (ChannelActions[i].MeasureExcitation)
                    {
                        // The channel's position within its module picks the excitation source: 0,
                        // 1 and 2 map to Excitation, Excitation2 and Excitation3.
                        switch (DASInfo.MapDASChannelNumber2ModuleChannelNumber(ChannelActions[i].DASChannelNumber))
                        {
                            case 0:
                                _BridgeChannel.Channel = Command.SLICE.MeasureBridgeDiagnosticChannel.BridgeDiagnosticChannelList.Excitation;
                                break;

                            case 1:
                                _BridgeChannel.Channel = Command.SLICE.MeasureBridgeDiagnosticChannel.BridgeDiagnosticChannelList.Excitation2;
                                break;

                            case 2:
                                _BridgeChannel.Channel = Command.SLICE.MeasureBridgeDiagnosticChannel.BridgeDiagnosticChannelList.Excitation3;
                                break;

                            // Other positions are reported through info.Error, and the loop goes
                            // on to measure the channel.
                            default:
                                info.Error("MeasureExcitation: Unknown channel number: " +
                                    DASInfo.MapDASChannelNumber2ModuleChannelNumber(ChannelActions[i].DASChannelNumber).ToString());
                                break;
                        }

                        // if excitation measured takes too long to come up, device setting might not
                        // have updated yet -- loop a couple of times to try to get re-measured value
                        for (int cycle = 0; cycle < 2; cycle++)
                        {
                            // Each cycle sets DeviceID and sends the measurement again, so a
                            // second cycle gets a new reading, not the cached one.
                            _BridgeChannel.DeviceID = DASInfo.MapDASChannelNumber2ModuleDeviceID(ChannelActions[i].DASChannelNumber);
                            _BridgeChannel.SyncExecute();
                            // The stored value is overwritten each cycle, so the result keeps the
                            // last reading taken.
                            results[i].MeasuredExcitationMilliVolts = _BridgeChannel.Measurement * 1000;

                            float excitationTarget;
                            var moduleIndex =
                                DASInfo.MapDASChannelNumber2ModuleArrayIndex(ChannelActions[i].DASChannelNumber);
                            var channelIndex =
                                DASInfo.MapDASChannelNumber2ModuleChannelNumber(ChannelActions[i].DASChannelNumber);
                            // A target is taken from the configuration only when the module and
                            // channel indexes both fall inside the configured arrays.
                            if (ConfigData != null && ConfigData.Modules != null &&
                                ConfigData.Modules.Length > moduleIndex &&
                                ConfigData.Modules[moduleIndex].Channels != null &&
                                ConfigData.Modules[moduleIndex].Channels.Length > channelIndex)
                            {
                                // Only analog input channels carry an Excitation setting here; any
                                // other channel type in the configuration throws
                                // NotImplementedException.
                                var channel = ConfigData.Modules[moduleIndex].Channels[channelIndex] as AnalogInputDASChannel;
                                if (channel != null)
                                    excitationTarget = (float)(RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.GetExcitationVoltageMagnitudeFromEnum(channel.Excitation) * 0.98f);
                                else
                                    throw new NotImplementedException(
                                        "MeasureExcitation: Only analog channels implemented!");
                            }
                            else
                                excitationTarget = (float)4.9;

                            // Measurement and target are both in volts; with the 4.9 V fallback, a
                            // first reading of 4.5 triggers one more measurement, and at most two
                            // are taken.
                            if (_BridgeChannel.Measurement >= excitationTarget)
                                break;
                        }
                    }
                    else
                        results[i].MeasuredExcitationMilliVolts = 0;
            }
        }

        /// <summary>
        /// Measures the offsets of all flagged channels in one stack request and stores them in
        /// millivolts per channel.
        /// </summary>
        private void MeasureOffset(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            // channelCount sizes the request and is sent as a byte, so it must stay within 0–255.
            int channelCount = ChannelActions.Count(a => a.MeasureOffset);
            if (channelCount == 0)
                return;
            var cmd = new Command.SLICE.MeasureStackChannelOffset(this);
            // The command is told how many entries ChannelList holds; the two must agree.
            cmd.NumberOfChannels = (byte)channelCount;
            cmd.DeviceID = 0;
            var channelList = new byte[channelCount];
            int arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].MeasureOffset)
                {
                    // DAS channel numbers are cast to byte, so channels numbered above 255 do not
                    // fit this request.
                    channelList[arrayIndex++] = (byte)ChannelActions[i].DASChannelNumber;
                }
            }
            cmd.ChannelList = channelList;
            cmd.SyncExecute();
            arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].MeasureOffset)
                {
                    // MeasuredOffset is read in the same order the channels were packed, so
                    // arrayIndex tracks the request position, not i.
                    double millivolts = cmd.MeasuredOffset[arrayIndex];
                    results[i].MeasuredOffsetMilliVolts = millivolts;
                    {
                        ++arrayIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Asks the stack to zero the offset of each flagged channel toward ZeroTargetValue within
        /// TargetToleranceValue; it writes nothing into results.
        /// </summary>
        private void RemoveOffset(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            int channelCount = ChannelActions.Count(a => a.RemoveOffset);
            if (channelCount == 0)
                return;
            // The second argument gives this command a wait of 600000, much longer than the other
            // commands here are given.
            var cmd = new Command.SLICE.OffsetChannel(this, 600000); // long wait to zero
            cmd.DeviceID = 0;

            // The three arrays are parallel: entry n of each describes the n-th flagged channel.
            var rawChannelList = new byte[channelCount];
            var zeroTarget = new short[channelCount];
            var targetTolerance = new ushort[channelCount];
            int arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].RemoveOffset)
                {
                    rawChannelList[arrayIndex] = (byte)ChannelActions[i].DASChannelNumber;
                    // Every channel gets the same shared target and tolerance values.
                    zeroTarget[arrayIndex] = ZeroTargetValue;
                    targetTolerance[arrayIndex] = TargetToleranceValue;
                    ++arrayIndex;
                }
            }
            cmd.StackChannelList = rawChannelList;
            cmd.ZeroTarget = zeroTarget;
            cmd.TargetTolerance = targetTolerance;
            cmd.SyncExecute();
        }

        /// <summary>
        /// Reads the current sample rate, fetches averaged samples for the stack, writes them back
        /// as runtime averages and records the final and removed offsets for every result entry.
        /// </summary>
        private void MeasureFinalOffset(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            // The initial 1 is always replaced by the queried value below.
            int sampleRate = 1;
            var cmdSampleRate = new Command.SLICE.QueryArmAttribute(this);
            cmdSampleRate.Key = Command.SLICE.AttributeTypes.ArmAndEventAttributes.SetSample;
            cmdSampleRate.SyncExecute();
            // The attribute value is unboxed as uint before it becomes int, so the stored value
            // must be a uint.
            sampleRate = (int)(uint)cmdSampleRate.Value;
            bool nonZeroSampleRate = sampleRate != 0;
            // A zero sample rate would request zero samples, so it throws before any averaging
            // starts.
            if ( ! nonZeroSampleRate) // Should probably never be 0... but just in case.
            {
                throw new Exception("MeasureFinalOffset: Samplerate is 0");
            }

            var cmd = new Command.SLICE.RetrieveSampleAverage(this);
            cmd.DeviceID = 0;
            // Averages about 1/30 of a second of data: at 10000 samples per second this gives
            // 333.33, truncated to 333.
            var newSamples = sampleRate * 0.03333333333333333;  // divide by 30, times 1.
            cmd.Samples = (ushort)(newSamples);
            // Low rates truncate to zero (20 per second gives 0.67, which becomes 0), so at least
            // one sample is always requested.
            if (cmd.Samples < 1)
            {
                cmd.Samples = 1;
            }

            cmd.SyncExecute();

            // Now wirte those samples back to the Arm data.
            var cmdSetArmAttr = new Command.SLICE.SetArmAttribute(this);
            // Arm Data is already binary block, so we just pass it in.
            cmdSetArmAttr.SetValue(Command.SLICE.AttributeTypes.ArmAndEventAttributes.RuntimeAverages, cmd._data, true);
            cmdSetArmAttr.SyncExecute();
            // Unlike the other steps, this loop covers every result entry, whatever its flags, and
            // looks each one up by its own DASChannelNumber.
            for (int i = 0; i < results.Length; i++)
            {
                results[i].FinalOffsetADC = cmd.GetChannelData(results[i].DASChannelNumber); 
                // A missing FinalOffsetADC, or a zero scale factor that makes the quotient
                // infinite or NaN, throws here and leaves RemovedOffsetADC as it was.
                try
                {
                    if (results[i].MeasuredOffsetMilliVolts.HasValue)
                    {
                        // Offset in counts minus the remaining offset: 12 mV at 0.01 mV per count
                        // is 1200 counts; with a final offset of 15 the removed offset is 1185,
                        // rounded by Convert.ToInt32.
                        results[i].RemovedOffsetADC = Convert.ToInt32((results[i].MeasuredOffsetMilliVolts.Value/results[i].ScalefactorMilliVoltsPerADC) - results[i].FinalOffsetADC.Value);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Measures the noise of the flagged channels and stores it as a percentage of full scale.
        /// </summary>
        private void MeasureNoise(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            var channelCount = ChannelActions.Count(a => a.MeasureNoise);
            if (channelCount == 0)
                return;
            var cmd = new Command.SLICE.MeasureChannelNoiseStatistic(this);
            cmd.DeviceID = 0;
            var rawChannelList = new byte[channelCount];
            var useGainOfOne = new bool[channelCount];
            int arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].MeasureNoise)
                {
                    rawChannelList[arrayIndex] = (byte)ChannelActions[i].DASChannelNumber;
                    // Every channel is measured at its configured gain, since the gain-of-one
                    // option is always false.
                    useGainOfOne[arrayIndex] = false;
                    ++arrayIndex;
                }
            }
            cmd.ChannelList = rawChannelList;
            cmd.UseGainOfOne = useGainOfOne;
            cmd.SyncExecute();
            arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].MeasureNoise)
                {
                    var standardDeviation = cmd.StandardDeviation[arrayIndex];
                    // The standard deviation in ADC counts is divided by 32768, half of the 16-bit
                    // span: 327.68 counts gives 1%.
                    var percentNoise      = (100f * standardDeviation) / 32768;
                    results[i].NoisePercentFullScale = percentNoise;
                    ++arrayIndex;
                }
            }
        }

        /// <summary>
        /// Fetches cal-signal results for the flagged channels; the method is virtual, so derived
        /// classes can replace it.
        /// </summary>
        protected virtual void PerformCalSignalCheck(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            int channelCount = ChannelActions.Count(a => a.PerformCalSignalCheck);
            if (channelCount == 0)
                return;
            var cmd = new Command.SLICE.QueryChannelCalSignalResults(this);
            cmd.DeviceID = 0;
            var rawChannelList = new byte[channelCount];
            int arrayIndex = 0;
            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].PerformCalSignalCheck)
                {
                    rawChannelList[arrayIndex] = (byte)ChannelActions[i].DASChannelNumber;
                    ++arrayIndex;
                }
            }
            cmd.StackChannelList = rawChannelList;
            try
            {
                cmd.SyncExecute();
                arrayIndex = 0;
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformCalSignalCheck)
                    {
                        // A successful reply clears the failure flag and copies the actual and
                        // target millivolts for each channel in request order.
                        results[i].CalSignalCheckFailed = false;
                        results[i].MeasuredCalSignalMv = cmd.ActualMV[arrayIndex];
                        results[i].TargetCalSignalMv = cmd.TargetMV[arrayIndex];
                        ++arrayIndex;
                    }
                }
            }
            catch (NotImplementedException)
            {
                // When the command is not implemented, the values are nulled, and
                // CalSignalCheckFailed keeps whatever it held before.
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformCalSignalCheck)
                    {
                        results[i].MeasuredCalSignalMv = null;
                        results[i].TargetCalSignalMv = null;
                    }
                }
            }
            catch (Exception e)
            {
                // A response status of 192 marks every flagged channel as failed with null values;
                // any other status rethrows the original exception with its stack.
                if ((int)cmd.ResponseStatus == 192)
                {
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformCalSignalCheck)
                        {
                            results[i].CalSignalCheckFailed = true;
                            results[i].MeasuredCalSignalMv = null;
                            results[i].TargetCalSignalMv = null;
                        }
                    }
                }
                else
                {
                    // a NAK or exception occurred on the completion
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads shunt deflection results for the flagged channels when the protocol supports the
        /// command, and nulls them otherwise.
        /// </summary>
        private void PerformShuntCheck(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            if (IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.QueryChannelShuntResults))
            {
                // The flag count is only checked in the supported branch; the unsupported branch
                // walks the actions anyway and changes nothing when none are flagged.
                var channelCount = ChannelActions.Count(a => a.PerformShuntCheck);
                if (channelCount <= 0)
                    return;
                var cmd = new Command.SLICE.QueryChannelShuntResults(this);
                cmd.DeviceID = 0;
                var rawChannelList = new byte[channelCount];
                var arrayIndex = 0;
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformShuntCheck)
                    {
                        rawChannelList[arrayIndex] = (byte)ChannelActions[i].DASChannelNumber;
                        ++arrayIndex;
                    }
                }
                cmd.StackChannelList = rawChannelList;
                try
                {
                    cmd.SyncExecute();
                    arrayIndex = 0;
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformShuntCheck)
                        {
                            // Success clears ShuntDeflectionFailed and copies actual and target
                            // deflection in request order.
                            results[i].ShuntDeflectionFailed = false;
                            results[i].MeasuredShuntDeflectionMv = cmd.ActualDeflectionMV[arrayIndex];
                            results[i].TargetShuntDeflectionMv = cmd.TargetDeflectionMV[arrayIndex];
                            ++arrayIndex;
                        }
                    }
                }
                catch (NotImplementedException)
                {
                    for (var i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformShuntCheck)
                        {
                            // NotImplementedException nulls the values and leaves
                            // ShuntDeflectionFailed untouched.
                            results[i].MeasuredShuntDeflectionMv = null;
                            results[i].TargetShuntDeflectionMv = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Status 183 is treated as a failed shunt check on every flagged channel
                    // instead of as an error.
                    if ((int)cmd.ResponseStatus == 183)
                    {
                        for (var i = 0; i < ChannelActions.Length; i++)
                        {
                            if (ChannelActions[i].PerformShuntCheck)
                            {
                                results[i].ShuntDeflectionFailed = true;
                                results[i].MeasuredShuntDeflectionMv = null;
                                results[i].TargetShuntDeflectionMv = null;
                            }
                        }
                    }
                    else
                    {
                        // some other error and its really an error.
                        throw;
                    }
                }
            }
            else
            {
                // Without protocol support, no command is sent and the flagged channels report
                // null deflection values.
                for (var i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformShuntCheck)
                    {
                        results[i].MeasuredShuntDeflectionMv = null;
                        results[i].TargetShuntDeflectionMv = null;
                    }
                }
            }
        }

        /// <summary>
        /// Sends no command: flagged channels get null MeasuredGain and TargetGain, which derived
        /// classes can replace by overriding.
        /// </summary>
        protected virtual void PerformVoltageInsertionCheck(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            var channelCount = ChannelActions.Count(a => a.PerformVoltageInsertCheck);
            if (channelCount == 0)
                return;


            for (int i = 0; i < ChannelActions.Length; i++)
            {
                if (ChannelActions[i].PerformVoltageInsertCheck)
                {
                    results[i].MeasuredGain = null;
                    results[i].TargetGain = null;
                }
            }
        }

        /// <summary>
        /// Measures bridge resistance in ohms for the flagged channels when the protocol supports
        /// it, and otherwise sets their BridgeResistance to null.
        /// </summary>
        private void PerformBridgeResistanceMeasurement(
            DiagnosticsActions[] ChannelActions,
            SliceServiceAsyncInfo info,
            ref DiagnosticsResult[] results)
        {
            if (IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.MeasureStackChannelBridgeResistance))
            {
                var channelCount = ChannelActions.Count(a => a.MeasureBridgeResistance);
                if (channelCount <= 0)
                    return;
                var cmd = new Command.SLICE.MeasureStackChannelBridgeResistance(this);
                cmd.DeviceID = 0;
                var rawChannelList = new byte[channelCount];
                var arrayIndex = 0;
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].MeasureBridgeResistance)
                    {
                        rawChannelList[arrayIndex] = (byte)ChannelActions[i].DASChannelNumber;
                        ++arrayIndex;
                    }
                }
                cmd.StackChannelList = rawChannelList;
                cmd.SyncExecute();
                arrayIndex = 0;
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].MeasureBridgeResistance)
                    {
                        // The reply array follows request order, so arrayIndex rather than i
                        // selects the value.
                        results[i].BridgeResistance = cmd.MeasuredBridgeResistanceOhms[arrayIndex];
                        ++arrayIndex;
                    }
                }
            }
            else
            {
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].MeasureBridgeResistance)
                    {
                        results[i].BridgeResistance = null;
                    }
                }
            }
        }


        /// <summary>
        /// Builds a new BaseInputValues from a SLICEBaseInputReader and assigns it to BaseInput at
        /// the end, so BaseInput is replaced whole rather than edited field by field.
        /// </summary>
        private void GetBaseInputs(SliceServiceAsyncInfo info)
        {
            var baseInputs = new BaseInputValues();
            var baseInputReader = new SLICEBaseInputReader(this);
            baseInputs.InputMilliVolts = baseInputReader.InputMilliVolts;
            baseInputs.TemperatureC = baseInputReader.TemperatureC;
            // The reader's backup voltage is stored as the battery voltage.
            baseInputs.BatteryMilliVolts = baseInputReader.BackupMilliVolts;
            baseInputs.BatteryIsCharging = baseInputReader.BatteryIsCharging;
            BaseInput = baseInputs;
        }

        /// <summary>
        /// Returns the main input voltage in millivolts; a measurement of 12.5 gives 12500.
        /// </summary>
        private double MeasureInputMilliVolts()
        {
            var cmd = new Command.SLICE.MeasureBaseDiagnosticChannel(this);
            cmd.Channel = Command.SLICE.MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.MainInput;
            cmd.DeviceGroup = 0;
            cmd.DeviceID = 0;
            cmd.SyncExecute();
            return cmd.Measurement * 1000;
        }

        /// <summary>
        /// Unlike the voltage readers, temperature is returned without scaling.
        /// </summary>
        private double MeasureTemperatureC()
        {
            var cmd = new Command.SLICE.MeasureBaseDiagnosticChannel(this);
            cmd.Channel = Command.SLICE.MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.Temperature;
            cmd.DeviceGroup = 0;
            cmd.DeviceID = 0;
            cmd.SyncExecute();
            return cmd.Measurement;
        }

        /// <summary>
        /// Returns the backup battery voltage in millivolts, scaled by 1000 like the main input.
        /// </summary>
        private double MeasureBackupMilliVolts()
        {
            var cmd = new Command.SLICE.MeasureBaseDiagnosticChannel(this);
            cmd.Channel = Command.SLICE.MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.BackupBattery;
            cmd.DeviceGroup = 0;
            cmd.DeviceID = 0;
            cmd.SyncExecute();
            return cmd.Measurement * 1000;
        }

        /// <summary>
        /// Sets switch 16 to 1; DisableBackupPower sends the same switch with 0.
        /// </summary>
        private void EnableBackupPower()
        {
            var cmdDiv = new Command.SLICE.SetSwitchImmediate(this);
            cmdDiv.Switch = 16;
            cmdDiv.Setting = 1;
            cmdDiv.SyncExecute();
        }

        private void DisableBackupPower()
        {
            var cmdDiv = new Command.SLICE.SetSwitchImmediate(this);
            cmdDiv.Switch = 16;
            cmdDiv.Setting = 0;
            cmdDiv.SyncExecute();
        }

        /// <summary>
        /// Puts the event number, the pre/post choice and a new async info holding the callback and
        /// userData into one packet, then passes it with AsyncGetEventDiagnosticsResults to
        /// LaunchAsyncWorker.
        /// </summary>
        void IDiagnosticsActions.GetEventDiagnosticsResults(
            int EventNumber,
            PrePostResults WhichResult,
            ServiceCallback callback, object userData)
        {
            var packet = new EventDiagnosticsAsyncPacket();
            packet.info = new SliceServiceAsyncInfo(callback, userData);
            packet.EventNumber = EventNumber;
            packet.WhichResult = WhichResult;
            LaunchAsyncWorker("Slice.GetEventDiagnosticsResults", AsyncGetEventDiagnosticsResults, packet);
        }
    }
}
