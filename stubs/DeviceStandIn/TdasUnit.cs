// A stand-in for a TDAS rack, not the device: modules of eight channels (a module whose serial
// holds "TOM" is a squib-output module of four squib pairs), their setups, excitation, sensor IDs
// and diagnostic readings, the rack's arm/start/trigger/record cycle timed by the clock, the
// recording each armed module holds when it ends, and the flash clear of a G5 rack.
using System;
using System.IO;
using System.Linq;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Service;

namespace DeviceStandIn
{
    /// <summary>
    /// A TDAS rack. A serial starting "5M" makes it a G5 rack (G5 analog modules, a flash to
    /// clear before recording); any other a Pro rack (SIM modules).
    /// </summary>
    public class TdasUnit : Unit
    {
        /// <summary>
        /// The lowest supply a module records on, in volts.
        /// </summary>
        public const double MinInputVolts = 7.0;

        /// <summary>
        /// The current a firing squib draws, in amps.
        /// </summary>
        public const double FireAmps = 2.5;

        private const double VoltsPerCount = 0.01;
        private const double AmpsPerCount = 0.001;
        private const uint DefaultSampleRate = 10000;
        private const double FlashErasedBytesPerMS = 1000;

        /// <summary>
        /// One module of the rack and what it holds.
        /// </summary>
        public class TdasModule : Module
        {
            public double InputVolts = 12.0;
            public uint AAFMax = 4000;
            public bool ExcitationOn;
            public GetTOMSwitch.TomSwitchMode Switch = GetTOMSwitch.TomSwitchMode.NotSafe;

            /// <summary>
            /// The sensor ID of each channel (on a TOM of each squib pair); empty for none.
            /// </summary>
            public string[] SensorIDs;

            /// <summary>
            /// On a TOM: when each squib pair fires after the trigger, and for how long, in ms.
            /// </summary>
            public double[] SquibDelayMS;
            public double[] SquibDurationMS;

            internal int FirstChannel;
            internal Setup Loaded;
            internal bool Armed;
            internal Recording Recorded;
            internal bool[] ChannelRun;
            internal bool ExcitationAtRun;
            internal ulong RealtimeSample;

            public bool IsTom => SerialNumber.ToLowerInvariant().Contains("tom");
        }

        internal class Setup
        {
            public bool DummyArm;
            public uint SampleRate;
            public uint AAFilter;
            public double PreTriggerSeconds;
            public double PostTriggerSeconds;
            public string TestId;
            public string TestConfig;
        }

        internal class Recording
        {
            public string TestId;
            public ulong PreTriggerSamples;
            public ulong PostTriggerSamples;
            public uint SampleRate;
            public bool Downloaded;
        }

        private QueryArmStatus.ARMStatus _state = QueryArmStatus.ARMStatus.Cmd_Pretest;
        private bool _armSetupLoaded;
        private ArmSetupLoad.ArmModes _armMode;
        private bool _moduleFault;
        private bool _rackFault;
        private bool _triggerSeen;
        private bool _startSeen;
        private DateTime _recordStart;
        private DateTime _triggerTime;
        private DateTime _flashErasedAt = DateTime.MinValue;

        /// <summary>
        /// A rack of the given number of modules, the last of two or more a TOM.
        /// </summary>
        public TdasUnit(string serialNumber, int modules)
            : this(serialNumber, Enumerable.Range(0, modules).Select(i => serialNumber + (i > 0 && i == modules - 1 ? "-TOM" : "-M") + i).ToArray())
        {
        }

        public TdasUnit(string serialNumber, params string[] moduleSerials)
        {
            Family = QueryIdentity.Families.TDAS;
            Model = "TDAS";
            SerialNumber = serialNumber;
            Modules = new Module[moduleSerials.Length];
            for (int i = 0; i < moduleSerials.Length; i++)
            {
                TdasModule module = new TdasModule { SerialNumber = moduleSerials[i], NumberOfChannels = 8, FirstChannel = 8 * i };
                module.ModuleType = (byte)(module.IsTom ? InfoResult.Module.ModuleType.ProTOM : IsG5 ? InfoResult.Module.ModuleType.G5Analog : InfoResult.Module.ModuleType.ProSIM);
                int sensors = module.IsTom ? module.NumberOfChannels / 2 : module.NumberOfChannels;
                module.SensorIDs = Enumerable.Range(0, sensors).Select(c => string.Format("28{0:X4}{1:X4}000001", i, c)).ToArray();
                module.SquibDelayMS = Enumerable.Range(0, sensors).Select(p => 10.0 + 5 * p).ToArray();
                module.SquibDurationMS = Enumerable.Range(0, sensors).Select(p => 5.0).ToArray();
                module.ChannelRun = new bool[module.NumberOfChannels];
                Modules[i] = module;
            }
        }

