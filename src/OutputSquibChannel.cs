/*
 * Holds one squib output channel's firing settings, tolerances and measured firing results, and
 * moves them to and from XML. WriteXml and WriteXmlCRC32 each let the base class write its channel
 * fields first and then add squib elements. The CRC32 form leaves out the measured results,
 * ScaleFactorMv and PreTestDataZeroLevelADC. ReadXml mirrors that order: base.ReadXml consumes the
 * shared part, then a loop matches squib elements by name. Every constructor gives IDs a
 * one-element EID array, and the XmlReader constructor then reads into the new object.
 */
#region

using System;


#endregion

namespace RALMEDEX.DASLib.Service
{
	/// <summary>
	/// Output Squib Channel object, derived from OutputDasChannel
	/// </summary>
    [Serializable]
    public class OutputSquibChannel : AnalogOutputDASChannel, IComparable
	{
		#region fields
		/// <summary>
		/// NONE is 0, so a new channel starts unconfigured. Members are written as names with
		/// ToString and read back with Enum.Parse, so renaming one makes older XML fail to load for
		/// that field.
		/// </summary>
		public enum SquibFireMode
		{
			NONE,
			CAP,
			CONSTANT,
			AC,
			FIREACTIVE,
			FIRE1,
			FIRE2,
		}

		/// <summary>
		/// Stored as text in XML the same way as SquibFireMode, so member names are part of the
		/// file format.
		/// </summary>
		public enum SquibMeasurementType
		{
			NONE,
			CURRENT,
			INIT_SIGNAL,
			VOLTAGE,
			INSERTION,
		}

		
		#region IComparable
		/// <summary>
		/// A null argument returns 1, placing this channel after null. Two OutputSquibChannel
		/// objects order by SquibDescription using culture-sensitive string comparison. Any other
		/// object is compared with its ToString text.
		/// </summary>
		int IComparable.CompareTo(object o)
		{
			if (o == null)
				return 1;

			if (o is OutputSquibChannel)
				return this.SquibDescription.CompareTo((o as OutputSquibChannel).SquibDescription);
			else
				return this.SquibDescription.CompareTo(o.ToString());
		}		
		#endregion


		/// <summary>
		/// Defaults to SquibFireMode.NONE, which IsConfigured treats as not configured.
		/// </summary>
		private SquibFireMode _squibFireMode;
		public SquibFireMode FireMode
		{
			get { return this._squibFireMode; }
			set { this._squibFireMode = value; }
		}

		private SquibMeasurementType _measurementType;
		public SquibMeasurementType MeasurementType
		{
			get { return this._measurementType; }
			set { this._measurementType = value; }
		}

		private bool _bBypassCurrentFilter;
        public bool BypassCurrentFilter
		{
			get { return this._bBypassCurrentFilter; }
			set { this._bBypassCurrentFilter = value; }
		}

		private bool _bBypassVoltageFilter;
        public bool BypassVoltageFilter
		{
			get { return this._bBypassVoltageFilter; }
			set { this._bBypassVoltageFilter = value; }
		}

		/// <summary>
		/// The low and high tolerances are stored and serialized as given; nothing in this class
		/// compares them with each other.
		/// </summary>
		private double _dSquibToleranceLow;
        public double SquibToleranceLow
		{
			get { return this._dSquibToleranceLow; }
			set { this._dSquibToleranceLow = value; }
		}

		private double _dSquibToleranceHigh;
        public double SquibToleranceHigh
		{
			get { return this._dSquibToleranceHigh; }
			set { this._dSquibToleranceHigh = value; }
		}

		private double _dSquibOutputCurrent;
        public double SquibOutputCurrent
		{
			get { return this._dSquibOutputCurrent; }
			set { this._dSquibOutputCurrent = value; }
		}

		/// <summary>
		/// Written as the XML element "SquibOhms", and only by WriteXml, not by WriteXmlCRC32.
		/// </summary>
		private double _dSquibMeasuredOhms;
        public double SquibMeasuredOhms
		{
			get { return this._dSquibMeasuredOhms; }
			set { this._dSquibMeasuredOhms = value; }
		}

