using System;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// Thrown by a command sent or running while its recorder is cancelled.
    /// </summary>
    public class CanceledException : Exception
    {
        public CanceledException() : base("The operation was cancelled.")
        {
        }
    }
}
