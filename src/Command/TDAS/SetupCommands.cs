using System;
using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// What SetupDASLoad and SetupTOMDASLoad both send. Request: u8 arm mode, u8 trigger type
    /// (TriggerTypes: 0 Zero), u8 dummy arm (1: set up without recording), u32 sample rate Hz,
    /// u32 hardware anti-alias filter Hz (0: the module's default filter), f64 pre-trigger
    /// seconds, f64 post-trigger seconds, i32 output rate Hz (0: the sample rate), i32 wait
    /// after the A/D conversion in ms (-1: the module's default), string test id, string test
    /// config (strings UTF-8 after a u16 length).
    /// </summary>
    public abstract class SetupLoad : ModuleCommand
    {
        /// <summary>
        /// What triggers the module.
        /// </summary>
        public enum TriggerTypes : byte
        {
            /// <summary>
            /// The rack's trigger line going to zero (contact closure or trigger command).
            /// </summary>
            Zero = 0
        }

        private int _hardwareAAFilter;

        protected SetupLoad(ICommunication sock, Codes code) : base(sock, code, DefaultTimeoutMillisec)
        {
        }

        public TriggerTypes TriggerType { get; set; } = TriggerTypes.Zero;

        /// <summary>
        /// Whether the module is set up without recording (its channels are dummy-armed).
        /// </summary>
        public bool IsDummyArm { get; set; }

        /// <summary>
        /// The hardware anti-alias filter frequency in Hz; left unset, the module uses its
        /// default filter. A frequency below 1 Hz is not supported.
        /// </summary>
        public int HardwareAAFilter
        {
            get { return _hardwareAAFilter; }
            set
            {
                if (value < 1)
                {
                    throw new NotSupportedException("A hardware anti-alias filter of " + value + " Hz is not supported.");
                }
                _hardwareAAFilter = value;
            }
        }

        public double PreTriggerSeconds { get; set; }

        public double PostTriggerSeconds { get; set; }

        /// <summary>
        /// The rate of the data the module keeps, in Hz; 0 keeps every sample.
        /// </summary>
        public int OutputRate { get; set; }

        /// <summary>
        /// The wait after each A/D conversion in ms; -1 leaves the module's default.
        /// </summary>
        public int PostADWaitTime { get; set; } = -1;

        public string TestId { get; set; } = string.Empty;

        /// <summary>
        /// Free text the module stores with the setup and returns when its setup is read back.
        /// </summary>
        public string TestConfig { get; set; } = string.Empty;

        /// <summary>
        /// Writes the request with the command's own arm mode and sample rate.
        /// </summary>
        protected void WriteSetup(BinaryWriter writer, byte armMode, uint sampleRate)
        {
            writer.Write(armMode);
            writer.Write((byte)TriggerType);
            writer.Write(IsDummyArm);
            writer.Write(sampleRate);
            writer.Write((uint)HardwareAAFilter);
            writer.Write(PreTriggerSeconds);
            writer.Write(PostTriggerSeconds);
            writer.Write(OutputRate);
            writer.Write(PostADWaitTime);
            AttributeValue.WriteString(writer, TestId);
            AttributeValue.WriteString(writer, TestConfig);
        }
    }

    /// <summary>
    /// Loads a recording setup into one module (device id: module index). The module keeps
    /// it until the next setup load; SetupDASRead reads it back.
    /// Request: as SetupLoad, arm mode ARMMode (0 TriggerStop, 1 TriggerStart).
    /// Response: u8 setup error (0: the setup loaded; any other value: the module refused it),
    /// string error text (empty when the setup loaded). A malformed request is answered with a
    /// failure status.
    /// </summary>
    public class SetupDASLoad : SetupLoad
    {
        /// <summary>
        /// How the module records; the values are those of SetupTOMDASLoad.ARMMode.
        /// </summary>
        public enum ARMMode : byte
        {
            /// <summary>
            /// Records one event: stops after the post-trigger time.
            /// </summary>
            TriggerStop = 0,
            /// <summary>
            /// Records continuously and restarts the pre-trigger buffer after each event.
            /// </summary>
            TriggerStart = 1
        }

        private long _sampleRate;
        private byte _setupError;
        private string _errorText = string.Empty;

        public SetupDASLoad(ICommunication sock) : base(sock, Codes.SetupDASLoad)
        {
        }

        public ARMMode ArmMode { get; set; } = ARMMode.TriggerStop;

        /// <summary>
        /// Samples per second per channel.
        /// </summary>
        public long SampleRate
        {
            get { return _sampleRate; }
            set
            {
                if (value < 0 || value > uint.MaxValue)
                {
                    throw new ArgumentOutOfRangeException(nameof(SampleRate), value, "The sample rate travels as a 32-bit count of samples per second.");
                }
                _sampleRate = value;
            }
        }

        /// <summary>
        /// Whether the module refused the setup.
        /// </summary>
        public bool IsErrored()
        {
            return _setupError != 0;
        }

        /// <summary>
        /// Why the module refused the setup; empty when it did not.
        /// </summary>
        public string GetErrorString()
        {
            if (!IsErrored())
            {
                return string.Empty;
            }
            return string.IsNullOrEmpty(_errorText) ? "Module " + ModuleIndex + " refused the setup (error " + _setupError + ")" : _errorText;
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            WriteSetup(writer, (byte)ArmMode, (uint)SampleRate);
        }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            _setupError = reader.ReadByte();
            _errorText = AttributeValue.ReadString(reader);
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Loads a recording setup into one squib-output (TOM) module (device id: module index).
    /// Request: as SetupLoad, arm mode ARMMode (0 TriggerStop, 1 TriggerRestart, 2 AutoDisk).
    /// Response: no parameters; a refused setup is answered with a failure status.
    /// </summary>
    public class SetupTOMDASLoad : SetupLoad
    {
        /// <summary>
        /// How the module records; the values are those of SetupDASLoad.ARMMode.
        /// </summary>
        public enum ARMMode : byte
        {
            /// <summary>
            /// Records one event: stops after the post-trigger time.
            /// </summary>
            TriggerStop = 0,
            /// <summary>
            /// Records continuously and restarts the pre-trigger buffer after each event.
            /// </summary>
            TriggerRestart = 1,
            /// <summary>
            /// Records on its own for diagnostics and trigger checks, without a rack arm
            /// mode of its own.
            /// </summary>
            AutoDisk = 2
        }

        public SetupTOMDASLoad(ICommunication sock) : base(sock, Codes.SetupTOMDASLoad)
        {
        }

        public ARMMode ArmMode { get; set; } = ARMMode.TriggerStop;

        /// <summary>
        /// Samples per second per channel.
        /// </summary>
        public uint SampleRate { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            WriteSetup(writer, (byte)ArmMode, SampleRate);
        }
    }

    /// <summary>
    /// Reads back the setup last loaded into one module (device id: module index).
    /// Request: no parameters.
    /// Response: string test config (as SetupDASLoad sent it), f64 sample rate the module
    /// actually runs at in Hz, f32 hardware anti-alias filter frequency in Hz.
    /// </summary>
    public class SetupDASRead : ModuleCommand
    {
        public SetupDASRead(ICommunication sock) : base(sock, Codes.SetupDASRead, DefaultTimeoutMillisec)
        {
        }

        public string TestConfig { get; set; } = string.Empty;

        public double ActualSampleRate { get; set; }

        public float HardwareFilter { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            TestConfig = AttributeValue.ReadString(reader);
            ActualSampleRate = reader.ReadDouble();
            HardwareFilter = reader.ReadSingle();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Reads back the setup last loaded into one squib-output (TOM) module (device id: module
    /// index).
    /// Request: no parameters.
    /// Response: string test config (as SetupTOMDASLoad sent it), f64 sample rate the module
    /// actually runs at in Hz, f32 hardware anti-alias filter frequency in Hz.
    /// </summary>
    public class SetupTOMDASRead : ModuleCommand
    {
        public SetupTOMDASRead(ICommunication sock) : base(sock, Codes.SetupTOMDASRead, DefaultTimeoutMillisec)
        {
        }

        public string TestConfig { get; set; } = string.Empty;

        public double ActualSampleRate { get; set; }

        public float HardwareFilter { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            TestConfig = AttributeValue.ReadString(reader);
            ActualSampleRate = reader.ReadDouble();
            HardwareFilter = reader.ReadSingle();
            return CommandReceiveAction.Done;
        }
    }
}
