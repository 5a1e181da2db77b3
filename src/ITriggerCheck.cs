namespace RALMEDEX.DASLib.Service
{
    #region ITriggerCheck

    /// <summary>
    /// Latest trigger check outcome, replaced on each run.
    /// </summary>
    public interface ITriggerCheck
    {
        /// <summary>
        /// trigger check results
        /// </summary>
        /// <value>TriggerResult</value>
        TriggerCheckResult TriggerResult { get; set; }
    }
    #endregion
}
