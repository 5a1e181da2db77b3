using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Utility;
using RALMEDEX.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// This is the Base class for SLICE6 and SLICE6 Ethernet. Anything that needs to be passed the connection type should be added to SLICE6. 
    /// Add anything that is common between SLICE6 and SLICE6 Ethernet in SLICE6_Base
    /// </summary>
    /// <typeparam name="T">The communication type being used, for SLICE 6 this is WINUSBConnection, for SLICE6 Ethernet this is EthernetConnection</typeparam>
    public class SLICE6_Base<T> : SLICE2_Base<T> where T : IConnection, new()
    {
        //What is the minimum Protocol we are going to support SLICE6 Commands on
        private const byte MIN_PROTOCOL_VER = 1;

        public override bool CheckAAF(float rate)
        {
            return true;
        }

        public override bool SupportsTimeSynchronization
        {
            get
            {
                return true;
            }
        }

        protected override double[] GetNominalRanges(BridgeType bridgeType)
        {
            if (bridgeType == BridgeType.IEPEBridge)
            {
                // The nominal ranges come from the static WINUSB SLICE info whatever T is, so
                // SLICE6 over Ethernet gets the same tables.
                return Slice<WINUSBConnection>.StaticDASIEPEInfo.NominalRanges;
            }
            else
            {
                return Slice<WINUSBConnection>.StaticDASBridgeInfo.NominalRanges;
            }
        }

        private readonly Dictionary<Commands, byte> SLICE6_MinimumProtocols = new Dictionary<Commands, byte>();

        /// <summary>
        /// Only add Minimum protocol levels for support SLICE 6 Commands. 
        /// </summary>
        public override void InitMinProto()
        {
            //If we assume a Command is supported unless it is listed here, then we just need this to go up to the highest SLICE6 Minimum Protocol
            this.SLICE6_MinimumProtocols.Add(Commands.GetChannelListSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetGagePath_SLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetAcceleration_SLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetClock, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetGageLevelSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetGagePath_SLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetHPF_SLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetInvertDataSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetEnablePowerSupplySLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetSampleRateSLICE6, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetSuspendSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetTriggerConditionSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetTriggerDelaySLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetTriggerStateSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetTareLevel_SLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetDataReducedSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetChannelEnableSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetTriggerGageSlopeSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetFilterTypeSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.SetChannelOffsetSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetQuickCalibrationCheck, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.QuerySupportedSampleRatesSlice2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetDataReducedSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetAccelerationSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetChannelEnableSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetChannelOffsetSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetEnablePowerSupplySLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetFilterTypeSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetInvertDataSLICE2, MIN_PROTOCOL_VER);
            this.SLICE6_MinimumProtocols.Add(Commands.GetSampleRateSLICE6, MIN_PROTOCOL_VER);
            // The AA filter query and the voltage insertion check need protocol level 2 or higher.
            this.SLICE6_MinimumProtocols.Add(Commands.QueryAAFilterSLICE6, 2);
            this.SLICE6_MinimumProtocols.Add(Commands.QueryVoltageInsertionCheckSLICE6, 2);
            // Dictionary.Add throws on a duplicate key, so this method can only run once per
            // instance.
            SLICE6_MinimumProtocols.Add(Commands.ResumeExceptionData, 14);
            SLICE6_MinimumProtocols.Add(Commands.GetChannelHighPassUpdate, 18);
            SLICE6_MinimumProtocols.Add(Commands.GetServiceFairingInfo, MIN_PROTOCOL_VER);
            // Replaces the base map with this one, so entries added to MinimumProtocols earlier by
            // a base class are no longer used.
            this.MinimumProtocols = this.SLICE6_MinimumProtocols;

        }

        /// <summary>
        /// delegate method to get the ConfigAttributes for the the service. ConfigAttributes are Attributes that are attainable by 
        /// reading the config. These are things like channel name, location, gage path, zero method, etc...
        /// </summary>
        /// <returns>a newle created instance of a SLICE 6 specific ConfigAttributes class</returns>
        protected override Slice<T>.ConfigAttributes GetConfigAttributes(ICommunication com)
        {
            return new SLICE6ConfigAttributes(com);
        }

        /// <summary>
        /// delegate method to get our the QueryEventData command for this service
        /// </summary>
        /// <returns></returns>
        protected override QueryEventDataBase GetQueryEventData()
        {
            // The timeout is in milliseconds; 120000 ms is 120 s.
            return new QueryEventData_SLICE6(this, 120000); //120s, 1000ms/s
        }

        /// <summary>
        /// Check for voltage insertions on a particular channel set. This uses the SLICE 6 specific command for doing a voltage insertion 
        /// check.
        /// </summary>
        /// <param name="ChannelActions">The array of channel actions we will perform voltage insertion checks on</param>
        /// <param name="info">the service information tied to the voltage insertion check to be made</param>
        /// <param name="results">The results we are filling in</param>
        protected override void PerformVoltageInsertionCheck(DiagnosticsActions[] ChannelActions, Slice<T>.SliceServiceAsyncInfo info, ref DiagnosticsResult[] results)
        {
            if (base.IsCommandSupported(Commands.QueryVoltageInsertionCheckSLICE6))
            {
                // With no channel flagged, the method returns before any command is sent and
                // results are left untouched.
                int numCheckRequired = ChannelActions.Count(a => a.PerformVoltageInsertCheck);

                if (numCheckRequired == 0)
                {
                    return;
                }

                QueryVoltageInsertaionResult_SLICE2 cmd = new QueryVoltageInsertaionResult_SLICE2(this);
                cmd.DeviceID = 0;

                // The channel list holds only the flagged channels, in the order they appear in
                // ChannelActions; the results loop below walks the same order so that index n of
                // the reply maps back to the nth flagged action.
                byte[] channels = new byte[numCheckRequired];

                int stackIndex = 0;
                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformVoltageInsertCheck)
                    {
                        // The channel number is cast to byte, so numbers above 255 wrap.
                        channels[stackIndex] = (byte)(ChannelActions[i].DASChannelNumber);
                        stackIndex++;
                    }
                }

                cmd.StackChannelList = channels;

                try
                {
                    cmd.SyncExecute();

                    stackIndex = 0;
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformVoltageInsertCheck)
                        {
                            // results is indexed by action position, so it must be at least as
                            // long as ChannelActions.
                            results[i].MeasuredGain = cmd.ActualGain[stackIndex];
                            results[i].TargetGain = cmd.ExpectedGain[stackIndex];
                            stackIndex++;
                        }

                    }
                }
                catch (Exception e)
                {
                    // On failure every flagged channel gets null gains, so callers cannot mistake
                    // it for a measured result.
                    APILogger.Log("Failed to perform voltageinsertion check", e);
                    for (int i = 0; i < ChannelActions.Length; i++)
                    {
                        if (ChannelActions[i].PerformVoltageInsertCheck)
                        {
                            results[i].MeasuredGain = null;
                            results[i].TargetGain = null;
                        }
                    }
                }
            }
            else
            {
                // Without firmware support no check runs, and flagged channels get null gains, the
                // same as on a failure.
                int numCheckRequired = ChannelActions.Count(a => a.PerformVoltageInsertCheck);

                if (numCheckRequired == 0)
                {
                    return;
                }

                for (int i = 0; i < ChannelActions.Length; i++)
                {
                    if (ChannelActions[i].PerformVoltageInsertCheck)
                    {
                        results[i].MeasuredGain = null;
                        results[i].TargetGain = null;
                    }
                }
            }
        }

        protected override uint MaxAAFilterRateHz
        {
            get { return 20000; }
        }

        protected override uint MaxSampleRateHz
        {
            get { return 400000; }
        }

        public override uint MaxSampleRate()
        {
            return MaxSampleRateHz;
        }

        protected override DASModule MakeConfigModuleFromInfoModule(InfoResult.Module infoModule)
        {
            DASModule DASMod = new DASModule(infoModule.ModuleArrayIndex, this);
            DASMod.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
            for (int i = 0; i < infoModule.NumberOfChannels; i++)
            {
                AnalogInputDASChannel channel = new AnalogInputDASChannel(DASMod, i);
                // IEPE modules allow only the IEPE bridge; every other module type allows only
                // full and half bridges.
                if (infoModule.TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE || infoModule.TypeOfModule == InfoResult.Module.ModuleType.SliceIEPE2High)
                {
                    channel.IEPEChannel = true;
                    channel.SupportedBridges = new[] { BridgeType.IEPEBridge };
                }
                else
                {
                    channel.IEPEChannel = false;
                    channel.SupportedBridges = new[] { BridgeType.FullBridge, BridgeType.HalfBridge };
                }
                DASMod.Channels[i] = channel;
            }
            return DASMod;
        }

        protected class SLICE6ConfigAttributes : Slice<T>.ConfigAttributes
        {
            /// <summary>
            /// The header is 8 bytes: 4 magic bytes at offset 0, then the compressed length as a
            /// UInt32 at offset 4; the data starts at offset 8.
            /// </summary>
            private static uint XML_HEADER_LENGTH = 8;
            private static byte[] XML_STORE_MAGIC_BYTES = new byte[] { 0xaa, 0x55,0xa5,0x5a };
            /// <summary>
            /// When we are reading at the same time as writing we won't have a valid XML and cause the io exceptions.
            /// This lock keeps storing and retrieving of the XML config from overlapping.
            /// </summary>
            private static readonly object _storeXMLConfigLock = new object();

            public override void ConfigureCoupling(bool[] IsACCoupledArray)
            {
                // Do nothing
            }

            public override void PurgeStaleData(IDASCommunication das)
            {
            }

            public SLICE6ConfigAttributes(ICommunication _com) : base(_com)
            {
            }

            /// <summary>
            /// This is a staple method of this class. This is the method that is responsible for Storing a XML to the GageBank. 
            /// A lot of things may have changed since this method was initially created. 
            /// </summary>
            /// <param name="data">XML string</param>
            public override void StoreXMLConfig(string data, Slice<T>.SliceServiceAsyncInfo info, double ProgressSteps, bool EventConfig)
            {
                // The lock is static, so stores and reads are serialized across all devices in the
                // process, not just this one.
                lock (_storeXMLConfigLock)
                {
                    // Null or empty input returns early, leaving both device memory and the PC
                    // copy unchanged.
                    if (string.IsNullOrEmpty(data))
                    {
                        return;
                    }
                     
                    byte[] message;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (GZipStream gZipStream = new GZipStream(ms, CompressionMode.Compress, false))
                        {
                            var messageBytes = Encoding.UTF8.GetBytes(data);
                            gZipStream.Write(messageBytes, 0, messageBytes.Length);
                            gZipStream.Flush();
                            // The GZip stream must be closed before ToArray so the final
                            // compressed block and trailer are in ms; with leaveOpen false this
                            // also closes ms, which ToArray still allows.
                            gZipStream.Close();
                            message = ms.ToArray();
                        }
                    }

                    // File ID 1 holds the event config and file ID 0 holds the normal config.
                    ushort configType = EventConfig ? Convert.ToUInt16(1) : Convert.ToUInt16(0);
                    //add the data to the store
                    var setFileData = new SetFileData(com, 600000); //600 second timeout
                    setFileData.StartByteCount = 0;
                    setFileData.FileID = configType;
                    setFileData.Data = XML_STORE_MAGIC_BYTES;
                    setFileData.SyncExecute();
                    setFileData.StartByteCount = XML_HEADER_LENGTH / 2;
                    setFileData.FileID = configType;
                    // The length written is the compressed byte count, in the machine's byte order
                    // from BitConverter.
                    setFileData.Data = BitConverter.GetBytes((uint)message.Length);
                    setFileData.SyncExecute();
                    // The data is sent in chunks of MaximumFileStreamBytes. For example, 1000
                    // bytes with a 256 byte maximum gives writes at 8, 264, 520 and 776, and the
                    // last one is 232 bytes long.
                    for (uint i = 0; i < message.Length; i += setFileData.MaximumFileStreamBytes)
                    {
                        long lastPacketSize = setFileData.MaximumFileStreamBytes;
                        if ((i + setFileData.MaximumFileStreamBytes) > message.Length)
                        {
                            lastPacketSize = message.Length - i;
                        }
                        byte[] packet = new byte[lastPacketSize];
                        Array.Copy(message, i, packet, 0, lastPacketSize);
                        setFileData.Data = packet;
                        // This CRC is for logging only and is not sent to the device; the matching
                        // log in RetrieveXMLConfig allows each chunk to be compared.
                        APILogger.Log("Writing " + i.ToString() + ", CRC: " + CalculateCrc32(new List<byte>(packet)).ToString());
                        setFileData.FileID = configType;
                        setFileData.StartByteCount = i + XML_HEADER_LENGTH;
                        setFileData.SyncExecute();
                    }

                    //wait a bit before requesting the state. We were past this point before store was finished so lets give it sometime to finish.
                    Thread.Sleep(100);

                    //Get the state we are in
                    QuerySystemAttribute querySystem = new QuerySystemAttribute(com);
                    querySystem.Key = AttributeTypes.SystemAttributes.SystemState;
                    // The state value is read but not checked.
                    querySystem.SyncExecute();

                    //Read out the GageBank and make sure they match.
                    QueryFileData query = new QueryFileData(com);
                    query.FileID = configType;
                    query.StartByteCount = 0;
                    query.EndByteCount = XML_HEADER_LENGTH / 2 - 1;
                    query.SyncExecute();

                    //check the magic bytes
                    if (query.Data[0] != XML_STORE_MAGIC_BYTES[0] || query.Data[1] != XML_STORE_MAGIC_BYTES[1] ||
                        query.Data[2] != XML_STORE_MAGIC_BYTES[2] || query.Data[3] != XML_STORE_MAGIC_BYTES[3])
                    {
                        APILogger.Log("magic byte mismatch");
                    }

                    // The local file copy is kept as a fallback for RetrieveXMLConfig when the
                    // device read fails.
                    StoreXmlConfigPC(data);
                }
            }

            private static uint CalculateCrc32(List<byte> data)
            {
                // An odd length is padded with one zero byte, because the CRC steps over 16-bit
                // words; this changes the list passed in.
                if ((data.Count % 2) > 0)
                {
                    data.Add(0);
                }
                ushort crc = 0xFFFF;
                byte[] tData = data.ToArray();

                for (int i = 0; i < tData.Length; i += 2)
                {
                    crc = Utility.Utility.Math_DoCRC16Step(BitConverter.ToUInt16(tData, i), crc);
                }
                // The CRC is 16-bit, with a start value of 0xFFFF, and is returned widened to
                // uint.
                return crc;
            }

            /// <summary>
            /// This is a staple method of this class. This is the method that is responsible for Retrieving a XML form the GageBank. This method is called very often and 
            /// any changes should be made with caution. A lot of things may have changed since this method was initially created. 
            /// </summary>
            /// <returns>A XML string </returns>
            public override string RetrieveXMLConfig(bool EventConfig)
            {

                //WARNING, WE MAY BE STILL USING CACHED CONFIG, CHECK IF SOMEONE BURNED IN THIER OWN CONFIG
                //WE CAN HAVE OLD PC CONFIGS WITH NEW DAS, WARNING THIS IS FROM A PRIOR CONFIG ON THE PC

                lock (_storeXMLConfigLock)
                {
                    string retVal = "";
                    try
                    {
                        List<byte> data = new List<byte>();
                        data.Clear();
                        //ask for the header
                        QueryFileData query = new QueryFileData(com, 600000); //600s, 1000ms/s
                        ushort configType = EventConfig ? Convert.ToUInt16(1) : Convert.ToUInt16(0);
                        query.FileID = configType;
                        query.StartByteCount = 0;
                        query.EndByteCount = XML_HEADER_LENGTH / 2 - 1;
                        query.SyncExecute();

                        // A short header reply is treated as no stored config, and "" is returned
                        // without trying the PC file.
                        if (query.Data.Length < 4)
                        {
                            return "";
                        }

                        // All four magic bytes must match here; a mismatch throws, which leads to
                        // the PC fallback for the normal config.
                        if (BitConverter.ToUInt32(query.Data, 0) != BitConverter.ToUInt32(XML_STORE_MAGIC_BYTES, 0))
                        {
                            throw new InvalidDataException("Magic bytes not found");
                        }

                        //lets find out how long it is
                        query.FileID = configType;
                        query.StartByteCount = XML_HEADER_LENGTH / 2;
                        query.EndByteCount = XML_HEADER_LENGTH - 1;
                        query.SyncExecute();

                        var length = BitConverter.ToUInt32(query.Data, 0);
                        // The stored length is limited to 2^21 bytes (2 MiB) to match the store
                        // size.
                        if (Math.Pow(2, 21) < length)
                        {
                            throw new InvalidDataException("data length is greater than store size");
                        }

                        //we know how long
                        //ask for all the data
                        for (uint i = 0; i < length; i += query.MaximumFileStreamBytes)
                        {
                            uint amountToRead = query.MaximumFileStreamBytes;
                            if ((i + query.MaximumFileStreamBytes) > length)
                            {
                                amountToRead = length - i;
                            }
                            query.StartByteCount = XML_HEADER_LENGTH + i;
                            // EndByteCount is inclusive. For example, i=0 with 256 bytes reads
                            // bytes 8 through 263.
                            query.EndByteCount = XML_HEADER_LENGTH - 1 + (i + amountToRead);
                            query.FileID = configType;

                            query.SyncExecute();

                            APILogger.Log("Read " + i.ToString() + " CRC: " + CalculateCrc32(new List<byte>(query.Data)).ToString());

                            // The chunks arrive in order, so inserting at i is the same as
                            // appending, as long as each reply holds exactly amountToRead bytes.
                            data.InsertRange((int)i, query.Data);
                        }
                        // Zero length, or no bytes read, throws and leads to the PC fallback for
                        // the normal config.
                        if (data.Count < 1)
                        {
                            throw new Exception("Attributes are empty");
                        }

                        byte[] outputData = new byte[1024 * 4];
                        //wrap in a GZipStream
                        using (MemoryStream outputStream = new MemoryStream(data.ToArray()))
                        using (GZipStream gZipStream = new GZipStream(outputStream, CompressionMode.Decompress, false))
                        {
                            // retVal is still empty here, so this capacity is 0; the stream grows
                            // as it is written.
                            using (MemoryStream uncompStream = new MemoryStream(retVal.Length * 10))
                            {
                                try
                                {
                                    int resultRead = gZipStream.Read(outputData, 0, outputData.Length);
                                    while (resultRead > 0)
                                    {
                                        uncompStream.Write(outputData, 0, resultRead);
                                        resultRead = gZipStream.Read(outputData, 0, outputData.Length);
                                    }

                                    gZipStream.Close();

                                    retVal = Encoding.UTF8.GetString(uncompStream.ToArray());

                                }
                                catch (InvalidDataException)
                                {
                                    // If the data is not valid GZip, it is read as plain UTF-8 XML
                                    // and accepted only if it contains "xml".
                                    retVal = Encoding.UTF8.GetString(data.ToArray());
                                    if (!retVal.Contains("xml"))
                                    {
                                        retVal = "";
                                        throw new Exception("Invalid data");
                                    }
                                }
                            }

                        }

                    }
                    catch (Exception err)
                    {
                        APILogger.Log("failed to retrieve xml config - EventConfig: ", EventConfig.ToString(), " error: ", err);

                        // Only the normal config falls back to the PC file; an event config
                        // failure returns what retVal holds at that point, usually "".
                        if (EventConfig == false)
                        {
                            retVal = this.RetrieveXmlConfigPC();
                        }
                    }
                    try
                    {
                        // Logging failures are swallowed so a pretty-print error cannot lose the
                        // config that was read.
                        APILogger.Log(com.SerialNumber, "XML Config\n", Slice<T>.ConfigAttributes.PrettyPrint(retVal));
                    }
                    catch (Exception errLog) { };
                    return retVal;
                }
            }

            private void StoreXmlConfigPC(string data)
            {
                try
                {
                    string dllLoc = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                    // The copy sits next to the assembly as "<serial>_config.xml", one file per
                    // device.
                    string file = Path.Combine(dllLoc, string.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(file))
                    {
                        // The old file is deleted first so a shorter config leaves no stale
                        // trailing content; any IO error is only logged.
                        File.Delete(file);
                    }
                    using (var sw = File.CreateText(file))
                    {
                        sw.Write(data);
                    }
                }
                catch (Exception e)
                {
                    APILogger.Log(e);
                }

            }

            private string RetrieveXmlConfigPC()
            {
                try
                {
                    string dllLoc = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                    string file = Path.Combine(dllLoc, string.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(file))
                    {
                        return File.ReadAllText(file);
                    }
                }
                catch (Exception e)
                {
                    APILogger.Log(e);
                }
                // A missing file or a read error gives "".
                return "";
            }

            public override string RetrieveEventXMLConfig(int eventNum, Slice<T>.QueryDownloadProgress progress)
            {
                // The monitor is reentrant, so the nested RetrieveXMLConfig calls take the same
                // lock without deadlock.
                lock (_storeXMLConfigLock)
                {
                    string retVal = string.Empty;
                    try
                    {
                        // eventNum is not sent to the device; only the one stored event config is
                        // read.
                        retVal = this.RetrieveXMLConfig(true);
                    }
                    catch (Exception err)
                    {
                        APILogger.Log("failed to retrieve event xml config for event ", eventNum, err);
                    }
                    //old ribeye firmware doesn't support event xml, but does store a config with each event
                    if (string.IsNullOrEmpty(retVal))
                    {
                        APILogger.Log("failed to retrieve event xml config (it was empty) for event ", eventNum);
                        retVal = this.RetrieveXMLConfig(false);
                    }
                    return retVal;
                }
            }
        }
    }
}
