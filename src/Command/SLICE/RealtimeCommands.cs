using System;
using System.Collections.Generic;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    #region Realtime mode

    /// <summary>
    /// Sets the sample rate of realtime mode. Request: u32 samples per second per channel.
    /// Response: none; failure status when the rate is 0 or beyond the recorder.
    /// </summary>
    public class SetRealtimeSampleRate : CommandBase
    {
        private uint _sampleRateHz;

        public SetRealtimeSampleRate(ICommunication sock) : base(sock, (ushort)Codes.SetRealtimeSampleRate, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// Chooses the rate to send, in samples per second per channel.
        /// </summary>
        public void SetValue(uint sampleRateHz)
        {
            _sampleRateHz = sampleRateHz;
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(_sampleRateHz);
        }
    }

    /// <summary>
    /// Starts realtime mode: the recorder samples every channel at the realtime rate until
    /// EndRealtimeMode. Request: u8 multiple samples (1: GetRealtimeSamples returns every sample
    /// taken since the previous request; 0: it returns the newest sample only). Response: none.
    /// </summary>
    public class StartRealtimeMode : CommandBase
    {
        public StartRealtimeMode(ICommunication sock) : base(sock, (ushort)Codes.StartRealtimeMode, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// Whether each GetRealtimeSamples returns every sample since the previous one.
        /// </summary>
        public bool SupportsMultipleSampleRealtime { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(SupportsMultipleSampleRealtime);
        }
    }

    /// <summary>
    /// Ends realtime mode; the recorder stops sampling and can be armed again. Request: none.
    /// Response: none.
    /// </summary>
    public class EndRealtimeMode : CommandBase
    {
        public EndRealtimeMode(ICommunication sock) : base(sock, (ushort)Codes.EndRealtimeMode, DefaultTimeoutMillisec)
        {
        }
    }

    #endregion

    #region Realtime samples

    /// <summary>
    /// What the two realtime sample requests share: the reply layout and its decoding.
    /// Response: u64 sample number of the first frame, then frames of one sample word per
    /// channel (see SampleWord), channel by channel within each frame, every channel of the
    /// stack; no frames when there is no new sample.
    /// </summary>
    public abstract class RealtimeSamplesCommand : CommandBase
    {
        /// <summary>
        /// The readings of the last reply, one array per channel.
        /// </summary>
        protected List<short[]> _data = new List<short[]>();

        /// <summary>
        /// How many frames the last reply held.
        /// </summary>
        protected int _samplesreturned;

        /// <summary>
        /// The sample number of the last reply's first frame.
        /// </summary>
        protected ulong _samplenumber;

        /// <summary>
        /// How many channels one frame holds.
        /// </summary>
        protected ushort _channels;

        protected RealtimeSamplesCommand(ICommunication sock, ushort code, int timeoutMillisec) : base(sock, code, timeoutMillisec)
        {
        }

        /// <summary>
        /// How many channels one frame holds: every channel of the stack. Set before executing.
        /// </summary>
        public ushort Channels
        {
            get { return _channels; }
            set { _channels = value; }
        }

        /// <summary>
        /// How many samples per channel the last reply held.
        /// </summary>
        public int SamplesReturned
        {
            get { return _samplesreturned; }
            set { _samplesreturned = value; }
        }

        /// <summary>
        /// The sample number of the last reply's first sample.
        /// </summary>
        public ulong SampleNumber
        {
            get { return _samplenumber; }
            set { _samplenumber = value; }
        }

        /// <summary>
        /// The readings of one channel (from zero) in the last reply.
        /// </summary>
        public short[] GetChannelData(int channel)
        {
            if (channel < 0 || channel >= _data.Count)
            {
                throw new ArgumentOutOfRangeException("channel", channel, GetType().Name + ": the reply holds " + _data.Count + " channels.");
            }
            return _data[channel];
        }

        protected override CommandReceiveAction WholePackage()
        {
            if (_channels == 0)
            {
                throw new InvalidOperationException(GetType().Name + ": Channels must be set before the samples are read.");
            }
            BinaryReader reader = ResponseReader();
            int frames = Math.Max(0, response.ParameterLength - 8) / (_channels * 2);
            _samplenumber = response.ParameterLength >= 8 ? reader.ReadUInt64() : 0;
            _samplesreturned = frames;
            _data = new List<short[]>(_channels);
            for (int channel = 0; channel < _channels; channel++)
            {
                _data.Add(new short[frames]);
            }
            for (int frame = 0; frame < frames; frame++)
            {
                for (int channel = 0; channel < _channels; channel++)
                {
                    _data[channel][frame] = SampleWord.Decode(reader.ReadUInt16());
                }
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Polls realtime mode for samples. Request: none. Response: as RealtimeSamplesCommand: the
    /// samples taken since the previous request when realtime mode was started with multiple
    /// samples, otherwise the newest sample only.
    /// </summary>
    public class GetRealtimeSamples : RealtimeSamplesCommand
    {
        public GetRealtimeSamples(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public GetRealtimeSamples(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.GetRealtimeSamples, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads the realtime stream: every sample taken since the previous stream request, in
    /// order, whatever realtime mode was started with. Request: none. Response: as
    /// RealtimeSamplesCommand.
    /// </summary>
    public class GetRealtimeStreamSamples : RealtimeSamplesCommand
    {
        public GetRealtimeStreamSamples(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public GetRealtimeStreamSamples(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.GetRealtimeStreamSamples, timeoutMillisec)
        {
        }
    }

    #endregion

    #region Immediate

    /// <summary>
    /// Takes one sample of every stack channel now. Request: none. Response: u16 channel count,
    /// then one sample word per channel (see SampleWord).
    /// </summary>
    public class RetrieveSingleSample : CommandBase
    {
        private short[] _samples = new short[0];

        public RetrieveSingleSample(ICommunication sock) : base(sock, (ushort)Codes.RetrieveSingleSample, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// How many channels the sample holds.
        /// </summary>
        public int Channels
        {
            get { return _samples.Length; }
        }

        /// <summary>
        /// The reading of one channel (from zero).
        /// </summary>
        public short GetChannelData(int channel)
        {
            if (channel < 0 || channel >= _samples.Length)
            {
                throw new ArgumentOutOfRangeException("channel", channel, "RetrieveSingleSample: the sample holds " + _samples.Length + " channels.");
            }
            return _samples[channel];
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            short[] samples = new short[reader.ReadUInt16()];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = SampleWord.Decode(reader.ReadUInt16());
            }
            _samples = samples;
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Sets the anti-alias filter of every channel now, outside the arm attributes. Request: f32
    /// cut-off frequency in hertz. Response: none; failure status when the frequency is beyond
    /// the recorder.
    /// </summary>
    public class SetAAFilterImmediate : CommandBase
    {
        public SetAAFilterImmediate(ICommunication sock) : base(sock, (ushort)Codes.SetAAFilterImmediate, DefaultTimeoutMillisec)
        {
        }

        /// <summary>
        /// The cut-off frequency, in hertz.
        /// </summary>
        public float FrequencyHz { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(FrequencyHz);
        }
    }

    #endregion
}
