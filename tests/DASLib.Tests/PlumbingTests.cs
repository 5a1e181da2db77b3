using System;
using DeviceStandIn;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.Ribeye;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using Xunit;

namespace DASLib.Tests
{
    /// <summary>
    /// The error paths of the command exchange every job rests on.
    /// </summary>
    public class PlumbingTests : IDisposable
    {
        /// <summary>
        /// Kept as a field so tests can change the device directly, such as Silent or
        /// ProtocolVersion.
        /// </summary>
        private readonly RibeyeUnit _device = new RibeyeUnit("RB0002", 1);
        private readonly StandIn _standIn;
        private readonly Communication<EthernetConnection> _unit;

        public PlumbingTests()
        {
            _standIn = new StandIn(_device);
            // The cast gives access to Cancel, ClearCancel, MinimumProtocols and
            // IsCommandSupported on the connection.
            _unit = (Communication<EthernetConnection>)ServiceRunner.Connect(_standIn);
        }

        public void Dispose()
        {
            _unit.Dispose();
            _standIn.Dispose();
        }

        [Fact]
        public void NoAnswerWithinTheTimeoutIsNoResponse()
        {
            // Silent makes Unit.Answer return null, so the query gets no answer and its wait runs
            // out.
            _device.Silent = true;
            QueryArmAndTriggerStatus query = new QueryArmAndTriggerStatus(_unit) { IO_Timeout = 300 };
            CommandException failure = Assert.Throws<CommandException>(() => query.SyncExecute());
            Assert.Equal(CommandErrorReason.NoResponse, failure.Error);
        }

        [Fact]
        public void AFailureStatusThrowsWithTheStatus()
        {
            // The failure status comes back as ErrorOccurred, with the unit's status in the
            // exception's Data under "Status"; InvalidState is the status Unit.Refuse gives.
            CommandException failure = Assert.Throws<CommandException>(() => new Trigger(_unit).SyncExecute());
            Assert.Equal(CommandErrorReason.ErrorOccurred, failure.Error);
            Assert.Equal(CommandPacketBase.CommandStatus.InvalidState, failure.Data["Status"]);
        }

        [Fact]
        public void ACancelledUnitRefusesCommandsUntilCleared()
        {
            _unit.Cancel();
            Assert.Throws<CanceledException>(() => new QueryNumberOfLEDs(_unit).SyncExecute());
            _unit.ClearCancel();
            QueryNumberOfLEDs query = new QueryNumberOfLEDs(_unit);
            query.SyncExecute();
            Assert.Equal(1, query.NumberOfLEDs);
        }

        [Fact]
        public void ACommandAboveTheProtocolLevelIsNotSupported()
        {
            // SetAutoArm needs one level above the device (201 with the default 200), ARM exactly
            // its level; the asserts show an equal level is enough.
            _unit.MinimumProtocols[ProtocolLimited.Commands.SetAutoArm] = (byte)(_device.ProtocolVersion + 1);
            _unit.MinimumProtocols[ProtocolLimited.Commands.ARM] = _device.ProtocolVersion;
            Assert.False(_unit.IsCommandSupported(ProtocolLimited.Commands.etSetAutoArmDataAcquisition));
            Assert.True(_unit.IsCommandSupported(ProtocolLimited.Commands.ArmDevice));
            Assert.True(_unit.IsCommandSupported(ProtocolLimited.Commands.QueryInfo));
            foreach (string model in new[] { "Slice6Air", "SliceTC" })
            {
                // Both Slice models at protocol 28 must report RecordAndStreamSubsample as
                // unsupported.
                using (StandIn standIn = new StandIn(new SliceUnit(model, "P" + model, 1) { ProtocolVersion = 28 }))
                using (Communication<EthernetConnection> unit = (Communication<EthernetConnection>)ServiceRunner.Connect(standIn))
                {
                    Assert.False(unit.IsCommandSupported(ProtocolLimited.Commands.RecordAndStreamSubsample));
                }
            }
        }
    }
}
