/*
 * Checks and loads the acquisition setup for this unit class. The explicit VerifyConfig(bool)
 * validates ConfigData against DASInfo. In lenient mode it forces some values into range rather
 * than throwing, and in strict mode it also pushes the start and trigger inversion settings and
 * line initialization to the hardware. QueryConfiguration hands AsyncQueryConfiguration to a
 * worker, which reads the stored XML setup and vets it with the parameterless VerifyConfig. If
 * that fails it builds a setup from DASInfo, then adds scale factors, IDs and storage size before
 * reporting through the callback info. ReadSampleStorageSizeInBytes supplies the
 * MaxEventStorageSpaceInBytes value that the byte budget check in VerifyConfig(bool) compares
 * against.
 */
namespace RALMEDEX.DASLib.Service
{
    using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
    using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
    using RALMEDEX.Utilities.Logging;
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Slice<T> : RALMEDEX.DASLib.Communication.Communication<T>, IDASCommunication, 
        IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, 
        IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, 
        IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, 
        ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions where T: RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// Validates ConfigData in place. DoStrictCheck chooses between throwing an
        /// ArgumentException and quietly correcting the value, for shared timing, sample rate and
        /// the zero window. Structural errors throw in both modes: module and channel indexes,
        /// ownership, channel counts, recording modes and bridge types. Some corrections mutate the
        /// modules even when the method later throws, so a caller that catches the exception is
        /// left holding a partly adjusted setup.
        /// </summary>
        void IConfigurationActions.VerifyConfig(bool DoStrictCheck)
        {
            // Set when any module's anti-alias filter rate was clamped. The user is asked about it
            // only once, after all modules are checked.
            bool normalizedAAFRHz = false;

            if (this.ConfigData == null)
            {
                throw new System.ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err1);
            }
            if (String.IsNullOrEmpty(this.ConfigData.Description))
            {
                this.ConfigData.Description = "";
            }
            if (DoStrictCheck && String.IsNullOrEmpty(this.ConfigData.TestID))
            {
                throw new System.ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err3);
            }
            // A setup may use fewer modules than the unit reports but never more. This bound is
            // what lets the loop below read DASInfo.Modules[i] for every configured index i.
            if (((this.ConfigData.Modules == null) || (this.ConfigData.Modules.Length == 0)) ||
                (this.ConfigData.Modules.Length > this.DASInfo.Modules.Length))
            {
                throw new System.ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err4);
            }
            // When the size is unknown, 10 * 1024 = 10240 bytes is assumed.
            // AsyncQueryConfiguration normally fills this value from ReadSampleStorageSizeInBytes
            // before verification runs.
            if (!this.DASInfo.MaxEventStorageSpaceInBytes.HasValue)
            {
                // Default to 10K
                this.DASInfo.MaxEventStorageSpaceInBytes = 10 * 1024;
            }
            if (this.DASInfo.MaxEventStorageSpaceInBytes.HasValue)
            {
                if (!this.DASInfo.NumberOfBytesPerSampleClock.HasValue)
                {
                    throw new ArgumentException( "Slice.VerifyConfig: DAS is missing NumberOfBytesPerSampleClock" );
                }
                // Check for samples per second mismatch
                if (this.ConfigData.Modules.Select(dm => dm.SampleRateHz).Distinct().Count() != 1)
                {
                    if (DoStrictCheck)
                    {
                        throw new ArgumentException("Slice.VerifyConfig: DAS modules have more than one unique samplerate");
                    }
                    else
                    {
                        APILogger.Log("more than one sample rate, normalizing to the first one", this.ConfigData.Modules[0].SampleRateHz);
                        foreach (DASModule module in this.ConfigData.Modules)
                        {
                            module.SampleRateHz = this.ConfigData.Modules[0].SampleRateHz;
                        }
                    }
                }
                // Same rule as the sample rate: one shared pre-trigger time, or strict failure, or
                // every module copied from module 0.
                if (this.ConfigData.Modules.Select(dm => dm.PreTriggerSeconds).Distinct().Count() != 1)
                {
                    if (DoStrictCheck)
                    {
                        throw new ArgumentException("Slice.VerifyConfig: DAS modules have more than one unique PreTriggerSeconds");
                    }
                    else
                    {
                        APILogger.Log( "more than one pretriggersecond, normalizing to first one.", this.ConfigData.Modules[0].PreTriggerSeconds);
                        foreach (DASModule module in this.ConfigData.Modules)
                        {
                            module.PreTriggerSeconds = this.ConfigData.Modules[0].PreTriggerSeconds;
                        }
                    }
                }
                if (this.ConfigData.Modules.Select(dm => dm.PostTriggerSeconds).Distinct().Count() != 1)
                {
                    // Post-trigger times that differ throw in strict mode. In lenient mode they are
                    // normalized to module 0.
                    if (DoStrictCheck)
                    {
                        throw new ArgumentException("Slice.VerifyConfig: DAS modules have more than one unique PostTriggerSeconds");
                    }
                    else
                    {
                        foreach (DASModule module in this.ConfigData.Modules)
                        {
                            module.PostTriggerSeconds = this.ConfigData.Modules[0].PostTriggerSeconds;
                        }
                    }
                }
                // Module 0 stands for all modules here. The checks above leave one shared sample
                // rate, pre-trigger time and post-trigger time, or they throw in strict mode.
                double SecsToRecord = ConfigData.Modules[0].PreTriggerSeconds + ConfigData.Modules[0].PostTriggerSeconds;
                // Adding 1 counts the sample at both ends of the window, and the cast truncates.
                // For example, 0.1 s pre plus 1.0 s post at 10000 Hz gives 1.1 * 10000 + 1 = 11001
                // samples. At 32 bytes per sample clock that is 352032 bytes to compare against
                // the storage limit.
                UInt64 samplesToRecord = (ulong)(SecsToRecord * ConfigData.Modules[0].SampleRateHz + 1);
                UInt64 BytesToRecord = samplesToRecord * this.DASInfo.NumberOfBytesPerSampleClock.Value;
                // An over-budget event is always logged, but only strict mode rejects it. Lenient
                // mode keeps the setup unchanged.
                if ( BytesToRecord > this.DASInfo.MaxEventStorageSpaceInBytes.Value )
                {
                    var strerr = string.Format("Bytes to record exceeds maximum possible, {0}secs*{1}sps={2}>{3}",
                                        SecsToRecord + 1,
                                        ConfigData.Modules[0].SampleRateHz,
                                        BytesToRecord,
                                        this.DASInfo.MaxEventStorageSpaceInBytes
                                    );
                    APILogger.Log( strerr );

                    if ( DoStrictCheck )
                    {
                        throw new ArgumentException( strerr );
                    }
                }
            }
            else
            {
                throw new ArgumentException("DAS is missing MaxEventStorageSpaceInBytes");
            }
            // Per-module checks. Each module must sit at its own array position, so
            // ModuleArrayIndex 0, 1, 2 in that order; a mismatch throws in both modes.
            for (int i = 0; i < this.ConfigData.Modules.Length; i++)
            {
                DASModule module2 = this.ConfigData.Modules[i];
                if (module2.ModuleArrayIndex != i)
                {
                    throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err5, i));
                }

                // Over-limit filter rates are clamped silently here. The user is prompted after
                // the loop, and a cancel at that prompt still leaves the clamped rate stored on
                // the module.
                if (module2.AAFilterRateHz > MaxAAFilterRateHz)
                {
                    module2.AAFilterRateHz = MaxAAFilterRateHz;
                    normalizedAAFRHz = true;
                }

                // Circular buffer and recorder modes need nothing extra. Deceleration and
                // acceleration need the unit to accept QueryPolynomialISO, and the angular rate
                // and wheel speed modes need QueryFilterISO. Any other value is rejected.
                switch (module2.RecordingMode)
                {
                    case DAS.Concepts.Test.Module.RecordingMode.CircularBuffer:
                    case DAS.Concepts.Test.Module.RecordingMode.RecorderMode:
                        break;
                    case DAS.Concepts.Test.Module.RecordingMode.Deceleration:
                    case DAS.Concepts.Test.Module.RecordingMode.Acceleration:
                        if (!this.IsCommandSupported(DASLib.Communication.ProtocolLimited.Commands.QueryPolynomialISO))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err7, i));
                        }
                        break;
                    case DAS.Concepts.Test.Module.RecordingMode.AngularRate:
                    case DAS.Concepts.Test.Module.RecordingMode.Wheelspeed_Xaxis:
                    case DAS.Concepts.Test.Module.RecordingMode.Wheelspeed_Yaxis:
                        if (!this.IsCommandSupported(DASLib.Communication.ProtocolLimited.Commands.QueryFilterISO))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err7, i));
                        }
                        break;
                    default:
                        // Not a provided enumeration
                        throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err7, i));
                }

                // Unlike the filter rate, an excessive sample rate fails in strict mode. In
                // lenient mode it is capped at MaxSampleRateHz without a prompt.
                if (module2.SampleRateHz > MaxSampleRateHz)
                {
                    if (DoStrictCheck)
                    {
                        throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err8, i, MaxSampleRateHz));
                    }
                    else
                    {
                        module2.SampleRateHz = MaxSampleRateHz;
                    }
                }
                // A module must have at least one channel and no more than the matching hardware
                // module reports. The cast makes the length comparable with the unsigned
                // NumberOfChannels.
                if (((module2.Channels == null) || (module2.Channels.Length == 0)) || ((uint)module2.Channels.Length > this.DASInfo.Modules[i].NumberOfChannels))
                {
                    throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err10, i));
                }

                for (int j = 0; j < module2.Channels.Length; j++)
                {
                    DASChannel channel = module2.Channels[j];
                    // Channels left in Unknown mode skip every per-channel rule below.
                    if (channel.ConfigurationMode != DASChannel.ConfigMode.Unknown)
                    {
                        // A channel must belong to the module it sits in, by reference, and its
                        // ModuleChannelNumber must equal its position j.
                        if (!object.ReferenceEquals(channel.OwningModule, module2))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err11, i, j));
                        }
                        if (channel.ModuleChannelNumber != j)
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err12, i, j));
                        }
                        if ((channel.ConfigurationMode != DASChannel.ConfigMode.Normal) &&
                            (channel.ConfigurationMode != DASChannel.ConfigMode.DummyArm) &&
                            (channel.ConfigurationMode != DASChannel.ConfigMode.Unknown))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err13, i, j));
                        }
                        // Only analog input channels are accepted here, so every later check can
                        // treat the channel as AnalogInputDASChannel.
                        if (!(channel is AnalogInputDASChannel))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err14, i, j));
                        }
                        AnalogInputDASChannel aich = channel as AnalogInputDASChannel;
                        // SupportedBridges is the list AsyncQueryConfiguration rebuilds from the
                        // module type, so a stored bridge type the hardware cannot use is rejected
                        // here.
                        if (!aich.SupportedBridges.Contains(aich.TypeOfBridge))
                        {
                            throw new System.ArgumentException("Unsupported bridge mode: " + aich.TypeOfBridge.ToString());
                        }
                        // With shunt enabled, the bridge resistance is clamped into
                        // [MinBridgeResistanceOhms, MaxBridgeResistanceOhms]. A value below the
                        // minimum becomes the minimum, and one above the maximum becomes the
                        // maximum.
                        if (aich.ShuntIsEnabled)
                        {
                            if (aich.BridgeResistanceOhms < MinBridgeResistanceOhms)
                            {
                                aich.BridgeResistanceOhms = MinBridgeResistanceOhms;
                            }
                            if (aich.BridgeResistanceOhms > MaxBridgeResistanceOhms)
                            {
                                aich.BridgeResistanceOhms = MaxBridgeResistanceOhms;
                            }
                            if ((aich.BridgeResistanceOhms < MinBridgeResistanceOhms) ||
                                (aich.BridgeResistanceOhms > MaxBridgeResistanceOhms))
                            {
                                throw new System.ArgumentException(
                                    String.Format(
                                        DASResource.Strings.Slice_VerifyConfig_Err16,
                                        i,
                                        j,
                                        MinBridgeResistanceOhms,
                                        MaxBridgeResistanceOhms));
                            }
                        }

                        if (aich.BypassAAFilter)
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err17, i, j));
                        }
                        if (aich.DesiredRangeWithHeadroomEU < 0.0)
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err18, i, j));
                        }
                        // Engineering units are required only in strict mode, as is the validity
                        // of the time-shifted zero window below.
                        if (DoStrictCheck && String.IsNullOrEmpty(aich.EngineeringUnits))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err19, i, j));
                        }

                        // Only three zero methods are allowed: none, average over a time-shifted
                        // range, and zero at time 0.
                        if ((aich.ZeroMethod != ZeroMethodType.NoZeroAdjustmentPerformed) &&
                            (aich.ZeroMethod != ZeroMethodType.ZeroToAverageOfTimeShiftedRange) &&
                            (aich.ZeroMethod != ZeroMethodType.ZeroAtTime0))
                        {
                            throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err22, i, j));
                        }
                        // The averaging window must have start < stop and must end within the
                        // post-trigger time. For example, start 0.5 with stop 0.5 throws, and so
                        // does a stop of 1.2 s with 1.0 s post-trigger.
                        if (DoStrictCheck && (aich.ZeroMethod == ZeroMethodType.ZeroToAverageOfTimeShiftedRange))
                        {
                            if (aich.ZeroAverageStartSeconds >= aich.ZeroAverageStopSeconds)
                            {
                                throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err23, i, j));
                            }
                            if (aich.ZeroAverageStopSeconds > module2.PostTriggerSeconds && DoStrictCheck)
                            {
                                throw new System.ArgumentException(string.Format(DASResource.Strings.Slice_VerifyConfig_Err25, i, j));
                            }
                        }
                    }
                }
            }

            // Shows a modal OK/Cancel box on the calling thread. OK keeps the clamped filter
            // rates. Cancel throws ArgumentOutOfRangeException, which ends verification before any
            // hardware lines are touched.
            if (normalizedAAFRHz)
            {
                string strmb = String.Format( "Default hardware filter frequency for {0} is out of range.  Press OK to continue and use the max hardware rate or cancel to cancel.", SerialNumber );
                DialogResult result = System.Windows.Forms.MessageBox.Show( strmb, "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning );
                APILogger.Log( "MessageBox", strmb, result );
                if ( result == DialogResult.Cancel )
                {
                    throw new ArgumentOutOfRangeException( "AAFilterRateHz" );
                }
            }

            // Hardware line setup runs only in strict mode and only on units that accept
            // InitializeHardwareLines. Lenient verification never talks to the unit here.
            if (this.IsCommandSupported(DASLib.Communication.ProtocolLimited.Commands.InitializeHardwareLines) && DoStrictCheck)
            {
                RALMEDEX.DASLib.Command.SLICE.InitializeHardwareLines initLines = new RALMEDEX.DASLib.Command.SLICE.InitializeHardwareLines(this, 6000);
                RALMEDEX.DASLib.Command.SLICE.SetSystemAttribute setInvertStart = new RALMEDEX.DASLib.Command.SLICE.SetSystemAttribute(this, 120000);
                RALMEDEX.DASLib.Command.SLICE.SetSystemAttribute setInvertTrigger = new RALMEDEX.DASLib.Command.SLICE.SetSystemAttribute(this, 120000);
                try
                {
                    // The two inversion attributes are set from the InvertStart and InvertTrigger
                    // flags as 1 or 0 before the lines are initialized. Each is a one-byte value.
                    setInvertStart.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.InvertStart, (byte)(this.InvertStart ? 1 : 0), true );  // size 1B
                    setInvertTrigger.SetValue(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.InvertTrigger, (byte)(this.InvertTrigger ? 1 : 0), true );  // size 1B
                    setInvertStart.SyncExecute();
                    setInvertTrigger.SyncExecute();
                    initLines.SyncExecute();
                }
                catch (Exception e)
                {
                    // After any failure, the flags on initLines decide the exception type. A
                    // shorted start input is reported before a shorted trigger input, and any
                    // other failure is rethrown.
                    if (initLines.StartRecordShorted)
                    {
                        throw new StartShortedException(String.Format(DASResource.Strings.StartRecordShorted, this.SerialNumber));
                    }
                    else if (initLines.TriggerInputShorted)
                    {
                        throw new TriggerShortedException(String.Format(DASResource.Strings.TriggerShorted, this.SerialNumber));
                    }
                    else
                    {
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Virtual, so a derived unit class can report another filter ceiling. VerifyConfig(bool)
        /// clamps module filter rates to this value.
        /// </summary>
        protected virtual uint MaxAAFilterRateHz
        {
            get { return 30000; }
        }

        /// <summary>
        /// Virtual upper bound used by VerifyConfig(bool): strict mode rejects a higher module
        /// rate, and lenient mode caps it to this value.
        /// </summary>
        protected virtual uint MaxSampleRateHz
        {
            get { return 200000; }
        }

        /// <summary>
        /// Returns at once. The load runs in AsyncQueryConfiguration on a worker, and the outcome
        /// reaches callback and userData through Success, Cancel or Error on the info object.
        /// </summary>
        void IConfigurationActions.QueryConfiguration(ServiceCallback callback, object userData)
        {

            Slice<T>.SliceServiceAsyncInfo asyncInfo = new Slice<T>.SliceServiceAsyncInfo(callback, userData);
            this.LaunchAsyncWorker("Slice.QueryConfiguration", new WaitCallback(this.AsyncQueryConfiguration), asyncInfo);
        }

        /// <summary>
        /// Light consistency check on a setup just read from the unit. It returns false instead of
        /// throwing, including when any exception occurs, and AsyncQueryConfiguration then discards
        /// the setup.
        /// </summary>
        protected bool VerifyConfig()
        {
            try
            {
                if ((this.ConfigData == null) || (this.ConfigData.Modules == null))
                {
                    return false;
                }
                // Compares modules pairwise only up to the shorter of the two arrays. Unmatched
                // extra modules are not examined here.
                for (int i = 0; (i < this.ConfigData.Modules.Length) && (i < this.DASInfo.Modules.Length); i++)
                {

                    // Unlike the strict check, which allows fewer channels, a loaded setup must
                    // have exactly as many channels per module as the hardware reports.
                    if (((uint)this.ConfigData.Modules[i].NumberOfChannels()) != this.DASInfo.Modules[i].NumberOfChannels)
                    {
                        return false;
                    }
                    foreach (DASChannel channel in this.ConfigData.Modules[i].Channels)
                    {
                        bool flag = false;
                        // Only analog input channels can be marked IEPE. Any other channel type
                        // counts as non-IEPE.
                        if (channel is AnalogInputDASChannel)
                        {
                            flag = (channel as AnalogInputDASChannel).IEPEChannel;
                        }
                        if (flag)
                        {
                            // For a non-programmable module, an IEPE channel requires one of the
                            // two IEPE module types, and a non-IEPE channel forbids them.
                            // Programmable modules accept either kind.
                            if (!this.DASInfo.Modules[i].IsProgrammable && ((this.DASInfo.Modules[i].TypeOfModule != InfoResult.Module.ModuleType.SLICEIEPE) && (this.DASInfo.Modules[i].TypeOfModule != InfoResult.Module.ModuleType.SliceIEPE2High)))
                            {
                                return false;
                            }
                        }
                        else if (!this.DASInfo.Modules[i].IsProgrammable && ((this.DASInfo.Modules[i].TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE) || (this.DASInfo.Modules[i].TypeOfModule == InfoResult.Module.ModuleType.SliceIEPE2High)))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                APILogger.Log("Problem verifying config - ", e);
            }
            return false;
        }

        protected virtual void AsyncQueryConfiguration(object configAsyncInfo)
        {
            // The info object carries the callback, and every exit below reports through it.
            Slice<T>.SliceServiceAsyncInfo info = configAsyncInfo as Slice<T>.SliceServiceAsyncInfo;

            // Both display orders start at -1 and are read where this unit class keeps them. A
            // failed query leaves them there and does not stop the load.
            int[] recordingOrder = new int[ 1 ] { -1 };
            int dasOrder = -1;
            try
            {
                // Each display order query has its own try block, so one failure does not skip the
                // other.
                dasOrder = this.GetDASDisplayOrder();
            }
            catch ( System.Exception e )
            {
                APILogger.Log( "Failed to query user attributes", e );
            }

            try
            {
                recordingOrder = this.GetChannelDisplayOrder();
            }
            catch ( System.Exception e )
            {
                APILogger.Log( "Failed to query user attributes", e );
            }

            try
            {

                // Config attributes come from the unit. They supply the stored XML here and the
                // actual sample rate applied to every module further down.
                Slice<T>.ConfigAttributes confattrib = this.GetConfigAttributes(this);
                try
                {
                    string configstr = confattrib.RetrieveXMLConfig( false );
                    this.ConfigData = ConfigurationData.DeserializeFromString(configstr);
                    // A setup that fails the light check is dropped, and the branch below replaces
                    // it with a setup built from DASInfo.
                    if (!this.VerifyConfig())
                    {
                        this.ConfigData = null;
                    }
                    if ((this.ConfigData == null) || (this.ConfigData.Modules == null) || (this.ConfigData.Modules.Length == 0))
                    {
                        APILogger.LogString("QueryConfiguration: ConfigData or Modules empty, using default config");
                        this.ConfigData = this.MakeDefaultConfigFromInfo();
                    }
                    else if ((this.DASInfo == null) || (this.DASInfo.Modules == null) || (this.DASInfo.Modules.Length != this.ConfigData.Modules.Length))
                    {
                        APILogger.LogString("QueryConfiguration: DASInfo or Modules empty, using default config");
                        this.ConfigData = this.MakeDefaultConfigFromInfo();
                    }
                    else
                    {
                        // SupportedBridges is rebuilt from the module type, as this unit class
                        // builds a new setup, rather than taken from the stored setup.
                        for (int i = 0; (i < this.ConfigData.Modules.Length) && (i < this.DASInfo.Modules.Length); i++)
                        {
                            // Channels are paired by position j. A non-analog channel, or a stored
                            // setup with more channels than the built one, makes this throw, and
                            // the general handler below then switches to the default setup.
                            DASChannel[] made = this.MakeConfigModuleFromInfoModule(this.DASInfo.Modules[i]).Channels;
                            
                            DASChannel[] channels = this.ConfigData.Modules[i].Channels;
                            for (int j = 0; j < channels.Length; j++)
                            { 
                                DASChannel mc = channels[j];
                                ((AnalogInputDASChannel)mc).SupportedBridges = ((AnalogInputDASChannel)made[j]).SupportedBridges;
                            }
                        }
                    }
                }
                catch (DASLib.Communication.CanceledException)
                {
                    // Cancellation passes through to the outer handler, which reports Cancel
                    // rather than falling back to a default setup.
                    throw;
                }
                catch(SocketException se)
                {
                    APILogger.LogString("QueryConfiguration: RetrieveXMLConfig threw exception");
                    APILogger.LogException(se);
                    info.Error(string.Format("Connection with {0} failed", this.SerialNumber) );
                    return;
                }
                catch (Exception ex)
                {
                    APILogger.LogString("QueryConfiguration: RetrieveXMLConfig threw exception");
                    APILogger.LogException(ex);
                    // A message containing ReceiveFailed is treated like a lost connection. Any
                    // other error, such as bad XML, falls back to the setup built from DASInfo and
                    // the load continues.
                    if (ex.Message.Contains("ReceiveFailed"))
                    {
                        info.Error(string.Format("Connection with {0} failed", this.SerialNumber) );
                        return;
                    }
                    string errString = String.Format(DASResource.Strings.InvalidConfig, this.SerialNumber);
                    this.ConfigData = this.MakeDefaultConfigFromInfo();
                }
                if (this.ConfigData != null)
                {
                    // The display orders read at the start are attached after the final setup is
                    // chosen, so a default setup also receives them.
                    this.ConfigData.DisplayOrder = recordingOrder;
                    this.ConfigData.DasDisplayOrder = dasOrder;
                }
                try
                {
                    // Scale factors are indexed by each channel's Number. A channel whose number
                    // lies beyond the array keeps its own factor; for example, with 8 factors,
                    // channel 8 is untouched.
                    float[] customMVPerAdcCountScaleFactors = this.GetScaleFactors();
                    DASModule[] modules = this.ConfigData.Modules;
                    foreach (DASModule module in modules)
                    {
                        // Every module gets the unit's actual sample rate, whatever the stored
                        // setup said.
                        module.SampleRateHz = System.Convert.ToUInt32(confattrib.ActualSampleRate);
                        module.OwningDAS = this;
                        DASChannel[] channels = module.Channels;
                        foreach (DASChannel channel in channels)
                        {
                            channel.OwningModule = module;
                            if (channel is AnalogInputDASChannel)
                            {
                                AnalogInputDASChannel aich = channel as AnalogInputDASChannel;
                                Byte channelNum = aich.Number;
                                if (channelNum < customMVPerAdcCountScaleFactors.Length)
                                {
                                    aich.ScalefactorMilliVoltsPerADC = (customMVPerAdcCountScaleFactors[channelNum]);
                                }
                                // The EU per mV value is requested for every analog channel,
                                // including channels that kept their own scale factor.
                                this.GetEuPerMv( aich );
                            }
                        }
                    }
                }
                catch (DASLib.Communication.CanceledException)
                {
                    throw;
                }
                catch (Exception e2)
                {
                    APILogger.LogString("QueryConfiguration: GetScaleFactors threw exception");
                    APILogger.LogException(e2);
                }
                // Ownership links are set again because this loop runs even when the scale factor
                // step failed part way through.
                if (this.ConfigData.Modules != null)
                {
                    foreach (DASModule module in this.ConfigData.Modules)
                    {
                        module.OwningDAS = this;
                        DASChannel[] channels = module.Channels;
                        foreach (DASChannel channel in channels)
                        {
                            channel.OwningModule = module;
                            // Converts the module index and in-module channel number into the
                            // unit-wide channel ordinal that the EID read expects.
                            Byte dasChannelOrdinal = this.DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel( module.ModuleArrayIndex, channel.ModuleChannelNumber );
                            channel.IDs = EIDReader.RetriveEIDs( this, dasChannelOrdinal, 0 );
                        }
                        // Read once per module with ordinal 0xff, and the result is stored as
                        // BatteryID. A later module's non-empty result overwrites an earlier one.
                        EID[] batteryIDs = EIDReader.RetriveEIDs( this, (byte)0xff, 0 );
                        if ((batteryIDs != null) && (0 < batteryIDs.Length))
                        {
                            module.OwningDAS.DASInfo.BatteryID = batteryIDs[0];
                        }
                    }
                }
                this.RetrieveEventGuids();
                // Refreshes the storage limit that the byte budget check in VerifyConfig(bool)
                // compares against.
                this.DASInfo.MaxEventStorageSpaceInBytes = ReadSampleStorageSizeInBytes();
                this.GetAutoArmStatus();
                // Success is reported only after event GUIDs, storage size and auto-arm status
                // have all been read. An exception in any of them turns the result into Error.
                info.Success();
            }
            catch (DASLib.Communication.CanceledException)
            {
                info.Cancel();
            }
            catch (Exception e2)
            {
                info.Error(e2.Message, e2);
                return;
            }
        }

        /// <summary>
        /// Usable sample storage is MaxSamplesEventStoreSize minus a reserve. For example, a store
        /// size of 1000 with a reserve of 40 returns 960. If either query path fails, 1 &lt;&lt; 30
        /// = 1073741824 is returned instead.
        /// </summary>
        protected ulong ReadSampleStorageSizeInBytes()
        {
            try
            {
                // The reserve for sample blocks we can write to are everything except the scratch blocks we use for attributes/macros
                ulong reserveForSampleStorage = ReservedFlashSpace;
                // The reserve query is optional. If the command is unsupported, returns 0 or
                // throws, ReservedFlashSpace stays the reserve.
                try
                {
                    if (this.IsCommandSupported(DASLib.Communication.ProtocolLimited.Commands.QuerySystemAttribute))
                    {
                        RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute sampleSizeReservedForAttributeStore = new RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute(this, 120000);
                        sampleSizeReservedForAttributeStore.DeviceID = 0;
                        sampleSizeReservedForAttributeStore.Key = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.TotalAttributeStoreSegmentCount;
                        sampleSizeReservedForAttributeStore.SyncExecute();
                        UInt64 attributeStorageReserved = (ulong)sampleSizeReservedForAttributeStore.Value;
                        if (attributeStorageReserved > 0)
                        {
                            reserveForSampleStorage = attributeStorageReserved;
                        }
                    }
                }
                catch (Exception e)
                {
                    APILogger.Log("Exception getting attribute store blocks", this.SerialNumber, e);
                }
                RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute cmdSize = new RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute(this, 120000);
                cmdSize.Key = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.MaxSamplesEventStoreSize;
                cmdSize.SyncExecute();
                return ((ulong)cmdSize.Value - reserveForSampleStorage);
            }
            catch (RALMEDEX.DASLib.Command.CommandException ex)
            {
                // UnknownAttribute means the unit lacks this key. That case returns the fallback
                // silently, and other command errors are logged first.
                if (ex.Error != DASLib.Command.CommandErrorReason.UnknownAttribute)
                {
                    APILogger.LogString("DASFactory.ReadSampleStorageSizeInBytes: Exception " + ex.Message + " returning 1GB");
                }
                return 1 << 30;
            }
            catch (Exception e)
            {
                APILogger.LogString("DASFactory.ReadSampleStorageSizeInBytes: Exception " + e.Message + " returning 1GB");
            }
            return 1 << 30;
        }
    } // class Slice<T>
} // namespace RALMEDEX.DASLib.Service
