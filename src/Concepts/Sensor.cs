namespace RALMEDEX.DAS.Concepts.Test.Module.Channel
{
    /// <summary>
    /// What a channel's sensor is: its bridge, excitation, zeroing and coupling. The names are
    /// written into the setup XML; names for one thing share one value.
    /// </summary>
    public class Sensor
    {
        public enum BridgeType
        {
            FullBridge = 0,
            Full_4wire = FullBridge,
            FullWheatstoneBridge = FullBridge,
            FullBridge_Differential = 1,
            Differential = FullBridge_Differential,
            HalfBridge = 2,
            Half_3wire = HalfBridge,
            HalfBridge_Differential = 3,
            Bridge120OhmHalf = 4,
            Bridge120OhmHalf_3Wire = Bridge120OhmHalf,
            Bridge350OhmHalf = 5,
            QuarterBridge = 6,
            Quarter = QuarterBridge,
            Quarter_1wire = QuarterBridge,
            QuarterBridgeTemperatureCompensated = 7,
            IEPE = 8,
            IEPESensor = IEPE,
            IEPEBridge = 9,
            HalfBridge_IEPE = 10,
            CurrentLoopShuntedIEPE = 11,
            TwoWireVoltage = 12
        }

        public enum ExcitationVoltageOption
        {
            FiveVolt = 0,
            Voltage_5 = FiveVolt,
            TwoVolt = 1,
            TenVolt = 2,
            VExref14V = 3,
            Electrical = 4,
            _0Ma = 5,
            _2Ma = 6,
            _4Ma = 7
        }

        public enum ZeroMethodType
        {
            None = 0,
            NoZeroAdjustmentPerformed = None,
            ZeroOut = 1,
            ZeroAtTime0 = 2,
            AverageBetween = 3,
            ZeroToAverageOfTimeShiftedRange = AverageBetween,
            AverageAtEnd = 4,
            Method2 = 5,
            UserSpecified = 6,
            UsePreCalZero = 7
        }

        public enum CouplingModes
        {
            Differential = 0
        }

        /// <summary>
        /// The excitation voltage, in volts, an option gives; 0 for the current sources.
        /// </summary>
        public static double GetExcitationVoltageMagnitudeFromEnum(ExcitationVoltageOption e)
        {
            switch (e)
            {
                case ExcitationVoltageOption.FiveVolt: return 5.0;
                case ExcitationVoltageOption.TwoVolt: return 2.0;
                case ExcitationVoltageOption.TenVolt: return 10.0;
                case ExcitationVoltageOption.VExref14V: return 14.0;
                default: return 0.0;
            }
        }
    }
}
