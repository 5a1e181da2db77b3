using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DeviceStandIn;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using RALMEDEX.DASLib.Service;
using Xunit;
using static DASLib.Tests.ServiceRunner;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// What the SLICE variants do their own way, against the in-process stand-in.
    /// </summary>
    public class SliceVariantsTests
    {
        /// <summary>
        /// Records an event of more than one answer's worth of words, finds it, finds it alone
        /// again after the setup is read and downloads all of it; every channel holds the unit's
        /// waveform. When asked, a download that runs past the recording then fails, and no
        /// assertion fails.
        /// </summary>
        private static void DownloadEqualsTheRecording(string model, bool pastTheRecording = false, Sensor.BridgeType bridge = Sensor.BridgeType.FullBridge)
        {
            using (StandIn standIn = new StandIn(new SliceUnit(model, "V" + model, 2)))
            using (IDASCommunication unit = Connect(standIn))
            {
                List<IDASCommunication> units = new List<IDASCommunication> { unit };
                SliceTests.ReadSetup(unit, bridge, true);
                SliceTests.ArmAndTrigger(unit);
                DownloadService download = new DownloadService();
                // The first query, made with -1 before the configuration is read, must already
                // succeed. The second, with 0 after GetConfiguration, fills EventInfo, which is
                // read on the next line.
                RunOk(cb => download.QueryDownload(units, cb, null, -1));
                RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
                RunOk(cb => download.QueryDownload(units, cb, null, 0));
                ulong samples = unit.EventInfo.Events[0].Modules[0].NumberOfSamples;
                // EndSample is inclusive, so 1000 recorded samples give the range 0 to 999.
                unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 0, EndSample = samples - 1 };
                // One list per channel, indexed 0 to 5 exactly as block.Data is indexed in the
                // callback below.
                List<short>[] received = Enumerable.Range(0, 6).Select(c => new List<short>()).ToArray();
                // The wrapper gathers each NewData block channel by channel and still forwards
                // every callback to cb, so RunOk sees every status.
                RunOk(cb => download.Download(units, d => { if (d.Status == CallbackData.CallbackStatus.NewData) foreach (SampleData block in d.Data) for (int c = 0; c < 6; c++) received[c].AddRange(block.Data[c]); cb(d); }, null));
                for (int c = 0; c < 6; c++)
                {
                    // Comparing the whole sequence in order means a dropped, repeated or reordered
                    // block fails the test, not just a wrong value.
                    Assert.Equal(Enumerable.Range(0, (int)samples).Select(s => Unit.Sample(c, (ulong)s)), received[c]);
                }
                if (pastTheRecording)
                {
                    // The range now ends 100 samples past the last recorded one (samples + 99
                    // against samples - 1).
                    unit.WhatToDownload = new DownloadRequest { EventNumber = 0, DASChannelNumber = DownloadRequest.ALL_CHANNELS, StartSample = 0, EndSample = samples + 99 };
                    using (SliceTests.FailedAsserts asserts = new SliceTests.FailedAsserts())
                    {
                        // Run is used instead of RunOk because a Failure callback is expected
                        // here; the download must report at least one.
                        Assert.Contains(Run(cb => download.Download(units, cb, null)), d => d.Status == CallbackData.CallbackStatus.Failure);
                        Assert.Empty(asserts.Messages);
                    }
                }
            }
        }

        [Fact]
        public void Slice1_5DownloadsThroughItsOwnDecoder()
        {
            DownloadEqualsTheRecording("Slice1_5", true);
        }

        [Fact]
        public void Slice1_5SendsTheRangesOfItsOwnTable()
        {
            using (StandIn standIn = new StandIn(new SliceUnit("Slice1_5", "R15001", 2)))
            using (IDASCommunication unit = Connect(standIn))
            {
                SliceTests.ReadSetup(unit, Sensor.BridgeType.FullBridge, true);
                RunOk(cb => new ConfigurationService().GetConfiguration(new List<IDASCommunication> { unit }, cb, null));
                // Traced: 2400 / 40.0 = 60, and 60 / 32768 ≈ 0.00183105 mV per count, for channel
                // 2 of module 1 after the Slice1_5 setup is read back.
                Assert.Equal(2400 / 40.0 / 32768, ((AnalogInputDASChannel)unit.ConfigData.Modules[1].Channels[2]).ScalefactorMilliVoltsPerADC);
            }
            // Each model gets a unit with a bridge module and an IEPE module. The only check is
            // that every SetConfiguration succeeds under RunOk.
            foreach (string model in new[] { "Slice1_5", "Slice", "Slice6", "Slice6DB" })
            {
                using (StandIn standIn = new StandIn(new SliceUnit(model, "R15002", InfoResult.Module.ModuleType.SliceBridge, InfoResult.Module.ModuleType.SliceIEPE2High)))
                {
                    for (int read = 0; read < 2; read++)
                    {
                        using (IDASCommunication unit = Connect(standIn))
                        {
                            SliceTests.ReadSetup(unit, Sensor.BridgeType.FullBridge, false);
                            // Every channel of module 1 is switched to IEPE before sending,
                            // whatever the read setup held.
                            Array.ForEach(unit.ConfigData.Modules[1].Channels, c => ((AnalogInputDASChannel)c).TypeOfBridge = Sensor.BridgeType.IEPE);
                            RunOk(cb => new ConfigurationService().SetConfiguration(new List<IDASCommunication> { unit }, true, false, cb, null));
                        }
                    }
                }
            }
        }

        [Fact]
        public void Slice6DBDownloadsTheEvent()
        {
            DownloadEqualsTheRecording("Slice6DB", true);
        }

        [Fact]
        public void Slice2DownloadsThroughItsOwnDecoder()
        {
            DownloadEqualsTheRecording("Slice2", true, Sensor.BridgeType.Bridge350OhmHalf);
        }

        [Fact]
        public void TSRAIRDownloadsThroughItsOwnDecoder()
        {
            DownloadEqualsTheRecording("TSRAIR", true);
        }

        [Fact]
        public void Slice2KeepsItsSetupAndUserAttributesInFiles()
        {
            using (StandIn standIn = new StandIn(new SliceUnit("Slice2", "S20001", 2)))
            {
                using (IDASCommunication unit = Connect(standIn))
                {
                    SliceTests.ReadSetup(unit, Sensor.BridgeType.Bridge350OhmHalf, true);
                    unit.SetDASDisplayOrder(3);
                    unit.SetChannelDisplayOrder(new[] { 1, 0 });
                    // The attributes' file holds, as long as its header says, their text gzipped,
                    // which ends with the text's length.
                    QueryFileData query = new QueryFileData((ICommunication)unit) { FileID = 4, StartByteCount = 4, EndByteCount = 7 };
                    // The first read fetches bytes 4 to 7, the four-byte length that the next line
                    // decodes.
                    query.SyncExecute();
                    // Byte ranges are inclusive, so a length of 200 reads bytes 8 to 207, which is
                    // exactly the gzipped text.
                    query.EndByteCount = 7 + BitConverter.ToUInt32(query.Data, 0);
                    query.StartByteCount = 8;
                    query.SyncExecute();
                    MemoryStream text = new MemoryStream();
                    // Decompressing through the GZipStream checks that the bytes form a complete
                    // gzip stream.
                    new GZipStream(new MemoryStream(query.Data), CompressionMode.Decompress).CopyTo(text);
                    // The gzip trailer ends with the uncompressed size modulo 2^32, so it must
                    // equal the decompressed length.
                    Assert.Equal((uint)text.Length, BitConverter.ToUInt32(query.Data, query.Data.Length - 4));
                }
                using (IDASCommunication unit = Connect(standIn))
                {
                    List<IDASCommunication> units = new List<IDASCommunication> { unit };
                    RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
                    // The library must pick its Slice2 class from what the unit reports.
                    Assert.IsType<EthernetSlice2>(unit);
                    Assert.Equal("T6", unit.ConfigData.TestID);
                    Assert.Equal(Sensor.BridgeType.Bridge350OhmHalf, ((AnalogInputDASChannel)unit.ConfigData.Modules[1].Channels[0]).TypeOfBridge);
                    Assert.Equal(3, unit.GetDASDisplayOrder());
                    Assert.Equal(new[] { 1, 0 }, unit.GetChannelDisplayOrder());
                    // Sending the read-back setup again must also succeed.
                    RunOk(cb => new ConfigurationService().SetConfiguration(units, true, false, cb, null));
                }
            }
        }
    }
}
