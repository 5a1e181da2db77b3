/*
 * Turns a recorder's event-data reply into per-channel sample arrays and carries partial frames
 * from one reply to the next through a leftover buffer kept on the recorder. WholePackage runs
 * first. It pops the leftover samples and places them ahead of the reply's new samples in _data.
 * WholePackagePost then decodes each channel through GetChannelData and pushes back the samples
 * after the last whole frame. It then logs the sample range and passes the report to the user
 * callback. The requested start spot, read from the recorder's download settings, decides where
 * the frames begin.
 */
namespace RALMEDEX.DASLib.Service
{
    using RALMEDEX.DASLib.Command;
    using RALMEDEX.DASLib.Command.SLICE;
    using RALMEDEX.DASLib.Communication;
    using RALMEDEX.DASLib.Connection;
    using RALMEDEX.Utilities.Logging;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public class QueryEventData_SLICE2 : QueryEventDataBase
    {
        public override ulong FirstSample
        {
            get => 
                base.FirstSample;
            set => 
                base.FirstSample = value;
        }

        public override ulong LastSample
        {
            get => 
                base.LastSample;
            set => 
                base.LastSample = value;
        }

        /// <summary>
        /// Both constructors turn off command logging in the base class, and the second also passes
        /// its timeout in milliseconds.
        /// </summary>
        public QueryEventData_SLICE2(ICommunication sock) : base(sock)
        {
            base.LogCommands = false;
        }

        public QueryEventData_SLICE2(ICommunication sock, int TimeoutMillisec) : base(sock, TimeoutMillisec)
        {
            base.LogCommands = false;
        }

        /// <summary>
        /// Reads the start spot from the recorder's WhatToDownload cast to WhatToDownloadSlice2.
        /// Any recorder other than an Ethernet or WinUSB SLICE2 throws NotSupportedException, so
        /// GetChannelData and WholePackagePost throw for those recorders too.
        /// </summary>
        private ulong GetRequestedStartSpot()
        {
            if (base.recorder is SLICE2<EthernetConnection>)
            {
                return ((base.recorder as SLICE2<EthernetConnection>).WhatToDownload as WhatToDownloadSlice2).RequestedStartSpot;
            }
            if (!(base.recorder is SLICE2<WINUSBConnection>))
            {
                throw new NotSupportedException("GetRequestedStartSport not supported for " + base.recorder.ConnectString);
            }
            return ((base.recorder as SLICE2<WINUSBConnection>).WhatToDownload as WhatToDownloadSlice2).RequestedStartSpot;
        }

        /// <summary>
        /// Stores the samples on the recorder so the next reply's WholePackage puts them first; for
        /// any other recorder type nothing is stored.
        /// </summary>
        private void PushLeftOverData(ushort[] daters)
        {
            SLICE2<WINUSBConnection> usbSlice2 = base.recorder as SLICE2<WINUSBConnection>;
            SLICE2<EthernetConnection> ethernetSlice2 = base.recorder as SLICE2<EthernetConnection>;
            if (usbSlice2 != null)
            {
                usbSlice2.PushLeftOverData(daters);
            }
            else if (ethernetSlice2 != null)
            {
                ethernetSlice2.PushLeftOverData(daters);
            }
        }

        protected override CommandReceiveAction WholePackagePost()
        {
            CommandStatus status = CommandStatus.Success;
            if (base.response.Status != CommandPacketBase.CommandStatus.ACK_OK)
            {
                int index = (int) base.response.Status;
                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" + CommandPacketBase.StatusLabels[index] + " (0x" + index.ToString("X") + ")");
                status = CommandStatus.Failed;
            }
            QueryEventDataReport report = new QueryEventDataReport(status, base.UserCallbackData) {
                data = new short[this._channelsDownloaded][]
            };
            for (int i = 0; i < this._channelsDownloaded; i++)
            {
                // A failed reply brought no samples, so nothing is decoded for it.
                report.data[i] = new short[0];
                if (status == CommandStatus.Success)
                {
                    this.GetChannelData(i, out report.data[i]);
                }
            }
            ulong requestedStartSpot = this.GetRequestedStartSpot();
            // Only when the buffer reaches the requested start is there anything to keep. A buffer
            // that ends before the start leaves nothing to carry over, and after a failed reply
            // the earlier leftover stays in place.
            if (status == CommandStatus.Success && (ulong) (((long) this.FirstSample) + this._data.Length) >= requestedStartSpot)
            {
                // Example: 10 samples, 3 channels, FirstSample 105 and start 102 give 3 whole
                // frames, so the single sample at index 9 is kept.
                if (this.FirstSample > requestedStartSpot)
                {
                    // The lengths are non-negative, so truncating the double quotient matches
                    // integer division.
                    int wholeFrames = Convert.ToInt32(Math.Truncate(((double) this._data.Length) / ((double) base.ChannelsDownloaded)));
                    ushort[] daters = new ushort[this._data.Length - (wholeFrames * base.ChannelsDownloaded)];
                    for (int k = 0; k < daters.Length; k++)
                    {
                        daters[k] = this._data[k + (wholeFrames * base.ChannelsDownloaded)];
                    }
                    this.PushLeftOverData(daters);
                }
                else
                {
                    // Example: 10 samples, 3 channels, FirstSample 100 and start 102 give offset 2
                    // and 2 whole frames, so the samples at indices 8 and 9 are kept.
                    // Convert.ToInt32 throws OverflowException if the gap exceeds int.MaxValue.
                    int offset = Convert.ToInt32(requestedStartSpot - this.FirstSample);
                    int frames = Convert.ToInt32(Math.Truncate((((double) this._data.Length) - offset) / ((double) base.ChannelsDownloaded)));
                    ushort[] ar = new ushort[(this._data.Length - offset) - (frames * base.ChannelsDownloaded)];
                    for (int n = 0; n < ar.Length; n++)
                    {
                        ar[n] = this._data[(n + offset) + (frames * base.ChannelsDownloaded)];
                    }
                    this.PushLeftOverData(ar);
                }
            }
            APILogger.Log(new object[] { string.Format("Unit: {0}\n\tStartSample: {1}, EndSample: {2}", base.recorder.SerialNumber, this.FirstSample, this.LastSample) });
            return base.UserCallback(report);
        }

        /// <summary>
        /// Each of the listed recorder types returns its own stored samples, and any other type
        /// throws NotImplementedException.
        /// </summary>
        private ushort[] PopLeftOverData()
        {
            SLICE2<WINUSBConnection> usbSlice2 = base.recorder as SLICE2<WINUSBConnection>;
            SLICE2<EthernetConnection> ethernetSlice2 = base.recorder as SLICE2<EthernetConnection>;
            SLICE6<EthernetConnection> slice6 = base.recorder as SLICE6<EthernetConnection>;
            SLICE6DB<EthernetConnection> slice6DB = base.recorder as SLICE6DB<EthernetConnection>;
            TSRAIR<EthernetConnection> tsrAir = base.recorder as TSRAIR<EthernetConnection>;
            SLICE6AIR<EthernetConnection> slice6Air = base.recorder as SLICE6AIR<EthernetConnection>;
            SLICE6ABR<EthernetConnection> slice6Abr = base.recorder as SLICE6ABR<EthernetConnection>;
            if (usbSlice2 != null)
            {
                return usbSlice2.PopLeftOverData();
            }
            if (ethernetSlice2 != null)
            {
                return ethernetSlice2.PopLeftOverData();
            }
            if (slice6 != null)
            {
                return slice6.PopLeftOverData();
            }
            if (slice6DB != null)
            {
                return slice6DB.PopLeftOverData();
            }
            if (tsrAir != null)
            {
                return tsrAir.PopLeftOverData();
            }
            if (slice6Air != null)
            {
                return slice6Air.PopLeftOverData();
            }
            if (slice6Abr != null)
            {
                return slice6Abr.PopLeftOverData();
            }
            throw new NotImplementedException();
        }

        protected override CommandReceiveAction WholePackage()
        {
            // On a failed reply the leftover is not popped and _data keeps its earlier contents,
            // so the stored samples wait for the next reply.
            if (base.response.Status != CommandPacketBase.CommandStatus.ACK_OK)
            {
                return CommandReceiveAction.Done;
            }
            // Each sample takes two bytes of the reply parameter, and integer division drops an
            // odd trailing byte.
            this._samplesDownloaded = ((ulong) base.response.Parameter.Length) / 2UL;
            ushort[] sourceArray = this.PopLeftOverData();
            // The leftover goes first so the partial frame kept from the previous reply is
            // completed by the first samples of this one.
            this._data = new ushort[this._samplesDownloaded + ((ulong) sourceArray.Length)];
            sourceArray.CopyTo(this._data, 0);
            for (int i = 0; ((ulong) i) < this._samplesDownloaded; i++)
            {
                // Sample i is read from byte offset 2*i and stored after the leftover samples.
                base.response.GetParameter(2 * i, ref this._data[i + sourceArray.Length]);
            }
            return CommandReceiveAction.Done;
        }

        public override void GetChannelData(int channel, out short[] signedADC)
        {
            if ((channel < 0) || (channel >= this._channelsDownloaded))
            {
                throw new ApplicationException("QueryEventData.GetChannelData: Data requested on a channel that wasn't downloaded.");
            }
            // The data ends before the requested start, or right at it, so every channel returns
            // an empty array.
            if ((ulong) (((long) this.FirstSample) + this._data.Length) <= this.GetRequestedStartSpot())
            {
                signedADC = new short[0];
            }
            else
            {
                int offset = 0;
                // The offset skips samples before the requested start. When FirstSample is at or
                // past the start, decoding begins at index 0.
                if (this.GetRequestedStartSpot() > this.FirstSample)
                {
                    offset = Convert.ToInt32(this.GetRequestedStartSpot() - this.FirstSample);
                }
                List<short> list = new List<short>(0x400);
                // The check above makes FirstSample plus the length exceed the start, so the
                // length is always greater than the offset here.
                Trace.Assert(this._data.Length > offset, string.Format("data length: {0} is less than offset: {1}", this._data.Length, offset));
                // Only whole frames are decoded. The samples of a trailing partial frame are the
                // ones WholePackagePost hands back to the recorder.
                int frameCount = Convert.ToInt32(Math.Truncate(((double) (this._data.Length - offset)) / ((double) base.ChannelsDownloaded)));
                for (int i = 0; i < frameCount; i++)
                {
                    ushort rawValue = this._data[((i * base.ChannelsDownloaded) + channel) + offset];
                    // The two bytes are swapped and 0x8000 is added modulo 65536, which turns an
                    // offset-binary value into a signed one. For example, raw 0x3412 becomes
                    // 0x1234, then 0x9234, which is -28108, and raw 0x0080 becomes 0x8000, then 0.
                    list.Add((short) ((((((rawValue & 0xff) << 8) | ((rawValue >> 8) & 0xff)) + 0x8000)) & 0xffff));
                }
                signedADC = list.ToArray();
            }
        }

        /// <summary>
        /// Copies _samplesDownloaded values starting at index. Because _data also holds the
        /// leftover samples at its front, index plus that count must stay within _data, or the loop
        /// throws IndexOutOfRangeException.
        /// </summary>
        public override void GetRawIndexedData(int index, out ushort[] data)
        {
            data = new ushort[this._samplesDownloaded];
            int length = data.Length;
            for (int i = 0; i < length; i++)
            {
                data[i] = this._data[i + index];
            }
        }
    }
}