		/// <summary>
		/// The valid and passed flags use the element names "SquibFireValid" and "SquibFirePassed".
		/// They are left out of the CRC32 output, so changing them does not change that text.
		/// </summary>
		private bool _bSquibFiredValid;
        public bool SquibFiredValid
		{
			get { return this._bSquibFiredValid; }
			set { this._bSquibFiredValid = value; }
		}
		private bool _bSquibFiredPassed;
        public bool SquibFiredPassed
		{
			get { return this._bSquibFiredPassed; }
			set { this._bSquibFiredPassed = value; }
		}

		private double _dDelayMS;
        public double DelayMS
		{
			get { return this._dDelayMS; }
			set { this._dDelayMS = value; }
		}

		private double _dDurationMS;
        public double DurationMS
		{
			get { return this._dDurationMS; }
			set { this._dDurationMS = value; }
		}


		/// <summary>
		/// Starts as an empty string rather than null, so IsConfigured and CompareTo can run on a
		/// new instance.
		/// </summary>
		private string _squibDescription = "";
		public string SquibDescription 
        {
            get {return this._squibDescription;}
            
            set {this._squibDescription = value;}
        }

		private string _isoCode = "";
		public string ISOCode 
        {
            get {return this._isoCode;}
            
            set {this._isoCode = value;}
        }

		private bool _bLimitDuration;
		public bool LimitDuration
		{
			get { return this._bLimitDuration; }
			set { this._bLimitDuration = value; }
		}

		/// <summary>
		/// Written with PutInt and read back through Convert.ToInt16. A stored value outside
		/// -32768..32767, for example 40000, throws OverflowException, and ReadXml does not catch
		/// it.
		/// </summary>
		private short _preTestDataZeroLevelADC;
		public short PreTestDataZeroLevelADC
		{
			get { return this._preTestDataZeroLevelADC; }
			set { this._preTestDataZeroLevelADC = value; }
		}

		private double _scaleFactorMv;
		public double ScaleFactorMv
		{
			get { return this._scaleFactorMv; }
			set { this._scaleFactorMv = value; }
		}

		#endregion
		#region constructors
		/// <summary>
		/// Constructor from Reader, probably from a file.
		/// </summary>
		/// <param name="reader"></param>
		public OutputSquibChannel(System.Xml.XmlReader reader) : base()
		{
			// Sets the default one-element ID array before reading. An ArticleId element in the
			// input then replaces it.
			this.IDs = new EID[] { new EID() }; // a 1 length array of IDs.
			this.ReadXml(reader);
			
		}


		/// <summary>
		/// Constructor
		/// </summary>
        public OutputSquibChannel(DASModule owner, int channelNumber)
            : base(owner, channelNumber)
		{
			this.IDs = new EID[] { new EID() };	// a 1 length array of IDs.
        }


        /// <summary>
        /// Constructor
        /// </summary>
        public OutputSquibChannel() : base()
		{
			this.IDs = new EID[] { new EID() };	// a 1 length array of IDs.
		}
		#endregion

