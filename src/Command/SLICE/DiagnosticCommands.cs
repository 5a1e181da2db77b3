using System;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    // Diagnostic commands. Device ids: 0 is the base (it answers for the whole stack, channels
    // given by stack channel number, from zero across every module); 1 and up are the stacked
    // modules in order. Lists travel as a u16 count followed by the elements. A "present" byte
    // of 0 marks a channel without a result (the value bytes that follow are then 0).

    #region Preparing

    /// <summary>
    /// Puts the recorder into diagnostics with the current arm attributes (sample rate,
    /// anti-alias filter, ranges): channels powered, excitation on, ready to measure.
    /// Request: none. Response: none.
    /// </summary>
    public class PrepareForDiagnostics : CommandBase
    {
        public PrepareForDiagnostics(ICommunication sock) : base(sock, (ushort)Codes.PrepareForDiagnostics, DefaultTimeoutMillisec)
        {
        }
    }

    #endregion

    #region Single readings

    /// <summary>
    /// Measures one diagnostic point of a bridge module: the excitation of one of its channels.
    /// Sent to the module (DeviceID). Request: u8 diagnostic channel (BridgeDiagnosticChannelList).
    /// Response: f32 reading in volts.
    /// </summary>
    public class MeasureBridgeDiagnosticChannel : CommandBase
    {
        /// <summary>
        /// The diagnostic points of a bridge module: the excitation of module channel 0, 1, 2.
        /// </summary>
        public enum BridgeDiagnosticChannelList : byte
        {
            Excitation = 0,
            Excitation2 = 1,
            Excitation3 = 2
        }

        public MeasureBridgeDiagnosticChannel(ICommunication sock) : base(sock, (ushort)Codes.MeasureBridgeDiagnosticChannel, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The module measured (1 = the first stacked module).
        /// </summary>
        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public BridgeDiagnosticChannelList Channel { get; set; }

        /// <summary>
        /// The reading, in volts.
        /// </summary>
        public float Measurement { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((byte)Channel);
        }

        protected override CommandReceiveAction WholePackage()
        {
            Measurement = ResponseReader().ReadSingle();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Measures one diagnostic point of an IEPE module: the constant-current supply voltage.
    /// Sent to the module (DeviceID). Request: u8 diagnostic field (IEPEDiagnosticChannelList).
    /// Response: f64 reading in volts.
    /// </summary>
    public class MeasureIEPEDiagnosticChannel : CommandBase
    {
        /// <summary>
        /// The diagnostic points of an IEPE module.
        /// </summary>
        public enum IEPEDiagnosticChannelList : byte
        {
            Voltage = 0
        }

        public MeasureIEPEDiagnosticChannel(ICommunication sock) : base(sock, (ushort)Codes.MeasureIEPEDiagnosticChannel, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The module measured (1 = the first stacked module).
        /// </summary>
        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public IEPEDiagnosticChannelList DiagnosticField { get; set; }

        /// <summary>
        /// The reading, in volts.
        /// </summary>
        public double Measurement { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((byte)DiagnosticField);
        }

        protected override CommandReceiveAction WholePackage()
        {
            Measurement = ResponseReader().ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Measures one diagnostic point of the base: its supply input, its backup battery or its
    /// temperature. Sent to the base (DeviceGroup 0, DeviceID 0). Request: u8 diagnostic channel
    /// (BaseDiagnosticChannelList). Response: f64 reading: volts, or degrees Celsius for the
    /// temperature.
    /// </summary>
    public class MeasureBaseDiagnosticChannel : CommandBase
    {
        /// <summary>
        /// The diagnostic points of the base; names for one point share one value.
        /// </summary>
        public enum BaseDiagnosticChannelList : byte
        {
            MainInput = 0,
            External = MainInput,
            BackupBattery = 1,
            Backup = BackupBattery,
            Temperature = 2
        }

        public MeasureBaseDiagnosticChannel(ICommunication sock) : base(sock, (ushort)Codes.MeasureBaseDiagnosticChannel, DefaultTimeoutMillisec)
        {
        }

        public int DeviceGroup
        {
            get { return command.DeviceGroup; }
            set { command.DeviceGroup = Convert.ToByte(value); }
        }

        public int DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = Convert.ToByte(value); }
        }

        public BaseDiagnosticChannelList Channel { get; set; }

        /// <summary>
        /// The reading: volts, or degrees Celsius for the temperature.
        /// </summary>
        public double Measurement { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((byte)Channel);
        }

        protected override CommandReceiveAction WholePackage()
        {
            Measurement = ResponseReader().ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    #endregion

    #region Offsets

    /// <summary>
    /// Measures the offset of the listed stack channels. Sent to the base (DeviceID 0).
    /// Request: u16 channel count (NumberOfChannels), then that many u8 stack channel numbers.
    /// Response: u16 count, then one f64 offset in millivolts per listed channel, in list order.
    /// </summary>
    public class MeasureStackChannelOffset : CommandBase
    {
        public MeasureStackChannelOffset(ICommunication sock) : base(sock, (ushort)Codes.MeasureStackChannelOffset, DefaultTimeoutMillisec)
        {
        }

        public int DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = Convert.ToByte(value); }
        }

        /// <summary>
        /// How many channels of ChannelList are measured.
        /// </summary>
        public byte NumberOfChannels { get; set; }

        public byte[] ChannelList { get; set; }

        /// <summary>
        /// The offsets in millivolts, in the order of ChannelList.
        /// </summary>
        public double[] MeasuredOffset { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            DiagnosticLists.CheckLength("ChannelList", ChannelList, NumberOfChannels);
            writer.Write((ushort)NumberOfChannels);
            writer.Write(ChannelList, 0, NumberOfChannels);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            MeasuredOffset = new double[reader.ReadUInt16()];
            for (int i = 0; i < MeasuredOffset.Length; i++)
            {
                MeasuredOffset[i] = reader.ReadDouble();
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Zeroes the listed stack channels: the recorder trims each channel's offset until its
    /// reading lies within the tolerance of the target, which can take long. Sent to the base
    /// (DeviceID 0). Request: u16 channel count, then per channel: u8 stack channel number, i16
    /// target in ADC counts, u16 tolerance in ADC counts. Response: none.
    /// </summary>
    public class OffsetChannel : CommandBase
    {
        public OffsetChannel(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.OffsetChannel, timeoutMillisec)
        {
        }

        public int DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = Convert.ToByte(value); }
        }

        public byte[] StackChannelList { get; set; }

        /// <summary>
        /// The reading each channel is zeroed to, in ADC counts.
        /// </summary>
        public short[] ZeroTarget { get; set; }

        /// <summary>
        /// How far each channel's reading may stay from its target, in ADC counts.
        /// </summary>
        public ushort[] TargetTolerance { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            int count = DiagnosticLists.Count("StackChannelList", StackChannelList);
            DiagnosticLists.CheckLength("ZeroTarget", ZeroTarget, count);
            DiagnosticLists.CheckLength("TargetTolerance", TargetTolerance, count);
            writer.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                writer.Write(StackChannelList[i]);
                writer.Write(ZeroTarget[i]);
                writer.Write(TargetTolerance[i]);
            }
        }
    }

    /// <summary>
    /// Averages the given number of samples on every stack channel. Sent to the base
    /// (DeviceID 0). Request: u32 samples to average. Response: u16 channel count, then one i16
    /// average in ADC counts per stack channel, indexed by stack channel number.
    /// </summary>
    public class RetrieveSampleAverage : CommandBase
    {
        public RetrieveSampleAverage(ICommunication sock) : base(sock, (ushort)Codes.RetrieveSampleAverage, DefaultTimeoutMillisec)
        {
        }

        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        /// <summary>
        /// How many samples each average takes.
        /// </summary>
        public int Samples { get; set; }

        /// <summary>
        /// The averages in ADC counts, indexed by stack channel number.
        /// </summary>
        public short[] _data { get; set; }

        /// <summary>
        /// The average of one stack channel; null when the reply holds none for it.
        /// </summary>
        public short? GetChannelData(int channel)
        {
            if (_data == null || channel < 0 || channel >= _data.Length)
            {
                return null;
            }
            return _data[channel];
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            if (Samples < 1)
            {
                throw new InvalidOperationException("RetrieveSampleAverage: Samples must be at least 1.");
            }
            writer.Write((uint)Samples);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            _data = new short[reader.ReadUInt16()];
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] = reader.ReadInt16();
            }
            return CommandReceiveAction.Done;
        }
    }

    #endregion

    #region Channel checks

    /// <summary>
    /// Measures the noise of the listed stack channels: the standard deviation of their readings
    /// over a short window. Sent to the base (DeviceID 0). Request: u16 channel count, then per
    /// channel: u8 stack channel number, u8 use gain of one (1: measured at gain 1, 0: at the
    /// configured gain). Response: u16 count, then one f32 standard deviation in ADC counts per
    /// listed channel, in list order.
    /// </summary>
    public class MeasureChannelNoiseStatistic : CommandBase
    {
        public MeasureChannelNoiseStatistic(ICommunication sock) : base(sock, (ushort)Codes.MeasureChannelNoiseStatistic, DefaultTimeoutMillisec)
        {
        }

        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public byte[] ChannelList { get; set; }

        public bool[] UseGainOfOne { get; set; }

        /// <summary>
        /// The standard deviations in ADC counts, in the order of ChannelList.
        /// </summary>
        public float[] StandardDeviation { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            int count = DiagnosticLists.Count("ChannelList", ChannelList);
            DiagnosticLists.CheckLength("UseGainOfOne", UseGainOfOne, count);
            writer.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                writer.Write(ChannelList[i]);
                writer.Write(UseGainOfOne[i]);
            }
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            StandardDeviation = new float[reader.ReadUInt16()];
            for (int i = 0; i < StandardDeviation.Length; i++)
            {
                StandardDeviation[i] = reader.ReadSingle();
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// A check run on the listed stack channels that reports, per channel, the level measured
    /// against the level expected. Sent to the base (DeviceID 0). Request: u16 channel count,
    /// then that many u8 stack channel numbers. Response: u16 count, then per listed channel in
    /// list order: u8 present, f64 measured millivolts, f64 target millivolts.
    /// </summary>
    public abstract class ChannelCheckResults : CommandBase
    {
        protected ChannelCheckResults(ICommunication sock, Codes code) : base(sock, (ushort)code, DefaultTimeoutMillisec)
        {
        }

        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public byte[] StackChannelList { get; set; }

        /// <summary>
        /// The measured levels in millivolts, in list order; null where there is no result.
        /// </summary>
        protected double?[] Measured { get; private set; }

        /// <summary>
        /// The expected levels in millivolts, in list order; null where there is no result.
        /// </summary>
        protected double?[] Target { get; private set; }

        /// <summary>
        /// The status of the last answer as a number; -1 before an answer came.
        /// </summary>
        public int ResponseStatus
        {
            get { return response == null ? -1 : (int)response.Status; }
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            DiagnosticLists.WriteChannels(writer, "StackChannelList", StackChannelList);
        }

        protected override CommandReceiveAction WholePackage()
        {
            double?[] measured;
            double?[] target;
            DiagnosticLists.ReadPairs(ResponseReader(), out measured, out target);
            Measured = measured;
            Target = target;
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Applies the shunt to the listed stack channels: the levels are the deflection each
    /// showed and the deflection expected (layout of ChannelCheckResults). Status 183 (0xB7,
    /// ShuntDacBaseInputOverflow): the shunt check failed on the channels.
    /// </summary>
    public class QueryChannelShuntResults : ChannelCheckResults
    {
        public QueryChannelShuntResults(ICommunication sock) : base(sock, Codes.QueryChannelShuntResults)
        {
        }

        public double?[] ActualDeflectionMV => Measured;

        public double?[] TargetDeflectionMV => Target;
    }

    /// <summary>
    /// Applies the internal calibration signal to the listed stack channels: the levels are
    /// the level each showed and the level expected (layout of ChannelCheckResults). Status
    /// 192 (0xC0, CalDacBaseInputOverflow): the calibration signal check failed on the channels.
    /// </summary>
    public class QueryChannelCalSignalResults : ChannelCheckResults
    {
        public QueryChannelCalSignalResults(ICommunication sock) : base(sock, Codes.QueryChannelCalSignalResults)
        {
        }

        public double?[] ActualMV => Measured;

        public double?[] TargetMV => Target;
    }

    /// <summary>
    /// Measures the bridge resistance of the listed stack channels. Sent to the base
    /// (DeviceID 0). Request: u16 channel count, then that many u8 stack channel numbers.
    /// Response: u16 count, then per listed channel in list order: u8 present, f64 resistance in
    /// ohms.
    /// </summary>
    public class MeasureStackChannelBridgeResistance : CommandBase
    {
        public MeasureStackChannelBridgeResistance(ICommunication sock) : base(sock, (ushort)Codes.MeasureStackChannelBridgeResistance, DefaultTimeoutMillisec)
        {
        }

        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public byte[] StackChannelList { get; set; }

        /// <summary>
        /// The resistances in ohms, in list order; null where none could be measured.
        /// </summary>
        public double?[] MeasuredBridgeResistanceOhms { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            DiagnosticLists.WriteChannels(writer, "StackChannelList", StackChannelList);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            MeasuredBridgeResistanceOhms = new double?[reader.ReadUInt16()];
            for (int i = 0; i < MeasuredBridgeResistanceOhms.Length; i++)
            {
                MeasuredBridgeResistanceOhms[i] = DiagnosticLists.ReadOptional(reader);
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Inserts a known voltage into the listed stack channels and reports the gain each showed
    /// against the gain expected. Sent to the base (DeviceID 0). Request: u16 channel count, then
    /// that many u8 stack channel numbers. Response: u16 count, then per listed channel in list
    /// order: f64 measured gain, f64 expected gain.
    /// </summary>
    public class QueryVoltageInsertaionResult_SLICE2 : CommandBase
    {
        public QueryVoltageInsertaionResult_SLICE2(ICommunication sock) : base(sock, (ushort)Codes.QueryVoltageInsertaionResult_SLICE2, DefaultTimeoutMillisec)
        {
        }

        public int DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = Convert.ToByte(value); }
        }

        public byte[] StackChannelList { get; set; }

        /// <summary>
        /// The measured gains, in list order.
        /// </summary>
        public double[] ActualGain { get; set; }

        /// <summary>
        /// The expected gains, in list order.
        /// </summary>
        public double[] ExpectedGain { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            DiagnosticLists.WriteChannels(writer, "StackChannelList", StackChannelList);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            int count = reader.ReadUInt16();
            ActualGain = new double[count];
            ExpectedGain = new double[count];
            for (int i = 0; i < count; i++)
            {
                ActualGain[i] = reader.ReadDouble();
                ExpectedGain[i] = reader.ReadDouble();
            }
            return CommandReceiveAction.Done;
        }
    }

    #endregion

    /// <summary>
    /// The channel lists and per-channel results the diagnostic commands share.
    /// </summary>
    internal static class DiagnosticLists
    {
        /// <summary>
        /// The length of a list that must be given.
        /// </summary>
        internal static int Count(string name, Array list)
        {
            if (list == null)
            {
                throw new InvalidOperationException(name + " must be set.");
            }
            if (list.Length > ushort.MaxValue)
            {
                throw new InvalidOperationException(name + " holds more than " + ushort.MaxValue + " channels.");
            }
            return list.Length;
        }

        /// <summary>
        /// Checks that a list holds at least the given number of elements.
        /// </summary>
        internal static void CheckLength(string name, Array list, int count)
        {
            if (list == null || list.Length < count)
            {
                throw new InvalidOperationException(name + " must hold " + count + " values.");
            }
        }

        /// <summary>
        /// Writes u16 count, then the u8 channel numbers.
        /// </summary>
        internal static void WriteChannels(BinaryWriter writer, string name, byte[] channels)
        {
            writer.Write((ushort)Count(name, channels));
            writer.Write(channels);
        }

        /// <summary>
        /// Reads u8 present, f64 value: null when not present.
        /// </summary>
        internal static double? ReadOptional(BinaryReader reader)
        {
            bool present = reader.ReadBoolean();
            double value = reader.ReadDouble();
            return present ? value : (double?)null;
        }

        /// <summary>
        /// Reads u16 count, then per channel: u8 present, f64 measured, f64 target.
        /// </summary>
        internal static void ReadPairs(BinaryReader reader, out double?[] actual, out double?[] target)
        {
            int count = reader.ReadUInt16();
            actual = new double?[count];
            target = new double?[count];
            for (int i = 0; i < count; i++)
            {
                bool present = reader.ReadBoolean();
                double measured = reader.ReadDouble();
                double expected = reader.ReadDouble();
                actual[i] = present ? measured : (double?)null;
                target[i] = present ? expected : (double?)null;
            }
        }
    }
}
