/*
 * Asks a recorder for its identity and parses the reply into properties. The request carries no
 * parameters; after CommandBase.SyncExecute gets a success status, WholePackage reads the response
 * in one fixed order: a family byte, three length-prefixed strings, a protocol byte, a u64 storage
 * size, then a u16 count of module records. The properties stay unset until such a call succeeds.
 */
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// Asks a recorder of any family what it is: family, model, serial, firmware, protocol
    /// level, storage and modules. The one code every family answers.
    /// </summary>
    public class QueryIdentity : CommandBase
    {
        public const ushort Code = 0x0001;

        /// <summary>
        /// The recorder families.
        /// </summary>
        public enum Families : byte
        {
            SLICE = 1,
            TDAS = 2,
            Ribeye = 3,
            SLICEDB = 4
        }

        /// <summary>
        /// One module as the recorder reports it.
        /// </summary>
        public class ModuleIdentity
        {
            public string SerialNumber;
            public string FirmwareVersion;
            public byte NumberOfChannels;
            public byte ModuleType;
            public ulong StorageBytes;
        }

        /// <summary>
        /// The command uses the 5000 ms default wait and cannot be given another.
        /// </summary>
        public QueryIdentity(ICommunication sock) : base(sock, Code, DefaultTimeoutMillisec)
        {
        }

        public Families Family { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        public byte ProtocolVersion { get; set; }

        public ulong StorageBytes { get; set; }

        public ModuleIdentity[] Modules { get; set; }

        /// <summary>
        /// Every field must be read in wire order, because nothing in the bytes marks where one
        /// field ends except the string lengths.
        /// </summary>
        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            // A byte that matches no listed family still becomes a Families value, one without a
            // name.
            Family = (Families)reader.ReadByte();
            Model = AttributeValue.ReadString(reader);
            SerialNumber = AttributeValue.ReadString(reader);
            FirmwareVersion = AttributeValue.ReadString(reader);
            ProtocolVersion = reader.ReadByte();
            StorageBytes = reader.ReadUInt64();
            // A count of 0 yields an empty array, not null; the u16 count limits a recorder to
            // 65535 modules.
            Modules = new ModuleIdentity[reader.ReadUInt16()];
            for (int i = 0; i < Modules.Length; i++)
            {
                // Each record is two strings, two bytes and a u64; a serial of "AB" and firmware
                // of "1.0" take 2+2+2+3+1+1+8 = 19 bytes.
                Modules[i] = new ModuleIdentity
                {
                    SerialNumber = AttributeValue.ReadString(reader),
                    FirmwareVersion = AttributeValue.ReadString(reader),
                    NumberOfChannels = reader.ReadByte(),
                    ModuleType = reader.ReadByte(),
                    StorageBytes = reader.ReadUInt64()
                };
            }
            return CommandReceiveAction.Done;
        }
    }
}
