using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using DeviceStandIn;
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// TDAS rack jobs through the services against the in-process stand-in: a bridge module and
    /// a TOM, and a G5 rack of two bridge modules and a TOM. The racks' setups are kept in "module
    /// serial".xml in the working directory; each test removes those files.
    /// </summary>
    public class TdasTests : IDisposable
    {
        /// <summary>
        /// Slot 0 is the bridge module and slot 1 the TOM. Tests read and change their sensor IDs,
        /// switch, input volts, squib timing and silence through this field while connected.
        /// </summary>
        private readonly TdasUnit _rack = new TdasUnit("TD0001", "TD0001-M0", "TD0001-TOM1");
        /// <summary>
        /// Only some tests start this G5 rack, but its module files are always removed along with
        /// _rack's.
        /// </summary>
        private readonly TdasUnit _g5 = new TdasUnit("5M0013", 3);
        private readonly StandIn _standIn;
        private readonly IDASCommunication _unit;
        private readonly List<IDASCommunication> _units;

        public TdasTests()
        {
            // Deleting first keeps files left by an aborted run from feeding the first setup read.
            RemoveSetupFiles();
            _standIn = new StandIn(_rack);
            _unit = Connect(_standIn);
            _units = new List<IDASCommunication> { _unit };
        }

        public void Dispose()
        {
            _unit.Dispose();
            _standIn.Dispose();
            RemoveSetupFiles();
        }

        private void RemoveSetupFiles()
        {
            // File.Delete does not throw for a missing file, so this works whether or not a test
            // saved a setup.
            foreach (Unit.Module module in _rack.Modules.Concat(_g5.Modules))
            {
                File.Delete(module.SerialNumber + ".xml");
            }
        }

        private void ReadAndSendSetup(List<IDASCommunication> units = null)
        {
            units = units ?? _units;
            RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
            // Only the first unit is configured; every list passed here holds one unit.
            units[0].ConfigData.TestID = "T1";
            foreach (DASModule module in units[0].ConfigData.Modules)
            {
                module.RecordingMode = RecordingMode.TriggerStop;
                // 2000 Hz stays under the 4000 Hz limit that
                // AModuleRefusingItsSetupFailsReadyForArmWithItsReason runs into with 8000.
                module.AAFilterRateHz = 2000;
                module.PreTriggerSeconds = 0.05;
                module.PostTriggerSeconds = 0.05;
                foreach (AnalogInputDASChannel channel in module.Channels.OfType<AnalogInputDASChannel>())
                {
                    channel.TypeOfBridge = Sensor.BridgeType.FullBridge;
                    channel.Excitation = Sensor.ExcitationVoltageOption.FiveVolt;
                    channel.ZeroMethod = Sensor.ZeroMethodType.AverageAtEnd;
                }
                // Only even-numbered squib channels are set up, as squib n / 2. For example,
                // channel 2 becomes squib 1 and takes SquibDelayMS[1]; the odd channels keep what
                // was read.
                foreach (OutputSquibChannel squib in module.Channels.OfType<OutputSquibChannel>().Where(c => c.ModuleChannelNumber % 2 == 0))
                {
                    squib.MeasurementType = OutputSquibChannel.SquibMeasurementType.VOLTAGE;
                    squib.FireMode = OutputSquibChannel.SquibFireMode.FIREACTIVE;
                    squib.SquibDescription = "squib " + squib.ModuleChannelNumber / 2;
                    squib.DelayMS = _rack.Slot(1).SquibDelayMS[squib.ModuleChannelNumber / 2];
                    squib.DurationMS = _rack.Slot(1).SquibDurationMS[squib.ModuleChannelNumber / 2];
                }
            }
            RunOk(cb => new ConfigurationService().SetConfiguration(units, true, false, cb, null));
        }

        private void ReadyArmAndStart(Guid eventGuid, List<IDASCommunication> units = null)
        {
            units = units ?? _units;
            ArmingService arming = new ArmingService();
            // The order is required: ReadyForArm before ArmNow, then StartRecord; the same
            // eventGuid goes to both arm steps.
            RunOk(cb => arming.ReadyForArm(units, cb, null, 5000, false, 1, 0, eventGuid));
            RunOk(cb => arming.ArmNow(units, cb, null, 5000, false, 1, 0, eventGuid));
            RunOk(cb => arming.StartRecord(units, cb, null));
        }

        /// <summary>
        /// Sets up, arms, starts and triggers the units, and finds the event once it is recorded.
        /// </summary>
        private void RecordAndQuery(List<IDASCommunication> units)
        {
            ReadAndSendSetup(units);
            ReadyArmAndStart(Guid.NewGuid(), units);
            // Each 100 ms sleep outlasts the 0.05 s pre- and post-trigger times set in
            // ReadAndSendSetup. The trigger thus falls after the pre-trigger time, and the event
            // is finished before it is queried.
            Thread.Sleep(100);
            RunOk(cb => new ArmingService().Trigger(units, cb, null));
            Thread.Sleep(100);
            RunOk(cb => new DownloadService().QueryDownload(units, cb, null, 0));
        }

        [Fact]
        public void TheSetupSentIsReadBackFromTheModuleFilesWithTheSensorIDs()
        {
            ReadAndSendSetup();
            // A second read after sending must return the sent values, which the rack takes from
            // the module files.
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            Assert.IsType<EthernetTDAS>(_unit);
            Assert.Equal("T1", _unit.ConfigData.TestID);
            Assert.Equal(Sensor.BridgeType.FullBridge, ((AnalogInputDASChannel)_unit.ConfigData.Modules[0].Channels[7]).TypeOfBridge);
            OutputSquibChannel squib = (OutputSquibChannel)_unit.ConfigData.Modules[1].Channels[2];
            Assert.Equal(15.0, squib.DelayMS);
            // Squib channel 2 carries the TOM's sensor ID at index 1, the same n / 2 mapping as
            // the squib numbering.
            Assert.Equal(_rack.Slot(1).SensorIDs[1], squib.IDs[0].ID);

            // A saved setup of no channels reads back.
            StringWriter saved = new StringWriter();
            // The XmlWriter must be disposed before ToString so the XML is flushed.
            using (XmlWriter writer = XmlWriter.Create(saved))
            {
                new TDASModuleConfig { TestId = "T2" }.WriteXml(writer);
            }
            TDASModuleConfig loaded = new TDASModuleConfig();
            loaded.ReadXml(XmlReader.Create(new StringReader(saved.ToString())));
            Assert.Equal("T2", loaded.TestId);
        }

        [Fact]
        public void UpdateIDsReadsTheSensorsNowConnected()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            _rack.Slot(0).SensorIDs[3] = "28FFFF0003000002";
            _rack.Slot(1).SensorIDs[2] = "28FFFF0003000003";
            RunOk(cb => new ConfigurationService().UpdateIDs(_units, cb, null));
            Assert.Equal("28FFFF0003000002", _unit.ConfigData.Modules[0].Channels[3].IDs[0].ID);
            Assert.Equal("28FFFF0003000003", _unit.ConfigData.Modules[1].Channels[4].IDs[0].ID);
        }

        [Fact]
        public void SafetyCheckReadsTheTOMSwitch()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            _rack.Slot(1).Switch = GetTOMSwitch.TomSwitchMode.Safe;
            // Switch Safe with false, and NotSafe with true, must each report Success.
            List<CallbackData> seen = RunOk(cb => new ConfigurationService().CheckSafetyState(_units, false, cb, null));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Success);
            _rack.Slot(1).Switch = GetTOMSwitch.TomSwitchMode.NotSafe;
            seen = RunOk(cb => new ConfigurationService().CheckSafetyState(_units, true, cb, null));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Success);
        }

        [Fact]
        public void DiagnosticsReadTheBridgesAndFireTheSquibs()
        {
            ReadAndSendSetup();
            DiagnosticsService diagnostics = new DiagnosticsService();
            RunOk(cb => diagnostics.PrepareForDiagnostics(_units, 10000, 2500, cb, null));
            // Sixteen channels, 0 to 15, cover both modules: eight bridge channels, then the TOM,
            // so index 10 below is TOM channel 2.
            _unit.ChannelDiagnostics = Enumerable.Range(0, 16).Select(c => new DiagnosticsActions { DASChannelNumber = c, MeasureOffset = true }).ToArray();
            RunOk(cb => diagnostics.Diagnos(_units, cb, null));
            DiagnosticsResult bridge = _unit.ChannelDiagnosticsResults[3];
            // Compared to six decimal places against the 5000 mV expected for the FiveVolt
            // excitation that was sent.
            Assert.Equal(4997.0, bridge.MeasuredExcitationMilliVolts.Value, 6);
            Assert.Equal(5000, bridge.ExpectedExcitationMilliVolts);
            DiagnosticsResult squib = _unit.ChannelDiagnosticsResults[10];
            Assert.Equal(2.25, squib.BridgeResistance);
            Assert.True(squib.SquibFirePassed);
            Assert.Equal(15.0, squib.MeasuredDelayMS);
            // Raising the bridge module's input volts makes the next run fail, in the stages
            // checked below.
            _rack.Slot(0).InputVolts = 6.0;
            List<string> errors = new List<string>();
            // Failure callbacks may arrive on other threads, so the list is locked. Only the first
            // word of each message is kept, to name the failing stage.
            Run(cb => diagnostics.Diagnos(_units, d => { if (d.Status == CallbackData.CallbackStatus.Failure) lock (errors) errors.Add(d.ErrorMessage.Split(' ')[0]); cb(d); }, null));
            // The first three distinct stages, in order of first failure, must be RackArm,
            // RackTriggerCommand and then Download.
            lock (errors) Assert.Equal(new[] { "RackArm", "RackTriggerCommand", "Download" }, errors.Distinct().Take(3));
        }

        [Fact]
        public void ArmStartTriggerDisarmAndLowPowerShowInTheArmStatus()
        {
            ReadAndSendSetup();
            ReadyArmAndStart(Guid.NewGuid());
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            // After StartRecord the unit must be armed and recording but not yet triggered.
            Assert.True(_unit.DASArmStatus.IsArmed && _unit.DASArmStatus.IsRecording && !_unit.DASArmStatus.IsTriggered);
            RunOk(cb => arming.Trigger(_units, cb, null));
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            Assert.True(_unit.DASArmStatus.IsTriggered);
            RunOk(cb => arming.Disarm(_units, cb, null));
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            // Disarm must leave the unit neither armed nor faulted.
            Assert.False(_unit.DASArmStatus.IsArmed || _unit.DASArmStatus.IsFaulted);
            RunOk(cb => arming.EnterLowPowerMode(_units, cb, null));
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            // Low-power mode shows up in the arm status as faulted.
            Assert.True(_unit.DASArmStatus.IsFaulted);

            // A rack that stops answering fails the arm.
            _rack.Silent = true;
            // Run instead of RunOk, since a Failure is expected once the rack is silent.
            List<CallbackData> seen = Run(cb => arming.ArmNow(_units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Failure);
        }

        [Fact]
        public void TheRecordedEventIsFoundByTheGuidArmedWithAndDownloaded()
        {
            ReadAndSendSetup();
            Guid eventGuid = Guid.NewGuid();
            ReadyArmAndStart(eventGuid);
            Thread.Sleep(100);
            RunOk(cb => new ArmingService().Trigger(_units, cb, null));
            Thread.Sleep(100);

            DownloadService download = new DownloadService();
            RunOk(cb => download.QueryDownload(_units, cb, null, 0));
            // The queried event carries the GUID it was armed with, not a new one.
            Assert.Equal(eventGuid, _unit.EventInfo.Events[0].TestGUID);
            DASModule recorded = _unit.EventInfo.Events[0].Modules[0];
            Assert.Equal(500UL, recorded.TriggerSampleNumbers[0]);
            // Only channel 3 is asked for, over the whole event; EndSample is inclusive.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = 3, StartSample = 0, EndSample = recorded.NumberOfSamples - 1 };
            List<short[][]> blocks = new List<short[][]>();
            RunOk(cb => download.Download(_units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) blocks.AddRange(d.Data.Select(b => b.Data)); cb(d); }, null));
            // Single requires exactly one block. Its arrays are indexed by DAS channel, and the
            // requested one holds the recorded waveform.
            Assert.Equal(Unit.Sample(3, 25), blocks.Single()[3][25]);
            // Index 11 is TOM channel 3 (eight bridge channels come first); at samples 649 and 650
            // it must hold 10 and then 2510.
            Assert.Equal(new short[] { 10, 2510 }, blocks.Single()[8 + 3].Skip(649).Take(2));
            RunOk(cb => download.QueryDownloadedStatus(_units, cb, null));
            Assert.True(_unit.EventDownloadedStatus[0]);
        }

        [Fact]
        public void AModuleRefusingItsSetupFailsReadyForArmWithItsReason()
        {
            ReadAndSendSetup();
            // The change is made only in the local ConfigData after sending, so this failure shows
            // ReadyForArm works from the changed setup.
            _unit.ConfigData.Modules[0].AAFilterRateHz = 8000;
            List<CallbackData> seen = Run(cb => new ArmingService().ReadyForArm(_units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Failure && d.ErrorMessage.Contains("above the module's 4000 Hz"));
        }

        [Fact]
        public void FlashClearOnAG5WaitsForTheErase()
        {
            using (StandIn g5 = new StandIn(new TdasUnit("5M0001", "5M0001-M0", "5M0001-M1")))
            using (IDASCommunication unit = Connect(g5))
            {
                List<IDASCommunication> units = new List<IDASCommunication> { unit };
                RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
                unit.ConfigData.Modules[0].PostTriggerSeconds = 2;
                ArmingService arming = new ArmingService();
                RunOk(cb => arming.BeginFlashErase(units, cb, null));
                // Polling must report at least one Progress below 100 before the erase status
                // reaches 100 percent.
                List<CallbackData> seen = RunOk(cb => arming.GetFlashEraseStatus(units, cb, null));
                Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Progress && d.ProgressValue < 100);
                Assert.Equal(100, ((EthernetTDAS)unit).DASFlashEraseStatus.PercentComplete);
            }
        }

        [Fact]
        public void RealtimeStreamsTheBridgeModuleUntilCanceled()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            RealtimeService realtime = new RealtimeService();
            List<SampleData> samples = new List<SampleData>();
            ManualResetEvent streaming = new ManualResetEvent(false);
            List<CallbackData> seen = Run(cb =>
            {
                // NewData blocks are gathered under a lock and the event is signalled; other
                // callbacks are only forwarded.
                realtime.Start(_units, 100, 10, d => { if (d.Status == CallbackData.CallbackStatus.NewData) { lock (samples) samples.AddRange(d.Data); streaming.Set(); } cb(d); }, null, false);
                // Waiting at most 10 s makes the test fail rather than hang when no data arrives.
                // Cancel then ends the stream, which must report Canceled.
                Assert.True(streaming.WaitOne(10000));
                realtime.Cancel();
            });
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Canceled);
            // The first sample of each of the eight bridge channels in the first block must match
            // the unit's waveform at sample 0.
            Assert.Equal(Enumerable.Range(0, 8).Select(c => Unit.Sample(c, 0)), samples[0].Data.Take(8).Select(channel => channel[0]));
        }

        [Fact]
        public void RealtimeOnTwoBridgeModulesStreamsTheChannelsOfBoth()
        {
            using (StandIn g5 = new StandIn(_g5))
            using (IDASCommunication unit = Connect(g5))
            {
                List<IDASCommunication> units = new List<IDASCommunication> { unit };
                RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
                RealtimeService realtime = new RealtimeService();
                List<SampleData> samples = new List<SampleData>();
                ManualResetEvent streaming = new ManualResetEvent(false);
                Run(cb =>
                {
                    // The signal waits for four blocks, because the check below reads blocks 2 and
                    // 3.
                    realtime.Start(units, 100, 10, d => { if (d.Status == CallbackData.CallbackStatus.NewData) lock (samples) { samples.AddRange(d.Data); if (samples.Count >= 4) streaming.Set(); } cb(d); }, null, false);
                    Assert.True(streaming.WaitOne(10000));
                    realtime.Cancel();
                });
                // Block 2 supplies channels 0 to 7 and block 3 channels 8 to 15. Their first
                // samples, together, must equal Unit.Sample(c, 1) for c from 0 to 15.
                Assert.Equal(Enumerable.Range(0, 16).Select(c => Unit.Sample(c, 1)), samples[2].Data.Take(8).Concat(samples[3].Data.Skip(8).Take(8)).Select(channel => channel[0]));
            }
        }

        [Fact]
        public void AOneSampleDownloadReturnsThatSample()
        {
            RecordAndQuery(_units);
            // Start and end are the same inclusive sample, so exactly one value, sample 263, comes
            // back.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = 3, StartSample = 263, EndSample = 263 };
            List<short[][]> blocks = new List<short[][]>();
            RunOk(cb => new DownloadService().Download(_units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) blocks.AddRange(d.Data.Select(b => b.Data)); cb(d); }, null));
            Assert.Equal(new[] { Unit.Sample(3, 263) }, blocks.Single()[3]);
        }

        [Fact]
        public void AFlashEraseOnAG5LeavesNoEvent()
        {
            using (StandIn g5 = new StandIn(_g5))
            using (IDASCommunication unit = Connect(g5))
            {
                List<IDASCommunication> units = new List<IDASCommunication> { unit };
                RecordAndQuery(units);
                // Exactly one event exists before the erase, so the empty list afterward can only
                // be the erase's doing.
                Assert.Single(unit.EventInfo.Events);
                ArmingService arming = new ArmingService();
                RunOk(cb => arming.BeginFlashErase(units, cb, null));
                RunOk(cb => arming.GetFlashEraseStatus(units, cb, null));
                RunOk(cb => new DownloadService().QueryDownload(units, cb, null, 0));
                Assert.Empty(unit.EventInfo.Events);
            }
        }
    }
}
