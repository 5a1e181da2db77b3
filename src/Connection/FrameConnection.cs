/*
 * Runs one background reader thread per link that reads length-prefixed frames and sorts them by
 * the sequence number in bytes 2–3. Response frames go into a dictionary that Receive waits on.
 * Frames under StreamSequence have their bytes appended to a raw buffer that BeginReceive/ReadRaw
 * drain. One monitor on _sync guards both stores and wakes waiters on every new frame, disconnect
 * or reader exit. Sends are serialized under their own lock, so frames from several threads never
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// The frame handling both links share: a reader thread files each response frame under
    /// its sequence number, so commands sent from several threads over one link each get
    /// their own answer. Frames under the stream sequence carry raw stream bytes instead.
    /// </summary>
    public abstract class FrameConnection : IConnection
    {
        /// <summary>
        /// The sequence number of frames that carry raw stream bytes, not a response.
        /// </summary>
        public const ushort StreamSequence = 0xFFFF;

        private readonly object _sync = new object();
        private readonly object _sendLock = new object();
        /// <summary>
        /// A later frame with the same sequence replaces an unread one.
        /// </summary>
        private readonly Dictionary<ushort, byte[]> _responses = new Dictionary<ushort, byte[]>();
        private readonly MemoryStream _raw = new MemoryStream();
        private Stream _stream;
        private Thread _reader;

        #region Frames

        /// <summary>
        /// Reads one frame: the u32 little-endian length, then that many bytes. Null at the
        /// end of the stream.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] length = ReadExactly(stream, 4);
            if (length == null)
            {
                return null;
            }
            // A frame cut short by the end of the stream also yields null.
            return ReadExactly(stream, BitConverter.ToInt32(length, 0));
        }

        /// <summary>
        /// Writes one frame: the u32 little-endian length, then the bytes.
        /// </summary>
        public static void WriteFrame(Stream stream, byte[] frame)
        {
            // Length and body go out in one Write, so under _sendLock a frame is never split by
            // another sender.
            byte[] whole = new byte[frame.Length + 4];
            BitConverter.GetBytes(frame.Length).CopyTo(whole, 0);
            frame.CopyTo(whole, 4);
            stream.Write(whole, 0, whole.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }

        #endregion

        /// <summary>
        /// Opens the link's byte stream.
        /// </summary>
        protected abstract Stream Open(string connectString);

        /// <summary>
        /// Closes what Open opened.
        /// </summary>
        protected abstract void Close();

        public bool Connected { get; private set; }

        public void Connect(string connectString)
        {
            // Reconnecting first closes any old link, which ends its reader thread.
            Disconnect();
            _stream = Open(connectString);
            Connected = true;
            // A background thread does not keep the process alive; the stream passed in lets the
            // reader tell later whether it is still the current one.
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Frames " + connectString };
            _reader.Start(_stream);
        }

        public void Disconnect()
        {
            if (_stream == null)
            {
                return;
            }
            // With Connected false, the pulse below makes waiting Receive calls return null and
            // ReadRaw return 0.
            Connected = false;
            Close();
            _stream = null;
            lock (_sync)
            {
                Monitor.PulseAll(_sync);
            }
        }

        public void Send(byte[] frame)
        {
            // A local copy keeps a concurrent Disconnect, which nulls _stream, from breaking the
            // write after the check.
            Stream stream = _stream;
            if (!Connected || stream == null)
            {
                throw new NotConnectedException("The recorder is not connected.");
            }
            lock (_sendLock)
            {
                WriteFrame(stream, frame);
            }
        }

        public byte[] Receive(ushort sequence, int timeoutMillisec, Func<bool> stop)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMillisec);
            lock (_sync)
            {
                byte[] frame;
                while (!_responses.TryGetValue(sequence, out frame))
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Connected || stop())
                    {
                        return null;
                    }
                    // Waits at most 50 ms at a time so stop(), such as a cancel flag, is polled
                    // even when no frame arrives.
                    Monitor.Wait(_sync, Math.Min(left, 50));
                }
                // Removing the frame means each response is handed out only once.
                _responses.Remove(sequence);
                return frame;
            }
        }

        public void Flush(int timeoutMillisec)
        {
            // Sleeping before clearing means frames that arrive during the wait are dropped too,
            // including any a Receive is still waiting for.
            Thread.Sleep(timeoutMillisec);
            lock (_sync)
            {
                _responses.Clear();
                _raw.SetLength(0);
            }
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, AsyncCallback callback, object state)
        {
            // A Task is itself an IAsyncResult, so it is returned directly and EndReceive casts it
            // back.
            Task<int> read = Task.Factory.StartNew(s => ReadRaw(buffer, offset, size), state);
            if (callback != null)
            {
                read.ContinueWith(t => callback(t));
            }
            return read;
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            // Result blocks until the read completes.
            return ((Task<int>)asyncResult).Result;
        }

        private int ReadRaw(byte[] buffer, int offset, int size)
        {
            lock (_sync)
            {
                while (_raw.Length == 0)
                {
                    if (!Connected)
                    {
                        return 0;
                    }
                    Monitor.Wait(_sync, 50);
                }
                // Hands out up to size bytes and keeps the rest: 100 buffered with size 64 returns
                // 64 and leaves 36.
                byte[] all = _raw.ToArray();
                int n = Math.Min(size, all.Length);
                Array.Copy(all, 0, buffer, offset, n);
                _raw.SetLength(0);
                _raw.Write(all, n, all.Length - n);
                return n;
            }
        }

        private void ReadLoop(object state)
        {
            Stream stream = (Stream)state;
            try
            {
                byte[] frame;
                while ((frame = ReadFrame(stream)) != null)
                {
                    // response: u16 command code, u16 sequence, u16 status, parameter bytes
                    ushort sequence = BitConverter.ToUInt16(frame, 2);
                    lock (_sync)
                    {
                        // For stream frames, only the bytes after the 6-byte header are kept.
                        if (sequence == StreamSequence)
                        {
                            _raw.Write(frame, 6, frame.Length - 6);
                        }
                        else
                        {
                            _responses[sequence] = frame;
                        }
                        Monitor.PulseAll(_sync);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Only the reader of the current stream clears Connected, so a reader of a replaced
            // stream that ends late leaves the new link marked connected.
            if (stream == _stream)
            {
                Connected = false;
            }
            // Wakes waiters so they notice the closed link instead of waiting out their timeout.
            lock (_sync)
            {
                Monitor.PulseAll(_sync);
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}
