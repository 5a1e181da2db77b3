using System;
using System.IO;
using System.Reflection;
using System.Threading;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// How sample words travel in event-data, realtime and single-sample replies: each word is
    /// the signed reading plus 0x8000 (offset binary) with its two bytes swapped, sent as a
    /// little-endian u16. In other words the offset-binary value is written high byte first.
    /// Example: reading 0 is 0x8000, sent as the bytes 0x80 0x00; reading -32768 is 0x0000.
    /// </summary>
    internal static class SampleWord
    {
        /// <summary>
        /// The signed reading of one sample word as read (little-endian) from the reply.
        /// </summary>
        internal static short Decode(ushort word)
        {
            return (short)(((((word & 0xFF) << 8) | ((word >> 8) & 0xFF)) + 0x8000) & 0xFFFF);
        }
    }

    /// <summary>
    /// Reads one block of a recorded event.
    /// <para>Request: u16 event number (from zero); u8 channel (the stack channel number, or
    /// 0xFF for the entire event); u64 first position; u64 last position (inclusive). Positions
    /// count sample words in the stream of the requested channel(s): for the entire event that
    /// stream holds the event's channels interleaved frame by frame (position p is sample p / n
    /// of channel p % n, n being the event's channel count); for one channel it is that
    /// channel's samples, so positions are sample numbers.</para>
    /// <para>Response: the sample words from the first position on (see SampleWord), nothing
    /// else: up to the last position, at most as many as the unit puts in one response (its
    /// block limit, which holds at least one frame), fewer at the end of the event. A block may
    /// end inside a frame. Failure status when the event does not exist or the first position
    /// lies past it.</para>
    /// <para>This class's own decoding (used as it is and by QueryEventData) takes FirstSample
    /// and LastSample as sample numbers per channel and sends them as the positions of the
    /// frames' first and last words; it decodes the whole frames of the reply, and Count is the
    /// number of those frames, so the next block starts at FirstSample + Count and a frame cut by
    /// the block limit is asked for again. A subclass that decodes the reply itself (overrides
    /// WholePackage, carrying a cut frame into the next block) gives FirstSample and LastSample
    /// as word positions already, and its Count is the number of words received.</para>
    /// <para>Execute runs asynchronously and reports through the callback; SyncExecute waits.
    /// </para>
    /// </summary>
    public class QueryEventDataBase : CommandBase
    {
        private const byte EntireEvent = (byte)DOWNLOAD.entireEvent;

        /// <summary>
        /// What Execute reports to; it returns what the command does next. Until Execute sets it,
        /// it accepts every report, so that SyncExecute needs no callback.
        /// </summary>
        protected Func<ICommandReport, CommandReceiveAction> UserCallback;

        /// <summary>
        /// Handed back to the callback as the report's CallbackObject.
        /// </summary>
        protected object UserCallbackData;

        /// <summary>
        /// How many channels the block holds: the event's channel count for an entire-event
        /// download, 1 for one channel.
        /// </summary>
        protected int _channelsDownloaded;

        /// <summary>
        /// How many sample words the last reply held.
        /// </summary>
        protected ulong _samplesDownloaded;

        /// <summary>
        /// The raw sample words of the block, frames interleaved across the channels.
        /// </summary>
        protected ushort[] _data = new ushort[0];

        private byte _channel = EntireEvent;
        private bool _reported;

        public QueryEventDataBase(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryEventDataBase(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryEventData, timeoutMillisec)
        {
            UserCallback = report => CommandReceiveAction.Done;
        }

        #region Request

        /// <summary>
        /// The event to read, from zero.
        /// </summary>
        public ushort EventNumber { get; set; }

        /// <summary>
        /// The stack channel to read, or 0xFF (DOWNLOAD.entireEvent, the default) for every
        /// channel of the event. Choosing one channel makes ChannelsDownloaded 1; for the entire
        /// event set ChannelsDownloaded to the event's channel count.
        /// </summary>
        public byte Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
                if (value != EntireEvent)
                {
                    _channelsDownloaded = 1;
                }
            }
        }

        /// <summary>
        /// How many channels the block holds (see Channel).
        /// </summary>
        public int ChannelsDownloaded
        {
            get { return _channelsDownloaded; }
            set { _channelsDownloaded = value; }
        }

        /// <summary>
        /// Where the block starts: a sample number per channel for this class's decoding, a word
        /// position for a subclass that decodes the words itself.
        /// </summary>
        public virtual ulong FirstSample { get; set; }

        /// <summary>
        /// Where the wanted range ends, inclusive, in the units of FirstSample.
        /// </summary>
        public virtual ulong LastSample { get; set; }

        /// <summary>
        /// Whether FirstSample and LastSample are word positions. They are for a class that
        /// decodes the reply itself (overrides WholePackage); this class's own decoding counts
        /// samples per channel.
        /// </summary>
        protected virtual bool PositionsCountWords
        {
            get
            {
                MethodInfo decoder = GetType().GetMethod("WholePackage", BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                return decoder != null && decoder.DeclaringType != typeof(QueryEventDataBase);
            }
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            if (_channel != EntireEvent)
            {
                _channelsDownloaded = 1;
            }
            if (_channelsDownloaded <= 0)
            {
                throw new InvalidOperationException("QueryEventData: ChannelsDownloaded must be set to the event's channel count for an entire-event download.");
            }
            if (LastSample < FirstSample)
            {
                throw new InvalidOperationException("QueryEventData: LastSample " + LastSample + " lies before FirstSample " + FirstSample + ".");
            }
            ulong first = FirstSample;
            ulong last = LastSample;
            if (!PositionsCountWords)
            {
                ulong channels = (ulong)_channelsDownloaded;
                first = FirstSample * channels;
                last = (LastSample + 1) * channels - 1;
            }
            writer.Write(EventNumber);
            writer.Write(_channel);
            writer.Write(first);
            writer.Write(last);
        }

        #endregion

        #region Response

        /// <summary>
        /// How far this block advances the download, in the units of FirstSample: whole frames
        /// (samples per channel) for this class's decoding, words for a subclass that decodes the
        /// words itself.
        /// </summary>
        public ulong Count
        {
            get
            {
                if (PositionsCountWords || _channelsDownloaded <= 1)
                {
                    return _samplesDownloaded;
                }
                return _samplesDownloaded / (ulong)_channelsDownloaded;
            }
        }

        /// <summary>
        /// Keeps the reply's sample words; nothing on a failure status.
        /// </summary>
        protected override CommandReceiveAction WholePackage()
        {
            if (response.Status != CommandPacketBase.CommandStatus.Success)
            {
                _samplesDownloaded = 0;
                _data = new ushort[0];
                return CommandReceiveAction.Done;
            }
            int words = response.ParameterLength / 2;
            _samplesDownloaded = (ulong)words;
            _data = new ushort[words];
            for (int i = 0; i < words; i++)
            {
                _data[i] = BitConverter.ToUInt16(response.Parameter, 2 * i);
            }
            return CommandReceiveAction.Done;
        }

        /// <summary>
        /// Reports the block, one array per channel, to the callback.
        /// </summary>
        protected override CommandReceiveAction WholePackagePost()
        {
            CommandStatus status = CommandStatus.Success;
            if (response.Status != CommandPacketBase.CommandStatus.Success)
            {
                int index = (int)response.Status;
                string label = index < CommandPacketBase.StatusLabels.Length ? CommandPacketBase.StatusLabels[index] : "status";
                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" + label + " (0x" + index.ToString("X") + ")");
                status = CommandStatus.Failed;
            }
            QueryEventDataReport report = new QueryEventDataReport(status, UserCallbackData);
            report.data = new short[_channelsDownloaded][];
            for (int i = 0; i < _channelsDownloaded; i++)
            {
                GetChannelData(i, out report.data[i]);
            }
            return UserCallback(report);
        }

        /// <summary>
        /// The signed readings of one channel (0 to ChannelsDownloaded - 1) in the block's whole
        /// frames.
        /// </summary>
        public virtual void GetChannelData(int channel, out short[] signedADC)
        {
            if (channel < 0 || channel >= _channelsDownloaded)
            {
                throw new ApplicationException("QueryEventData.GetChannelData: Data requested on a channel that wasn't downloaded.");
            }
            int frames = _data.Length / _channelsDownloaded;
            signedADC = new short[frames];
            for (int i = 0; i < frames; i++)
            {
                signedADC[i] = SampleWord.Decode(_data[i * _channelsDownloaded + channel]);
            }
        }

        /// <summary>
        /// The raw sample words of the block from the index on.
        /// </summary>
        public virtual void GetRawIndexedData(int index, out ushort[] data)
        {
            if (index < 0 || index > _data.Length)
            {
                throw new ArgumentOutOfRangeException("index", index, "QueryEventData.GetRawIndexedData: the block holds " + _data.Length + " words.");
            }
            data = new ushort[_data.Length - index];
            Array.Copy(_data, index, data, 0, data.Length);
        }

        #endregion

        #region Asynchronous execution

        /// <summary>
        /// Sends the request on a pool thread and returns at once; the block, or the failure,
        /// reaches the callback as a QueryEventDataReport whose CallbackObject is userData:
        /// Failed when no answer came, the link was lost or the unit answered with a failure,
        /// Canceled when the unit was cancelled. The callback may start the next block's Execute.
        /// </summary>
        public void Execute(Func<ICommandReport, CommandReceiveAction> callback, object userData)
        {
            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }
            _reported = false;
            UserCallbackData = userData;
            UserCallback = report =>
            {
                _reported = true;
                return callback(report);
            };
            ThreadPool.QueueUserWorkItem(ExecuteAsync);
        }

        private void ExecuteAsync(object unused)
        {
            try
            {
                try
                {
                    Transmit();
                }
                catch (CommandException ex)
                {
                    APILogger.Log("QueryEventData: " + ex.Message);
                    Report(CommandStatus.Failed);
                    return;
                }
                WholePackage();
                WholePackagePost();
            }
            catch (CanceledException)
            {
                if (!_reported)
                {
                    Report(CommandStatus.Canceled);
                }
            }
            catch (Exception ex)
            {
                APILogger.Log("QueryEventData: block of event " + EventNumber + " from " + FirstSample + " failed", ex);
                if (!_reported)
                {
                    Report(CommandStatus.Failed);
                }
            }
        }

        /// <summary>
        /// Tells the callback the block could not be read.
        /// </summary>
        private void Report(CommandStatus status)
        {
            QueryEventDataReport report = new QueryEventDataReport(status, UserCallbackData);
            report.data = new short[Math.Max(_channelsDownloaded, 0)][];
            for (int i = 0; i < report.data.Length; i++)
            {
                report.data[i] = new short[0];
            }
            try
            {
                UserCallback(report);
            }
            catch (Exception ex)
            {
                APILogger.Log("QueryEventData: the callback failed", ex);
            }
        }

        #endregion
    }

    /// <summary>
    /// Reads one block of a recorded event with the base decoding: FirstSample and LastSample
    /// are sample numbers per channel. Request and response as QueryEventDataBase.
    /// </summary>
    public class QueryEventData : QueryEventDataBase
    {
        public QueryEventData(ICommunication sock, int timeoutMillisec) : base(sock, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// What QueryEventDataBase.Execute hands its callback: the outcome, the caller's object and
    /// the block's readings, one array per channel.
    /// </summary>
    public class QueryEventDataReport : ICommandReport
    {
        /// <summary>
        /// The block's signed readings, data[channel][sample].
        /// </summary>
        public short[][] data;

        public QueryEventDataReport(CommandStatus status, object callbackObject)
        {
            Status = status;
            CallbackObject = callbackObject;
        }

        public CommandStatus Status { get; private set; }

        public object CallbackObject { get; private set; }
    }
}
