// A stand-in for a SLICE-family recorder, not the device: the diagnostic readings it gives from its
// state (module supplies, offsets it keeps per channel, the arm attributes, the filter in effect),
// and the arm diagnostics it records for each event.
using System;
using System.IO;
using System.Linq;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using ModuleType = RALMEDEX.DASLib.Service.InfoResult.Module.ModuleType;
using Status = RALMEDEX.DASLib.Command.CommandPacketBase.CommandStatus;

namespace DeviceStandIn
{
    public partial class SliceUnit
    {
        private const double FullScaleCounts = 32768;
        private const double ShuntOhms = 100000;
        private const double NominalExcitationVolts = 5.0;
        private const double IEPESupplyVolts = 24.0;
        private const double CheckTolerance = 0.1;
        private const Status ShuntCheckFailed = Status.ShuntDacBaseInputOverflow;
        private const Status CalCheckFailed = Status.CalDacBaseInputOverflow;

        /// <summary>
        /// Each stack channel's zero offset, in ADC counts; OffsetChannel trims it.
        /// </summary>
        private readonly short[] _offsets;

        /// <summary>
        /// The anti-alias filter in effect, in hertz.
        /// </summary>
        private float _filterHz = 4000;

        private bool HandleDiagnostics(Codes code, byte device, BinaryReader parameters, BinaryWriter answer)
        {
            switch (code)
            {
                case Codes.PrepareForDiagnostics:
                    RequireIdle("diagnostics");
                    PowerUp();
                    break;
                case Codes.MeasureBridgeDiagnosticChannel:
                case Codes.MeasureIEPEDiagnosticChannel:
                    bool iepe = code == Codes.MeasureIEPEDiagnosticChannel;
                    byte point = parameters.ReadByte();
                    if (device < 1 || device > Modules.Length || IsIEPEModule(device - 1) != iepe || point >= (iepe ? 1 : Modules[device - 1].NumberOfChannels))
                    {
                        throw Fail("no diagnostic point " + point + " on device " + device);
                    }
                    int channel = Modules.Take(device - 1).Sum(m => m.NumberOfChannels) + point;
                    if (iepe)
                    {
                        answer.Write(ExcitationVolts(channel));
                    }
                    else
                    {
                        answer.Write((float)ExcitationVolts(channel));
                    }
                    break;
                case Codes.MeasureBaseDiagnosticChannel:
                    switch ((MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList)parameters.ReadByte())
                    {
                        case MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.MainInput:
                            answer.Write(InputVolts);
                            break;
                        case MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.BackupBattery:
                            answer.Write(BackupVolts);
                            break;
                        case MeasureBaseDiagnosticChannel.BaseDiagnosticChannelList.Temperature:
                            // The temperature here is a fixed formula, not a sensor reading as a
                            // recorder takes it: 24.0 plus 0.5 for each module whose supply is on,
                            // so two supplied modules give 25.0.
                            answer.Write(24.0 + 0.5 * Enumerable.Range(0, Modules.Length).Count(Supplied));
                            break;
                        default:
                            throw Fail("no base diagnostic point");
                    }
                    break;
                case Codes.MeasureStackChannelOffset:
                    WriteEach(answer, ReadChannels(parameters), c => answer.Write(_offsets[c] * Scale(c)));
                    break;
                case Codes.OffsetChannel:
                    RequireIdle("offset");
                    for (int count = parameters.ReadUInt16(); count > 0; count--)
                    {
                        int c = Channel(parameters.ReadByte());
                        short target = parameters.ReadInt16();
                        ushort tolerance = parameters.ReadUInt16();
                        _offsets[c] = (short)(target + (c % 3 - 1) * Math.Min((int)tolerance, 2));
                    }
                    break;
                case Codes.RetrieveSampleAverage:
                    RequireIdle("average");
                    if (parameters.ReadUInt32() == 0)
                    {
                        throw Fail("no samples to average");
                    }
                    answer.Write((ushort)Channels);
                    Array.ForEach(_offsets, answer.Write);
                    break;
                case Codes.MeasureChannelNoiseStatistic:
                    RequireIdle("noise");
                    int channels = parameters.ReadUInt16();
                    var listed = Enumerable.Range(0, channels).Select(i => (Channel: Channel(parameters.ReadByte()), GainOfOne: parameters.ReadBoolean())).ToArray();
                    WriteEach(answer, listed, l => answer.Write((float)Noise(l.Channel, l.GainOfOne)));
                    break;
                case Codes.QueryChannelShuntResults:
                    WriteChecks(answer, ReadChannels(parameters), c => !IsIEPE(c), ShuntTargetMV, ShuntMV, ShuntCheckFailed);
                    break;
                case Codes.QueryChannelCalSignalResults:
                    WriteChecks(answer, ReadChannels(parameters), c => true, CalTargetMV, CalMV, CalCheckFailed);
                    break;
                case Codes.MeasureStackChannelBridgeResistance:
                    WriteEach(answer, ReadChannels(parameters), c =>
                    {
                        answer.Write(!IsIEPE(c));
                        answer.Write(IsIEPE(c) ? 0 : BridgeOhms(c) * (1 + 0.001 * (c % 3 + 1)));
                    });
                    break;
                case Codes.QueryVoltageInsertaionResult_SLICE2:
                    WriteEach(answer, ReadChannels(parameters), c =>
                    {
                        answer.Write(Gain(c));
                        answer.Write(ExpectedGain(c));
                    });
                    break;
                case Codes.SetAAFilterImmediate:
                    float hz = parameters.ReadSingle();
                    double maxHz = Enumerable.Range(1, Modules.Length).Select(d => 1000 * Convert.ToDouble(Get(Store.Module, d, SystemAttributes_Bridge.MAX_ADVERTISED_AA_FILTER_FREQ) ?? 0.0)).DefaultIfEmpty(0).Min();
                    if (!(hz > 0) || hz > maxHz)
                    {
                        throw Fail("filter of " + hz + " Hz beyond the recorder");
                    }
                    _filterHz = hz;
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The arm diagnostics: offsets removed where the channel's level asks for it (bit 0),
        /// then every reading kept in the arm store for the event to carry.
        /// </summary>
        private void RunArmDiagnostics()
        {
            int[] channels = Enumerable.Range(0, Channels).ToArray();
            float[] measuredOffsets = channels.Select(c => (float)(_offsets[c] * Scale(c))).ToArray();
            foreach (int c in channels.Where(c => ((int)PerChannel(ArmAndEventAttributes.StackChannelArmDiagnosticsLevel, c, 0) & 1) != 0))
            {
                _offsets[c] = (short)(c % 3 - 1);
            }
            Put(Store.Arm, 0, ArmAndEventAttributes.ExpectedExcitations, channels.Select(c => (float)ExcitationVolts(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.TargetShunts, channels.Select(c => (float)ShuntTargetMV(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.MeasuredShunts, channels.Select(c => (float)ShuntMV(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.MeasuredGains, channels.Select(c => (float)Gain(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.TargetCals, channels.Select(c => (float)CalTargetMV(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.MeasuredCals, channels.Select(c => (float)CalMV(c)).ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.MeasuredOffsets, measuredOffsets);
            Put(Store.Arm, 0, ArmAndEventAttributes.OffsetsAfterRemove, _offsets.ToArray());
            Put(Store.Arm, 0, ArmAndEventAttributes.FinalOffsets, _offsets.ToArray());
            // The noise is kept as its standard deviation in ADC counts, as the noise statistic
            // reports it; the reader scales it to a percentage of full scale.
            Put(Store.Arm, 0, ArmAndEventAttributes.NoisePercentFullScale, channels.Select(c => (float)Noise(c, false)).ToArray());
        }

        private int ModuleIndex(int channel)
        {
            for (int module = 0, left = channel; module < Modules.Length; left -= Modules[module].NumberOfChannels, module++)
            {
                if (left < Modules[module].NumberOfChannels)
                {
                    return module;
                }
            }
            throw Fail("no stack channel " + channel);
        }

        private bool IsIEPEModule(int module)
        {
            var type = (ModuleType)Modules[module].ModuleType;
            return type == ModuleType.SLICEIEPE || type == ModuleType.SliceIEPE2High || type == ModuleType.SliceIEPE2Low;
        }

        private bool IsIEPE(int channel)
        {
            return IsIEPEModule(ModuleIndex(channel));
        }

        private int Channel(int channel)
        {
            ModuleIndex(channel);
            return channel;
        }

        private int[] ReadChannels(BinaryReader parameters)
        {
            RequireIdle("diagnostics");
            return Enumerable.Range(0, parameters.ReadUInt16()).Select(i => Channel(parameters.ReadByte())).ToArray();
        }

        private static void WriteEach<TItem>(BinaryWriter answer, TItem[] items, Action<TItem> write)
        {
            answer.Write((ushort)items.Length);
            Array.ForEach(items, write);
        }

        /// <summary>
        /// Per listed channel: present, measured, target; the check fails (status) when a present
        /// reading lies more than CheckTolerance from its target.
        /// </summary>
        private void WriteChecks(BinaryWriter answer, int[] channels, Func<int, bool> present, Func<int, double> target, Func<int, double> measured, Status failed)
        {
            if (channels.Any(c => present(c) && Math.Abs(measured(c) - target(c)) > CheckTolerance * target(c)))
            {
                throw new UnitException(failed, "check failed");
            }
            WriteEach(answer, channels, c =>
            {
                answer.Write(present(c));
                answer.Write(present(c) ? measured(c) : 0);
                answer.Write(present(c) ? target(c) : 0);
            });
        }

        /// <summary>
        /// Volts: the bridge excitation, or the IEPE supply, of the channel's module while it is
        /// supplied.
        /// </summary>
        private double ExcitationVolts(int channel)
        {
            int module = ModuleIndex(channel);
            // The excitation is worked out from the channel index, not measured as a device
            // measures it: channel 2 of a supplied bridge module gives 5.0 - 0.002 × 2 = 4.996 V,
            // and an unsupplied module gives 0.
            return !Supplied(module) ? 0 : IsIEPE(channel) ? IEPESupplyVolts - 0.02 * (channel % 3) : NominalExcitationVolts - 0.002 * (channel % 3);
        }

        private double RangeMV(int channel)
        {
            return PerChannel(ArmAndEventAttributes.ARM_RANGE, channel, 2500);
        }

        private double Scale(int channel)
        {
            return PerChannel(ArmAndEventAttributes.SCALE_FACTORS, channel, RangeMV(channel) / FullScaleCounts);
        }

        private double BridgeOhms(int channel)
        {
            double ohms = PerChannel(ArmAndEventAttributes.ARM_BRIDGERESISTANCE, channel, 350);
            return ohms > 0 ? ohms : 350;
        }

        private double ShuntTargetMV(int channel)
        {
            return IsIEPE(channel) ? 0 : 1000 * NominalExcitationVolts * BridgeOhms(channel) / (4 * (BridgeOhms(channel) + ShuntOhms));
        }

        /// <summary>
        /// The deflection the shunt gives, following the excitation actually applied.
        /// </summary>
        private double ShuntMV(int channel)
        {
            return ShuntTargetMV(channel) * ExcitationVolts(channel) / NominalExcitationVolts * (1 - 0.001 * (channel % 3 + 1));
        }

        private double CalTargetMV(int channel)
        {
            return RangeMV(channel) / 2;
        }

        /// <summary>
        /// The calibration signal reads only while the channel's module is supplied.
        /// </summary>
        private double CalMV(int channel)
        {
            return Supplied(ModuleIndex(channel)) ? CalTargetMV(channel) * (1 + 0.0004 * (channel + 1)) : 0;
        }

        private double ExpectedGain(int channel)
        {
            return 2500 / RangeMV(channel);
        }

        private double Gain(int channel)
        {
            return ExpectedGain(channel) * (1 - 0.0002 * (channel + 1));
        }

        /// <summary>
        /// ADC counts of noise: more on higher channels and wider filters, half at gain one.
        /// </summary>
        private double Noise(int channel, bool gainOfOne)
        {
            // Noise is computed, not sampled from the inputs as a device does. Channel 0 at the
            // 4000 Hz filter gives 1.2 × √4 = 2.4 counts, or 1.2 at gain one.
            return (1.2 + 0.1 * channel) * Math.Sqrt(_filterHz / 1000.0) * (gainOfOne ? 0.5 : 1);
        }
    }
}