		#region XML methods + CRC32
		/// <summary>
		/// Writes the CRC32 data.
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXmlCRC32(System.Xml.XmlWriter writer)
		{
			// The base fields must come first because ReadXml calls base.ReadXml before its own
			// loop.
			base.WriteXmlCRC32(writer);

			// Only configuration values go into the CRC32 output. Editing a measured result or
			// ScaleFactorMv therefore leaves this output unchanged.
			XMLHelper.PutBool(writer, "BypassCurrentFilter", this.BypassCurrentFilter);
			XMLHelper.PutBool(writer, "BypassVoltageFilter", this.BypassVoltageFilter);
			XMLHelper.PutDouble(writer, "DelayMS", this.DelayMS);
			XMLHelper.PutDouble(writer, "DurationMS", this.DurationMS);
			XMLHelper.PutString(writer, "FireMode", this.FireMode.ToString());
			XMLHelper.PutString(writer, "ISOCode", this.ISOCode );
			XMLHelper.PutString(writer, "MeasurementType", this.MeasurementType.ToString());
			XMLHelper.PutString(writer, "SquibDescription", this.SquibDescription);
			XMLHelper.PutDouble(writer, "SquibOutputCurrent", this.SquibOutputCurrent);
			XMLHelper.PutDouble(writer, "SquibToleranceHigh", this.SquibToleranceHigh);
			XMLHelper.PutDouble(writer, "SquibToleranceLow", this.SquibToleranceLow);
			XMLHelper.PutBool(writer, "LimitDuration", this.LimitDuration);
			// ArticleId is always written with empty content, and ReadXml discards whatever
			// content it finds.
			XMLHelper.PutString(writer, "ArticleId", "" );
		}

		/// <summary>
		/// Writes the XML data.
		/// </summary>
		/// <param name="writer"></param>
        public override void WriteXml(System.Xml.XmlWriter writer)
		{
			// Same order as the CRC32 writer, with the measured results, ScaleFactorMv and the
			// zero level added.
			base.WriteXml(writer);

			XMLHelper.PutBool(writer, "BypassCurrentFilter", this.BypassCurrentFilter);
			XMLHelper.PutBool(writer, "BypassVoltageFilter", this.BypassVoltageFilter);
			XMLHelper.PutDouble(writer, "DelayMS", this.DelayMS);
			XMLHelper.PutDouble(writer, "DurationMS", this.DurationMS);
			XMLHelper.PutString(writer, "FireMode", this.FireMode.ToString());
			XMLHelper.PutString(writer, "ISOCode", this.ISOCode );
			XMLHelper.PutString(writer, "MeasurementType", this.MeasurementType.ToString());
			XMLHelper.PutString(writer, "SquibDescription", this.SquibDescription);
			XMLHelper.PutBool(writer, "SquibFirePassed", this.SquibFiredPassed);
			XMLHelper.PutBool(writer, "SquibFireValid", this.SquibFiredValid);
			XMLHelper.PutDouble(writer, "SquibOhms", this.SquibMeasuredOhms);
			XMLHelper.PutDouble(writer, "SquibOutputCurrent", this.SquibOutputCurrent);
			XMLHelper.PutDouble(writer, "SquibToleranceHigh", this.SquibToleranceHigh);
			XMLHelper.PutDouble(writer, "SquibToleranceLow", this.SquibToleranceLow);
			XMLHelper.PutBool(writer, "LimitDuration", this.LimitDuration);
			XMLHelper.PutDouble(writer, "ScaleFactorMv", this.ScaleFactorMv);
			// The short value widens to int here. ReadXml narrows it back with Convert.ToInt16.
			XMLHelper.PutInt(writer, "PreTestDataZeroLevelADC", this.PreTestDataZeroLevelADC);
			XMLHelper.PutString(writer, "ArticleId", "" );
		}

