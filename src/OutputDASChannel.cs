using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The base of a channel that drives an output; its XML is DASChannel's.
    /// </summary>
    [Serializable]
    public class OutputDASChannel : DASChannel
    {
        public OutputDASChannel()
        {
        }

        public OutputDASChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
        {
        }
    }
}
