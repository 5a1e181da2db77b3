using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The base of an output channel that drives a digital line; its XML is DASChannel's.
    /// </summary>
    [Serializable]
    public class DigitalOutputDASChannel : OutputDASChannel
    {
        public DigitalOutputDASChannel()
        {
        }

        public DigitalOutputDASChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
        {
        }
    }
}
