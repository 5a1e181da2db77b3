/*
 * Describes a storage area's contents as an array of per-event records, each carrying that event's
 * module configurations, identity, timing, fault flags and download state; both types only hold
 * data.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Used to represent the structure of a DAS storage area.
    /// </summary>
    public class DownloadReport
    {
        public DownloadReport.EventInfo[] Events { get; set; }

        public DownloadReport()
        {
            // Events starts null rather than as an empty array, so readers must check for null
            // before iterating.
            this.Events = null;
        }
        public class EventInfo
        {
            public DASModule[] Modules { get; set; }
            public int EventNumber { get; set; }
            public Guid TestGUID { get; set; }
            public ushort FaultFlags { get; set; }
            public byte ArmAttempts { get; set; }
            public DateTime TestTime { get; set; }
            public string TestID { get; set; }
            public string Description { get; set; }
            public bool HasBeenDownloaded { get; set; }
        }
    }
}
