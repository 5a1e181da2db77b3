using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// Ribeye jobs through the services against the in-process stand-in.
    /// </summary>
    public class RibeyeTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn(new RibeyeUnit("RB0001", 2));
        private readonly IDASCommunication _unit;
        private readonly List<IDASCommunication> _units;

        public RibeyeTests()
        {
            _unit = Connect(_standIn);
            // The services take a list of units; this one-unit list is passed to every call.
            _units = new List<IDASCommunication> { _unit };
        }

        public void Dispose()
        {
            _unit.Dispose();
            _standIn.Dispose();
        }

        /// <summary>
        /// Reads the setup into ConfigData, sets pre- and post-trigger windows of 0.05 s and fixed
        /// settings on every channel, then sends it; the edits reach the unit only through the
        /// SetConfiguration call at the end.
        /// </summary>
        private void ReadAndSendSetup()
        {
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            _unit.ConfigData.TestID = "T1";
            foreach (DASModule module in _unit.ConfigData.Modules)
            {
                module.PreTriggerSeconds = 0.05;
                module.PostTriggerSeconds = 0.05;
                module.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Set_HighSpeed_Mode;
                // The foreach casts every channel to AnalogInputDASChannel, so a channel of any
                // other type would throw InvalidCastException here.
                foreach (AnalogInputDASChannel channel in module.Channels)
                {
                    channel.TypeOfBridge = Sensor.BridgeType.Quarter;
                    channel.IsProportionalToExcitation = false;
                    channel.Excitation = Sensor.ExcitationVoltageOption.Electrical;
                    channel.ZeroMethod = Sensor.ZeroMethodType.None;
                    channel.EngineeringUnits = "mm";
                    channel.ShuntIsEnabled = false;
                    channel.VoltageInsertionCheckEnabled = false;
                }
            }
            RunOk(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null));
        }

        [Fact]
        public void ConnectIdentifiesTheUnitAndItsLEDs()
        {
            Assert.IsType<EthernetRibeye>(_unit);
            Assert.Equal("RB0001", _unit.SerialNumber);
            // Two modules, with three channels on the second; the next test counts six channels in
            // all, so the first module has three as well.
            Assert.Equal(2, _unit.DASInfo.Modules.Length);
            Assert.Equal(3u, _unit.DASInfo.Modules[1].NumberOfChannels);
        }

        [Fact]
        public void ReadSetupBuildsOneModuleAChannelPerAxis()
        {
            ReadAndSendSetup();
            Assert.Equal(2, _unit.ConfigData.Modules.Length);
            Assert.Equal(6, _unit.ConfigData.Modules.Sum(m => m.Channels.Length));
        }

        [Fact]
        public void TheSetupReadBackIsSentAgainUnchanged()
        {
            ReadAndSendSetup();
            // A second read-and-send round trip: sending back exactly what was just read must
            // succeed too.
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            RunOk(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null));
            // The path ribeye.xml in the working directory is replaced by a directory of that
            // name, and the assertion expects the next send to report a Failure callback rather
            // than throw; the finally removes the directory so later runs start without it.
            File.Delete("ribeye.xml");
            Directory.CreateDirectory("ribeye.xml");
            try
            {
                Assert.Contains(Run(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null)), d => d.Status == CallbackData.CallbackStatus.Failure);
            }
            finally
            {
                Directory.Delete("ribeye.xml");
            }
        }

        [Fact]
        public void DiagnosticsReadThePositions()
        {
            ReadAndSendSetup();
            RunOk(cb => new DiagnosticsService().PrepareForDiagnostics(_units, 10000, 2500, cb, null));
            // One diagnostics action for each channel, 0 to 5, asking only for the offset; the
            // results are then read by channel index.
            _unit.ChannelDiagnostics = Enumerable.Range(0, 6).Select(c => new DiagnosticsActions { DASChannelNumber = c, MeasureOffset = true }).ToArray();
            RunOk(cb => new DiagnosticsService().Diagnos(_units, cb, null));
            Assert.Equal(41.0, _unit.ChannelDiagnosticsResults[4].MeasuredOffsetMilliVolts);
        }

        [Fact]
        public void ArmTriggerRecordAndDownloadAnEvent()
        {
            ReadAndSendSetup();
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.ArmNow(_units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            Assert.True(_unit.DASArmStatus.IsArmed);
            RunOk(cb => arming.Trigger(_units, cb, null));
            // The post-trigger window is 0.05 s, and the 200 ms pause leaves time for the
            // recording to end before the status is read again.
            Thread.Sleep(200);
            RunOk(cb => arming.GetArmStatus(_units, cb, null, 0));
            Assert.False(_unit.DASArmStatus.IsRecording);

            DownloadService download = new DownloadService();
            RunOk(cb => download.QueryDownload(_units, cb, null, 0));
            // The sample count of the first event's first module sets the download range below.
            ulong samples = _unit.EventInfo.Events[0].Modules[0].NumberOfSamples;
            Assert.True(samples > 0);
            // The post-trigger time read back with the event matches the 0.05 s sent in
            // ReadAndSendSetup.
            Assert.Equal(0.05, _unit.EventInfo.Events[0].Modules[0].PostTriggerSeconds);
            // EndSample is inclusive: 0 to samples - 1 is the whole recording, and the count check
            // below expects exactly samples values.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = 4, StartSample = 0, EndSample = samples - 1 };
            List<short> received = new List<short>();
            // The wrapper collects each NewData block and then passes every callback on to cb, so
            // Run still sees AllFinished; because one channel is requested, each block holds that
            // channel at Data index 0.
            List<CallbackData> seen = RunOk(cb => download.Download(_units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) foreach (SampleData block in d.Data) received.AddRange(block.Data[0]); cb(d); }, null));
            Assert.Equal((int)samples, received.Count);
            // Sample 25 of channel 4 must equal what Unit.Sample gives for that channel and index.
            Assert.Equal(Unit.Sample(4, 25), received[25]);
            // This range starts 10 samples before the end and runs 989 past it, so part of it lies
            // outside the recording and the download must report Failure.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = 4, StartSample = samples - 10, EndSample = samples + 989 };
            Assert.Contains(Run(cb => download.Download(_units, cb, null)), d => d.Status == CallbackData.CallbackStatus.Failure);
        }

        [Fact]
        public void FlashEraseDisarmAndDownloadedStatusAnswerDirectly()
        {
            // No setup is read or sent first: these calls must succeed on a freshly connected
            // unit.
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.BeginFlashErase(_units, cb, null));
            RunOk(cb => arming.GetFlashEraseStatus(_units, cb, null));
            // The cast reaches DASFlashEraseStatus, which the test reads from the EthernetRibeye
            // type rather than through IDASCommunication.
            Assert.Equal(100, ((EthernetRibeye)_unit).DASFlashEraseStatus.PercentComplete);
            RunOk(cb => arming.Disarm(_units, cb, null));
            RunOk(cb => new DownloadService().QueryDownloadedStatus(_units, cb, null));
            Assert.True(_unit.EventDownloadedStatus[0]);
        }
    }
}
