/*
 * Declares the internal operations to enter real-time mode at a given rate and sample interval and
 * to exit it.
 */
using System;

namespace RALMEDEX.DASLib.Service
{
    interface IRealTimeActions
    {
        void RealTime(int samplesPerSec, int msBetweenSamples, ServiceCallback callback, Object userData, bool allowMultipleSampleRealtime);

        void ExitRealTimeMode(ServiceCallback callback, Object userData);
    }
}
