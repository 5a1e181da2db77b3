/*
 * Holds one channel's settings (mode, channel number, display order, event start time,
 * qualification samples, diagnostics flag and three free-form user values) and moves them to and
 * from XML through the static XMLHelper element helpers. Writing takes three calls in order:
 * WriteElementStart opens a DASChannel element tagged with the runtime type, WriteXml (or the
 * shorter WriteXmlCRC32) writes the children, and WriteElementEnd closes it. ReadXml reads sibling
 * child elements by name until it meets one it does not know. Number turns the module-relative
 * channel number into a DAS-wide one through the owning module and DAS.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace RALMEDEX.DASLib.Service
{
    [Serializable]
    public class DASChannel : IXmlSerializable
    {

        #region enums
        // Here are the settings which can be applied to individual channels.
        public enum ConfigMode : int
        {
            Disabled = 0,
            Normal,
            DummyArm,
            Clock,
            UART,
            StreamOut,
            StreamIn,
            Unknown,
            /// <summary>
            /// NotConfigured has the same underlying value as Unknown, so the two compare equal,
            /// ToString in WriteXml may print either name, and Enum.Parse in ReadXml accepts both.
            /// </summary>
            NotConfigured = Unknown
        };
        #endregion

        /// <summary>
        /// Stays -1 unless set or read from XML, and WriteXml writes it out as-is.
        /// </summary>
        private int _absoluteDisplayOrder = -1;
        /// <summary>
        /// User values start empty rather than null, so WriteXml leaves them out until a caller
        /// sets them.
        /// </summary>
        private string _userValue1 = "";
        private string _userValue2 = "";
        private string _userValue3 = "";

        /// <summary>
        /// QualificationSamples is not set here and stays 0, while the parameterless constructor
        /// sets it to 5.
        /// </summary>
        public DASChannel(DASModule owner, int channelNumber)
        {
            this.ConfigurationMode = ConfigMode.Normal;
            this.ModuleChannelNumber = channelNumber;
            this.OwningModule = owner;
            this.IDs = null;
            this.EventStartTime = DateTime.Now;
            this.DiagnosticsMode = false;
        }

        /// <summary>
        /// ConfigurationMode stays at Disabled (the enum's zero value) and OwningModule at null, so
        /// ReadXml or a caller must fill them in.
        /// </summary>
        public DASChannel()
        {
            this.QualificationSamples = 5;
        }

        public override string ToString()
        {
            return this.ModuleChannelNumber.ToString();
        }

        /// <summary>
        /// A convenience method used primarily to hide channels which have not 
        /// been configured. Unconfigured channels are primarily used for testing 
        /// (to let a tester test channels manually by overriding the mode).
        /// </summary>
        /// <returns></returns>
        public virtual bool IsConfigured()
        {
            // The base class always reports not configured; derived channel types can override
            // this.
            return (false);
        }

        public virtual void WriteElementStart(XmlWriter writer)
        {
            
            writer.WriteStartElement("DASChannel");
            Type type = this.GetType();
            // Writes the runtime type's short name as xsi:type, so a derived channel writes its
            // own class name instead of DASChannel.
            writer.WriteAttributeString("xsi", "type", null, type.Name);
        }

        public virtual void WriteElementEnd(XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// IdType is neither written by WriteXml nor read by ReadXml, so an XML round trip does not
        /// keep it.
        /// </summary>
        public int IdType
        {
            get { return _IdType; }
            set { _IdType = value; }
        }

        public const int DEFAULT_ID_TYPE = 0;

        public const int BRIDGE_ID_TYPE = 1;

        public const int IEPE_ID_TYPE = 2;

        private int _IdType;

        /// <summary>
        /// Writes only mode, channel number, display order and diagnostics flag, leaving out event
        /// start time, qualification samples and user values.
        /// </summary>
        public virtual void WriteXmlCRC32(XmlWriter writer)
        {
            XMLHelper.PutString(writer, "ConfigurationMode", this.ConfigurationMode.ToString());
            XMLHelper.PutInt(writer, "ModuleChannelNumber", this.ModuleChannelNumber);
            XMLHelper.PutInt(writer, "AbsoluteDisplayOrder", this.AbsoluteDisplayOrder);
            XMLHelper.PutBool(writer, "DiagnosticsMode", this.DiagnosticsMode);
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            //NOTE: do not change the call to PutString to PutOptionalString. Backward compatibility 
            //with processing tools. Further that would break at least one version of processing API code. 
            XMLHelper.PutString(writer, "ConfigurationMode", this.ConfigurationMode.ToString()); 
            XMLHelper.PutInt(writer, "ModuleChannelNumber", this.ModuleChannelNumber);
            XMLHelper.PutInt(writer, "AbsoluteDisplayOrder", this.AbsoluteDisplayOrder);
            // The "o" round-trip format keeps fractional seconds and the DateTime kind; ReadXml
            // reads it back with DateTime.Parse.
            XMLHelper.PutString(writer, "EventStartTime", this.EventStartTime.ToString("o", XMLHelper.InvariantCulture));
            XMLHelper.PutInt(writer, "QualificationSamples", this.QualificationSamples);
            XMLHelper.PutBool(writer, "DiagnosticsMode", this.DiagnosticsMode);
            // A null or empty user value writes no element, and ReadXml then leaves that field at
            // its empty default.
            if (!string.IsNullOrEmpty(this.UserValue1))
            {
                XMLHelper.PutString(writer, "UserValue1", this.UserValue1);
            }
            if (!string.IsNullOrEmpty(this.UserValue2))
            {
                XMLHelper.PutString(writer, "UserValue2", this.UserValue2);
            }
            if (!string.IsNullOrEmpty(this.UserValue3))
            {
                XMLHelper.PutString(writer, "UserValue3", this.UserValue3);
            }
        } 

        [XmlIgnore]
        public DASModule OwningModule { get; set; }

        public int AbsoluteDisplayOrder
        {
            get { return this._absoluteDisplayOrder; }
            set { this._absoluteDisplayOrder = value; }
        }

        public byte Number
        {
            get
            {
                try
                {
                    // Needs the whole chain OwningModule, OwningDAS and DASInfo to be set; any
                    // failure on the way, including a null owner, is rethrown as
                    // ApplicationException naming the runtime type.
                    return (byte)this.OwningModule.OwningDAS.DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(
                        this.OwningModule.ModuleArrayIndex, this.ModuleChannelNumber);
                }
                catch (Exception e)
                {
                    throw new ApplicationException("encountered problem getting " + this.GetType().FullName + ".Number property value", e);
                }
            }
        }

        [XmlIgnore]
        public EID[] IDs { get; set; }

        public DateTime EventStartTime { get; set; }

        public bool LevelTriggerSeen { get; set; }

        public int QualificationSamples { get; set; }

        /// <summary>
        /// filled in by AddLevelTriggerT0Adjustment to record the number of samples the 
        /// level trigger caused us to start the event in the past. this number will be 
        /// negative. may be null.
        /// </summary>
        public int? LevelTriggerT0AdjustmentSamples { get; set; }

        public ConfigMode ConfigurationMode { get; set; }

        public bool DiagnosticsMode { get; set; }

        public int ModuleChannelNumber { get; set; }

        public string UserValue1
        {
            get { return _userValue1; }
            set { _userValue1 = value; }
        }

        public string UserValue2
        {
            get { return _userValue2; }
            set { _userValue2 = value; }
        }

        public string UserValue3
        {
            get { return _userValue3; }
            set { _userValue3 = value; }
        }

        /// <summary>
        /// The reader must be on an element, either the DASChannel wrapper or its first child. Each
        /// helper leaves the reader on the child's end tag, or on the child itself when it is
        /// empty, and the loop's Read moves it to the next sibling.
        /// </summary>
        public virtual void ReadXml(XmlReader reader)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                throw new XmlException("DASChannel.ReadXml: Unknown input: " + reader.NodeType.ToString());
            }
            if (reader.Name == "DASChannel")
            {
                reader.Read();
            }
            do
            {
                switch (reader.Name)
                {
                    case "ConfigurationMode":
                        string s = XMLHelper.GetString(reader);
                        // Enum.Parse is case-sensitive here and throws on an unknown name; nothing
                        // catches that.
                        this.ConfigurationMode = (ConfigMode)Enum.Parse(typeof(ConfigMode), s);
                        break;
                    case "ModuleChannelNumber":
                        this.ModuleChannelNumber = XMLHelper.GetInt(reader);
                        break;
                    case "EventStartTime":
                        string d = XMLHelper.GetString(reader);
                        this.EventStartTime = DateTime.Parse(d);
                        break;
                    case "QualificationSamples":
                        this.QualificationSamples = XMLHelper.GetInt(reader);
                        break;
                    case "DiagnosticsMode":
                        this.DiagnosticsMode = XMLHelper.GetBool(reader);
                        break;
                    case "AbsoluteDisplayOrder":
                        try
                        {
                            this.AbsoluteDisplayOrder = XMLHelper.GetInt(reader);
                        }
                        catch (Exception)
                        {
                            //no breakup fall through because network cal doesn't 
                            //require these values we are just gathering whatever we can 
                        }
                        break;
                    case "UserValue1":
                        try
                        {
                            this.UserValue1 = XMLHelper.GetString(reader);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case "UserValue2":
                        try
                        {
                            this.UserValue2 = XMLHelper.GetString(reader);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case "UserValue3":
                        try
                        {
                            this.UserValue3 = XMLHelper.GetString(reader);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    default:
                        // Leaves the reader on the unknown element without consuming it, and skips
                        // the end-tag step below.
                        return;
                }
            } while ((reader.Read()) && (reader.NodeType == XmlNodeType.Element));
            // Steps past the closing tag so the caller starts at the next node.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                reader.Read();
            }
        }

        public XmlSchema GetSchema()
        {
            return (null);
        }
    }
}
