using System;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// Whether one module's test preparation (sensor excitation) is on (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: u8 on (1: excitation on).
    /// </summary>
    public class QueryTestPrepare : ModuleCommand
    {
        public QueryTestPrepare(ICommunication sock) : base(sock, Codes.QueryTestPrepare, DefaultTimeoutMillisec)
        {
        }

        public bool On { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            On = ResponseReader().ReadBoolean();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Switches one module's test preparation (sensor excitation) on or off (device id: module
    /// index).
    /// Request: u8 on (1: excitation on, 0: off, the module's low-power state).
    /// Response: no parameters.
    /// </summary>
    public class TestPrepare : ModuleCommand
    {
        public TestPrepare(ICommunication sock) : base(sock, Codes.TestPrepare, DefaultTimeoutMillisec)
        {
        }

        public bool On { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(On);
        }
    }

    /// <summary>
    /// Runs the channel diagnostics (excitation, zero, noise, offset and shunt) on one channel
    /// or every channel of one module, or of every module in the rack; TestChannelRead then
    /// reads a channel's results. Running every channel takes long: give it the time.
    /// Request (device id: module index, ignored when rack is 1): u8 rack (1: every module of
    /// the rack), i16 channel (1-based channel of the module; -1: every channel).
    /// Response: no parameters.
    /// </summary>
    public class TestChannelRun : ModuleCommand
    {
        public TestChannelRun(ICommunication sock) : base(sock, Codes.TestChannelRun, DefaultTimeoutMillisec)
        {
        }

        public TestChannelRun(ICommunication sock, int timeoutMillisec) : base(sock, Codes.TestChannelRun, timeoutMillisec)
        {
        }

        /// <summary>
        /// Whether every module of the rack runs, not just ModuleIndex.
        /// </summary>
        public bool RackCommand { get; set; }

        /// <summary>
        /// The 1-based channel of the module; -1 runs every channel.
        /// </summary>
        public int ChannelIndex { get; set; } = -1;

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(RackCommand);
            WriteChannel(writer, ChannelIndex);
        }
    }

    /// <summary>
    /// The diagnostic results of one bridge channel from the last TestChannelRun (device id:
    /// module index).
    /// Request: i16 channel (1-based channel of the module).
    /// Response: f64 excitation in volts, f64 standard deviation of the zero level at gain in
    /// ADC counts, f64 average zero level in ADC counts, f64 ADC value of 0 mV input, f64 scale
    /// factor in mV per ADC count, u8 offset measured (0: none) then f64 sensor offset in mV
    /// (sent whatever the flag), f64 shunt calibration deflection in ADC counts.
    /// </summary>
    public class TestChannelRead : ModuleCommand
    {
        public TestChannelRead(ICommunication sock) : base(sock, Codes.TestChannelRead, DefaultTimeoutMillisec)
        {
        }

        public TestChannelRead(ICommunication sock, int timeoutMillisec) : base(sock, Codes.TestChannelRead, timeoutMillisec)
        {
        }

        /// <summary>
        /// The 1-based channel of the module.
        /// </summary>
        public int ChannelIndex { get; set; }

        /// <summary>
        /// The measured excitation in volts.
        /// </summary>
        public double Excitation { get; set; }

        public double ZeroStdDevAtGainADC { get; set; }

        public double ZeroAverageADCValue { get; set; }

        public double ZeroMvADC { get; set; }

        public double MvScaleFactorADC { get; set; }

        /// <summary>
        /// The sensor's offset in mV; null when the module did not measure it.
        /// </summary>
        public double? SensorOffsetMv { get; set; }

        public double ShuntCalibrationDeltaADC { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            WriteChannel(writer, ChannelIndex);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Excitation = reader.ReadDouble();
            ZeroStdDevAtGainADC = reader.ReadDouble();
            ZeroAverageADCValue = reader.ReadDouble();
            ZeroMvADC = reader.ReadDouble();
            MvScaleFactorADC = reader.ReadDouble();
            SensorOffsetMv = ReadOptionalDouble(reader);
            ShuntCalibrationDeltaADC = reader.ReadDouble();
            return CommandReceiveAction.Done;
        }

        /// <summary>
        /// Checks that the results read are usable: every value a number, the noise not
        /// negative, the scale factor above zero and the zero levels within the 16-bit ADC
        /// range. Throws InvalidDataException naming the channel otherwise.
        /// </summary>
        public void CheckData()
        {
            if (response == null)
            {
                throw new InvalidOperationException("TestChannelRead: no results have been read yet.");
            }
            string channel = "module " + ModuleIndex + " channel " + ChannelIndex;
            CheckNumber(Excitation, "excitation", channel);
            CheckNumber(ZeroStdDevAtGainADC, "zero noise", channel);
            CheckNumber(ZeroAverageADCValue, "zero level", channel);
            CheckNumber(ZeroMvADC, "0 mV level", channel);
            CheckNumber(MvScaleFactorADC, "scale factor", channel);
            CheckNumber(ShuntCalibrationDeltaADC, "shunt deflection", channel);
            if (SensorOffsetMv.HasValue)
            {
                CheckNumber(SensorOffsetMv.Value, "sensor offset", channel);
            }
            if (ZeroStdDevAtGainADC < 0)
            {
                throw new InvalidDataException("Negative zero noise " + ZeroStdDevAtGainADC + " ADC on " + channel + ".");
            }
            if (MvScaleFactorADC <= 0)
            {
                throw new InvalidDataException("Scale factor " + MvScaleFactorADC + " mV/ADC on " + channel + " is not above zero.");
            }
            CheckAdc(ZeroAverageADCValue, "zero level", channel);
            CheckAdc(ZeroMvADC, "0 mV level", channel);
        }

        private static void CheckNumber(double value, string what, string channel)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new InvalidDataException("The " + what + " of " + channel + " is not a number.");
            }
        }

        private static void CheckAdc(double value, string what, string channel)
        {
            if (value < short.MinValue || value > short.MaxValue)
            {
                throw new InvalidDataException("The " + what + " " + value + " of " + channel + " is outside the ADC range.");
            }
        }
    }

    /// <summary>
    /// The diagnostic results of one squib output (a voltage and a current channel) of a
    /// squib-output (TOM) module (device id: module index).
    /// Request: i16 squib (1-based squib pair: module channels 2n-2 and 2n-1).
    /// Response: voltage channel f64 zero level in ADC counts, f64 scale factor (units per ADC
    /// count), f64 noise standard deviation in ADC counts; then the same three for the current
    /// channel.
    /// </summary>
    public class TestSquibChannelRead : ModuleCommand
    {
        public TestSquibChannelRead(ICommunication sock) : base(sock, Codes.TestSquibChannelRead, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The 1-based squib pair of the module.
        /// </summary>
        public int ChannelIndex { get; set; }

        public double VoltagePreZero { get; set; }

        public double VoltageScaleFactorMv { get; set; }

        public double VoltageStdDevADC { get; set; }

        public double CurrentPreZero { get; set; }

        public double CurrentScaleFactorMv { get; set; }

        public double CurrentStdDevADC { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            WriteChannel(writer, ChannelIndex);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            VoltagePreZero = reader.ReadDouble();
            VoltageScaleFactorMv = reader.ReadDouble();
            VoltageStdDevADC = reader.ReadDouble();
            CurrentPreZero = reader.ReadDouble();
            CurrentScaleFactorMv = reader.ReadDouble();
            CurrentStdDevADC = reader.ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Measures the resistance of the squib on one output of a squib-output (TOM) module
    /// (device id: module index).
    /// Request: i16 channel (0-based module channel of the squib's voltage channel; squib pair
    /// n is channels 2n and 2n+1).
    /// Response: u8 measured (0: no reading, e.g. an open output) then f64 resistance in ohms
    /// (sent whatever the flag).
    /// </summary>
    public class TestSquib : ModuleCommand
    {
        public TestSquib(ICommunication sock) : base(sock, Codes.TestSquib, DefaultTimeoutMillisec)
        {
        }

        public int ChannelIndex { get; set; }

        public double? ResistanceOhms { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            WriteChannel(writer, ChannelIndex);
        }

        protected override CommandReceiveAction WholePackage()
        {
            ResistanceOhms = ReadOptionalDouble(ResponseReader());
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Measures the firing supply voltage of a squib-output (TOM) module (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: u8 measured (0: no reading) then f64 voltage in millivolts (sent whatever the
    /// flag).
    /// </summary>
    public class TestSquibVoltage : ModuleCommand
    {
        public TestSquibVoltage(ICommunication sock) : base(sock, Codes.TestSquibVoltage, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The firing supply voltage in millivolts; null when not measured.
        /// </summary>
        public double? SquibVoltage { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            SquibVoltage = ReadOptionalDouble(ResponseReader());
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Tests every squib output of a squib-output (TOM) module together (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: no parameters; an output that fails is answered with a failure status.
    /// </summary>
    public class TestSquibArray : ModuleCommand
    {
        public TestSquibArray(ICommunication sock) : base(sock, Codes.TestSquibArray, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// The position of the safety switch of a squib-output (TOM) module (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: u8 switch (TomSwitchMode: 0 NotSafe, 1 Safe, 2 SwitchError); any other value
    /// is read as SwitchError.
    /// </summary>
    public class GetTOMSwitch : ModuleCommand
    {
        /// <summary>
        /// The switch position.
        /// </summary>
        public enum TomSwitchMode : byte
        {
            NotSafe = 0,
            Safe = 1,
            /// <summary>
            /// The switch could not be read (between positions or faulty).
            /// </summary>
            SwitchError = 2
        }

        public GetTOMSwitch(ICommunication sock) : base(sock, Codes.GetTOMSwitch, DefaultTimeoutMillisec)
        {
        }

        public TomSwitchMode SwitchMode { get; set; } = TomSwitchMode.SwitchError;

        protected override CommandReceiveAction WholePackage()
        {
            byte mode = ResponseReader().ReadByte();
            SwitchMode = Enum.IsDefined(typeof(TomSwitchMode), mode) ? (TomSwitchMode)mode : TomSwitchMode.SwitchError;
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The highest hardware anti-alias filter frequency one module supports (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: u32 frequency in Hz.
    /// </summary>
    public class QueryAAFMax : ModuleCommand
    {
        public QueryAAFMax(ICommunication sock) : base(sock, Codes.QueryAAFMax, DefaultTimeoutMillisec)
        {
        }

        public uint AAFMax { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            AAFMax = ResponseReader().ReadUInt32();
            return CommandReceiveAction.Done;
        }
    }
}
