using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// Starts erasing the sample flash; the recorder answers at once and erases in the
    /// background (QueryFlashEraseStatus follows it). Request: none. Response: none.
    /// </summary>
    public class BeginFlashErase : CommandBase
    {
        public BeginFlashErase(ICommunication sock) : base(sock, (ushort)Codes.BeginFlashErase, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// How far a flash erase has come. Request: none. Response: f32 percent complete (0 to 100,
    /// 100 when done or when no erase was started), u16 last error
    /// (CommandPacketBase.CommandStatus, Success while no error).
    /// </summary>
    public class QueryFlashEraseStatus : CommandBase
    {
        public QueryFlashEraseStatus(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryFlashEraseStatus, timeoutMillisec)
        {
        }

        public float PercentComplete { get; set; }

        public CommandPacketBase.CommandStatus LastError { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            PercentComplete = reader.ReadSingle();
            LastError = (CommandPacketBase.CommandStatus)reader.ReadUInt16();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Runs the flash self test over BlocksToTest 512-byte blocks and answers when it is done;
    /// the timestamp of block n is then readable with ReadArbitraryFlash at (827396 + n) * 512:
    /// a u64 count of 100 ns ticks whose 8 bytes (in the order ByteConvertor.Convert reads)
    /// stand at the odd offsets 1, 3, ... 15 of the block.
    /// Request: u32 blocks to test. Response: none.
    /// </summary>
    public class SelfTestFlash : CommandBase
    {
        public SelfTestFlash(ICommunication sock) : base(sock, (ushort)Codes.SelfTestFlash, DefaultTimeoutMillisec)
        {
        }

        public uint BlocksToTest { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(BlocksToTest);
        }
    }

    /// <summary>
    /// Reads raw bytes of the sample flash. Request: u64 byte address, u32 length. Response: u32
    /// count, count bytes (count = length unless the flash ends first).
    /// </summary>
    public class ReadArbitraryFlash : CommandBase
    {
        public ReadArbitraryFlash(ICommunication sock) : base(sock, (ushort)Codes.ReadArbitraryFlash, DefaultTimeoutMillisec)
        {
        }

        public ulong Address { get; set; }

        public int Length { get; set; }

        public byte[] Data { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Address);
            writer.Write((uint)Length);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Data = reader.ReadBytes((int)reader.ReadUInt32());
            return CommandReceiveAction.Done;
        }
    }
}
