using System.Collections.Generic;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// How many events the recorder holds. Request: none. Response: u16 count.
    /// </summary>
    public class QueryTotalEventCount : CommandBase
    {
        public QueryTotalEventCount(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryTotalEventCount(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryTotalEventCount, timeoutMillisec)
        {
        }

        public int Count { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            Count = ResponseReader().ReadUInt16();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The one-wire IDs found on a stack channel (0xFF: the battery). Request: u8 stack channel,
    /// u8 id type (IdTypes). Response: u16 count, then per ID u8 length and the ID's bytes.
    /// </summary>
    public class QueryOneWireID : CommandBase
    {
        /// <summary>
        /// Which IDs to read (the channel's IdType).
        /// </summary>
        public enum IdTypes : byte
        {
            All = 0,
            Bridge = 1,
            IEPE = 2
        }

        public QueryOneWireID(ICommunication sock) : base(sock, (ushort)Codes.QueryOneWireID, DefaultTimeoutMillisec)
        {
        }

        public byte StackChannel { get; set; }

        public IdTypes IdType { get; set; }

        public List<byte[]> IDs { get; set; } = new List<byte[]>();

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(StackChannel);
            writer.Write((byte)IdType);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            int count = reader.ReadUInt16();
            IDs = new List<byte[]>(count);
            for (int i = 0; i < count; i++)
            {
                IDs.Add(reader.ReadBytes(reader.ReadByte()));
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The sensor ID and sensor type of every stack channel, in channel order. Request: none.
    /// Response: u16 channel count, then per channel u8 type (0x02 IEPE), u8 ID length and the
    /// ID's bytes (length 0: no sensor ID).
    /// </summary>
    public class QueryStackSensorIDs : CommandBase
    {
        public QueryStackSensorIDs(ICommunication sock) : base(sock, (ushort)Codes.QueryStackSensorIDs, DefaultTimeoutMillisec)
        {
        }

        public byte[] Types { get; set; }

        public byte[][] IDs { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            int count = reader.ReadUInt16();
            Types = new byte[count];
            IDs = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                Types[i] = reader.ReadByte();
                IDs[i] = reader.ReadBytes(reader.ReadByte());
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The recorder's firmware version. Request: none. Response: string (u16 length, UTF-8).
    /// </summary>
    public class QueryFirmwareVersion : CommandBase
    {
        public QueryFirmwareVersion(ICommunication sock) : base(sock, (ushort)Codes.QueryFirmwareVersion, DefaultTimeoutMillisec)
        {
        }

        public string Version { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            Version = AttributeValue.ReadString(ResponseReader());
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The recorder's serial number. Request: none. Response: string (u16 length, UTF-8).
    /// </summary>
    public class QuerySerialNumber : CommandBase
    {
        public QuerySerialNumber(ICommunication sock) : base(sock, (ushort)Codes.QuerySerialNumber, DefaultTimeoutMillisec)
        {
        }

        public string SerialNumber { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            SerialNumber = AttributeValue.ReadString(ResponseReader());
            return CommandReceiveAction.Done;
        }
    }
}
