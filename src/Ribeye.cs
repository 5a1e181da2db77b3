using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.Ribeye;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Utility;
using AttributeTypes = RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using EID = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.EID;
using InfoResult = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.InfoResult;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// A prototype of a service for the RibEye DAS, an ultralight version of SLICE.
    /// </summary>
    public partial class Ribeye<T> : Communication<T>, IDASCommunication, IConfigurationActions, IDiagnosticsActions, IRealTimeActions, IArmActions, IDownloadActions, IDisposable
           where T : IConnection, new()
    {
        private const float RibeyeSampleRate = 10000;

        #region file keys
        const string RIBEYE_CONFIGURATION_FILE = "ribeye.xml";
        const string KEY_TESTID = "TestID";
        const string KEY_TEST_DESCRIPTION = "TestDescription";
        const string KEY_TEST_GUID = "TestGUID";
        const string KEY_FAULT_FLAGS = "FaultFlags";
        const string KEY_SAMPLE_RATE = "SampleRate";
        const string KEY_RECORDING_MODE = "RecordingMode";
        const string KEY_PRETRIGGER_SECONDS = "PretriggerSeconds";
        const string KEY_POSTTRIGGER_SECONDS = "PosttriggerSeconds";
        const string KEY_CONFIGDATA = "ConfigData";
        #endregion

        public virtual string GetUserAttribute(AttributeTypes.SliceUserAttributes attribute)
        {
            return null;
        }

        public virtual string[] GetUserAttributes()
        {
            return null;
        }

        public virtual void SetUserAttribute(AttributeTypes.SliceUserAttributes attribute, string value)
        {
        }

        public void ReadFirstUseDate()
        {
            IsFirstUseDateSupported = false;
            FirstUseDate = null;
        }

        public void SetFirstUseDate(DateTime date)
        {
            throw new NotSupportedException("Not supported for Ribeye");
        }

        public DateTime? FirstUseDate { get; set; }

        public bool IsFirstUseDateSupported { get; set; }

        #region IComparable<IDASCommunication> Members

        public int CompareTo(IDASCommunication das)
        {
            if (das == null || string.IsNullOrEmpty(das.SerialNumber) || string.IsNullOrEmpty(this.SerialNumber))
            {
                return 0;
            }
            else
            {
                return SerialNumber.CompareTo(das.SerialNumber);
            }
        }

        #endregion

        #region IConfiguration Members


        int IConfiguration.GetDASDisplayOrder()
        {
            return -1;
        }
        int[] IConfiguration.GetChannelDisplayOrder()
        {
            int[] displayOrder = new int[1] { -1 };
            return displayOrder;
        }

        void IConfiguration.SetDASDisplayOrder(int order)
        {
            throw new NotSupportedException("Not supported for Ribeye");
        }
        void IConfiguration.SetChannelDisplayOrder(int[] order)
        {
            throw new NotSupportedException("Not supported for Ribeye");
        }

        #endregion

        public bool RequireDiagnosticRateMatchSampleRate() => false;

        public DateTime SystemBaseTime => DateTime.MinValue;

        public bool SupportsTimeSynchronization => false;

        public bool RangeBandwidthLimited => false;

        public float InputLowVoltage { get; set; }

        public float InputHighVoltage { get; set; }

        public float BatteryLowVoltage { get; set; }

        public float BatteryHighVoltage { get; set; }

        public bool AutoArmed { 
            get {
                return false;
            } 
            set {  } }

        public override void InitMinProto()
        {
            this.MinimumProtocols = Ribeye_MinimumProtocols;
        }
        private readonly Dictionary<Commands, byte> Ribeye_MinimumProtocols = new Dictionary<Commands, byte>()
        {

        };

        #region IConfigurationActions Members

        public ConfigurationData ConfigData { get; set; }

        void IConfigurationActions.VerifyConfig(bool DoStrictCheck)
        {
            if (this.ConfigData == null)
            {
                throw new ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err1);
            }
            if (string.IsNullOrEmpty(this.ConfigData.Description))
            {
                this.ConfigData.Description = "";
            }
            if ((DoStrictCheck == true) && (string.IsNullOrEmpty(this.ConfigData.TestID)))
            {
                throw new ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err3);
            }
            if ((this.ConfigData.Modules == null) || (this.ConfigData.Modules.Length == 0) ||
                (this.ConfigData.Modules.Length > this.DASInfo.Modules.Length))
            {
                throw new ArgumentException(DASResource.Strings.Slice_VerifyConfig_Err4);
            }

            for (int iMod = 0; iMod < this.ConfigData.Modules.Length; iMod++)
            {
                DASModule module = this.ConfigData.Modules[iMod];
                if (module.ModuleArrayIndex != iMod)
                {
                    string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err5, iMod);
                    throw new ArgumentException(s1);
                }
                if ((module.RecordingMode != RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Set_LowSpeed_Mode) &&
                    (module.RecordingMode != RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Set_HighSpeed_Mode))
                {
                    string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err7, iMod);
                    throw new ArgumentException(s1);
                }
                if (module.SampleRateHz != RibeyeSampleRate)
                {
                    string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err8, iMod, RibeyeSampleRate);
                    throw new ArgumentException(s1);
                }
                if ((UInt32)((module.PreTriggerSeconds + module.PostTriggerSeconds) * module.SampleRateHz) > this.DASInfo.Modules[iMod].MaxRecordingSamples)
                {
                    string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err9, iMod, this.DASInfo.Modules[iMod].MaxRecordingSamples);
                    throw new ArgumentException(s1);
                }
                if (module.Channels == null || module.Channels.Length == 0 ||
                    module.Channels.Length > this.DASInfo.Modules[iMod].NumberOfChannels)
                {
                    string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err10, iMod);
                    throw new ArgumentException(s1);
                }
                for (int iChan = 0; iChan < module.Channels.Length; iChan++)
                {
                    DASChannel channel = module.Channels[iChan];
                    if (channel.ConfigurationMode == DASChannel.ConfigMode.NotConfigured)
                    {
                        continue;
                    }
                    if (channel.OwningModule != module)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err11, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (channel.ModuleChannelNumber != iChan)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err12, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (channel.DiagnosticsMode == true)
                    {
                        throw new ArgumentException("no Diagnostics Mode support for Ribeye");
                    }
                    if ((channel.ConfigurationMode != DASChannel.ConfigMode.Normal) &&
                        (channel.ConfigurationMode != DASChannel.ConfigMode.DummyArm) &&
                        (channel.ConfigurationMode != DASChannel.ConfigMode.NotConfigured))
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err13, iMod, iChan);
                        throw new ArgumentException(s1);
                    }

                    if (!(channel is AnalogInputDASChannel))
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err14, iMod, iChan);
                        throw new ArgumentException(s1);
                    }

                    AnalogInputDASChannel analogInChannel = (channel as AnalogInputDASChannel);
                    
                    if (analogInChannel.TypeOfBridge != RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.BridgeType.Quarter)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err15, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (analogInChannel.ShuntIsEnabled)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err16, iMod, iChan, 0, 0);
                        throw new ArgumentException(s1);
                    }

                    if (analogInChannel.VoltageInsertionCheckEnabled)
                    {
                        throw new NotImplementedException("No voltage insertion supported for Ribeye");
                    }
                    if(analogInChannel.IsProportionalToExcitation)
                    {
                        throw new ArgumentException(
                            string.Format(
                                DASResource.Strings.Ribeye_VerifyConfig_ProportionalNotSupported
                                , iMod * 3 + iChan // Get DAS Channel Number for channel that is ConfigMode.Normal
                            ));
                    }
                    if (analogInChannel.BypassAAFilter == true)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err17, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (analogInChannel.DesiredRangeWithHeadroomEU < 0)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err18, iMod, iChan);
                        throw new ArgumentException(s1);
                    }

                    if ((DoStrictCheck == true) && (string.IsNullOrEmpty(analogInChannel.EngineeringUnits)))
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err19, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    // V1.2.1F3 - Ribeye only supports iprElectrical on the UI
                    if (analogInChannel.Excitation != RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ExcitationVoltageOption.Electrical)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err20, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (analogInChannel.ZeroMethod != RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ZeroMethodType.ZeroOut &&
                        analogInChannel.ZeroMethod != RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ZeroMethodType.None)
                    {
                        string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err22, iMod, iChan);
                        throw new ArgumentException(s1);
                    }
                    if (DoStrictCheck == true && analogInChannel.ZeroMethod == RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor.ZeroMethodType.ZeroOut)
                    {
                        if (analogInChannel.ZeroAverageStartSeconds >= analogInChannel.ZeroAverageStopSeconds)
                        {
                            string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err23, iMod, iChan);
                            throw new ArgumentException(s1);
                        }
                        if (analogInChannel.ZeroAverageStopSeconds > (module.PostTriggerSeconds))
                        {
                            string s1 = string.Format(DASResource.Strings.Slice_VerifyConfig_Err25, iMod, iChan);
                            throw new ArgumentException(s1);
                        }
                    }
                }
            }
        }

        void IConfigurationActions.CheckSafetyState(bool bArmed, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.CheckSafetyState", AsyncCheckSafetyState, info);
        }
        void IConfigurationActions.Configure(ServiceCallback callback, object userData, bool EventConfig)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.Configure", AsyncConfigure, info);
        }
        private void AsyncConfigure(object configAsyncInfo)
        {
            RibeyeServiceAsyncInfo info = configAsyncInfo as RibeyeServiceAsyncInfo;

            try
            {
                // Store the configuration Data
                XmlDictionary config = new XmlDictionary();
                XmlSerializer x = new XmlSerializer(config.GetType());
                if (File.Exists(RIBEYE_CONFIGURATION_FILE))
                {
                    try
                    {
                        using (StreamReader rdr = new StreamReader(RIBEYE_CONFIGURATION_FILE))
                        {
                            config = (XmlDictionary)x.Deserialize(rdr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                config.Dictionary[KEY_TESTID] = this.ConfigData.TestID;
                config.Dictionary[KEY_TEST_DESCRIPTION] = this.ConfigData.Description;
                config.Dictionary[KEY_SAMPLE_RATE] = this.ConfigData.Modules.FirstOrDefault().SampleRateHz;
                config.Dictionary[KEY_RECORDING_MODE] = this.ConfigData.Modules.FirstOrDefault().RecordingMode;
                config.Dictionary[KEY_PRETRIGGER_SECONDS] = this.ConfigData.Modules.FirstOrDefault().PreTriggerSeconds;
                config.Dictionary[KEY_POSTTRIGGER_SECONDS] = this.ConfigData.Modules.FirstOrDefault().PostTriggerSeconds;
                config.Dictionary[KEY_CONFIGDATA] = ConfigurationData.Serialize(this.ConfigData);

                using (StreamWriter wrtr = new StreamWriter(RIBEYE_CONFIGURATION_FILE))
                {
                    x.Serialize(wrtr, config);
                    wrtr.Close();
                }

                this.ConfigureHasBeenRun = true;

                info.Success();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        private void AsyncCheckSafetyState(object configAsyncInfo)
        {
            RibeyeServiceAsyncInfo info = configAsyncInfo as RibeyeServiceAsyncInfo;

            info.Success();
        }

        void IConfigurationActions.QueryConfiguration(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.QueryConfiguration", AsyncQueryConfiguration, info);
        }
        private void AsyncQueryConfiguration(object configAsyncInfo)
        {
            RibeyeServiceAsyncInfo info = configAsyncInfo as RibeyeServiceAsyncInfo;

            try
            {
                // Store the configuration Data
                XmlDictionary config = new XmlDictionary();
                XmlSerializer x = new XmlSerializer(config.GetType());
                if (File.Exists(RIBEYE_CONFIGURATION_FILE))
                {
                    try
                    {
                        using (StreamReader rdr = new StreamReader(RIBEYE_CONFIGURATION_FILE))
                        {
                            config = (XmlDictionary)x.Deserialize(rdr);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                if (config.Dictionary.ContainsKey(KEY_CONFIGDATA))
                {
                    this.ConfigData = ConfigurationData.DeserializeFromString((string)config.Dictionary[KEY_CONFIGDATA]);
                }
                else
                {
                    this.ConfigData = MakeDefaultConfigFromInfo();
                }

                if (config.Dictionary.ContainsKey(KEY_TESTID))
                {
                    this.ConfigData.TestID = config.Dictionary[KEY_TESTID] as string;
                }
                if (config.Dictionary.ContainsKey(KEY_TEST_DESCRIPTION))
                {
                    this.ConfigData.Description = config.Dictionary[KEY_TEST_DESCRIPTION] as string;
                }
                else
                {
                    this.ConfigData.Description = "";
                }

                if (config.Dictionary.ContainsKey(KEY_SAMPLE_RATE))
                {
                    this.ConfigData.Modules.FirstOrDefault().SampleRateHz = (UInt32)config.Dictionary[KEY_SAMPLE_RATE];
                }
                if (config.Dictionary.ContainsKey(KEY_PRETRIGGER_SECONDS))
                {
                    this.ConfigData.Modules.FirstOrDefault().PreTriggerSeconds = (double)config.Dictionary[KEY_PRETRIGGER_SECONDS];
                }
                if (config.Dictionary.ContainsKey(KEY_POSTTRIGGER_SECONDS))
                {
                    this.ConfigData.Modules.FirstOrDefault().PostTriggerSeconds = (double)config.Dictionary[KEY_POSTTRIGGER_SECONDS];
                }
                try
                {
                    float[] SensorScaleFactors_mVPerADC = GetScaleFactors();
                    foreach (DASModule module in this.ConfigData.Modules)
                    {
                        module.OwningDAS = this;
                        foreach (DASChannel channel in module.Channels)
                        {
                            channel.OwningModule = module;
                            AnalogInputDASChannel analogInChannel = channel as AnalogInputDASChannel;
                            if (analogInChannel != null)
                            {
                                byte DASChannelNumber = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(module.ModuleArrayIndex, analogInChannel.ModuleChannelNumber);
                                analogInChannel.ScalefactorMilliVoltsPerADC = SensorScaleFactors_mVPerADC[DASChannelNumber];
                                analogInChannel.IDs = RetriveEIDs(DASChannelNumber);
                            }
                        }
                    }
                }
                catch
                {
                    // If we can't get scale factors from the module, continue on
                    // whether we have them or not
                }
                if (this.ConfigData.Modules != null)
                {
                    foreach (DASModule module in this.ConfigData.Modules)
                    {
                        module.OwningDAS = this;
                        foreach (DASChannel channel in module.Channels)
                        {
                            channel.OwningModule = module;
                            byte DASChannelNumber = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(module.ModuleArrayIndex, channel.ModuleChannelNumber);
                            channel.IDs = RetriveEIDs(DASChannelNumber);
                        }
                    }
                }
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        DASModule MakeConfigModuleFromInfoModule(InfoResult.Module infoModule)
        {
            DASModule configModule = new DASModule(infoModule.ModuleArrayIndex, this);
            switch (infoModule.TypeOfModule)
            {
                case InfoResult.Module.ModuleType.RibeyeLED:
                    configModule.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
                    for (int channel = 0; channel < infoModule.NumberOfChannels; channel++)
                    {
                        configModule.Channels[channel] = new AnalogInputDASChannel(configModule, channel);
                    }
                    break;
                default:
                    throw new Exception("Ribeye.MakeConfigModuleFromInfoModule: Unsupported slice type " + infoModule.TypeOfModule.ToString());
            }

            return configModule;
        }
        ConfigurationData MakeDefaultConfigFromInfo()
        {
            ConfigurationData configData = new ConfigurationData();
            if (this.DASInfo != null && this.DASInfo.Modules != null && this.DASInfo.Modules.Length != 0)
            {
                configData.Modules = new DASModule[this.DASInfo.Modules.Length];
                for (int module = 0; module < this.DASInfo.Modules.Length; module++)
                {
                    configData.Modules[module] = MakeConfigModuleFromInfoModule(this.DASInfo.Modules[module]);
                }
            }
            return configData;
        }

        void IConfigurationActions.UpdateIDs(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.UpdateIDs", AsyncUpdateIDs, info);
        }

        void IConfigurationActions.UpdateId(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
        {
            UpdateIdsInfo info = new UpdateIdsInfo(callback, userData, module, channel);
            LaunchAsyncWorker("Ribeye.UpdateId", AsyncUpdateId, info);
        }

        class UpdateIdsInfo : RibeyeServiceAsyncInfo
        {
            public UpdateIdsInfo(ServiceCallback callback, object userData, DASModule module, DASChannel channel)
                : base(callback, userData)
            {
                this.Module = module;
                this.Channel = channel;
            }

            public DASModule Module { get; set; }
            public DASChannel Channel { get; set; }
        }
        private void AsyncUpdateIDs(object configAsyncInfo)
        {
            RibeyeServiceAsyncInfo info = configAsyncInfo as RibeyeServiceAsyncInfo;
            if (this.ConfigData == null)
            {
                info.Error("DAS doesn't have any ConfigData");
                return;
            }
            try
            {
                if (this.ConfigData.Modules != null)
                {
                    foreach (DASModule module in this.ConfigData.Modules)
                    {
                        foreach (DASChannel channel in module.Channels)
                        {
                            byte DASChannelNumber = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(module.ModuleArrayIndex, channel.ModuleChannelNumber);
                            channel.IDs = RetriveEIDs(DASChannelNumber);
                        }
                    }
                }
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        private void AsyncUpdateId(object configAsyncInfo)
        {
            UpdateIdsInfo info = configAsyncInfo as UpdateIdsInfo;
            try
            {
                byte DASChannelNumber = DASInfo.MapModuleArrayIndexAndChannelNum2DASChannel(info.Module.ModuleArrayIndex, info.Channel.ModuleChannelNumber);
                info.Channel.IDs = RetriveEIDs(DASChannelNumber);
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        private float[] GetScaleFactors()
        {
            QueryNumberOfLEDs qnol = new QueryNumberOfLEDs(this);
            qnol.SyncExecute();

            var toReturn = new float[qnol.NumberOfLEDs * 3];
            for (int i = 0; i < toReturn.Length; i++)
            {
                toReturn[i] = .01f;
            }
            return toReturn;
        }
        /// <summary>
        /// Given the DASChannelNumber just return an ID Object built from the serial number and channel Number
        /// </summary>
        /// <param name="DASChannelNumber">channelNumber + moduleIndex*3</param>
        /// <returns></returns>
        private EID[] RetriveEIDs(byte DASChannelNumber)
        {
            List<EID> IDlist = new List<EID>();
            uint MasterModuleArrayIndex = (DASChannelNumber / 3u);
            uint ChannelNumber = (DASChannelNumber % 3u);
            string serial = "E" + this.SerialNumber + MasterModuleArrayIndex.ToString("00") + ChannelNumber.ToString("0");
            IDlist.Add(new EID(serial));
            return IDlist.ToArray();
        }

        #endregion

        #region IDiagnosticsActions Members

        public DiagnosticsActions[] ChannelDiagnostics { get; set; }

        public DiagnosticsResult[] ChannelDiagnosticsResults { get; set; }

        public BaseInputValues BaseInput { get; set; }

        void IDiagnosticsActions.PrepareForDiagnostics(UInt32 DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.PrepareForDiagnostics", AsyncPrepareForDiagnostics, info);
        }
        private void AsyncPrepareForDiagnostics(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IDiagnosticsActions.PrepareForBridgeResistanceMeasurement(UInt32 DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.PrepareForBridgeResistanceMeasurement", AsyncPrepareForBridgeResistanceMeasurement, info);
        }
        private void AsyncPrepareForBridgeResistanceMeasurement(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IDiagnosticsActions.DiagnosAndGetResults(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.DiagnosAndGetResults", AsyncDiagnosAndGetResults, info);
        }
        void AsyncDiagnosAndGetResults(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                DiagnosticsResult[] Results = new DiagnosticsResult[this.ChannelDiagnostics.Length];
                for (int index = 0; index < this.ChannelDiagnostics.Length; index++)
                {
                    Results[index] = new DiagnosticsResult();
                    Results[index].DASChannelNumber = this.ChannelDiagnostics[index].DASChannelNumber;
                    Results[index].EventNumber = 0;
                }
                QueryCurrentPositions qcp = new QueryCurrentPositions(this);
                qcp.SyncExecute();
                float[] SensorScaleFactors_mVPerLSB = GetScaleFactors();
                for (int index = 0; index < this.ChannelDiagnostics.Length; index++)
                {
                    Results[index].ExpectedExcitationMilliVolts = 5000.0;
                    Results[index].MeasuredOffsetMilliVolts = qcp.Positions[this.ChannelDiagnostics[index].DASChannelNumber];
                    int moduleIndex = (this.ChannelDiagnostics[index].DASChannelNumber / this.ConfigData.Modules[0].NumberOfChannels());
                    int channelIndex = (this.ChannelDiagnostics[index].DASChannelNumber % 3);
                    AnalogInputDASChannel analogInChannel = this.ConfigData.Modules[moduleIndex].Channels[channelIndex] as AnalogInputDASChannel;
                    if (analogInChannel == null)
                    {
                        Results[index].ScalefactorMilliVoltsPerADC = SensorScaleFactors_mVPerLSB[this.ChannelDiagnostics[index].DASChannelNumber];
                    }
                    else
                    {
                        // V1.2.1F3 - Ribeye has a 10mV/LSB gain so get the scale factor from the modlue that has been calculated based on the channel config
                        Results[index].ScalefactorMilliVoltsPerADC = analogInChannel.SensorCapacityEU / 32767.0;
                        // V1.2.1F3 - This may not be needed but is good to be consistent
                        analogInChannel.ScalefactorMilliVoltsPerADC = Results[index].ScalefactorMilliVoltsPerADC;
                        // V1.2.1F3 - Update the noise in percent of FS for this reading... This will update
                        //            the UI to show our minimum valid range based on this noise measurement
                        analogInChannel.NoiseAsPercentOfFullScale = Results[index].NoisePercentFullScale == null ? 0 : (double)Results[index].NoisePercentFullScale;
                    }
                    Results[index].FinalOffsetADC = (short)(Results[index].MeasuredOffsetMilliVolts / Results[index].ScalefactorMilliVoltsPerADC);
                }
                this.ChannelDiagnosticsResults = Results;
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IDiagnosticsActions.GetEventDiagnosticsResults(int EventNumber, PrePostResults WhichResult, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.GetEventDiagnosticsResults", AsyncGetEventDiagnosticsResults, info);
        }
        void AsyncGetEventDiagnosticsResults(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                DiagnosticsResult[] Results = null;
                var SensorScaleFactors_mVPerLSB = GetScaleFactors();
                Results = new DiagnosticsResult[SensorScaleFactors_mVPerLSB.Length];
                for (int index = 0; index < SensorScaleFactors_mVPerLSB.Length; index++)
                {
                    Results[index] = new DiagnosticsResult();
                    Results[index].DASChannelNumber = index;
                    Results[index].EventNumber = 1;
                    Results[index].ScalefactorMilliVoltsPerADC = SensorScaleFactors_mVPerLSB[index];
                }
                this.ChannelDiagnosticsResults = Results;
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }
        #endregion

        public bool SupportsHardwareInputCheck()
        {
            return false;
        }

        #region IArmActions Members

        public bool ControlsDAQ()
        {
            return true;
        }

        public bool SupportsAutoArm()
        {
            return false;
        }

        public bool SupportsLevelTrigger()
        {
            return false;
        }

        public bool SupportsMultipleEvents()
        {
            return false;
        }

        public bool SupportsRealtime()
        {
            return false;
        }

        public bool SupportsStartInversion()
        {
            return false;
        }

        public bool SupportsTriggerInversion()
        {
            return false;
        }

        public bool InvertTrigger
        {
            get { return false; }
            set
            {
                if (value == true)
                {
                    throw new NotSupportedException("Ribeye doesn't support trigger inversion");
                }
            }
        }
        public bool InvertStart
        {
            get { return false; }
            set
            {
                if (value == true)
                {
                    throw new NotSupportedException("Ribeye doesn't support start inversion");
                }
            }
        }

        public bool IgnoreShortedStart
        {
            get { return false; }
            set
            {
                if (value == true)
                {
                    throw new NotSupportedException("Ribeye doesn't support ignore shorted start");
                }
            }
        }

        public bool IgnoreShortedTrigger
        {
            get { return false; }
            set
            {
                if (value == true)
                {
                    throw new NotSupportedException("Ribeye doesn't support ignore shorted trigger");
                }
            }
        }

        public bool SupportsMultipleSampleRealtime()
        {
            return false;
        }

        public List<int> RealtimeDASChannels { get; set; }

        void IArmActions.ReadyForArming(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, UInt16 autoDiagLevel)
        {
            RibeyeArmNowPacket info = new RibeyeArmNowPacket(callback, userData, armNowTimeout);
            LaunchAsyncWorker("Ribeye.ReadyArming", AsyncReadyArming, info);
        }

        public string GetEventConfigString(int eventIdx)
        {
            return string.Empty;
        }
        void AsyncReadyArming(object asyncInfo)
        {
            RibeyeArmNowPacket info = asyncInfo as RibeyeArmNowPacket;

            info.Success();
        }

        #endregion

        #region IAAFChecking

        public bool CheckAAF(float rate)
        {
            return true;
        }

        #endregion
        #region ISampleRateCheck

        UInt32 IDASCommunication.MaxSampleRate()
        {
            return UInt32.MaxValue;
        }

        #endregion

        #region IRealTimeActions Members

        class RealTimeAsyncPacket
        {
            public RibeyeServiceAsyncInfo info { get; set; }
            public System.Threading.Timer timer { get; set; }
            public int samplesPerSecond { get; set; }
            public int millisecBetweenSamples { get; set; }
            public bool allowMultipleSampleRealtime { get; set; }
        }

        System.Threading.EventWaitHandle QuitRealtime;

        void IRealTimeActions.RealTime(int samplesPerSecond, int millisecBetweenSamples,
            ServiceCallback callback, object userData, bool allowMultipleSampleRealtime)
        {
            RealTimeAsyncPacket packet = new RealTimeAsyncPacket();
            packet.info = new RibeyeServiceAsyncInfo(callback, userData);
            packet.samplesPerSecond = samplesPerSecond;
            packet.millisecBetweenSamples = millisecBetweenSamples;
            packet.allowMultipleSampleRealtime = allowMultipleSampleRealtime;
            QuitRealtime?.Dispose();
            QuitRealtime = new EventWaitHandle(false, EventResetMode.ManualReset);
            LaunchAsyncWorker("Ribeye.RealTime", AsyncRealTime, packet);
        }
        void AsyncRealTime(object asyncInfo)
        {
            var realTimeInfo = asyncInfo as RealTimeAsyncPacket;
            var info = realTimeInfo.info;

            info.Success();
        }

        void IRealTimeActions.ExitRealTimeMode(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Slice.ExitRealTimeMode", AsyncExitRealTimeMode, info);
        }

        void AsyncExitRealTimeMode(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;

            try
            {
                QuitRealtime.Set();

                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        #endregion

        #region IArmActions Members

        public ArmStatus DASArmStatus { get; set; }

        private CommandPacketBase.CommandStatus _autoArmStatus;
        public CommandPacketBase.CommandStatus AutoArmStatus
        {
            get { return _autoArmStatus; }
            set { _autoArmStatus = value; }
        }

        public FlashEraseStatus DASFlashEraseStatus { get; set; }

        void IArmActions.BeginFlashErase(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            info.Success();
        }

        void IArmActions.QueryFlashEraseStatus(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);

            FlashEraseStatus status = new FlashEraseStatus();
            status.PercentComplete = 100;
            status.LastError = CommandPacketBase.CommandStatus.Success;
            this.DASFlashEraseStatus = status;

            info.Success();
        }

        void IArmActions.ArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, int maxNumberEvents, UInt16 autoDiagLevel)
        {
            RibeyeArmNowPacket info = new RibeyeArmNowPacket(callback, userData, armNowTimeout);
            LaunchAsyncWorker("Ribeye.ArmNow", AsyncArmNow, info);

            // Store the Test GUID in the configuration file until download is complete
            // so we can verify GUID at end of download and return accurate information
            // to the caller
            XmlDictionary config = new XmlDictionary();
            XmlSerializer x = new XmlSerializer(config.GetType());
            if (File.Exists(RIBEYE_CONFIGURATION_FILE))
            {
                try
                {
                    using (StreamReader rdr = new StreamReader(RIBEYE_CONFIGURATION_FILE))
                    {
                        config = (XmlDictionary)x.Deserialize(rdr);
                    }
                }
                catch (Exception)
                {
                }
            }
            config.Dictionary[KEY_TEST_GUID] = eventGuid;
            using (StreamWriter wrtr = new StreamWriter(RIBEYE_CONFIGURATION_FILE))
            {
                x.Serialize(wrtr, config);
                wrtr.Close();
            }
        }

        class RibeyeArmNowPacket : RibeyeServiceAsyncInfo
        {
            public int ArmNowTimeout { get; set; }

            public RibeyeArmNowPacket(ServiceCallback callback, object userData, int armNowTimeout)
                : base(callback, userData)
            {
                this.ArmNowTimeout = armNowTimeout;
            }
        }

        void AsyncArmNow(object asyncInfo)
        {
            RibeyeArmNowPacket info = asyncInfo as RibeyeArmNowPacket;
            try
            {
                PrepareForDataCollection prepare = new PrepareForDataCollection(this, 60000);
                prepare.SyncExecute();

                this.EventInfo = null;
                Arm arm = new Arm(this, info.ArmNowTimeout);
                if (this.ConfigData.Modules[0].RecordingMode == RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Set_LowSpeed_Mode)
                {
                    arm.TStopMS = 0;
                    arm.TPostMS = (uint)(1000 * this.ConfigData.Modules[0].PostTriggerSeconds);
                } 
                else
                {
                    arm.TStopMS = (uint)(1000 * (this.ConfigData.Modules[0].PostTriggerSeconds + this.ConfigData.Modules[0].PreTriggerSeconds));

                    arm.TPostMS = (uint)(1000 * this.ConfigData.Modules[0].PostTriggerSeconds);
                }
                arm.SyncExecute();
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IArmActions.EnableFaultChecking(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.EnableFaultChecking", AsyncEnableFaultChecking, info);
        }
        void AsyncEnableFaultChecking(object asyncInfo)
        {
            var info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }
        void IArmActions.Disarm(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.EnableDisarm", AsyncDisarm, info);
        }
        void AsyncDisarm(object asyncInfo)
        {
            var info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                Disarm disarm = new Disarm(this);
                disarm.SyncExecute();
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IArmActions.GetArmStatus(ServiceCallback callback, object userData, UInt32 inputVoltageCutoff)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.GetArmStatus", RibeyeAsyncGetArmStatus, info);
        }

        /// <summary>
        /// GetArmStatus - AsyncWorker
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void RibeyeAsyncGetArmStatus(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                RALMEDEX.DASLib.Service.ArmStatus ArmStatus = new RALMEDEX.DASLib.Service.ArmStatus();

                QueryArmAndTriggerStatus query = new QueryArmAndTriggerStatus(this);
                query.IO_Timeout = 3000;
                try
                {
                    query.SyncExecute();
                }
                catch (Exception)
                {
#if DEBUG
                    Console.WriteLine("QueryArmAndTrigger Status Failed First try flushing adapter");
#endif
                    Flush(500);
                    query = new QueryArmAndTriggerStatus(this);
                    query.IO_Timeout = 3000;
                    query.SyncExecute();

                }

                ArmStatus.IsArmed = query.IsArmed;
                ArmStatus.IsFaulted = false;
                ArmStatus.IsRecording = query.IsRecording;
                ArmStatus.IsTriggered = query.IsTriggered;
                ArmStatus.IsInRealtime = false;
                ArmStatus.IsRearming = false;
                ArmStatus.TotalSamples = 10000 * 30;
                ArmStatus.CurrentSample = 0;
                ArmStatus.SampleRate = 10000;
                ArmStatus.TimeRemainingSeconds = 30.0;
                ArmStatus.EventNumber = 0;
                ArmStatus.RecordingMode = 0;
                this.DASArmStatus = ArmStatus;


                System.Threading.Thread.Sleep(50);

                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IArmActions.GetAutoArmStatus(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.GetAutoArmStatus", RibeyeAsyncGetAutoArmStatus, info);
        }
        /// <summary>
        /// Ribeye doesn't support AutoArm so return error
        /// </summary>
        /// <param name="asyncInfo"></param>
        private void RibeyeAsyncGetAutoArmStatus(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            this.AutoArmStatus = CommandPacketBase.CommandStatus.UnsupportedForLevelOfProtocol;
            info.Success();
        }

        void IArmActions.AutoArmNow(ServiceCallback callback, object userData, Guid eventGuid, int armNowTimeout, bool testingMode, ushort autoArmErrorChecking, uint diagnosticsDelayMs, ushort autoDiagLevel, int maxNumberEvents)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            info.Error("AutoArm not supported on Ribeye");
        }

        void IArmActions.DisAutoArm(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            info.Error("AutoArm not supported on Ribeye");
        }

        void IArmActions.EnterLowPowerMode(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.LowPowerMode", RibeyeAsyncLowPowerMode, info);
        }
        void RibeyeAsyncLowPowerMode(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;

            try
            {
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void IArmActions.StartRecord(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.StartRecord", RibeyeAsyncStartRecord, info);
        }
        void RibeyeAsyncStartRecord(object asyncInfo)
        {
            RibeyeAsyncTrigger(asyncInfo);
        }
        
        void IArmActions.Trigger(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.Trigger", RibeyeAsyncTrigger, info);
        }
        void RibeyeAsyncTrigger(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;

            try
            {
                Trigger atrigger = new Trigger(this);
                atrigger.SyncExecute();
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        #endregion

        #region IArmStatus Members

        public TriggerCheckResult TriggerResult { get; set; }

        #endregion

        #region IDownloadActions
        void IDownloadActions.SetEventInfo(int eventIndex, string id, Guid guid, UInt64 totalSamples, UInt64[] triggerSamples, UInt64 startRecordSample, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            info.Error("Setting event info not supported on Ribeye");
        }

        public DownloadRequest WhatToDownload { get; set; }

        public DownloadReport EventInfo { get; set; }

        public bool[] EventDownloadedStatus { get; set; }

        public Guid[] EventGuids { get; set; }

        public UInt16[] FaultFlags { get; set; }

        public byte[] ArmAttempts { get; set; }

        void IDownloadActions.Download(ServiceCallback callback, object userData)
        {
            RibeyeDownloadState state = new RibeyeDownloadState(callback, userData, this.WhatToDownload);
            LaunchAsyncWorker("Slice.Download", Download, state);
        }

        /// <summary>
        /// Downloads the requested samples of one channel, or of every channel, in blocks of
        /// DownloadBlockSamples, handing each block on with NewData.
        /// </summary>
        private void Download(object asyncInfo)
        {
            RibeyeDownloadState state = asyncInfo as RibeyeDownloadState;
            try
            {
                int channels = 3 * this.DASInfo.Modules.Length;
                bool all = state.Request.DASChannelNumber == DownloadRequest.ALL_CHANNELS;
                ulong total = state.Request.EndSample - state.Request.StartSample + 1UL;
                while (state.SamplesDownloaded < total)
                {
                    short[][] block = new short[all ? channels : 1][];
                    for (int c = 0; c < block.Length; c++)
                    {
                        state.DownloadCommand = new DownloadTestData(this, 60000);
                        state.DownloadCommand.Channel = all ? (byte)c : state.Request.DASChannelNumber;
                        state.DownloadCommand.FirstSample = state.Request.StartSample + state.SamplesDownloaded;
                        state.DownloadCommand.Count = (uint)Math.Min(DownloadBlockSamples, total - state.SamplesDownloaded);
                        state.DownloadCommand.SyncExecute();
                        block[c] = state.DownloadCommand.Data;
                    }
                    state.NewData(block, state.Request.StartSample + state.SamplesDownloaded);
                    state.SamplesDownloaded += (ulong)block[0].Length;
                    state.Progress((int)(100.0 * state.SamplesDownloaded / total));
                }
                state.Success();
            }
            catch (CanceledException)
            {
                state.Cancel();
            }
            catch (Exception ex)
            {
                state.Error(ex.Message, ex);
            }
        }

        private const uint DownloadBlockSamples = 10000;

        private class RibeyeDownloadState : RibeyeServiceAsyncInfo
        {
            public DownloadRequest Request;
            public UInt64 SamplesDownloaded;
            public DownloadTestData DownloadCommand;

            public RibeyeDownloadState(ServiceCallback cb, object cbObj, DownloadRequest _Request)
                : base(cb, cbObj)
            {
                this.Request = _Request;
                this.SamplesDownloaded = 0;
                this.DownloadCommand = null;
            }
        }

        void IDownloadActions.QueryDownload(ServiceCallback callback, object userData, int eventIndex)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            if (eventIndex > 0)
            {
                info.Error("only single event support - RibEye");
                return;
            }
            LaunchAsyncWorker("Ribeye.QueryDownload", RibeyeAsyncQueryDownload, info);
        }
 
        private void RibeyeAsyncQueryDownload(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            XmlDictionary config = new XmlDictionary();
            XmlSerializer x = new XmlSerializer(config.GetType());
            if (File.Exists(RIBEYE_CONFIGURATION_FILE))
            {
                try
                {
                    StreamReader rdr = new StreamReader(RIBEYE_CONFIGURATION_FILE);
                    using (rdr)  
                    {
                        config = (XmlDictionary)x.Deserialize(rdr);
                    }
                }
                catch (Exception)
                {                    
                }
            }

            try
            {
                const uint NumEvents = 1;
                DownloadReport report = new DownloadReport();

                // Allocate space for the event guid array and the fault flags array
                this.EventGuids = new Guid[NumEvents];
                this.FaultFlags = new UInt16[NumEvents];
                report.Events = new DownloadReport.EventInfo[NumEvents];
                for (int EventNum = 0; EventNum < NumEvents; EventNum++)
                {
                    DownloadReport.EventInfo eventInfo = new DownloadReport.EventInfo();
                    // Set the Event Description
                    if (config.Dictionary.ContainsKey(KEY_TEST_DESCRIPTION))
                    {
                        eventInfo.Description = config.Dictionary[KEY_TEST_DESCRIPTION] as string;
                    }
                    else
                    {
                        eventInfo.Description = "";
                    }
                    // Set the Event TestID
                    if (config.Dictionary.ContainsKey(KEY_TESTID))
                    {
                        eventInfo.TestID = config.Dictionary[KEY_TESTID] as string;
                    }
                    // Set the Event Number
                    eventInfo.EventNumber = EventNum;
                    // Set the Event Guid
                    if (config.Dictionary.ContainsKey(KEY_TEST_GUID))
                    {
                        eventInfo.TestGUID = (Guid)config.Dictionary[KEY_TEST_GUID];
                        eventInfo.FaultFlags = 0;
                    }
                    this.EventGuids[EventNum] = eventInfo.TestGUID;
                    this.FaultFlags[EventNum] = 0;
                    // Tell who downloads if data has already been downloaded to host
                    eventInfo.HasBeenDownloaded = false;

                    // Query the number of LED's so we know how many modules we have to create data for
                    QueryNumberOfLEDs qled = new QueryNumberOfLEDs(this);
                    qled.SyncExecute();  // Executes and parses response
                    // Query the data available so we know how big our files will be
                    QueryDataAvailable qda = new QueryDataAvailable(this);
                    qda.SyncExecute();  // Executes and parses response

                    // So now create a module for each LED
                    eventInfo.Modules = new DASModule[qled.NumberOfLEDs];
                    DateTime now = DateTime.Now;
                    for (int LEDnum = 0; LEDnum < qled.NumberOfLEDs; LEDnum++)
                    {
                        DASModule module = new DASModule(LEDnum, this);
                        module.NumberOfSamples = (ulong)(qda.TotalMS / 1000 * RibeyeSampleRate);
                        module.TriggerSampleNumbers = new UInt64[1];
                        module.TriggerSampleNumbers[0] = (UInt64)(qda.PreTriggerMS / 1000 * RibeyeSampleRate);
                        module.StartRecordSampleNumber = 0;
                        module.PreTriggerSeconds = qda.PreTriggerMS / 1000;
                        module.PostTriggerSeconds = qda.PostTriggerMS / 1000;
                        module.Channels = new DASChannel[3];
                        module.AAFilterRateHz = this.ConfigData.Modules[LEDnum].AAFilterRateHz;
                        module.SampleRateHz = this.ConfigData.Modules[LEDnum].SampleRateHz;
                        module.Channels = (DASChannel[])this.ConfigData.Modules[LEDnum].Channels.Clone();
                        for (uint c = 0; c < module.Channels.Length; c++)
                        {
                            module.Channels[c].EventStartTime = now;
                        }
                        eventInfo.Modules[LEDnum] = module;
                    }
                    report.Events[EventNum] = eventInfo;
                }
                this.EventInfo = report;
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }

        void CopyDownloadChannelDataFromConfigData(AnalogInputDASChannel SourceChannel, ref AnalogInputDASChannel DestinationChannel)
        {
            if (SourceChannel == null)
            {
                throw new ArgumentException("The internal representation of a source channel was expected to be an AnalogInputDASChannel, but it was null");
            }
            if (DestinationChannel == null)
            {
                throw new ArgumentException("The internal representation of a destination channel was expected to be an AnalogInputDASChannel, but it was null");
            }

            DestinationChannel.BridgeResistanceOhms = SourceChannel.BridgeResistanceOhms;
            DestinationChannel.BypassAAFilter = SourceChannel.BypassAAFilter;
            DestinationChannel.ConfigurationMode = SourceChannel.ConfigurationMode;
            DestinationChannel.DiagnosticsMode = SourceChannel.DiagnosticsMode;
        }
        void IDownloadActions.QueryDownloadedStatus(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.QueryDownloadedStatus", AsyncQueryDownloadedStatus, info);
        }
        void AsyncQueryDownloadedStatus(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                int NumEvents = 1; // At this point must be 1
                bool[] flags = new bool[NumEvents];
                for (int EventIndex = 0; EventIndex < NumEvents; EventIndex++)
                {
                    flags[EventIndex] = true;
                }
                this.EventDownloadedStatus = flags;
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }
        void IDownloadActions.SetTriggerSampleNumbers(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.SetTriggerSampleNumbers", AsyncSetTriggerSampleNumbers, info);
        }
        void AsyncSetTriggerSampleNumbers(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            try
            {
                info.Success();
            }
            catch (CanceledException)
            {
                info.Cancel();
            }
            catch (Exception ex)
            {
                info.Error(ex.Message, ex);
            }
        }
        #endregion

        #region IDASCommunication Members

        public InfoResult DASInfo { get; set; }

        public override string ToString()
        {
            string sn = this.SerialNumber;
            if (!string.IsNullOrEmpty(sn))
            {
                return sn;
            }
            return "Unknown DAS";
        }

        public int NumberOfConfiguredChannels()
        {
            if (null == this.ConfigData)
            {
                return 0;
            }

            return this.ConfigData.NumberOfConfiguredChannels();
        }

        public int NumberOfChannels()
        {

            if (null == this.ConfigData)
            {
                return 0;
            }

            return this.ConfigData.NumberOfChannels();
        }

        public bool DiagnosticsHasBeenRun { get; set; }

        private bool _configuredHasBeenRun = false;
        public bool ConfigureHasBeenRun
        {
            get { return _configuredHasBeenRun; }
            set { _configuredHasBeenRun = value; }
        }

        #endregion

        void LaunchAsyncWorker(string Invoker, WaitCallback cb, object asyncInfo)
        {
            if (!this.Connected)
            {
                throw new NotConnectedException(String.Format(DASResource.Strings.Slice_LaunchAsyncWorker_Err1, Invoker));
            }
            if (ThreadPool.QueueUserWorkItem(cb, asyncInfo) == false)
            {
                throw new Exception(String.Format(DASResource.Strings.Slice_LaunchAsyncWorker_Err2, Invoker));
            }
        }
        #region TriggerCheck methods
        void IDiagnosticsActions.TriggerCheckArm(double delay, double duration, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.TriggerCheckArm", AsyncTriggerCheckArm, info);
        }
        void AsyncTriggerCheckArm(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            info.Success();
        }
        void IDiagnosticsActions.TriggerCheckTrigger(ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.TriggerCheckTrigger", AsyncTriggerCheckTrigger, info);
        }
        void AsyncTriggerCheckTrigger(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            info.Success();
        }
        void IDiagnosticsActions.TriggerCheckDownload(double delay, double duration, ServiceCallback callback, object userData)
        {
            RibeyeServiceAsyncInfo info = new RibeyeServiceAsyncInfo(callback, userData);
            LaunchAsyncWorker("Ribeye.TriggerCheckDownload", AsyncTriggerCheckDownload, info);
        }
        void AsyncTriggerCheckDownload(object asyncInfo)
        {
            RibeyeServiceAsyncInfo info = asyncInfo as RibeyeServiceAsyncInfo;
            info.Success();
        }
        #endregion

        void IDisposable.Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Async info specific to this DAS's async method implementations
        /// </summary>
        private class RibeyeServiceAsyncInfo
        {
            public ServiceCallback callback { get; set; }
            public object userData { get; set; }
            public object functionData { get; set; }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="_callback">Callback</param>
            /// <param name="_userData">User Data</param>
            public RibeyeServiceAsyncInfo(ServiceCallback _callback, object _userData)
            {
                this.callback = _callback;
                this.userData = _userData;
            }

            public void Error(string msg, Exception ex)
            {
                try
                {
                    ServiceCallbackData CallbackData = new ServiceCallbackData();
                    CallbackData.Status = ServiceCallbackData.CallbackStatus.Failure;
                    CallbackData.ErrorMessage = msg;
                    CallbackData.ErrorException = ex;
                    CallbackData.UserData = this.userData;
                    this.callback(CallbackData);
                }
                catch (Exception tex)
                {
                    DialogResult result = MessageBox.Show(DASResource.Strings.RibeyeAsyncInfoError + tex.Message);
                    Utilities.Logging.APILogger.Log("MessageBox", DASResource.Strings.RibeyeAsyncInfoError, tex, result);
                }
            }

            public void Error(string msg)
            {
                Error(msg, null);
            }

            public void Progress(int value)
            {
                try
                {
                    ServiceCallbackData CallbackData = new ServiceCallbackData();

                    CallbackData.Status = ServiceCallbackData.CallbackStatus.ProgressReport;
                    CallbackData.ProgressValue = value;
                    CallbackData.UserData = this.userData;

                    this.callback(CallbackData);
                }
                catch (Exception tex)
                {
                    DialogResult result = MessageBox.Show(DASResource.Strings.RibeyeAsyncInfoProgressError + tex.Message);
                    Utilities.Logging.APILogger.Log("MessageBox", DASResource.Strings.RibeyeAsyncInfoProgressError, tex, result);
                }
            }

            public void NewData(Int16[][] data, UInt64 samplenumber)
            {
                try
                {
                    ServiceCallbackData CallbackData = new ServiceCallbackData();

                    CallbackData.Status = ServiceCallbackData.CallbackStatus.NewData;
                    CallbackData.ProgressValue = 0;
                    CallbackData.UserData = this.userData;
                    CallbackData.AddSampleData(data, samplenumber);
                    this.callback(CallbackData);
                }
                catch (Exception tex)
                {
                    DialogResult result = MessageBox.Show(DASResource.Strings.RibeyeAsyncInfoNewDataError + tex.Message);
                    Utilities.Logging.APILogger.Log("MessageBox", DASResource.Strings.RibeyeAsyncInfoNewDataError, tex, result);
                }
            }

            public void Success()
            {
                try
                {
                    ServiceCallbackData CallbackData = new ServiceCallbackData();

                    CallbackData.Status = ServiceCallbackData.CallbackStatus.Success;
                    CallbackData.UserData = this.userData;

                    this.callback(CallbackData);
                }
                catch (Exception tex)
                {
                    DialogResult result = MessageBox.Show(DASResource.Strings.RibeyeAsyncInfoSuccessError + tex.Message);
                    Utilities.Logging.APILogger.Log("MessageBox", DASResource.Strings.RibeyeAsyncInfoSuccessError, tex, result);
                }
            }

            public void Cancel()
            {
                try
                {
                    ServiceCallbackData CallbackData = new ServiceCallbackData();

                    CallbackData.Status = ServiceCallbackData.CallbackStatus.Canceled;
                    CallbackData.ProgressValue = 0;
                    CallbackData.UserData = this.userData;

                    this.callback(CallbackData);
                }
                catch (Exception tex)
                {
                    DialogResult result = MessageBox.Show(DASResource.Strings.RibeyeAsyncInfoCancelError + tex.Message);
                    Utilities.Logging.APILogger.Log("MessageBox", DASResource.Strings.RibeyeAsyncInfoCancelError, tex, result);
                }
            }
        }
    }
}
