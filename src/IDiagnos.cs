namespace RALMEDEX.DASLib.Service
{
    #region IDiagnos

    /// <summary>
    /// Holds per-channel diagnostic selections and results; the two arrays are paired by channel
    /// index.
    /// </summary>
    public interface IDiagnos
    {
        /// <summary>
        /// the diagnostics options
        /// </summary>
        /// <value>ChannelDiagnostics</value>
        DiagnosticsActions[] ChannelDiagnostics { get; set; }

        /// <summary>
        /// the results of selected diagnostics options
        /// </summary>
        /// <value>ChannelDiagnosticsResults</value>
        DiagnosticsResult[] ChannelDiagnosticsResults { get; set; }

        /// <summary>
        /// the base input values
        /// </summary>
        /// <value>BaseInput</value>
        BaseInputValues BaseInput { get; set; }
    }
    #endregion
}
