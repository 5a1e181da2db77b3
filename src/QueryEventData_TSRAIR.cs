using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// This command is used to request segmented data from the DAS
    /// </summary>
    public class QueryEventData_TSRAIR : RALMEDEX.DASLib.Command.SLICE.QueryEventDataBase
    {
        /// <summary>
        /// These overrides only pass through to the base property and add no behaviour of their
        /// own.
        /// </summary>
        public override UInt64 FirstSample
        {
            get
            {
                return base.FirstSample;
            }
            set
            {
                base.FirstSample = value;
            }
        }

        public override UInt64 LastSample
        {
            get
            {
                return base.LastSample;
            }
            set
            {
                base.LastSample = value;
            }
        }

        public QueryEventData_TSRAIR(ICommunication sock)
            : base(sock)
        {
            // Turns off command logging, since this query is sent repeatedly during a download.
            LogCommands = false;
        }

        public QueryEventData_TSRAIR(ICommunication sock, int TimeoutMillisec)
            : base(sock, TimeoutMillisec)
        {
            LogCommands = false;
        }

        /// <summary>
        /// Only AIR recorders over Ethernet or WinUSB are supported; any other recorder throws
        /// NotSupportedException.
        /// </summary>
        private UInt64 GetRequestedStartSpot()
        {
            if (recorder is TSRAIR<EthernetConnection>)
            {
                return (((recorder as TSRAIR<EthernetConnection>).WhatToDownload) as WhatToDownloadSlice2).RequestedStartSpot;
            }
            else if (recorder is TSRAIR<WINUSBConnection>)
            {
                return (((recorder as TSRAIR<WINUSBConnection>).WhatToDownload) as WhatToDownloadSlice2).RequestedStartSpot;
            }
            throw new NotSupportedException("GetRequestedStartSport not supported for " + recorder.ConnectString);
        }

        /// <summary>
        /// For any other recorder type the leftover samples are silently dropped.
        /// </summary>
        private void PushLeftOverData(UInt16[] daters)
        {
            TSRAIR<WINUSBConnection> usbTsrAir = recorder as TSRAIR<WINUSBConnection>;
            TSRAIR<EthernetConnection> ethernetTsrAir = recorder as TSRAIR<EthernetConnection>;
            if (usbTsrAir != null)
            {
                usbTsrAir.PushLeftOverData(daters);
            }
            else if (ethernetTsrAir != null)
            {
                ethernetTsrAir.PushLeftOverData(daters);
            }
        }

        /// <summary>
        /// The last package has been parsed; perform any post-processing 
        /// before being dereferenced.
        /// </summary>
        /// <returns>The op's exit status</returns>
        protected override CommandReceiveAction WholePackagePost()
        {
            CommandStatus commandStatus = CommandStatus.Success;
            // on failure, report failure to callbacks
            if (response.Status != RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus.Success)
            {
                int index = (int)response.Status;

                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" 
                    + RALMEDEX.DASLib.Command.CommandPacketBase.StatusLabels[index]
                    + " (0x" + index.ToString("X") + ")");

                commandStatus = CommandStatus.Failure;
            }

            // construct an object to pass into the callback
            QueryEventDataReport report = new QueryEventDataReport(commandStatus, UserCallbackData);

            // Each channel's array is filled before the leftover split below, so the report
            // reflects the data as it stands before the carry-over. A failed packet brought no
            // data, so its channels stay empty and the earlier leftover stays in place.
            report.data = new Int16[_channelsDownloaded][];

            for (int i = 0; i < _channelsDownloaded; ++i)
            {
                report.data[i] = new Int16[0];
                if (commandStatus == CommandStatus.Success)
                {
                    GetChannelData(i, out report.data[i]);
                }
            }

            UInt64 startSample = GetRequestedStartSpot();
            // chekc to see if the segment requested intersects with the segment that has just been downloaded.
            if (commandStatus == CommandStatus.Success && (FirstSample + (UInt64)_data.Length) >= startSample)
            {
                if (FirstSample > startSample)
                {
                    // This segment was completely downloaded
                    Int32 actualSampleCount = Convert.ToInt32(Math.Truncate((Double)_data.Length / ((Double)ChannelsDownloaded)));
                    UInt16[] leftOverData = new UInt16[_data.Length - (actualSampleCount * ChannelsDownloaded)];
                    for (int j = 0; j < leftOverData.Length; j++)
                    {
                        leftOverData[j] = _data[j + (actualSampleCount * ChannelsDownloaded)];
                    }
                    PushLeftOverData(leftOverData);
                }
                else
                {
                    // The frames are counted from the requested start. For example, start 105 with
                    // FirstSample 100, 17 words and 3 channels gives offset 5, 4 frames, and no
                    // remainder.
                    Int32 startingIndex = Convert.ToInt32(startSample - FirstSample);
                    Int32 actualSamples = Convert.ToInt32(Math.Truncate(((Double)(_data.Length) - (Double)startingIndex) / ChannelsDownloaded));// Store the remainder in cache
                    UInt16[] leftOverData = new UInt16[_data.Length - startingIndex - actualSamples * ChannelsDownloaded];

                    for (int m = 0; m < leftOverData.Length; m++)
                    {
                        leftOverData[m] = _data[m + startingIndex + actualSamples * ChannelsDownloaded];
                    }
                    PushLeftOverData(leftOverData);
                }
            }


            APILogger.Log(string.Format("Unit: {0}\n\tStartSample: {1}, EndSample: {2}", this.recorder.SerialNumber, this.FirstSample, this.LastSample));


            // perform the user's callback
            return UserCallback(report);
        }

        /// <summary>
        /// The checks go in order and the fifth repeats the Ethernet AIR cast, so it never matches.
        /// Unknown recorder types throw here.
        /// </summary>
        private UInt16[] PopLeftOverData()
        {
            TSRAIR<WINUSBConnection> usbTsrAir = recorder as TSRAIR<WINUSBConnection>;
            TSRAIR<EthernetConnection> ethernetTsrAir = recorder as TSRAIR<EthernetConnection>;
            SLICE6<EthernetConnection> slice6 = recorder as SLICE6<EthernetConnection>;
            SLICE6DB<EthernetConnection> slice6DB = recorder as SLICE6DB<EthernetConnection>;
            TSRAIR<EthernetConnection> tsrAir = recorder as TSRAIR<EthernetConnection>;
            if (usbTsrAir != null)
            {
                return usbTsrAir.PopLeftOverData();
            }
            else if (ethernetTsrAir != null)
            {
                return ethernetTsrAir.PopLeftOverData();
            }
            else if (slice6 != null)
            {
                return slice6.PopLeftOverData();
            }
            else if (slice6DB != null)
            {
                return slice6DB.PopLeftOverData();
            }
            else if (tsrAir != null)
            {
                return tsrAir.PopLeftOverData();
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The packet is parsed in WholePackage(), which may use response.Payload 
        /// (a byte array containing the packet data), response.Length, and other 
        /// members provided via the ResponsePacket superclass.
        /// </summary>
        /// <returns></returns>
        protected override CommandReceiveAction WholePackage()
        {
            if (response.Status != RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus.Success)
                return CommandReceiveAction.DoNothing;

            // The parameter holds 16-bit words, so the sample count is half its byte length, with
            // any odd trailing byte ignored.
            _samplesDownloaded = (UInt64)response.Parameter.Length / 2;
            UInt16[] leftovers = PopLeftOverData();
            // Words left over from the previous packet are placed first, so a frame split across
            // two packets is joined before parsing.
            _data = new UInt16[_samplesDownloaded + (UInt64)leftovers.Length];
            leftovers.CopyTo(_data, 0);
            for (var i = 0u; i < _samplesDownloaded; i++)
            {
                response.GetParameter(2 * (Int32)i, ref _data[i + (UInt64)leftovers.Length]);
            }

            return CommandReceiveAction.DoNothing;
        }

        /// <summary>
        /// Get all of the sample data for the requested data for the specified channel, 
        /// according to how the query event data download was initiated.
        /// </summary>
        /// <param name="channel">The ATD index, ranging from 0 to total channel count - 1.</param>
        public override void GetChannelData(Int32 channel, out Int16[] signedADC)
        {
            if (channel < 0 || channel >= _channelsDownloaded)
            {
                throw new ApplicationException("QueryEventData.GetChannelData: Data requested on a channel that wasn't downloaded.");
            }
            // if the last sample received is before the actual requested start time, or right
            // at it, then there is no data to return for this channel because it is a partial download
            if ((UInt64)(_data.Length + (Int64)FirstSample) <= GetRequestedStartSpot())
            {
                signedADC = new Int16[0];
                return;
            }
            // check to see if the first package received is after the expected download start time
            // this is to handle the case where this download being parsed is a left over from the
            // previous down load.
            Int32 indexOffset = 0;
            // The part of this packet before the requested start is skipped when a channel is
            // read.
            if (GetRequestedStartSpot() > FirstSample)
            {
                indexOffset = Convert.ToInt32(GetRequestedStartSpot() - FirstSample);
            }

            UInt16 rawSwapped;
            List<Int16> signedList = new List<Int16>(1024);

            // The assert only reports the problem; if the offset lies past the data, the loop
            // below runs zero or negative times.
            Trace.Assert(_data.Length > indexOffset, string.Format("data length: {0} is less than offset: {1}", _data.Length, indexOffset));

            for (var i = 0; i < Convert.ToInt32(Math.Truncate((((Double)_data.Length - (Double)indexOffset) / (Double)(ChannelsDownloaded))));
                i++)
            {
                rawSwapped = _data[i * ChannelsDownloaded + channel + indexOffset];
                // byte-swap and convert value to signed
                signedList.Add((Int16)(((rawSwapped & 0xFF) << 8 | (rawSwapped >> 8) & 0xFF) + 32768));
            }

            signedADC = signedList.ToArray();
        }

        /// <summary>
        /// This method retrieves raw data starting from the index specified.
        /// </summary>
        /// <param name="index">The starting index of the data to be returned.</param>
        /// <param name="data">An array of shorts which contains the data starting at the index specified</param>
        public override void GetRawIndexedData(Int32 index, out UInt16[] data)
        {
            // Copies _samplesDownloaded words starting at index, so the index plus the count must
            // stay within _data.
            data = new UInt16[_samplesDownloaded];
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = _data[i + index];
            }
            return;
        }

        public void DumpDataCsv(bool append)
        {
            // Writes to the current working directory; when append is false, the file from the
            // previous dump is overwritten.
            using (StreamWriter outfile = new StreamWriter("download.csv", append))
            {
                StringBuilder text = new StringBuilder();

                // Every whole row of _data is written, the leftovers at its front included; the
                // words of a partial row at the end are not.
                for (var i = 0; i < _data.Length; ++i)
                {
                    Int32 channelIndex = i % ChannelsDownloaded;
                    // Only swaps the bytes, with no offset, unlike GetChannelData, so these values
                    // differ from those in the report.
                    Int16 signedAdc = (Int16)((0xFF00 & (_data[i] << 8)) | (0xFF & (_data[i] >> 8)));
                    text.Append(signedAdc);
                    if ((ChannelsDownloaded - 1) == channelIndex)
                    {
                        outfile.WriteLine(text.ToString());
                        text.Clear();
                    }
                    else
                    {
                        text.Append(",");
                    }
                }

                outfile.Close();
            }
        }

        public void DumpDataStamps(bool append)
        {
            using (StreamWriter outfile = new StreamWriter("downloadstamps.csv", append))
            {
                StringBuilder text = new StringBuilder();

                for (var i = 0; i < (Int32)_samplesDownloaded; ++i)
                {
                    Int32 channelIndex = i % ChannelsDownloaded;
                    // Starts a record in the last six positions of a frame, and only when 12 words
                    // remain, so reads never go past the end of the array.
                    if (((i % ChannelsDownloaded) >= ChannelsDownloaded - 6) && (i + 12 <= (Int32)_samplesDownloaded))
                    {
                        UInt16 crc = _data[i];
                        UInt16 word3 = _data[i + 1];

                        UInt16 word2 = _data[i + 2];
                        UInt16 word1 = _data[i + 3];
                        UInt16 word0 = _data[i+4];
                        // Four 16-bit words are combined from the most significant to the least.
                        // For example, word3=0, word2=0, word1=1, word0=2 gives 65538. A top bit in word3
                        // overflows the long into a negative value.
                        long stamp = word0 + word1 * 65536L + word2 * 65536L * 65536L + word3 * 65536L * 65536L * 65536L;
                        text.Append((i / ChannelsDownloaded).ToString());
                        text.Append(",");
                        text.Append(crc);
                        text.Append(",");
                        text.Append(stamp);
                        outfile.WriteLine(text.ToString());
                        text.Clear();
                        // Together with the loop's ++i, this moves 7 words forward past the record
                        // just read.
                        i += 6;
                    }
                }

                outfile.Close();
            }
        }
    }
}
