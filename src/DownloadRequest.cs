using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Service
{
    public class DownloadRequest
    {
        /// <summary>
        /// A DASChannelNumber of 0xFF requests every channel.
        /// </summary>
        public const byte ALL_CHANNELS = 0xFF;
        public ushort EventNumber {get;set;}

        //Extra channel stuff for SLICE6
        public byte DASChannelNumber { get; set; }

        //qc
        public virtual ulong StartSample { get; set; }
        /// <summary>
        /// StartSample and EndSample are virtual so subclasses can derive the range.
        /// </summary>
        public virtual ulong EndSample { get; set; }

        //Used by download mode more than real download, but put it here for now
        public ulong SamplesToSkip { get; set; }

    }
}
