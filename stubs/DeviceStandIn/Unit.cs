// A stand-in for recorder hardware, not a recorder: the state and answers common to every
// stand-in unit (identity, modules, failure statuses).
using System;
using System.IO;
using RALMEDEX.DASLib.Command;

namespace DeviceStandIn
{
    /// <summary>
    /// A failure status the unit answers a request with.
    /// </summary>
    public class UnitException : Exception
    {
        public UnitException(CommandPacketBase.CommandStatus status, string message) : base(message)
        {
            Status = status;
        }

        public CommandPacketBase.CommandStatus Status { get; }
    }

    /// <summary>
    /// One stand-in unit: what it reports itself to be, and the answers of its family.
    /// </summary>
    public abstract class Unit
    {
        /// <summary>
        /// One module of the unit.
        /// </summary>
        public class Module
        {
            public string SerialNumber;
            public byte NumberOfChannels = 3;
            public byte ModuleType;
            public ulong StorageBytes = 64UL << 20;
        }

        public QueryIdentity.Families Family { get; protected set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; } = "1.0.0";

        public byte ProtocolVersion { get; set; } = 200;

        public ulong StorageBytes { get; set; } = 256UL << 20;

        public Module[] Modules { get; set; } = new Module[0];

        /// <summary>
        /// While true the unit reads requests and answers none, like a unit that hangs.
        /// </summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Answers one request; null for no answer. streamOut sends raw stream bytes.
        /// </summary>
        public ResponsePacket Answer(CommandPacketBase request, Action<byte[]> streamOut)
        {
            if (Silent)
            {
                return null;
            }
            ResponsePacket response = new ResponsePacket();
            MemoryStream answer = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(answer);
            try
            {
                lock (this)
                {
                    if (request.Code == QueryIdentity.Code)
                    {
                        WriteIdentity(writer);
                    }
                    else
                    {
                        Handle(request, new BinaryReader(new MemoryStream(request.Parameter)), writer, streamOut);
                    }
                }
            }
            catch (UnitException ex)
            {
                response.Status = ex.Status;
                answer.SetLength(0);
            }
            writer.Flush();
            response.Parameter = answer.ToArray();
            return response;
        }

        /// <summary>
        /// Answers one request of the unit's family, writing the response parameters.
        /// </summary>
        protected abstract void Handle(CommandPacketBase request, BinaryReader parameters, BinaryWriter answer, Action<byte[]> streamOut);

        private void WriteIdentity(BinaryWriter writer)
        {
            writer.Write((byte)Family);
            AttributeValue.WriteString(writer, Model);
            AttributeValue.WriteString(writer, SerialNumber);
            AttributeValue.WriteString(writer, FirmwareVersion);
            writer.Write(ProtocolVersion);
            writer.Write(StorageBytes);
            writer.Write((ushort)Modules.Length);
            foreach (Module module in Modules)
            {
                AttributeValue.WriteString(writer, module.SerialNumber);
                AttributeValue.WriteString(writer, FirmwareVersion);
                writer.Write(module.NumberOfChannels);
                writer.Write(module.ModuleType);
                writer.Write(module.StorageBytes);
            }
        }

        /// <summary>
        /// The deterministic waveform a recording holds: a sine per channel whose amplitude
        /// grows with the channel number.
        /// </summary>
        public static short Sample(int channel, ulong sample)
        {
            return (short)Math.Round((1000 + 500 * channel) * Math.Sin(2 * Math.PI * sample / 100.0));
        }

        protected static UnitException Refuse(string why)
        {
            return new UnitException(CommandPacketBase.CommandStatus.InvalidState, why);
        }
    }
}
