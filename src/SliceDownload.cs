using System;
using System.Collections.Concurrent;

using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.DAS.Concepts;

using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    partial class Slice<T>
    {
        /// <summary>
        /// Per-download state: the request, a running sample count and the active command, which is
        /// null until the download starts.
        /// </summary>
        protected class SliceDownloadState : SliceServiceAsyncInfo
        {
            public DownloadRequest Request;
            public UInt64 SamplesDownloaded;
            public QueryEventDataBase DownloadCommand;

            public SliceDownloadState(ServiceCallback cb, object cbObj, DownloadRequest _Request)
                : base(cb, cbObj)
            {
                this.Request = _Request;
                this.SamplesDownloaded = 0;
                this.DownloadCommand = null;
            }
        }

        /// <summary>
        /// Reports progress in percent, from 0 to 100. The constructor reports the initial step
        /// straight away.
        /// </summary>
        public class QueryDownloadProgress
        {
            private readonly SliceServiceAsyncInfo info;
            private readonly int TotalNumberOfSteps;
            private int CurrentStep;
            public QueryDownloadProgress(SliceServiceAsyncInfo _info, int steps, int initialStep) 
            {
                this.info = _info;
                TotalNumberOfSteps = steps;
                CurrentStep = initialStep;
                report();
            }

            private void report()
            {
                // With zero steps, or after stepping past the total, progress reports 100, so the
                // value never goes above 100 and there is no division by zero. For example, 3 of
                // 8 steps gives 37.
                if (CurrentStep <= TotalNumberOfSteps && TotalNumberOfSteps > 0)
                {
                    int pct = (int)(((double)(CurrentStep) / (double)(TotalNumberOfSteps)) * 100);
                    info.Progress(pct);
                }
                else
                    info.Progress(100);
            }

            public void Step()
            {
                CurrentStep++;
                report();
            }
        }

        private partial class QueryDownloadAsyncInfo : SliceServiceAsyncInfo
        {
            public int EventIndex { get; set; }
        }
    }
}
