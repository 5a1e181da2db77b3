// A stand-in for a SLICE DB unit, not the device: it keeps its battery and input readings, the
// post-trigger time and recording mode it was sent, and whether it is armed and checks faults.
using System;
using System.IO;
using RALMEDEX.DASLib.Command;
using SLICE = RALMEDEX.DASLib.Command.SLICE;
using SLICEDB = RALMEDEX.DASLib.Command.SLICEDB;

namespace DeviceStandIn
{
    /// <summary>
    /// A SLICE DB unit: it runs its own recording, and is told only how to record and when to arm.
    /// </summary>
    public class SliceDBUnit : Unit
    {
        public SliceDBUnit(string serialNumber, int modules)
        {
            Family = QueryIdentity.Families.SLICEDB;
            Model = "SliceDB";
            SerialNumber = serialNumber;
            ProtocolVersion = 5;
            Modules = new Module[modules];
            for (int i = 0; i < modules; i++)
            {
                Modules[i] = new Module { SerialNumber = serialNumber + "-M" + i, NumberOfChannels = 1 };
            }
        }

        /// <summary>
        /// The battery reading the unit reports, in millivolts.
        /// </summary>
        public double BatteryMilliVolts { get; set; } = 12600;

        /// <summary>
        /// The input (V1) reading the unit reports, in millivolts.
        /// </summary>
        public double InputMilliVolts { get; set; } = 24100;

        public float PostTriggerSeconds { get; private set; }

        public byte RecordingMode { get; private set; }

        public bool Armed { get; private set; }

        public bool FaultChecking { get; private set; }

        protected override void Handle(CommandPacketBase request, BinaryReader parameters, BinaryWriter answer, Action<byte[]> streamOut)
        {
            switch (request.Code)
            {
                case (ushort)SLICEDB.Codes.QueryBatteryVoltageMV:
                    answer.Write(BatteryMilliVolts);
                    break;
                case (ushort)SLICEDB.Codes.QueryV1VoltageMV:
                    answer.Write(InputMilliVolts);
                    break;
                case (ushort)SLICEDB.Codes.SetPostTriggerSec:
                    PostTriggerSeconds = parameters.ReadSingle();
                    break;
                case (ushort)SLICEDB.Codes.SetRecordingMode:
                    RecordingMode = parameters.ReadByte();
                    break;
                case (ushort)SLICE.Codes.Arm:
                    Armed = true;
                    FaultChecking = false;
                    break;
                case (ushort)SLICE.Codes.EnableFaultChecking:
                    FaultChecking = true;
                    break;
                case (ushort)SLICE.Codes.Disarm:
                    Armed = false;
                    FaultChecking = false;
                    break;
                default:
                    throw new UnitException(CommandPacketBase.CommandStatus.CommandNotSupported, "unknown code");
            }
        }
    }
}
