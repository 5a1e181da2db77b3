namespace RALMEDEX.DASLib.Service
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using System.Xml;
    using RALMEDEX.DAS.Concepts.Test.Module;
    using RALMEDEX.DASLib.Command;
    using RALMEDEX.DASLib.Command.SLICE;
    using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
    using RALMEDEX.DASLib.Communication;
    using RALMEDEX.DASLib.Connection;
    using RALMEDEX.DASLib.DASResource;
    using RALMEDEX.Utilities.Logging;

	/// <summary>
	/// <para>holds services relating to the SLICE configuration attributes for communicating with a recorder</para>
	/// </summary>
    public partial class Slice<T> : Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime, IArmStatus, IDownload, IInformation, IComparable<IDASCommunication>, IDisposable, IAutoArmStatus, IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions, ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions
        where T : IConnection, new()
    {
        protected partial class ConfigAttributes
        {
            /// <summary>
            /// This method sets all configuration back to defaults then reapplies all config already applied
            /// that is non-default.  This is useful for clearing knowledge of any channel mappings.
            /// </summary>
            public virtual void PurgeStaleData(IDASCommunication das)
            {
                new SetArmAttributesToDefaults(this.com).SyncExecute();
                
                // There is one slot for every configured channel. Each module fills three
                // consecutive slots starting at its module index times 3, so the channel count has
                // to be at least three times the highest module index plus three, or the writes
                // overflow the array.
                ushort[] attributesToSet = new ushort[das.ConfigData.NumberOfChannels()];
                foreach (InfoResult.Module theModule in das.DASInfo.Modules)
                {
                    if (theModule.TypeOfModule == InfoResult.Module.ModuleType.SLICEIEPE)
                    {
                        // Device IDs are 1-based, while ModuleArrayIndex is 0-based.
                        var modTeds = new QuerySystemAttribute_IEPE(this.com) { DeviceID = (byte)(theModule.ModuleArrayIndex + 1) };
                        modTeds.Key = SystemAttributes_IEPE.TEDSHighLow;
                        modTeds.SyncExecute();
                        // The three slots hold, in this order: high/low, rising/falling edge, and
                        // high threshold.
                        attributesToSet[theModule.ModuleArrayIndex * 3] = (UInt16) modTeds.Value;
                        modTeds.Key = SystemAttributes_IEPE.TEDSEdgeRisingFalling;
                        modTeds.SyncExecute();
                        attributesToSet[(theModule.ModuleArrayIndex * 3) + 1] = (UInt16)modTeds.Value;
                        modTeds.Key = SystemAttributes_IEPE.TEDSHighThreshold;
                        modTeds.SyncExecute();
                        attributesToSet[(theModule.ModuleArrayIndex * 3) + 2] = (UInt16)modTeds.Value;
                    }
                    else
                    {
                        var modTeds = new QuerySystemAttribute_Bridge(this.com) { DeviceID = (byte)(theModule.ModuleArrayIndex + 1) };
                        modTeds.Key = SystemAttributes_Bridge.TEDSHighLow;
                        modTeds.SyncExecute();
                        attributesToSet[theModule.ModuleArrayIndex * 3] = (UInt16)modTeds.Value;
                        modTeds.Key = SystemAttributes_Bridge.TEDSEdgeRisingFalling;
                        modTeds.SyncExecute();
                        attributesToSet[(theModule.ModuleArrayIndex * 3) + 1] = (UInt16)modTeds.Value;
                        modTeds.Key = SystemAttributes_Bridge.TEDSHighThreshold;
                        modTeds.SyncExecute();
                        attributesToSet[(theModule.ModuleArrayIndex * 3) + 2] = (UInt16)modTeds.Value;
                    }
                }

                var setTedsOptimize = new SetArmAttribute(this.com);
                // The whole array is sent as a single attribute, so any slots that no module
                // filled are sent as 0.
                setTedsOptimize.SetValue(ArmAndEventAttributes.ARM_RECORDERTEDSOPTIMIZE, attributesToSet, true);
                setTedsOptimize.SyncExecute();
            }
            
			/// <summary>
			/// Private method for setting arm and / or event attributes
			/// </summary>
			/// <param name="key">the attribute key</param>
			/// <param name="value">the attribute value</param>
			/// <param name="ShouldOverwrite">whether we should overwrite any existing attribute or not</param>
            private void SetArmAttribute(ArmAndEventAttributes key, object value, bool ShouldOverwrite)
            {
                var cmd = new SetArmAttribute(this.com);
                cmd.SetValue(key, value, ShouldOverwrite);
                cmd.SyncExecute();
            }

            /// <summary>
            /// Public method for setting arm and event attributes of type RecordingMode
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void SetArmAttribute(ArmAndEventAttributes key, RecordingMode value)
            {
                // RecordingMode is sent as a single byte, which is why the matching getter expects
                // UInt8.
                this.SetArmAttribute(key, (byte)value, true);
            }

            /// <summary>
            /// Public method for setting arm and event attributes of type unsigned 32-bit integer
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void SetArmAttribute(ArmAndEventAttributes key, UInt32 value)
            {
                this.SetArmAttribute(key, value, true);
            }

            /// <summary>
            /// Public method for setting arm and event attributes of type float
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void SetArmAttribute(ArmAndEventAttributes key, float value)
            {
                this.SetArmAttribute(key, value, true);
            }

            /// <summary>
            /// Public method for setting arm and event attributes of type string
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void SetArmAttribute(ArmAndEventAttributes key, string value)
            {
                var cmd = new SetArmAttribute(this.com);
                // Strings are stored as UTF-8 bytes. The string getter expects BinaryData and
                // decodes it as UTF-8.
                byte[] valueBytes = Encoding.UTF8.GetBytes(value);
                cmd.SetValue(key, valueBytes, true);
                cmd.SyncExecute();
            }

            /// <summary>
            /// Public method for setting arm and event attributes of type unsigned 64-bit integer
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void SetArmAttribute(ArmAndEventAttributes key, UInt64 value)
            {
                this.SetArmAttribute(key, value, true);
            }

            /// <summary>
            /// Public method for getting arm and event attributes of type RecordingMode
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void GetArmAttribute(ArmAndEventAttributes key, out RecordingMode value)
            {
                var cmd = new QueryArmAttribute(this.com);
                cmd.Key = key;
                cmd.SyncExecute();
                
                // Each getter checks the stored data type before casting, and throws if it does
                // not match instead of converting the value.
                if (cmd.DataType != AttributeDataTypes.UInt8)
                {
                    throw new System.Exception("ConfigurationService.GetArmAttribute.RecordingMode: Found type " + cmd.DataType.ToString());
                }

                value = (RecordingMode)cmd.Value;
            }

            /// <summary>
            /// Public method for getting arm and event attributes of type unsigned 32-bit integer
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void GetArmAttribute(ArmAndEventAttributes key, out uint value)
            {
                var cmd = new QueryArmAttribute(this.com);
                cmd.Key = key;
                cmd.SyncExecute();

                if (cmd.DataType != AttributeDataTypes.UInt32)
                {
                    throw new System.Exception("ConfigurationService.GetArmAttribute.UInt32: Found type " + cmd.DataType.ToString());
                }

                value = (UInt32)cmd.Value;
            }

            /// <summary>
            /// Public method for getting arm and event attributes of type float
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void GetArmAttribute(ArmAndEventAttributes key, out float value)
            {
                var cmd = new QueryArmAttribute(this.com);
                cmd.Key = key;
                cmd.SyncExecute();

                if (cmd.DataType != AttributeDataTypes.Float32)
                {
                    throw new System.Exception("ConfigurationService.GetArmAttribute.float: Found type " + cmd.DataType.ToString());
                }

                value = (float)cmd.Value;
            }

            /// <summary>
            /// Public method for getting arm and event attributes of type string
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void GetArmAttribute(ArmAndEventAttributes key, out string value)
            {
                var cmd = new QueryArmAttribute(this.com);
                cmd.Key = key;
                cmd.SyncExecute();

                if (cmd.DataType != AttributeDataTypes.BinaryData)
                {
                    throw new System.Exception("ConfigurationService.GetArmAttribute.string: Found type " + cmd.DataType.ToString());
                }

                // A null byte[] reaching GetString would throw an ArgumentNullException.
                byte[] data = cmd.Value as byte[];
                value = Encoding.UTF8.GetString(data);
            }

            /// <summary>
            /// Public method for getting arm and event attributes of type unsigned 64-bit integer
            /// </summary>
            /// <param name="key">the attribute key</param>
            /// <param name="value">the attribute value</param>
            public void GetArmAttribute(ArmAndEventAttributes key, out UInt64 value)
            {
                var cmd = new QueryArmAttribute(this.com);
                cmd.Key = key;
                cmd.SyncExecute();

                if (cmd.DataType != AttributeDataTypes.UInt64)
                {
                    throw new System.Exception("ConfigurationService.GetArmAttribute.UInt64: Found type " + cmd.DataType.ToString());
                }

                value = (UInt64)cmd.Value;
            }

			/// <summary>
			/// Public method for storing a string (compressed) as an attribute or event
			/// </summary>
            /// <param name="data">the string to be stored</param>
            /// <param name="fileStore">define whether we are storing to a file or event config</param>
            public virtual void StoreXMLConfig(string data, FileStore fileStore)
            {
                // Null or empty data returns before anything is written, so the existing chunk
                // attributes and the listing stay as they were.
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                // serialize the data to a memory stream
                byte[] bufferArray = null;
                using (MemoryStream memStream = new MemoryStream())
                {
                    using (GZipStream gzipCompress = new GZipStream(memStream, CompressionMode.Compress, false))
                    {
                        byte[] serialized = Encoding.UTF8.GetBytes(data);
                        gzipCompress.Write(serialized, 0, serialized.Length);
                        gzipCompress.Flush();
                        // The gzip stream has to be closed before memStream.ToArray(). Only then
                        // is the gzip trailer written, and without it the stored data would be
                        // truncated and fail to decompress. Because leaveOpen is false, closing it
                        // also closes memStream, but ToArray still works on a closed MemoryStream.
                        gzipCompress.Close();

                        bufferArray = memStream.ToArray();
                    }
                }                       

                // The compressed blob is cut into 500-byte chunks, rounding up. For example, 1234
                // bytes gives 2 full chunks plus a remainder, so 3 chunks.
                int numberOfBuffers = bufferArray.Length / 500;
                if (bufferArray.Length % 500 != 0)
                {
                    numberOfBuffers++;
                }

                for (int i = 0; i < numberOfBuffers; i++)
                {
                    // Every chunk is 500 bytes except possibly the last, which holds the
                    // remainder. For example, 1234 bytes splits into chunks of 500, 500 and 234.
                    int length = bufferArray.Length - (i * 500);
                    if (length > 500)
                    {
                        length = 500;
                    }

                    byte[] temp = new byte[length];
                    System.Array.Copy(bufferArray, i * 500, temp, 0, length);

                    // send data
                    var sendData = new SetArmAttribute(this.com);
                    // Chunk i is written to attribute 3000 + i, so the chunks sit in consecutive
                    // attributes starting at 3000. The readers rebuild the blob by visiting the
                    // keys in the order they are listed.
                    ArmAndEventAttributes attribute = (ArmAndEventAttributes)(3000 + i);
                    sendData.SetValue(attribute, temp, AttributeDataTypes.BinaryData, true);
                    sendData.SyncExecute();
                }

                // An empty culture name gives the invariant culture. The keys are therefore
                // written without culture-specific formatting, and the readers parse them back
                // with the same culture.
                CultureInfo usCulture = new CultureInfo("");
                // The listing is a comma-separated list of chunk keys, for example
                // "3000,3001,3002" for three chunks. It is written after all the chunks, so it
                // only names attributes that have already been sent.
                var attributes = new StringBuilder(3000.ToString(usCulture), 500);
                for (int i = 1; i < numberOfBuffers; i++)
                {
                    attributes.Append("," + (3000 + i).ToString(usCulture));
                }

                // save attribute listing
                var sendList = new SetArmAttribute(this.com);
                // The listing is stored under ARM_SUBJECTID, and both RetrieveXMLConfig and
                // RetrieveEventXMLConfig read it back from that key. If the key changes here, it
                // must change in the readers too.
                ArmAndEventAttributes attribute2 = ArmAndEventAttributes.ARM_SUBJECTID;
                sendList.SetValue(attribute2, attributes.ToString(), AttributeDataTypes.String, true);
                sendList.SyncExecute();
            }

            /// <summary>
            /// Public method for storing a string (compressed) as an attribute or event
            /// </summary>
            /// <param name="data">the string to be stored</param>
            /// <param name="info">contains progress information for stepping the progress bar</param>
            /// <param name="ProgressSteps">the full range of progress steps</param>
            /// <param name="EventConfig">define whether we are storing to a file or event config</param>
            public virtual void StoreXMLConfig(string data, SliceServiceAsyncInfo info, double ProgressSteps, bool EventConfig)
            {
                // The info and ProgressSteps arguments are accepted but not used by this overload.
                this.StoreXMLConfig(data, EventConfig ? FileStore.EventConfig : FileStore.FileConfig);
            }

            /// <summary>
            /// Public method for retrieving a stored, compressed string from the arm
            /// </summary>
            /// <param name="filestore">determines whether the file is a config or an event config</param>
            /// <param name="das">the current dasconnection</param>
            public virtual string RetrieveXMLConfig(FileStore filestore, IDASCommunication das)
            {
                const int ArrayStepSize = 4096;

                var retrieveList = new QueryArmAttribute(this.com);
                ArmAndEventAttributes attribute = ArmAndEventAttributes.ARM_SUBJECTID;
                retrieveList.Key = attribute;
                retrieveList.SyncExecute();

                string configListing = retrieveList.Value as string;
                // A missing or empty listing means no config has been stored, so the method throws
                // rather than returning an empty string.
                if (string.IsNullOrEmpty(configListing))
                {
                    throw new Exception(Strings.Slice_RetrieveAttributes_Err2);
                }

                CultureInfo usCulture = new CultureInfo("");
                string[] listOfAttributes = configListing.Split(new char[] { ',' });
                var attributeList = new List<ushort>();
                foreach (string attributeKey in listOfAttributes)
                {
                    ushort key;
                    // Any key that is not a valid ushort makes the whole retrieval throw, even if
                    // the other keys are fine.
                    if (!ushort.TryParse(attributeKey, NumberStyles.Integer, usCulture, out key))
                    {
                        throw new Exception(Strings.Slice_RetrieveAttributes_Err3);
                    }

                    attributeList.Add(key);
                }

                // Now that we have the list of attributes, lets collect the attributes...
                var storage = new List<byte>(128 * 1024);
                foreach (ushort key in attributeList)
                {
                    // Command logging is switched off only for the chunk reads, so that the binary
                    // payload of each chunk is kept out of the log. The listing query above is
                    // still logged.
                    retrieveList.LogCommands = false;

                    retrieveList.Key = (ArmAndEventAttributes)key;
                    retrieveList.SyncExecute();

                    // A chunk may come back as a String or as BinaryData, and both are appended as
                    // raw bytes in listing order. Any other data type throws, because the blob
                    // could not be rebuilt from it.
                    if (retrieveList.DataType == AttributeDataTypes.String)
                    {
                        storage.AddRange(Encoding.UTF8.GetBytes(retrieveList.Value as string));
                    }
                    else if (retrieveList.DataType == AttributeDataTypes.BinaryData)
                    {
                        byte[] rdata = retrieveList.Value as byte[];
                        storage.AddRange(rdata);
                    }
                    else
                    {
                        throw new System.Exception(string.Format("RetrieveXMLConfig: Unknown datatype {0}",retrieveList.DataType.ToString()));
                    }
                }
                
                // If every listed attribute came back empty, there is nothing to decompress, so
                // the method throws.
                if (storage.Count < 1)
                {
                    throw new Exception(DASResource.Strings.Slice_RetrieveAttributes_Err4);
                }

                // See if it is compressed
                string stringData = string.Empty;
                byte[] blob = new byte[ArrayStepSize];
                using (MemoryStream memStream = new MemoryStream(storage.ToArray()))
                {
                    using (GZipStream gzipCompress = new GZipStream(memStream, CompressionMode.Decompress, false))
                    {
                        // stringData is still empty at this point, so the initial capacity is 0
                        // and the stream grows as it is written.
                        using (MemoryStream tempMem = new MemoryStream(stringData.Length * 10))
                        {
                            try
                            {
                                // First stream out the decompressed bytes
                                int numberofbytes = gzipCompress.Read(blob, 0, blob.Length);
                                // Read returns 0 only at the end of the decompressed data. The
                                // loop copies the output in blocks of up to ArrayStepSize (4096)
                                // bytes.
                                while (numberofbytes > 0)
                                {
                                    tempMem.Write(blob, 0, numberofbytes);
                                    numberofbytes = gzipCompress.Read(blob, 0, blob.Length);
                                }

                                gzipCompress.Close();

                                // Now convert them into a string so we can cast it
                                stringData = Encoding.UTF8.GetString(tempMem.ToArray());
                            }
                            catch (InvalidDataException)
                            {
                                // Not compressed... so return the string
                                stringData = Encoding.UTF8.GetString(storage.ToArray());
                            }
                        }
                    }
                }

                try
                {
                    // PrettyPrint returns an empty string when the text is not XML. Any exception
                    // from logging is swallowed so that it never interrupts the retrieval.
                    APILogger.Log(this.com.SerialNumber, "XML Config\n", PrettyPrint(stringData));
                }
                catch (Exception)
                {
                    /* do not log the xml ever bring down the connection !! */
                }

                return stringData;
            }

            /// <summary>
            /// Public method for retrieving a stored, compressed string from the arm
            /// </summary>
            /// <param name="EventConfig">determines whether the file is a config or an event config</param>
            public virtual string RetrieveXMLConfig(bool EventConfig)
            {
                // This overload passes this.com cast with "as". The called overload does not read
                // that argument.
                return this.RetrieveXMLConfig(EventConfig ? FileStore.EventConfig : FileStore.FileConfig, this.com as IDASCommunication);
            }

            /// <summary>
            /// Public method for pretty-lining XML for logs
            /// </summary>
            /// <param name="XML">data to be made pretty</param>
            /// <returns>pretty data</returns>
            public static string PrettyPrint(string XML)
            {
                string result = string.Empty;

                using (MemoryStream ms = new MemoryStream())
                {
                    // The writer uses UTF-16. When reading back, the StreamReader finds the
                    // byte-order mark the writer emits and decodes the text correctly.
                    XmlTextWriter xtw = new XmlTextWriter(ms, Encoding.Unicode);
                    XmlDocument doc = new XmlDocument();

                    try
                    {
                        doc.LoadXml(XML);
                        xtw.Formatting = Formatting.Indented;
                        doc.WriteContentTo(xtw);
                        xtw.Flush();
                        ms.Flush();
                        // The stream has to be rewound after flushing, otherwise ReadToEnd would
                        // start at the end and return nothing.
                        ms.Position = 0;

                        using (StreamReader sr = new StreamReader(ms))
                        {
                            result = sr.ReadToEnd();
                        }
                    }
                    catch (XmlException)
                    {
                    }

                    ms.Close();
                    xtw.Close();
                }

                return result;
            }

            /// <summary>
            /// Gets the xml configuration used by the specified event
            /// </summary>
            /// <param name="eventNum">The event number that the xml configuration refers to.</param>
            /// <param name="progress">delegate to display progress.</param>
            public virtual string RetrieveEventXMLConfig(int eventNum, QueryDownloadProgress progress)
            {
                var retrieveList = new QueryEventAttribute(this.com);
                // The event number is cast to ushort without a range check, so values outside 0 to
                // 65535 wrap around.
                retrieveList.EventNumber = (ushort)eventNum;
                ArmAndEventAttributes attribute = ArmAndEventAttributes.ARM_SUBJECTID;
                retrieveList.Key = attribute;
                retrieveList.SyncExecute();
                // Progress is stepped once for the listing and then once for each chunk, so the
                // total number of steps is the chunk count plus one.
                if (progress != null)
                {
                    progress.Step();
                }

                string configListing = retrieveList.Value as string;
                if (string.IsNullOrEmpty(configListing))
                {
                    throw new Exception(Strings.Slice_RetrieveEventAttributes_Err1);
                }

                CultureInfo usCulture = new CultureInfo("");
                string[] listOfAttributes = configListing.Split(new char[] { ',' });
                var attributeList = new List<ushort>();
                foreach (string attributeKey in listOfAttributes)
                {
                    ushort key = 0;
                    if (!ushort.TryParse(attributeKey, NumberStyles.Integer, usCulture, out key))
                    {
                        throw new Exception(Strings.Slice_RetrieveEventAttributes_Err2);
                    }

                    attributeList.Add(key);
                }

                // Now that we have the list of attributes, lets collect the attributes...
                const int ArrayStepSize = 4096;
                // The capacity assumes up to 500 bytes per chunk, doubled. For example, 3 keys
                // gives 3000 bytes.
                var storage = new List<byte>(attributeList.Count * 500 * 2);

                foreach (ushort key in attributeList)
                {
                    retrieveList.Key = (ArmAndEventAttributes)key;
                    retrieveList.LogCommands = false;
                    retrieveList.SyncExecute();
                    if (progress != null)
                    {
                        progress.Step();
                    }

                    if (retrieveList.DataType == AttributeDataTypes.String)
                    {
                        storage.AddRange(Encoding.UTF8.GetBytes(retrieveList.Value as string));
                    }
                    else if (retrieveList.DataType == AttributeDataTypes.BinaryData)
                    {
                        byte[] rdata = retrieveList.Value as byte[];
                        storage.AddRange(rdata);
                    }
                    else
                    {
                        throw new System.Exception(string.Format("RetrieveXMLConfig: Unknown datatype {0}",retrieveList.DataType.ToString()));
                    }
                }

                if (storage.Count < 1)
                {
                    throw new Exception(DASResource.Strings.Slice_RetrieveAttributes_Err4);
                }

                // See if it is compressed
                string stringData = string.Empty;
                byte[] blob = new byte[ArrayStepSize];
                using (MemoryStream memStream = new MemoryStream(storage.ToArray()))
                {
                    using (GZipStream gzipCompress = new GZipStream(memStream, CompressionMode.Decompress, false))
                    {
                        using (MemoryStream tempMem = new MemoryStream(stringData.Length * 10))
                        {
                            try
                            {
                                // First stream out the decompressed bytes
                                int numberofbytes = gzipCompress.Read(blob, 0, blob.Length);
                                while (numberofbytes > 0)
                                {
                                    tempMem.Write(blob, 0, numberofbytes);
                                    numberofbytes = gzipCompress.Read(blob, 0, blob.Length);
                                }

                                gzipCompress.Close();

                                // Now convert them into a string so we can cast it
                                stringData = Encoding.UTF8.GetString(tempMem.ToArray());
                            }
                            catch (InvalidDataException)
                            {
                                // Not compressed... so return the string
                                stringData = Encoding.UTF8.GetString(storage.ToArray());
                            }
                        }
                    }
                }

                try
                {
                    APILogger.Log(this.com.SerialNumber, "XML Config\n", PrettyPrint(stringData));
                }
                catch (Exception)
                {
                    /* do not log the xml ever bring down the connection !! */
                }

                return stringData;
            }
            
			/// <summary>
			/// Public method for configuring measurement range for a set of channels
			/// </summary>
			/// <param name="ranges">a set of desired input ranges</param>
            public void ConfigureRange(float[] ranges)
            {
                var range = new SetArmAttribute(this.com);
                range.SetValue(ArmAndEventAttributes.ARM_RANGE, ranges, true);
                range.SyncExecute();
            }

			/// <summary>
			/// Public method for configuring coupling for a set of channels
			/// </summary>
			/// <param name="IsACCoupledArray">an array of booleans to be mapped opposite to the coupling mode</param>
            public virtual void ConfigureCoupling(bool[] IsACCoupledArray)
            {
                // Coupling is not sent to EthernetSlice6 connections at all. The call just
                // returns.
                if (this.com is EthernetSlice6)
                {
                    return;
                }

                // This command is built with 120000, passed to SetArmAttribute's constructor,
                // unlike the other setters.
                var coupling = new SetArmAttribute(this.com, 120000);
                coupling.SetValue(ArmAndEventAttributes.ARM_ACCOUPLING, IsACCoupledArray, true);
                coupling.SyncExecute();
            }
            
			/// <summary>
			/// Public method for configuring bridge power state for a set of channels
			/// </summary>
			/// <param name="bridgeModeArray">an array of bridge power states</param>
            public void ConfigureBridge(byte[] bridgeModeArray)
            {
                var bridge = new SetArmAttribute(this.com);
                bridge.SetValue(ArmAndEventAttributes.ARM_BRIDGE, bridgeModeArray, true);
                bridge.SyncExecute();
            }

			/// <summary>
			/// Public method for configuring impedance for a set of channels
			/// </summary>
			/// <param name="BridgeResistanceArray">an array of bridge impedances</param>
            public void ConfigureBridgeResistance(ushort[] BridgeResistanceArray)
            {
                var bridgeresistance = new SetArmAttribute(this.com);
                bridgeresistance.SetValue(ArmAndEventAttributes.ARM_BRIDGERESISTANCE, BridgeResistanceArray, true);
                bridgeresistance.SyncExecute();
            }
        }
    }
}
