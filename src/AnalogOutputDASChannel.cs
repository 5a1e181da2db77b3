using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The base of an output channel of analog kind, such as a squib; its XML is DASChannel's.
    /// </summary>
    [Serializable]
    public class AnalogOutputDASChannel : OutputDASChannel
    {
        public AnalogOutputDASChannel()
        {
        }

        public AnalogOutputDASChannel(DASModule owner, int channelNumber) : base(owner, channelNumber)
        {
        }
    }
}
