/*
 * Opens a short-lived probe link to the recorder, runs an identity query over it, and closes that
 * link before building anything else. The reported model picks a unit class by name from the
 * assembly that holds IDASCommunication. The unit is created, connected again with the same
 * string, and given the reported serial, firmware and protocol versions before InitMinProto runs.
 * An InfoResult built from the per-module identity is attached as DASInfo, and then the unit is
 * returned.
 */
using System;
using System.Linq;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Service;

namespace RALMEDEX.Common.Interface.DASFactory
{
    /// <summary>
    /// The start: connects to a recorder, asks it what it is, and hands back the unit object
    /// of its model, with its identity and modules filled in.
    /// </summary>
    public static class DASFactory
    {
        /// <summary>
        /// Connects to the recorder at the connect string ("host:port").
        /// </summary>
        public static IDASCommunication Connect(string connectString)
        {
            QueryIdentity identity;
            // Disposing the probe disconnects its FrameConnection, so its link is closed before
            // the unit opens its own.
            using (Communication<EthernetConnection> probe = new Communication<EthernetConnection>())
            {
                probe.Connect(connectString);
                identity = new QueryIdentity(probe);
                identity.SyncExecute();
            }
            // A model reported as M looks up "RALMEDEX.DASLib.Service.EthernetM"; GetType gives
            // null when no such type exists, hence the check below.
            Type unitType = typeof(IDASCommunication).Assembly.GetType("RALMEDEX.DASLib.Service.Ethernet" + identity.Model);
            if (unitType == null)
            {
                throw new NotSupportedException("No unit class for model " + identity.Model);
            }
            // Uses the parameterless constructor; the cast needs the class to derive from
            // Communication<EthernetConnection>, and the next line needs it to implement
            // IDASCommunication.
            Communication<EthernetConnection> unit = (Communication<EthernetConnection>)Activator.CreateInstance(unitType);
            IDASCommunication das = (IDASCommunication)unit;
            unit.Connect(connectString);
            unit.SerialNumber = identity.SerialNumber;
            unit.FirmwareVersion = identity.FirmwareVersion;
            unit.ProtocolVersion = identity.ProtocolVersion;
            unit.InitMinProto();
            // Each channel takes 2 bytes per sample clock, so modules of 8 and 6 channels give 2*8
            // + 2*6 = 28 bytes.
            InfoResult info = new InfoResult
            {
                OwningDAS = das,
                MaxNumberOfModules = (uint)identity.Modules.Length,
                MaxEventStorageSpaceInBytes = identity.StorageBytes,
                NumberOfBytesPerSampleClock = (uint)identity.Modules.Sum(m => 2 * m.NumberOfChannels),
                Modules = new InfoResult.Module[identity.Modules.Length]
            };
            for (int i = 0; i < identity.Modules.Length; i++)
            {
                QueryIdentity.ModuleIdentity module = identity.Modules[i];
                // MaxRecordingSamples is computed in double: 1,048,576 bytes over 8 channels gives
                // 65,536 samples, and zero channels gives Infinity, or NaN when storage is also
                // zero.
                info.Modules[i] = new InfoResult.Module
                {
                    OwningInfoResult = info,
                    ModuleArrayIndex = i,
                    SerialNumber = module.SerialNumber,
                    FirmwareVersion = module.FirmwareVersion,
                    NumberOfChannels = module.NumberOfChannels,
                    TypeOfModule = (InfoResult.Module.ModuleType)module.ModuleType,
                    MaxEventStorageSpaceInBytes = module.StorageBytes,
                    NumberOfBytesPerSampleClock = 2u * module.NumberOfChannels,
                    MaxRecordingSamples = module.StorageBytes / (2.0 * module.NumberOfChannels)
                };
            }
            // Max throws on an empty sequence, so with no modules NumberOfBridgeChannels keeps its
            // default.
            if (identity.Modules.Length > 0)
            {
                info.NumberOfBridgeChannels = identity.Modules.Max(m => m.NumberOfChannels);
            }
            // das and unit are the same object, so this info belongs to the connected unit.
            das.DASInfo = info;
            return das;
        }
    }
}
