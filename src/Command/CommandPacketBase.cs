using System;
using System.IO;
using System.Linq;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// One request on the wire: command code, device group and id, sequence number and the
    /// command's parameter bytes; the response packet adds its status.
    /// </summary>
    public class CommandPacketBase
    {
        /// <summary>
        /// The status a recorder answers with; names for one status share one value.
        /// </summary>
        public enum CommandStatus : ushort
        {
            Success = 0,
            NoError = Success,
            ACK_OK = Success,
            SUCCESS = Success,
            SUCCESS_BIT = Success,
            STATUS_SUCCESS = Success,
            Failure = 1,
            UnsupportedForLevelOfProtocol = 2,
            CommandNotSupported = 3,
            UnknownAttribute = 4,
            NoSlices = 5,
            STATUS_EXEC_SOFT_CTRLR_FAILED = 8,
            InvalidState = 9,
            ShuntDacBaseInputOverflow = 0xB7,
            CalDacBaseInputOverflow = 0xC0
        }

        /// <summary>
        /// Readable names of the statuses, indexed by value.
        /// </summary>
        public static string[] StatusLabels = Enumerable.Range(0, 256)
            .Select(i => Enum.GetName(typeof(CommandStatus), (ushort)i) ?? "Status 0x" + i.ToString("X2")).ToArray();

        public ushort Code { get; set; }

        public byte DeviceGroup { get; set; }

        public byte DeviceID { get; set; }

        public ushort Sequence { get; set; }

        public CommandStatus Status { get; set; }

        public byte[] Parameter { get; set; } = new byte[0];

        public int ParameterLength => Parameter.Length;

        /// <summary>
        /// The request frame: u16 code, u8 device group, u8 device id, u16 sequence, parameters.
        /// </summary>
        public virtual byte[] ToFrame()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Code);
            writer.Write(DeviceGroup);
            writer.Write(DeviceID);
            writer.Write(Sequence);
            writer.Write(Parameter);
            return stream.ToArray();
        }

        /// <summary>
        /// Reads a request frame back (the recorder's side).
        /// </summary>
        public static CommandPacketBase FromFrame(byte[] frame)
        {
            CommandPacketBase packet = new CommandPacketBase();
            packet.Code = BitConverter.ToUInt16(frame, 0);
            packet.DeviceGroup = frame[2];
            packet.DeviceID = frame[3];
            packet.Sequence = BitConverter.ToUInt16(frame, 4);
            packet.Parameter = new byte[frame.Length - 6];
            Array.Copy(frame, 6, packet.Parameter, 0, packet.Parameter.Length);
            return packet;
        }

        /// <summary>
        /// Reads a little-endian value of the parameter bytes at the offset.
        /// </summary>
        public void GetParameter<TValue>(int offset, ref TValue value)
        {
            object read;
            switch (Type.GetTypeCode(typeof(TValue)))
            {
                case TypeCode.Boolean: read = Parameter[offset] != 0; break;
                case TypeCode.Byte: read = Parameter[offset]; break;
                case TypeCode.SByte: read = (sbyte)Parameter[offset]; break;
                case TypeCode.UInt16: read = BitConverter.ToUInt16(Parameter, offset); break;
                case TypeCode.Int16: read = BitConverter.ToInt16(Parameter, offset); break;
                case TypeCode.UInt32: read = BitConverter.ToUInt32(Parameter, offset); break;
                case TypeCode.Int32: read = BitConverter.ToInt32(Parameter, offset); break;
                case TypeCode.UInt64: read = BitConverter.ToUInt64(Parameter, offset); break;
                case TypeCode.Int64: read = BitConverter.ToInt64(Parameter, offset); break;
                case TypeCode.Single: read = BitConverter.ToSingle(Parameter, offset); break;
                case TypeCode.Double: read = BitConverter.ToDouble(Parameter, offset); break;
                default: throw new NotSupportedException("GetParameter of " + typeof(TValue).Name);
            }
            value = (TValue)read;
        }
    }

    /// <summary>
    /// One response on the wire: u16 code, u16 sequence, u16 status, parameters.
    /// </summary>
    public class ResponsePacket : CommandPacketBase
    {
        public ResponsePacket()
        {
        }

        public ResponsePacket(byte[] frame)
        {
            Code = BitConverter.ToUInt16(frame, 0);
            Sequence = BitConverter.ToUInt16(frame, 2);
            Status = (CommandStatus)BitConverter.ToUInt16(frame, 4);
            Parameter = new byte[frame.Length - 6];
            Array.Copy(frame, 6, Parameter, 0, Parameter.Length);
        }

        public override byte[] ToFrame()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Code);
            writer.Write(Sequence);
            writer.Write((ushort)Status);
            writer.Write(Parameter);
            return stream.ToArray();
        }
    }
}
