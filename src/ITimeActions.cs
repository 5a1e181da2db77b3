/*
 * Declares the internal operations to synchronize to a given DateTime and to query the time, both
 * through a callback.
 */
using System;

namespace RALMEDEX.DASLib.Service
{
    interface ITimeActions
    {
        void Synchronize(ServiceCallback callback, object userData, DateTime time);

        void QueryTime(ServiceCallback callback, object userData);

    }
}
