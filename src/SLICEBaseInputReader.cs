/*
 * Reads base-board diagnostics over a communication link, sending a new synchronous command on
 * every property read, so each get does device I/O and returns a fresh value. Voltage readings are
 * the measurement multiplied by 1000.
 */
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Service
{
    public class SLICEBaseInputReader
    {
        private readonly ICommunication comm;

        public SLICEBaseInputReader(ICommunication _comm)
        {
            comm = _comm;
        }

        public double InputMilliVolts
        {
            get
            {
                var cmd = new MeasureBaseDiagnosticChannel(comm) { Channel = MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.External };
                // Device group and device ID are both set to 0, as in each diagnostic measurement
                // here.
                cmd.DeviceGroup = cmd.DeviceID = 0;

                cmd.SyncExecute();

                return cmd.Measurement * 1000;
            }
        }

        public double TemperatureC
        {
            get
            {
                var cmd = new MeasureBaseDiagnosticChannel(comm)
                              { Channel = MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.Temperature };
                cmd.DeviceGroup = cmd.DeviceID = 0;

                cmd.SyncExecute();

                return cmd.Measurement;
            }
        }

        public bool BatteryIsCharging
        {
            get
            {
                var cmd = new QuerySwitchImmediate(comm) { Switch = (byte) DASBaseCommand.Switches.m_SW_TERM };
                cmd.SyncExecute();
                // Charging is reported only for a switch setting of exactly 0x01; any other value
                // reads as not charging.
                return cmd.Setting == 0x01;
            }
        }

        public double DirectBackupMilliVolts
        {
            get
            {
                var cmd = new MeasureBaseDiagnosticChannel(comm) { Channel = MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.Backup };
                cmd.DeviceGroup = cmd.DeviceID = 0;

                cmd.SyncExecute();

                return cmd.Measurement*1000;
            }
        }

        /// <summary>
        /// Closes the external-battery switch and waits 1.5 seconds before measuring. It opens the
        /// switch again in finally, so the switch is restored even if the measurement throws.
        /// </summary>
        public double BackupMilliVolts
        {
            get
            {
                try
                {
                    EnableBackupPower();
                    System.Threading.Thread.Sleep(1500);
                    return DirectBackupMilliVolts;
                }
                finally
                {
                    DisableBackupPower();
                }
        }
        }

        /// <summary>
        /// Enable and disable differ only in the switch state sent, and each blocks until its
        /// command has executed.
        /// </summary>
        private void EnableBackupPower()
        {
            var enableBackupPowerSwitchCommand
                     = new SetSwitchImmediate(comm)
                     {
                         Switch = (byte)DASBaseCommand.Switches.m_SW_ACTIVATE_EXT_BATT,
                         Setting = (byte)DASBaseCommand.SwitchState.SW_CLOSED
                     };
            enableBackupPowerSwitchCommand.SyncExecute();
        }

        private void DisableBackupPower()
        {
            var disableBackupPowerSwitchCommand
                     = new SetSwitchImmediate(comm)
                     {
                         Switch = (byte)DASBaseCommand.Switches.m_SW_ACTIVATE_EXT_BATT,
                         Setting = (byte)DASBaseCommand.SwitchState.SW_OPEN
                     };
            disableBackupPowerSwitchCommand.SyncExecute();
        }
    }
}
