using System.IO;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// Loads the rack's arm setup, after every module has its setup load and is armed with
    /// ModuleArm (device id: unused, 0).
    /// Request: u8 arm mode (ArmModes: 0 TriggerStop, 1 TriggerRestart), u8 rack arm mode
    /// (RackArmModes: 0 StopRestart), u32 sample rate Hz, f64 post-trigger seconds (the rack's
    /// record length: callers send the modules' pre- plus post-trigger time; 0 when unset),
    /// i32 wait after the A/D conversion in ms (-1: the rack's default).
    /// Response: no parameters.
    /// </summary>
    public class ArmSetupLoad : CommandBase
    {
        /// <summary>
        /// How the rack records; the values are those of SetupDASLoad.ARMMode.
        /// </summary>
        public enum ArmModes : byte
        {
            TriggerStop = 0,
            TriggerRestart = 1
        }

        /// <summary>
        /// How the rack handles its modules when a recording ends.
        /// </summary>
        public enum RackArmModes : byte
        {
            /// <summary>
            /// Every module stops with the rack and restarts with the next rack arm.
            /// </summary>
            StopRestart = 0
        }

        public ArmSetupLoad(ICommunication sock) : base(sock, (ushort)Codes.ArmSetupLoad, DefaultTimeoutMillisec)
        {
        }

        public ArmModes ArmMode { get; set; } = ArmModes.TriggerStop;

        public RackArmModes RackArmMode { get; set; } = RackArmModes.StopRestart;

        /// <summary>
        /// Samples per second per channel.
        /// </summary>
        public uint SampleRate { get; set; }

        public double PostTriggerSeconds { get; set; }

        /// <summary>
        /// The wait after each A/D conversion in ms; -1 leaves the rack's default.
        /// </summary>
        public int PostADWait { get; set; } = -1;

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((byte)ArmMode);
            writer.Write((byte)RackArmMode);
            writer.Write(SampleRate);
            writer.Write(PostTriggerSeconds);
            writer.Write(PostADWait);
        }
    }

    /// <summary>
    /// Arms one module with the setup loaded into it (device id: module index).
    /// Request: no parameters.
    /// Response: no parameters; a module without a setup is answered with a failure status.
    /// </summary>
    public class ModuleArm : ModuleCommand
    {
        public ModuleArm(ICommunication sock) : base(sock, Codes.ModuleArm, DefaultTimeoutMillisec)
        {
        }

        public ModuleArm(ICommunication sock, int timeoutMillisec) : base(sock, Codes.ModuleArm, timeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Moves the whole rack to an arm state (device id: unused, 0).
    /// Request: u8 arm state (ArmStates: 0 Checking, 1 Armed).
    /// Response: no parameters; a rack that finds a fault, or has no arm setup, answers with a
    /// failure status.
    /// </summary>
    public class RackArm : CommandBase
    {
        /// <summary>
        /// The state the rack is asked to go to.
        /// </summary>
        public enum ArmStates : byte
        {
            /// <summary>
            /// Check the modules and their channels for faults without arming.
            /// </summary>
            Checking = 0,
            /// <summary>
            /// Arm: the rack waits for the start record or the trigger.
            /// </summary>
            Armed = 1
        }

        public RackArm(ICommunication sock) : base(sock, (ushort)Codes.RackArm, DefaultTimeoutMillisec)
        {
        }

        public ArmStates ArmState { get; set; } = ArmStates.Checking;

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((byte)ArmState);
        }
    }

    /// <summary>
    /// Disarms the rack and every module in it (device id: unused, 0).
    /// Request: no parameters.
    /// Response: no parameters.
    /// </summary>
    public class ARMOFF : CommandBase
    {
        public ARMOFF(ICommunication sock) : base(sock, (ushort)Codes.ARMOFF, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Starts the armed rack recording, as its start-record line would (device id: unused, 0).
    /// Request: no parameters.
    /// Response: no parameters; a rack that is not armed answers with a failure status.
    /// </summary>
    public class RackStartCommand : CommandBase
    {
        public RackStartCommand(ICommunication sock) : base(sock, (ushort)Codes.RackStartCommand, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// Triggers the armed rack, as its trigger line would (device id: unused, 0).
    /// Request: no parameters.
    /// Response: no parameters; a rack that is not armed answers with a failure status.
    /// </summary>
    public class RackTriggerCommand : CommandBase
    {
        public RackTriggerCommand(ICommunication sock) : base(sock, (ushort)Codes.RackTriggerCommand, DefaultTimeoutMillisec)
        {
        }
    }

    /// <summary>
    /// The rack's arm state and its fault, trigger, start-record and low-power flags (device
    /// id: unused, 0).
    /// Request: no parameters.
    /// Response: u8 arm state (ARMStatus: 0 Cmd_Pretest, 1 Cmd_ArmingNow, 2 Cmd_CheckingFaults,
    /// 3 Cmd_CheckingSafe, 4 Cmd_Armed, 5 Cmd_PreDisplayed, 6 Cmd_Recording, 7 Cmd_Triggered,
    /// 8 Cmd_PostDisplayed, 9 Cmd_PostTest), then one u8 flag each (0 or 1): module fault, rack
    /// fault, hardware trigger seen, level trigger seen, start record seen, low power.
    /// </summary>
    public class QueryArmStatus : CommandBase
    {
        /// <summary>
        /// Where the rack is in its arm, record and trigger sequence.
        /// </summary>
        public enum ARMStatus : byte
        {
            /// <summary>
            /// Not armed: setting up or idle.
            /// </summary>
            Cmd_Pretest = 0,
            /// <summary>
            /// Arming now, not yet armed.
            /// </summary>
            Cmd_ArmingNow = 1,
            /// <summary>
            /// Checking the modules for faults (RackArm Checking).
            /// </summary>
            Cmd_CheckingFaults = 2,
            /// <summary>
            /// Armed and recording while the squib outputs are checked safe.
            /// </summary>
            Cmd_CheckingSafe = 3,
            /// <summary>
            /// Armed, waiting for the start record or the trigger.
            /// </summary>
            Cmd_Armed = 4,
            /// <summary>
            /// Armed with the pre-trigger buffer full, ready for the trigger.
            /// </summary>
            Cmd_PreDisplayed = 5,
            /// <summary>
            /// Armed and recording, not yet triggered.
            /// </summary>
            Cmd_Recording = 6,
            /// <summary>
            /// Triggered, recording the post-trigger time.
            /// </summary>
            Cmd_Triggered = 7,
            /// <summary>
            /// The post-trigger time has been recorded; the rack stays armed until disarmed.
            /// </summary>
            Cmd_PostDisplayed = 8,
            /// <summary>
            /// The recording is over and the rack is disarmed.
            /// </summary>
            Cmd_PostTest = 9
        }

        public QueryArmStatus(ICommunication sock) : base(sock, (ushort)Codes.QueryArmStatus, DefaultTimeoutMillisec)
        {
        }

        public ARMStatus Status { get; set; }

        public bool ModuleFault { get; set; }

        public bool RackFault { get; set; }

        public bool HardwareTrigger { get; set; }

        public bool LevelTrigger { get; set; }

        public bool StartRecord { get; set; }

        public bool LowPower { get; set; }

        protected override CommandReceiveAction WholePackage()
        {
            BinaryReader reader = ResponseReader();
            Status = (ARMStatus)reader.ReadByte();
            ModuleFault = reader.ReadBoolean();
            RackFault = reader.ReadBoolean();
            HardwareTrigger = reader.ReadBoolean();
            LevelTrigger = reader.ReadBoolean();
            StartRecord = reader.ReadBoolean();
            LowPower = reader.ReadBoolean();
            return CommandReceiveAction.Done;
        }
    }
}
