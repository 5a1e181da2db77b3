// A stand-in for a SLICE-family recorder, not the device: it keeps attribute stores, device files,
// switches, flash, a clock and sensor IDs, and answers the SLICE command codes from them; its
// recording cycle and events are in SliceUnit.Recording.cs, its diagnostic readings in
// SliceUnit.Diagnostics.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using ModuleType = RALMEDEX.DASLib.Service.InfoResult.Module.ModuleType;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using Status = RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus;

namespace DeviceStandIn
{
    /// <summary>
    /// A unit of any SLICE model the library has a class for (Ethernet&lt;Model&gt;): stacked modules
    /// of three bridge or IEPE channels each.
    /// </summary>
    public partial class SliceUnit : Unit
    {
        /// <summary>
        /// The models and their base unit type (SystemAttributesSLICE2.BaseUnitType).
        /// </summary>
        private static readonly Dictionary<string, byte> BaseUnitTypes = new Dictionary<string, byte>
        {
            { "Slice", 1 }, { "Slice1_5", 2 }, { "Slice2", 0 }, { "Slice6", 6 }, { "Slice6DB", 7 }, { "Slice6Air", 8 },
            { "Slice6ABR", 8 }, { "PowerPro", 9 }, { "TSRAIR", 10 }, { "Slice6DB3", 11 }, { "SliceProDB", 12 }, { "SliceTC", 14 }
        };

        private const int FileChunkBytes = 4096;
        private const int FileBytes = 4 << 20;
        private const int FlashBlockBytes = 512;
        private const uint MaxFlashRead = 1 << 20;
        private const ulong SelfTestFirstBlock = 827396;
        private const long SelfTestTicksPerBlock = 2000;
        private const byte BatteryCharging = (byte)DASBaseCommand.Switches.m_SW_TERM;
        private const byte BatteryConnect = (byte)DASBaseCommand.Switches.m_SW_ACTIVATE_EXT_BATT;

        /// <summary>
        /// The attribute stores in the order of their codes: store s is queried with
        /// QuerySystemAttribute + 2s, set with SetSystemAttribute + 2s, listed with
        /// QuerySystemAttributeKeys + s. Module stores are per module (device 1..n), event stores
        /// per event (device = event number).
        /// </summary>
        private enum Store { System, Module, User, Arm, Event }

        private readonly Dictionary<(Store Store, int Device, ushort Key), (AttributeDataTypes Type, object Value)> _attributes =
            new Dictionary<(Store, int, ushort), (AttributeDataTypes, object)>();
        private readonly Dictionary<ushort, List<byte>> _files = new Dictionary<ushort, List<byte>>
        {
            { 0, new List<byte>() }, { 1, new List<byte>() }, { 4, new List<byte>() }
        };
        private readonly Dictionary<(int Device, byte Switch), byte> _switches = new Dictionary<(int, byte), byte>();
        private readonly Dictionary<ulong, byte[]> _flashBlocks = new Dictionary<ulong, byte[]>();
        private readonly DateTime _created = DateTime.Now;
        private long _clockOffsetTicks;
        private bool _erasing;
        private float _erasePercent = 100;

        /// <summary>
        /// A unit of bridge modules.
        /// </summary>
        public SliceUnit(string model, string serialNumber, int numberOfModules)
            : this(model, serialNumber, Enumerable.Repeat(ModuleType.SliceBridge, numberOfModules).ToArray())
        {
        }

