using System;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// Sets the recorder's clock. Request: i64 the time in UTC, as 100 ns ticks since
    /// 0001-01-01 (DateTime.Ticks); a time of unspecified kind is taken as local. Response: none.
    /// </summary>
    public class SetBaseSystemTime : CommandBase
    {
        public SetBaseSystemTime(ICommunication sock) : base(sock, (ushort)Codes.SetBaseSystemTime, DefaultTimeoutMillisec)
        {
        }

        public DateTime SystemTime { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(SystemTime.ToUniversalTime().Ticks);
        }
    }

    /// <summary>
    /// Reads the recorder's clock. Request: none. Response: i64 the time in UTC, as 100 ns ticks
    /// since 0001-01-01 (DateTime.Ticks). SystemTime holds it as local time.
    /// </summary>
    public class QueryBaseSystemTime : CommandBase
    {
        public QueryBaseSystemTime(ICommunication sock) : base(sock, (ushort)Codes.QueryBaseSystemTime, DefaultTimeoutMillisec)
        {
        }

        public DateTime SystemTime { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            SystemTime = new DateTime(ResponseReader().ReadInt64(), DateTimeKind.Utc).ToLocalTime();
            return CommandReceiveAction.Done;
        }
    }
}
