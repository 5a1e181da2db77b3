using System;

namespace RALMEDEX.DAS.Concepts.Test.Module.Channel
{
    /// <summary>
    /// Sensor settings of an analog input channel: bridge type, excitation, zero method and
    /// coupling. Enum member names are written into the setup XML and parsed back, so they are the
    /// file format. The recorder families name the same setting differently; such names share
    /// one value, so a setting written by one family reads back as the same setting in another.
    /// (Enum.ToString of a shared value may give any of its names.)
    /// </summary>
    public class Sensor
    {
        #region enums

        /// <summary>
        /// How the sensor is wired to the channel.
        /// </summary>
        public enum BridgeType
        {
            /// <summary>
            /// Full (Wheatstone) bridge, 4 wires.
            /// </summary>
            FullBridge = 0,

            /// <summary>
            /// SLICE name of FullBridge.
            /// </summary>
            Full_4wire = FullBridge,

            /// <summary>
            /// SLICE name of FullBridge, used when the configuration is read back from the unit.
            /// </summary>
            FullBridge_Differential = FullBridge,

            /// <summary>
            /// SLICE DB name of FullBridge.
            /// </summary>
            FullWheatstoneBridge = FullBridge,

            /// <summary>
            /// Half bridge, 3 wires.
            /// </summary>
            HalfBridge = 1,

            /// <summary>
            /// SLICE name of HalfBridge.
            /// </summary>
            Half_3wire = HalfBridge,

            /// <summary>
            /// SLICE name of HalfBridge, used when the configuration is read back from the unit.
            /// </summary>
            HalfBridge_Differential = HalfBridge,

            /// <summary>
            /// Quarter bridge.
            /// </summary>
            QuarterBridge = 2,

            /// <summary>
            /// Ribeye name of QuarterBridge.
            /// </summary>
            Quarter = QuarterBridge,

            /// <summary>
            /// Temperature-compensated quarter bridge (TDAS).
            /// </summary>
            QuarterBridgeTemperatureCompensated = 3,

            /// <summary>
            /// IEPE sensor, powered by a constant current over its signal wire.
            /// </summary>
            IEPE = 4,

            /// <summary>
            /// SLICE6 and TDAS name of IEPE.
            /// </summary>
            IEPEBridge = IEPE,

            /// <summary>
            /// SLICE DB name of IEPE.
            /// </summary>
            IEPESensor = IEPE,

            /// <summary>
            /// SLICE2 name of IEPE.
            /// </summary>
            CurrentLoopShuntedIEPE = IEPE,

            /// <summary>
            /// SLICE name of IEPE, used when the configuration is read back from the unit.
            /// </summary>
            HalfBridge_IEPE = IEPE,

            /// <summary>
            /// SLICE name of IEPE for a new configuration: the one-wire setup that an IEPE module
            /// allows, measured with the IEPE ranges.
            /// </summary>
            Quarter_1wire = IEPE,

            /// <summary>
            /// Half bridge completed with 120 ohms (SLICE2).
            /// </summary>
            Bridge120OhmHalf = 5,

            /// <summary>
            /// Half bridge completed with 350 ohms (SLICE2).
            /// </summary>
            Bridge350OhmHalf = 6,

            /// <summary>
            /// Half bridge completed with 120 ohms, 3 wires (SLICE2).
            /// </summary>
            Bridge120OhmHalf_3Wire = 7,

            /// <summary>
            /// Differential voltage input; the setting of a new channel.
            /// </summary>
            Differential = 8,

            /// <summary>
            /// Two-wire voltage input.
            /// </summary>
            TwoWireVoltage = 9,
        }

        /// <summary>
        /// Excitation the channel gives the sensor: a voltage, a constant current, or none.
        /// </summary>
        public enum ExcitationVoltageOption
        {
            /// <summary>
            /// No excitation: the sensor gives an electrical signal of its own (Ribeye).
            /// </summary>
            Electrical = 0,

