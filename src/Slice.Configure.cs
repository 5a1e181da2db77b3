/*
 * Pushes a test setup to the unit and reads per-event state back, all through commands run with
 * SyncExecute against this instance. The interface methods queue workers with LaunchAsyncWorker,
 * handing each an async info object through which the worker reports Progress, Success, Cancel or
 * Error. AsyncConfigure turns ConfigData into arm attributes, choosing each channel's range from
 * its sensitivity and converting level trigger thresholds from EU to millivolts. It then stores
 * the serialized setup on the unit. Helpers build default module layouts from DASInfo, read and
 * write typed arm attributes, and split long strings across numbered attributes and join them
 * back.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DAS.Concepts.Test.Module;
using Sensor = RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using BridgeType = RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.BridgeType;
using SETTINGS = RALMEDEX.DASLib.Settings.Properties.Settings;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.DASLib.Settings;
using System.Xml.Schema;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    public partial class Slice<T> : RALMEDEX.DASLib.Communication.Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions where T : IConnection, new()
    {
        #region PROTECTED METHODS

        /// <summary>
        /// Reads the stored event count, then for each event its GUID from the ShortHash attribute,
        /// plus fault flags, downloaded status and arm attempts when the unit supports them. The
        /// arrays are filled locally and assigned to the properties only after the loop finishes.
        /// Any exception is logged and swallowed rather than thrown to the caller.
        /// </summary>
        protected virtual void RetrieveEventGuids()
        {
            try
            {

                var totalEventCount = new QueryTotalEventCount(this);
                totalEventCount.SyncExecute();

                var count = totalEventCount.Count;

                // With no events the three properties are cleared and nothing else is queried.
                if (count < 1)
                {
                    this.EventGuids = null;
                    this.FaultFlags = null;
                    this.ArmAttempts = null;
                    return;
                }

                // Cleared before the loop, so if any event fails the outer catch leaves these
                // properties null rather than holding the previous unit's values.
                this.EventGuids = null;
                this.FaultFlags = null;
                this.ArmAttempts = null;
                var eventGuids = new System.Guid[(int)count];
                var eventDownloaded = new bool[(int)count];
                var faultFlags = new ushort[(int)count];
                var armAttempts = new byte[(int)count];
                var query = new QueryEventAttribute(this);
                var eventFaultQuery = new QueryEventAttribute(this);
                var armAttemptsQuery = new QueryEventAttribute(this);

                query.Key = AttributeTypes.ArmAndEventAttributes.ShortHash;
                eventFaultQuery.Key = AttributeTypes.ArmAndEventAttributes.EventFaultStatus;
                armAttemptsQuery.Key = AttributeTypes.ArmAndEventAttributes.ArmAttempts;

                // The same three query objects are reused for every event, and only their
                // EventNumber changes. The arm attempts query has its number set inside its own
                // branch.
                for (ushort index = 0; index < count; index++)
                {
                    query.EventNumber = index;
                    eventFaultQuery.EventNumber = index;
                    query.SyncExecute();
                    // The ShortHash value is parsed as a GUID string. A null or malformed value
                    // throws, which aborts the whole retrieval through the outer catch.
                    eventGuids[index] = new System.Guid(query.Value as string);
                    // Zero is the value kept when a unit does not support the flag commands or a
                    // query below fails.
                    faultFlags[index] = 0;
                    armAttempts[index] = 0;

                    // Fault flags, downloaded status and arm attempts all need DownloadFlags
                    // support, and arm attempts also need ArmAndEventAttribute. Each has its own
                    // try, so one failing attribute only logs and leaves its default while the
                    // GUID is still kept.
                    if (this.IsCommandSupported(Commands.DownloadFlags))
                    {
                        try
                        {
                            eventFaultQuery.SyncExecute();
                            faultFlags[index] = (ushort)eventFaultQuery.Value;
                        }
                        catch (Exception ex)
                        {
                            RALMEDEX.Utilities.Logging.APILogger.Log("could not get fault flags", ex);
                        }
                        try
                        {
                            // The config attributes are fetched again for every event. A failure
                            // here is logged and leaves the event marked as not downloaded.
                            var config = GetConfigAttributes(this);
                            uint eventConfigSize = 0;
                            eventDownloaded[index] = config.EventHasBeenDownloaded(index, out eventConfigSize);
                        }
                        catch (Exception ex)
                        {
                            RALMEDEX.Utilities.Logging.APILogger.Log("could not get downloaded status", ex);
                        }

                        if (this.IsCommandSupported(Commands.ArmAndEventAttribute))
                        {
                            try
                            {
                                armAttemptsQuery.EventNumber = index;
                                armAttemptsQuery.SyncExecute();
                                armAttempts[index] = (byte)armAttemptsQuery.Value;
                            }
                            catch (Exception ex)
                            {
                                RALMEDEX.Utilities.Logging.APILogger.Log("could not get arm attempts", ex);
                            }
                        }
                    }
                }

                this.EventGuids = eventGuids;
                this.FaultFlags = faultFlags;
                this.ArmAttempts = armAttempts;
                this.EventDownloadedStatus = eventDownloaded;
            }
            catch (CommandException cx)
            {
                // A NoSlices error is not logged; every other command error is logged.
                if (cx.Error != CommandErrorReason.NoSlices)
                {
                    RALMEDEX.Utilities.Logging.APILogger.LogString("DASFactory.RetriveEventGuids: ");
                    RALMEDEX.Utilities.Logging.APILogger.LogException(cx);
                }
            }
            catch (Exception x)
            {
                RALMEDEX.Utilities.Logging.APILogger.LogString("DASFactory.RetriveEventGuids: ");
                RALMEDEX.Utilities.Logging.APILogger.LogException(x);
            }
        }

        /// <summary>
        /// Builds one AnalogInputDASChannel per channel reported by the info module. The two IEPE
        /// module types allow only Quarter_1wire, and every other type allows Full_4wire and
        /// Half_3wire. For example, a four-channel bridge module yields four channels, each
        /// offering full and half bridge.
        /// </summary>
        protected virtual DASModule MakeConfigModuleFromInfoModule(InfoResult.Module infoModule)
        {
            DASModule module = new DASModule(infoModule.ModuleArrayIndex, this);
            module.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
            for (int channelIndex = 0; channelIndex < infoModule.NumberOfChannels; channelIndex++)
            {
                AnalogInputDASChannel channel = new AnalogInputDASChannel(module, channelIndex);
                if (infoModule.TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE || infoModule.TypeOfModule == InfoResult.Module.ModuleType.SliceIEPE2High)
                {
                    channel.IEPEChannel = true;
                    channel.SupportedBridges = new BridgeType[] { BridgeType.Quarter_1wire };
                }
                else
                {
                    channel.IEPEChannel = false;
                    channel.SupportedBridges = new BridgeType[] { BridgeType.Full_4wire, BridgeType.Half_3wire };
                }
                module.Channels[channelIndex] = channel;
            }
            return module;
        }

        /// <summary>
        /// Returns the MV per EU for a given channel.
        /// </summary>
        protected double GetMvPerEu(AnalogInputDASChannel analog)
        {
            try
            {
                // The magnitude of the sensitivity is used, so an inverted sensor still gives a
                // positive factor, because inversion is applied separately in
                // GetLevelTriggerThreshold. When the sensor is proportional to excitation, the
                // factor is multiplied by the excitation voltage from the enum. For example, 0.2
                // with a 5 V excitation gives 1.0 mV per EU.
                return System.Math.Abs(analog.SensitivityMilliVoltsPerEU) * (analog.IsProportionalToExcitation ? Sensor.GetExcitationVoltageMagnitudeFromEnum(analog.Excitation) : 1);
            }
            catch (System.Exception x)
            {
                // Any failure, including a null channel, is rethrown with the channel's serial
                // number or "<NULL>", keeping the original as the inner exception.
                throw new System.ApplicationException("encountered problem getting EU to MV conversion factor for channel " + ((analog != null && analog.SerialNumber != null) ? analog.SerialNumber : "<NULL>"), x);
            }
        }

        protected double GetEuPerMv(AnalogInputDASChannel analog)
        {
            try
            {
                // This is the reciprocal of GetMvPerEu, so 0.5 mV/EU gives 2 EU/mV. A zero
                // sensitivity gives infinity from double division rather than an exception.
                return 1 / GetMvPerEu(analog);
            }
            catch (System.Exception x)
            {
                throw new System.ApplicationException("encountered problem getting MV to EU conversion factor for channel " + ((analog != null && analog.SerialNumber != null) ? analog.SerialNumber : "<NULL>"), x);
            }
        }

        /// <summary>
        /// Creates one module per DASInfo module, in the same order. If DASInfo or its module list
        /// is null or empty, Modules is not assigned on the returned config.
        /// </summary>
        protected ConfigurationData MakeDefaultConfigFromInfo()
        {
            ConfigurationData config = new ConfigurationData();
            if (this.DASInfo != null && this.DASInfo.Modules != null && this.DASInfo.Modules.Length > 0)
            {
                config.Modules = new DASModule[this.DASInfo.Modules.Length];
                for (int index = 0; index < this.DASInfo.Modules.Length; index++)
                {
                    config.Modules[index] = MakeConfigModuleFromInfoModule(this.DASInfo.Modules[index]);
                }
            }
            return config;
        }

        /// <summary>
        /// Quarter-bridge channels use the IEPE range table and all other bridge types use the
        /// bridge table. Both are read from the Slice&lt;WINUSBConnection&gt; statics whatever T
        /// is.
        /// </summary>
        protected virtual double[] GetNominalRanges(BridgeType bridgeType)
        {
            if (bridgeType == BridgeType.Quarter_1wire)
            {
                return Slice<WINUSBConnection>.StaticDASIEPEInfo.NominalRanges;
            }
            return Slice<WINUSBConnection>.StaticDASBridgeInfo.NominalRanges;
        }

        #endregion

        #region IConfigurationActions

        /// <summary>
        /// The worker reports success at once without sending any command to the unit.
        /// </summary>
        void IConfigurationActions.CheckSafetyState(bool bArmed, ServiceCallback callback, object userData)
        {
            var configAsyncInfo = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.CheckSafetyState", new WaitCallback(this.AsyncCheckSafetyState), configAsyncInfo);
        }

        /// <summary>
        /// The EventConfig flag travels in the async info object and reaches StoreXMLConfig at the
        /// end of AsyncConfigure.
        /// </summary>
        void IConfigurationActions.Configure(ServiceCallback callback, object userData, bool EventConfig)
        {
            var configAsyncInfo = new SliceConfigServiceAsyncInfo(callback, userData, EventConfig);
            LaunchAsyncWorker("Slice.Configure", new WaitCallback(this.AsyncConfigure), configAsyncInfo);
        }

        /// <summary>
        /// Sends the setup: clears the arm attributes, writes the first module's rate, filter,
        /// trigger lengths and recording mode, the test's identity, each channel's range, bridge
        /// and bridge resistance and the level triggers, then stores the setup's XML on the unit.
        /// </summary>
        private void AsyncConfigure(object configAsyncInfo)
        {
            // The worker needs a SliceConfigServiceAsyncInfo, because the cast uses 'as' and later
            // calls on info would fail on null.
            var info = configAsyncInfo as SliceConfigServiceAsyncInfo;
            try
            {
                const double ProgressSteps = 100.0;
                Slice<T>.ConfigAttributes attributes = this.GetConfigAttributes(this);
                attributes.PurgeStaleData(this);
                info.Progress(5);

                // Rate, filter, trigger lengths and recording mode come from the first module
                // alone. An empty or null module list throws here and is reported through
                // info.Error.
                DASModule first = this.ConfigData.Modules[0];
                attributes.SampleRate = first.SampleRateHz;
                attributes.AAFilter = first.AAFilterRateHz;
                attributes.TestID = this.ConfigData.TestID;
                attributes.TestDescription = this.ConfigData.Description ?? string.Empty;
                // Seconds are converted to sample counts. For example, 0.5 s at 10000 Hz gives
                // 5000 samples. Math.Round rounds halves to even, so an exact 2.5 becomes 2.
                attributes.PreTriggerSamples = (ulong)Math.Round(first.PreTriggerSeconds * first.SampleRateHz);
                attributes.PostTriggerSamples = (ulong)Math.Round(first.PostTriggerSeconds * first.SampleRateHz);
                attributes.TestType = first.RecordingMode;
                info.Progress(12);

                // Channels are flattened across modules in module order, keeping only analog
                // inputs. This order is the index shared by every per-channel array sent below and
                // by the scale factors read back.
                AnalogInputDASChannel[] channels = this.ConfigData.Modules.SelectMany(m => m.Channels).OfType<AnalogInputDASChannel>().ToArray();
                // Each range is the smallest nominal range in millivolts that covers the desired
                // EU range with headroom times mV/EU, or the largest one if none covers it. With
                // nominal ranges {100, 500, 2500}, a want of 300 mV picks 500 and a want of 3000
                // mV picks 2500.
                attributes.ConfigureRange(channels.Select(c =>
                {
                    double wanted = c.DesiredRangeWithHeadroomEU * GetMvPerEu(c);
                    double[] nominal = GetNominalRanges(c.TypeOfBridge);
                    return (float)nominal.Where(r => r >= wanted).DefaultIfEmpty(nominal.Max()).Min();
                }).ToArray());
                // The bridge enum is sent as a byte, and the bridge resistance is cast to ushort
                // ohms.
                attributes.ConfigureBridge(channels.Select(c => (byte)c.TypeOfBridge).ToArray());
                attributes.ConfigureBridgeResistance(channels.Select(c => (ushort)c.BridgeResistanceOhms).ToArray());
                // A trigger is enabled exactly when its EU threshold has a value. Disabled slots
                // still send 0 so all five arrays keep one entry per channel, and set thresholds
                // are converted to millivolts with the channel's own diagnostics.
                ConfigureLevelTriggers(
                    channels.Select(c => c.TriggerBelowThresholdEu.HasValue).ToArray(),
                    channels.Select(c => c.TriggerAboveThresholdEu.HasValue).ToArray(),
                    channels.Select(c => c.TriggerBelowThresholdEu.HasValue ? GetLevelTriggerThreshold(c, c.Diagnostics, c.TriggerBelowThresholdEu.Value, GetMvPerEu(c)) : 0f).ToArray(),
                    channels.Select(c => c.TriggerAboveThresholdEu.HasValue ? GetLevelTriggerThreshold(c, c.Diagnostics, c.TriggerAboveThresholdEu.Value, GetMvPerEu(c)) : 0f).ToArray(),
                    channels.Select(c => c.QualificationSamples).ToArray());
                // The stored setup carries the scale factors the unit gives for the ranges sent.
                float[] scaleFactors = this.GetScaleFactors();
                // The loop runs to the shorter of the two lengths, so channels beyond the returned
                // factors keep their existing ScalefactorMilliVoltsPerADC.
                for (int i = 0; i < channels.Length && i < scaleFactors.Length; i++)
                {
                    channels[i].ScalefactorMilliVoltsPerADC = scaleFactors[i];
                }
                info.Progress(52);

                // Serialization happens after the scale factors are written back, so the stored
                // XML includes them. ConfigureHasBeenRun is set only when the store succeeds.
                attributes.StoreXMLConfig(ConfigurationData.Serialize(this.ConfigData), info, ProgressSteps, info.EventConfig);
                this.ConfigureHasBeenRun = true;
                info.Progress(100);
                info.Success();
            }
            catch (RALMEDEX.DASLib.Communication.CanceledException)
            {
                // Cancellation is reported separately from other failures, which go to info.Error
                // with their message.
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        private void AsyncCheckSafetyState(object configAsyncInfo)
        {
            // Reports success straight away and does no checks.
            var asyncInfo = configAsyncInfo as SliceServiceAsyncInfo;
            asyncInfo.Success();
        }

        protected float GetLevelTriggerThreshold(AnalogInputDASChannel analog, DiagnosticsResult diagnostics, double thresholdeu, double MvPerEu)
        {
            // The threshold in mV is the EU value times mV/EU, negated for inverted channels, plus
            // the offset removal value in ADC counts times mV per ADC. For example, 10 EU at 2
            // mV/EU, inverted, with a 100-count offset at 0.01 mV/ADC gives -20 + 1 = -19 mV.
            return (float)((thresholdeu * MvPerEu) * (analog.IsInverted ? -1 : 1) + diagnostics.GetOffsetRemovalValueADC(analog.ZeroMethod) * diagnostics.ScalefactorMilliVoltsPerADC);
        }

        /// <summary>
        /// Fills SLICE1_MinimumProtocols with the lowest protocol number at which each listed
        /// command is accepted, then assigns that table to MinimumProtocols.
        /// </summary>
        public override void InitMinProto()
        {
            SLICE1_MinimumProtocols.Add(Commands.ArmRequest, 3);
            SLICE1_MinimumProtocols.Add(Commands.ArmAcceptance, 9);
            SLICE1_MinimumProtocols.Add(Commands.DisarmRequest, 10);
            SLICE1_MinimumProtocols.Add(Commands.EmergencyDisarm, 10);
            SLICE1_MinimumProtocols.Add(Commands.CondensedInfo, 7);
            SLICE1_MinimumProtocols.Add(Commands.SystemInformation, 9);
            SLICE1_MinimumProtocols.Add(Commands.GetData, 2);
            SLICE1_MinimumProtocols.Add(Commands.PostEventData, 2);
            SLICE1_MinimumProtocols.Add(Commands.FinishedPostEventData, 2);
            SLICE1_MinimumProtocols.Add(Commands.EndTest, 4);
            SLICE1_MinimumProtocols.Add(Commands.DownloadFlags, 7);
            SLICE1_MinimumProtocols.Add(Commands.ArmAndEventAttribute, 12);

            SLICE1_MinimumProtocols.Add(Commands.DynamicInformation, 6);
            SLICE1_MinimumProtocols.Add(Commands.RetrieveEvent, 9);
            SLICE1_MinimumProtocols.Add(Commands.ReconstructedData, 9);

            SLICE1_MinimumProtocols.Add(Commands.TestLevelTriggerAcceptance, 4);
            SLICE1_MinimumProtocols.Add(Commands.TimeSet, 7);
            SLICE1_MinimumProtocols.Add(Commands.TimeGet, 7);

            SLICE1_MinimumProtocols.Add(Commands.GetBatteryState, 7);

            SLICE1_MinimumProtocols.Add(Commands.GetCurrentArmStatus, 9);
            SLICE1_MinimumProtocols.Add(Commands.CurrentArmConfigurationFullPrecision, 11);

            SLICE1_MinimumProtocols.Add(Commands.GetCurrentTiltAngle, 5);

            SLICE1_MinimumProtocols.Add(Commands.LiveStreamingStatus, 4);

            SLICE1_MinimumProtocols.Add(Commands.GetLiveUploadStatus, 9);
            SLICE1_MinimumProtocols.Add(Commands.ExtendedRealTimeData, 13);
            SLICE1_MinimumProtocols.Add(Commands.GetSurveyOutput, 14);


            MinimumProtocols = SLICE1_MinimumProtocols;
        }


        void IConfigurationActions.UpdateId(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
        {
            var configAsyncInfo = new UpdateIdAsyncInfo(callback, userData, module, channel);
            LaunchAsyncWorker("Slice.UpdateId", new WaitCallback(this.AsyncUpdateId), configAsyncInfo);
        }

        /// <summary>
        /// Maps the module's array index and the channel's module channel number to the unit's
        /// channel number. It then reads only the ID type the channel asks for, so DASInfo must
        /// already be set.
        /// </summary>
        protected virtual void AsyncUpdateId(object asyncInfo)
        {
            var updateInfo = asyncInfo as UpdateIdAsyncInfo;
            try
            {
                var channelNumber = this.DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(updateInfo.Module.ModuleArrayIndex, updateInfo.Channel.ModuleChannelNumber);
                updateInfo.Channel.IDs = EIDReader.RetriveEIDs(this, channelNumber, updateInfo.Channel.IdType);
                updateInfo.Success();
            }
            catch (RALMEDEX.DASLib.Communication.CanceledException)
            {
                updateInfo.Cancel();
            }
            catch (System.Exception ex)
            {
                updateInfo.Error(ex.Message, ex);
            }
        }

        void IConfigurationActions.UpdateIDs(ServiceCallback callback, object userData)
        {
            var configAsyncInfo = new SliceServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.UpdateIDs", new WaitCallback(this.AsyncUpdateIDs), configAsyncInfo);
        }

        /// <summary>
        /// A null ConfigData is reported as an error before any command is sent. Every channel's
        /// IDs are then read with type 0. The first failure stops the loop, and channels handled
        /// before it keep their new IDs.
        /// </summary>
        protected virtual void AsyncUpdateIDs(object configAsyncInfo)
        {
            var asyncInfo = configAsyncInfo as SliceServiceAsyncInfo;

            if (this.ConfigData == null)
            {
                asyncInfo.Error("DAS doesn't have any ConfigData");
                return;
            }
            try
            {
                if (this.ConfigData.Modules != null)
                {
                    foreach (var module in this.ConfigData.Modules)
                    {
                        foreach (var channel in module.Channels)
                        {
                            var channelNumber = this.DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(module.ModuleArrayIndex, channel.ModuleChannelNumber);
                            channel.IDs = EIDReader.RetriveEIDs(this, channelNumber, 0/*all IDs*/);
                        }
                    }
                }
                asyncInfo.Success();
            }
            catch (RALMEDEX.DASLib.Communication.CanceledException)
            {
                asyncInfo.Cancel();
            }
            catch (System.Exception ex)
            {
                asyncInfo.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Resets the unit's arm attributes to their defaults with a single command.
        /// </summary>
        private void PurgeStaleData()
        {
            new SetArmAttributesToDefaults(this).SyncExecute();
        }


        /// <summary>
        /// This is the general writer. The typed overloads below always pass true for
        /// ShouldOverwrite, and RecordingMode is sent as a byte.
        /// </summary>
        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, object value, bool ShouldOverwrite)
        {
            SetArmAttribute command = new SetArmAttribute(this);
            command.SetValue(key, value, ShouldOverwrite);
            command.SyncExecute();
        }

        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, RecordingMode value)
        {
            SetArmAttribute(key, (byte)value, true);
        }

        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, uint value)
        {
            SetArmAttribute(key, value, true);
        }

        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, float value)
        {
            SetArmAttribute(key, value, true);
        }

        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, string value)
        {
            SetArmAttribute(key, value, true);
        }

        private void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, ulong value)
        {
            SetArmAttribute(key, value, true);
        }

        /// <summary>
        /// Each typed getter checks the data type the unit reports before casting, so a mismatch
        /// throws an exception naming the type found instead of failing inside the cast.
        /// </summary>
        private void GetArmAttribute(AttributeTypes.ArmAndEventAttributes key, out RecordingMode value)
        {
            QueryArmAttribute command = new QueryArmAttribute(this);
            command.Key = key;
            command.SyncExecute();
            if (command.DataType != AttributeDataTypes.UInt8)
            {
                throw new System.Exception("ConfigurationService.GetArmAttribute.RecordingMode: Found type " + command.DataType.ToString());
            }
            value = (RecordingMode)command.Value;
        }

        private void GetArmAttribute(AttributeTypes.ArmAndEventAttributes key, out uint value)
        {
            QueryArmAttribute command = new QueryArmAttribute(this);
            command.Key = key;
            command.SyncExecute();
            if (command.DataType != AttributeDataTypes.UInt32)
            {
                throw new System.Exception("ConfigurationService.GetArmAttribute.UInt32: Found type " + command.DataType.ToString());
            }
            value = (uint)command.Value;
        }

        private void GetArmAttribute(AttributeTypes.ArmAndEventAttributes key, out float value)
        {
            QueryArmAttribute command = new QueryArmAttribute(this);
            command.Key = key;
            command.SyncExecute();
            if (command.DataType != AttributeDataTypes.IEEEFloat32)
            {
                throw new System.Exception("ConfigurationService.GetArmAttribute.float: Found type " + command.DataType.ToString());
            }
            value = (float)command.Value;
        }

        private void GetArmAttribute(AttributeTypes.ArmAndEventAttributes key, out string value)
        {
            QueryArmAttribute command = new QueryArmAttribute(this);
            command.Key = key;
            command.SyncExecute();
            if (command.DataType != AttributeDataTypes.Utf8)
            {
                throw new System.Exception("ConfigurationService.GetArmAttribute.string: Found type " + command.DataType.ToString());
            }
            value = (string)command.Value;
        }

        private void GetArmAttribute(AttributeTypes.ArmAndEventAttributes key, out ulong value)
        {
            QueryArmAttribute command = new QueryArmAttribute(this);
            command.Key = key;
            command.SyncExecute();
            if (command.DataType != AttributeDataTypes.UInt64)
            {
                throw new System.Exception("ConfigurationService.GetArmAttribute.UInt64: Found type " + command.DataType.ToString());
            }
            value = (ulong)command.Value;
        }

        /// <summary>
        /// Splits data into 500-character blocks stored under attributes 3000, 3001 and so on, then
        /// writes the comma-separated key list to ArmConfigMetaData. For example, 1200 characters
        /// become blocks of 500, 500 and 200 under "3000,3001,3002". Empty data writes no blocks,
        /// but the list still holds "3000".
        /// </summary>
        private void StoreAttributes(string data, SliceServiceAsyncInfo info, double ProgressSteps)
        {
            int blocks = data.Length / 500;
            if (data.Length % 500 != 0)
            {
                blocks++;
            }
            // Each block advances progress by 40/blocks points, starting from 12.
            double ConfigureBlockingProgress = 40.0 / blocks;
            for (int index = 0; index < blocks; index++)
            {
                int count = data.Length - (index * 500);
                if (count > 500)
                {
                    count = 500;
                }

                var subString = data.Substring(index * 500, count);
                SetArmAttribute setCommand = new SetArmAttribute(this);
                setCommand.SetValue((ArmAndEventAttributes)(ushort)(3000 + index), subString, AttributeDataTypes.Utf8, true);
                setCommand.SyncExecute();

                // For three blocks out of 100 steps, block 0 reports 12 and block 1 reports (13.33
                // + 12) = 25 after truncation.
                info.Progress((int)(((ConfigureBlockingProgress * index) + 12.0) / ProgressSteps * 100));
            }
            // The list always starts with 3000, and the loop adds one key per further block, which
            // matches the keys written above.
            var allAttributes = new StringBuilder(3000.ToString(), 500);
            for (int index = 1; index < blocks; index++)
            {
                allAttributes.Append("," + (3000 + index).ToString());
            }

            SetArmAttribute setAttributeCommand = new SetArmAttribute(this);
            setAttributeCommand.SetValue(ArmAndEventAttributes.ArmConfigMetaData, allAttributes.ToString(), AttributeDataTypes.Utf8, true);

            setAttributeCommand.SyncExecute();
        }

        /// <summary>
        /// Reverses StoreAttributes by reading the key list from ArmConfigMetaData and joining the
        /// values of those keys in listed order. An empty list, a key that is not an integer, or an
        /// empty joined result each throws with its own resource message.
        /// </summary>
        private string RetrieveAttributes()
        {
            QueryArmAttribute query = new QueryArmAttribute(this);
            query.Key = ArmAndEventAttributes.ArmConfigMetaData;
            query.SyncExecute();

            string metaData = query.Value as string;

            if (string.IsNullOrEmpty(metaData))
            {
                throw new Exception(Strings.Slice_RetrieveAttributes_Err2);
            }

            string[] strings = metaData.Split(',');

            List<int> keys = new List<int>();
            foreach (var str in strings)
            {
                int tmpValue = 0;
                if (!int.TryParse(str, out tmpValue))
                {
                    throw new Exception(Strings.Slice_RetrieveAttributes_Err3);
                }
                keys.Add(tmpValue);
            }
            var out_value = new StringBuilder(keys.Count * 500);
            foreach (var key in keys)
            {
                // Keys are parsed as int and narrowed to ushort before being used as attribute
                // keys.
                query.Key = (ArmAndEventAttributes)(ushort)key;
                query.SyncExecute();
                // A value that is not a string comes back as null from 'as', which appends
                // nothing.
                string str = query.Value as string;
                out_value.Append(str);
            }
            string returnValue = out_value.ToString();
            if (string.IsNullOrEmpty(returnValue))
            {
                throw new Exception(Strings.Slice_RetrieveAttributes_Err4);
            }
            return returnValue;
        }

        /// <summary>
        /// Configures the level triggers out on the DAS HW.
        /// The specified sensitivities must be related to the DAS after accounting for offsets, zero methods, bridges, and so forth.
        /// </summary>
        /// <param name="lowerTriggerThreshold">in millivolts</param>
        /// <param name="upperTriggerThreshold">in millivolts</param>
        protected void ConfigureLevelTriggers(bool[] enableLowerTrigger, bool[] enableUpperTrigger, float[] lowerTriggerThreshold, float[] upperTriggerThreshold, int[] qualificationSamples)
        {
            // If the unit lacks TestLevelTriggerAcceptance, nothing is sent and no error is
            // raised. Otherwise enable states go first, then thresholds, then qualification
            // samples, each as a per-channel array in one command. Any failure is wrapped in an
            // ApplicationException.
            try
            {
                if (IsCommandSupported(Commands.TestLevelTriggerAcceptance))
                {
                    var clearCommand = new SetArmAttribute(this);
                    clearCommand.SetValue(ArmAndEventAttributes.LTALowerTriggerStatus, enableLowerTrigger, true);
                    clearCommand.SyncExecute();
                    var clearCommand2 = new SetArmAttribute(this);
                    clearCommand2.SetValue(ArmAndEventAttributes.LTAUpperTriggerStatus, enableUpperTrigger, true);
                    clearCommand2.SyncExecute();

                    var lowerThreshold = new SetArmAttribute(this);
                    lowerThreshold.SetValue(ArmAndEventAttributes.LTALowerTriggerThreshold, lowerTriggerThreshold, true);
                    lowerThreshold.SyncExecute();
                    var upperThreshold = new SetArmAttribute(this);
                    upperThreshold.SetValue(ArmAndEventAttributes.LTAUpperTriggerThreshold, upperTriggerThreshold, true);
                    upperThreshold.SyncExecute();

                    SetLevelTriggerQualificationSamples(qualificationSamples);
                }
            }
            catch (Exception x)
            {
                throw new ApplicationException("encountered problem configuring level triggers", x);
            }
        }

        /// <summary>
        /// Sends all channels' qualification sample counts in one attribute write and wraps any
        /// failure in an ApplicationException.
        /// </summary>
        private void SetLevelTriggerQualificationSamples(int[] numberOfSamples)
        {
            try
            {
                SetArmAttribute setCommand = new SetArmAttribute(this);
                setCommand.SetValue(ArmAndEventAttributes.LTAQualificationSamples, numberOfSamples, true);
                setCommand.SyncExecute();
            }
            catch (Exception x)
            {
                throw new ApplicationException("encountered problem setting number of level trigger qualification samples in hardware", x);
            }
        }

        #endregion

    }
}
