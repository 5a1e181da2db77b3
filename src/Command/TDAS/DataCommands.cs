using System;
using System.Collections.Generic;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// What recording one module holds (device id: module index).
    /// Request: no parameters.
    /// Response: u8 downloaded (1: ClearDataAvailable has marked the data downloaded since it
    /// was recorded), u64 pre-trigger samples, u64 post-trigger samples (per channel, of the
    /// recording held), u16 event count, then per event a string: the test id
    /// (SetupDASLoad.TestId) the recording was made under. No events when the module holds no
    /// recording.
    /// </summary>
    public class QueryDataAvailable : ModuleCommand
    {
        public QueryDataAvailable(ICommunication sock) : base(sock, Codes.QueryDataAvailable, DefaultTimeoutMillisec)
        {
        }

        public bool IsDownloaded { get; set; }

        public double PreTriggerSamples { get; set; }

        public double PostTriggerSamples { get; set; }

        /// <summary>
        /// The test id of each recording the module holds.
        /// </summary>
        public string[] eventCodes { get; set; } = new string[0];

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            IsDownloaded = reader.ReadBoolean();
            PreTriggerSamples = reader.ReadUInt64();
            PostTriggerSamples = reader.ReadUInt64();
            eventCodes = new string[reader.ReadUInt16()];
            for (int i = 0; i < eventCodes.Length; i++)
            {
                eventCodes[i] = AttributeValue.ReadString(reader);
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Marks the recording one module holds as downloaded (device id: module index).
    /// Request: no parameters.
    /// Response: no parameters.
    /// </summary>
    public class ClearDataAvailable : ModuleCommand
    {
        public ClearDataAvailable(ICommunication sock) : base(sock, Codes.ClearDataAvailable, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a span of one channel of the recording a module holds (device id: module index).
    /// Points count from the trigger: point 0 is the trigger sample, negative points are
    /// pre-trigger samples; FirstPoint and LastPoint are both included.
    /// Request: i16 channel (0-based module channel; on a squib-output (TOM) module the 0-based
    /// squib pair), u8 part (0: the channel itself, 1: the squib pair's voltage or insertion
    /// channel, 2: the squib pair's current channel), i64 first point, i64 last point.
    /// Response: u32 sample count (LastPoint - FirstPoint + 1), then that many i16 samples in
    /// ADC counts, little-endian; points outside the recording are sent as 0.
    /// </summary>
    public class Download : ModuleCommand
    {
        private short[] _data;

        public Download(ICommunication sock) : base(sock, Codes.Download, DefaultTimeoutMillisec)
        {
        }

        public int ChannelIndex { get; set; }

        /// <summary>
        /// On a squib-output (TOM) module: read the squib pair's current channel.
        /// </summary>
        public bool DoCurrentDownload { get; set; }

        /// <summary>
        /// On a squib-output (TOM) module: read the squib pair's voltage or insertion channel.
        /// </summary>
        public bool DoVoltageOrInsertionDownload { get; set; }

        /// <summary>
        /// The first point read, counted from the trigger.
        /// </summary>
        public long FirstPoint { get; set; }

        /// <summary>
        /// The last point read, counted from the trigger.
        /// </summary>
        public long LastPoint { get; set; }

        /// <summary>
        /// The samples read, from FirstPoint to LastPoint.
        /// </summary>
        public short[] GetData()
        {
            if (_data == null)
            {
                throw new InvalidOperationException("Download: no data has been read yet.");
            }
            return _data;
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            if (DoCurrentDownload && DoVoltageOrInsertionDownload)
            {
                throw new ArgumentException("Download reads either the current or the voltage channel of a squib pair, not both.");
            }
            if (LastPoint < FirstPoint || LastPoint - FirstPoint >= uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(LastPoint), LastPoint, "Download needs 1 to " + uint.MaxValue + " points from FirstPoint " + FirstPoint + " on.");
            }
            WriteChannel(writer, ChannelIndex);
            writer.Write((byte)(DoVoltageOrInsertionDownload ? 1 : DoCurrentDownload ? 2 : 0));
            writer.Write(FirstPoint);
            writer.Write(LastPoint);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            uint count = reader.ReadUInt32();
            if (count != LastPoint - FirstPoint + 1)
            {
                throw new InvalidDataException("Download asked for " + (LastPoint - FirstPoint + 1) + " points of module " + ModuleIndex + " channel " + ChannelIndex + " and got " + count + ".");
            }
            short[] data = new short[count];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = reader.ReadInt16();
            }
            _data = data;
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// One sample of every channel of one module, taken now (device id: module index). The
    /// realtime view polls it; no TDAS command starts a sample stream.
    /// Request: no parameters.
    /// Response: u16 channel count, then per channel (module channel order) an i16 sample in
    /// ADC counts.
    /// </summary>
    public class SingleSample : ModuleCommand
    {
        public SingleSample(ICommunication sock) : base(sock, Codes.SingleSample, DefaultTimeoutMillisec)
        {
        }

        public short[] RTData { get; set; } = new short[0];

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            RTData = new short[reader.ReadUInt16()];
            for (int i = 0; i < RTData.Length; i++)
            {
                RTData[i] = reader.ReadInt16();
            }
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The sensor IDs one module reads from its sensors (device id: module index).
    /// Request: no parameters.
    /// Response: u16 count, then per channel (on a squib-output (TOM) module per squib pair), in
    /// order, a string: the sensor's ID as hex text, empty where no ID was read.
    /// </summary>
    public class ReadSensorIDs : ModuleCommand
    {
        public ReadSensorIDs(ICommunication sock) : base(sock, Codes.ReadSensorIDs, DefaultTimeoutMillisec)
        {
        }

        public List<string> IDs { get; set; } = new List<string>();

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            int count = reader.ReadUInt16();
            List<string> ids = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                ids.Add(AttributeValue.ReadString(reader));
            }
            IDs = ids;
            return CommandReceiveAction.Done;
        }
    }
}
