// A stand-in for a SLICE-family recorder, not the device: its arm/trigger/record cycle timed by the
// clock, auto-arm, the recorded events with their attributes and the samples made when a recording
// ends, and realtime sampling.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using Status = RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus;

namespace DeviceStandIn
{
    public partial class SliceUnit
    {
        /// <summary>
        /// Idle, arming (ArmingMS, plus the diagnostics delay of an auto-arm), then armed; an armed
        /// unit records from a start record or a trigger until PostTrigger samples after the
        /// trigger, keeps the event and is idle again (or arms again under auto-arm).
        /// </summary>
        private enum Phase { Idle, Arming, Armed }

        private const double ArmingMS = 100;
        private const byte TriggerSwitch = 10;
        private const byte StartSwitch = 11;
        private const byte FaultSwitch = 14;
        private const double MinInputVolts = 7.0;
        private const ushort PowerFault = 1;
        private const int EventBlockWords = 4000;
        private const int RealtimeBufferFrames = 4096;
        private const uint MaxSampleRate = 1000000;

        private readonly List<short[][]> _events = new List<short[][]>();
        private Phase _phase;
        private DateTime _armingSince;
        private DateTime _armedSince;
        private bool _autoArmed;
        private uint _rate;
        private long _pre;
        private long _post;
        private byte _mode;
        private long? _start;
        private long? _trigger;
        private bool _triggered;
        private bool _faultChecking;
        private ushort _faults;
        private int _armAttempts;
        private bool _realtime;
        private bool _realtimeEvery;
        private uint _realtimeRate;
        private DateTime _realtimeSince;
        private long _realtimeNext;
        private long _streamNext;

        private bool Recording => _phase == Phase.Armed && (_start.HasValue || _trigger.HasValue);

        /// <summary>
        /// Samples taken since the unit was armed.
        /// </summary>
        private long SampleNow => _phase == Phase.Armed ? (long)((DateTime.Now - _armedSince).TotalSeconds * _rate) : 0;

        private DateTime ArmedAt => _armingSince.AddMilliseconds(ArmingMS + (_autoArmed ? Number(Store.Arm, ArmAndEventAttributes.DiagnosticsDelayMs, 0) : 0));

        private byte TriggerState => (byte)Number(Store.System, SystemAttributes.Trigger, 0);

        /// <summary>
        /// The first sample a recording keeps: its start record, else PreTrigger samples before
        /// the trigger (or before now, while untriggered).
        /// </summary>
        private long First(long now)
        {
            return _start ?? Math.Max(0, (_trigger ?? now) - _pre);
        }

        /// <summary>
        /// Moves the cycle on to where the clock has brought it.
        /// </summary>
        private void Advance()
        {
            // The cycle moves on only when a command arrives, because Handle calls this method
            // first. A device's cycle runs on its own, so here arming completes, a power fault is
            // flagged and a recording ends only at the next command.
            if (_phase == Phase.Arming && DateTime.Now >= ArmedAt)
            {
                _armedSince = ArmedAt;
                _phase = Phase.Armed;
            }
            if (_phase == Phase.Armed && _faultChecking && InputVolts < MinInputVolts)
            {
                _faults |= PowerFault;
            }
            if (_phase == Phase.Armed && _trigger.HasValue && SampleNow > _trigger.Value + _post)
            {
                EndRecording(_trigger.Value + _post, true);
            }
            Put(Store.System, 0, SystemAttributes.EventsStored, (ushort)_events.Count);
            Put(Store.System, 0, SystemAttributes.SystemState, (byte)(Recording ? 1 : 0));
        }

