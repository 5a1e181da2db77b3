/*
 * Exposes time synchronization support and a system base time, both as read-only properties.
 */
using System;

namespace RALMEDEX.DASLib.Service
{
    public interface ITimeSynchronization
    {
        bool SupportsTimeSynchronization { get; }
        DateTime SystemBaseTime { get; }

    }
}
