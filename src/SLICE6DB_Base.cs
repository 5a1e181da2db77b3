/*
 * Drives one recorder family. It declares which commands need which firmware protocol level,
 * reports fixed rate limits, builds analog channel modules and runs the voltage-insertion
 * diagnostic. It also stores and reads a gzip-compressed XML setup in a device file, keeping a
 * copy beside the program. The nested attributes class writes an 8-byte header (4 magic bytes,
 * then the compressed length) followed by chunked data, and reads it back through the same layout.
 * The event-data command decodes each reply into raw 16-bit values, puts the values carried over
 * on the recorder from the previous reply in front, trims what lies before the requested start
 * sample, and saves the incomplete tail scan for the next reply, so replies depend on being
 * handled in order.
 */
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using SLICE = RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace RALMEDEX.DASLib.Service
{
    public class SLICE6DB_Base<T> : SLICE2_Base<T> where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// Protocol level 1 is the baseline for most commands; the two higher levels gate only the
        /// MAC-table query and the tilt-sensor control in InitMinProto.
        /// </summary>
        private const byte MIN_PROTOCOL_VER = 1;
        private const byte MIN_PROTOCOL_QUERYMACTABLE = 9;
        private const byte MIN_PROTOCOL_DB_TILTSENSOR = 14;

        /// <summary>
        /// Accepts every rate, so no anti-alias filter rate check rejects a setup on this product.
        /// </summary>
        public override bool CheckAAF(float rate)
        {
            return true;
        }

        public override bool SupportsTimeSynchronization
        {
            get { return true; }
        }

        /// <summary>
        /// The tables come from the static info of the USB-connection Slice type whatever T is;
        /// only IEPE sensors get the IEPE table, and every other bridge type gets the bridge table.
        /// </summary>
        protected override double[] GetNominalRanges(DAS.Concepts.Test.Module.Channel.Sensor.BridgeType bridgeType)
        {
            if (bridgeType == BridgeType.IEPESensor)
            {
                return Slice<WINUSBConnection>.StaticDASIEPEInfo.NominalRanges;
            }
            else
            {
                return Slice<WINUSBConnection>.StaticDASBridgeInfo.NominalRanges;
            }
        }

        /// <summary>
        /// Sets up the dictionary object that contains the minumum prototol
        /// required for each command associated with this product.
        /// </summary>
        public override void InitMinProto()
        {
            // Dictionary.Add throws ArgumentException for a key already present, so this method
            // can run only once per instance on the dictionary created with the field.
            SLICE6DB_MinimumProtocols.Add(Commands.StartDurationRecord, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.StartPretrigger, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryEventData, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryEventDataPart1, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.SaveSetup, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryGetTime, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryWhoAmI, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryActiveChannels, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueuedUpdateCount, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.CommunicationTimeout, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryFirstEventTime, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryNowRecording, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryEventStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryEventStatistics, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.InterlockStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.ExceptionStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.SetLogicalNetworkStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryLogicalNetworkStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryDNSFailureModeVersion, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.ExceptionStatusNoReset, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryCalibrationStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QuerySensorStatus4, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.ConfigurePost, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryModuleInfo, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryDetailedEventStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.StoreAttributes, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryAttribute, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryAllAttributes, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryDownloadStatus, MIN_PROTOCOL_VER);
            SLICE6DB_MinimumProtocols.Add(Commands.ReleaseDownloadStatus, MIN_PROTOCOL_VER);
            // The enum's default value is registered at level 2 alongside the voltage-insertion
            // query.
            SLICE6DB_MinimumProtocols.Add(default(Commands), 2);
            SLICE6DB_MinimumProtocols.Add(Commands.QueryVoltageInsertionResult, 2);
            SLICE6DB_MinimumProtocols.Add(Commands.SpeedTest, 8);
            // The indexer sets or overwrites instead of throwing, so this entry never fails on an
            // existing key.
            SLICE6DB_MinimumProtocols[Commands.QueryMacTable] = MIN_PROTOCOL_QUERYMACTABLE;
            SLICE6DB_MinimumProtocols.Add(Commands.TiltSensorModeCtl, MIN_PROTOCOL_DB_TILTSENSOR);
            SLICE6DB_MinimumProtocols.Add(Commands.EraseFlash, MIN_PROTOCOL_VER);
            // From here the base class works through the same dictionary object, so a later change
            // made through either reference is seen by both.
            MinimumProtocols = SLICE6DB_MinimumProtocols;
        }

        /// <summary>
        /// The XML setup goes to device file 1 for event setups and file 0 otherwise, and a
        /// plain-text copy of the non-compressed XML is also written next to the executing
        /// assembly.
        /// </summary>
        protected class SLICE6ConfigAttributes : ConfigAttributes
        {
            /// <summary>
            /// Empty override, so coupling flags passed here have no effect on this product.
            /// </summary>
            public override void ConfigureCoupling(bool[] IsACCoupledArray)
            {
            }

            public override void PurgeStaleData(IDASCommunication das)
            {
                //do nothing for now.
            }

            public SLICE6ConfigAttributes(ICommunication _com)
                : base(_com)
            { }

            /// <summary>
            /// Compresses data, writes the magic bytes at offset 0 and the compressed length at
            /// offset 4, then the compressed bytes in chunks from offset 8, and finally reads the
            /// magic bytes back, only logging a mismatch. Null or empty data returns before any
            /// device write and before the local copy. The info and ProgressSteps arguments are not
            /// used.
            /// </summary>
            public override void StoreXMLConfig(string data, SliceServiceAsyncInfo info, double ProgressSteps, bool EventConfig)
            {
                // Holding the lock for the whole header-and-chunk sequence stops RetrieveXMLConfig
                // on another thread from reading a half-written file.
                lock (_storeXMLConfigLock)
                {
                    if (string.IsNullOrEmpty(data)) { return; }
                    byte[] zippedBytes = null;
                    using (var outputStream = new MemoryStream())
                    {
                        using (var gZipStream = new GZipStream(outputStream, CompressionMode.Compress))
                        {
                            var inputBytes = Encoding.UTF8.GetBytes(data);

                            gZipStream.Write(inputBytes, 0, inputBytes.Length);
                            gZipStream.Flush();
                            // Closing the gzip stream writes its footer into outputStream; taking
                            // ToArray before the close would give a truncated stream that fails to
                            // decompress.
                            gZipStream.Close();
                            zippedBytes = outputStream.ToArray();
                        }
                    }
                    ushort fileID = (EventConfig) ? Convert.ToUInt16(1) : Convert.ToUInt16(0);
                    // One command object, with a 600000 ms timeout, is reused for the magic bytes,
                    // the length word and every chunk, so each write resets its offset, file ID
                    // and data.
                    var setFileData = new SetFileData(com, 600000);

                    setFileData.StartByteCount = 0;
                    setFileData.FileID = fileID;
                    setFileData.Data = XML_STORE_MAGIC_BYTES;
                    setFileData.SyncExecute();

                    // XML_HEADER_LENGTH / 2 is 4, so the length word lands right after the four
                    // magic bytes; BitConverter writes it in machine byte order and
                    // RetrieveXMLConfig reads it the same way.
                    setFileData.StartByteCount = (XML_HEADER_LENGTH / 2);
                    setFileData.FileID = fileID;
                    setFileData.Data = BitConverter.GetBytes((uint)zippedBytes.Length);
                    setFileData.SyncExecute();

                    // Example: with a 1000-byte maximum and 2500 compressed bytes, writes go to
                    // offsets 8, 1008 and 2008 with sizes 1000, 1000 and 500.
                    for (uint curByte = 0; curByte < zippedBytes.Length; curByte += setFileData.MaximumFileStreamBytes)
                    {
                        long writeSize = setFileData.MaximumFileStreamBytes;
                        if (curByte + setFileData.MaximumFileStreamBytes > zippedBytes.Length)
                        {
                            writeSize = zippedBytes.Length - curByte;
                        }
                        var bytesToWrite = new byte[writeSize];
                        Array.Copy(zippedBytes, curByte, bytesToWrite, 0, writeSize);
                        setFileData.Data = bytesToWrite;
                        // The logged value is the word checksum from CalculateCrc32, which matches
                        // the "Read" log lines written on retrieval for the same chunk boundaries.
                        APILogger.Log("Writing " + curByte + ", CRC: " + CalculateCrc32(new List<byte>(bytesToWrite)));
                        setFileData.FileID = fileID;
                        setFileData.StartByteCount = curByte + XML_HEADER_LENGTH;
                        setFileData.SyncExecute();
                    }
                    Thread.Sleep(100);
                    var qsa = new QuerySystemAttribute(com);
                    qsa.Key = SLICE.AttributeTypes.SystemAttributes.HeaderVersionTime;
                    qsa.SyncExecute();
                    var query = new QueryFileData(com);
                    query.FileID = fileID;
                    query.StartByteCount = 0;
                    // EndByteCount is inclusive, so the range 0 to 3 reads exactly the four magic
                    // bytes.
                    query.EndByteCount = (XML_HEADER_LENGTH / 2) - 1U;
                    query.SyncExecute();
                    if (query.Data[0] != XML_STORE_MAGIC_BYTES[0] ||
                        query.Data[1] != XML_STORE_MAGIC_BYTES[1] ||
                        query.Data[2] != XML_STORE_MAGIC_BYTES[2] ||
                        query.Data[3] != XML_STORE_MAGIC_BYTES[3])
                    {
                        APILogger.Log("magic byte mismatch");
                    }
                    // The local copy is written even when the read-back magic bytes differ, since
                    // the mismatch only produces a log line.
                    StoreXmlConfigPC(data);
                }
            }
            /// <summary>
            /// Header layout: bytes 0 to 3 hold the magic value, bytes 4 to 7 the compressed
            /// length, and the payload starts at this offset.
            /// </summary>
            private static uint XML_HEADER_LENGTH = 8;
            private static byte[] XML_STORE_MAGIC_BYTES = new byte[] { 0xAA, 0x55, 0xA5, 0x5A };
            /// <summary>
            /// A static field of a class nested in a generic type exists once per closed
            /// SLICE6DB_Base&lt;T&gt;, so every attributes object for the same T shares this lock.
            /// </summary>
            private static object _storeXMLConfigLock = new object();

            /// <summary>
            /// Pads an odd-length list with one zero byte, which changes the caller's list, then
            /// folds each 16-bit word through Math_DoCRC16Step starting from 0xFFFF, so the result
            /// fits in 16 bits. Example: 3 bytes become 4 and two words are folded.
            /// </summary>
            private static uint CalculateCrc32(List<byte> data)
            {
                if (data.Count % 2 > 0)
                {
                    data.Add(0x00);
                }
                ushort bcc = 0xffff;
                var bytes = data.ToArray();
                for (var i = 0; i < bytes.Length; i += 2)
                {
                    bcc = RALMEDEX.DASLib.Utility.Utility.Math_DoCRC16Step(BitConverter.ToUInt16(bytes, i), bcc);
                }
                return bcc;
            }

            /// <summary>
            /// Reads the header, checks the magic bytes, reads the compressed length, fetches the
            /// payload in chunks and gunzips it to a string. Any failure is logged, and for the
            /// non-event setup the local copy is returned instead; for the event setup the result
            /// stays empty.
            /// </summary>
            public override string RetrieveXMLConfig(bool EventConfig)
            {
                string result;
                lock (_storeXMLConfigLock)
                {
                    result = "";
                    try
                    {
                        var buffer = new List<byte>();
                        buffer.Clear();
                        var qfd = new QueryFileData(com, 600000);

                        ushort fileID = (EventConfig) ? Convert.ToUInt16(1) : Convert.ToUInt16(0);
                        qfd.FileID = fileID;
                        qfd.StartByteCount = 0;
                        qfd.EndByteCount = (XML_HEADER_LENGTH / 2) - 1U;
                        qfd.SyncExecute();
                        // This return sits inside the try, so a short first reply gives "" without
                        // reaching the local-file fallback in the catch.
                        if (qfd.Data.Length < 4) { return ""; }
                        var magicBytes = BitConverter.ToUInt32(qfd.Data, 0);
                        if (magicBytes != BitConverter.ToUInt32(XML_STORE_MAGIC_BYTES, 0))
                        {
                            throw new System.IO.InvalidDataException("Magic bytes not found");
                        }
                        qfd.FileID = fileID;
                        qfd.StartByteCount = XML_HEADER_LENGTH / 2;
                        qfd.EndByteCount = XML_HEADER_LENGTH - 1;
                        qfd.SyncExecute();
                        uint dataLength = BitConverter.ToUInt32(qfd.Data, 0);
                        // 2^21 = 2,097,152 bytes is the largest payload accepted; a larger length
                        // word throws and goes to the fallback.
                        if (Math.Pow(2, 21) < dataLength)
                        {
                            throw new System.IO.InvalidDataException("data length is greater than store size");
                        }
                        // Same chunking as the store: for 2500 bytes with a 1000-byte maximum, the
                        // inclusive ranges 8 to 1007, 1008 to 2007 and 2008 to 2507 are read.
                        for (uint i = 0; i < dataLength; i += qfd.MaximumFileStreamBytes)
                        {
                            var size = qfd.MaximumFileStreamBytes;
                            if (i + qfd.MaximumFileStreamBytes > dataLength)
                            {
                                size = dataLength - i;
                            }
                            qfd.StartByteCount = XML_HEADER_LENGTH + i;
                            qfd.EndByteCount = (XML_HEADER_LENGTH - 1) + (i + size);
                            qfd.FileID = fileID;
                            qfd.SyncExecute();
                            APILogger.Log("Read " + i + " CRC: " + CalculateCrc32(new List<byte>(qfd.Data)));
                            // Chunks are read in ascending order, so inserting at i always places
                            // each chunk at the current end of the buffer.
                            buffer.InsertRange((int)i, qfd.Data);
                        }
                        // A stored length of zero leaves the buffer empty and is treated as a
                        // failure, which sends the non-event setup to the local copy.
                        if (buffer.Count < 1)
                        {
                            throw new Exception("Attributes are empty");
                        }
                        // Decompression copies through a 4096-byte buffer until Read returns 0.
                        var outdata = new byte[4096];
                        using (var tempInputStream = new MemoryStream(buffer.ToArray()))
                        using (var inputStream = new GZipStream(tempInputStream, CompressionMode.Decompress))
                        using (var outputStream = new MemoryStream(result.Length * 10))
                        {
                            try
                            {

                                var read = inputStream.Read(outdata, 0, outdata.Length);
                                while (read > 0)
                                {
                                    outputStream.Write(outdata, 0, read);
                                    read = inputStream.Read(outdata, 0, outdata.Length);
                                }
                                inputStream.Close();
                                result = Encoding.UTF8.GetString(outputStream.ToArray());
                            }
                            catch (InvalidDataException)
                            {
                                // When the payload is not valid gzip, the raw bytes are tried as
                                // plain UTF-8 text and kept only if they contain "xml"; otherwise
                                // the thrown exception reaches the outer catch.
                                result = Encoding.UTF8.GetString(buffer.ToArray());
                                if (!result.Contains("xml"))
                                {
                                    result = "";
                                    throw new Exception("Invalid data");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {                        
                        APILogger.Log("failed to retrieve xml config - EventConfig: ", EventConfig.ToString(), " error: ", ex);
                        if (!EventConfig)
                        {
                            result = RetrieveXmlConfigPC();
                        }
                    }
                    // Logging the formatted XML is kept from affecting the result: any error from
                    // PrettyPrint or the logger is ignored.
                    try
                    {
                        APILogger.Log(com.SerialNumber, "XML Config\n", PrettyPrint(result));
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }
                }
                return result;
            }

            /// <summary>
            /// Replaces &lt;serial&gt;_config.xml in the folder of the executing assembly; errors
            /// are logged and swallowed, so a failed local write never fails StoreXMLConfig.
            /// </summary>
            private void StoreXmlConfigPC(string data)
            {
                try
                {
                    var executablePath = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    var dataPath = Path.Combine(executablePath.Directory.FullName, String.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(dataPath))
                    {
                        File.Delete(dataPath);
                    }
                    using (StreamWriter sw = File.CreateText(dataPath))
                    {
                        sw.Write(data);
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log(ex);
                }
            }
            /// <summary>
            /// Returns the file written by StoreXmlConfigPC, or "" when it is missing or cannot be
            /// read.
            /// </summary>
            private string RetrieveXmlConfigPC()
            {
                try
                {
                    var executablePath = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    var dataPath = Path.Combine(executablePath.Directory.FullName, String.Format("{0}_config.xml", com.SerialNumber));
                    if (File.Exists(dataPath))
                    {
                        return File.ReadAllText(dataPath);
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log(ex);
                }
                return "";
            }

            /// <summary>
            /// Tries the event setup first and falls back to the regular setup when that is empty
            /// or throws; eventNum appears only in log lines and progress is not used. The nested
            /// RetrieveXMLConfig call takes the same lock again, which works because Monitor locks
            /// are re-entrant on the same thread.
            /// </summary>
            public override string RetrieveEventXMLConfig(int eventNum, QueryDownloadProgress progress)
            {
                lock (_storeXMLConfigLock)
                {
                    var data = string.Empty;
                    try
                    {
                        data = RetrieveXMLConfig(true);
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("failed to retrieve event xml config for event ", eventNum, ex);
                    }

                    if (string.IsNullOrEmpty(data))
                    {
                        APILogger.Log("failed to retrieve event xml config (it was empty) for event ",eventNum);
                        data = RetrieveXMLConfig(false);
                    }
                    return data;
                }
            }
        }
        /// <summary>
        /// Builds one AnalogInputDASChannel per reported channel; both IEPE module types give
        /// IEPE-only channels, and every other type gets full and quarter Wheatstone bridge
        /// support.
        /// </summary>
        protected override DASModule MakeConfigModuleFromInfoModule(InfoResult.Module infoModule)
        {
            var module = new DASModule(infoModule.ModuleArrayIndex, this);
            module.Channels = new AnalogInputDASChannel[infoModule.NumberOfChannels];
            for (int j = 0; j < infoModule.NumberOfChannels; j++)
            {
                var channel = new AnalogInputDASChannel(module, j);
                if (infoModule.TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE || infoModule.TypeOfModule == InfoResult.Module.ModuleType.SliceIEPE2High)
                {
                    channel.IEPEChannel = true;
                    channel.SupportedBridges = new DAS.Concepts.Test.Module.Channel.Sensor.BridgeType[] { DAS.Concepts.Test.Module.Channel.Sensor.BridgeType.IEPESensor };
                }
                else
                {
                    channel.IEPEChannel = false;
                    channel.SupportedBridges = new DAS.Concepts.Test.Module.Channel.Sensor.BridgeType[] { BridgeType.FullWheatstoneBridge, BridgeType.QuarterBridge };
                }
                module.Channels[j] = channel;
            }
            return module;
        }
        #region fields

        /// <summary>
        /// Filled by InitMinProto and then shared with the base class through MinimumProtocols.
        /// </summary>
        private readonly Dictionary<Commands, byte> SLICE6DB_MinimumProtocols = new Dictionary<Commands, byte>();

        #endregion

        #region constructors

        public SLICE6DB_Base() : base() { }

        #endregion

        /// <summary>
        /// Each call creates a new attributes object, but all of them share the static lock and
        /// header constants.
        /// </summary>
        protected override Slice<T>.ConfigAttributes GetConfigAttributes(RALMEDEX.DASLib.Communication.ICommunication com)
        {
            return new SLICE6DB_Base<T>.SLICE6ConfigAttributes(com);
        }

        protected override SLICE.QueryEventDataBase GetQueryEventData()
        {            
            return new QueryEventData_SLICE6DB(this);
        }

        /// <summary>
        /// Sends one voltage-insertion query for all flagged channels and copies measured and
        /// expected gains into results at the same positions as ChannelActions, so results must be
        /// at least as long as ChannelActions. When the command is unsupported or the query throws,
        /// flagged entries get null gains; unflagged entries are never touched, and nothing is sent
        /// when no entry is flagged.
        /// </summary>
        protected override void PerformVoltageInsertionCheck(DiagnosticsActions[] ChannelActions, Slice<T>.SliceServiceAsyncInfo info, ref DiagnosticsResult[] results)
        {
            if (IsCommandSupported(Commands.QueryVoltageInsertionResult))
            {
                var numberToPerform = ChannelActions.Count(a => a.PerformVoltageInsertCheck);
                if (numberToPerform == 0) { return; }
                var qvi = new QueryVoltageInsertaionResult_SLICE2(this);
                qvi.DeviceID = 0;
                // Channel numbers are packed in ChannelActions order. Example: flags on entries 1
                // and 3 for channels 1 and 3 give the list [1, 3], so reply index 0 goes to
                // results[1] and index 1 to results[3].
                var voltageArray = new byte[numberToPerform];
                var index =0;
                for (int j = 0; j < ChannelActions.Length; j++)
                {
                    if (ChannelActions[j].PerformVoltageInsertCheck)
                    {
                        voltageArray[index] = (byte)ChannelActions[j].DASChannelNumber;
                        index++;
                    }
                }

                qvi.StackChannelList = voltageArray;
                try
                {
                    qvi.SyncExecute();
                    // Reply arrays are indexed by position in the packed list, so repeating the
                    // same walk pairs each reply value with its results entry.
                    index =0;
                    for (int j = 0; j < ChannelActions.Length; j++)
                    {
                        if (ChannelActions[j].PerformVoltageInsertCheck)
                        {
                            results[j].MeasuredGain = qvi.ActualGain[index];
                            results[j].TargetGain = qvi.ExpectedGain[index];
                            index++;
                        }
                    }

                }
                catch (Exception ex)
                {
                    APILogger.Log("Failed to perform voltageinsertion check", ex);
                    for (int j = 0; j < ChannelActions.Length; j++)
                    {
                        if (ChannelActions[j].PerformVoltageInsertCheck)
                        {
                            results[j].MeasuredGain = null;
                            results[j].TargetGain = null;
                        }
                    }
                }

            }
            else
            {
                if (ChannelActions.Count(a => a.PerformVoltageInsertCheck) == 0) { return; }
                for (int j = 0; j < ChannelActions.Length; j++)
                {
                    if (ChannelActions[j].PerformVoltageInsertCheck)
                    {
                        results[j].MeasuredGain = null;
                        results[j].TargetGain = null;
                    }
                }
            }
        }

        /// <summary>
        /// The 20000 Hz filter cap and 400000 Hz sample cap are fixed for this product, and
        /// MaxSampleRate returns the latter.
        /// </summary>
        protected override UInt32 MaxAAFilterRateHz
        {
            get { return 20000; }
        }

        protected override UInt32 MaxSampleRateHz
        {
            get { return 400000; }
        }

        public override UInt32 MaxSampleRate()
        {
            return MaxSampleRateHz;
        }


    }


    /// <summary>
    /// Each reply is handled by WholePackage and then WholePackagePost, which share _data,
    /// FirstSample and the carry-over buffer held on the recorder.
    /// </summary>
    public class QueryEventData_SLICE6DB : SLICE.QueryEventDataBase
    {

        public override ulong FirstSample  // the sample # of the first sample downloaded
        {
            get
            {
                return base.FirstSample;
            }
            set
            {
                base.FirstSample = value;
            }
        }

        public override ulong LastSample   // the sample # of the last sample downloaded
        {
            get
            {
                return base.LastSample;
            }
            set
            {
                base.LastSample = value;
            }
        }

        public QueryEventData_SLICE6DB(ICommunication sock)
            : base(sock)
        {
            // Per-packet command logging is turned off for download traffic; the other constructor
            // does the same.
            LogCommands = false;
        }

        public QueryEventData_SLICE6DB(ICommunication sock, int TimeoutMillisec)
            : base(sock, TimeoutMillisec)
        {
            LogCommands = false;
        }

        private ulong GetRequestedStartSpot()
        {
            // Start alignment and leftover carrying work for every Ethernet recorder of the SLICE2
            // family, which keeps both. The pop and start lookups throw for any other recorder,
            // while the push is silently skipped.
            var s6 = recorder as SLICE2_Base<EthernetConnection>;
            if (s6 != null)
            {
                var what = s6.WhatToDownload as WhatToDownloadSlice2;
                return what.RequestedStartSpot;
            }
            throw new System.NotSupportedException("GetRequestedStartSport not supported for " + recorder.ConnectString);
        }

        /// <summary>
        /// Unlike the start and pop lookups, this does nothing for a recorder of any other type, so
        /// carry-over values are simply dropped there.
        /// </summary>
        private void PushLeftOverData(ushort[] daters)
        {
            var s6 = recorder as SLICE2_Base<EthernetConnection>;
            if (s6 != null)
            {
                s6.PushLeftOverData(daters);
            }
        }
        /// <summary>
        /// On a failed status every channel gets an empty array; on success each channel is trimmed
        /// and decoded by GetChannelData. GetRequestedStartSpot is then called even for a failed
        /// reply, so it throws for a recorder that is not an Ethernet SLICE2 one.
        /// </summary>
        protected override CommandReceiveAction WholePackagePost()
        {
            CommandStatus retval = CommandStatus.Success;
            if (response.Status != CommandPacketBase.CommandStatus.Success)
            {
                int statusIdx = (int)response.Status;
                APILogger.LogString("QueryEventData.WholePackagePost: reporting failure, status==" + CommandPacketBase.StatusLabels[statusIdx]
                                    + " (0x" + statusIdx.ToString("X") + ")");
                retval = CommandStatus.ErrorInCommunications;
            }
            var report = new SLICE.QueryEventDataReport(retval, UserCallbackData);
            report.data = new Int16[_channelsDownloaded][];
            for (int i = 0; i < _channelsDownloaded; ++i)
            {
                // A failed reply brought no samples, so nothing is decoded for it.
                report.data[i] = new Int16[0];
                if (retval == CommandStatus.Success)
                    GetChannelData(i, out report.data[i]);
            }

            //save off any data to the SLICE6 obj so we can pull it from there
            var requestedStartSpot = GetRequestedStartSpot();
            // Runs only when this packet reaches the requested start, and only for a good reply.
            // The values after the last complete scan are saved on the recorder and prepended to
            // the next packet.
            if (retval == CommandStatus.Success && FirstSample + (ulong)_data.Length >= requestedStartSpot)
            {
                // The start was already passed before this reply, so nothing is skipped and only
                // the tail after whole scans is kept. Example: 10 values and 3 channels give 3
                // whole scans and one leftover value, _data[9].
                if (FirstSample > requestedStartSpot)
                {
                    var overFlow = Convert.ToInt32(Math.Truncate((double)_data.Length/ChannelsDownloaded));
                    var leftOverData = new ushort[_data.Length - (overFlow * ChannelsDownloaded)];
                    for (int i = 0; i < leftOverData.Length; i++)
                    {
                        leftOverData[i] = _data[i + overFlow * ChannelsDownloaded];
                    }
                    PushLeftOverData(leftOverData);
                }
                else
                {
                    // Otherwise the first requestedStartSpot - FirstSample values are dropped
                    // before counting scans. Example: 10 values, 3 channels and a start 2 past
                    // FirstSample give (10 - 2) / 3 = 2 scans and leftover values _data[8] and
                    // _data[9].
                    var wasteCount = Convert.ToInt32(requestedStartSpot - FirstSample);
                    var overFlow = Convert.ToInt32(Math.Truncate(((double)_data.Length - wasteCount)/ChannelsDownloaded));
                    var leftOverData = new ushort[_data.Length - wasteCount - (overFlow * ChannelsDownloaded)];
                    for (int i = 0; i < leftOverData.Length; i++)
                    {
                        leftOverData[i] = _data[i + wasteCount + (overFlow * ChannelsDownloaded)];
                    }
                    PushLeftOverData(leftOverData);
                }
            }
            APILogger.Log(string.Format("Unit: {0}\n\tStartSample: {1}, EndSample: {2}",recorder.SerialNumber,FirstSample,LastSample));
            return UserCallback(report);
        }

        /// <summary>
        /// Throws for a recorder of any other type, so WholePackage fails there before decoding
        /// anything.
        /// </summary>
        private ushort[] PopLeftOverData()
        {
            var s6 = recorder as SLICE2_Base<EthernetConnection>;
            if (s6 != null)
            {
                return s6.PopLeftOverData();
            }
            throw new System.NotSupportedException("PopLeftOverData not supported for " + recorder.ConnectString);
        }

        /// <summary>
        /// Builds _data as the popped carry-over followed by the new values, while
        /// _samplesDownloaded counts only the new ones. A failed status returns before _data is
        /// touched.
        /// </summary>
        protected override CommandReceiveAction WholePackage()
        {
            if (response.Status != CommandPacketBase.CommandStatus.Success)
                return CommandReceiveAction.CommandPacketCompleted;

            // Parameter length is in bytes, so integer division gives the number of whole 16-bit
            // values and drops an odd trailing byte.
            _samplesDownloaded = (ulong)response.Parameter.Length / 2;            
            var leftOverData = PopLeftOverData();
            _data = new UInt16[_samplesDownloaded + (ulong)leftOverData.Length];
            // Putting the carry-over first keeps the previous partial scan directly in front of
            // the values that complete it.
            leftOverData.CopyTo(_data,0);
            for (int i = 0; i < (int)_samplesDownloaded; ++i)
                response.GetParameter<UInt16>(i * 2, ref _data[i+leftOverData.Length]);

            return CommandReceiveAction.CommandPacketCompleted;
        }

        /// <summary>
        /// Override based on SLICE 6 needing to ignore data taken before the first
        /// sample requested in the configureed waveform capture event.
        /// </summary>
        public override void GetChannelData(int channel, out Int16[] signedADC)
        {
            if (channel < 0 || channel >= _channelsDownloaded)
                throw new ApplicationException("QueryEventData.GetChannelData: Data requested on a channel that wasn't downloaded.");
            // If this whole buffer ends before the requested start, or right at it, the channel
            // gets an empty array.
            if ((ulong)(_data.Length + (long)FirstSample) <= GetRequestedStartSpot())
            {
                signedADC = new Int16[0];
                return;
            }
            // Skips requestedStartSpot - FirstSample leading values when the start lies inside
            // this buffer, and none when the buffer begins at or after it.
            int numberOfGarbageScans = 0;
            var requestedStartSpot = GetRequestedStartSpot();
            if (requestedStartSpot > FirstSample)
            {
                numberOfGarbageScans = Convert.ToInt32(requestedStartSpot - FirstSample);
            }
            var bits = new List<short>(1024);
            ushort val;
            // Only whole scans are decoded; trailing values of a partial scan are left for the
            // carry-over. Example: 10 values, 2 skipped and 3 channels give 2 samples per channel.
            var samplesDownloadedCount = Convert.ToInt32(Math.Truncate((double)(_data.Length-numberOfGarbageScans) / _channelsDownloaded));
            // The early return above ensures _data.Length exceeds the skip whenever the skip is
            // non-zero; with no skip, the assert fails only for an empty buffer.
            System.Diagnostics.Trace.Assert(_data.Length > numberOfGarbageScans, string.Format("data length: {0} is less than offset: {1}", _data.Length, numberOfGarbageScans));
            for (int i = 0; i < samplesDownloadedCount; ++i)
            {
                //need to swap the HI and LO byte of this 2-byte ADC value
                //also need to flip the sign!
                val = _data[i * _channelsDownloaded + channel + numberOfGarbageScans];
                // Swaps the two bytes, then adds 0x8000 and keeps the low 16 bits, turning offset
                // binary into signed. Example: raw 0x0080 swaps to 0x8000 and becomes 0, while raw
                // 0x0000 becomes -32768.
                bits.Add((Int16)((((val & 0x00FF) << 8) | ((val & 0xFF00) >> 8))+ 0x8000));
            }
            signedADC = bits.ToArray();
        }

        /// <summary>
        /// Copies _samplesDownloaded values starting at index; index plus that count must not
        /// exceed _data.Length, which includes the carry-over, or the loop throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override void GetRawIndexedData(int index, out UInt16[] data)
        {
            data = new UInt16[_samplesDownloaded];
            for (int i = 0; i < data.Length; ++i)
                data[i] = _data[i + index];
            
        }
    }

}
