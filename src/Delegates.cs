/*
 * Declares the void delegate, taking one ServiceCallbackData, that the service action interfaces
 * accept as their callback.
 */
using RALMEDEX.DASLib.Command;

namespace RALMEDEX.DASLib.Service
{
    public delegate void ServiceCallback(ServiceCallbackData data);
}
