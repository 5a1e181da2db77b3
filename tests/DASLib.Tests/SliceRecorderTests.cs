using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using RALMEDEX.DASLib.Service.FirmwareUtility;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace DASLib.Tests
{
    /// <summary>
    /// The maintenance utility's jobs on a connected SLICE6 unit, against the in-process stand-in.
    /// </summary>
    public class SliceRecorderTests : IDisposable
    {
        private readonly StandIn _standIn = new StandIn(new SliceUnit("Slice6", "S60002", 2));
        private readonly IDASCommunication _unit;
        /// <summary>
        /// Wraps the test's own connection; no separate connection is opened.
        /// </summary>
        private readonly SLICERecorder _recorder;

        public SliceRecorderTests()
        {
            _unit = Connect(_standIn);
            _recorder = new SLICERecorder((ICommunication)_unit);
        }

        public void Dispose()
        {
            _unit.Dispose();
            _standIn.Dispose();
        }

        /// <summary>
        /// Records one event through the services: the setup read and sent, armed, triggered,
        /// and waited for until the recording has ended.
        /// </summary>
        private void RecordEvent()
        {
            List<IDASCommunication> units = new List<IDASCommunication> { _unit };
            RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
            _unit.ConfigData.TestID = "T1";
            foreach (DASModule module in _unit.ConfigData.Modules)
            {
                module.PreTriggerSeconds = 0.05;
                module.PostTriggerSeconds = 0.05;
                module.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.CircularBuffer;
                foreach (AnalogInputDASChannel channel in module.Channels)
                {
                    channel.TypeOfBridge = channel.SupportedBridges[0];
                }
            }
            RunOk(cb => new ConfigurationService().SetConfiguration(units, true, false, cb, null));
            ArmingService arming = new ArmingService();
            RunOk(cb => arming.ArmNow(units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            // Polls the arm status every 50 ms, sleeping before each read, until done holds for
            // the status just read.
            void WaitUntil(Func<ArmStatus, bool> done)
            {
                do
                {
                    Thread.Sleep(50);
                    RunOk(cb => arming.GetArmStatus(units, cb, null, 0));
                }
                while (!done(_unit.DASArmStatus));
            }
            // The trigger is sent only once the unit is armed and no longer rearming.
            WaitUntil(status => status.IsArmed && !status.IsRearming);
            RunOk(cb => arming.Trigger(units, cb, null));
            // Armed drops back to false once the recording has ended.
            WaitUntil(status => !status.IsArmed);
        }

        [Fact]
        public void FirmwareAndSerialAreTheUnits()
        {
            _recorder.QueryFirmwareVersion(out string firmware);
            _recorder.QuerySerialNumber(out string serial);
            Assert.Equal("1.0.0", firmware);
            Assert.Equal("S60002", serial);
        }

        [Fact]
        public void FlashSelfTestTimesEachBlock()
        {
            _recorder.RunFlashSelfTest(20, out double[] timings);
            Assert.Equal(Enumerable.Repeat(200.0, 15), timings);
        }

        [Fact]
        public void SystemAttributeEditedIsReadBack()
        {
            _recorder.QuerySystemAttributes_SLICE6(out var attributes, out var setters, out var keys);
            // The SLICE6 dictionary is keyed by its own enum, so the shared SystemAttributes value
            // is cast to SystemAttributesSLICE6 for the lookup.
            Assert.Equal("S60002", attributes[(SystemAttributesSLICE6)SystemAttributes.SerialNumber]);
            // keys holds int codes in setter order, so the index of MaxNumberEvents' code picks
            // its setter; the value is passed as a byte, the type the read-back is compared with.
            setters[keys.IndexOf((int)SystemAttributes.MaxNumberEvents)]((byte)4);
            _recorder.QuerySystemAttributes_SLICE6(out attributes, out setters, out keys);
            Assert.Equal((byte)4, attributes[(SystemAttributesSLICE6)SystemAttributes.MaxNumberEvents]);
        }

        [Fact]
        public void BridgeAttributeEditedIsReadBack()
        {
            // Bridge attributes are read per bridge: the SLICE6 form on bridge 2 and the general
            // form on bridge 1, each with its own enum and its own setter list.
            _recorder.QueryBridgeAttributes_SLICE6(2, out var attributes, out var setters, out var keys);
            Assert.Equal(50f, attributes[SystemAttributes_BridgeSlice6.MAX_ADVERTISED_AA_FILTER_FREQ]);
            setters[keys.IndexOf((int)SystemAttributes_BridgeSlice6.TEDSHighThreshold)]((ushort)1500);
            _recorder.QueryBridgeAttributes_SLICE6(2, out attributes, out setters, out keys);
            Assert.Equal((ushort)1500, attributes[SystemAttributes_BridgeSlice6.TEDSHighThreshold]);
            _recorder.QueryBridgeAttributes(1, out var bridge, out var bridgeSetters, out var bridgeKeys);
            bridgeSetters[bridgeKeys.IndexOf((int)SystemAttributes_Bridge.TEDSHighThreshold)]((ushort)1700);
            _recorder.QueryBridgeAttributes(1, out bridge, out bridgeSetters, out bridgeKeys);
            Assert.Equal((ushort)1700, bridge[SystemAttributes_Bridge.TEDSHighThreshold]);
        }

        [Fact]
        public void UserAttributeEditedIsKeptByTheUnit()
        {
            _recorder.QueryUserAttributes(out var attributes, out var setters, out var keys);
            setters[keys.Count - 1]("2024-05-06");
            using (IDASCommunication again = Connect(_standIn))
            {
                new SLICERecorder((ICommunication)again).QueryUserAttributes(out attributes, out setters, out keys);
            }
            // keys.Last() is an int, so it is cast to SliceUserAttributes for the dictionary
            // lookup.
            Assert.Equal("2024-05-06", attributes[(SliceUserAttributes)keys.Last()]);
        }

        [Fact]
        public void ArmAttributeEditedIsReadBack()
        {
            _recorder.QueryArmAttributes(out var attributes, out var setters, out var keys);
            Assert.Equal(10000u, attributes[ArmAndEventAttributes.SAMPLE_RATE]);
            // Sample rate is a uint attribute, so the new value is passed as 20000u.
            setters[keys.IndexOf((int)ArmAndEventAttributes.SAMPLE_RATE)](20000u);
            _recorder.QueryArmAttributes(out attributes, out setters, out keys);
            Assert.Equal(20000u, attributes[ArmAndEventAttributes.SAMPLE_RATE]);
        }

        [Fact]
        public void AntiAliasFilterSetsTheNoiseBandwidth()
        {
            List<IDASCommunication> units = new List<IDASCommunication> { _unit };
            RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
            // One diagnostics action, noise on channel 0, reused for every Diagnos run.
            _unit.ChannelDiagnostics = new[] { new DiagnosticsActions { DASChannelNumber = 0, MeasureNoise = true } };
            // Sets the anti-alias filter on the unit directly through the recorder, then runs
            // diagnostics through the services and returns channel 0's noise.
            double Noise(float hz)
            {
                _recorder.SetAntiAliasFilterImmediately(hz);
                RunOk(cb => new DiagnosticsService().Diagnos(units, cb, null));
                return _unit.ChannelDiagnosticsResults[0].NoisePercentFullScale.Value;
            }
            // Raising the filter frequency fourfold, from 1000 to 4000 Hz, must double the noise
            // to three decimal places, as for noise that grows with the square root of the
            // bandwidth: sqrt(4000 / 1000) = 2.
            Assert.Equal(2.0, Noise(4000f) / Noise(1000f), 3);
        }

        [Fact]
        public void RecordedEventIsQueriedEditedAndDownloaded()
        {
            RecordEvent();
            _recorder.QueryEventID(0, out string id);
            _recorder.QueryEventSampleRate(0, out uint rate);
            _recorder.GetTotalSamplesByEvent(0, out ulong total);
            _recorder.GetPreTriggerSamplesByEvent(0, out ulong pre);
            _recorder.GetPostTriggerSamplesByEvent(0, out ulong post);
            // At 10000 Hz, a post-trigger time of 0.05 s gives 500 samples, and the total must
            // equal pre + post + 1.
            Assert.Equal(("T1", 10000u, 500UL, pre + post + 1), (id, rate, post, total));
            _recorder.QueryEventAttributes(0, out var attributes, out var setters, out var keys);
            // The description is edited through the event's setter list and then read back by a
            // separate query.
            setters[keys.IndexOf((int)ArmAndEventAttributes.description)]("second run");
            _recorder.QueryEventDescription(0, out string description);
            Assert.Equal("second run", description);
            // Samples 150 to 349 inclusive make 200 values; adc holds one array per channel, and
            // channel 4's array must match Unit.Sample for those indices.
            _recorder.GetEventSampleRangeByEvent(0, out List<short[]> adc, 150, 349);
            Assert.Equal(Enumerable.Range(150, 200).Select(s => Unit.Sample(4, (ulong)s)), adc[4]);
        }

        [Fact]
        public void SingleSampleReadsEveryChannel()
        {
            _recorder.GetSingleSample(out short[] adc, out int channels);
            Assert.Equal(6, channels);
            Assert.Contains(Enumerable.Range(0, 100), n => Enumerable.Range(0, 6).All(c => adc[c] == Unit.Sample(c, (ulong)n)));
        }
    }
}
