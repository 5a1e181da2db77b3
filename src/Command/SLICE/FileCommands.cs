using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// Reads a byte range of a device file: 0 the configuration, 1 the event configuration, 4
    /// the user attributes. Request: u16 file id, u32 first byte, u32 last byte (inclusive).
    /// Response: u32 the most bytes one file request may carry, u32 count, count bytes: the
    /// bytes the file holds in the range, fewer (or none) where the file ends first.
    /// </summary>
    public class QueryFileData : CommandBase
    {
        public QueryFileData(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryFileData(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryFileData, timeoutMillisec)
        {
        }

        public ushort FileID { get; set; }

        public uint StartByteCount { get; set; }

        /// <summary>
        /// The last byte to read (inclusive).
        /// </summary>
        public uint EndByteCount { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// The most bytes one request may read or write, as the recorder last reported it.
        /// </summary>
        public uint MaximumFileStreamBytes { get; set; } = FileTransfer.DefaultMaximumBytes;

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(FileID);
            writer.Write(StartByteCount);
            writer.Write(EndByteCount);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            MaximumFileStreamBytes = FileTransfer.Limit(reader.ReadUInt32(), MaximumFileStreamBytes);
            Data = reader.ReadBytes((int)reader.ReadUInt32());
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Writes bytes into a device file (0 the configuration, 1 the event configuration, 4 the
    /// user attributes) from a byte offset on; the file grows as needed. Request: u16 file id,
    /// u32 first byte, u32 count, count bytes. Response: u32 the most bytes one file request may
    /// carry.
    /// </summary>
    public class SetFileData : CommandBase
    {
        public SetFileData(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.SetFileData, timeoutMillisec)
        {
        }

        public ushort FileID { get; set; }

        public uint StartByteCount { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// The most bytes one request may read or write, as the recorder last reported it.
        /// </summary>
        public uint MaximumFileStreamBytes { get; set; } = FileTransfer.DefaultMaximumBytes;

        protected override void WriteParameters(BinaryWriter writer)
        {
            byte[] data = Data ?? new byte[0];
            writer.Write(FileID);
            writer.Write(StartByteCount);
            writer.Write((uint)data.Length);
            writer.Write(data);
        }

        protected override CommandReceiveAction WholePackage()
        {
            MaximumFileStreamBytes = FileTransfer.Limit(ResponseReader().ReadUInt32(), MaximumFileStreamBytes);
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The chunk size of file transfers.
    /// </summary>
    internal static class FileTransfer
    {
        /// <summary>
        /// The chunk size assumed until the recorder reports its own.
        /// </summary>
        public const uint DefaultMaximumBytes = 1024;

        /// <summary>
        /// The reported chunk size; a report of 0 keeps the one known, since callers step
        /// through files by it.
        /// </summary>
        public static uint Limit(uint reported, uint known)
        {
            return reported == 0 ? known : reported;
        }
    }
}