        /// <summary>
        /// A unit with a module of each type given (the IEPE types are IEPE modules, the others
        /// bridge modules).
        /// </summary>
        public SliceUnit(string model, string serialNumber, params ModuleType[] moduleTypes)
        {
            int numberOfModules = moduleTypes.Length;
            if (!BaseUnitTypes.ContainsKey(model))
            {
                throw new ArgumentException("No SLICE model " + model);
            }
            Family = QueryIdentity.Families.SLICE;
            Model = model;
            SerialNumber = serialNumber;
            StorageBytes = 2UL << 30;
            Modules = moduleTypes.Select((type, i) => new Module { SerialNumber = serialNumber + "-M" + i, ModuleType = (byte)type }).ToArray();
            foreach (var (key, value) in new (Enum, object)[]
            {
                (SystemAttributes.SerialNumber, serialNumber), (SystemAttributes.EventsStored, (ushort)0),
                (SystemAttributes.MaxNumberEvents, (byte)1), (SystemAttributes.AutoArm, (byte)0),
                (SystemAttributes.ArmDiagnosticsLevel, (ushort)0), (SystemAttributes.Trigger, (byte)0),
                (SystemAttributes.LastRecording, (ushort)0), (SystemAttributes.InvertStart, (byte)0),
                (SystemAttributes.InvertTrigger, (byte)0), (SystemAttributes.MaxSamplesEventStoreSize, StorageBytes / 2),
                (SystemAttributes.TotalAttributeStoreSegmentCount, StorageBytes / 32), (SystemAttributes.SystemState, (byte)0),
                (SystemAttributesSLICE2.MaxModuleCount, (byte)numberOfModules), (SystemAttributesSLICE2.BaseUnitType, BaseUnitTypes[model]),
                (SystemAttributesSLICE2.HWRevision, (byte)1), (SystemAttributesSLICE2.SliceproGenerationInstalled, (byte)1)
            })
            {
                Put(Store.System, 0, key, value);
            }
            for (int device = 1; device <= numberOfModules; device++)
            {
                Put(Store.Module, device, SystemAttributes_Bridge.MAX_ADVERTISED_AA_FILTER_FREQ, 50f);
                Put(Store.Module, device, SystemAttributes_Bridge.TEDSHighThreshold, (ushort)2000);
                Put(Store.Module, device, SystemAttributes_Bridge.TEDSHighLow, (ushort)1);
                Put(Store.Module, device, SystemAttributes_Bridge.TEDSEdgeRisingFalling, (ushort)1);
            }
            _offsets = Enumerable.Range(0, Channels).Select(c => (short)((c % 2 == 0 ? 1 : -1) * (180 + 45 * c))).ToArray();
            ArmDefaults();
        }

        /// <summary>
        /// The supply voltage at the base input, in volts.
        /// </summary>
        public double InputVolts { get; set; } = 12.0;

        /// <summary>
        /// The backup battery's voltage, in volts.
        /// </summary>
        public double BackupVolts { get; set; } = 8.2;

        /// <summary>
        /// Whether the start-record line is shorted (InitializeHardwareLines reports it).
        /// </summary>
        public bool StartLineShorted { get; set; }

        /// <summary>
        /// Whether the trigger line is shorted (InitializeHardwareLines reports it).
        /// </summary>
        public bool TriggerLineShorted { get; set; }

        private int Channels => Modules.Sum(m => m.NumberOfChannels);

        private DateTime UnitTime => DateTime.UtcNow.AddTicks(_clockOffsetTicks);

        protected override void Handle(CommandPacketBase request, BinaryReader parameters, BinaryWriter answer, Action<byte[]> streamOut)
        {
            try
            {
                Advance();
                ushort code = request.Code;
                if (code >= (ushort)Codes.QuerySystemAttribute && code <= (ushort)Codes.QueryEventAttributeKeys)
                {
                    HandleAttributes(code, request.DeviceID, parameters, answer);
                }
                else if (!HandleRecording((Codes)code, parameters, answer) && !HandleDiagnostics((Codes)code, request.DeviceID, parameters, answer))
                {
                    HandleUnit((Codes)code, request.DeviceID, parameters, answer);
                }
            }
            catch (Exception ex) when (!(ex is UnitException))
            {
                // A request the unit cannot read or carry out gets a failure status.
                throw Fail(ex.Message);
            }
        }

