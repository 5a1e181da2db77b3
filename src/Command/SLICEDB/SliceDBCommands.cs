using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICEDB
{
    /// <summary>
    /// The SLICE DB command codes.
    /// </summary>
    public enum Codes : ushort
    {
        QueryBatteryVoltageMV = 0x0400,
        QueryV1VoltageMV,
        SetPostTriggerSec,
        SetRecordingMode
    }

    /// <summary>
    /// The battery voltage. Request: none. Response: f64 millivolts.
    /// </summary>
    public class QueryBatteryVoltageMV : CommandBase
    {
        public QueryBatteryVoltageMV(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryBatteryVoltageMV(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryBatteryVoltageMV, timeoutMillisec)
        {
        }

        public double BatteryVoltageMV { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BatteryVoltageMV = ResponseReader().ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The input (V1) voltage. Request: none. Response: f64 millivolts.
    /// </summary>
    public class QueryV1VoltageMV : CommandBase
    {
        public QueryV1VoltageMV(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryV1VoltageMV(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryV1VoltageMV, timeoutMillisec)
        {
        }

        public double V1VoltageMV { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            V1VoltageMV = ResponseReader().ReadDouble();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Sets how long the unit records after the trigger. Request: f32 seconds. Response: none.
    /// </summary>
    public class SetPostTriggerSec : CommandBase
    {
        public SetPostTriggerSec(ICommunication sock) : base(sock, (ushort)Codes.SetPostTriggerSec, DefaultTimeoutMillisec)
        {
        }

        public float Value { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Value);
        }
    }

    /// <summary>
    /// Sets the recording mode. Request: u8 RecordingMode. Response: none.
    /// </summary>
    public class SetRecordingMode : CommandBase
    {
        public SetRecordingMode(ICommunication sock) : base(sock, (ushort)Codes.SetRecordingMode, DefaultTimeoutMillisec)
        {
        }

        public byte Value { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Value);
        }
    }
}
