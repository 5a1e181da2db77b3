/*
 * Reports progress of a flash erase as the last command status plus a completion percentage; the
 * class only holds these values and applies no range checks.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command;

namespace RALMEDEX.DASLib.Service
{
    public class FlashEraseStatus
    {
        public RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus LastError { get; set; }
        /// <summary>
        /// 0.0 - 100.0. 100 means done
        /// </summary>
        public float PercentComplete { get; set; }
    }
}