        private bool HandleRecording(Codes code, BinaryReader parameters, BinaryWriter answer)
        {
            switch (code)
            {
                case Codes.Arm:
                    RequireIdle("arm");
                    BeginArming(false);
                    break;
                case Codes.Disarm:
                    Disarm();
                    break;
                case Codes.EnableFaultChecking:
                    _faultChecking = true;
                    break;
                case Codes.ResetEventList:
                    if (Recording)
                    {
                        throw Refuse("recording");
                    }
                    ClearEvents();
                    break;
                case Codes.PrepareForDataCollection:
                    // Readies the unit for a new recording: powered, filtered, and without what
                    // belonged to the last one.
                    RequireIdle("prepare");
                    PowerUp();
                    int results = ArmAndEventAttributes.NoisePercentFullScale - ArmAndEventAttributes.ExpectedExcitations + 1;
                    foreach (ushort key in Enumerable.Range((int)ArmAndEventAttributes.ExpectedExcitations, results).Select(k => (ushort)k).Concat(new[] { (ushort)ArmAndEventAttributes.EventGuid }))
                    {
                        _attributes.Remove((Store.Arm, 0, key));
                    }
                    break;
                case Codes.QueryArmAndTriggerStatus:
                    WriteStatus(answer);
                    break;
                case Codes.QueryTotalEventCount:
                    answer.Write((ushort)_events.Count);
                    break;
                case Codes.QueryEventData:
                    WriteEventData(parameters, answer);
                    break;
                case Codes.SetRealtimeSampleRate:
                    uint rate = parameters.ReadUInt32();
                    if (rate == 0 || rate > MaxSampleRate)
                    {
                        throw Fail("realtime rate " + rate);
                    }
                    _realtimeRate = rate;
                    break;
                case Codes.StartRealtimeMode:
                    _realtimeEvery = parameters.ReadBoolean();
                    RequireIdle("realtime");
                    _realtime = true;
                    _realtimeSince = DateTime.Now;
                    _realtimeNext = _streamNext = 0;
                    _realtimeRate = _realtimeRate != 0 ? _realtimeRate : (uint)Number(Store.Arm, ArmAndEventAttributes.SAMPLE_RATE, 10000);
                    break;
                case Codes.EndRealtimeMode:
                    _realtime = false;
                    break;
                case Codes.GetRealtimeSamples:
                    WriteRealtime(answer, ref _realtimeNext, _realtimeEvery);
                    break;
                case Codes.GetRealtimeStreamSamples:
                    WriteRealtime(answer, ref _streamNext, true);
                    break;
                case Codes.RetrieveSingleSample:
                    ulong sample = (ulong)((DateTime.Now - _created).TotalSeconds * Number(Store.Arm, ArmAndEventAttributes.SAMPLE_RATE, 10000));
                    answer.Write((ushort)Channels);
                    for (int c = 0; c < Channels; c++)
                    {
                        WriteWord(answer, Sample(c, sample));
                    }
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Arms with the arm attributes as they stand: powers the stack up and runs the arm
        /// diagnostics, whose results the event will carry.
        /// </summary>
        private void BeginArming(bool auto)
        {
            _rate = (uint)Number(Store.Arm, ArmAndEventAttributes.SAMPLE_RATE, 0);
            if (_rate == 0)
            {
                throw Fail("no sample rate");
            }
            _pre = (long)Number(Store.Arm, ArmAndEventAttributes.PRE_TRIGGER, 0);
            _post = (long)Number(Store.Arm, ArmAndEventAttributes.POST_TRIGGER, 0);
            _mode = (byte)Number(Store.Arm, ArmAndEventAttributes.TEST_TYPE, 1);
            _phase = Phase.Arming;
            _armingSince = DateTime.Now;
            _autoArmed = auto;
            _start = _trigger = null;
            _triggered = false;
            _faults = 0;
            _armAttempts++;
            PowerUp();
            RunArmDiagnostics();
            if (auto && TriggerState != 2)
            {
                Put(Store.System, 0, SystemAttributes.Trigger, (byte)1);
            }
        }

        private void Trigger()
        {
            if (_phase != Phase.Armed)
            {
                throw Refuse("trigger: not armed");
            }
            if (!_trigger.HasValue)
            {
                _trigger = SampleNow;
                _triggered = true;
            }
        }

        private void StartRecord()
        {
            if (_phase != Phase.Armed)
            {
                throw Refuse("start record: not armed");
            }
            if (!_start.HasValue && !_trigger.HasValue)
            {
                _start = SampleNow;
            }
        }

        /// <summary>
        /// Disarms; a recording under way ends now and is kept.
        /// </summary>
        private void Disarm()
        {
            if (Recording)
            {
                EndRecording(_trigger.HasValue ? Math.Min(SampleNow, _trigger.Value + _post) : SampleNow, false);
            }
            _phase = Phase.Idle;
            _autoArmed = false;
            _faultChecking = false;
            if (TriggerState == 1)
            {
                Put(Store.System, 0, SystemAttributes.Trigger, (byte)0);
            }
        }

        private void AutoArmWritten(bool on)
        {
            if (on && _phase == Phase.Idle && !_realtime && !_erasing)
            {
                BeginArming(true);
            }
            else if (!on && _autoArmed && !Recording)
            {
                Disarm();
            }
        }

        /// <summary>
        /// Keeps the recording up to its last sample as a new event: the samples, a copy of the
        /// arm attributes and the event's own attributes. An auto-arm reports the result in
        /// Trigger and LastRecording and arms again while it may record more events.
        /// </summary>
        private void EndRecording(long last, bool mayRearm)
        {
            long first = First(last);
            int total = (int)(last - first + 1);
            short[][] samples = Enumerable.Range(0, Channels)
                .Select(c => Enumerable.Range(0, total).Select(i => Sample(c, (ulong)i)).ToArray()).ToArray();
            int index = _events.Count;
            _events.Add(samples);
            foreach (var entry in _attributes.Where(a => a.Key.Store == Store.Arm).ToList())
            {
                _attributes[(Store.Event, index, entry.Key.Key)] = entry.Value;
            }
            if (_trigger.HasValue)
            {
                Put(Store.Event, index, ArmAndEventAttributes.PRE_TRIGGER, (ulong)(_trigger.Value - first));
                Put(Store.Event, index, ArmAndEventAttributes.POST_TRIGGER, (ulong)(last - _trigger.Value));
                Put(Store.Event, index, ArmAndEventAttributes.EVENT_TRIGGER_SAMPLE_NUMBER, (ulong)(_trigger.Value - first));
            }
            if (_start.HasValue)
            {
                Put(Store.Event, index, ArmAndEventAttributes.EVENT_START_RECORDING_SAMPLE_NUMBER, (ulong)(_start.Value - first));
            }
            Put(Store.Event, index, ArmAndEventAttributes.EVENT_TOTAL_SAMPLES, (ulong)total);
            Put(Store.Event, index, ArmAndEventAttributes.ACTIVE_CHANNELS, (byte)Channels);
            Put(Store.Event, index, ArmAndEventAttributes.EVENT_FAULT_FLAGS, _faults);
            Put(Store.Event, index, ArmAndEventAttributes.EVENT_ARM_ATTEMPTS, (byte)_armAttempts);
            Put(Store.Event, index, ArmAndEventAttributes.EVENT_HAS_BEEN_DOWNLOADED, 0u);
            // The stand-in's level triggers never fire.
            Put(Store.Event, index, ArmAndEventAttributes.LEVEL_TRIGGERED, new bool[Channels]);
            Put(Store.Event, index, ArmAndEventAttributes.LEVEL_TRIGGER_T0_ADJUSTMENT_SAMPLES, new int[Channels]);
            _armAttempts = 0;
            _faultChecking = false;
            _phase = Phase.Idle;
            _start = _trigger = null;
            bool again = false;
            if (_autoArmed)
            {
                Put(Store.System, 0, SystemAttributes.Trigger, (byte)2);
                Put(Store.System, 0, SystemAttributes.LastRecording, (ushort)(_faults == 0 ? Status.Success : Status.Failure));
                again = mayRearm && Number(Store.System, SystemAttributes.AutoArm, 0) != 0
                    && _events.Count < Number(Store.System, SystemAttributes.MaxNumberEvents, 1);
                _autoArmed = false;
            }
            if (again)
            {
                BeginArming(true);
            }
        }

        private void ClearEvents()
        {
            _events.Clear();
            foreach (var key in _attributes.Keys.Where(k => k.Store == Store.Event).ToList())
            {
                _attributes.Remove(key);
            }
        }

        private short[][] Event(int number)
        {
            if (number >= _events.Count)
            {
                throw Fail("no event " + number);
            }
            return _events[number];
        }

        private void WriteStatus(BinaryWriter answer)
        {
            bool armed = _phase == Phase.Armed;
            long now = SampleNow;
            long first = First(now);
            long last = _trigger.HasValue ? _trigger.Value + _post : now + _post;
            answer.Write(armed);
            answer.Write(_phase == Phase.Arming);
            answer.Write(Recording);
            answer.Write(_trigger.HasValue);
            answer.Write(_faults != 0);
            answer.Write(_phase == Phase.Arming && _autoArmed);
            answer.Write(_erasing);
            answer.Write(_realtime);
            answer.Write((ushort)_events.Count);
            answer.Write(_phase == Phase.Idle ? (byte)Number(Store.Arm, ArmAndEventAttributes.TEST_TYPE, 0) : _mode);
            answer.Write(_phase == Phase.Idle ? 0u : _rate);
            answer.Write((ulong)(armed ? Math.Min(now, last) - first + 1 : 0));
            answer.Write((ulong)(armed ? last - first + 1 : 0));
            answer.Write((float)InputVolts);
            answer.Write((float)BackupVolts);
        }

        /// <summary>
        /// The words from the first position on: an entire-event stream interleaves the channels
        /// frame by frame; at most EventBlockWords per answer. A read from past the event is
        /// refused.
        /// </summary>
        private void WriteEventData(BinaryReader parameters, BinaryWriter answer)
        {
            short[][] samples = Event(parameters.ReadUInt16());
            byte channel = parameters.ReadByte();
            ulong first = parameters.ReadUInt64();
            ulong last = parameters.ReadUInt64();
            ulong channels = channel == (byte)DOWNLOAD.entireEvent ? (ulong)samples.Length : 1;
            ulong words = channels * (ulong)(samples.Length > 0 ? samples[0].Length : 0);
            if ((channel != (byte)DOWNLOAD.entireEvent && channel >= samples.Length) || last < first || first >= words)
            {
                throw Fail("event data of channel " + channel + " from " + first + " to " + last);
            }
            for (ulong p = first; p <= last && p < words && p < first + EventBlockWords; p++)
            {
                WriteWord(answer, channels == 1 && channel != (byte)DOWNLOAD.entireEvent ? samples[channel][p] : samples[p % channels][p / channels]);
            }
        }

        /// <summary>
        /// The frames taken since the cursor (the newest only unless every sample is wanted),
        /// after their first frame's number; the unit buffers RealtimeBufferFrames.
        /// </summary>
        private void WriteRealtime(BinaryWriter answer, ref long next, bool every)
        {
            if (!_realtime)
            {
                throw Refuse("not in realtime");
            }
            long taken = (long)((DateTime.Now - _realtimeSince).TotalSeconds * _realtimeRate);
            long from = Math.Max(next, taken - (every ? RealtimeBufferFrames : 1));
            answer.Write((ulong)from);
            for (long frame = from; frame < taken; frame++)
            {
                for (int c = 0; c < Channels; c++)
                {
                    WriteWord(answer, Sample(c, (ulong)frame));
                }
            }
            next = Math.Max(next, taken);
        }

        /// <summary>
        /// A sample word as it travels: the reading plus 0x8000, high byte first.
        /// </summary>
        private static void WriteWord(BinaryWriter answer, short reading)
        {
            ushort word = (ushort)(reading + 0x8000);
            answer.Write((byte)(word >> 8));
            answer.Write((byte)word);
        }
    }
}
