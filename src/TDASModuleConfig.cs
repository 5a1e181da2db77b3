/*
 * Holds a module's test id, description and one channel per module channel number, and round-trips
 * them through XML. Channels of three kinds share one dictionary keyed by ModuleChannelNumber:
 * SetChannel adds or replaces an entry, while GetChannel returns the stored channel or stores the
 * one it is given. The file-name constructor fills the object by calling ReadXml on that file.
 * WriteXml produces the TDASModule, TestId, TestDescription, Channels layout that ReadXml reads
 * back, with each channel writing its own element.
 */
using RALMEDEX.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RALMEDEX.DASLib.Service
{
    public class TDASModuleConfig : IXmlSerializable
    {
        private string _testId = "";
        private string _testDescription = "";
        private readonly string _fileName;
        /// <summary>
        /// One entry per module channel number; a later channel with the same number replaces the
        /// earlier one, whatever its type.
        /// </summary>
        private readonly Dictionary<int, DASChannel> _channels = new Dictionary<int, DASChannel>();

        public string TestId
        {
            get { return _testId; }
            set { _testId = value; }
        }

        public string TestDescription
        {
            get { return _testDescription; }
            set { _testDescription = value; }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// Leaves FileName null and the channel set empty; XmlSerializer needs a parameterless
        /// constructor for IXmlSerializable types.
        /// </summary>
        public TDASModuleConfig() { }

        public TDASModuleConfig(string fileName)
        {
            _fileName = fileName;
            // A missing file is not an error, and the object keeps an empty id, description and
            // channel set.
            if(File.Exists(fileName))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        XmlReader xmlr = XmlReader.Create(sr);
                        ReadXml(xmlr);
                    }
                }
                catch (Exception ex)
                {
                    // Read failures are logged and swallowed, so any fields and channels read
                    // before the failure stay set.
                    APILogger.Log("Problem reading ", fileName, ex);
                }
            }
        }

        /// <summary>
        /// Adds or replaces by ModuleChannelNumber; the three overloads differ only in parameter
        /// type.
        /// </summary>
        public void SetChannel(OutputTOMDigitalChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                _channels[channel.ModuleChannelNumber] = channel;
            }
            else
            {
                _channels.Add(channel.ModuleChannelNumber, channel);
            }
        }

        public void SetChannel(OutputSquibChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                _channels[channel.ModuleChannelNumber] = channel;
            }
            else
            {
                _channels.Add(channel.ModuleChannelNumber, channel);
            }
        }

        public void SetChannel(AnalogInputDASChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                _channels[channel.ModuleChannelNumber] = channel;
            }
            else
            {
                _channels.Add(channel.ModuleChannelNumber, channel);
            }
        }

        /// <summary>
        /// Returns the channel already stored under this number, or stores and returns the given
        /// one. Because of the as cast, if number 3 holds an OutputSquibChannel, passing an
        /// AnalogInputDASChannel numbered 3 returns null and leaves the stored channel in place.
        /// </summary>
        public AnalogInputDASChannel GetChannel (AnalogInputDASChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                return _channels[channel.ModuleChannelNumber] as AnalogInputDASChannel;
            }
            _channels.Add(channel.ModuleChannelNumber, channel);
            return channel;
        }

        public OutputSquibChannel GetChannel(OutputSquibChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                return _channels[channel.ModuleChannelNumber] as OutputSquibChannel;
            }
            _channels.Add(channel.ModuleChannelNumber, channel);
            return channel;
        }

        public OutputTOMDigitalChannel GetChannel(OutputTOMDigitalChannel channel)
        {
            if (_channels.ContainsKey(channel.ModuleChannelNumber))
            {
                return _channels[channel.ModuleChannelNumber] as OutputTOMDigitalChannel;
            }
            _channels.Add(channel.ModuleChannelNumber, channel);
            return channel;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml (XmlReader reader)
        {
            reader.MoveToContent();

            // ReadStartElement throws if the next element has another name, so the elements must
            // come in the order WriteXml writes them.
            reader.ReadStartElement("TDASModule");

            reader.ReadStartElement("TestId");
            _testId = reader.ReadString();
            reader.ReadEndElement();

            reader.ReadStartElement("TestDescription");
            _testDescription = reader.ReadString();
            reader.ReadEndElement();

            // A setup with no channels was written as a self-closing Channels element, which has
            // no end element of its own.
            bool channelsEnd = reader.MoveToContent() == XmlNodeType.Element && !reader.IsEmptyElement;
            // The flag is taken before this call because, for a self-closing element,
            // ReadStartElement consumes the whole element and IsEmptyElement can no longer be
            // checked.
            reader.ReadStartElement("Channels");
            // Read all the channels as a loop...along with their types.

            while(reader.MoveToContent() == XmlNodeType.Element)
            {
                // Each channel's ReadXml must consume its whole element, or the loop would meet
                // the same element again. A missing or unrecognised type attribute falls through
                // to the analog default.
                string type = reader.GetAttribute("type");
                switch (type)
                {
                    case "OutputSquibChannel":
                        {
                            OutputSquibChannel channel = new OutputSquibChannel();
                            channel.ReadXml(reader);
                            SetChannel(channel);
                            break;
                        }
                    case "OutputTOMDigitalChannel":
                        {
                            OutputTOMDigitalChannel channel = new OutputTOMDigitalChannel();
                            channel.ReadXml(reader);
                            SetChannel(channel);
                            break;
                        }
                    default:
                        {
                            AnalogInputDASChannel channel = new AnalogInputDASChannel();
                            channel.ReadXml(reader);
                            SetChannel(channel);
                            break;
                        }
                }
            }

            // Closes Channels, unless it was self-closing, and then TDASModule.
            if (channelsEnd)
            {
                reader.ReadEndElement(); // Channels...
            }
            reader.ReadEndElement(); //TDASModule...
        }

        public void WriteXml (XmlWriter writer)
        {            
            // Writes the TDASModule root itself, matching ReadXml, which also reads that start
            // element.
            writer.WriteStartElement("TDASModule");

            writer.WriteStartElement("TestId");
            writer.WriteString(TestId);
            writer.WriteEndElement();

            writer.WriteStartElement("TestDescription");
            writer.WriteString(TestDescription);
            writer.WriteEndElement();

            writer.WriteStartElement("Channels");
            writer.Flush();
            // Channels come out in the dictionary's enumeration order, not sorted by number. With
            // no channels the writer can emit a self-closing Channels element, the case ReadXml
            // checks for.
            foreach (DASChannel channel in _channels.Values)
            {
                // Each channel writes its own element start and end around its content, so the
                // per-channel element name and attributes come from the channel classes.
                channel.WriteElementStart(writer);
                channel.WriteXml(writer);
                channel.WriteElementEnd(writer);
                writer.Flush();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();

            writer.Flush();
        }
    }
}
