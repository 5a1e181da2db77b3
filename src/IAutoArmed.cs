namespace RALMEDEX.DASLib.Service
{
    #region IAutoArmed

    /// <summary>
    /// boolean to sniff if the DAS is armed
    /// </summary>
    public interface IAutoArmed
    {
        /// <summary>
        /// Get and Set if Auto Arm is Armed
        /// </summary>
        /// <value>AutoArmed</value>
        bool AutoArmed { get; set; }
    }
    #endregion
}