        private void HandleUnit(Codes code, byte device, BinaryReader parameters, BinaryWriter answer)
        {
            switch (code)
            {
                case Codes.SetStackLowPowerMode:
                    for (int module = 0; module < Modules.Length; module++)
                    {
                        _switches[(module + 1, SupplySwitch(module))] = 0;
                    }
                    break;
                case Codes.InitializeHardwareLines:
                    answer.Write(StartLineShorted);
                    answer.Write(TriggerLineShorted);
                    break;
                case Codes.QuerySwitchImmediate:
                    answer.Write(SwitchSetting(device, parameters.ReadByte()));
                    break;
                case Codes.SetSwitchImmediate:
                    SetSwitch(device, parameters.ReadByte(), parameters.ReadByte());
                    break;
                case Codes.SetArmAttributesToDefaults:
                    ArmDefaults();
                    break;
                case Codes.QueryOneWireID:
                    byte channel = parameters.ReadByte();
                    var type = (QueryOneWireID.IdTypes)parameters.ReadByte();
                    if (channel != 0xFF && channel >= Channels)
                    {
                        throw Fail("no stack channel " + channel);
                    }
                    bool found = channel == 0xFF || type == QueryOneWireID.IdTypes.All || (type == QueryOneWireID.IdTypes.IEPE) == IsIEPE(channel);
                    answer.Write((ushort)(found ? 1 : 0));
                    if (found)
                    {
                        WriteID(answer, channel);
                    }
                    break;
                case Codes.QueryStackSensorIDs:
                    answer.Write((ushort)Channels);
                    for (int c = 0; c < Channels; c++)
                    {
                        answer.Write((byte)(IsIEPE(c) ? 0x02 : 0x01));
                        WriteID(answer, c);
                    }
                    break;
                case Codes.QueryFirmwareVersion:
                    AttributeValue.WriteString(answer, FirmwareVersion);
                    break;
                case Codes.QuerySerialNumber:
                    AttributeValue.WriteString(answer, SerialNumber);
                    break;
                case Codes.BeginFlashErase:
                    RequireIdle("erase");
                    _erasing = true;
                    _erasePercent = 0;
                    break;
                case Codes.QueryFlashEraseStatus:
                    // Each status query finds the erase further on; when it is done the flash
                    // holds no blocks and no events.
                    if (_erasing && (_erasePercent = Math.Min(100, _erasePercent + 40)) == 100)
                    {
                        _erasing = false;
                        _flashBlocks.Clear();
                        ClearEvents();
                    }
                    answer.Write(_erasePercent);
                    answer.Write((ushort)Status.Success);
                    break;
                case Codes.SelfTestFlash:
                    SelfTestFlash(parameters.ReadUInt32());
                    break;
                case Codes.ReadArbitraryFlash:
                    ulong address = parameters.ReadUInt64();
                    uint length = parameters.ReadUInt32();
                    if (length > MaxFlashRead)
                    {
                        throw Fail("read of " + length + " bytes");
                    }
                    uint count = address >= StorageBytes ? 0 : (uint)Math.Min(length, StorageBytes - address);
                    answer.Write(count);
                    for (ulong a = address; a < address + count; a++)
                    {
                        answer.Write(_flashBlocks.TryGetValue(a / FlashBlockBytes, out byte[] block) ? block[a % FlashBlockBytes] : (byte)0xFF);
                    }
                    break;
                case Codes.SetBaseSystemTime:
                    _clockOffsetTicks = parameters.ReadInt64() - DateTime.UtcNow.Ticks;
                    break;
                case Codes.QueryBaseSystemTime:
                    answer.Write(UnitTime.Ticks);
                    break;
                case Codes.QueryFileData:
                    QueryFile(parameters, answer);
                    break;
                case Codes.SetFileData:
                    SetFile(parameters, answer);
                    break;
                default:
                    throw new UnitException(Status.CommandNotSupported, "unknown code 0x" + ((ushort)code).ToString("X4"));
            }
        }

        #region Attributes

