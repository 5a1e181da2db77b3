namespace RALMEDEX.DASLib.Service
{
    #region IDASReconfigure

    /// <summary>
    /// reconfiguring the DAS
    /// </summary>
    public interface IDASReconfigure
    {
        /// <summary>
        /// Get the max module count
        /// </summary>
        int GetMaxModuleCount();

        /// <summary>
        /// Set the max module count
        /// </summary>
        void SetMaxModuleCount(int count);
    }
    #endregion
}
