using System;
using System.Collections.Generic;
using System.Linq;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;

using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    public class QueryEventData_SLICE6 : QueryEventDataBase
    {

        public override ulong FirstSample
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
        public override ulong LastSample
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
        public QueryEventData_SLICE6(ICommunication sock)
            : base(sock)
        {
            LogCommands = false;
        }
        public QueryEventData_SLICE6(ICommunication sock, int TimeoutMillisec)
            : base(sock, TimeoutMillisec)
        {
            LogCommands = false;
        }

        /// <summary>
        /// Every Ethernet recorder of the SLICE2 family carries a requested start. Any other
        /// recorder makes download post-processing throw.
        /// </summary>
        private ulong GetRequestedStartSpot()
        {
            if (recorder is SLICE2_Base<EthernetConnection>)
            {
                return (((SLICE2_Base<EthernetConnection>)recorder).WhatToDownload as WhatToDownloadSlice2).RequestedStartSpot;
            }
            else
            {
                throw new NotSupportedException("GetRequestedStartSport not supported for " + recorder.ConnectString);
            }
        }
        /// <summary>
        /// For other recorder types the tail is silently dropped.
        /// </summary>
        private void PushLeftOverData(ushort[] daters)
        {
            if (recorder is SLICE2_Base<EthernetConnection>)
            {
                ((SLICE2_Base<EthernetConnection>)recorder).PushLeftOverData(daters);
            }

        }
        protected override CommandReceiveAction WholePackagePost()
        {
            CommandStatus stat = CommandStatus.Success;
            if (response.Status != CommandPacketBase.CommandStatus.SUCCESS)
            {
                //we want to tell the caller that it didn't work
                int i = (int)response.Status;
                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" +
                    CommandPacketBase.StatusLabels[i] + " (0x" + i.ToString("X") + ")");
                stat = CommandStatus.Failed;
            }
            //convert this report to a QueryEventReport
            QueryEventDataReport ournotify = new QueryEventDataReport(stat, UserCallbackData);
            ournotify.data = new short[_channelsDownloaded][];
            for (int i = 0; i < _channelsDownloaded; i++)
            {
                // A failed reply brought no samples, so nothing is decoded for it.
                ournotify.data[i] = new short[0];
                if (stat == CommandStatus.Success)
                {
                    GetChannelData(i, out ournotify.data[i]);
                }
            }


            var requestedStartSpot = GetRequestedStartSpot();

            // Only a good reply carries its tail over; after a failed one the left-over stays.
            if (stat == CommandStatus.Success && (FirstSample + Convert.ToUInt64(_data.Length)) >= requestedStartSpot)
            {
                if (FirstSample > requestedStartSpot)
                {
                    int iTemp = Convert.ToInt32(Math.Truncate((double)_data.Length / (double)(this.ChannelsDownloaded)));
                    ushort[] dataSaved = new ushort[_data.Length - iTemp * this.ChannelsDownloaded];
                    for (int i = 0; i < dataSaved.Length; i++)
                    {
                        dataSaved[i] = _data[i + (iTemp * this.ChannelsDownloaded)];
                    }
                    PushLeftOverData(dataSaved);
                }
                else
                {
                    Int32 iSpot = Convert.ToInt32(requestedStartSpot - FirstSample);
                    Int32 iComplete = Convert.ToInt32(Math.Truncate(((double)_data.Length - (double)iSpot) / (double)((this.ChannelsDownloaded))));
                    ushort[] dataSaved = new ushort[_data.Length - iSpot - iComplete * this.ChannelsDownloaded];
                    for (int i = 0; i < dataSaved.Length; i++)
                    {
                        dataSaved[i] = _data[i + (iSpot) + (iComplete * this.ChannelsDownloaded)];
                    }
                    PushLeftOverData(dataSaved);
                }
            }

            string temp = string.Format("Unit: {0}\n\tStartSample: {1}, EndSample: {2}",
                this.recorder.SerialNumber,
                this.FirstSample,
                this.LastSample);
            APILogger.Log(temp);
            return UserCallback.Invoke(ournotify);
        }
        private ushort[] PopLeftOverData()
        {
            if (recorder is SLICE2_Base<EthernetConnection>)
            {
               return ((SLICE2_Base<EthernetConnection>)recorder).PopLeftOverData();
            }
            else
            {
                throw new NotImplementedException();
            }
        }
        protected override CommandReceiveAction WholePackage()
        {
            if (response.Status != CommandPacketBase.CommandStatus.SUCCESS)
                return CommandReceiveAction.DONTCARE;

            // Each sample takes two bytes in the parameter. An odd trailing byte is dropped by the
            // integer division.
            _samplesDownloaded = (ulong)response.Parameter.LongLength / 2;
            // Values left from the previous block go first, so they complete the row that was
            // split across the two reads.
            ushort[] tempData = PopLeftOverData();
            _data = new ushort[_samplesDownloaded + (ulong)tempData.LongLength];
            tempData.CopyTo(_data, 0);
            for (int i = 0; i < (int)_samplesDownloaded; i++)
                response.GetParameter((2 * i), ref _data[i + tempData.Length]);

            return CommandReceiveAction.DONTCARE;
        }

        /// <summary>
        /// GetChannelData--get the unscaled data for the requested channel (0-based)
        /// </summary>
        /// <param name="channel">The channel we want the data for</param>
        /// <param name="signedADC">The unscaled data, array of signed integers that are NOT offset from zero</param>
        /// <remarks>
        /// You have to know what the range values are other wise you wont be able to scale the data.
        /// </remarks>
        public override void GetChannelData(Int32 channel, out Int16[] signedADC)
        {
            if (channel < 0 || channel >= _channelsDownloaded)
            {
                throw (new ApplicationException("QueryEventData.GetChannelData: Data requested on a " +
                    "channel that wasn't downloaded."));
            }

            // The whole block lies before the requested start, or ends right at it, so this
            // channel gets no samples from it.
            if ((Convert.ToUInt64(_data.Length) + FirstSample) <= GetRequestedStartSpot())
            {
                signedADC = new Int16[0];
                return;
            }
            Int32 iSpot = 0;

            if (GetRequestedStartSpot() > FirstSample)
            {
                iSpot = Convert.ToInt32(GetRequestedStartSpot() - FirstSample);
            }
            ushort sd;
            List<Int16> workList = new List<Int16>(1024);
            System.Diagnostics.Trace.Assert(_data.Length > iSpot,string.Format("data length: {0} is less than offset: {1}",_data.Length, iSpot ));
            // Only complete rows past the offset are decoded, so a partial row never yields a
            // value for just some of the channels.
            Int32 iLoop = Convert.ToInt32(Math.Truncate((double)(_data.Length-iSpot) / (double)(this.ChannelsDownloaded)));
            for (Int32 i = 0; i < iLoop; i++)
            {

                sd = _data[i * this.ChannelsDownloaded + channel+iSpot];
                // unofset to signed
                // byte swap for intel
                //((between 7fff and 8000 there is a wrap to 0000.  adding 8000 removes the 0 location and makes it into a continuous line)
                workList.Add((Int16)((((sd & 0xff) << 8) | ((sd >> 8) & 0xff)) + 32768));
            }
            signedADC = workList.ToArray();
        }

        public override void GetRawIndexedData(int index, out ushort[] data)
        {
            // The output length is the sample count of this packet only. The index plus that count
            // must stay within _data, which also holds the carried-over values.
            data = new ushort[_samplesDownloaded];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = _data[i + index];
            }
        }

    }
}
