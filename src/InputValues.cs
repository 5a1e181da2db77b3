/*
 * Carries a diagnostics request for one channel and the results that come back from it.
 * DiagnosticsActions is a set of boolean switches, all false after construction, that
 * AllActionsDisabled collapses into a single test. DiagnosticsResult holds mostly nullable
 * measurements, where null marks a value that was not produced. Its GetOffsetRemovalValueADC
 * chooses which stored offset to use for removal.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;
using Channel = RALMEDEX.DAS.Concepts.Test.Module.Channel;

namespace RALMEDEX.DASLib.Service
{
    public class DiagnosticsActions
    {
        public int DASChannelNumber { get; set; }
        public bool MeasureExcitation { get; set; }
        public bool MeasureOffset { get; set; }
        public bool RemoveOffset { get; set; }
        public bool MeasureNoise { get; set; }
        public bool PerformShuntCheck { get; set; }
        public bool PerformVoltageInsertCheck { get; set; }
        public bool PerformCalSignalCheck { get; set; }
        public bool MeasureBridgeResistance { get; set; }

        public DiagnosticsActions()
        {
            this.DASChannelNumber = 0;
            this.MeasureExcitation = false;
            this.MeasureOffset = false;
            this.RemoveOffset = false;
            this.MeasureNoise = false;
            this.PerformShuntCheck = false;
            this.PerformCalSignalCheck = false;
            this.PerformVoltageInsertCheck = false;
        }
        /// <summary>
        /// True only when all eight action flags are false; DASChannelNumber plays no part, so a
        /// request that names a channel but sets no action still counts as disabled.
        /// </summary>
        public bool AllActionsDisabled()
        {
            return (!this.MeasureExcitation) &&
                    (!this.MeasureOffset) &&
                    (!this.RemoveOffset) &&
                    (!this.MeasureNoise) &&
                    (!this.PerformShuntCheck) &&
                    (!this.MeasureBridgeResistance) &&
                    (!this.PerformCalSignalCheck) &&
                    (!this.PerformVoltageInsertCheck);

        }

    }

    public class DiagnosticsResult
    {
        public int DASChannelNumber { get; set; }
        public int EventNumber { get; set; }
        public double ScalefactorMilliVoltsPerADC { get; set; }
        public double ExpectedExcitationMilliVolts { get; set; }

        /// <summary>
        /// Null until assigned; GetOffsetRemovalValueADC treats a null here as the value being
        /// unavailable and falls through to the next source.
        /// </summary>
        private double? _MeasuredOffsetMilliVolts = null;
        private Int16? _FinalOffsetADC = null;
        private Int32? _removedOffsetADC = null;
        /// <summary>
        /// Defaults to 0, which is what Method2 returns when ZeroMVInADC was never assigned.
        /// </summary>
        private Int16 _zeroMVInADC = 0;

        /// <summary>
        /// Picks the offset in ADC counts by precedence: Method2 always returns ZeroMVInADC and
        /// ignores the other fields; otherwise FinalOffsetADC wins if set, then
        /// MeasuredOffsetMilliVolts divided by the scale factor. Example: 1.555 mV at 0.01 mV per
        /// count gives 155.5, and the cast truncates toward zero to 155.
        /// </summary>
        public Int16 GetOffsetRemovalValueADC(Channel.Sensor.ZeroMethodType zeroMethod)
        {
            if (zeroMethod == Channel.Sensor.ZeroMethodType.Method2)
            {
                // method 2
                return this.ZeroMVInADC;
            }

            if (this.FinalOffsetADC.HasValue)
            {
                return this.FinalOffsetADC.Value;
            }
            if (this.MeasuredOffsetMilliVolts.HasValue)
            {
                return (Int16)(this.MeasuredOffsetMilliVolts.Value / ScalefactorMilliVoltsPerADC);
            }
            // Reached only when neither offset is set under a method other than Method2;
            // Debug.Assert stops only debug builds, so release builds return 0.
            System.Diagnostics.Debug.Assert(false);
            return 0;
        }

        public double? MeasuredExcitationMilliVolts { get; set; }
        public double? MeasuredOffsetMilliVolts
        {
            get
            {
                return this._MeasuredOffsetMilliVolts;
            }
            set
            {
                this._MeasuredOffsetMilliVolts = value;
            }
        }
        public Int16? FinalOffsetADC
        {
            get
            {
                return this._FinalOffsetADC;
            }
            set
            {
                this._FinalOffsetADC = value;
            }
        }
        public Int32? RemovedOffsetADC
        {
            get
            {
                return this._removedOffsetADC;
            }
            set
            {
                this._removedOffsetADC = value;
            }
        }
        public double? NoisePercentFullScale { get; set; }
        public bool ShuntDeflectionFailed { get; set; }
        public bool CalSignalCheckFailed { get; set; }
        public double? MeasuredShuntDeflectionMv { get; set; }
        public double? MeasuredCalSignalMv { get; set; }
        public double? TargetCalSignalMv { get; set; }
        public double? MeasuredDelayMS { get; set; }
        public bool? SquibFirePassed { get; set; }
        public Int16[] SquibFireData { get; set; }
        public double? TargetGain { get; set; }
        public double? MeasuredGain { get; set; }
        public double? TargetShuntDeflectionMv { get; set; }
        public double? BridgeResistance { get; set; }
        public Int16 ZeroMVInADC
        {
            get
            {
                return this._zeroMVInADC;
            }
            set
            {
                this._zeroMVInADC = value;
            }
        }

        /// <summary>
        /// Starts at Int16.MinValue rather than 0, so a window average that was never assigned
        /// reads as -32768 instead of looking like a zero reading.
        /// </summary>
        private Int16 _windowAverageADC = Int16.MinValue;
        public Int16 WindowAverageADC
        {
            get
            {
                return this._windowAverageADC;
            }
            set
            {
                this._windowAverageADC = value;
            }
        }
    }
}