        public bool IsG5 => SerialNumber.StartsWith("5M") || SerialNumber.StartsWith("PI");

        public TdasModule Slot(int index)
        {
            return (TdasModule)Modules[index];
        }

        protected override void Handle(CommandPacketBase request, BinaryReader parameters, BinaryWriter answer, Action<byte[]> streamOut)
        {
            EndRecordingIfDone();
            TdasModule module = request.DeviceID < Modules.Length ? Slot(request.DeviceID) : null;
            switch ((Codes)request.Code)
            {
                case Codes.SetupDASLoad:
                case Codes.SetupTOMDASLoad:
                    LoadSetup(Tom(module, request.Code == (ushort)Codes.SetupTOMDASLoad), parameters, answer, request.Code == (ushort)Codes.SetupTOMDASLoad);
                    break;
                case Codes.SetupDASRead:
                case Codes.SetupTOMDASRead:
                    Setup setup = Tom(module, request.Code == (ushort)Codes.SetupTOMDASRead).Loaded ?? throw Refuse("no setup loaded");
                    AttributeValue.WriteString(answer, setup.TestConfig);
                    answer.Write((double)setup.SampleRate);
                    answer.Write((float)setup.AAFilter);
                    break;
                case Codes.ArmSetupLoad:
                    _armMode = (ArmSetupLoad.ArmModes)parameters.ReadByte();
                    _armSetupLoaded = true;
                    break;
                case Codes.ModuleArm:
                    if (Present(module).Loaded == null)
                    {
                        throw Refuse("no setup loaded");
                    }
                    module.Armed = true;
                    module.Recorded = null;
                    break;
                case Codes.RackArm:
                    Arm((RackArm.ArmStates)parameters.ReadByte());
                    break;
                case Codes.ARMOFF:
                    _state = _state == QueryArmStatus.ARMStatus.Cmd_PostDisplayed ? QueryArmStatus.ARMStatus.Cmd_PostTest : QueryArmStatus.ARMStatus.Cmd_Pretest;
                    Slots().ToList().ForEach(m => m.Armed = false);
                    break;
                case Codes.RackStartCommand:
                    if (_state != QueryArmStatus.ARMStatus.Cmd_Armed)
                    {
                        throw Refuse("not armed");
                    }
                    _state = QueryArmStatus.ARMStatus.Cmd_Recording;
                    _startSeen = true;
                    _recordStart = DateTime.Now;
                    break;
                case Codes.RackTriggerCommand:
                    Trigger();
                    break;
                case Codes.QueryArmStatus:
                    answer.Write((byte)_state);
                    answer.Write(_moduleFault);
                    answer.Write(_rackFault);
                    answer.Write(_triggerSeen);
                    answer.Write(false);
                    answer.Write(_startSeen);
                    answer.Write(Slots().Any(m => !m.ExcitationOn));
                    break;
                case Codes.QueryTestPrepare:
                    answer.Write(Present(module).ExcitationOn);
                    break;
                case Codes.TestPrepare:
                    Present(module).ExcitationOn = parameters.ReadBoolean();
                    break;
                case Codes.QueryModules:
                    answer.Write((ushort)Modules.Length);
                    Slots().ToList().ForEach(m => answer.Write(m.InputVolts));
                    break;
                case Codes.RackFlashClear:
                    EraseFlash(parameters.ReadDouble(), parameters.ReadDouble());
                    break;
                case Codes.QueryFlashClear:
                    answer.Write(FlashCleared());
                    break;
                case Codes.TestChannelRun:
                    bool rack = parameters.ReadBoolean();
                    int run = parameters.ReadInt16();
                    foreach (TdasModule runModule in rack ? Slots() : new[] { Present(module) })
                    {
                        RunChannels(runModule, run);
                    }
                    break;
                case Codes.TestChannelRead:
                    ReadChannel(Tom(module, false), parameters.ReadInt16() - 1, answer);
                    break;
                case Codes.TestSquibChannelRead:
                    int pair = SquibPair(module, parameters.ReadInt16() - 1);
                    answer.Write(VoltageZero(pair));
                    answer.Write(VoltsPerCount);
                    answer.Write(1.5);
                    answer.Write(CurrentZero(pair));
                    answer.Write(AmpsPerCount);
                    answer.Write(2.0);
                    break;
                case Codes.TestSquib:
                    answer.Write(true);
                    answer.Write(SquibOhms(SquibPair(module, parameters.ReadInt16() / 2)));
                    break;
                case Codes.TestSquibVoltage:
                    Tom(module, true);
                    answer.Write(true);
                    answer.Write(module.InputVolts * 1000);
                    break;
                case Codes.TestSquibArray:
                    Tom(module, true);
                    break;
                case Codes.GetTOMSwitch:
                    answer.Write((byte)Tom(module, true).Switch);
                    break;
                case Codes.QueryAAFMax:
                    answer.Write(Present(module).AAFMax);
                    break;
                case Codes.QueryDataAvailable:
                    Recording held = Present(module).Recorded;
                    answer.Write(held != null && held.Downloaded);
                    answer.Write(held?.PreTriggerSamples ?? 0);
                    answer.Write(held?.PostTriggerSamples ?? 0);
                    answer.Write((ushort)(held == null ? 0 : 1));
                    if (held != null)
                    {
                        AttributeValue.WriteString(answer, held.TestId);
                    }
                    break;
                case Codes.ClearDataAvailable:
                    (Present(module).Recorded ?? throw Refuse("no recording")).Downloaded = true;
                    break;
                case Codes.Download:
                    Download(Present(module), parameters.ReadInt16(), parameters.ReadByte(), parameters.ReadInt64(), parameters.ReadInt64(), answer);
                    break;
                case Codes.SingleSample:
                    answer.Write((ushort)Present(module).NumberOfChannels);
                    for (int c = 0; c < module.NumberOfChannels; c++)
                    {
                        answer.Write(module.IsTom ? (short)0 : Sample(module.FirstChannel + c, module.RealtimeSample));
                    }
                    module.RealtimeSample++;
                    break;
                case Codes.ReadSensorIDs:
                    answer.Write((ushort)Present(module).SensorIDs.Length);
                    Array.ForEach(module.SensorIDs, id => AttributeValue.WriteString(answer, id));
                    break;
                default:
                    throw new UnitException(CommandPacketBase.CommandStatus.CommandNotSupported, "unknown code");
            }
        }

