using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    #region Arming

    /// <summary>
    /// Arms the recorder with the current arm attributes: it records the next event when started
    /// or triggered. Request: none. Response: none.
    /// </summary>
    public class Arm : CommandBase
    {
        public Arm(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public Arm(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.Arm, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Disarms the recorder; a recording under way ends and is kept as an event. Request: none.
    /// Response: none.
    /// </summary>
    public class Disarm : CommandBase
    {
        public Disarm(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public Disarm(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.Disarm, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Makes the armed recorder watch for faults (power loss, a lost module) and report them in
    /// QueryArmAndTriggerStatus and the event's fault flags. Request: none. Response: none.
    /// </summary>
    public class EnableFaultChecking : CommandBase
    {
        public EnableFaultChecking(ICommunication sock) : base(sock, (ushort)Codes.EnableFaultChecking, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Turns every stacked module's supply off. Request: none. Response: none.
    /// </summary>
    public class SetStackLowPowerMode : CommandBase
    {
        public SetStackLowPowerMode(ICommunication sock) : base(sock, (ushort)Codes.SetStackLowPowerMode, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Forgets every recorded event (EventsStored becomes 0). Request: none. Response: none.
    /// </summary>
    public class ResetEventList : CommandBase
    {
        public ResetEventList(ICommunication sock) : base(sock, (ushort)Codes.ResetEventList, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Readies the recorder to record with the current arm attributes. Request: none. Response:
    /// none.
    /// </summary>
    public class PrepareForDataCollection : CommandBase
    {
        public PrepareForDataCollection(ICommunication sock) : base(sock, (ushort)Codes.PrepareForDataCollection, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Sets the start-record and trigger lines up (with the inversion the system attributes
    /// give) and reports whether either is shorted. Request: none. Response: u8 start record
    /// shorted (0/1), u8 trigger input shorted (0/1).
    /// </summary>
    public class InitializeHardwareLines : CommandBase
    {
        public InitializeHardwareLines(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.InitializeHardwareLines, timeoutMillisec)
        {
        }

        public bool StartRecordShorted { get; set; }

        public bool TriggerInputShorted { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            StartRecordShorted = reader.ReadBoolean();
            TriggerInputShorted = reader.ReadBoolean();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// The recorder's arm, record and trigger state. Request: none. Response: u8 armed, u8 arming,
    /// u8 recording, u8 triggered, u8 faulted, u8 in diagnostics, u8 clearing flash, u8 in
    /// realtime (each 0/1), u16 event number being recorded, u8 arm mode (RecordingMode), u32
    /// event sample rate (samples/s), u64 current sample, u64 total samples of the event, f32
    /// input voltage (V), f32 backup voltage (V).
    /// </summary>
    public class QueryArmAndTriggerStatus : CommandBase
    {
        public QueryArmAndTriggerStatus(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.QueryArmAndTriggerStatus, timeoutMillisec)
        {
        }

        public bool IsArmed { get; set; }

        public bool IsArming { get; set; }

        public bool IsRecording { get; set; }

        public bool IsTriggered { get; set; }

        public bool IsFaulted { get; set; }

        public bool IsDiagnostics { get; set; }

        public bool IsFlashClear { get; set; }

        public bool IsInRealtime { get; set; }

        public int EventNumber { get; set; }

        /// <summary>
        /// The recording mode the recorder is armed in (RecordingMode's value).
        /// </summary>
        public byte ArmMode { get; set; }

        public uint EventSampleRate { get; set; }

        public ulong CurrentSample { get; set; }

        public ulong TotalSamples { get; set; }

        /// <summary>
        /// Volts.
        /// </summary>
        public float InputVoltage { get; set; }

        /// <summary>
        /// Volts.
        /// </summary>
        public float BackupVoltage { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            IsArmed = reader.ReadBoolean();
            IsArming = reader.ReadBoolean();
            IsRecording = reader.ReadBoolean();
            IsTriggered = reader.ReadBoolean();
            IsFaulted = reader.ReadBoolean();
            IsDiagnostics = reader.ReadBoolean();
            IsFlashClear = reader.ReadBoolean();
            IsInRealtime = reader.ReadBoolean();
            EventNumber = reader.ReadUInt16();
            ArmMode = reader.ReadByte();
            EventSampleRate = reader.ReadUInt32();
            CurrentSample = reader.ReadUInt64();
            TotalSamples = reader.ReadUInt64();
            InputVoltage = reader.ReadSingle();
            BackupVoltage = reader.ReadSingle();
            return CommandReceiveAction.Done;
        }
    }

    #endregion

    #region Switches

    /// <summary>
    /// The recorder's switches (QuerySwitchImmediate, SetSwitchImmediate) and their states.
    /// The service layer also uses switch 3 (IEPE module supply), 5 (bridge module supply), 10
    /// (trigger), 11 (start record) and 14 (faulted) by number.
    /// </summary>
    public static class DASBaseCommand
    {
        public enum Switches : byte
        {
            /// <summary>1 while the battery is charging (read only).</summary>
            m_SW_TERM = 15,

            /// <summary>Connects the backup battery.</summary>
            m_SW_ACTIVATE_EXT_BATT = 16
        }

        public enum SwitchState : byte
        {
            SW_OPEN = 0,
            SW_CLOSED = 1
        }
    }

    /// <summary>
    /// Reads a switch of the recorder (device 0). Request: u8 switch. Response: u8 setting.
    /// </summary>
    public class QuerySwitchImmediate : CommandBase
    {
        public QuerySwitchImmediate(ICommunication sock) : base(sock, (ushort)Codes.QuerySwitchImmediate, DefaultTimeoutMillisec)
        {
        }

        public byte Switch { get; set; }

        public int Setting { get; set; }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write(Switch);
        }

        protected override CommandReceiveAction WholePackage()
        {
            Setting = ResponseReader().ReadByte();
            return CommandReceiveAction.Done;
        }
    }

    /// <summary>
    /// Sets a switch of the device the request addresses (0 the recorder, n the stacked module n)
    /// at once. Request: u8 switch, u8 setting. Response: none.
    /// </summary>
    public class SetSwitchImmediate : CommandBase
    {
        public SetSwitchImmediate(ICommunication sock) : this(sock, DefaultTimeoutMillisec)
        {
        }

        public SetSwitchImmediate(ICommunication sock, int timeoutMillisec) : base(sock, (ushort)Codes.SetSwitchImmediate, timeoutMillisec)
        {
        }

        public byte Switch { get; set; }

        public byte Setting { get; set; }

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
            writer.Write(Switch);
            writer.Write(Setting);
        }
    }

    #endregion

    #region Download

    /// <summary>
    /// Download selectors: a channel number of entireEvent asks for every channel of the event.
    /// </summary>
    public enum DOWNLOAD : byte
    {
        entireEvent = 0xFF
    }

    /// <summary>
    /// Connection settings of SLICE6 downloads.
    /// </summary>
    public static class Slice6ConnectionProps
    {
        /// <summary>
        /// How long one event-data request may take, in milliseconds.
        /// </summary>
        public static int maxSF = 120000;
    }

    #endregion
}
