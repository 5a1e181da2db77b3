/*
 * Defines the TSR AIR recorder over SLICE6_Base: its own table of minimum protocol versions per
 * command, its own event-data decoder and a cached maximum module count. TSRAIR<T> is the public
 * concrete type and adds only a constructor; the work lives in TSRAIR_Base<T>. InitMinProto builds
 * the table once and installs it as MinimumProtocols. GetQueryEventData hands downloads to
 * QueryEventData_TSRAIR, which looks back at this recorder for the requested start spot and for
 * the carried-over leftover samples. GetMaxModuleCount and SetMaxModuleCount share one cache
 * field: the getter fills it from the device, and the setter clears it before writing.
 */
using System;
using System.Collections.Generic;

using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib;
using RALMEDEX.DAS.Concepts;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Adds nothing to TSRAIR_Base beyond a public parameterless constructor. QueryEventData_TSRAIR
    /// recognizes recorders by this closed type with EthernetConnection or WINUSBConnection.
    /// </summary>
    public class TSRAIR<T> : TSRAIR_Base<T> where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        public TSRAIR(){}
    }

    /// <summary>
    /// Its max-module-count pair matches SLICE6BR_Base's logic but keeps its own cache field, so
    /// the two caches are independent.
    /// </summary>
    public class TSRAIR_Base<T> : SLICE6_Base<T>, IDASReconfigure where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// Private and typed byte, unlike the public int constant in SLICE6BR_Base.
        /// </summary>
        private const byte MIN_PROTOCOL_VER = 1;
        /// <summary>
        /// Filled by InitMinProto and then installed as MinimumProtocols by reference, so both
        /// names refer to one dictionary.
        /// </summary>
        private readonly Dictionary<RALMEDEX.DASLib.Communication.ProtocolLimited.Commands, byte> TSRAIR_MinimumProtocols = new Dictionary<RALMEDEX.DASLib.Communication.ProtocolLimited.Commands, byte>();

        /// <summary>
        /// Event data of a TSR AIR goes through its own decoder.
        /// </summary>
        protected override QueryEventDataBase GetQueryEventData()
        {
            // 120000 ms gives the download a two-minute timeout. The decoder's start-spot lookup
            // casts the recorder to TSRAIR with EthernetConnection or WINUSBConnection and throws
            // NotSupportedException for any other connection type. Downloads therefore decode only
            // for those two.
            return new QueryEventData_TSRAIR(this, 120000);
        }

        /// <summary>
        /// Initialize a dictionary of minimum protocol versions required for commands.
        /// </summary>
        public override void InitMinProto()
        {
            // Dictionary.Add throws on a repeated key, so a second call on the same instance fails
            // at this first entry.
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_CHANNELATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYCHANNELATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYCHANNELCREATIONDIAGNOSTICS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_DOWNLOADEVENT, MIN_PROTOCOL_VER);
            // Unlike the SLICE6BR_Base table, this one also lists download cancel, vendor status,
            // network attributes, line-noise filter and TEDS write entries.
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_CANCELDOWNLOADEVENT, MIN_PROTOCOL_VER);
            // An entry given a literal number instead of MIN_PROTOCOL_VER requires that higher
            // protocol version. Every such literal fits in a byte, so it converts implicitly.
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_SYSTEMATTRIBUTE, 22);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSYSTEMATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSYSTEMSTATUS, 136);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYEVENTSTATUS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_VENDOR_QUERYSTATUS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYSTORAGEATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_STORAGEATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYNETWORKATTRIBUTE, 134);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_REGISTRATIONATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYREGISTRATIONATTRIBUTE, 142);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_EXTERNALTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYEXTERNALTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_NETWORKATTRIBUTE, 136);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYTRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_TRIGGERATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYTRIGGERTYPEATTRIBUTE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_SET_DSP_FILTER_SETTING, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_SET_FDR_STREAM_RATE_DIVISOR, MIN_PROTOCOL_VER); 
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_SET_LINE_NOISE_FILTER, 138);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_LINE_NOISE_FILTER, 133);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RF_SETTINGS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_APPLY_RF_SETTINGS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_FLASH_LEDS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_UNCONFIGURE_CHANNELS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_UNCONFIGURE_CHANNEL, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_TEST_IP_ADDRESS, 133);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_CHANNEL_TEDS, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_WRITE_CHANNEL_TEDS, 133);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RESYNC_MODULE_ENABLE, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_RESYNCATTRIBUTE, 147);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERY_EVENTDELETE, 148);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_DELETEEVENT, MIN_PROTOCOL_VER);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_BISTATTRIBUTE, 139);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_BIST_CONTROL, 18);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_BIST_STATUS, 18);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_BIST_MEASUREMENT_DATA, 18);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_QUERYBISTATTRIBUTE, 19);
            TSRAIR_MinimumProtocols.Add(Communication.ProtocolLimited.Commands.PLIMIT_NETWORKSTATS, 27);
            MinimumProtocols = TSRAIR_MinimumProtocols;
        }

        /// <summary>
        /// A value of -1 means not yet queried; only a successful device read replaces it, so
        /// failures are retried on the next call. SetMaxModuleCount sets it back to -1.
        /// </summary>
        int _maxModuleCountTSRAIR = -1;
        /// <summary>
        /// Returns the maximum number of analog front ends which can be connected to the AIR. 
        /// </summary>
        public int GetMaxModuleCount()
        {
            // -1 is the unread marker, so a device value of -1 would be re-queried on every call
            // rather than cached.
            if (-1 == _maxModuleCountTSRAIR)
            {
                try
                {
                    // Construction, execution and the Int32 conversion all sit inside the try. A
                    // failure in any of them is logged and leads to the fallback, and the cache
                    // stays at -1.
                    QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(this) { Key = AttributeTypes.SystemAttributesSLICE2.MAX_CHANNEL_MODULES };
                    query.SyncExecute();

                    _maxModuleCountTSRAIR = Convert.ToInt32(query.Value);
                    return Convert.ToInt32(query.Value);
                }
                catch (Exception e)
                {
                    APILogger.Log("Failed to get max module count", SerialNumber, e);
                }
                // The modules already known, 0 when none are known yet.
                return (DASInfo != null && DASInfo.Modules != null) ? DASInfo.Modules.Length : 0;
            }
            else
            {
                return _maxModuleCountTSRAIR;
            }
        }

        /// <summary>
        /// Required for recording and streaming modes to specify the number of channels
        /// which will be recording data.
        /// </summary>
        public void SetMaxModuleCount(int count)
        {
            // Exceptions are logged and thrown, so the caller learns of a failed power-down or
            // attribute write. The cached count is cleared, so the next get reads the device.
            _maxModuleCountTSRAIR = -1;
            // An exception from DisablePowerSupply jumps straight to the catch, so nothing is
            // written when the power-down fails.
            try
            {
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
                // becomes 255. This writes REQUIRED_MODULES, while the getter reads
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


        /// These enums are defined in firmware.  Naming here
        /// mimics usage in the firmware.  
        protected enum TSR_AIR_HW_REVISION
        {
            /// <summary>
            /// The members have no explicit values, so they take 0 to 3 in order. Inserting or
            /// reordering one shifts the number of every member after it.
            /// </summary>
            REV_A,
            REV_B,
            DIR,
            DKR
        };
    }

}