        private TdasModule[] Slots()
        {
            return Modules.Cast<TdasModule>().ToArray();
        }

        private static TdasModule Present(TdasModule module)
        {
            return module ?? throw Refuse("no such module");
        }

        /// <summary>
        /// The module, if it is a TOM when tom is true and not one otherwise.
        /// </summary>
        private static TdasModule Tom(TdasModule module, bool tom)
        {
            if (Present(module).IsTom != tom)
            {
                throw Refuse(tom ? "not a squib-output module" : "a squib-output module");
            }
            return module;
        }

        private static int SquibPair(TdasModule module, int pair)
        {
            if (pair < 0 || pair >= Tom(module, true).NumberOfChannels / 2)
            {
                throw Refuse("no such squib");
            }
            return pair;
        }

        private static double VoltageZero(int pair) => 10.0 * (pair + 1);

        private static double CurrentZero(int pair) => 5.0 * (pair + 1);

        private static double SquibOhms(int pair) => 2.0 + 0.25 * pair;

        /// <summary>
        /// A bridge module answers a refused setup with its error byte and text, a TOM with a
        /// failure status.
        /// </summary>
        private static void LoadSetup(TdasModule module, BinaryReader parameters, BinaryWriter answer, bool tom)
        {
            parameters.ReadByte();
            parameters.ReadByte();
            Setup setup = new Setup { DummyArm = parameters.ReadBoolean(), SampleRate = parameters.ReadUInt32(), AAFilter = parameters.ReadUInt32() };
            setup.PreTriggerSeconds = parameters.ReadDouble();
            setup.PostTriggerSeconds = parameters.ReadDouble();
            parameters.ReadInt32();
            parameters.ReadInt32();
            setup.TestId = AttributeValue.ReadString(parameters);
            setup.TestConfig = AttributeValue.ReadString(parameters);
            setup.SampleRate = setup.SampleRate == 0 && tom ? DefaultSampleRate : setup.SampleRate;
            setup.AAFilter = setup.AAFilter == 0 ? module.AAFMax : setup.AAFilter;
            string error = setup.AAFilter > module.AAFMax ? "filter " + setup.AAFilter + " Hz above the module's " + module.AAFMax + " Hz"
                : setup.SampleRate == 0 ? "no sample rate" : "";
            if (tom && error.Length > 0)
            {
                throw Refuse(error);
            }
            if (error.Length == 0)
            {
                module.Loaded = setup;
            }
            if (!tom)
            {
                answer.Write((byte)(error.Length > 0 ? 1 : 0));
                AttributeValue.WriteString(answer, error);
            }
        }

