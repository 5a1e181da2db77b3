using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// The supply voltage each module of the rack sees (device id: unused, 0).
    /// Request: no parameters.
    /// Response: u16 module count, then per module (in module index order) f64 input voltage
    /// in volts.
    /// </summary>
    public class QueryModules : CommandBase
    {
        public QueryModules(ICommunication sock) : base(sock, (ushort)Codes.QueryModules, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The input voltage of each module in volts, indexed by module index.
        /// </summary>
        public double[] ModuleInputPowers { get; set; } = new double[0];

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            ModuleInputPowers = new double[reader.ReadUInt16()];
            for (int i = 0; i < ModuleInputPowers.Length; i++)
            {
                ModuleInputPowers[i] = reader.ReadDouble();
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Starts erasing as much of the rack's recording flash as a recording of the given length
    /// needs (device id: unused, 0). The rack answers at once and erases on; QueryFlashClear
    /// tells when it is done.
    /// Request: f64 sample rate Hz, f64 recording time in seconds (pre- plus post-trigger).
    /// Response: no parameters.
    /// </summary>
    public class RackFlashClear : CommandBase
    {
        public RackFlashClear(ICommunication sock) : base(sock, (ushort)Codes.RackFlashClear, DefaultTimeoutMillisec)
        {
        }

        public double SampleRate { get; set; }

        public double RecordingTime { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(SampleRate);
            writer.Write(RecordingTime);
        }
    }

    /// <summary>
    /// Whether the flash erase RackFlashClear started has finished (device id: unused, 0).
    /// Request: no parameters.
    /// Response: u8 done (1: no erase is running).
    /// </summary>
    public class QueryFlashClear : CommandBase
    {
        public QueryFlashClear(ICommunication sock) : base(sock, (ushort)Codes.QueryFlashClear, DefaultTimeoutMillisec)
        {
        }

        public bool Done { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            Done = ResponseReader().ReadBoolean();
            return CommandReceiveAction.Done;
        }
    }
}
