// A stand-in for a Ribeye unit, not the device: LEDs of three channels each, an arm/trigger/record
// cycle timed by the clock, and the samples of the last recording, made when it ends.
using System;
using System.IO;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.Ribeye;
using RALMEDEX.DASLib.Service;

namespace DeviceStandIn
{
    /// <summary>
    /// A Ribeye unit: each module is one LED; it records at 10 kHz.
    /// </summary>
    public class RibeyeUnit : Unit
    {
        private const int SamplesPerMS = 10;

        private bool _armed;
        private bool _triggered;
        private DateTime _armTime;
        private DateTime _triggerTime;
        private uint _stopMS;
        private uint _postMS;
        private double _preTriggerMS;
        private double _postTriggerMS;

        public RibeyeUnit(string serialNumber, int numberOfLEDs)
        {
            Family = QueryIdentity.Families.Ribeye;
            Model = "Ribeye";
            SerialNumber = serialNumber;
            Modules = new Module[numberOfLEDs];
            for (int i = 0; i < numberOfLEDs; i++)
            {
                Modules[i] = new Module { SerialNumber = serialNumber + "-LED" + i, ModuleType = (byte)InfoResult.Module.ModuleType.RibeyeLED };
            }
        }

        private bool Recording => _armed && (!_triggered || DateTime.Now < _triggerTime.AddMilliseconds(_postMS));

        protected override void Handle(CommandPacketBase request, BinaryReader parameters, BinaryWriter answer, Action<byte[]> streamOut)
        {
            EndRecordingIfDone();
            switch ((Codes)request.Code)
            {
                case Codes.QueryNumberOfLEDs:
                    answer.Write((ushort)Modules.Length);
                    break;
                case Codes.QueryCurrentPositions:
                    answer.Write((ushort)(Modules.Length * 3));
                    for (int c = 0; c < Modules.Length * 3; c++)
                    {
                        answer.Write(true);
                        answer.Write(10.0 * c + 1.0);
                    }
                    break;
                case Codes.PrepareForDataCollection:
                    break;
                case Codes.Arm:
                    _stopMS = parameters.ReadUInt32();
                    _postMS = parameters.ReadUInt32();
                    _armed = true;
                    _triggered = false;
                    _armTime = DateTime.Now;
                    break;
                case Codes.Disarm:
                    _armed = false;
                    break;
                case Codes.Trigger:
                    if (!_armed || _triggered)
                    {
                        throw Refuse("not armed");
                    }
                    _triggered = true;
                    _triggerTime = DateTime.Now;
                    break;
                case Codes.QueryArmAndTriggerStatus:
                    answer.Write(_armed);
                    answer.Write(Recording);
                    answer.Write(_triggered);
                    break;
                case Codes.QueryDataAvailable:
                    answer.Write(_preTriggerMS + _postTriggerMS);
                    answer.Write(_preTriggerMS);
                    answer.Write(_postTriggerMS);
                    break;
                case Codes.DownloadTestData:
                    int channel = parameters.ReadByte();
                    ulong first = parameters.ReadUInt64();
                    uint count = parameters.ReadUInt32();
                    ulong total = (ulong)Math.Round((_preTriggerMS + _postTriggerMS) * SamplesPerMS);
                    if (channel >= Modules.Length * 3 || first >= total)
                    {
                        throw Refuse("no such samples");
                    }
                    count = (uint)Math.Min(count, total - first);
                    answer.Write(count);
                    for (ulong i = 0; i < count; i++)
                    {
                        answer.Write(Sample(channel, first + i));
                    }
                    break;
                default:
                    throw new UnitException(CommandPacketBase.CommandStatus.CommandNotSupported, "unknown code");
            }
        }

        /// <summary>
        /// A recording ends TPost after the trigger; its pre-trigger part is what was recorded
        /// before the trigger, at most TStop - TPost when TStop is set.
        /// </summary>
        private void EndRecordingIfDone()
        {
            if (_armed && _triggered && !Recording)
            {
                _armed = false;
                double before = (_triggerTime - _armTime).TotalMilliseconds;
                _preTriggerMS = Math.Round(_stopMS > 0 ? Math.Min(before, _stopMS - _postMS) : before);
                _postTriggerMS = _postMS;
            }
        }
    }
}
