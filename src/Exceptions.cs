/*
 * Three exception types that each pass only a message to Exception, so callers can catch the busy,
 * trigger-shorted and start-shorted cases separately.
 */
using System;

namespace RALMEDEX.DASLib.Service
{
    public class BusyException : Exception
    {
        public BusyException(string msg)
            : base(msg)
        {

        }
    }

    public class TriggerShortedException : Exception
    {
        public TriggerShortedException(string msg)
            : base(msg)
        {

        }
    }

    public class StartShortedException : Exception
    {
        public StartShortedException(string msg)
            : base(msg)
        {

        }
    }
    
}
