/*
 * Holds the configuration of one analog input channel (bridge, excitation, sensitivity, zeroing,
 * offset and trigger settings) and moves it to and from XML. WriteXml writes each setting as a
 * named element after the base class's elements. ReadXml walks the sibling elements by name to
 * restore them, so the names in both must match. WriteXmlCRC32 writes a subset of the same
 * elements in a slightly different order. The diagnostics properties find this channel's record by
 * Number in the owning DAS's ChannelDiagnosticsResults and turn millivolt excitation readings into
 * volts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.DAS.Channel;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using LinearizationFormula = RALMEDEX.DAS.Concepts.LinearizationFormula;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The (owner, channelNumber) constructor sets the defaults. The parameterless constructor
    /// leaves most properties at type defaults for ReadXml to fill. IsConfigured treats a non-empty
    /// SerialNumber as the sign of a set-up channel.
    /// </summary>
    [Serializable]
    public class AnalogInputDASChannel : InputDASChannel, ILevelTriggerable, IEngineeringUnitAware, ILinearized, IInversionAware
    {
        /// <summary>
        /// FirstField and LastField bound a range of Fields members by enum order. The range runs
        /// from TypeOfBridge to IEPEChannel, and Unipolar, declared after IEPEChannel, lies outside
        /// it.
        /// </summary>
        [NonSerialized] public const Fields FirstField = Fields.TypeOfBridge;
        [NonSerialized] public const Fields LastField = Fields.IEPEChannel;
        /// <summary>
        /// Backing value for UpdateChannelFromDatabase. The initializer runs for both constructors,
        /// so every new instance starts with true, whatever the XML it is later read from held.
        /// </summary>
        private bool _bUpdateChannelFromDatabase = true;
        
        public BridgeType TypeOfBridge { get; set; }
    
        /// <summary>
        /// Serialized as the enum names joined by '@' through GetSupportedBridgesSerialized, and
        /// parsed back by DeserializeSupportedBridges.
        /// </summary>
        public BridgeType[] SupportedBridges { get; set; }

        public CouplingModes CouplingMode { get; set; }
     
        public double BridgeResistanceOhms { get; set; }
   
        public double SensorCapacityEU { get; set; }
 
        /// <summary>
        /// ReadXml also fills this from the older element name DesiredRangeEU.
        /// </summary>
        public double DesiredRangeWithHeadroomEU { get; set; }
     
        public double SensitivityMilliVoltsPerEU { get; set; }
 
        public bool IsProportionalToExcitation { get; set; }
     
        public bool IsInverted { get; set; }
   
        /// <summary>
        /// Written only when non-null. ReadXml replaces it with a fresh instance built from the
        /// serialized string.
        /// </summary>
        public LinearizationFormula LinearizationFormula { get; set; }
  
        public ExcitationVoltageOption Excitation { get; set; }
     
        /// <summary>
        /// Serialized as the enum names joined by '@' through GetSupportedExcitationSerialized, and
        /// parsed back by DeserializeSupportedExcitation.
        /// </summary>
        public ExcitationVoltageOption[] SupportedExcitation { get; set; }

        public string EngineeringUnits { get; set; }
     
        public string SerialNumber { get; set; }

        public string Description { get; set; }
    
        public ZeroMethodType ZeroMethod { get; set; }
  
        /// <summary>
        /// Start and stop of the zero-average window in seconds. The parameterized constructor sets
        /// both to 0.0.
        /// </summary>
        public double ZeroAverageStartSeconds { get; set; }
     
        public double ZeroAverageStopSeconds { get; set; }
    
        public double InitialEU { get; set; }
      
        public bool Unipolar { get; set; }
     
        public bool ShuntIsEnabled { get; set; }
     
        public bool VoltageInsertionCheckEnabled { get; set; }

        public bool IEPEChannel { get; set; }

        public bool CalSignalIsEnabled { get; set; }
   
        public bool RemoveOffset { get; set; }
    
        public bool VerifyOffset { get; set; }
     
        /// <summary>
        /// The parameterized constructor gives a band of -100.0 to 100.0 mV.
        /// </summary>
        public double OffsetToleranceLowMilliVolts { get; set; }

        public double OffsetToleranceHighMilliVolts { get; set; }
    
        /// <summary>
        /// Written with the invariant culture. When ReadXml meets a value it cannot parse, the
        /// previous value stays, which is DateTime.MinValue after the parameterized constructor.
        /// </summary>
        public DateTime LastCalibrationDate { get; set; }
        
        public string ISOCode { get; set; }
     
        public bool BypassAAFilter { get; set; }
      
        public string SensorID { get; set; }
   
        /// <summary>
        /// Thrown inside Diagnostics when no record exists, then wrapped in an ApplicationException
        /// before it leaves the getter, so callers never see this type directly.
        /// </summary>
        public class NoDiagnosticsAvailable : ApplicationException
        {
            public NoDiagnosticsAvailable() { }
            public NoDiagnosticsAvailable(string msg) : base(msg) { }
            public NoDiagnosticsAvailable(string msg, Exception ex) : base(msg, ex) { }
        }

        /// <summary>
        /// Thrown inside Diagnostics when more than one record shares this channel's Number, and
        /// wrapped the same way before it leaves the getter.
        /// </summary>
        public class TooManyDiagnosticsAvailable : ApplicationException
        {
            public TooManyDiagnosticsAvailable() { }
            public TooManyDiagnosticsAvailable(string msg) : base(msg) { }
            public TooManyDiagnosticsAvailable(string msg, Exception ex) : base(msg, ex) { }
        }

        /// <summary>
        /// FirstField and LastField depend on member order. Some names differ from the XML element
        /// names, for example VoltageInsertCheckEnabled and OffsetToleranceLowMv.
        /// </summary>
        public enum Fields
        {
            TypeOfBridge,
            BridgeResistanceOhms,
            SensorCapacityEU,
            DesiredRangeWithHeadroomEU,
            SensitivityMilliVoltsPerEU,
            IsProportionalToExcitation,
            IsInverted,
            Excitation,
            EngineeringUnits,
            SerialNumber,
            Description,
            ZeroMethod,
            ZeroAverageStartSeconds,
            ZeroAverageStopSeconds,
            InitialEU,
            ShuntIsEnabled,
            VoltageInsertCheckEnabled,
            CalSignalIsEnabled,
            RemoveOffset,
            VerifyOffset,
            OffsetToleranceLowMv,
            OffsetToleranceHighMv,
            ISOCode,
            LevelTrigger,
            SoftwareFrequency,
            IEPEChannel,
            Unipolar
        }
        
        /// <summary>
        /// Returns the single DiagnosticsResult whose DASChannelNumber equals Number. It throws
        /// when there are no results at all, none for this channel, or more than one. Every
        /// exception is rethrown as ApplicationException naming the Description, or "&lt;NULL&gt;".
        /// Example: results for channels 3, 5 and 5 with Number 5 give two matches, so a
        /// TooManyDiagnosticsAvailable ends up inside the wrapper. DiagnosticInformation does the
        /// same lookup but returns null when nothing matches.
        /// </summary>
        public DiagnosticsResult Diagnostics
        {
            get
            {
                try
                {
                    DiagnosticsResult[] diags;

                    if ((diags = OwningModule.OwningDAS.ChannelDiagnosticsResults) == null)
                        throw new NoDiagnosticsAvailable("No diagnostics available (for any channel)");

                    IEnumerable<DiagnosticsResult> result;

                    if ((result = diags.Where(r => r.DASChannelNumber == Number)) == null)
                        throw new NoDiagnosticsAvailable("No diagnostics available (for this channel)");

                    // Exactly one match is required. Too many and none are reported with different
                    // exception types, and Count() runs the filter again on each call.
                    if (result.Count() > 1)
                        throw new TooManyDiagnosticsAvailable("Several diagnostics results were found for the specified channel; only one was expected");

                    if (result.Count() < 1)
                        throw new NoDiagnosticsAvailable("No diagnostics available (for this channel)");

                    return result.First();
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("encountered problem getting diagnostics for channel " +
                                                   (Description == null ? "<NULL>" : Description), ex);
                }
            }
        }
        
        /// <summary>
        /// It is not written to or read from XML, so a WriteXml/ReadXml round trip leaves it at its
        /// initial true.
        /// </summary>
        public bool UpdateChannelFromDatabase
        {
            get { return _bUpdateChannelFromDatabase; }
            set { _bUpdateChannelFromDatabase = value; }
        }

        /// <summary>
        /// Optional level-trigger thresholds in EU. They go through the optional-double XML helpers
        /// rather than PutDouble and GetDouble, so they can stay unset.
        /// </summary>
        public double? TriggerBelowThresholdEu { get; set; }
        public double? TriggerAboveThresholdEu { get; set; }
        
        /// <summary>
        /// Written by WriteXml and read by ReadXml, but left out of WriteXmlCRC32. Neither
        /// constructor sets it, so it starts at 0.
        /// </summary>
        public double SoftwareFilterFrequency { get; set; }

        /// <summary>
        /// Sets the full default configuration: a 350-ohm differential bridge, 1 mV/EU sensitivity,
        /// excitation VExref14V, units "g", and zero-average and offset defaults. Text fields start
        /// as empty strings, so ToString can call Trim on them. LastCalibrationDate starts at
        /// DateTime.MinValue.
        /// </summary>
        public AnalogInputDASChannel(DASModule owner, int channelNumber)
            : base(owner, channelNumber)
        {
            VoltageInsertionCheckEnabled = true;
            TypeOfBridge = BridgeType.Differential;
            BridgeResistanceOhms = 350;
            DesiredRangeWithHeadroomEU = 0;
            SensitivityMilliVoltsPerEU = 1;
            IsProportionalToExcitation = true;
            IsInverted = false;
            LinearizationFormula = new LinearizationFormula();
            Excitation = ExcitationVoltageOption.VExref14V;
            SupportedExcitation = new[] { ExcitationVoltageOption.VExref14V };
            SupportedBridges = new[]
                               {
                                   BridgeType.Differential,
                                   BridgeType.TwoWireVoltage
                               };
            EngineeringUnits = "g";
            SerialNumber = "";
            Description = "";
            ZeroMethod = ZeroMethodType.UsePreCalZero;
            ZeroAverageStartSeconds = 0.0;
            ZeroAverageStopSeconds = 0.0;
            InitialEU = 0;
            ShuntIsEnabled = true;
            VoltageInsertionCheckEnabled = true;
            CalSignalIsEnabled = false;
            IEPEChannel = false;
            RemoveOffset = false;
            VerifyOffset = false;
            OffsetToleranceLowMilliVolts = -100.0;
            OffsetToleranceHighMilliVolts = 100.0;
            ISOCode = "";
            BypassAAFilter = false;
            // ScalefactorMilliVoltsPerADC and NoiseAsPercentOfFullScale are declared at the end of
            // the class and get 1.0 and 0.0 here.
            ScalefactorMilliVoltsPerADC = 1.0;
            NoiseAsPercentOfFullScale = 0.0;
            LastCalibrationDate = DateTime.MinValue;
            SensorID = "";
            CouplingMode = CouplingModes.Differential;
            Unipolar = false;
        }

        /// <summary>
        /// Sets only the supported-excitation and supported-bridge lists. Every other property
        /// keeps its type default (null strings, zero numbers, null LinearizationFormula) until
        /// ReadXml assigns it. Such an instance reports IsConfigured as false until a SerialNumber
        /// is read.
        /// </summary>
        public AnalogInputDASChannel()
        {
            SupportedExcitation = new[] { ExcitationVoltageOption.VExref14V };
            SupportedBridges = new[]
                               {
                                   BridgeType.Differential,
                                   BridgeType.TwoWireVoltage
                               };
        }

        /// <summary>
        /// A null or empty SerialNumber counts as unconfigured, while a whitespace-only one counts
        /// as configured.
        /// </summary>
        public override bool IsConfigured()
        {
            return !string.IsNullOrEmpty(SerialNumber);
        }

        /// <summary>
        /// Closes whichever element is currently open on the writer, so the caller must have opened
        /// one.
        /// </summary>
        public override void WriteElementEnd(XmlWriter writer)
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the base elements first, then one element per setting. Every name here needs a
        /// matching case label in ReadXml. An unknown name ends the read at that point, or throws
        /// if no SensorID or channel-name element has come before it.
        /// </summary>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            XMLHelper.PutString(writer, "TypeOfBridge", TypeOfBridge.ToString());
            XMLHelper.PutDouble(writer, "BridgeResistanceOhms", BridgeResistanceOhms);
            XMLHelper.PutDouble(writer, "SensorCapacityEU", SensorCapacityEU);
            XMLHelper.PutDouble(writer, "DesiredRangeWithHeadroomEU", DesiredRangeWithHeadroomEU);
            XMLHelper.PutDouble(writer, "SensitivityMilliVoltsPerEU", SensitivityMilliVoltsPerEU);
            XMLHelper.PutBool(writer, "IsProportionalToExcitation", IsProportionalToExcitation);
            XMLHelper.PutBool(writer, "IsInverted", IsInverted);

            // When this is skipped, a later ReadXml keeps whatever formula the instance already
            // had.
            if (LinearizationFormula != null)
                XMLHelper.PutString(writer, "LinearizationFormula", LinearizationFormula.ToSerializeString());

            XMLHelper.PutString(writer, "Excitation", Excitation.ToString());
            XMLHelper.PutString(writer, "SupportedExcitation", GetSupportedExcitationSerialized());
            XMLHelper.PutString(writer, "SupportedBridges", GetSupportedBridgesSerialized());
            XMLHelper.PutString(writer, "EngineeringUnits", EngineeringUnits);
            XMLHelper.PutString(writer, "SerialNumber", SerialNumber);
            XMLHelper.PutString(writer, "Description", Description);

            // UsePreCalZero is written as a fixed literal that ReadXml checks for before it falls
            // back to Enum.Parse.
            if (ZeroMethod == ZeroMethodType.UsePreCalZero)
                XMLHelper.PutString(writer, "ZeroMethod", "UsePreCalZero");
            else
                XMLHelper.PutString(writer, "ZeroMethod", ZeroMethod.ToString());

            XMLHelper.PutDouble(writer, "ZeroAverageStartSeconds", ZeroAverageStartSeconds);
            XMLHelper.PutDouble(writer, "ZeroAverageStopSeconds", ZeroAverageStopSeconds);
            XMLHelper.PutDouble(writer, "InitialEU", InitialEU);
            XMLHelper.PutBool(writer, "Unipolar", Unipolar);
            XMLHelper.PutBool(writer, "ShuntIsEnabled", ShuntIsEnabled);
            XMLHelper.PutBool(writer, "VoltageInsertionCheckEnabled", VoltageInsertionCheckEnabled);
            XMLHelper.PutBool(writer, "CalSignalIsEnabled", CalSignalIsEnabled);
            XMLHelper.PutBool(writer, "IEPEChannel", IEPEChannel);
            XMLHelper.PutString(writer, "CouplingMode", CouplingMode.ToString());
            XMLHelper.PutBool(writer, "RemoveOffset", RemoveOffset);
            XMLHelper.PutBool(writer, "VerifyOffset", VerifyOffset);
            XMLHelper.PutDouble(writer, "OffsetToleranceLowMilliVolts", OffsetToleranceLowMilliVolts);
            XMLHelper.PutDouble(writer, "OffsetToleranceHighMilliVolts", OffsetToleranceHighMilliVolts);
            XMLHelper.PutString(writer, "ISOCode", ISOCode);
            XMLHelper.PutBool(writer, "BypassAAFilter", BypassAAFilter);
            XMLHelper.PutOptionalDouble(writer, "TriggerAboveThresholdEu", TriggerAboveThresholdEu);
            XMLHelper.PutOptionalDouble(writer, "TriggerBelowThresholdEu", TriggerBelowThresholdEu);
            XMLHelper.PutDouble(writer, "SoftwareFilterFrequency", SoftwareFilterFrequency);
            XMLHelper.PutDouble(writer, "ScalefactorMilliVoltsPerADC", ScalefactorMilliVoltsPerADC);
            // Uses the shared tag constant, so the writer and the ReadXml case label cannot drift
            // apart for this element.
            XMLHelper.PutDouble(writer, NOISEASPERCENTOFFULLSCALE_TAG, NoiseAsPercentOfFullScale);
            // The invariant culture keeps the text independent of the machine's regional settings,
            // and ReadXml parses it with the same culture.
            XMLHelper.PutString(writer, "LastCalibrationDate", LastCalibrationDate.ToString(CultureInfo.InvariantCulture));
            XMLHelper.PutString(writer, "SensorID", SensorID);
        }

        /// <summary>
        /// Joins the enum names with '@' in array order. A single VExref14V gives "VExref14V", and
        /// an empty array gives an empty string. Both constructors set the array, so it is non-null
        /// unless assigned null later.
        /// </summary>
        public string GetSupportedExcitationSerialized()
        {
            var excStr = new StringBuilder();

            foreach (var v in SupportedExcitation)
            {
                // The separator goes before every name except the first, so the result never has a
                // leading or trailing '@'.
                if (excStr.Length > 0) excStr.Append("@");

                excStr.Append(v.ToString());
            }

            return excStr.ToString();
        }

        /// <summary>
        /// Uses the same format as GetSupportedExcitationSerialized. The default pair gives
        /// "Differential@TwoWireVoltage".
        /// </summary>
        public string GetSupportedBridgesSerialized()
        {
            var bridgesstr = new StringBuilder();

            foreach (BridgeType b in SupportedBridges)
            {
                if (bridgesstr.Length > 0) bridgesstr.Append("@");

                bridgesstr.Append(b.ToString());
            }

            return bridgesstr.ToString();
        }

        /// <summary>
        /// Writes the elements for the CRC32 form of the XML. Compared with WriteXml, it leaves out
        /// SoftwareFilterFrequency, ScalefactorMilliVoltsPerADC and NoiseAsPercentOfFullScale, so
        /// changing those does not change this output. It also writes LinearizationFormula before
        /// IsInverted, and RemoveOffset before IEPEChannel and CouplingMode. Any reordering or
        /// addition here changes the text that is written.
        /// </summary>
        public override void WriteXmlCRC32(XmlWriter writer)
        {
            base.WriteXmlCRC32(writer);
            
            XMLHelper.PutString(writer, "TypeOfBridge", TypeOfBridge.ToString());
            XMLHelper.PutDouble(writer, "BridgeResistanceOhms", BridgeResistanceOhms);
            XMLHelper.PutDouble(writer, "SensorCapacityEU", SensorCapacityEU);
            XMLHelper.PutDouble(writer, "DesiredRangeWithHeadroomEU", DesiredRangeWithHeadroomEU);
            XMLHelper.PutDouble(writer, "SensitivityMilliVoltsPerEU", SensitivityMilliVoltsPerEU);
            XMLHelper.PutBool(writer, "IsProportionalToExcitation", IsProportionalToExcitation);
            if (LinearizationFormula != null)
                XMLHelper.PutString(writer, "LinearizationFormula", LinearizationFormula.ToSerializeString());
            XMLHelper.PutBool(writer, "IsInverted", IsInverted);
            XMLHelper.PutString(writer, "Excitation", Excitation.ToString());
            XMLHelper.PutString(writer, "SupportedExcitation", GetSupportedExcitationSerialized());
            XMLHelper.PutString(writer, "SupportedBridges", GetSupportedBridgesSerialized());
            XMLHelper.PutString(writer, "EngineeringUnits", EngineeringUnits);
            XMLHelper.PutString(writer, "SerialNumber", SerialNumber);
            XMLHelper.PutString(writer, "Description", Description);
            if (ZeroMethod == ZeroMethodType.UsePreCalZero)
                XMLHelper.PutString(writer, "ZeroMethod", "UsePreCalZero");
            else
                XMLHelper.PutString(writer, "ZeroMethod", ZeroMethod.ToString());
            XMLHelper.PutDouble(writer, "ZeroAverageStartSeconds", ZeroAverageStartSeconds);
            XMLHelper.PutDouble(writer, "ZeroAverageStopSeconds", ZeroAverageStopSeconds);
            XMLHelper.PutDouble(writer, "InitialEU", InitialEU);
            XMLHelper.PutBool(writer, "Unipolar", Unipolar);
            XMLHelper.PutBool(writer, "ShuntIsEnabled", ShuntIsEnabled);
            XMLHelper.PutBool(writer, "VoltageInsertionCheckEnabled", VoltageInsertionCheckEnabled);
            XMLHelper.PutBool(writer, "CalSignalIsEnabled", CalSignalIsEnabled);
            XMLHelper.PutBool(writer, "RemoveOffset", RemoveOffset);
            XMLHelper.PutBool(writer, "IEPEChannel", IEPEChannel);
            XMLHelper.PutString(writer, "CouplingMode", CouplingMode.ToString());
            XMLHelper.PutBool(writer, "VerifyOffset", VerifyOffset);
            XMLHelper.PutDouble(writer, "OffsetToleranceLowMilliVolts", OffsetToleranceLowMilliVolts);
            XMLHelper.PutDouble(writer, "OffsetToleranceHighMilliVolts", OffsetToleranceHighMilliVolts);
            XMLHelper.PutString(writer, "ISOCode", ISOCode);
            XMLHelper.PutBool(writer, "BypassAAFilter", BypassAAFilter);
            XMLHelper.PutOptionalDouble(writer, "TriggerAboveThresholdEu", TriggerAboveThresholdEu);
            XMLHelper.PutOptionalDouble(writer, "TriggerBelowThresholdEu", TriggerBelowThresholdEu);
            XMLHelper.PutString(writer, "LastCalibrationDate", LastCalibrationDate.ToString(CultureInfo.InvariantCulture));
            XMLHelper.PutString(writer, "SensorID", SensorID);
        }

        /// <summary>
        /// Reverses GetSupportedExcitationSerialized: it splits on '@' and parses each piece with a
        /// case-sensitive Enum.Parse. A piece that Enum.Parse cannot parse throws, and so does the
        /// single empty piece produced by an empty string, which ends ReadXml.
        /// </summary>
        private ExcitationVoltageOption[] DeserializeSupportedExcitation(string s)
        {
            var ret = new List<ExcitationVoltageOption>();

            var members = s.Split(new[] { '@' });

            foreach (var member in members)
                ret.Add((ExcitationVoltageOption)Enum.Parse(typeof(ExcitationVoltageOption), member));

            return ret.ToArray();
        }

        /// <summary>
        /// Works like DeserializeSupportedExcitation, for BridgeType. "Differential@TwoWireVoltage"
        /// yields both members in that order.
        /// </summary>
        private BridgeType[] DeserializeSupportedBridges(string s)
        {
            var ret = new List<BridgeType>();

            var members = s.Split(new[] { '@' });

            foreach (var member in members)
                ret.Add((BridgeType)Enum.Parse(typeof(BridgeType), member));

            return ret.ToArray();
        }
        /// <summary>
        /// Converts the measured excitation in this channel's diagnostics record from millivolts to
        /// volts, so 14000 mV becomes 14.0. A null reading stays null. Any exception from the
        /// lookup, including the one raised when DiagnosticInformation returns null, is rethrown as
        /// ApplicationException.
        /// </summary>
        public double? MeasuredExcitationVolts
        {
            get
            {
                double? excitationVolts = null;
                try
                {
                    excitationVolts = DiagnosticInformation.MeasuredExcitationMilliVolts;
                    if (excitationVolts != null)
                    {
                        excitationVolts = excitationVolts / 1000.0;
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("encountered problem getting " + GetType().FullName +
                                                   ".MeasuredExcitationVoltage property value", ex);
                }

                return excitationVolts;
            }
        }
        /// <summary>
        /// Divides the expected excitation in the diagnostics record by 1000 to give volts. Errors
        /// from the lookup come back wrapped in ApplicationException.
        /// </summary>
        public double? FactoryExcitationVolts
        {
            get
            {
                try
                {
                    var excitationVolts = DiagnosticInformation.ExpectedExcitationMilliVolts / 1000.0;

                    return excitationVolts;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("encountered problem getting " + GetType().FullName +
                                                   ".FactoryExcitationVoltage property value", ex);
                }
            }
        }

        /// <summary>
        /// Does the same per-channel lookup as Diagnostics, but returns null instead of throwing
        /// when the channel has no record. More than one record throws. If
        /// ChannelDiagnosticsResults is null, Where throws ArgumentNullException, which is wrapped
        /// like every other error.
        /// </summary>
        public DiagnosticsResult DiagnosticInformation
        {
            get
            {
                try
                {
                    var result = OwningModule.OwningDAS.ChannelDiagnosticsResults.Where(cal => cal.DASChannelNumber == Number);

                    if (result != null && result.Count() > 1)
                        throw new ApplicationException("found duplicate calibration records for channel");

                    if (result.Count() == 0)
                        return null;

                    return result.ToArray()[0];
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(
                        "encountered problem getting value for " + GetType().FullName + ".CalibrationInformation property", ex);
                }
            }
        }

        /// <summary>
        /// Prefers the trimmed Description, then the trimmed SerialNumber, then the base text,
        /// skipping whitespace-only values. Example: Description "  " and SerialNumber " A1 " give
        /// "A1".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Description.Trim()))
                return Description.Trim();

            if (!string.IsNullOrEmpty(SerialNumber.Trim()))
                return SerialNumber.Trim();

            return base.ToString();
        }
        #region IConcrete Implementation

        /// <summary>
        /// Reads the base elements first, then loops over sibling elements by name until it reaches
        /// a non-element node or an unknown name. Elements may come in any order, and a missing one
        /// leaves its property as it was. An unknown name throws NotSupportedException unless
        /// SensorID or a channel-name element has already been read. Otherwise the method returns,
        /// leaving the reader on that element.
        /// </summary>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            // The base read must leave the reader on an element.
            if (reader.NodeType != XmlNodeType.Element)
                throw new XmlException("AnalogInputDASChannel.ReadXml: Unknown input: " + reader.NodeType.ToString());

            // When the reader is positioned on the wrapper element, this moves it one node forward
            // into the wrapper's content.
            if (reader.Name == "DASChannel")
                reader.Read();

            // Set by SensorID and the channel-name elements. It decides whether an unknown element
            // ends the read quietly or throws.
            var bGotNetworkName = false;

            while (true)
            {
                switch (reader.Name)
                {
                    case "TypeOfBridge":
                        {
                            var tmp = XMLHelper.GetString(reader);
                            TypeOfBridge = (BridgeType)Enum.Parse(typeof(BridgeType), tmp);
                            break;
                        }

                    case "BridgeResistanceOhms":
                        {
                            BridgeResistanceOhms = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "SensorCapacityEU":
                        {
                            SensorCapacityEU = XMLHelper.GetDouble(reader);
                            break;
                        }

                    // The older name DesiredRangeEU fills the same property.
                    case "DesiredRangeWithHeadroomEU":
                    case "DesiredRangeEU":
                        {
                            DesiredRangeWithHeadroomEU = XMLHelper.GetDouble(reader);
                            break;
                        }

                    // A new formula object is created for each occurrence, so a repeated element
                    // replaces the earlier one entirely.
                    case "LinearizationFormula":
                        {
                            LinearizationFormula = new LinearizationFormula();
                            LinearizationFormula.FromSerializeString(XMLHelper.GetString(reader));
                            break;
                        }

                    case "SensitivityMilliVoltsPerEU":
                        {
                            SensitivityMilliVoltsPerEU = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "IsProportionalToExcitation":
                        {
                            IsProportionalToExcitation = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "IsInverted":
                        {
                            IsInverted = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "Excitation":
                        {
                            var tmp = XMLHelper.GetString(reader);
                            Excitation = (ExcitationVoltageOption)Enum.Parse(typeof(ExcitationVoltageOption), tmp);
                            break;
                        }

                    case "SupportedExcitation":
                        {
                            SupportedExcitation = DeserializeSupportedExcitation(XMLHelper.GetString(reader));
                            break;
                        }

                    case "SupportedBridges":
                        {
                            SupportedBridges = DeserializeSupportedBridges(XMLHelper.GetString(reader));
                            break;
                        }

                    case "EngineeringUnits":
                        {
                            EngineeringUnits = XMLHelper.GetString(reader);
                            break;
                        }

                    case "SerialNumber":
                        {
                            SerialNumber = XMLHelper.GetString(reader);
                            break;
                        }

                    case "Description":
                        {
                            Description = XMLHelper.GetString(reader);
                            break;
                        }

                    // Matches the literal that WriteXml writes for UsePreCalZero. Other values
                    // must be ZeroMethodType names that Enum.Parse accepts.
                    case "ZeroMethod":
                        {
                            var tmp = XMLHelper.GetString(reader);
                            if (tmp == "UsePreCalZero")
                                ZeroMethod = ZeroMethodType.UsePreCalZero;
                            else
                                ZeroMethod = (ZeroMethodType)Enum.Parse(typeof(ZeroMethodType), tmp);

                            break;
                        }

                    case "ZeroAverageStartSeconds":
                        {
                            ZeroAverageStartSeconds = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "ZeroAverageStopSeconds":
                        {
                            ZeroAverageStopSeconds = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "InitialEU":
                        {
                            InitialEU = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "Unipolar":
                        {
                            Unipolar = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "ShuntIsEnabled":
                        {
                            ShuntIsEnabled = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "IEPEChannel":
                        {
                            IEPEChannel = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "CouplingMode":
                        {
                            CouplingMode = (CouplingModes)Enum.Parse(typeof(CouplingModes), XMLHelper.GetString(reader));
                            break;
                        }

                    case "VoltageInsertionCheckEnabled":
                        {
                            VoltageInsertionCheckEnabled = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "CalSignalIsEnabled":
                        {
                            CalSignalIsEnabled = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "RemoveOffset":
                        {
                            RemoveOffset = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "VerifyOffset":
                        {
                            VerifyOffset = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "OffsetToleranceLowMilliVolts":
                        {
                            OffsetToleranceLowMilliVolts = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "OffsetToleranceHighMilliVolts":
                        {
                            OffsetToleranceHighMilliVolts = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "ISOCode":
                        {
                            ISOCode = XMLHelper.GetString(reader);
                            break;
                        }

                    case "BypassAAFilter":
                        {
                            BypassAAFilter = XMLHelper.GetBool(reader);
                            break;
                        }

                    case "TriggerAboveThresholdEu":
                        {
                            TriggerAboveThresholdEu = XMLHelper.GetOptionalDouble(reader);
                            break;
                        }
                    
                    case "TriggerBelowThresholdEu":
                        {
                            TriggerBelowThresholdEu = XMLHelper.GetOptionalDouble(reader);
                            break;
                        }

                    case "SoftwareFilterFrequency":
                        {
                            SoftwareFilterFrequency = XMLHelper.GetDouble(reader);
                            break;
                        }

                    case "ScalefactorMilliVoltsPerADC":
                        {
                            ScalefactorMilliVoltsPerADC = XMLHelper.GetDouble(reader);
                            break;
                        }

                    // TryParse with the invariant culture matches the format WriteXml uses. On
                    // failure the value is still consumed, but LastCalibrationDate is left
                    // unchanged.
                    case "LastCalibrationDate":
                        {
                            DateTime ldate;
                            if (DateTime.TryParse(XMLHelper.GetString(reader), CultureInfo.InvariantCulture, DateTimeStyles.None, out ldate))
                                LastCalibrationDate = ldate;
                            break;
                        }

                    // A constant can serve as a case label, so this name is the same one WriteXml
                    // writes.
                    case NOISEASPERCENTOFFULLSCALE_TAG:
                        {
                            NoiseAsPercentOfFullScale = XMLHelper.GetDouble(reader);
                            break;
                        }

                    // WriteXml writes SensorID last. In this class's own output, every element
                    // before it therefore has a case label, and none reaches the default branch
                    // before the flag is set.
                    case "SensorID":
                        {
                            SensorID = XMLHelper.GetString(reader);
                            bGotNetworkName = true;
                            break;
                        }

                    // These names only mark the data as a recognised version; their values are
                    // read past, not loaded.
                    case "ChannelId":
                    case "ChannelGroupName":
                    case "ChannelName2":
                    case "HardwareChannelName":
                        {
                            XMLHelper.GetString(reader);
                            bGotNetworkName = true;
                            break;
                        }

                    // Known elements with no property on this class; their values are read past,
                    // which keeps the loop going instead of ending the read.
                    case "ZeroPoint":
                    case "SensorCapacity":
                    case "DigitalMultiplier":
                    case "DigitalMode":
                    case "SupportedDigitalInputModes":
                    case "Manufacturer":
                    case "Model":
                    case "InitialOffset":
                    case "ZeromVInADC":
                    case "LevelTriggerType":
                    case "UnitConversion":
                    case "AtCapacity":
                    case "CapacityOutputIsBasedOn":
                    case "SensitivityUnits":
                        {
                            XMLHelper.GetString(reader);
                            break;
                        }

                    // Before any SensorID or channel-name element, the data is rejected. After
                    // one, the method returns at once, skipping the end-element step below and
                    // leaving the reader on the unknown element for the caller.
                    default:
                        {
                            if (!bGotNetworkName) throw new NotSupportedException("Invalid version of ConfigData xml");

                            return;
                        }
                }

                // Advances past the current node. End of input, or any node that is not an element
                // such as an end tag, stops the loop.
                if (!reader.Read() || reader.NodeType != XmlNodeType.Element)
                    break;
            }
            // Consumes the parent's end tag when the loop stopped on it.
            if (reader.NodeType == XmlNodeType.EndElement) reader.Read();
        }
        
        #endregion

        /// <summary>
        /// The parameterless constructor does not set it, so it is 0 there until ReadXml supplies
        /// it. The other constructor sets 1.0.
        /// </summary>
        public double ScalefactorMilliVoltsPerADC { get; set; }

        public double NoiseAsPercentOfFullScale { get; set; }

        /// <summary>
        /// Element name for NoiseAsPercentOfFullScale, shared by WriteXml and the ReadXml case
        /// label.
        /// </summary>
        private const string NOISEASPERCENTOFFULLSCALE_TAG = "NoiseAsPercentOfFullScale";
    }
}
