namespace RALMEDEX.DASLib.Service
{
    #region IRangeBandwidthLimited

    /// <summary>
    /// Show that a channel is range bandwidth limed
    /// </summary>
    public interface IRangeBandwidthLimited
    {
        /// <summary>
        /// Read-only; reports whether range limits the channel bandwidth.
        /// </summary>
        bool RangeBandwidthLimited { get; }
    }
    #endregion
}
