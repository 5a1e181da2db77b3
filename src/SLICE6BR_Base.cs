/*
 * Keeps a per-command table of minimum protocol versions and a cached maximum module count for a
 * SLICE6-based recorder, on top of SLICE6_Base. InitMinProto builds the table once and installs it
 * as MinimumProtocols. GetMaxModuleCount reads the MAX_CHANNEL_MODULES system attribute on its
 * first call and serves the cached value after that. If the read fails, it falls back to the count
 * of already known modules. SetMaxModuleCount clears that cache, powers down the first module's
 * supply when modules are known, and writes the REQUIRED_MODULES attribute, so the next get goes
 * back to the device.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;

using RALMEDEX;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    public class SLICE6BR_Base<T> : SLICE6_Base<T>, IDASReconfigure where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// Typed int, yet it fills byte-valued entries; as a constant that fits in a byte it
        /// converts implicitly. Most commands in the table use it.
        /// </summary>
        public const int MIN_PROTOCOL_VER = 1;
        public const int UDP_REALTIME_STREAM = 1;
        /// <summary>
        /// SET_DSP_FILTER_SETTINGS and RECORD_AND_STREAM_SUBSAMPLE go into the table as these
        /// numbers cast to the command enum, not as named enum members.
        /// </summary>
        public const int SET_DSP_FILTER_SETTINGS = 28;
        public const int RECORD_AND_STREAM_SUBSAMPLE = 29;
        /// <summary>
        /// Only InitMinProto fills it, and the same instance then becomes MinimumProtocols, so both
        /// names refer to one dictionary and a later change to either shows in both.
        /// </summary>
        private readonly Dictionary<RALMEDEX.DASLib.Communication.ProtocolLimited.Commands, Byte> SLICE6ABR_MinimumProtocols = new Dictionary<RALMEDEX.DASLib.Communication.ProtocolLimited.Commands, byte>();


        /// <summary>
        /// Stays -1 until a caller assigns an index.
        /// </summary>
        public int DASIndex { get; set; } = -1;

        /// <summary>
        /// Dictionary.Add throws on a key already present, so a second call on the same instance
        /// fails at the first entry. Call it once.
        /// </summary>
        public override void InitMinProto()
        {
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_CHANNELATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYCHANNELATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYCHANNELCREATIONDIAGNOSTICS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_DOWNLOADEVENT, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_SYSTEMATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSYSTEMATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSYSTEMSTATUS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYEVENTSTATUS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSTORAGEATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_STORAGEATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_REGISTRATIONATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYREGISTRATIONATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_EXTERNALTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYEXTERNALTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_TRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYTRIGGERTYPEATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add((Communication.ProtocolLimited.Commands)SET_DSP_FILTER_SETTINGS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add((Communication.ProtocolLimited.Commands)RECORD_AND_STREAM_SUBSAMPLE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RF_SETTINGS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_APPLY_RF_SETTINGS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_FLASH_LEDS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_UNCONFIGURE_CHANNELS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_UNCONFIGURE_CHANNEL, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_TEST_IP_ADDRESS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_CHANNEL_TEDS, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RESYNC_MODULE_ENABLE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RESYNCATTRIBUTE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_EVENTDELETE, MIN_PROTOCOL_VER);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_DELETEEVENT, MIN_PROTOCOL_VER);
            // The SOH and BIST entries carry higher versions given as literals. All other entries
            // use MIN_PROTOCOL_VER.
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_SOH, 2);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_INITIALIZE_SOH, 2);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYBISTATTRIBUTE, 14);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_BIST_MEASUREMENT_METADATA, 18);
            SLICE6ABR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_NETWORKSTATS, MIN_PROTOCOL_VER);
            MinimumProtocols = SLICE6ABR_MinimumProtocols;
        }

        /// <summary>
        /// -1 marks the count as not read yet. Only a successful query stores a value, so after a
        /// failure every call queries the device again. A device value of -1 would also never stay
        /// cached.
        /// </summary>
        int _maxModuleCountS6BR = -1;
        public int  GetMaxModuleCount()
        {
            if (-1 == _maxModuleCountS6BR)
            {
                try
                {
                    // Construction, execution and the Int32 conversion all sit inside the try. A
                    // failure in any of them therefore reaches the fallback below instead of the
                    // caller.
                    QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(this) { Key = AttributeTypes.SystemAttributesSLICE2.MAX_CHANNEL_MODULES };
                    query.SyncExecute();

                    // The cache is set before returning, so later calls skip the device until
                    // SetMaxModuleCount clears it.
                    _maxModuleCountS6BR = Convert.ToInt32(query.Value);
                    return Convert.ToInt32(query.Value);
                }
                catch (Exception e)
                {
                    APILogger.Log("Failed to get max module count", SerialNumber, e);
                }
                // Falls back to the number of modules already known (0 when none are known yet),
                // so the caller still gets a count when the query fails.
                return (DASInfo != null && DASInfo.Modules != null) ? DASInfo.Modules.Length : 0;
            }
            else
            {
                return _maxModuleCountS6BR;
            }
        }

        /// <summary>
        /// Errors are logged and thrown, so the caller learns when the count was not applied. The
        /// cached count is cleared, so the next get reads the device.
        /// </summary>
        public void SetMaxModuleCount(int count)
        {
            // Cleared before the try, so it stays cleared even when the power-down or the write
            // below throws.
            _maxModuleCountS6BR = -1;
            try
            {
                // With no known modules the power-down is skipped and the attribute is still
                // written.
                if (DASInfo != null
                    && DASInfo.Modules != null
                    && DASInfo.Modules.Length > 0)
                {
                    // Disabling the power supply prior to setting the max module count is necessary for
                    // a bug in S6DB. This should be ok with SLICE6BR.
                    DisablePowerSupply(DASInfo.Modules[0].TypeOfModule, 1);
                }
                SetSystemAttributeSLICE2 cmdSetMaxModule3 = new SetSystemAttributeSLICE2(this);
                // The count is narrowed to a byte; in an unchecked context 300 becomes 44 and -1
                // becomes 255. This writes REQUIRED_MODULES, while GetMaxModuleCount reads
                // MAX_CHANNEL_MODULES.
                cmdSetMaxModule3.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributesSLICE2.REQUIRED_MODULES, (Byte)count, true);
                cmdSetMaxModule3.SyncExecute();
            }
            catch (Exception e)
            {
                APILogger.Log("Failed to set max module count", SerialNumber, e);
                throw;
            }
        }

    }

}
