using System;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// A link to one recorder that carries whole frames: a u32 length, then that many bytes.
    /// </summary>
    public interface IConnection : IDisposable
    {
        /// <summary>
        /// True while the link is open.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Opens the link named by the connect string.
        /// </summary>
        void Connect(string connectString);

        /// <summary>
        /// Closes the link.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Sends one whole frame (the bytes after the length field).
        /// </summary>
        void Send(byte[] frame);

        /// <summary>
        /// Waits for the response frame whose sequence number matches, up to the timeout.
        /// Returns null when none came in time or when stop() becomes true.
        /// </summary>
        byte[] Receive(ushort sequence, int timeoutMillisec, Func<bool> stop);

        /// <summary>
        /// Drops every response frame waiting to be read, then waits the given time for late
        /// ones and drops them too.
        /// </summary>
        void Flush(int timeoutMillisec);

        /// <summary>
        /// Begins reading the raw stream bytes the recorder sends outside of responses.
        /// </summary>
        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state);

        /// <summary>
        /// Ends a read begun with BeginReceive; 0 when the link closed.
        /// </summary>
        int EndReceive(IAsyncResult asyncResult);
    }
}
