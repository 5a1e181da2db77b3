namespace RALMEDEX.DASLib.Service
{
    #region IArmStatus

    /// <summary>
    /// interface for the arm status
    /// </summary>
    public interface IArmStatus
    {
        /// <summary>
        /// Arm Status for DAS
        /// </summary>
        /// <value>DASArmStatus</value>
        ArmStatus DASArmStatus { get; set; }
    }
    #endregion
}
