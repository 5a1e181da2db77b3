#region

using System;


#endregion

namespace RALMEDEX.DASLib.Service
{
	/// <summary>
	/// Mode setting of the Digital Output
	/// </summary>
	[Serializable]
	public class OutputTOMDigitalChannel : DigitalOutputDASChannel
	{
		#region fields
		private DigitalOutputMode _OutputMode;
		public DigitalOutputMode OutputMode
		{
			get { return this._OutputMode; }
			set { this._OutputMode = value; }
		}

		private double _dDelayMS;
		public double DelayMS
		{
			get { return this._dDelayMS; }
			set { this._dDelayMS = value; }
		}

		private bool _bLimitDuraiton;
		public bool LimitDuration
		{
			get { return this._bLimitDuraiton; }
			set { this._bLimitDuraiton = value; }
		}


		private double _dDurationMS;
		public double DurationMS
		{
			get { return this._dDurationMS; }
			set { this._dDurationMS = value; }
		}

		private string _digitalChannelDescription = "";
		public string DigitalChannelDescription
		{
			get { return this._digitalChannelDescription; }
			set { this._digitalChannelDescription = value; }
		}
		#endregion
		/// <summary>
		/// define the possible operating modes of a digital output
		/// </summary>
		public enum DigitalOutputMode
		{
			/// <summary>
			/// Names are persisted as text; renaming one breaks existing files.
			/// </summary>
			NONE,
			FVLH,
			FVHL,                
			CCNO,                     // Break Contact
			CCNC,                     // Make Contact
		}

		/// <summary>
		/// Constructor from Reader, probably from a file.
		/// </summary>
		/// <param name="reader"></param>
		public OutputTOMDigitalChannel(System.Xml.XmlReader reader)
		{
			// A single-entry ID array is set up before ReadXml fills the fields.
			this.IDs = new EID[] { new EID() }; // a 1 length array of IDs.
			this.ReadXml(reader);
		}


		/// <summary>
		/// Constructor
		/// </summary>
		public OutputTOMDigitalChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
		{
		}

		public OutputTOMDigitalChannel()
		{
		}


		/// <summary>
		/// Writes the XML data.
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml(System.Xml.XmlWriter writer)
		{
			base.WriteXml(writer);

			XMLHelper.PutDouble(writer, "DelayMS", this.DelayMS);
			XMLHelper.PutString(writer, "ChannelDescription", this.DigitalChannelDescription);
			XMLHelper.PutDouble(writer, "DurationMS", this.DurationMS);
			// OutputMode is written by name, so renaming a DigitalOutputMode member makes older
			// files fail to parse on read, which is logged.
			XMLHelper.PutString(writer, "OutputMode", this.OutputMode.ToString());
			XMLHelper.PutBool(writer, "LimitDuration", this.LimitDuration);
		}
		/// <summary>
		/// The CRC32 form writes the same fields as WriteXml, so every persisted setting changes
		/// the checksum.
		/// </summary>
		public override void WriteXmlCRC32(System.Xml.XmlWriter writer)
		{
			base.WriteXmlCRC32(writer);

			XMLHelper.PutDouble(writer, "DelayMS", this.DelayMS);
			XMLHelper.PutString(writer, "ChannelDescription", this.DigitalChannelDescription);
			XMLHelper.PutDouble(writer, "DurationMS", this.DurationMS);
			XMLHelper.PutString(writer, "OutputMode", this.OutputMode.ToString());
			XMLHelper.PutBool(writer, "LimitDuration", this.LimitDuration);
		}

		/// <summary>
		/// Reads the XML data.
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			// The reader must be on an element; the OutputTOMDigitalChannel wrapper is skipped if
			// present.
			if (reader.NodeType != System.Xml.XmlNodeType.Element)
				throw new System.Xml.XmlException("OutputTOMDigitalChannel.ReadXml: Unknown input: " + reader.NodeType.ToString());

			if (reader.Name == "OutputTOMDigitalChannel")
				reader.Read();	// read in the parent tag

			base.ReadXml(reader);

			// Reads sibling elements until the first node that is not an element.
			do
			{
				try
				{
					// Unlike the squib reader, any exception from a field, including a bad
					// OutputMode name, is logged and the loop goes on to the next element.
					switch (reader.Name)
					{
						case "OutputMode":
							this.OutputMode = (DigitalOutputMode)Enum.Parse(typeof(DigitalOutputMode), XMLHelper.GetString(reader));
							break;

						case "ChannelDescription":
							this.DigitalChannelDescription = XMLHelper.GetString(reader);
							break;

						case "DelayMS":
							this.DelayMS = XMLHelper.GetDouble(reader);
							break;

						case "DurationMS":
							this.DurationMS = XMLHelper.GetDouble(reader);
							break;

						case "LimitDuration":
							this.LimitDuration = XMLHelper.GetBool(reader);
							break;

					} // end switch

				}
				catch (Exception e)
				{
					RALMEDEX.Utilities.Logging.APILogger.Log("Exception reading XML", reader.Name, e);
				}
			} while (reader.Read() && reader.NodeType == System.Xml.XmlNodeType.Element);


			//Because we have called reader.Read() after the last relavent data already in the "While" condition.
			//We need to ensure the reader does not read through the end of our element which can
			//cause errors in other readers.
			if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
			{
				reader.Read();
			}
		}

		public override void WriteElementEnd(System.Xml.XmlWriter writer)
		{
			base.WriteElementEnd(writer);
		}

		public override void WriteElementStart(System.Xml.XmlWriter writer)
		{
			base.WriteElementStart(writer);
		}

		public override bool IsConfigured()
		{
			// Configured means a mode other than NONE and a non-empty description.
			return ((this.OutputMode != DigitalOutputMode.NONE) && (!string.IsNullOrEmpty(this.DigitalChannelDescription)));
		}



	}
}
