using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// SLICE6 jobs through the services against the in-process stand-in: two bridge modules of
    /// three channels.
    /// </summary>
    public class SliceTests : IDisposable
    {
        /// <summary>
        /// Kept in a field so tests can change its inputs, such as InputVolts and Silent, and read
        /// what it received.
        /// </summary>
        private readonly SliceUnit _device = new SliceUnit("Slice6", "S60001", 2);
        private readonly StandIn _standIn;
        private readonly IDASCommunication _unit;
        private readonly List<IDASCommunication> _units;

        public SliceTests()
        {
            _standIn = new StandIn(_device);
            _unit = Connect(_standIn);
            _units = new List<IDASCommunication> { _unit };
        }

        public void Dispose()
        {
            _unit.Dispose();
            _standIn.Dispose();
        }

        /// <summary>
        /// Reads the unit's setup and makes it a test at 10 kHz of 0.11 s on the bridges given;
        /// sends it when asked.
        /// </summary>
        internal static void ReadSetup(IDASCommunication unit, Sensor.BridgeType bridge, bool send)
        {
            List<IDASCommunication> units = new List<IDASCommunication> { unit };
            RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
            unit.ConfigData.TestID = "T6";
            foreach (DASModule module in unit.ConfigData.Modules)
            {
                module.SampleRateHz = 10000;
                module.AAFilterRateHz = 2000;
                module.PreTriggerSeconds = 0.01;
                module.PostTriggerSeconds = 0.1;
                module.RecordingMode = RecordingMode.CircularBuffer;
                foreach (AnalogInputDASChannel channel in module.Channels)
                {
                    channel.TypeOfBridge = bridge;
                    channel.IsProportionalToExcitation = false;
                    channel.ZeroMethod = Sensor.ZeroMethodType.None;
                    channel.EngineeringUnits = "g";
                    channel.SensitivityMilliVoltsPerEU = 0.5;
                    // With a sensitivity of 0.5 mV per g, a 100 g range asks for 50 mV of input
                    // range.
                    channel.DesiredRangeWithHeadroomEU = 100;
                }
            }
            if (send)
            {
                RunOk(cb => new ConfigurationService().SetConfiguration(units, true, false, cb, null));
            }
        }

        private void ReadAndSendSetup()
        {
            ReadSetup(_unit, Sensor.BridgeType.FullBridge, true);
        }

        private void WaitArmStatus(Func<ArmStatus, bool> wanted)
        {
            WaitArmStatus(_unit, wanted);
        }

        /// <summary>
        /// Polls the unit's arm status until it is as wanted.
        /// </summary>
        internal static void WaitArmStatus(IDASCommunication unit, Func<ArmStatus, bool> wanted)
        {
            // At most 100 polls, 20 ms apart, so about two seconds of sleeping plus the status
            // calls before the test fails.
            for (int poll = 0; poll < 100; poll++)
            {
                RunOk(cb => new ArmingService().GetArmStatus(new List<IDASCommunication> { unit }, cb, null, 0));
                if (wanted(unit.DASArmStatus))
                {
                    return;
                }
                Thread.Sleep(20);
            }
            Assert.Fail("the arm status did not come");
        }

        /// <summary>
        /// Arms the unit, triggers it and waits for the recording to end.
        /// </summary>
        internal static void ArmAndTrigger(IDASCommunication unit)
        {
            List<IDASCommunication> units = new List<IDASCommunication> { unit };
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.ArmNow(units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            // The trigger is sent only once the status shows armed and not rearming.
            WaitArmStatus(unit, s => s.IsArmed && !s.IsRearming);
            RunOk(cb => arming.Trigger(units, cb, null));
            // Armed drops back to false when the recording has ended.
            WaitArmStatus(unit, s => !s.IsArmed);
        }

        /// <summary>
        /// Keeps the trace assertions that fail while it listens; on the .NET Framework each
        /// would show a dialog that waits for a click.
        /// </summary>
        internal sealed class FailedAsserts : TraceListener
        {
            /// <summary>
            /// Public so the test can check that it is empty; writes are locked because asserts can
            /// fire on service threads.
            /// </summary>
            public readonly List<string> Messages = new List<string>();

            public FailedAsserts()
            {
                // Trace.Listeners is process-wide, so asserts from any thread are caught while
                // this listener is registered.
                Trace.Listeners.Add(this);
            }

            public override void Fail(string message, string detailMessage)
            {
                lock (Messages)
                {
                    Messages.Add(message);
                }
            }

            /// <summary>
            /// Plain trace output is ignored; only Fail is recorded.
            /// </summary>
            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }

            protected override void Dispose(bool disposing)
            {
                // Unregisters the listener so it does not outlive the using block.
                Trace.Listeners.Remove(this);
                base.Dispose(disposing);
            }
        }

        [Fact]
        public void TheSetupSentIsReadBackFromTheUnit()
        {
            ReadAndSendSetup();
            using (IDASCommunication again = Connect(_standIn))
            {
                RunOk(cb => new ConfigurationService().GetConfiguration(new List<IDASCommunication> { again }, cb, null));
                Assert.IsType<EthernetSlice6>(again);
                Assert.Equal("T6", again.ConfigData.TestID);
                Assert.Equal(10000u, again.ConfigData.Modules[1].SampleRateHz);
                Assert.Equal(0.1, again.ConfigData.Modules[1].PostTriggerSeconds);
                Assert.Equal("g", ((AnalogInputDASChannel)again.ConfigData.Modules[1].Channels[2]).EngineeringUnits);
            }
        }

        [Fact]
        public void VerifyConfigRejectsARateAboveTheMaximumMixedRatesAndMoreThanTheStorageHolds()
        {
            ReadSetup(_unit, Sensor.BridgeType.FullBridge, false);
            ConfigurationService configuration = new ConfigurationService();
            // Only module 1 goes to 20000 Hz while module 0 stays at 10000, and the rejection
            // message must name the sample rate.
            _unit.ConfigData.Modules[1].SampleRateHz = 20000;
            Assert.Contains("samplerate", Assert.Throws<ArgumentException>(() => configuration.SetConfiguration(_units, true, false, d => { }, null)).Message);
            // Both modules are set one hertz above MaxSampleRate, so the rates match again, and
            // the rejection message must quote the maximum.
            _unit.ConfigData.Modules[0].SampleRateHz = _unit.ConfigData.Modules[1].SampleRateHz = _unit.MaxSampleRate() + 1;
            Assert.Contains(_unit.MaxSampleRate().ToString(), Assert.Throws<ArgumentException>(() => configuration.SetConfiguration(_units, true, false, d => { }, null)).Message);
            _unit.ConfigData.Modules[0].SampleRateHz = _unit.ConfigData.Modules[1].SampleRateHz = 10000;
            // With the rates equal again, only module 1's post-trigger time changes to 0.2 s, so
            // the two modules now have different times.
            _unit.ConfigData.Modules[1].PostTriggerSeconds = 0.2;
            Assert.Contains("PostTriggerSeconds", Assert.Throws<ArgumentException>(() => configuration.SetConfiguration(_units, true, false, d => { }, null)).Message);
            // The seconds of recording the storage holds at 10000 Hz: bytes of event storage,
            // divided by bytes per sample clock, divided by the rate. Setting both post-trigger
            // times to that, with the 0.01 s pre-trigger on top, asks for more than fits.
            double seconds = (double)_unit.DASInfo.MaxEventStorageSpaceInBytes / _unit.DASInfo.NumberOfBytesPerSampleClock.Value / 10000;
            _unit.ConfigData.Modules[0].PostTriggerSeconds = _unit.ConfigData.Modules[1].PostTriggerSeconds = seconds;
            Assert.Contains("exceeds", Assert.Throws<ArgumentException>(() => configuration.SetConfiguration(_units, true, false, d => { }, null)).Message);
        }

        [Fact]
        public void UpdateIDsReadsTheSensorIDsAgain()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            DASChannel[] channels = _unit.ConfigData.Modules.SelectMany(m => m.Channels).ToArray();
            string[] read = channels.Select(c => c.IDs[0].ID).ToArray();
            // The IDs are cleared on the same channel objects, so UpdateIDs must fill them in
            // again in place.
            Array.ForEach(channels, c => c.IDs = null);
            RunOk(cb => new ConfigurationService().UpdateIDs(_units, cb, null));
            Assert.Equal(read, channels.Select(c => c.IDs[0].ID));
            // Six distinct IDs, one per channel, so the comparison above cannot pass through
            // repeated values.
            Assert.Equal(6, read.Distinct().Count());
        }

        [Fact]
        public void SafetyCheckAndTriggerCheckSucceed()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            // RunOk already rules out Failure and Canceled; Contains also requires at least one
            // Success callback.
            Assert.Contains(RunOk(cb => new ConfigurationService().CheckSafetyState(_units, true, cb, null)), d => d.Status == CallbackData.CallbackStatus.Success);
            Assert.Contains(RunOk(cb => new TriggerCheckService().Start(_units, cb, null)), d => d.Status == CallbackData.CallbackStatus.Success);
        }

        [Fact]
        public void DiagnosticsMeasureEveryChannelAndTheBaseInputs()
        {
            ReadAndSendSetup();
            DiagnosticsService diagnostics = new DiagnosticsService();
            // Every check on all six channels in one action set; the results are read for channel
            // 4.
            _unit.ChannelDiagnostics = Enumerable.Range(0, 6).Select(c => new DiagnosticsActions { DASChannelNumber = c, MeasureExcitation = true, MeasureOffset = true, RemoveOffset = true, MeasureNoise = true, PerformShuntCheck = true, MeasureBridgeResistance = true }).ToArray();
            // The bridge-resistance preparation runs before the general preparation, and then one
            // Diagnos call runs all the actions.
            RunOk(cb => diagnostics.PrepareForBridgeResistanceMeasurement(_units, 10000, 2000, cb, null));
            RunOk(cb => diagnostics.PrepareForDiagnostics(_units, 10000, 2000, cb, null));
            RunOk(cb => diagnostics.Diagnos(_units, cb, null));
            DiagnosticsResult result = _unit.ChannelDiagnosticsResults[4];
            Assert.Equal(4998, result.MeasuredExcitationMilliVolts.Value, 3);
            Assert.Equal(350.7, result.BridgeResistance.Value, 3);
            // The removed offset is reported in ADC counts, and the offset left after removal must
            // be zero.
            Assert.Equal(360, result.RemovedOffsetADC);
            Assert.Equal((short)0, result.FinalOffsetADC);
            // The measured shunt deflection must be within 0.1 mV of the target.
            Assert.Equal(result.TargetShuntDeflectionMv.Value, result.MeasuredShuntDeflectionMv.Value, 0.1);
            Assert.InRange(result.NoisePercentFullScale.Value, 0.001, 0.01);
            Assert.Equal(12000, _unit.BaseInput.InputMilliVolts);
            Assert.Equal(8200, _unit.BaseInput.BatteryMilliVolts);
        }

        [Fact]
        public void RealtimeStreamsTheUnitsSamplesUntilCancelled()
        {
            ReadAndSendSetup();
            RealtimeService realtime = new RealtimeService();
            List<SampleData> blocks = new List<SampleData>();
            List<CallbackData> seen = new List<CallbackData>();
            ManualResetEvent finished = new ManualResetEvent(false);
            // Started directly rather than through Run, because the stream only ends when it is
            // cancelled.
            realtime.Start(_units, 1000, 10, d =>
            {
                lock (seen)
                {
                    seen.Add(d);
                    // Blocks whose SampleNumber is ulong.MaxValue are left out, so every kept
                    // block has a real sample index to check against.
                    blocks.AddRange((d.Data ?? new SampleData[0]).Where(b => b.SampleNumber != ulong.MaxValue));
                }
                if (d.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    finished.Set();
                }
            }, null, false);
            // Lets the stream run for 300 ms before cancelling.
            Thread.Sleep(300);
            realtime.Cancel();
            Assert.True(finished.WaitOne(5000));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Canceled);
            // A fresh RealtimeService sends Exit after the cancelled stream has ended.
            RunOk(cb => new RealtimeService().Exit(_units, cb, null));
            Assert.True(blocks.Count > 5);
            // The first value of channel 5 in every block must match Unit.Sample at that block's
            // sample number, which shows that each block lines up with its index.
            Assert.All(blocks, b => Assert.Equal(Unit.Sample(5, b.SampleNumber), b.Data[5][0]));
            object mine = new object();
            List<CallbackData> own = new List<CallbackData>();
            ManualResetEvent ended = new ManualResetEvent(false);
            // This overload, with 300 as an extra argument, throws TimeoutException from Start,
            // yet its job still ends with AllFinished and every callback carries the object passed
            // as user data.
            Assert.Throws<TimeoutException>(() => realtime.Start(_units, 1000, 10, d => { lock (own) own.Add(d); if (d.Status == CallbackData.CallbackStatus.AllFinished) ended.Set(); }, mine, 300, false));
            Assert.True(ended.WaitOne(5000));
            Assert.All(own, d => Assert.Same(mine, d.UserData));
        }

        [Fact]
        public void ArmRecordWithFaultCheckingAndDownloadTheEventsEnd()
        {
            ReadSetup(_unit, Sensor.BridgeType.FullBridge, false);
            // A 0.3 s post-trigger time on both modules; at 10000 Hz that is 3000 samples after
            // the trigger, which is checked after the download.
            Array.ForEach(_unit.ConfigData.Modules, m => m.PostTriggerSeconds = 0.3);
            RunOk(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null));
            ArmingService arming = new ArmingService();
            Guid guid = Guid.NewGuid();
            // ReadyForArm and ArmNow are given the same Guid.
            RunOk(cb => arming.ReadyForArm(_units, cb, null, 5000, false, 1, 0, guid));
            RunOk(cb => arming.ArmNow(_units, cb, null, 5000, false, 1, 0, guid));
            WaitArmStatus(s => s.IsArmed && !s.IsRearming);
            Assert.Equal(10000u, _unit.DASArmStatus.SampleRate);
            RunOk(cb => arming.EnableFaultChecking(_units, cb, null));
            // The device's input is set to 6 V after fault checking is on, and the wait below
            // needs the unit to be both recording and faulted.
            _device.InputVolts = 6;
            RunOk(cb => arming.StartRecord(_units, cb, null));
            WaitArmStatus(s => s.IsRecording && s.IsFaulted);
            RunOk(cb => arming.Trigger(_units, cb, null));
            WaitArmStatus(s => !s.IsArmed);

            DownloadService download = new DownloadService();
            RunOk(cb => download.QueryDownload(_units, cb, null, -1));
            // After the query, the first fault flag must be non-zero.
            Assert.NotEqual(0, _unit.FaultFlags[0]);
            DASModule module = _unit.EventInfo.Events[0].Modules[1];
            // Samples after the trigger sample: NumberOfSamples - 1 - trigger index = 0.3 s ×
            // 10000 Hz = 3000.
            Assert.Equal(3000ul, module.NumberOfSamples - 1 - module.TriggerSampleNumbers[0]);
            RunOk(cb => download.QueryDownloadedStatus(_units, cb, null));
            // The event is not marked downloaded until a download has run.
            Assert.False(_unit.EventDownloadedStatus[0]);
            // All channels from sample 2800 to the last; each block then carries every channel,
            // and the test keeps channel 4 at Data index 4.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 2800, EndSample = module.NumberOfSamples - 1 };
            List<short> received = new List<short>();
            RunOk(cb => download.Download(_units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) foreach (SampleData block in d.Data) received.AddRange(block.Data[4]); cb(d); }, null));
            Assert.Equal(Enumerable.Range(2800, (int)module.NumberOfSamples - 2800).Select(s => Unit.Sample(4, (ulong)s)), received);
            RunOk(cb => download.QueryDownloadedStatus(_units, cb, null));
            // That partial download was enough to mark the event downloaded.
            Assert.True(_unit.EventDownloadedStatus[0]);
            // A second download, of samples 2000 to 2099, runs under FailedAsserts, which must
            // catch no trace assertion.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 2000, EndSample = 2099 };
            using (FailedAsserts asserts = new FailedAsserts())
            {
                RunOk(cb => download.Download(_units, cb, null));
                Assert.Empty(asserts.Messages);
            }
        }

        /// <summary>
        /// Sends the setup, records an event and finds it; returns its samples per channel.
        /// </summary>
        private ulong RecordAndFindAnEvent()
        {
            RunOk(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null));
            ArmAndTrigger(_unit);
            RunOk(cb => new DownloadService().QueryDownload(_units, cb, null, -1));
            // The per-channel sample count of module 0 in the first event.
            return _unit.EventInfo.Events[0].Modules[0].NumberOfSamples;
        }

        [Fact]
        public void OneChannelDownloadsItsRangeAndARangePastTheRecordingFails()
        {
            ReadSetup(_unit, Sensor.BridgeType.FullBridge, false);
            ulong samples = RecordAndFindAnEvent();
            // Samples 150 to 449 inclusive give 300 values of channel 2; because one channel is
            // requested, each block holds it at Data index 0.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = 2, StartSample = 150, EndSample = 449 };
            List<short> received = new List<short>();
            RunOk(cb => new DownloadService().Download(_units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) foreach (SampleData block in d.Data) received.AddRange(block.Data[0]); cb(d); }, null));
            Assert.Equal(Enumerable.Range(150, 300).Select(s => Unit.Sample(2, (ulong)s)), received);

            // The range ends 100 samples past the last one, so the download must report Failure
            // without raising a trace assertion.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 0, EndSample = samples + 99 };
            using (FailedAsserts asserts = new FailedAsserts())
            {
                Assert.Contains(Run(cb => new DownloadService().Download(_units, cb, null)), d => d.Status == CallbackData.CallbackStatus.Failure);
                Assert.Empty(asserts.Messages);
            }
        }

        [Fact]
        public void TheEventsScaleFactorsFollowTheRangesSent()
        {
            ReadSetup(_unit, Sensor.BridgeType.FullBridge, false);
            // One input range in mV for each channel, six channels across both modules in order.
            double[] rangesMV = { 15.625, 31.25, 62.5, 125, 250, 625 };
            AnalogInputDASChannel[] channels = _unit.ConfigData.Modules.SelectMany(m => m.Channels).Cast<AnalogInputDASChannel>().ToArray();
            for (int c = 0; c < channels.Length; c++)
            {
                // The range in EU is the range in mV divided by the sensitivity, e.g. 15.625 / 0.5
                // = 31.25 g.
                channels[c].DesiredRangeWithHeadroomEU = rangesMV[c] / channels[c].SensitivityMilliVoltsPerEU;
            }
            // The description is sent with the setup and must stay with the recorded event.
            _unit.ConfigData.Description = "ranges";
            RecordAndFindAnEvent();
            // Each channel's scale factor is its range divided by 32768 counts, e.g. 15.625 /
            // 32768 ≈ 0.000477 mV per count.
            Assert.Equal(rangesMV.Select(r => r / 32768), _unit.EventInfo.Events[0].Modules.SelectMany(m => m.Channels).Cast<AnalogInputDASChannel>().Select(c => c.ScalefactorMilliVoltsPerADC));
            // Changing the description after recording must not change the recorded event, as the
            // next query shows.
            _unit.ConfigData.Description = "the next test";
            RunOk(cb => new DownloadService().QueryDownload(_units, cb, null, -1));
            Assert.Equal("ranges", _unit.EventInfo.Events[0].Description);
        }

        [Fact]
        public void ARecordedEventGivesItsDiagnosticsAndTakesItsInfoAndTriggerSample()
        {
            ReadAndSendSetup();
            ArmAndTrigger(_unit);
            // Reads the pre-event diagnostics of event 0 into ChannelDiagnosticsResults.
            RunOk(cb => new DiagnosticsService().GetEventDiagnosticsResults(_units, 0, PrePostResults.PreEventDiagnosticsResult, cb, null));
            DiagnosticsResult result = _unit.ChannelDiagnosticsResults[4];
            Assert.Equal(4998, result.MeasuredExcitationMilliVolts.Value, 0.01);
            Assert.Equal(result.TargetShuntDeflectionMv.Value, result.MeasuredShuntDeflectionMv.Value, 0.1);
            Assert.InRange(result.NoisePercentFullScale.Value, 0.001, 0.01);

            DownloadService download = new DownloadService();
            RunOk(cb => download.QueryDownload(_units, cb, null, -1));
            // The device's event attributes must show the test ID T7 and 40 pre-trigger samples,
            // taken from the array argument.
            RunOk(cb => download.SetEventInfo(_units, cb, null, 0, Guid.NewGuid(), "T7", 3, 150, new ulong[] { 40 }));
            Assert.Equal("T7", _device.EventAttribute(0, ArmAndEventAttributes.TestId));
            Assert.Equal(40ul, _device.EventAttribute(0, ArmAndEventAttributes.PreTriggerSamples));
            // Only module 0's trigger sample is changed here; after it is sent and queried again,
            // module 1 reports 50 as well.
            _unit.EventInfo.Events[0].Modules[0].TriggerSampleNumbers[0] = 50;
            RunOk(cb => download.SetTriggerSampleNumbers(_units, cb, null));
            RunOk(cb => download.QueryDownload(_units, cb, null, 0));
            Assert.Equal(50ul, _unit.EventInfo.Events[0].Modules[1].TriggerSampleNumbers[0]);
        }

        [Fact]
        public void AutoArmRecordsOnTriggerAndIsSwitchedOff()
        {
            ReadAndSendSetup();
            ArmingService arming = new ArmingService();
            // Auto-arm: after a trigger, the unit records and the auto-arm flag turns off with a
            // Success status.
            RunOk(cb => arming.AutoArmNow(_units, cb, null, 5000, false, 0, 0, 0, 1));
            WaitArmStatus(s => s.IsArmed && !s.IsRearming);
            RunOk(cb => arming.GetAutoArmStatus(_units, cb, null));
            Assert.True(_unit.AutoArmed);
            RunOk(cb => arming.Trigger(_units, cb, null));
            WaitArmStatus(s => !s.IsArmed);
            RunOk(cb => arming.GetAutoArmStatus(_units, cb, null));
            Assert.False(_unit.AutoArmed);
            Assert.Equal(RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus.Success, _unit.AutoArmStatus);

            // Second round: auto-arm, then DisAutoArm disarms the unit without a trigger.
            RunOk(cb => arming.AutoArmNow(_units, cb, null, 5000, false, 0, 0, 0, 1));
            WaitArmStatus(s => s.IsArmed && !s.IsRearming);
            RunOk(cb => arming.DisAutoArm(_units, cb, null));
            WaitArmStatus(s => !s.IsArmed);
            RunOk(cb => arming.Disarm(_units, cb, null));
            // After low power mode, the device reports neither module as supplied.
            RunOk(cb => arming.EnterLowPowerMode(_units, cb, null));
            Assert.False(_device.Supplied(0) || _device.Supplied(1));
        }

        [Fact]
        public void FlashEraseRunsTo100Percent()
        {
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.BeginFlashErase(_units, cb, null));
            List<CallbackData> seen = RunOk(cb => arming.GetFlashEraseStatus(_units, cb, null));
            // At least one Progress callback below 100 must come before the final status of 100.
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Progress && d.ProgressValue < 100);
            Assert.Equal(100, ((EthernetSlice6)_unit).DASFlashEraseStatus.PercentComplete);
        }

        [Fact]
        public void TheClockIsSetAndRead()
        {
            DateTime time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            RunOk(cb => new TimingService().Synchronize(_units, cb, null, time));
            RunOk(cb => new TimingService().QueryTime(_units, cb, null, DateTime.UtcNow));
            // The time read must lie within 5 s after the time set, which allows for the time that
            // passes after Synchronize.
            Assert.InRange(_unit.SystemBaseTime, time, time.AddSeconds(5));
        }

        [Fact]
        public void DisplayOrderAndUserAttributesAreKeptOnTheUnit()
        {
            // Display orders and a user attribute are stored on the unit, and each is read back
            // through a new connection.
            _unit.SetDASDisplayOrder(4);
            _unit.SetChannelDisplayOrder(new[] { 5, 4, 3, 2, 1, 0 });
            _unit.SetUserAttribute(SliceUserAttributes.FirstUseDate, "05/06/2024");
            using (IDASCommunication again = Connect(_standIn))
            {
                Assert.Equal(4, again.GetDASDisplayOrder());
                Assert.Equal(new[] { 5, 4, 3, 2, 1, 0 }, again.GetChannelDisplayOrder());
                Assert.Equal("05/06/2024", again.GetUserAttributes().Last());
                RunOk(cb => new ConfigurationService().GetConfiguration(new List<IDASCommunication> { again }, cb, null));
                Assert.Equal(4, again.ConfigData.DasDisplayOrder);
                // Channel 0's display order is 5, the first entry of the order sent.
                Assert.Equal(5, again.ConfigData.GetDisplayOrder(0));
            }
            using (IDASCommunication again = Connect(_standIn))
            {
                // A silent device makes the query throw CommandException; once the device answers
                // again, the same connection still works.
                _device.Silent = true;
                Assert.Throws<CommandException>(() => again.GetDASDisplayOrder());
                _device.Silent = false;
                again.SetDASDisplayOrder(3);
                Assert.Equal("05/06/2024", again.GetUserAttribute(SliceUserAttributes.FirstUseDate));
            }
        }

        [Fact]
        public void TheModuleCountIsSetAndReadBack()
        {
            // The module count is a device setting: once changed to 1, it reads back as 1 on this
            // connection and on a new one.
            Assert.Equal(2, ((IDASReconfigure)_unit).GetMaxModuleCount());
            ((IDASReconfigure)_unit).SetMaxModuleCount(1);
            Assert.Equal(1, ((IDASReconfigure)_unit).GetMaxModuleCount());
            using (IDASCommunication again = Connect(_standIn))
            {
                Assert.Equal(1, ((IDASReconfigure)again).GetMaxModuleCount());
            }
            foreach (string model in new[] { "Slice2", "Slice6DB", "Slice6ABR", "TSRAIR" })
            {
                using (StandIn standIn = new StandIn(new SliceUnit(model, "M" + model, 2)))
                using (IDASCommunication unit = Connect(standIn))
                {
                    Assert.Equal(2, ((IDASReconfigure)unit).GetMaxModuleCount());
                    ((IDASReconfigure)unit).SetMaxModuleCount(1);
                    Assert.Equal(1, ((IDASReconfigure)unit).GetMaxModuleCount());
                }
            }
            // Unit objects that were never connected report 0.
            foreach (IDASReconfigure unconnected in new IDASReconfigure[] { new EthernetSlice2(), new EthernetSlice6(), new EthernetSlice6DB(), new EthernetSlice6ABR(), new EthernetTSRAIR() })
            {
                Assert.Equal(0, unconnected.GetMaxModuleCount());
            }
        }
    }
}
