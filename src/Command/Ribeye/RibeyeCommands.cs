using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.Ribeye
{
    /// <summary>
    /// The Ribeye command codes.
    /// </summary>
    public enum Codes : ushort
    {
        QueryNumberOfLEDs = 0x0300,
        QueryCurrentPositions,
        PrepareForDataCollection,
        Arm,
        Disarm,
        Trigger,
        QueryArmAndTriggerStatus,
        QueryDataAvailable,
        DownloadTestData
    }

    /// <summary>
    /// How many LEDs the unit tracks; each gives three channels (x, y, z).
    /// </summary>
    public class QueryNumberOfLEDs : CommandBase
    {
        public QueryNumberOfLEDs(ICommunication sock) : base(sock, (ushort)Codes.QueryNumberOfLEDs, DefaultTimeoutMillisec)
        {
        }

        public int NumberOfLEDs { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            NumberOfLEDs = ResponseReader().ReadUInt16();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The current position of every channel; null where an LED is not seen.
    /// </summary>
    public class QueryCurrentPositions : CommandBase
    {
        public QueryCurrentPositions(ICommunication sock) : base(sock, (ushort)Codes.QueryCurrentPositions, DefaultTimeoutMillisec)
        {
        }

        public double?[] Positions { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Positions = new double?[reader.ReadUInt16()];
            for (int i = 0; i < Positions.Length; i++)
            {
                bool seen = reader.ReadBoolean();
                double position = reader.ReadDouble();
                Positions[i] = seen ? position : (double?)null;
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Readies the unit to record.
    /// </summary>
    public class PrepareForDataCollection : CommandBase
    {
        public PrepareForDataCollection(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.PrepareForDataCollection, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Arms the unit: it records TStopMS in all (0: until TPostMS after the trigger).
    /// </summary>
    public class Arm : CommandBase
    {
        public Arm(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.Arm, timeoutMillisec)
        {
        }

        public uint TStopMS { get; set; }

        public uint TPostMS { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(TStopMS);
            writer.Write(TPostMS);
        }
    }

    /// <summary>
    /// Disarms the unit.
    /// </summary>
    public class Disarm : CommandBase
    {
        public Disarm(ICommunication sock) : base(sock, (ushort)Codes.Disarm, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Triggers the armed unit.
    /// </summary>
    public class Trigger : CommandBase
    {
        public Trigger(ICommunication sock) : base(sock, (ushort)Codes.Trigger, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// The unit's arm, record and trigger state.
    /// </summary>
    public class QueryArmAndTriggerStatus : CommandBase
    {
        public QueryArmAndTriggerStatus(ICommunication sock) : base(sock, (ushort)Codes.QueryArmAndTriggerStatus, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// How long to wait for the answer, in milliseconds.
        /// </summary>
        public int IO_Timeout
        {
            get { return timeoutMillisec; }
            set { timeoutMillisec = value; }
        }

        public bool IsArmed { get; set; }

        public bool IsRecording { get; set; }

        public bool IsTriggered { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            IsArmed = reader.ReadBoolean();
            IsRecording = reader.ReadBoolean();
            IsTriggered = reader.ReadBoolean();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The lengths of the recording the unit holds.
    /// </summary>
    public class QueryDataAvailable : CommandBase
    {
        public QueryDataAvailable(ICommunication sock) : base(sock, (ushort)Codes.QueryDataAvailable, DefaultTimeoutMillisec)
        {
        }

        public double TotalMS { get; set; }

        public double PreTriggerMS { get; set; }

        public double PostTriggerMS { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            TotalMS = reader.ReadDouble();
            PreTriggerMS = reader.ReadDouble();
            PostTriggerMS = reader.ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Reads Count samples of one channel from FirstSample on.
    /// </summary>
    public class DownloadTestData : CommandBase
    {
        public DownloadTestData(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.DownloadTestData, timeoutMillisec)
        {
        }

        public byte Channel { get; set; }

        public ulong FirstSample { get; set; }

        public uint Count { get; set; }

        public short[] Data { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Channel);
            writer.Write(FirstSample);
            writer.Write(Count);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Data = new short[reader.ReadUInt32()];
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = reader.ReadInt16();
            }
            return CommandReceiveAction.Done;
        }
    }
}