        /// <summary>
        /// Checking and arming both look for faults: a module with a setup that is not armed
        /// (rack fault), an armed module on a low supply (module fault).
        /// </summary>
        private void Arm(RackArm.ArmStates state)
        {
            if (!_armSetupLoaded)
            {
                throw Refuse("no arm setup");
            }
            _rackFault = Slots().Any(m => m.Loaded != null && !m.Armed);
            _moduleFault = Slots().Any(m => m.Armed && m.InputVolts < MinInputVolts);
            _triggerSeen = false;
            _startSeen = false;
            if (_rackFault || _moduleFault)
            {
                throw Refuse("the rack is faulted");
            }
            _state = state == RackArm.ArmStates.Armed ? QueryArmStatus.ARMStatus.Cmd_Armed : QueryArmStatus.ARMStatus.Cmd_CheckingFaults;
        }

        /// <summary>
        /// A trigger before the start record starts the recording itself: no pre-trigger data.
        /// </summary>
        private void Trigger()
        {
            if (_state != QueryArmStatus.ARMStatus.Cmd_Armed && _state != QueryArmStatus.ARMStatus.Cmd_Recording && _state != QueryArmStatus.ARMStatus.Cmd_PreDisplayed)
            {
                throw Refuse("not armed");
            }
            _triggerTime = DateTime.Now;
            _recordStart = _state == QueryArmStatus.ARMStatus.Cmd_Armed ? _triggerTime : _recordStart;
            _state = QueryArmStatus.ARMStatus.Cmd_Triggered;
            _triggerSeen = true;
        }

        private Setup[] RecordingSetups()
        {
            return Slots().Where(m => m.Armed && !m.Loaded.DummyArm).Select(m => m.Loaded).ToArray();
        }

        /// <summary>
        /// The pre-trigger buffer is full once the longest pre-trigger time has passed since the
        /// start; the recording ends the longest post-trigger time after the trigger, leaving each
        /// armed module its recording. A rack armed to restart records on.
        /// </summary>
        private void EndRecordingIfDone()
        {
            Setup[] recording = RecordingSetups();
            if (_state == QueryArmStatus.ARMStatus.Cmd_Recording && recording.Length > 0 && DateTime.Now >= _recordStart.AddSeconds(recording.Max(s => s.PreTriggerSeconds)))
            {
                _state = QueryArmStatus.ARMStatus.Cmd_PreDisplayed;
            }
            if (_state != QueryArmStatus.ARMStatus.Cmd_Triggered || DateTime.Now < _triggerTime.AddSeconds(recording.Select(s => s.PostTriggerSeconds).DefaultIfEmpty(0).Max()))
            {
                return;
            }
            foreach (TdasModule module in Slots().Where(m => m.Armed && !m.Loaded.DummyArm))
            {
                Setup setup = module.Loaded;
                module.Recorded = new Recording
                {
                    TestId = setup.TestId,
                    SampleRate = setup.SampleRate,
                    PreTriggerSamples = (ulong)Math.Round(Math.Min(setup.PreTriggerSeconds, (_triggerTime - _recordStart).TotalSeconds) * setup.SampleRate),
                    PostTriggerSamples = (ulong)Math.Round(setup.PostTriggerSeconds * setup.SampleRate)
                };
            }
            _state = _armMode == ArmSetupLoad.ArmModes.TriggerRestart ? QueryArmStatus.ARMStatus.Cmd_Recording : QueryArmStatus.ARMStatus.Cmd_PostDisplayed;
            _recordStart = DateTime.Now;
        }

