using static RALMEDEX.DASLib.Command.CommandPacketBase;

namespace RALMEDEX.DASLib.Service
{
    #region IAutoArmStatus

    /// <summary>
    /// interface for AutoArm Status
    /// </summary>
    public interface IAutoArmStatus
    {
        /// <summary>
        /// Get and set command status based on result
        /// </summary>
        ///<value> CommandStatus AutoArmStatus</value>
        CommandStatus AutoArmStatus { get; set; }
    }
    #endregion
}