        private void HandleAttributes(ushort code, byte deviceID, BinaryReader parameters, BinaryWriter answer)
        {
            bool keys = code >= (ushort)Codes.QuerySystemAttributeKeys;
            int offset = code - (keys ? (ushort)Codes.QuerySystemAttributeKeys : (ushort)Codes.QuerySystemAttribute);
            Store store = (Store)(keys ? offset : offset / 2);
            int device = 0;
            if (store == Store.Module)
            {
                device = deviceID;
                if (device < 1 || device > Modules.Length)
                {
                    throw Fail("no module " + device);
                }
            }
            else if (store == Store.Event)
            {
                device = parameters.ReadUInt16();
                Event(device);
            }
            if (keys)
            {
                ushort[] list = _attributes.Keys.Where(k => k.Store == store && k.Device == device).Select(k => k.Key).OrderBy(k => k).ToArray();
                answer.Write((ushort)list.Length);
                Array.ForEach(list, answer.Write);
            }
            else if (offset % 2 == 0)
            {
                ushort key = parameters.ReadUInt16();
                if (!_attributes.TryGetValue((store, device, key), out var stored))
                {
                    throw new UnitException(Status.UnknownAttribute, store + " attribute " + key + " not held");
                }
                AttributeValue.Write(answer, stored.Value, stored.Type);
            }
            else
            {
                for (int count = parameters.ReadUInt16(); count > 0; count--)
                {
                    ushort key = parameters.ReadUInt16();
                    bool overwrite = parameters.ReadBoolean();
                    object value = AttributeValue.Read(parameters, out AttributeDataTypes type);
                    if (overwrite || !_attributes.ContainsKey((store, device, key)))
                    {
                        _attributes[(store, device, key)] = (type, value);
                        Written(store, key, value);
                    }
                }
            }
        }

        /// <summary>
        /// What the unit does when a value is written: the ADC rate follows the sample rate, the
        /// scale factors follow the ranges, and the auto-arm keys drive auto-arming.
        /// </summary>
        private void Written(Store store, ushort key, object value)
        {
            if (store == Store.Arm && key == (ushort)ArmAndEventAttributes.SAMPLE_RATE)
            {
                Put(Store.Arm, 0, ArmAndEventAttributes.ACTUAL_SAMPLE_RATE, Convert.ToSingle(value));
            }
            else if (store == Store.Arm && key == (ushort)ArmAndEventAttributes.ARM_RANGE)
            {
                Put(Store.Arm, 0, ArmAndEventAttributes.SCALE_FACTORS, ((Array)value).Cast<object>().Select(r => (float)(Convert.ToDouble(r) / FullScaleCounts)).ToArray());
            }
            else if (store == Store.System && key == (ushort)SystemAttributes.AutoArm)
            {
                AutoArmWritten(Convert.ToInt32(value) != 0);
            }
            else if (store == Store.System && key == (ushort)SystemAttributes.Trigger && Convert.ToInt32(value) == 0 && _autoArmed)
            {
                // A result read and cleared while the next auto-arm is already under way.
                Put(Store.System, 0, SystemAttributes.Trigger, (byte)1);
            }
        }

