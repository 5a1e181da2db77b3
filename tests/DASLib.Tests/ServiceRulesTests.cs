using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// The rules every service checks before it starts, and how a running job ends.
    /// </summary>
    public class ServiceRulesTests : IDisposable
    {
        /// <summary>
        /// Kept as a field so a test can set Silent on the same device the connection talks to.
        /// </summary>
        private readonly RibeyeUnit _device = new RibeyeUnit("RB0009", 1);
        private readonly StandIn _standIn;
        private readonly IDASCommunication _unit;
        private readonly List<IDASCommunication> _units;

        public ServiceRulesTests()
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

        [Fact]
        public void VerifyRejectsAnEmptyListAndAUnitWithoutTheCapability()
        {
            // An empty unit list, a null callback, and TriggerCheckService on this unit type each
            // make the starting call throw ArgumentException at once.
            Assert.Throws<ArgumentException>(() => new ArmingService().Disarm(new List<IDASCommunication>(), d => { }, null));
            Assert.Throws<ArgumentException>(() => new ArmingService().Disarm(_units, null, null));
            Assert.Throws<ArgumentException>(() => new TriggerCheckService().Start(_units, d => { }, null));
        }

        [Fact]
        public void ADisconnectedUnitFailsToStart()
        {
            using (StandIn other = new StandIn(new RibeyeUnit("RB0011", 1)))
            {
                IDASCommunication second = Connect(other);
                second.Dispose();
                // finished catches AllFinished in case jobs had already started for the connected
                // unit before the start failed.
                ManualResetEvent finished = new ManualResetEvent(false);
                ServiceStartException thrown = Assert.Throws<ServiceStartException>(() => new ArmingService().Disarm(new List<IDASCommunication> { _unit, second }, d => { if (d.Status == CallbackData.CallbackStatus.AllFinished) finished.Set(); }, null));
                // When ServicesAreRunning is set, the job on the connected unit must still reach
                // AllFinished within 5 s; otherwise nothing is running and there is nothing to
                // wait for.
                Assert.True(!thrown.ServicesAreRunning || finished.WaitOne(5000));
                // The failed start must not leave _unit held: a Disarm on it alone succeeds.
                RunOk(cb => new ArmingService().Disarm(_units, cb, null));
            }
            _unit.Dispose();
            // Once _unit itself is closed, a start on it fails in the same way.
            Assert.Throws<ServiceStartException>(() => new ArmingService().Disarm(_units, d => { }, null));
        }

        [Fact]
        public void AUnitHeldByARunningJobIsBusyUntilTheJobIsCancelled()
        {
            // A silent device leaves GetArmStatus waiting for an answer, so the job stays running
            // and keeps the unit held.
            _device.Silent = true;
            ArmingService arming = new ArmingService();
            List<CallbackData> seen = new List<CallbackData>();
            ManualResetEvent finished = new ManualResetEvent(false);
            // Started directly rather than through Run, because Run would block until AllFinished.
            arming.GetArmStatus(_units, d => { lock (seen) seen.Add(d); if (d.Status == CallbackData.CallbackStatus.AllFinished) finished.Set(); }, null, 0);

            // A second service on a unit that the first job still holds throws BusyException.
            Assert.Throws<BusyException>(() => new DownloadService().QueryDownloadedStatus(_units, d => { }, null));
            // Cancel ends the job; the callbacks must include Canceled, and AllFinished must come
            // within 5 s.
            arming.Cancel();
            Assert.True(finished.WaitOne(5000));
            Assert.Contains(seen, d => d.Status == CallbackData.CallbackStatus.Canceled);
        }

        [Fact]
        public void DownloadNeedsARequestEventsOneEventNumberAndWholeSubSamples()
        {
            DownloadService download = new DownloadService();
            // With no WhatToDownload request set, the start throws.
            Assert.Throws<ArgumentException>(() => download.Download(_units, d => { }, null));

            RunOk(cb => new ConfigurationService().GetConfiguration(_units, cb, null));
            RunOk(cb => download.QueryDownload(_units, cb, null, 0));
            // Samples 0 to 99 make 100 samples, which do not split into whole groups of 3 (100 / 3
            // leaves 1), so this request is rejected.
            _unit.WhatToDownload = new DownloadRequest { EventNumber = 0, StartSample = 0, EndSample = 99, SamplesToSkip = 3 };
            Assert.Throws<ArgumentException>(() => download.Download(_units, d => { }, null));

            using (StandIn other = new StandIn(new RibeyeUnit("RB0010", 1)))
            {
                IDASCommunication second = Connect(other);
                List<IDASCommunication> seconds = new List<IDASCommunication> { second };
                RunOk(cb => new ConfigurationService().GetConfiguration(seconds, cb, null));
                RunOk(cb => download.QueryDownload(seconds, cb, null, 0));
                // The second unit asks for event 1 while the first asks for event 0; _unit's skip
                // becomes 4, which splits 100 samples into 25 whole groups, so the differing event
                // numbers are what remains to be rejected.
                second.WhatToDownload = new DownloadRequest { EventNumber = 1, StartSample = 0, EndSample = 99 };
                _unit.WhatToDownload.SamplesToSkip = 4;
                Assert.Throws<ArgumentException>(() => download.Download(new List<IDASCommunication> { _unit, second }, d => { }, null));
                second.Dispose();
            }
        }
    }
}
