using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;


using RALMEDEX.Utilities;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.Command;
using System.Data;
using RALMEDEX.DASLib.Utility;
using System.Xml.XPath;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// XmlInclude lists every channel subclass so that XmlSerializer accepts derived channel types
    /// in Modules.
    /// </summary>
    [Serializable]
    [XmlInclude( typeof(DASChannel) )]
    [XmlInclude( typeof(InputDASChannel) )]
    [XmlInclude( typeof(AnalogInputDASChannel) )]
    [XmlInclude( typeof(DigitalInputDASChannel) )]
    [XmlInclude( typeof(OutputDASChannel) )]
    [XmlInclude( typeof(AnalogOutputDASChannel) )]
    [XmlInclude( typeof(DigitalOutputDASChannel) )]
    public class ConfigurationData : IXmlSerializable
    {
        public DASModule[] Modules { get; set; }
        [XmlIgnore]
        public EID[] IDs { get; set; }
        public string TestID { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Not serialized. The flag lives only in memory.
        /// </summary>
        private bool _clearSetup = false;
        [XmlIgnore]
        public bool ClearSetup
        {
            get { return _clearSetup; }
            set { _clearSetup = value; }
        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Determines the total number of channels configured this the configuration.
        /// </summary>
        /// <returns>The total number of channels configured to acquire data.</returns>
        public int NumberOfConfiguredChannels()
        {
            if (null == this.Modules || this.Modules.Length == 0) return 0;

            return(from DASModule module in this.Modules
                    select module.NumberOfConfiguredChannels()).Sum();
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Determines the total number of channels defined within this configuration.		
        /// </summary>
        /// <returns>The total number of channels defined within this configuration.</returns>
        public int NumberOfChannels()
        {
            if (null == this.Modules || this.Modules.Length == 0) return 0;

            return (from DASModule module in this.Modules
                    select module.NumberOfChannels()).Sum();
        }

        /// <summary>
        /// Default of a single -1 means no order has been assigned. An empty array makes
        /// GetLogicalChannelOrder fall back to channel numbers.
        /// </summary>
        private int[] _displayOrder = new int[] { -1 };
        private int _dasDisplayOrder = -1;
        /// <summary>
        /// Cache of 1-based display positions keyed by channel instance. A channel added after the
        /// first fill is not in it and gets Number + 1.
        /// </summary>
        private Dictionary<DASChannel, int> _channelOrder = new Dictionary<DASChannel, int>();

        public ConfigurationData()
        {
            this.Modules = null;
            this.IDs = null;
            this.TestID = "";
            this.Description = "Default Test ID";
        }
        public int[] DisplayOrder 
        {
            get { return _displayOrder; }
            set { _displayOrder = value; }
        }
        public int DasDisplayOrder
        {
            get { return _dasDisplayOrder; }
            set { _dasDisplayOrder = value; }
        }
        public int GetDisplayOrder(uint channelIdx)
        {
            // An index past the end yields -1 rather than throwing.
            if(channelIdx >= (uint)_displayOrder.Length)
                return -1;

            return _displayOrder[channelIdx];
        }
        public int GetLogicalChannelOrder(DASChannel channel, List<IDASCommunication> dasList)
        {
            //If we have no real display order, make it sample rate/array index/number
            if (_displayOrder.Length < 1)
                return channel.Number;

            //First, see if we have already figured-out order for this channel,
            //and return it if so
            if (!_channelOrder.ContainsKey(channel))
            {
                //We need to comput all the display order for all channels
                //Make our data structures.
                List<DASChannel> channelList = new List<DASChannel>();

                // Fills the cache for all channels at once on the first miss. Modules and each
                // module's Channels must be non-null here.
                foreach (DASModule module in this.Modules)
                {
                    foreach (DASChannel mod_chan in module.Channels)
                    {
                        channelList.Add(mod_chan);
                    }
                }
                //Collections.Generic are sorted with Comparer classes

                DASChannelComparer dacc = new DASChannelComparer(dasList);

                //Do the sort
                channelList.Sort(dacc);

                //Now, number them
                int count = 1;
                foreach (DASChannel chan in channelList)
                {
                    // Positions start at 1 in sorted order. For example, three channels sort to 1,
                    // 2 and 3.
                    _channelOrder[chan] = count++;
                }
            }

            //Now, if this guy is present, return his position
            if (_channelOrder.ContainsKey(channel))
                return _channelOrder[channel];

            //We have no data (probably due to AddChan/CalcChan) so just return his one-based number
            return channel.Number + 1;

        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Serializes the specified configuration.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="config">The config.</param>
        public static void Serialize(string file, ConfigurationData config)
        {
            XmlSerializer serializer = new XmlSerializer(config.GetType());
            StreamWriter writer = File.CreateText(file);
            serializer.Serialize(writer, config);
            writer.Flush();
            writer.Close();
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Serializes the specified configuration.
        /// </summary>
        /// <param name="config">The config.</param>
        public static string Serialize(ConfigurationData config)
        {
            XmlSerializer serializer = new XmlSerializer(config.GetType());
            TextWriter writer = new StringWriter();
            //Lastly, I don't like the way .net preserves single parentheses at the level of 
            //the module as opposed to having an array, and in certain circumstances, this creates 
            //line breaks that are ONLY '\n' (not the requisite '\r\n'). So, it's toggly 
            //and is messing with the CRC. Just cut out all line-breaks. Possibly faster, too. 
            XmlWriterSettings settings = new XmlWriterSettings();
            // Empty NewLineChars removes line breaks, so the same config always yields the same
            // text and the same checksum.
            settings.NewLineChars = "";
            XmlWriter xmlWriter = XmlWriter.Create(writer, settings);
            try
            {
                // Serialization errors are swallowed, so the result may be partial or empty text.
                serializer.Serialize(xmlWriter, config);
            }
            catch (Exception)
            {
            }
            writer.Flush();
            writer.Close();
            return writer.ToString();
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Serializes the specified configuration.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <returns>Binary serialized configuration presented as a byte array</returns>
        public static byte[] SerializeBin(ConfigurationData config)
        {
            var binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

            using (var memoryStream = new MemoryStream())
            {

                // BinaryFormatter needs [Serializable] on this class and everything it reaches,
                // including the modules and channels.
                binaryFormatter.Serialize(memoryStream, config);
                memoryStream.Seek(0, SeekOrigin.Begin);

                return memoryStream.ToArray();
            }
        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Deserializes the DeserializeFromString.
        /// </summary>
        /// <param name="SerializedText">The serialized text.</param>
        public static ConfigurationData DeserializeFromString(string SerializedText)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationData));
            StringReader reader = new StringReader(SerializedText);
            try
            {
                // Any parse failure is logged and gives null, not an exception.
                return (ConfigurationData)serializer.Deserialize(reader);
            }
            catch (Exception e)
            {
                APILogger.Log("Failed to read config", e);
            }
            finally
            {
                reader.Close();
            }

            return null;
        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Deserializes the specified configuration file.
        /// </summary>
        /// <param name="file">The file.</param>
        public static ConfigurationData Deserialize(string file)
        {
            // A missing file yields a fresh default config rather than null. A file that fails to
            // parse still yields null.
            if (File.Exists(file))
            {
                string SerializedText;

                FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                using (StreamReader stream = new StreamReader(fileStream))
                {
                    SerializedText = stream.ReadToEnd();
                }
                ConfigurationData returnvalue = ConfigurationData.DeserializeFromString(SerializedText);

                fileStream.Close();
                return returnvalue;

            }

            return new ConfigurationData();
        }


        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml serializing.
        /// </summary>
        /// <param name="writer">The xml writer.</param>
        public virtual void WriteXml(XmlWriter writer)
        {
            // Declares the xsi namespace because each channel element carries an xsi:type
            // attribute that ReadXml resolves.
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");

            writer.WriteStartElement("Modules");
            if(null != this.Modules)
            foreach (DASModule module in this.Modules)
            {
                module.WriteXml(writer);
            }
            writer.WriteEndElement();

            XMLHelper.PutString(writer, "TestID", this.TestID);
            XMLHelper.PutString(writer, "Description", this.Description);
        }
        private void DumpXml(XmlReader reader)
        {
            using (StreamWriter sw = new StreamWriter("xmldump.txt"))
            {
                while (reader.Read())
                {
                    string name;
                    try
                    {
                        name = reader.Name;
                        if (string.IsNullOrEmpty(name)) name = "<null>";
                    }
                    catch { name = "<no-name>"; }

                    string type;
                    try
                    {
                        type = reader.NodeType.ToString();
                        if (string.IsNullOrEmpty(type)) type = "<null>";
                    }
                    catch { type = "<no-type>"; }

                    string value;
                    try
                    {
                        value = reader.Value;
                        if (string.IsNullOrEmpty(value)) value = "<null>";
                    }
                    catch { value = "<no-value>"; }

                    sw.WriteLine("Name: " + name + " Type: " + type + " Value: " + value);
                }
            }

        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml deserializing.
        /// </summary>
        /// <param name="writer">The xml reader.</param>
        public virtual void ReadXml(XmlReader reader)
        {
            if (reader.NodeType != XmlNodeType.Element) throw new XmlException("ConfigurationData.ReadXml: Unknown input: " + reader.NodeType.ToString());

            // Same entry rule as DASModule: the reader may start on the wrapper or on its first
            // child.
            if (reader.Name == "ConfigurationData")
                reader.Read();

            do
            {
                // Select the relevant tag.
                switch (reader.Name)
                {
                    // Read all of the tags.
                    case "Modules":
                        {
                            // An empty <Modules/> has no children to step into; the loop's Read
                            // then moves to the next field.
                            if (!reader.IsEmptyElement)
                                reader.Read();

                            List<DASModule> modules = new List<DASModule>();
                            // Each DASModule.ReadXml must leave the reader on the next sibling for
                            // this loop to continue.
                            while (reader.NodeType == XmlNodeType.Element && reader.Name == "DASModule")
                            {
                                DASModule module = new DASModule();
                                module.ReadXml(reader);
                                modules.Add(module);
                            }
                            this.Modules = modules.ToArray();
                        }
                        break;

                    case "TestID":
                        this.TestID = XMLHelper.GetString(reader);
                        break;

                    case "Description":
                        this.Description = XMLHelper.GetString(reader);
                        break;

                    default:
                        // Unlike DASModule, an unknown top-level tag aborts the whole read.
                        throw new XmlException("ConfigurationData.ReadXml: Unknown tag: " + reader.Name);
                }
            }
            while (reader.Read() && reader.NodeType == XmlNodeType.Element);

            // Moves to the next element.
            if (reader.NodeType == XmlNodeType.EndElement)
                reader.Read();

        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml Schema.
        /// </summary>
        /// <returns>Null.</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

    }
}
