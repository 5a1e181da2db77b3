using RALMEDEX.DASLib.Command;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// What a command needs of the recorder it is sent to.
    /// </summary>
    public interface ICommunication
    {
        string SerialNumber { get; set; }

        string ConnectString { get; }

        bool IsCommandSupported(ProtocolLimited.Commands command);

        /// <summary>
        /// Sends the request and waits up to the timeout for its response; null when none came.
        /// </summary>
        ResponsePacket Transact(CommandPacketBase request, int timeoutMillisec);
    }
}