        /// <summary>
        /// The arm store as the unit starts with it: the configuration blocks and every value
        /// written since are gone.
        /// </summary>
        private void ArmDefaults()
        {
            foreach (var key in _attributes.Keys.Where(k => k.Store == Store.Arm).ToList())
            {
                _attributes.Remove(key);
            }
            int[] channels = Enumerable.Range(0, Channels).ToArray();
            Put(Store.Arm, 0, ArmAndEventAttributes.SAMPLE_RATE, 10000u);
            Put(Store.Arm, 0, ArmAndEventAttributes.ACTUAL_SAMPLE_RATE, 10000f);
            Put(Store.Arm, 0, ArmAndEventAttributes.AA_FILTER, 4000f);
            Put(Store.Arm, 0, ArmAndEventAttributes.PRE_TRIGGER, 1000UL);
            Put(Store.Arm, 0, ArmAndEventAttributes.POST_TRIGGER, 2000UL);
            Put(Store.Arm, 0, ArmAndEventAttributes.TEST_TYPE, (byte)1);
            Put(Store.Arm, 0, ArmAndEventAttributes.ARM_RANGE, channels.Select(c => 2500f).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.SCALE_FACTORS, channels.Select(c => (float)(2500 / FullScaleCounts)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.ARM_ACCOUPLING, new bool[channels.Length]);
            Put(Store.Arm, 0, ArmAndEventAttributes.ARM_BRIDGE, new byte[channels.Length]);
            Put(Store.Arm, 0, ArmAndEventAttributes.ARM_BRIDGERESISTANCE, channels.Select(c => (ushort)350).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.DiagnosticsDelayMs, 0u);
            Put(Store.Arm, 0, ArmAndEventAttributes.StackChannelArmDiagnosticsLevel, new ushort[channels.Length]);
            Put(Store.Arm, 0, ArmAndEventAttributes.FactoryExcitations, channels.Select(c => IsIEPE(c) ? 24000f : 5000f).ToArray());
        }

        private void Put(Store store, int device, Enum key, object value)
        {
            _attributes[(store, device, Convert.ToUInt16(key))] = (AttributeValue.TypeOf(value), value);
        }

        /// <summary>
        /// The value a recorded event keeps under the key (null: none).
        /// </summary>
        public object EventAttribute(int eventNumber, ArmAndEventAttributes key)
        {
            lock (this)
            {
                return Get(Store.Event, eventNumber, key);
            }
        }

        private object Get(Store store, int device, Enum key)
        {
            return _attributes.TryGetValue((store, device, Convert.ToUInt16(key)), out var stored) ? stored.Value : null;
        }

        private double Number(Store store, Enum key, double fallback)
        {
            object value = Get(store, 0, key);
            return value == null ? fallback : Convert.ToDouble(value);
        }

        /// <summary>
        /// A channel's element of a per-channel arm attribute.
        /// </summary>
        private double PerChannel(Enum key, int channel, double fallback)
        {
            Array values = Get(Store.Arm, 0, key) as Array;
            return values != null && channel < values.Length ? Convert.ToDouble(values.GetValue(channel)) : fallback;
        }

        #endregion

        #region Switches, sensor IDs, flash, files

        private byte SupplySwitch(int module)
        {
            return IsIEPEModule(module) ? (byte)3 : (byte)5;
        }

        /// <summary>
        /// Whether the module's supply is on.
        /// </summary>
        public bool Supplied(int module)
        {
            return !_switches.TryGetValue((module + 1, SupplySwitch(module)), out byte setting) || setting != 0;
        }

        private void PowerUp()
        {
            for (int module = 0; module < Modules.Length; module++)
            {
                _switches[(module + 1, SupplySwitch(module))] = 1;
            }
            _filterHz = (float)Number(Store.Arm, ArmAndEventAttributes.AA_FILTER, _filterHz);
        }

        /// <summary>
        /// Switches 10, 11 and 14 of the base read the triggered, recording and faulted state, 15
        /// reads whether the battery charges (it does while it is not connected as the supply);
        /// the others read what was set, module supplies on until switched off.
        /// </summary>
        private byte SwitchSetting(int device, byte number)
        {
            bool? state = device != 0 ? (bool?)null
                : number == TriggerSwitch ? _triggered
                : number == StartSwitch ? Recording
                : number == FaultSwitch ? _faults != 0
                : number == BatteryCharging ? SwitchSetting(0, BatteryConnect) == 0
                : (bool?)null;
            if (state.HasValue)
            {
                return (byte)(state.Value ? 1 : 0);
            }
            if (_switches.TryGetValue((device, number), out byte setting))
            {
                return setting;
            }
            return (byte)(device > 0 && device <= Modules.Length && number == SupplySwitch(device - 1) ? 1 : 0);
        }

        private void SetSwitch(int device, byte number, byte setting)
        {
            if (device > Modules.Length)
            {
                throw Fail("no device " + device);
            }
            if (device == 0 && (number == BatteryCharging || number == FaultSwitch))
            {
                throw Fail("switch " + number + " is read only");
            }
            if (device == 0 && number == TriggerSwitch)
            {
                if (setting != 0)
                {
                    Trigger();
                }
            }
            else if (device == 0 && number == StartSwitch)
            {
                if (setting != 0)
                {
                    StartRecord();
                }
            }
            else
            {
                _switches[(device, number)] = setting;
            }
        }

        /// <summary>
        /// The 1-wire ID on a stack channel (0xFF: the battery): family, the unit's serial hash,
        /// the channel and a check byte.
        /// </summary>
        private void WriteID(BinaryWriter answer, int channel)
        {
            uint hash = 2166136261;
            foreach (char c in SerialNumber)
            {
                hash = (hash ^ c) * 16777619;
            }
            byte family = channel == 0xFF ? (byte)0x14 : IsIEPE(channel) ? (byte)0x23 : (byte)0x2D;
            byte[] id = { family, (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16), (byte)(hash >> 24), 0, (byte)channel, 0 };
            id[7] = id.Take(7).Aggregate((byte)0x5A, (check, b) => (byte)(check ^ b));
            answer.Write((byte)id.Length);
            answer.Write(id);
        }

        private void SelfTestFlash(uint blocks)
        {
            RequireIdle("self test");
            if (blocks == 0 || (SelfTestFirstBlock + blocks) * FlashBlockBytes > StorageBytes)
            {
                throw Fail("self test of " + blocks + " blocks");
            }
            long start = UnitTime.Ticks;
            for (uint n = 0; n < blocks; n++)
            {
                byte[] block = Enumerable.Repeat((byte)0xA5, FlashBlockBytes).ToArray();
                byte[] stamp = BitConverter.GetBytes(start + n * SelfTestTicksPerBlock);
                for (int i = 0; i < stamp.Length; i++)
                {
                    block[2 * i + 1] = stamp[i];
                }
                _flashBlocks[SelfTestFirstBlock + n] = block;
            }
        }

        private List<byte> File(ushort id)
        {
            if (!_files.TryGetValue(id, out List<byte> file))
            {
                throw Fail("no file " + id);
            }
            return file;
        }

        private void QueryFile(BinaryReader parameters, BinaryWriter answer)
        {
            List<byte> file = File(parameters.ReadUInt16());
            uint first = parameters.ReadUInt32();
            uint last = parameters.ReadUInt32();
            if (last < first || last - first >= FileChunkBytes)
            {
                throw Fail("file range " + first + ".." + last);
            }
            int count = (int)Math.Max(0, Math.Min(last + 1L, file.Count) - first);
            answer.Write((uint)FileChunkBytes);
            answer.Write((uint)count);
            answer.Write(file.GetRange(count > 0 ? (int)first : 0, count).ToArray());
        }

        private void SetFile(BinaryReader parameters, BinaryWriter answer)
        {
            List<byte> file = File(parameters.ReadUInt16());
            uint first = parameters.ReadUInt32();
            uint count = parameters.ReadUInt32();
            byte[] data = parameters.ReadBytes((int)Math.Min(count, FileChunkBytes + 1));
            if (count > FileChunkBytes || data.Length != count || first + (long)count > FileBytes)
            {
                throw Fail("file write of " + count + " bytes at " + first);
            }
            while (file.Count < first + count)
            {
                file.Add(0xFF);
            }
            for (int i = 0; i < count; i++)
            {
                file[(int)first + i] = data[i];
            }
            if (first < 8 && count > 0)
            {
                Put(Store.System, 0, SystemAttributes.HeaderVersionTime, (uint)(UnitTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            }
            answer.Write((uint)FileChunkBytes);
        }

        #endregion

        private void RequireIdle(string what)
        {
            if (_phase != Phase.Idle || _realtime || _erasing)
            {
                throw Refuse(what + ": the unit is " + (_realtime ? "in realtime" : _erasing ? "erasing" : _phase.ToString().ToLower()));
            }
        }

        private static UnitException Fail(string why)
        {
            return new UnitException(Status.Failure, why);
        }
    }
}