        /// <summary>
        /// Only a G5 rack has a flash to clear; it erases the bytes a recording of the length
        /// takes at a fixed rate, and the recording each module holds.
        /// </summary>
        private void EraseFlash(double sampleRate, double recordingSeconds)
        {
            if (!IsG5)
            {
                throw new UnitException(CommandPacketBase.CommandStatus.CommandNotSupported, "no flash to clear");
            }
            double bytes = sampleRate * recordingSeconds * Modules.Sum(m => 2 * m.NumberOfChannels);
            _flashErasedAt = DateTime.Now.AddMilliseconds(bytes / FlashErasedBytesPerMS);
            Slots().ToList().ForEach(m => m.Recorded = null);
        }

        private bool FlashCleared()
        {
            if (!IsG5)
            {
                throw new UnitException(CommandPacketBase.CommandStatus.CommandNotSupported, "no flash to clear");
            }
            return DateTime.Now >= _flashErasedAt;
        }

        private static void RunChannels(TdasModule module, int channel)
        {
            if (channel != -1 && (channel < 1 || channel > module.NumberOfChannels))
            {
                throw Refuse("no such channel");
            }
            for (int c = 0; c < module.NumberOfChannels; c++)
            {
                module.ChannelRun[c] |= channel == -1 || channel == c + 1;
            }
            module.ExcitationAtRun = module.ExcitationOn;
        }

        /// <summary>
        /// The readings of the last run: excitation as switched then, a zero level, noise and
        /// shunt deflection that grow with the channel.
        /// </summary>
        private static void ReadChannel(TdasModule module, int channel, BinaryWriter answer)
        {
            if (channel < 0 || channel >= module.NumberOfChannels || !module.ChannelRun[channel])
            {
                throw Refuse("channel not run");
            }
            double zero = 10.0 * channel - 20;
            double zeroMv = -5.0 * channel;
            double scale = 2500.0 / 32768;
            answer.Write(module.ExcitationAtRun ? 5.0 - 0.001 * channel : 0.0);
            answer.Write(2.0 + 0.5 * channel);
            answer.Write(zero);
            answer.Write(zeroMv);
            answer.Write(scale);
            answer.Write(true);
            answer.Write((zero - zeroMv) * scale);
            answer.Write(module.ExcitationAtRun ? 16000.0 + 100 * channel : 0.0);
        }

        /// <summary>
        /// Points count from the trigger. A bridge channel holds the unit's waveform; a squib
        /// pair holds its zero levels and, from its delay for its duration after the trigger,
        /// the firing current (part 2) and the voltage it makes across the squib (part 1). A read
        /// that runs on past the point after the recording's last is refused.
        /// </summary>
        private static void Download(TdasModule module, int channel, byte part, long first, long last, BinaryWriter answer)
        {
            Recording recording = module.Recorded ?? throw Refuse("no recording");
            if (module.IsTom ? part == 0 || channel < 0 || channel >= module.NumberOfChannels / 2 : part != 0 || channel < 0 || channel >= module.NumberOfChannels)
            {
                throw Refuse("no such channel");
            }
            if (last > (long)recording.PostTriggerSamples)
            {
                throw Refuse("points up to " + last + " lie past the recording");
            }
            answer.Write((uint)(last - first + 1));
            for (long point = first; point <= last; point++)
            {
                long index = point + (long)recording.PreTriggerSamples;
                if (index < 0 || index >= (long)(recording.PreTriggerSamples + recording.PostTriggerSamples))
                {
                    answer.Write((short)0);
                }
                else if (!module.IsTom)
                {
                    answer.Write(Sample(module.FirstChannel + channel, (ulong)index));
                }
                else
                {
                    double ms = 1000.0 * point / recording.SampleRate;
                    double amps = ms >= module.SquibDelayMS[channel] && ms < module.SquibDelayMS[channel] + module.SquibDurationMS[channel] ? FireAmps : 0;
                    answer.Write((short)Math.Round(part == 1 ? VoltageZero(channel) + amps * SquibOhms(channel) / VoltsPerCount : CurrentZero(channel) + amps / AmpsPerCount));
                }
            }
        }
    }
}
