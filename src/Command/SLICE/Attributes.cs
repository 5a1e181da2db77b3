using System;
using System.IO;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.Command.SLICE
{
    #region Common bases

    /// <summary>
    /// Reads one attribute under a key of TKey from the store the code names, on the device the
    /// request addresses. Request: u16 key. Response: the value, a u8 AttributeDataTypes tag then
    /// the value (strings UTF-8 after a u16 length, arrays a u16 count and the elements); status
    /// UnknownAttribute when the store does not hold the key.
    /// </summary>
    public abstract class QueryAttribute<TKey> : CommandBase where TKey : struct
    {
        protected QueryAttribute(ICommunication sock, Codes code, int timeoutMillisec) : base(sock, (ushort)code, timeoutMillisec)
        {
        }

        /// <summary>
        /// The key to read.
        /// </summary>
        public TKey Key { get; set; }

        /// <summary>
        /// The value read, typed as the recorder stores it (an array of the element type for
        /// arrays); null until the command has run.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The type the value came as.
        /// </summary>
        public AttributeDataTypes DataType { get; set; }

        /// <summary>
        /// The device the request addresses: 0 the recorder itself, n the stacked module n.
        /// </summary>
        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public byte DeviceGroup
        {
            get { return command.DeviceGroup; }
            set { command.DeviceGroup = value; }
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Convert.ToUInt16(Key));
        }

        protected override CommandReceiveAction WholePackage()
        {
            AttributeDataTypes type;
            Value = AttributeValue.Read(ResponseReader(), out type);
            DataType = type;
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Writes attribute values under keys of TKey to the store the code names, on the device the
    /// request addresses. Request: u16 count, then per value u16 key, u8 overwrite flag (0 keeps a
    /// value already stored) and the value (u8 AttributeDataTypes tag, then the value). Response:
    /// no parameters.
    /// </summary>
    public abstract class SetDeviceAttribute<TKey> : SetAttribute<TKey> where TKey : struct
    {
        protected SetDeviceAttribute(ICommunication sock, Codes code, int timeoutMillisec) : base(sock, (ushort)code, timeoutMillisec)
        {
        }

        /// <summary>
        /// The device the request addresses: 0 the recorder itself, n the stacked module n.
        /// </summary>
        public byte DeviceID
        {
            get { return command.DeviceID; }
            set { command.DeviceID = value; }
        }

        public byte DeviceGroup
        {
            get { return command.DeviceGroup; }
            set { command.DeviceGroup = value; }
        }
    }

    /// <summary>
    /// Lists the keys a store holds. Request: no parameters (QueryEventAttributeKeys: u16 event
    /// number). Response: u16 count, then count u16 keys.
    /// </summary>
    public abstract class QueryAttributeKeys : CommandBase
    {
        protected QueryAttributeKeys(ICommunication sock, Codes code, int timeoutMillisec) : base(sock, (ushort)code, timeoutMillisec)
        {
        }

        public ushort[] Keys { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Keys = new ushort[reader.ReadUInt16()];
            for (int i = 0; i < Keys.Length; i++)
            {
                Keys[i] = reader.ReadUInt16();
            }
            return CommandReceiveAction.Done;
        }
    }

    #endregion

    #region System attributes

    /// <summary>
    /// Reads a system attribute (code QuerySystemAttribute). Request: u16 key. Response: u8
    /// AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute : QueryAttribute<SystemAttributes>
    {
        public QuerySystemAttribute(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QuerySystemAttribute(ICommunication sock, int timeoutMillisec) : base(sock, Codes.QuerySystemAttribute, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes system attributes (code SetSystemAttribute). Request: u16 count, then per value u16
    /// key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute : SetDeviceAttribute<SystemAttributes>
    {
        public SetSystemAttribute(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public SetSystemAttribute(ICommunication sock, int timeoutMillisec) : base(sock, Codes.SetSystemAttribute, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE2-generation system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE2 : QueryAttribute<SystemAttributesSLICE2>
    {
        public QuerySystemAttributeSLICE2(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QuerySystemAttributeSLICE2(ICommunication sock, int timeoutMillisec) : base(sock, Codes.QuerySystemAttribute, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE2-generation system attributes (code SetSystemAttribute). Request: u16 count,
    /// then per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE2 : SetDeviceAttribute<SystemAttributesSLICE2>
    {
        public SetSystemAttributeSLICE2(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 system attribute (code QuerySystemAttribute). Request: u16 key. Response:
    /// u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE6 : QueryAttribute<SystemAttributesSLICE6>
    {
        public QuerySystemAttributeSLICE6(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE6 system attributes (code SetSystemAttribute). Request: u16 count, then per
    /// value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE6 : SetDeviceAttribute<SystemAttributesSLICE6>
    {
        public SetSystemAttributeSLICE6(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 AIR system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE6AIR : QueryAttribute<SystemAttributesSLICE6AIR>
    {
        public QuerySystemAttributeSLICE6AIR(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE6 AIR system attributes (code SetSystemAttribute). Request: u16 count, then
    /// per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE6AIR : SetDeviceAttribute<SystemAttributesSLICE6AIR>
    {
        public SetSystemAttributeSLICE6AIR(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 ABR system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE6ABR : QueryAttribute<SystemAttributesSLICE6ABR>
    {
        public QuerySystemAttributeSLICE6ABR(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE6 ABR system attributes (code SetSystemAttribute). Request: u16 count, then
    /// per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE6ABR : SetDeviceAttribute<SystemAttributesSLICE6ABR>
    {
        public SetSystemAttributeSLICE6ABR(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE TC system attribute (code QuerySystemAttribute). Request: u16 key. Response:
    /// u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICETC : QueryAttribute<SystemAttributesSLICETC>
    {
        public QuerySystemAttributeSLICETC(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE TC system attributes (code SetSystemAttribute). Request: u16 count, then per
    /// value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICETC : SetDeviceAttribute<SystemAttributesSLICETC>
    {
        public SetSystemAttributeSLICETC(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a TSR AIR system attribute (code QuerySystemAttribute). Request: u16 key. Response:
    /// u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeTSRAIR : QueryAttribute<SystemAttributesTSRAIR>
    {
        public QuerySystemAttributeTSRAIR(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes TSR AIR system attributes (code SetSystemAttribute). Request: u16 count, then per
    /// value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeTSRAIR : SetDeviceAttribute<SystemAttributesTSRAIR>
    {
        public SetSystemAttributeTSRAIR(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 DB system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE6DB : QueryAttribute<SystemAttributesSLICE6DB>
    {
        public QuerySystemAttributeSLICE6DB(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE6 DB system attributes (code SetSystemAttribute). Request: u16 count, then per
    /// value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE6DB : SetDeviceAttribute<SystemAttributesSLICE6DB>
    {
        public SetSystemAttributeSLICE6DB(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 DB3 system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICE6DB3 : QueryAttribute<SystemAttributesSLICE6DB3>
    {
        public QuerySystemAttributeSLICE6DB3(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE6 DB3 system attributes (code SetSystemAttribute). Request: u16 count, then
    /// per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICE6DB3 : SetDeviceAttribute<SystemAttributesSLICE6DB3>
    {
        public SetSystemAttributeSLICE6DB3(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a power unit's system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributePowerPro : QueryAttribute<SystemAttributesPowerPro>
    {
        public QuerySystemAttributePowerPro(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a power unit's system attributes (code SetSystemAttribute). Request: u16 count,
    /// then per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributePowerPro : SetDeviceAttribute<SystemAttributesPowerPro>
    {
        public SetSystemAttributePowerPro(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE PRO DB system attribute (code QuerySystemAttribute). Request: u16 key.
    /// Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttributeSLICEPRODB : QueryAttribute<SystemAttributesSLICEPRODB>
    {
        public QuerySystemAttributeSLICEPRODB(ICommunication sock) : base(sock, Codes.QuerySystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes SLICE PRO DB system attributes (code SetSystemAttribute). Request: u16 count, then
    /// per value u16 key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttributeSLICEPRODB : SetDeviceAttribute<SystemAttributesSLICEPRODB>
    {
        public SetSystemAttributeSLICEPRODB(ICommunication sock) : base(sock, Codes.SetSystemAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Lists the keys of the system attribute store (code QuerySystemAttributeKeys). Request:
    /// none. Response: u16 count, count u16 keys.
    /// </summary>
    public class QuerySystemAttributeKeys : QueryAttributeKeys
    {
        public QuerySystemAttributeKeys(ICommunication sock) : base(sock, Codes.QuerySystemAttributeKeys, DefaultTimeoutMillisec)
        {
        }
    }

    #endregion

    #region Module attributes

    /// <summary>
    /// Reads a bridge module's attribute (code QueryModuleAttribute, device id = the module).
    /// Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_Bridge : QueryAttribute<SystemAttributes_Bridge>
    {
        public QuerySystemAttribute_Bridge(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a bridge module's attributes (code SetModuleAttribute, device id = the module).
    /// Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes tag,
    /// value. Response: none.
    /// </summary>
    public class SetSystemAttribute_Bridge : SetDeviceAttribute<SystemAttributes_Bridge>
    {
        public SetSystemAttribute_Bridge(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads an IEPE module's attribute (code QueryModuleAttribute, device id = the module).
    /// Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_IEPE : QueryAttribute<SystemAttributes_IEPE>
    {
        public QuerySystemAttribute_IEPE(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_BridgeSlice6 : QueryAttribute<SystemAttributes_BridgeSlice6>
    {
        public QuerySystemAttribute_BridgeSlice6(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a SLICE6 bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_BridgeSlice6 : SetDeviceAttribute<SystemAttributes_BridgeSlice6>
    {
        public SetSystemAttribute_BridgeSlice6(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 ABR bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_BridgeSlice6ABR : QueryAttribute<SystemAttributes_BridgeSlice6ABR>
    {
        public QuerySystemAttribute_BridgeSlice6ABR(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a SLICE6 ABR bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_BridgeSlice6ABR : SetDeviceAttribute<SystemAttributes_BridgeSlice6ABR>
    {
        public SetSystemAttribute_BridgeSlice6ABR(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE6 AIR bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_BridgeSlice6Air : QueryAttribute<SystemAttributes_BridgeSlice6Air>
    {
        public QuerySystemAttribute_BridgeSlice6Air(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a SLICE6 AIR bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_BridgeSlice6Air : SetDeviceAttribute<SystemAttributes_BridgeSlice6Air>
    {
        public SetSystemAttribute_BridgeSlice6Air(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE TC bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_BridgeSliceTC : QueryAttribute<SystemAttributes_BridgeSTC>
    {
        public QuerySystemAttribute_BridgeSliceTC(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a SLICE TC bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_BridgeSTC : SetDeviceAttribute<SystemAttributes_BridgeSTC>
    {
        public SetSystemAttribute_BridgeSTC(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a TSR AIR bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_BridgeTSRAir : QueryAttribute<SystemAttributes_BridgeTSRAir>
    {
        public QuerySystemAttribute_BridgeTSRAir(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a TSR AIR bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_BridgeTSRAir : SetDeviceAttribute<SystemAttributes_BridgeTSRAir>
    {
        public SetSystemAttribute_BridgeTSRAir(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a SLICE2 bridge module's attribute (code QueryModuleAttribute, device id = the
    /// module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_Slice2Bridge : QueryAttribute<SystemAttributes_Bridge_SLICE2>
    {
        public QuerySystemAttribute_Slice2Bridge(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a SLICE2 bridge module's attributes (code SetModuleAttribute, device id = the
    /// module). Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes
    /// tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_Bridge_SLICE2 : SetDeviceAttribute<SystemAttributes_Bridge_SLICE2>
    {
        public SetSystemAttribute_Bridge_SLICE2(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a third-generation SLICE2 bridge module's attribute (code QueryModuleAttribute,
    /// device id = the module). Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_Slice2Bridge_GEN3 : QueryAttribute<SystemAttributes_Bridge_SLICE2_GEN3>
    {
        public QuerySystemAttribute_Slice2Bridge_GEN3(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a third-generation SLICE2 bridge module's attributes (code SetModuleAttribute,
    /// device id = the module). Request: u16 count, then per value u16 key, u8 overwrite, u8
    /// AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetSystemAttribute_Slice2Bridge_GEN3 : SetDeviceAttribute<SystemAttributes_Bridge_SLICE2_GEN3>
    {
        public SetSystemAttribute_Slice2Bridge_GEN3(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads a TOM module's attribute (code QueryModuleAttribute, device id = the module).
    /// Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QuerySystemAttribute_Slice_TOM : QueryAttribute<SystemAttributes_Bridge_SLICE_TOM>
    {
        public QuerySystemAttribute_Slice_TOM(ICommunication sock) : base(sock, Codes.QueryModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes a TOM module's attributes (code SetModuleAttribute, device id = the module).
    /// Request: u16 count, then per value u16 key, u8 overwrite, u8 AttributeDataTypes tag,
    /// value. Response: none.
    /// </summary>
    public class SetSystemAttributes_Bridge_SLICE_TOM : SetDeviceAttribute<SystemAttributes_Bridge_SLICE_TOM>
    {
        public SetSystemAttributes_Bridge_SLICE_TOM(ICommunication sock) : base(sock, Codes.SetModuleAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    #endregion

    #region User attributes

    /// <summary>
    /// Reads a user attribute (code QueryUserAttribute). Request: u16 key. Response: u8
    /// AttributeDataTypes tag, value.
    /// </summary>
    public class QueryUserAttribute : QueryAttribute<SliceUserAttributes>
    {
        public QueryUserAttribute(ICommunication sock) : base(sock, Codes.QueryUserAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes user attributes (code SetUserAttribute). Request: u16 count, then per value u16
    /// key, u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetUserAttribute : SetAttribute<SliceUserAttributes>
    {
        public SetUserAttribute(ICommunication sock) : base(sock, (ushort)Codes.SetUserAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Lists the keys of the user attribute store (code QueryUserAttributeKeys). Request: none.
    /// Response: u16 count, count u16 keys.
    /// </summary>
    public class QueryUserAttributeKeys : QueryAttributeKeys
    {
        public QueryUserAttributeKeys(ICommunication sock) : base(sock, Codes.QueryUserAttributeKeys, DefaultTimeoutMillisec)
        {
        }
    }

    #endregion

    #region Arm and event attributes

    /// <summary>
    /// Reads an arm attribute, a setting for the next recording (code QueryArmAttribute).
    /// Request: u16 key. Response: u8 AttributeDataTypes tag, value.
    /// </summary>
    public class QueryArmAttribute : QueryAttribute<ArmAndEventAttributes>
    {
        public QueryArmAttribute(ICommunication sock) : base(sock, Codes.QueryArmAttribute, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Writes arm attributes (code SetArmAttribute). Request: u16 count, then per value u16 key,
    /// u8 overwrite, u8 AttributeDataTypes tag, value. Response: none.
    /// </summary>
    public class SetArmAttribute : SetAttribute<ArmAndEventAttributes>
    {
        public SetArmAttribute(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public SetArmAttribute(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.SetArmAttribute, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Sets every arm attribute back to the recorder's default (code SetArmAttributesToDefaults);
    /// the configuration blocks (keys 3000 and up) are dropped. Request: none. Response: none.
    /// </summary>
    public class SetArmAttributesToDefaults : CommandBase
    {
        public SetArmAttributesToDefaults(ICommunication sock) : base(sock, (ushort)Codes.SetArmAttributesToDefaults, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Lists the keys of the arm attribute store (code QueryArmAttributeKeys). Request: none.
    /// Response: u16 count, count u16 keys.
    /// </summary>
    public class QueryArmAttributeKeys : QueryAttributeKeys
    {
        public QueryArmAttributeKeys(ICommunication sock) : base(sock, Codes.QueryArmAttributeKeys, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Reads an attribute of a recorded event (code QueryEventAttribute; events count from 0).
    /// Request: u16 event number, u16 key. Response: u8 AttributeDataTypes tag, value; status
    /// Failure when there is no such event, UnknownAttribute when it lacks the key.
    /// </summary>
    public class QueryEventAttribute : QueryAttribute<ArmAndEventAttributes>
    {
        public QueryEventAttribute(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public QueryEventAttribute(ICommunication sock, int timeoutMillisec) : base(sock, Codes.QueryEventAttribute, timeoutMillisec)
        {
        }

        public ushort EventNumber { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(EventNumber);
            base.WriteParameters(writer);
        }
    }

    /// <summary>
    /// Writes attributes of a recorded event (code SetEventAttribute; events count from 0).
    /// Request: u16 event number, u16 count, then per value u16 key, u8 overwrite, u8
    /// AttributeDataTypes tag, value. Response: none; status Failure when there is no such event.
    /// </summary>
    public class SetEventAttribute : SetAttribute<ArmAndEventAttributes>
    {
        public SetEventAttribute(ICommunication sock) : base(sock, (ushort)Codes.SetEventAttribute, DefaultTimeoutMillisec)
        {
        }

        public ushort EventNumber { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(EventNumber);
            base.WriteParameters(writer);
        }
    }

    /// <summary>
    /// Lists the keys a recorded event holds (code QueryEventAttributeKeys). Request: u16 event
    /// number. Response: u16 count, count u16 keys; status Failure when there is no such event.
    /// </summary>
    public class QueryEventAttributeKeys : QueryAttributeKeys
    {
        public QueryEventAttributeKeys(ICommunication sock) : base(sock, Codes.QueryEventAttributeKeys, DefaultTimeoutMillisec)
        {
        }

        public ushort EventNumber { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(EventNumber);
        }
    }

    #endregion
}
