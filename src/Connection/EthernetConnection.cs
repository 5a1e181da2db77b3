/*
 * Opens a TCP connection for FrameConnection from a "host:port" string and closes it again;
 * framing and response matching run on the stream returned here.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// A recorder reached over TCP; the connect string is "host:port".
    /// </summary>
    public class EthernetConnection : FrameConnection
    {
        private TcpClient _client;

        protected override Stream Open(string connectString)
        {
            int colon = connectString.LastIndexOf(':');
            if (colon < 0)
            {
                throw new ArgumentException("Expected host:port, got " + connectString);
            }
            _client = new TcpClient();
            _client.NoDelay = true;
            _client.Connect(connectString.Substring(0, colon), int.Parse(connectString.Substring(colon + 1)));
            return _client.GetStream();
        }

        protected override void Close()
        {
            _client?.Close();
            _client = null;
        }
    }
}
