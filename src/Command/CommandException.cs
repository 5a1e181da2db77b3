using System;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// Why a command failed.
    /// </summary>
    public enum CommandErrorReason
    {
        ErrorOccurred,
        Disconnected,
        NoResponse,
        NoSlices,
        UnknownAttribute
    }

    /// <summary>
    /// A command that failed: no answer, a lost link or a failure status; the status, if any,
    /// stands in Data["Status"].
    /// </summary>
    public class CommandException : Exception
    {
        public CommandException(CommandErrorReason error, string message) : base(message)
        {
            Error = error;
        }

        public CommandErrorReason Error { get; set; }
    }
}
