using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    #region IRealTime

    /// <summary>
    /// Interface for real time info
    /// </summary>
    public interface IRealTime
    {
        /// <summary>
        /// list of the das channels
        /// </summary>
        /// <value>RealtimeDASChannels</value>
        List<int> RealtimeDASChannels { get; set; }
    }
    #endregion
}
