using System;
using RALMEDEX.DASLib.Command.SLICE;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Turns a per-sample download request into the per-port values SLICE expects. A
    /// WhatToDownloadSlice2 passed in is copied as it is, so its ranges are not scaled a second
    /// time.
    /// </summary>
    public class WhatToDownloadSlice2 : DownloadRequest
    {
        private readonly ulong _numberOfChannels;
        private readonly int _pageSize;
        private readonly ulong _requestedStartSpot;

        public ulong RequestedStartSpot
        {
            get { return _requestedStartSpot; }
        }

        public WhatToDownloadSlice2(DownloadRequest dr, int numberOfChannels, int pageSize)
        {
            if (dr is WhatToDownloadSlice2)
            {
                var wtds2 = dr as WhatToDownloadSlice2;
                _numberOfChannels = (ulong) numberOfChannels;
                _pageSize = pageSize;
                DASChannelNumber = dr.DASChannelNumber;
                base.EndSample = dr.EndSample;
                EventNumber = dr.EventNumber;
                SamplesToSkip = dr.SamplesToSkip;
                StartSample = dr.StartSample;
                _requestedStartSpot = wtds2._requestedStartSpot;
            }
            else
            {
                //Both these are meant to be inclusive meaning that if start is start.000s
                //then we need to download that sample and the same for end.  The SLICE works 
                //different in that it takes values per port instead of per Sample.  So a (start,end)
                //(0,4) would be 0s downloading from Ports (0,4) but in a 4 channel device this would mean
                //actually download 1 Sample and 1.25 Ch0 Samples
                //so for SLICE, we modify the Start and End to be 0 and 20 respectively.
                _numberOfChannels = (ulong) numberOfChannels;
                _pageSize = pageSize;
                DASChannelNumber = dr.DASChannelNumber;
                // The end is inclusive, so it becomes the last port of the last sample. For
                // example, EndSample 4 with 4 channels gives 19.
                base.EndSample = (dr.EndSample + 1)*_numberOfChannels - 1;
                EventNumber = dr.EventNumber;
                SamplesToSkip = dr.SamplesToSkip;
                // The start port is rounded down to a whole page. For example, StartSample 10 with
                // 4 channels and page size 16 gives 40/16 = 2, so the start is 32, while
                // RequestedStartSpot keeps 40.
                var start = Math.Truncate((dr.StartSample*(double) numberOfChannels)/pageSize);
                StartSample = Convert.ToUInt64(start*pageSize);
                _requestedStartSpot = dr.StartSample*(ulong) numberOfChannels;
            }
        }

        public override ulong EndSample
        {
            get { return base.EndSample; }
            // The setter scales by channel count like the constructor does, so assign a sample
            // number, not a port number; the getter returns the scaled port value.
            set { base.EndSample = (value + 1)*_numberOfChannels - 1; }
        }

        public override ulong StartSample
        {
            get { return base.StartSample; }
            set { base.StartSample = value; }
        }
    }
}
