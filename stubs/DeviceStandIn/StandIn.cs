// A stand-in for recorder hardware, not a recorder: it serves one unit on a loopback port,
// answering the library's commands from state it keeps, so the library can run without a device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Connection;

namespace DeviceStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 and hands every request frame to its unit, writing back the answer.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Unit Unit { get; }

        public int Port { get; }

        /// <summary>
        /// Starts serving the unit on the port (0: a free one).
        /// </summary>
        public StandIn(Unit unit, int port = 0)
        {
            Unit = unit;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The connect string the library opens this unit with.
        /// </summary>
        public string ConnectString => "127.0.0.1:" + Port;

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            Stream stream = client.GetStream();
            object writeLock = new object();
            Action<byte[]> stream_out = data =>
            {
                ResponsePacket frame = new ResponsePacket { Sequence = FrameConnection.StreamSequence, Parameter = data };
                lock (writeLock)
                {
                    FrameConnection.WriteFrame(stream, frame.ToFrame());
                }
            };
            try
            {
                byte[] frame;
                while ((frame = FrameConnection.ReadFrame(stream)) != null)
                {
                    CommandPacketBase request = CommandPacketBase.FromFrame(frame);
                    // Each request is answered on its own thread, as a unit answers a status
                    // poll while it works on a long command.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        ResponsePacket response = Unit.Answer(request, stream_out);
                        if (response == null)
                        {
                            return;
                        }
                        response.Code = request.Code;
                        response.Sequence = request.Sequence;
                        lock (writeLock)
                        {
                            try
                            {
                                FrameConnection.WriteFrame(stream, response.ToFrame());
                            }
                            catch (IOException)
                            {
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }
                    });
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
            }
        }
    }
}
