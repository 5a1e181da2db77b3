/*
 * Binds the generic Ribeye base to an EthernetConnection, adding nothing else.
 */
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Service
{
    public class EthernetRibeye : Ribeye<EthernetConnection>
    {
        /// <summary>
        /// Does no setup of its own.
        /// </summary>
        public EthernetRibeye()
        {
        }
    }
}
