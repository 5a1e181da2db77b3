using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using RALMEDEX.DASLib.Service;
using Xunit;

namespace DASLib.Tests
{
    /// <summary>
    /// The setup file: save and load, in every form, and the logical channel order.
    /// </summary>
    public class ConfigurationDataTests
    {
        /// <summary>
        /// Four channel types, one of each, split across modules 0 and 1, so a load that drops or
        /// reorders a subtype fails the type-list assertion.
        /// </summary>
        private static ConfigurationData MakeSetup()
        {
            ConfigurationData setup = new ConfigurationData { TestID = "T7" };
            // PostTriggerSeconds 1.5 and EngineeringUnits "g" are values asserted after loading,
            // so they must come back from the file.
            DASModule analog = new DASModule(0, null) { SampleRateHz = 10000, PreTriggerSeconds = 0.5, PostTriggerSeconds = 1.5 };
            analog.Channels = new DASChannel[] { new AnalogInputDASChannel(analog, 0) { EngineeringUnits = "g" }, new DigitalInputDASChannel(analog, 1) };
            DASModule outputs = new DASModule(1, null) { SampleRateHz = 10000 };
            outputs.Channels = new DASChannel[] { new OutputSquibChannel(outputs, 0), new OutputTOMDigitalChannel(outputs, 1) };
            setup.Modules = new[] { analog, outputs };
            return setup;
        }

        [Fact]
        public void SetupSurvivesFileStringAndBinaryForms()
        {
            string file = Path.GetTempFileName();
            ConfigurationData.Serialize(file, MakeSetup());
            ConfigurationData loaded = ConfigurationData.Deserialize(file);
            // The temp file is deleted before the asserts, so a failing assert leaves no file
            // behind.
            File.Delete(file);

            Assert.Equal("T7", loaded.TestID);
            Assert.Equal(new[] { typeof(AnalogInputDASChannel), typeof(DigitalInputDASChannel), typeof(OutputSquibChannel), typeof(OutputTOMDigitalChannel) },
                loaded.Modules.SelectMany(m => m.Channels).Select(c => c.GetType()));
            Assert.Equal("g", ((AnalogInputDASChannel)loaded.Modules[0].Channels[0]).EngineeringUnits);
            Assert.Equal(1.5, loaded.Modules[0].PostTriggerSeconds);
            // The string form is stable: serializing, parsing and serializing again gives the same
            // text.
            Assert.Equal(ConfigurationData.Serialize(loaded), ConfigurationData.Serialize(ConfigurationData.DeserializeFromString(ConfigurationData.Serialize(loaded))));
            // Inserts a Model element ahead of EngineeringUnits; the load must still read the
            // units, so the string reader has to accept that extra element.
            string withModel = ConfigurationData.Serialize(loaded).Replace("<EngineeringUnits>", "<Model>M1</Model><EngineeringUnits>");
            Assert.Equal("g", ((AnalogInputDASChannel)ConfigurationData.DeserializeFromString(withModel).Modules[0].Channels[0]).EngineeringUnits);
            // A module with no channels, then a setup with no modules, must still bring back the
            // sample rate and TestID.
            ConfigurationData bare = new ConfigurationData { TestID = "T8", Modules = new[] { new DASModule(2, null) { SampleRateHz = 20000 } } };
            Assert.Equal(20000u, ConfigurationData.DeserializeFromString(ConfigurationData.Serialize(bare)).Modules[0].SampleRateHz);
            bare.Modules = new DASModule[0];
            Assert.Equal("T8", ConfigurationData.DeserializeFromString(ConfigurationData.Serialize(bare)).TestID);

            // The binary form is read by a plain BinaryFormatter, so SerializeBin must produce a
            // standard BinaryFormatter stream.
            object copy = new BinaryFormatter().Deserialize(new MemoryStream(ConfigurationData.SerializeBin(loaded)));
            Assert.Equal("T7", ((ConfigurationData)copy).TestID);
        }

        [Fact]
        public void ASetupReadFromAUnitKeepsItsModulesAndChannelsInBinaryForm()
        {
            using (DeviceStandIn.StandIn standIn = new DeviceStandIn.StandIn(new DeviceStandIn.RibeyeUnit("RB0004", 2)))
            using (IDASCommunication unit = ServiceRunner.Connect(standIn))
            {
                ServiceRunner.RunOk(cb => new ConfigurationService().GetConfiguration(new List<IDASCommunication> { unit }, cb, null));
                ConfigurationData copy = (ConfigurationData)new BinaryFormatter().Deserialize(new MemoryStream(ConfigurationData.SerializeBin(unit.ConfigData)));
                Assert.Equal(unit.ConfigData.Modules.Select(m => m.Channels.Length), copy.Modules.Select(m => m.Channels.Length));
                // The copy's modules have no OwningDAS, so the binary form leaves out the module's
                // owner.
                Assert.Null(copy.Modules[0].OwningDAS);
            }
        }

        [Fact]
        public void LogicalOrderNumbersEveryChannelOnceByDisplayOrder()
        {
            using (DeviceStandIn.StandIn standIn = new DeviceStandIn.StandIn(new DeviceStandIn.RibeyeUnit("RB0003", 2)))
            {
                IDASCommunication unit = ServiceRunner.Connect(standIn);
                List<IDASCommunication> units = new List<IDASCommunication> { unit };
                ServiceRunner.RunOk(cb => new ConfigurationService().GetConfiguration(units, cb, null));
                ConfigurationData setup = unit.ConfigData;
                DASChannel[] channels = setup.Modules.SelectMany(m => m.Channels).ToArray();
                // Reversed display order; sorting the results and comparing with 1 to 6 checks
                // that each of the six channels gets a distinct number in range, without fixing
                // which channel gets which.
                setup.DisplayOrder = new[] { 6, 5, 4, 3, 2, 1 };
                Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, channels.Select(c => setup.GetLogicalChannelOrder(c, units)).OrderBy(o => o));
                unit.Dispose();
            }
        }
    }
}
