using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;


using RALMEDEX.Utilities;
using RALMEDEX.DASLib.Command;
using System.Data;
using RALMEDEX.DASLib.Utility;
using System.Xml.XPath;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Module of a recorder: its channels, timing and recording settings. Only ModuleArrayIndex and
    /// the channels feed the checksum; the other fields travel only in the full XML.
    /// </summary>
    [Serializable] 
    public class DASModule : IXmlSerializable
    {
        //Ribeye Start Record 
        private ulong _startRecordSampleNumber = 0;

        public const string AAFilterRateHzTag = "AAFilterRateHz";

        public DASChannel[] Channels { get;set; }

        [XmlIgnore]
        public EID[] IDs { get;set; }
        public int ModuleArrayIndex { get; set; }
        public double PreTriggerSeconds { get; set; }
        public double PostTriggerSeconds { get; set; }
        public UInt64 NumberOfSamples { get; set; }
        [XmlIgnore]
        public UInt64[] TriggerSampleNumbers { get; set; }

        //Need to calculate the number of level-trig t0 adjustment samples that we have autoapplied
        //to our records, concluding the test. So, traverse the module chans, select the 1st level trig guy,
        //and his Qualification Samples number is the answer
        public int GetLevelTriggerT0AdjustmentSamplesAutoApplied()
        {
            // Stays 0 when no channel qualifies, so a module with no level trigger reports no
            // adjustment.
            int ret = 0;
            try
            {
                // Reconfigurable recorders report the qualification samples of the first channel
                // that saw a level trigger. Other recorders use the stored per-channel adjustment
                // instead.
                if (this.OwningDAS is IDASReconfigure)
                {
                    IEnumerable<DASChannel> filteredChannels = Channels.Where((c) => c.LevelTriggerSeen);

                    // Takes the first matching channel in array order, not the largest value.
                    ret = filteredChannels.Count() > 0 ? filteredChannels.First().QualificationSamples : 0;
                }
                else
                {
                    //Allow any channel to have a Level Trig t0 adjustment
                    IEnumerable<DASChannel> filteredChannels = Channels.Where((c) => c.LevelTriggerT0AdjustmentSamples.HasValue);
                    // The largest adjustment of those channels wins.
                    ret = filteredChannels.Count() > 0 ? filteredChannels.Max((c) => c.LevelTriggerT0AdjustmentSamples).Value : 0;
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure, including null Channels, with the recorder serial number and
                // module index so the log shows which module failed.
                throw new ApplicationException("encountered problem getting number of level trigger T0 adjustment samples already applied to module "
                    + (this.OwningDAS != null && this.OwningDAS.SerialNumber != null ? ("\"" + this.OwningDAS.SerialNumber + "\"") : "<NULL>")
                    + ", module " + this.ModuleArrayIndex.ToString(), ex);
            }
            return ret;
        }

        //Ribeye BEGIN: Accept Ribeye Start Record Ribeye Sample Number
        public ulong StartRecordSampleNumber
        {
            get
            {
                return _startRecordSampleNumber;
            }
            set
            {
                _startRecordSampleNumber = value;
            }
        }
        //Ribeye END: Accept Ribeye Start Record Ribeye Sample Number

        public UInt32 SampleRateHz { get; set; }

        //AA Filter Rate (Read Back from QRCT) for Ribeye
        public float AAFilterRateHz { get; set; }

        public RALMEDEX.DAS.Concepts.Test.Module.RecordingMode RecordingMode { get; set; }

        [XmlIgnore]
        [field: NonSerialized]
        public IDASCommunication OwningDAS { get; set; }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Determines the total number of channels configured within this module.
        /// </summary>
        /// <returns>The total number of channels configured to acquire data.</returns>
        public int NumberOfConfiguredChannels()
        {
            // Null and empty channel arrays both count as zero, so callers need no null check.
            if (null == this.Channels || this.Channels.Length == 0) return 0;

            return (from DASChannel chan in this.Channels
                    where chan.IsConfigured() select chan).Count();
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Determines the total number of channels defined in this module.		
        /// </summary>
        /// <returns>The total number of channels defined in this module.</returns>
        public int NumberOfChannels()
        {
            if (null == this.Channels || this.Channels.Length == 0) return 0;
            return this.Channels.Length;
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Get the serial number of the module that this DASModule was initialized with
        /// </summary>
        /// <returns>Serial number (including firmware revision) as a string, or exception if unable to get this info</returns>
        public string SerialNumber()
        {
            // Every failure here throws NullReferenceException, including an index that matches no
            // module, so callers catch a single type.
            if (null == OwningDAS) throw new System.NullReferenceException("DASModule: Trying to get serialnumber but OwningDAS is null");
            if (null == OwningDAS.DASInfo) throw new System.NullReferenceException("DASModule: Trying to get serialnumber but OwningDAS.DASInfo is null");
            if (null == OwningDAS.DASInfo.Modules) throw new System.NullReferenceException("DASModule: Trying to get serialnumber but OwningDAS.DASInfo.Modules is null");

            // Matches on ModuleArrayIndex rather than array position, because the recorder's
            // module list need not be ordered by index.
            for (int sourceArrayIdx = 0; sourceArrayIdx < OwningDAS.DASInfo.Modules.Length; ++sourceArrayIdx)
            {
                if (OwningDAS.DASInfo.Modules[sourceArrayIdx].ModuleArrayIndex == this.ModuleArrayIndex)
                {
                    string sn = OwningDAS.DASInfo.Modules[sourceArrayIdx].SerialNumber;
                    if(string.IsNullOrEmpty(sn)) throw new System.NullReferenceException("DASModule: Trying to get serialnumber but it's null or empty");
                    return sn;
                }
            }
            
            throw new System.NullReferenceException("DASModule: Trying to get serialnumber but ModuleArrayIndex is invalid");
        }

        /// <summary>
        /// Module built for a live recorder. It starts with no channels, 10000 Hz sampling and
        /// single-trigger slow-sample mode.
        /// </summary>
        public DASModule(int moduleArrayIdx, IDASCommunication _OwningDAS)
        {
            this.Channels = null;
            this.IDs = null;
            this.ModuleArrayIndex = moduleArrayIdx;
            this.PreTriggerSeconds = 0;
            this.PostTriggerSeconds = 0;
            this.NumberOfSamples = 0;
            this.TriggerSampleNumbers = null;
            this.StartRecordSampleNumber = 0;
            this.SampleRateHz = 10000;
            this.AAFilterRateHz = 0.0F;
            this.RecordingMode = RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.SlowSampleSingleTrigger;
            this.OwningDAS = _OwningDAS;
        }
        /// <summary>
        /// Parameterless constructor for XML and binary deserialization. It leaves OwningDAS null,
        /// so SerialNumber throws until the owner is set.
        /// </summary>
        public DASModule() 
        {
        }
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml serializing.
        /// </summary>
        /// <param name="writer">The xml writer.</param>
        public virtual void WriteXmlCRC32(XmlWriter writer)
        {
            // Reduced form used only for the checksum. Adding an element here changes every stored
            // checksum.
            writer.WriteStartElement("DASModule");

            writer.WriteStartElement("Channels");
            if(null != this.Channels)
            foreach (DASChannel chan in this.Channels)
            {
                chan.WriteElementStart(writer);
                chan.WriteXmlCRC32(writer);
                chan.WriteElementEnd(writer);
            }
            writer.WriteEndElement();

            XMLHelper.PutInt(writer, "ModuleArrayIndex", this.ModuleArrayIndex);
            writer.WriteEndElement();
        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml serializing.
        /// </summary>
        /// <param name="writer">The xml writer.</param>
        public virtual void WriteXml(XmlWriter writer)
        {
            // Element order must match what ReadXml accepts. TriggerSampleNumbers is never written
            // because ReadXml rejects it.
            writer.WriteStartElement("DASModule");

            writer.WriteStartElement("Channels");
            if (null != this.Channels)
                foreach (DASChannel chan in this.Channels)
                {
                    chan.WriteElementStart(writer);
                    chan.WriteXml(writer);
                    chan.WriteElementEnd(writer);
                }
            writer.WriteEndElement();

            XMLHelper.PutInt(writer, "ModuleArrayIndex", this.ModuleArrayIndex);
            XMLHelper.PutDouble(writer, "PreTriggerSeconds", this.PreTriggerSeconds);
            XMLHelper.PutDouble(writer, "PostTriggerSeconds", this.PostTriggerSeconds);
            XMLHelper.PutUInt64(writer, "NumberOfSamples", this.NumberOfSamples);
            XMLHelper.PutUInt64(writer, "StartRecordSampleNumber", this.StartRecordSampleNumber);
            XMLHelper.PutUInt(writer, "SampleRateHz", this.SampleRateHz);
            XMLHelper.PutDouble(writer, AAFilterRateHzTag, this.AAFilterRateHz);
            XMLHelper.PutString(writer, "RecordingMode", this.RecordingMode.ToString());
            writer.WriteEndElement();
        }

        // -----------------------------------------------------------------------------
        /// <summary>
        /// Custom Xml deserializing.
        /// </summary>
        /// <param name="writer">The xml reader.</param>
        public virtual void ReadXml(XmlReader reader)
        {
            if (reader.NodeType != XmlNodeType.Element) throw new XmlException("DASModule.ReadXml: Unknown input: " + reader.NodeType.ToString());

            // Accepts the reader positioned either on the DASModule wrapper or already on its
            // first child.
            if (reader.Name == "DASModule")
                reader.Read();

            do
            {
                // Select the relevant tag.
                switch (reader.Name)
                {
                    // Read all of the tags.
                    case "Channels":
                        {
                            List<DASChannel> channels = new List<DASChannel>();

                            // An empty <Channels/> has no children to step into; the loop's Read
                            // then moves to the next field.
                            if (!reader.IsEmptyElement)
                                reader.Read();
                            // Reads channels until a non-DASChannel element. Each channel's
                            // ReadXml must leave the reader on the next sibling.
                            while (reader.NodeType == XmlNodeType.Element && reader.Name == "DASChannel")
                            {
                                // The concrete channel class comes from xsi:type and must live in
                                // RALMEDEX.DASLib.Service. An unknown type name makes the cast
                                // result null and the next call fails.
                                DASChannel channel = Activator.CreateInstance(
                                    Type.GetType("RALMEDEX.DASLib.Service." + reader.GetAttribute("xsi:type"))) as DASChannel;

                                channel.ReadXml(reader);
                                channels.Add(channel);
                            }
                            this.Channels = channels.ToArray();
                        }
                        break;

                    case "ModuleArrayIndex":
                        this.ModuleArrayIndex = XMLHelper.GetInt(reader);
                        break;

                    case "PreTriggerSeconds":
                        this.PreTriggerSeconds = XMLHelper.GetDouble(reader); 
                        break;

                    case "PostTriggerSeconds":
                        this.PostTriggerSeconds = XMLHelper.GetDouble(reader); 
                        break;

                    case "NumberOfSamples":
                        this.NumberOfSamples = XMLHelper.GetUInt64(reader); 
                        break;

                    case "TriggerSampleNumbers":
                        // Trigger sample numbers are runtime data only. Their presence in stored
                        // XML is treated as corrupt input.
                        throw new XmlException("DASModule.ReadXml: Unexpected TriggerSampleNumbers tag in data");

                    case "StartRecordSampleNumber":
                        this.StartRecordSampleNumber = XMLHelper.GetUInt64(reader);
                        break;

                    case "SampleRateHz":
                        this.SampleRateHz = XMLHelper.GetUInt(reader);
                        break;

                    case AAFilterRateHzTag:
                        this.AAFilterRateHz = XMLHelper.GetFloat(reader);
                        break;

                    // Stored as the enum name, so renaming an enum member breaks older files.
                    case "RecordingMode":
                        string recordingModeName = XMLHelper.GetString(reader);
                        this.RecordingMode = (RALMEDEX.DAS.Concepts.Test.Module.RecordingMode) Enum.Parse(typeof(RALMEDEX.DAS.Concepts.Test.Module.RecordingMode), recordingModeName);
                        break;

                    default:
                        // An unknown tag ends the module, leaving the reader on that tag for the
                        // caller, unlike ConfigurationData, which throws.
                        return;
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
        // -----------------------------------------------------------------------------
        /// <summary>
        /// Computs the crc32 of this object roughly representing the xml bytes, except for CRC(seed val) out serialization
        /// </summary>
        /// <returns>crc32 value</returns>
        public virtual UInt16 GetCRC32()
        {
            // Checksum over the reduced XML. It is a 16-bit CRC despite the method name, seeded
            // with 0xFFFF.
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb))
            {
                WriteXmlCRC32(writer);
                writer.Flush();
            }

            List<byte> crc32Buffer = new List<byte>(Encoding.UTF8.GetBytes(sb.ToString()));
            // Pads odd lengths with a zero byte, since the CRC consumes 16-bit words. For example,
            // 7 bytes become 8 and feed 4 steps.
            if (0 != (crc32Buffer.Count % 2)) crc32Buffer.Add(0x00);

            byte[] buffer = crc32Buffer.ToArray();
            UInt16 crc32 = UInt16.MaxValue;
            // BitConverter uses machine byte order, little-endian on .NET Framework, so bytes
            // 0x41,0x42 form the word 0x4241.
            for (int byteIndex = 0; byteIndex < buffer.Length; byteIndex += 2)
                crc32 = RALMEDEX.DASLib.Utility.Utility.Math_DoCRC16Step(BitConverter.ToUInt16(buffer, byteIndex), crc32);

            return crc32;
        }
    }
}
