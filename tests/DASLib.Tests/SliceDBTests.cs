using System;
using System.Collections.Generic;
using DeviceStandIn;
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;

namespace DASLib.Tests
{
    /// <summary>
    /// SLICE DB jobs through the services against the in-process stand-in.
    /// </summary>
    public class SliceDBTests : IDisposable
    {
        private readonly SliceDBUnit _device = new SliceDBUnit("DB0001", 1);
        private readonly StandIn _standIn;
        /// <summary>
        /// Null until ConnectAndReadSetup runs, which is why Dispose uses ?.
        /// </summary>
        private IDASCommunication _unit;
        private List<IDASCommunication> _units;

        public SliceDBTests()
        {
            _standIn = new StandIn(_device);
        }

        public void Dispose()
        {
            _unit?.Dispose();
            _standIn.Dispose();
        }

        private void ConnectAndReadSetup()
        {
            // Each call opens a new connection; the tests call it once each.
            _unit = Connect(_standIn);
            _units = new List<IDASCommunication> { _unit };
            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
        }

        private void ArmNow()
        {
            ConnectAndReadSetup();
            // A 2.5 s post-trigger time and circular-buffer mode; the arm test then checks that
            // the device received exactly these, 2.5 as a float and the mode as its byte value.
            _unit.ConfigData.Modules[0].PostTriggerSeconds = 2.5;
            _unit.ConfigData.Modules[0].RecordingMode = RecordingMode.CircularBuffer;
            RunOk(cb => new ConfigurationService().SetConfiguration(_units, true, false, cb, null));
            RunOk(cb => new ArmingService().ArmNow(_units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
        }

        [Fact]
        public void ReadSetupGivesOneModuleWithOneAnalogChannel()
        {
            ConnectAndReadSetup();
            Assert.IsType<EthernetSliceDB>(_unit);
            Assert.Equal("DB0001", _unit.SerialNumber);
            // Exactly one module with exactly one channel, and that channel is an analog input.
            Assert.IsType<AnalogInputDASChannel>(Assert.Single(Assert.Single(_unit.ConfigData.Modules).Channels));
        }

        [Fact]
        public void DiagnosticsReadBatteryAndInputVoltages()
        {
            ConnectAndReadSetup();
            RunOk(cb => new DiagnosticsService().Diagnos(_units, cb, null));
            Assert.Equal(12600, _unit.BaseInput.BatteryMilliVolts);
            Assert.Equal(24100, _unit.BaseInput.InputMilliVolts);
        }

        [Fact]
        public void DiagnosticsOnAProtocol2UnitReadNoVoltages()
        {
            // Set before connecting so the library sees protocol version 2 from the start; with
            // it, diagnostics leave both voltages at 0.
            _device.ProtocolVersion = 2;
            ConnectAndReadSetup();
            RunOk(cb => new DiagnosticsService().Diagnos(_units, cb, null));
            Assert.Equal(0, _unit.BaseInput.BatteryMilliVolts);
            Assert.Equal(0, _unit.BaseInput.InputMilliVolts);
        }

        [Fact]
        public void ArmNowSendsPostTriggerTimeAndRecordingMode()
        {
            ArmNow();
            Assert.True(_device.Armed);
            Assert.Equal(2.5f, _device.PostTriggerSeconds);
            Assert.Equal((byte)RecordingMode.CircularBuffer, _device.RecordingMode);
        }

        [Fact]
        public void EnableFaultCheckingOnTheArmedUnit()
        {
            ArmNow();
            RunOk(cb => new ArmingService().EnableFaultChecking(_units, cb, null));
            Assert.True(_device.FaultChecking);
        }

        [Fact]
        public void DisarmDisarmsTheUnit()
        {
            ArmNow();
            RunOk(cb => new ArmingService().Disarm(_units, cb, null));
            Assert.False(_device.Armed);
        }

        [Fact]
        public void ArmStatusReadsVoltagesAndTakesMicrovoltReadingsAsSuch()
        {
            // A reading of 23,900,000 is taken as microvolts and reported as 23,900 mV, while the
            // battery value is expected at 12,600 mV.
            _device.InputMilliVolts = 23900000;
            ConnectAndReadSetup();
            RunOk(cb => new ArmingService().GetArmStatus(_units, cb, null, 0));
            Assert.Equal(12600, _unit.DASArmStatus.BatteryMilliVolts);
            Assert.Equal(23900, _unit.DASArmStatus.InputMilliVolts);
        }
    }
}
