namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// The outcome a command reports to its callback; names for one outcome share one value.
    /// </summary>
    public enum CommandStatus
    {
        Success = 0,
        SUCCESS_BIT = Success,
        Failure = 1,
        Failed = Failure,
        FAIL_BIT = Failure,
        ErrorInCommunications = 2,
        Canceled = 3
    }

    /// <summary>
    /// What the callback of a command tells the command to do next.
    /// </summary>
    public enum CommandReceiveAction
    {
        NONE = 0,
        DONTCARE = NONE,
        DoNothing = NONE,
        Done = 1,
        CommandPacketCompleted = Done,
        Stop = 2
    }

    /// <summary>
    /// What an asynchronous command hands its callback.
    /// </summary>
    public interface ICommandReport
    {
        CommandStatus Status { get; }

        object CallbackObject { get; }
    }
}
