/*
 * Binds the generic TDAS service to EthernetConnection, adding no members of its own.
 */
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Service
{
    public class EthernetTDAS : TDAS<EthernetConnection>
    {
    }
}
