namespace RALMEDEX.DASLib.Service
{
    #region IInformation

    /// <summary>
    /// Communication details for the unit, set after querying it.
    /// </summary>
    public interface IInformation
    {
        /// <summary>
        /// DAS communication info
        /// </summary>
        /// <value>DASInfo</value>
        InfoResult DASInfo { get; set; }
    }

    #endregion
}