		/// <summary>
		/// Reads the XML data.
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml(System.Xml.XmlReader reader)
		{
			// The reader must be positioned on an element. Text or whitespace nodes throw
			// XmlException here.
			if (reader.NodeType != System.Xml.XmlNodeType.Element)
				throw new System.Xml.XmlException("OutputSquibChannel.ReadXml: Unknown input: " + reader.NodeType.ToString());

			// note: this custom object writes an outside wrapper around the usual section <DasChannel Index="2">

			if (reader.Name == "OutputSquibChannel")
				reader.Read();	// read in the parent tag

			// Consumes the shared channel section and leaves the reader on the first node after
			// it.
			base.ReadXml(reader);

			// Elements may come in any order, and unrecognised names are skipped. The loop ends at
			// the first Read that does not land on an element.
			do
			{
				switch (reader.Name)
				{
					case "BypassCurrentFilter":
						this.BypassCurrentFilter = XMLHelper.GetBool(reader);
						break;

					case "BypassVoltageFilter":
						this.BypassVoltageFilter = XMLHelper.GetBool(reader);
						break;

					case "DelayMS":
						this.DelayMS = XMLHelper.GetDouble(reader);
						break;

					case "DurationMS":
						this.DurationMS = XMLHelper.GetDouble(reader);
						break;

					case "FireMode":
						string sFireMode = XMLHelper.GetString(reader);
						try
						{
							// Enum.Parse also accepts numeric text. For example, "3" yields AC,
							// and an out-of-range number such as "99" is accepted without an
							// exception.
							this.FireMode = (SquibFireMode) Enum.Parse(typeof(SquibFireMode), sFireMode);
						}
						catch (Exception ex)
						{
							// A rejected name is only logged, and FireMode keeps its earlier value
							// (NONE on a fresh instance).
							RALMEDEX.Utilities.Logging.APILogger.Log("Failed to load firemode ", sFireMode, ex);
						}
						break;

					case "ISOCode":
						this.ISOCode = XMLHelper.GetString(reader);
						break;

					case "MeasurementType":
						string sMeasurementType = XMLHelper.GetString(reader);
						try
						{
							this.MeasurementType = (SquibMeasurementType) Enum.Parse(typeof(SquibMeasurementType), sMeasurementType);
						}
						catch (Exception ex)
						{
							// As with FireMode, a bad value is logged and MeasurementType stays
							// unchanged.
							RALMEDEX.Utilities.Logging.APILogger.Log("Failed to load MeasurementType ", sMeasurementType, ex);
						}
						break;

					case "SquibDescription":
						this.SquibDescription = XMLHelper.GetString(reader);
						break;

					case "SquibFirePassed":
						this.SquibFiredPassed = XMLHelper.GetBool(reader);
						break;

					case "SquibFireValid":
						this.SquibFiredValid = XMLHelper.GetBool(reader);
						break;

					case "SquibOhms":
						this.SquibMeasuredOhms = XMLHelper.GetDouble(reader);
						break;

					case "SquibOutputCurrent":
						this.SquibOutputCurrent = XMLHelper.GetDouble(reader);
						break;

					case "SquibToleranceHigh":
						this.SquibToleranceHigh = XMLHelper.GetDouble(reader);
						break;

					case "SquibToleranceLow":
						this.SquibToleranceLow = XMLHelper.GetDouble(reader);
						break;

					case "LimitDuration":
						this.LimitDuration = XMLHelper.GetBool(reader);
						break;
						
					case "ScaleFactorMv":
						this.ScaleFactorMv = XMLHelper.GetDouble(reader);
						break;

					case "PreTestDataZeroLevelADC":
						// Overflow from Convert.ToInt16 is not caught here and ends the read.
						this.PreTestDataZeroLevelADC = Convert.ToInt16(XMLHelper.GetInt(reader));
						break;

					case "ArticleId":
						XMLHelper.GetString(reader);
						// Replaces the ID array set by the constructor with a single new EID,
						// whatever content the element has.
						this.IDs = new EID[] { new EID("") };
						break;
				} // end switch
			} while (reader.Read() && reader.NodeType == System.Xml.XmlNodeType.Element);


			//Because we have called reader.Read() after the last relavent data already in the "While" condition.
			//We need to ensure the reader does not read through the end of our element which can
			//cause errors in other readers.
			if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
			{
				// Consumes this channel's closing tag so that the caller's reader continues at the
				// next sibling.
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
		#endregion


		/// <summary>
		/// Returns a value indicating whether the channel is configured
		/// </summary>
		/// <returns>A boolean value indicating whether the channel is configured</returns>
		public override bool IsConfigured()
		{
			// Both conditions are required. For example, FireMode CAP with an empty description
			// returns false, as does NONE with a description.
			return ((this.FireMode != SquibFireMode.NONE) && (!string.IsNullOrEmpty(this.SquibDescription)));
		}
    }
}
