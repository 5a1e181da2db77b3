using System;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Thrown when a recorder is used while its link is not open.
    /// </summary>
    public class NotConnectedException : Exception
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }
}
