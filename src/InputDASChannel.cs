using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The base of a channel that records an input; its XML is DASChannel's.
    /// </summary>
    [Serializable]
    public class InputDASChannel : DASChannel
    {
        public InputDASChannel()
        {
        }

        public InputDASChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
        {
        }
    }
}
