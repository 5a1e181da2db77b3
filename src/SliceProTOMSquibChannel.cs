/*
 * Holds a squib output channel's fire mode, measurement type, filter bypass flags, tolerances,
 * current, delays, description and measured results as plain properties. Its fire mode enum is
 * byte-backed and its measurement type enum is int-backed. IsConfigured needs a fire mode other
 * than DISABLED and a non-empty description. CompareTo orders channels by description. This class
 * declares no constructors or XML methods, so those come from AnalogOutputDASChannel.
 */
#region

using System;


#endregion

namespace RALMEDEX.DASLib.Service
{
    public class SliceProTOMSquibChannel : AnalogOutputDASChannel, IComparable
    {
        #region fields
        /// <summary>
        /// DISABLED is 0, so an unset FireMode reads as disabled. The byte base type limits values
        /// to 0..255.
        /// </summary>
        public enum SquibFireMode : byte
        {
            DISABLED,
            Cap_Discharge,
            Constant_Current,
            Cap_Disacharge_DummyLoad,
            Constant_Current_DummyLoad,
            unsupported_current_type,
        }

        /// <summary>
        /// Squib_Fire_Init is 0 and so is the default MeasurementType.
        /// </summary>
        public enum SquibMeasurementType : int
        {
            Squib_Fire_Init,
            Squib_Voltage,
            unsupported_type,
        }

        /// <summary>
        /// Defaults to DISABLED, which IsConfigured treats as not configured.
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
        private double _dSquibMeasuredOhms;
        public double SquibMeasuredOhms
        {
            get { return this._dSquibMeasuredOhms; }
            set { this._dSquibMeasuredOhms = value; }
        }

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
        /// Starts as an empty string, so IsConfigured on a new instance returns false rather than
        /// meeting a null.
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
        /// Stored as a 16-bit signed value, -32768..32767.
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
        #region IComparable

        /// <summary>
        /// A null argument returns 1, placing this channel after null. A non-null argument that is
        /// not an OutputSquibChannel is compared by its ToString text.
        /// </summary>
        int IComparable.CompareTo(object o)
        {
            if (o == null) 
            { return 1; }

            if (o is OutputSquibChannel)
            { return this.SquibDescription.CompareTo((o as OutputSquibChannel).SquibDescription); }

            return this.SquibDescription.CompareTo(o.ToString());
        }		
        #endregion
        /// <summary>
        /// For example, FireMode Cap_Discharge with description "A1" returns true, and DISABLED
        /// returns false whatever the description is.
        /// </summary>
        public override bool IsConfigured()
        {
            return ((this.FireMode != SquibFireMode.DISABLED) && ( !string.IsNullOrEmpty(this.SquibDescription)));
        }


        #endregion




    }
}
