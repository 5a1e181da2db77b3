using System;
using System.Threading;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// One recorder reached over one connection of type T: the link, the identity the unit
    /// reported, the device lock, cancelling, and the request/response exchange commands use.
    /// </summary>
    public class Communication<T> : ProtocolLimited, ICommunication, IDisposable
        where T : IConnection, new()
    {
        protected T sock = new T();
        private readonly SemaphoreSlim _deviceLock = new SemaphoreSlim(1, 1);
        private volatile bool _canceled;
        private int _sequence;

        #region Connection

        /// <summary>
        /// Opens the link to the recorder named by the connect string.
        /// </summary>
        public void Connect(string connectString)
        {
            sock.Connect(connectString);
            ConnectString = connectString;
        }

        /// <summary>
        /// Closes the link.
        /// </summary>
        public void Disconnect()
        {
            sock.Disconnect();
        }

        public bool Connected => sock.Connected;

        public string ConnectString { get; private set; }

        public string SerialNumber { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Drops responses still on the way, waiting the given time for late ones.
        /// </summary>
        public void Flush(int timeoutMillisec)
        {
            sock.Flush(timeoutMillisec);
        }

        #endregion

        #region Lock and cancel

        /// <summary>
        /// Takes the unit's device lock; one holder at a time.
        /// </summary>
        public void Lock()
        {
            _deviceLock.Wait();
        }

        /// <summary>
        /// Gives the device lock back.
        /// </summary>
        public void Release()
        {
            _deviceLock.Release();
        }

        /// <summary>
        /// From now until ClearCancel, every running or new command throws CanceledException.
        /// </summary>
        public void Cancel()
        {
            _canceled = true;
        }

        public void ClearCancel()
        {
            _canceled = false;
        }

        #endregion

        public ResponsePacket Transact(CommandPacketBase request, int timeoutMillisec)
        {
            if (_canceled)
            {
                throw new CanceledException();
            }
            ushort sequence = (ushort)(Interlocked.Increment(ref _sequence) % FrameConnection.StreamSequence);
            request.Sequence = sequence;
            sock.Send(request.ToFrame());
            byte[] frame = sock.Receive(sequence, timeoutMillisec, () => _canceled);
            if (_canceled)
            {
                throw new CanceledException();
            }
            if (frame == null && !sock.Connected)
            {
                throw new NotConnectedException("The link to " + ConnectString + " was lost.");
            }
            return frame == null ? null : new ResponsePacket(frame);
        }

        public void Dispose()
        {
            sock.Dispose();
        }
    }
}