            /// <summary>
            /// 2 V.
            /// </summary>
            TwoVolt = 1,

            /// <summary>
            /// 5 V.
            /// </summary>
            FiveVolt = 2,

            /// <summary>
            /// 5 V, the TDAS option that reads back under this name (TDAS diagnostics tell it from
            /// FiveVolt, so it keeps a value of its own).
            /// </summary>
            Voltage_5 = 3,

            /// <summary>
            /// 10 V.
            /// </summary>
            TenVolt = 4,

            /// <summary>
            /// 14 V reference excitation; the setting of a new channel.
            /// </summary>
            VExref14V = 5,

            /// <summary>
            /// No current (IEPE supply off).
            /// </summary>
            _0Ma = 6,

            /// <summary>
            /// 2 mA constant current (IEPE).
            /// </summary>
            _2Ma = 7,

            /// <summary>
            /// 4 mA constant current (IEPE).
            /// </summary>
            _4Ma = 8,
        }

        /// <summary>
        /// How the channel's zero level is found.
        /// </summary>
        public enum ZeroMethodType
        {
            /// <summary>
            /// No zero adjustment.
            /// </summary>
            None = 0,

            /// <summary>
            /// SLICE name of None.
            /// </summary>
            NoZeroAdjustmentPerformed = None,

            /// <summary>
            /// Zero is the average over a window of the recording, from ZeroAverageStartSeconds to
            /// ZeroAverageStopSeconds.
            /// </summary>
            AverageBetween = 1,

            /// <summary>
            /// SLICE name of AverageBetween.
            /// </summary>
            ZeroToAverageOfTimeShiftedRange = AverageBetween,

            /// <summary>
            /// Ribeye name of AverageBetween.
            /// </summary>
            ZeroOut = AverageBetween,

            /// <summary>
            /// Zero is the level measured before the test (in pre-test diagnostics); the setting of
            /// a new channel.
            /// </summary>
            UsePreCalZero = 2,

            /// <summary>
            /// SLICE name of UsePreCalZero: the zero at time 0, before the event.
            /// </summary>
            ZeroAtTime0 = UsePreCalZero,

            /// <summary>
            /// Zero is the average at the end of the recording (TDAS).
            /// </summary>
            AverageAtEnd = 3,

            /// <summary>
            /// Zero is a level the user gives (TDAS).
            /// </summary>
            UserSpecified = 4,

            /// <summary>
            /// Offset removal uses the channel's zero-millivolt ADC reading from diagnostics
            /// instead of the measured offset.
            /// </summary>
            Method2 = 5,
        }

        /// <summary>
        /// How the channel input is coupled.
        /// </summary>
        public enum CouplingModes
        {
            /// <summary>
            /// Differential input; the setting of a new channel.
            /// </summary>
            Differential = 0,
        }

        #endregion

        /// <summary>
        /// The excitation voltage of an option in volts, e.g. FiveVolt gives 5.0. Used to scale
        /// sensors whose output is proportional to excitation, and as the target of the
        /// excitation check.
        /// </summary>
        /// <param name="option">a voltage excitation option</param>
        /// <returns>the voltage</returns>
        /// <exception cref="ArgumentException">the option is not a voltage (no excitation or a
        /// constant current)</exception>
        public static double GetExcitationVoltageMagnitudeFromEnum(ExcitationVoltageOption option)
        {
            switch (option)
            {
                case ExcitationVoltageOption.TwoVolt:
                    return 2.0;
                case ExcitationVoltageOption.FiveVolt:
                case ExcitationVoltageOption.Voltage_5:
                    return 5.0;
                case ExcitationVoltageOption.TenVolt:
                    return 10.0;
                case ExcitationVoltageOption.VExref14V:
                    return 14.0;
                default:
                    throw new ArgumentException("Excitation " + option + " is not a voltage");
            }
        }
    }
}
