using System;

namespace RALMEDEX.DASLib.Service
{
    #region IDownload

    /// <summary>
    /// Download request and outcome; the per-event arrays share one event index.
    /// </summary>
    public interface IDownload
    {
        /// <summary>
        /// what we want to download
        /// </summary>
        /// <value>WhatToDownload</value>
        DownloadRequest WhatToDownload { get; set; }

        /// <summary>
        /// data about what was downloaded
        /// </summary>
        /// <value>EventInfo</value>
        DownloadReport EventInfo { get; set; }

        /// <summary>
        /// Whether or not each event downloaded
        /// </summary>
        /// <value>EventDownloadedStatus</value>
        bool[] EventDownloadedStatus { get; set; }

        /// <summary>
        /// the guids of the events downloaded
        /// </summary>
        /// <value>EventGuids</value>
        Guid[] EventGuids { get; set; }

        /// <summary>
        /// Fault flags and arm attempts are kept per event, matching the other per-event arrays.
        /// </summary>
        ushort[] FaultFlags { get; set; }
        
        byte[] ArmAttempts { get; set; }

    }
    #endregion
}
