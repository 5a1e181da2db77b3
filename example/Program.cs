using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALMEDEX.Common.Interface.DASFactory;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Service;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace Example
{
    /// <summary>
    /// Connects to the units given as host:port and runs the main flow through the services:
    /// read the setup, send it back, diagnostics, ready for arm, arm, trigger, arm status, find
    /// the events and download every channel of the first, printing its first channel.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no addresses there is nothing to connect to. The program exits with 2 for a
            // usage error and 0 for a run that finishes.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example host:port ...");
                return 2;
            }
            // Connect throws for a model with no unit class. One unknown recorder therefore stops
            // the run before any unit is set up.
            List<IDASCommunication> units = args.Select(DASFactory.Connect).ToList();
            foreach (IDASCommunication unit in units)
            {
                Console.WriteLine("{0} {1}, firmware {2}, {3} modules", unit.GetType().Name, unit.SerialNumber, unit.FirmwareVersion, unit.DASInfo.Modules.Length);
            }

            // The setup must be read first. The loop below edits each unit's ConfigData in place,
            // and SetConfiguration sends those edited objects back.
            Run("read the setup", cb => new ConfigurationService().GetConfiguration(units, cb, null));
            foreach (IDASCommunication unit in units)
            {
                unit.ConfigData.TestID = "Example";
                foreach (DASModule module in unit.ConfigData.Modules)
                {
                    module.PreTriggerSeconds = 0.1;
                    module.PostTriggerSeconds = 0.1;
                    // The three checks split the units into TDAS, Ribeye and all others. A Ribeye
                    // module gets its recording mode only inside the channel loop, so one with no
                    // analog channels keeps the mode it was read with.
                    if (unit is EthernetTDAS)
                    {
                        module.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.TriggerStop;
                        module.AAFilterRateHz = 2000;
                    }
                    if (!(unit is EthernetTDAS) && !(unit is EthernetRibeye))
                    {
                        module.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.CircularBuffer;
                        module.AAFilterRateHz = 2000;
                    }
                    foreach (AnalogInputDASChannel channel in module.Channels.OfType<AnalogInputDASChannel>())
                    {
                        channel.EngineeringUnits = "mm";
                        if (unit is EthernetRibeye)
                        {
                            module.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Set_HighSpeed_Mode;
                            channel.TypeOfBridge = Sensor.BridgeType.Quarter;
                            channel.IsProportionalToExcitation = false;
                            channel.Excitation = Sensor.ExcitationVoltageOption.Electrical;
                            channel.ZeroMethod = Sensor.ZeroMethodType.None;
                            channel.ShuntIsEnabled = false;
                            channel.VoltageInsertionCheckEnabled = false;
                        }
                        if (!(unit is EthernetTDAS) && !(unit is EthernetRibeye))
                        {
                            // This takes the channel's first supported bridge, so the list must
                            // not be empty.
                            channel.TypeOfBridge = channel.SupportedBridges[0];
                            channel.IsProportionalToExcitation = false;
                            channel.ZeroMethod = Sensor.ZeroMethodType.None;
                        }
                        if (unit is EthernetTDAS)
                        {
                            channel.TypeOfBridge = Sensor.BridgeType.FullBridge;
                            channel.Excitation = Sensor.ExcitationVoltageOption.FiveVolt;
                            channel.ZeroMethod = Sensor.ZeroMethodType.AverageAtEnd;
                        }
                    }
                }
            }
            Run("send the setup", cb => new ConfigurationService().SetConfiguration(units, true, false, cb, null));

            DiagnosticsService diagnostics = new DiagnosticsService();
            Run("prepare diagnostics", cb => diagnostics.PrepareForDiagnostics(units, 10000, 2500, cb, null));
            foreach (IDASCommunication unit in units)
            {
                // There is one action per channel, numbered 0 to NumberOfChannels() - 1, and each
                // asks only for the offset.
                unit.ChannelDiagnostics = Enumerable.Range(0, unit.NumberOfChannels()).Select(c => new DiagnosticsActions { DASChannelNumber = c, MeasureOffset = true }).ToArray();
            }
            Run("diagnostics", cb => diagnostics.Diagnos(units, cb, null));
            foreach (IDASCommunication unit in units)
            {
                Console.WriteLine("  {0} offsets: {1}", unit.SerialNumber, string.Join(" ", unit.ChannelDiagnosticsResults.Select(r => r.MeasuredOffsetMilliVolts)));
            }

            ArmingService arming = new ArmingService();
            Run("ready for arm", cb => arming.ReadyForArm(units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            Run("arm", cb => arming.ArmNow(units, cb, null, 5000, false, 1, 0, Guid.NewGuid()));
            // A unit reports armed and rearming while it is still arming; it takes a trigger once armed.
            for (int poll = 0; poll < 50 && units.Any(u => u.DASArmStatus == null || !u.DASArmStatus.IsArmed || u.DASArmStatus.IsRearming); poll++)
            {
                // A null status counts as not armed, so the loop polls at least once. It gives up
                // after 50 polls of 100 ms, about 5 s, and triggers whatever state the units are
                // in.
                Thread.Sleep(100);
                Run("arm status", cb => arming.GetArmStatus(units, cb, null, 0));
            }
            Run("trigger", cb => arming.Trigger(units, cb, null));
            // This leaves time past the 0.1 s post-trigger set above before the status is read.
            Thread.Sleep(500);
            Run("arm status", cb => arming.GetArmStatus(units, cb, null, 0));
            foreach (IDASCommunication unit in units)
            {
                Console.WriteLine("  {0} armed {1}, recording {2}, triggered {3}", unit.SerialNumber, unit.DASArmStatus.IsArmed, unit.DASArmStatus.IsRecording, unit.DASArmStatus.IsTriggered);
            }

            DownloadService download = new DownloadService();
            Run("find events", cb => download.QueryDownload(units, cb, null, -1));
            // Units with no events are left out, and only recordedUnits goes to the download
            // service.
            List<IDASCommunication> recordedUnits = units.Where(u => u.EventInfo != null && u.EventInfo.Events != null && u.EventInfo.Events.Length > 0).ToList();
            foreach (IDASCommunication unit in units.Except(recordedUnits))
            {
                Console.WriteLine("  {0}: no events to download", unit.SerialNumber);
            }
            foreach (IDASCommunication unit in recordedUnits)
            {
                // Only event 0 and its first module are looked at. EndSample is inclusive, so 1000
                // samples request 0 to 999.
                DASModule recorded = unit.EventInfo.Events[0].Modules[0];
                Console.WriteLine("  {0} event 0: {1} samples, trigger at sample {2}", unit.SerialNumber, recorded.NumberOfSamples, recorded.TriggerSampleNumbers[0]);
                unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 0, EndSample = recorded.NumberOfSamples - 1 };
            }
            // The keys are serial numbers; two units with the same serial make ToDictionary throw.
            Dictionary<string, List<short>> samples = recordedUnits.ToDictionary(u => u.SerialNumber, u => new List<short>());
            if (recordedUnits.Count > 0)
            {
                Run("download event 0", cb => download.Download(recordedUnits, data =>
                {
                    if (data.Status == CallbackData.CallbackStatus.NewData)
                    {
                        // All channels are requested, but only block.Data[0] of each block is
                        // kept.
                        samples[data.Target.SerialNumber].AddRange(data.Data.SelectMany(block => block.Data[0]));
                    }
                    // Forwarding is required. Without it Run never sees AllFinished and waits its
                    // full 60 s.
                    cb(data);
                }, null));
            }
            foreach (KeyValuePair<string, List<short>> unitSamples in samples)
            {
                Console.WriteLine("  {0}: {1} samples downloaded, the first ten: {2}", unitSamples.Key, unitSamples.Value.Count, string.Join(" ", unitSamples.Value.Take(10)));
            }
            units.ForEach(u => u.Dispose());
            return 0;
        }

        /// <summary>
        /// Runs one service call to its end, printing each unit's outcome.
        /// </summary>
        private static void Run(string what, Action<Callback> start)
        {
            ManualResetEvent finished = new ManualResetEvent(false);
            Console.WriteLine(what);
            start(data =>
            {
                if (data.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    finished.Set();
                }
                else if (data.Status == CallbackData.CallbackStatus.Failure)
                {
                    Console.WriteLine("  failed: {0}", data.ErrorMessage);
                }
            });
            // The wait ends after 60 s even with no AllFinished. Its result is ignored, so the
            // flow goes on, and failures are printed but never stop it.
            finished.WaitOne(60000);
        }
    }
}
