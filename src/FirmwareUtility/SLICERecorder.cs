/*
 * Wraps one device connection in blocking request methods: each method builds a command object on
 * the shared unit field, runs SyncExecute, and then reads the result back from that command. The
 * attribute query methods return three outputs that stay in step: a value dictionary keyed by an
 * attribute enum, a list of setter delegates, and a list of integer keys in the same order. A
 * caller can show the values and write one back through the matching delegate. The
 * system-attribute variants ask the device for its key list, while the bridge variants try every
 * value of an enum and skip those the bridge rejects. The event methods check the stored event
 * count first and return zero, empty or null for absent events, and GetEventSampleRangeByEvent
 * downloads a sample range in repeated passes.
 */
using System;
using System.Collections.Generic;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Utility;

namespace RALMEDEX.DASLib.Service.FirmwareUtility
{
    /// <summary>
    /// Holds only the connection and the EventNumber property. Every call creates fresh command
    /// objects, so nothing carries over between calls in this class beyond what the device itself
    /// keeps.
    /// </summary>
    public class SLICERecorder
    {
        #region Constructors and Destructors

        /// <summary>
        /// Connection that every command here is built on. The setter delegates handed out by the
        /// query methods capture it too, and go on using it after the query returns.
        /// </summary>
        private readonly ICommunication unit;

        /// <summary>
        /// Stores the connection as given. Every later command, including those run by returned
        /// setters, goes through it.
        /// </summary>
        public SLICERecorder(ICommunication _unit)
        {
            unit = _unit;
        }

        #endregion Constructors and Destructors

        #region Delegates

        /// <summary>
        /// Shape of the setters returned by the attribute query methods. Each delegate writes the
        /// value it is given to one fixed attribute, fixed when the delegate was built, and does
        /// this each time it is invoked.
        /// </summary>
        public delegate void SetAttributeMethod(object val);

        public delegate object UpdateAttribute(object value, bool overwrite);

        #endregion Delegates

        #region Private Methods

        #endregion // Private Methods

        #region Public Methods

        #region Base SLICE functions

        /// <summary>
        /// Version is read only after SyncExecute has run, so the out value comes from the executed
        /// command.
        /// </summary>
        public void QueryFirmwareVersion(out string firmwareversion)
        {
            QueryFirmwareVersion cmd = new QueryFirmwareVersion(unit);
            cmd.SyncExecute();
            firmwareversion = cmd.Version;
        }

        /// <summary>
        /// Same pattern as QueryFirmwareVersion: run the query, then copy SerialNumber from the
        /// executed command.
        /// </summary>
        public void QuerySerialNumber(out string serialnumber)
        {
            QuerySerialNumber cmd = new QuerySerialNumber(unit);
            cmd.SyncExecute();
            serialnumber = cmd.SerialNumber;
        }

        /// <summary>
        /// QueryEventAttributes and SetEventAttribute each take a parameter with this same name,
        /// which hides this property inside those two methods.
        /// </summary>
        public ushort EventNumber { get; set; }

        /// <summary>
        /// Runs the flash self-test for BlocksToTest blocks. It then reads one 64-bit timing
        /// counter per block back from flash and turns each pair of neighbouring counters into one
        /// interval. The two tables explain how the measured stages line up, which is why the block
        /// count is cut before sizing the arrays.
        /// </summary>
        public void RunFlashSelfTest(uint BlocksToTest, out double[] BlockTimingMicroSeconds)
        {
            //Because the flash test consists of the following stages:
            //
            // +-----------+------------+-----------+------------+-----------------+
            // | block set |   erase    |   read    |   write    |      verify     |
            // +-----------+------------+-----------+------------+-----------------+
            // |     1 2 3 |            |   1 2 3   |   1 2 3    |                 |
            // | 4 5 6 7 8 | 1 2 3 4 5  | 4 5 6 7 8 | 4 5 6 7 8  |   *no timing*   |
            // | 9 A B C D |     6 7 8  |     A B C |     A B C  |                 |
            // |           | 9 A B C D  |           | D 1 2 3 4  |                 |
            // +-----------+------------+-----------+------------+-----------------+                                                     
            //We need to adjust our measurements appropiately.

            SelfTestFlash flashTest = new SelfTestFlash(unit)
            {
                BlocksToTest = BlocksToTest
            };
            // The test runs to completion before any counter is read back in the loop below.
            flashTest.SyncExecute();

            //For reference, here is the difference between the above chart and our sequence of measuremnt "equation"
            // +--------------------------------------------------+
            // |  block set    erase   read   write     verify    |
            // +--------------------------------------------------+
            // |      1 2 3     1 2 3   1 2 3   1 2 3             |
            // |  4 5 6 7 8   2 3 4 5   3 4 5   3 4 5             |
            // |  9 A B C D     6 7 8   6 7 8   6 7 8             |
            // |               9 A B     9 A B   9 A B             |
            // |                 C D     D 1 2   D 1 2             |
            // |                         3 4     3 4               |
            // +--------------------------------------------------+
            // Diff between aboves charts
            // +--------------------------------------------------+
            // | block set    erase  read   write    verify       |
            // +--------------------------------------------------+
            // |             -3  -3  -3  +1  +1  +1  +1  +1       |
            // |                 +1  +1            +1  +1  +1       |
            // |                 +1  +1                            |     
            // |                     +1  +1  +1  +1                |
            // +--------------------------------------------------+

            BlocksToTest -= 4;
            // BlocksToTest has already been lowered by 4. With 10 requested, 6 counters are read
            // and 5 intervals come out: one fewer interval than counters, because each interval is
            // the difference of two neighbours.
            BlockTimingMicroSeconds = new double[BlocksToTest - 1];
            ulong[] times = new ulong[BlocksToTest];
            ReadArbitraryFlash readFlash = new ReadArbitraryFlash(unit);
            for (uint x = 0; x < BlocksToTest; ++x)
            {
                // Block x is read at byte address (x + base) * 512, so consecutive x values land
                // in consecutive 512-byte blocks.
                readFlash.Address = (ulong)((x + 827396) * 512);   //choosing some random blocks
                // 16 bytes are fetched because only every second byte is kept: the 8 odd-indexed
                // bytes make up one counter.
                readFlash.Length = 16;
                readFlash.SyncExecute();
                // Collects bytes 1, 3, 5 and so on up to 15 of the 16 read, in that order, as the
                // 8-byte counter buffer.
                byte[] incoming = new byte[8];
                for (int y = 0; y < 8; ++y)
                    incoming[y] = readFlash.Data[2 * y + 1]; //for some reason 2x+1
                // Fills times[x] in place through ref from the 8 collected bytes.
                ByteConvertor.Convert(incoming, 0, ref times[x]);
            }

            // Interval x is counter x+1 minus counter x, divided by 10. For example, counters 2000
            // and 3500 give 1500 / 10 = 150.0.
            for (uint x = 0; x < BlocksToTest - 1; ++x)
                BlockTimingMicroSeconds[x] = (times[x + 1] - times[x]) / 10.0;   //hardware clock
        }

        /// <summary>
        /// Asks the device which system-attribute keys it has, reads each key's value, and builds
        /// one setter per key. keys[i] and setmethods[i] refer to the same attribute, whose value
        /// is in the dictionary. No failure is caught here, so a failed query ends the method with
        /// its exception.
        /// </summary>
        public void QuerySystemAttributes(out Dictionary<AttributeTypes.SystemAttributes, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes, object>();
            setmethods = new List<SetAttributeMethod>();
            // Each reported key is cast to the enum even if the enum has no named member for it,
            // so unknown keys still get a value and a setter. A key reported twice would make
            // Dictionary.Add throw.
            foreach (ushort key in query.Keys)
            {
                // Declared inside the loop body, so each setter delegate below captures its own
                // attribute rather than the last one from the loop.
                AttributeTypes.SystemAttributes CurrentAttribute = (AttributeTypes.SystemAttributes)key;
                QuerySystemAttribute CurrentAttributeQuery = new QuerySystemAttribute(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                // The setter builds a new command every time it is invoked and always passes
                // overwrite as true. The caller cannot choose the flag through this path.
                setmethods.Add(delegate (object val) 
                    {
                        SetSystemAttribute tmp = new SetSystemAttribute(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        //TFF-3348: Since Slice 6 does not read acq version this was added as a charionship between Tomahawk and Slice 6
        public void QuerySystemAttributes_SLICE6(out Dictionary<AttributeTypes.SystemAttributesSLICE6, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Same read-then-build flow as QuerySystemAttributes. Keys are cast to
            // SystemAttributesSLICE6 and read and written with the SLICE6 command pair, but the
            // key list still comes from the shared QuerySystemAttributeKeys command.
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE6, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE6 CurrentAttribute = (AttributeTypes.SystemAttributesSLICE6)key;
                QuerySystemAttributeSLICE6 CurrentAttributeQuery = new QuerySystemAttributeSLICE6(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICE6 tmp = new SetSystemAttributeSLICE6(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        //TFF-3636: Since SLICE-6 AIR does not read acq version this was added as a charionship between Tomahawk and Slice 6 Air
        public void QuerySystemAttributes_SLICE6AIR(out Dictionary<AttributeTypes.SystemAttributesSLICE6AIR, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Only the enum and the query and set commands differ from the other variants. A key
            // outside the SLICE6AIR enum still passes through as an unnamed enum value.
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE6AIR, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE6AIR CurrentAttribute = (AttributeTypes.SystemAttributesSLICE6AIR)key;
                QuerySystemAttributeSLICE6AIR CurrentAttributeQuery = new QuerySystemAttributeSLICE6AIR(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICE6AIR tmp = new SetSystemAttributeSLICE6AIR(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        //TFF-3636: Since SLICE-6 ABR does not read acq version this was added as a charionship between Tomahawk and Slice 6 AIR
        public void QuerySystemAttributes_SLICE6ABR(out Dictionary<AttributeTypes.SystemAttributesSLICE6ABR, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // The keys are listed by the device, not by the enum, so the outputs hold exactly what
            // the unit reports, in the order it reports them.
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE6ABR, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE6ABR CurrentAttribute = (AttributeTypes.SystemAttributesSLICE6ABR)key;
                QuerySystemAttributeSLICE6ABR CurrentAttributeQuery = new QuerySystemAttributeSLICE6ABR(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                {
                    SetSystemAttributeSLICE6ABR tmp = new SetSystemAttributeSLICE6ABR(unit);
                    tmp.SetValue(CurrentAttribute, val, true);
                    tmp.SyncExecute();
                });
            }
        }

        //TFF-3636: Since SLICE-6 TC does not read acq version this was added as a charionship between Tomahawk and SLICE TC
        public void QuerySystemAttributes_STC(out Dictionary<AttributeTypes.SystemAttributesSLICETC, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Each key costs one extra command for its value, so n keys mean n + 1 commands before
            // the method returns. None of the setters run until the caller invokes them.
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICETC, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICETC CurrentAttribute = (AttributeTypes.SystemAttributesSLICETC)key;
                QuerySystemAttributeSLICETC CurrentAttributeQuery = new QuerySystemAttributeSLICETC(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICETC tmp = new SetSystemAttributeSLICETC(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        //TFF-3636: Since TSRAIR does not read acq version this was added as a charionship between Tomahawk and Slice 6 Air
        public void QuerySystemAttributes_TSRAIR(out Dictionary<AttributeTypes.SystemAttributesTSRAIR, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // The setters are built here but not run. Invoking one later sends a
            // SetSystemAttributeTSRAIR command over the same unit field.
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesTSRAIR, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesTSRAIR CurrentAttribute = (AttributeTypes.SystemAttributesTSRAIR)key;
                QuerySystemAttributeTSRAIR CurrentAttributeQuery = new QuerySystemAttributeTSRAIR(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeTSRAIR tmp = new SetSystemAttributeTSRAIR(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Same flow as the other system-attribute variants, using the SLICE6DB query and set
        /// commands. Only the local variable names differ.
        /// </summary>
        public void QuerySystemAttributes_SLICE6DB(out Dictionary<AttributeTypes.SystemAttributesSLICE6DB, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE6DB, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE6DB CurrentAttribute = (AttributeTypes.SystemAttributesSLICE6DB)key;
                QuerySystemAttributeSLICE6DB query2 = new QuerySystemAttributeSLICE6DB(unit);
                query2.Key = CurrentAttribute;
                query2.SyncExecute();
                attributes.Add(CurrentAttribute, query2.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICE6DB temp = new SetSystemAttributeSLICE6DB(unit);
                        temp.SetValue(CurrentAttribute, val, true);
                        temp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Same flow again, with the SLICE6DB3 enum and command pair. Any failing command ends the
        /// method with its exception.
        /// </summary>
        public void QuerySystemAttributes_SLICE6DB3(out Dictionary<AttributeTypes.SystemAttributesSLICE6DB3, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE6DB3, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE6DB3 CurrentAttribute = (AttributeTypes.SystemAttributesSLICE6DB3)key;
                QuerySystemAttributeSLICE6DB3 query2 = new QuerySystemAttributeSLICE6DB3(unit);
                query2.Key = CurrentAttribute;
                query2.SyncExecute();
                attributes.Add(CurrentAttribute, query2.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICE6DB3 temp = new SetSystemAttributeSLICE6DB3(unit);
                        temp.SetValue(CurrentAttribute, val, true);
                        temp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Same flow with the PowerPro enum and command pair. Each setter captures its own
        /// CurrentAttribute, declared inside the loop.
        /// </summary>
        public void QuerySystemAttributes_PowerPro(out Dictionary<AttributeTypes.SystemAttributesPowerPro, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesPowerPro, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesPowerPro CurrentAttribute = (AttributeTypes.SystemAttributesPowerPro)key;
                QuerySystemAttributePowerPro currentAttributePowerPro = new QuerySystemAttributePowerPro(unit);
                currentAttributePowerPro.Key = CurrentAttribute;
                currentAttributePowerPro.SyncExecute();
                attributes.Add(CurrentAttribute, currentAttributePowerPro.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributePowerPro temp = new SetSystemAttributePowerPro(unit);
                        temp.SetValue(CurrentAttribute, val, true);
                        temp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Same flow with the SLICEPRODB enum and command pair. keys keeps the raw numeric key, so
        /// it also holds values the enum does not name.
        /// </summary>
        public void QuerySystemAttributes_SLICEPRODB(out Dictionary<AttributeTypes.SystemAttributesSLICEPRODB, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICEPRODB, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICEPRODB CurrentAttribute = (AttributeTypes.SystemAttributesSLICEPRODB)key;
                QuerySystemAttributeSLICEPRODB query2 = new QuerySystemAttributeSLICEPRODB(unit);
                query2.Key = CurrentAttribute;
                query2.SyncExecute();
                attributes.Add(CurrentAttribute, query2.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICEPRODB temp = new SetSystemAttributeSLICEPRODB(unit);
                        temp.SetValue(CurrentAttribute, val, true);
                        temp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Same flow with the SLICE2 enum and command pair. GetSLICEProHardwareVersion and
        /// GetSLICEProBaseType below use the same QuerySystemAttributeSLICE2 command directly.
        /// </summary>
        public void QuerySystemAttributes_SLICE2(out Dictionary<AttributeTypes.SystemAttributesSLICE2, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QuerySystemAttributeKeys query = new QuerySystemAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributesSLICE2, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.SystemAttributesSLICE2 CurrentAttribute = (AttributeTypes.SystemAttributesSLICE2)key;
                QuerySystemAttributeSLICE2 CurrentAttributeQuery = new QuerySystemAttributeSLICE2(unit);
                CurrentAttributeQuery.Key = CurrentAttribute;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributeSLICE2 tmp = new SetSystemAttributeSLICE2(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Instead of asking the device for keys, tries every value declared in
        /// SystemAttributes_BridgeSlice6 against the bridge chosen by bridgeID. The empty catch
        /// skips any attribute whose query throws, so the outputs list only attributes the bridge
        /// answered and still stay in step.
        /// </summary>
        public void QueryBridgeAttributes_SLICE6(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_BridgeSlice6));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6, object>();
            setmethods = new List<SetAttributeMethod>();
            // The foreach unboxes each enum value to ushort, which works only if the enum's
            // underlying type is ushort. This conversion sits outside the try.
            foreach (ushort key in enumValues)
            {
                // The query runs before the three Adds, so a query that throws leaves no partial
                // entry in any output.
                try
                {
                    AttributeTypes.SystemAttributes_BridgeSlice6 CurrentAttribute = (AttributeTypes.SystemAttributes_BridgeSlice6)key;
                    QuerySystemAttribute_BridgeSlice6 CurrentAttributeQuery = new QuerySystemAttribute_BridgeSlice6(unit);
                    // DeviceID selects which bridge on the unit answers the query.
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    // The setter writes to the same bridge, bridgeID.
                    setmethods.Add(delegate (object val)
                        {
                            SetSystemAttribute_BridgeSlice6 tmp = new SetSystemAttribute_BridgeSlice6(unit);
                            tmp.DeviceID = bridgeID;
                            tmp.SetValue(CurrentAttribute, val, true);
                            tmp.SyncExecute();
                        });
                }
                catch { }
            }
        }
        /// <summary>
        /// Same enumerate-and-skip flow as QueryBridgeAttributes_SLICE6, over
        /// SystemAttributes_BridgeSTC. A bridge that answers nothing yields three empty outputs
        /// rather than an error.
        /// </summary>
        public void QueryBridgeAttributes_SLICETC(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_BridgeSTC, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_BridgeSTC));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_BridgeSTC, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_BridgeSTC CurrentAttribute = (AttributeTypes.SystemAttributes_BridgeSTC)key;
                    QuerySystemAttribute_BridgeSliceTC CurrentAttributeQuery = new QuerySystemAttribute_BridgeSliceTC(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_BridgeSTC tmp = new SetSystemAttribute_BridgeSTC(unit);
                        // DeviceID is set before SetValue, which ties each write to the bridgeID
                        // captured from the call.
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        //TFF-3636: Since SLICE-6 AIR does not read acq version this was added as a charionship between Tomahawk and Slice 6 Air
        public void QueryBridgeAttributes_SLICE6Air(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6Air, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Same enumerate-and-skip flow, over SystemAttributes_BridgeSlice6Air, with the
            // matching query and set commands.
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_BridgeSlice6Air));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6Air, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_BridgeSlice6Air CurrentAttribute = (AttributeTypes.SystemAttributes_BridgeSlice6Air)key;
                    QuerySystemAttribute_BridgeSlice6Air CurrentAttributeQuery = new QuerySystemAttribute_BridgeSlice6Air(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_BridgeSlice6Air tmp = new SetSystemAttribute_BridgeSlice6Air(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        //TFF-3636: Since SLICE-6 ABR does not read acq version this was added as a charionship between Tomahawk and Slice 6 ABR
        public void QueryBridgeAttributes_SLICE6ABR(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6ABR, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Same enumerate-and-skip flow, over SystemAttributes_BridgeSlice6ABR. Keys come from
            // the enum in the order Enum.GetValues returns them.
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_BridgeSlice6ABR));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_BridgeSlice6ABR, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_BridgeSlice6ABR CurrentAttribute = (AttributeTypes.SystemAttributes_BridgeSlice6ABR)key;
                    QuerySystemAttribute_BridgeSlice6ABR CurrentAttributeQuery = new QuerySystemAttribute_BridgeSlice6ABR(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_BridgeSlice6ABR tmp = new SetSystemAttribute_BridgeSlice6ABR(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        //TFF-3636: Since TSRAIR does not read acq version this was added as a charionship between Tomahawk and Slice 6 Air
        public void QueryBridgeAttributes_TSRAir(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_BridgeTSRAir, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            // Same enumerate-and-skip flow, over SystemAttributes_BridgeTSRAir. Attributes the
            // bridge rejects are dropped silently.
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_BridgeTSRAir));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_BridgeTSRAir, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_BridgeTSRAir CurrentAttribute = (AttributeTypes.SystemAttributes_BridgeTSRAir)key;
                    QuerySystemAttribute_BridgeTSRAir CurrentAttributeQuery = new QuerySystemAttribute_BridgeTSRAir(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_BridgeTSRAir tmp = new SetSystemAttribute_BridgeTSRAir(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Same enumerate-and-skip flow, over SystemAttributes_Bridge_SLICE2, read with
        /// QuerySystemAttribute_Slice2Bridge.
        /// </summary>
        public void QueryBridgeAttributes_SLICE2(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE2, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_Bridge_SLICE2));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE2, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_Bridge_SLICE2 CurrentAttribute = (AttributeTypes.SystemAttributes_Bridge_SLICE2)key;
                    QuerySystemAttribute_Slice2Bridge CurrentAttributeQuery = new QuerySystemAttribute_Slice2Bridge(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_Bridge_SLICE2 tmp = new SetSystemAttribute_Bridge_SLICE2(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Same enumerate-and-skip flow, over SystemAttributes_Bridge_SLICE_TOM, written with
        /// SetSystemAttributes_Bridge_SLICE_TOM.
        /// </summary>
        public void QueryBridgeAttributes_TOM(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE_TOM, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_Bridge_SLICE_TOM));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE_TOM, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_Bridge_SLICE_TOM CurrentAttribute = (AttributeTypes.SystemAttributes_Bridge_SLICE_TOM)key;
                    QuerySystemAttribute_Slice_TOM CurrentAttributeQuery = new QuerySystemAttribute_Slice_TOM(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttributes_Bridge_SLICE_TOM tmp = new SetSystemAttributes_Bridge_SLICE_TOM(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Same enumerate-and-skip flow, over SystemAttributes_Bridge, with the plain bridge query
        /// and set commands.
        /// </summary>
        public void QueryBridgeAttributes(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_Bridge, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_Bridge));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_Bridge, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_Bridge CurrentAttribute = (AttributeTypes.SystemAttributes_Bridge)key;
                    QuerySystemAttribute_Bridge CurrentAttributeQuery = new QuerySystemAttribute_Bridge(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                        {
                            SetSystemAttribute_Bridge tmp = new SetSystemAttribute_Bridge(unit);
                            tmp.DeviceID = bridgeID;
                            tmp.SetValue(CurrentAttribute, val, true);
                            tmp.SyncExecute();
                        });
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes one system attribute directly. Unlike the setters built by the query methods, the
        /// caller chooses the overwrite flag here.
        /// </summary>
        public void SetSystemAttribute(AttributeTypes.SystemAttributes key, object value, bool ShouldOverwrite)
        {
            SetSystemAttribute cmd = new SetSystemAttribute(unit);
            cmd.SetValue(key, value, ShouldOverwrite);
            cmd.SyncExecute();
        }

        /// <summary>
        /// Writes through the SetUserAttribute command. This is not the IDASCommunication path that
        /// QueryUserAttributes uses for other connection types.
        /// </summary>
        public void SetUserAttribute(AttributeTypes.SliceUserAttributes key, object value, bool ShouldOverwrite)
        {
            SetUserAttribute cmd = new SetUserAttribute(unit);
            cmd.SetValue(key, value, ShouldOverwrite);
            cmd.SyncExecute();
        }

        /// <summary>
        /// Builds the same three outputs for user attributes. The source depends on the runtime
        /// type of the connection: a command-based key query for two types, and a plain list of
        /// strings otherwise.
        /// </summary>
        public void QueryUserAttributes(out Dictionary<AttributeTypes.SliceUserAttributes, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            keys = new List<int>();
            setmethods = new List<SetAttributeMethod>();
            attributes = new Dictionary<AttributeTypes.SliceUserAttributes, object>();

            // Connections of these two types list their user-attribute keys through commands. Any
            // other connection falls through to the string-list branch.
            if (unit is WinUSBSlice || unit is EthernetSlice)    // Slice6 and Slice2
            {
                QueryUserAttributeKeys query = new QueryUserAttributeKeys(unit);
                query.SyncExecute();
                foreach (ushort key in query.Keys)
                {
                    AttributeTypes.SliceUserAttributes CurrentAttribute = (AttributeTypes.SliceUserAttributes)key;
                    QueryUserAttribute CurrentAttributeQuery = new QueryUserAttribute(unit);
                    CurrentAttributeQuery.Key = (AttributeTypes.SliceUserAttributes)key;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                        {
                            SetUserAttribute tmp = new SetUserAttribute(unit);
                            tmp.SetValue(CurrentAttribute, val, true);
                            tmp.SyncExecute();
                        });
                }
            }
            else // TOM - slicePro
            {
                // This branch needs unit to implement IDASCommunication. The values arrive as
                // plain strings in order, with no keys from the device.
                var uas = (unit as IDASCommunication).GetUserAttributes();
                keys = new List<int>();
                int count = 0;
                foreach (string ua in uas)
                {
                    // The dictionary key is the list position cast to the enum: the third string
                    // gets key 2.
                    attributes.Add((AttributeTypes.SliceUserAttributes)((ushort)count),              // key
                                       ua                                         // value
                                      );
                    // A copy made for each iteration. If the setter captured count itself, every
                    // setter would see the final value left after the loop.
                    int position = count;
                    keys.Add(count++);  //add one for the next one
                    // The setter writes the attribute at this position: the list is in the order
                    // of the attribute enum's values.
                    setmethods.Add(delegate (object val)
                    {
                        (unit as IDASCommunication).SetUserAttribute((AttributeTypes.SliceUserAttributes)Enum.GetValues(typeof(AttributeTypes.SliceUserAttributes)).GetValue(position), (String)val);
                    });
                }
            }
        }

        /// <summary>
        /// Same read-then-build flow as QuerySystemAttributes, over arm attributes. The keys come
        /// from QueryArmAttributeKeys, and writes go through SetArmAttribute.
        /// </summary>
        public void QueryArmAttributes(out Dictionary<AttributeTypes.ArmAndEventAttributes, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            QueryArmAttributeKeys query = new QueryArmAttributeKeys(unit);
            query.SyncExecute();
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.ArmAndEventAttributes, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.ArmAndEventAttributes CurrentAttribute = (AttributeTypes.ArmAndEventAttributes)key;
                QueryArmAttribute CurrentAttributeQuery = new QueryArmAttribute(unit);
                CurrentAttributeQuery.Key = (AttributeTypes.ArmAndEventAttributes)key;
                CurrentAttributeQuery.SyncExecute();
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetArmAttribute tmp = new SetArmAttribute(unit);
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
            }
        }

        /// <summary>
        /// Direct write of one arm attribute, with the overwrite flag passed through from the
        /// caller.
        /// </summary>
        public void SetArmAttribute(AttributeTypes.ArmAndEventAttributes key, object value, bool ShouldOverwrite)
        {
            SetArmAttribute cmd = new SetArmAttribute(unit);
            cmd.SetValue(key, value, ShouldOverwrite);
            cmd.SyncExecute();
        }

        /// <summary>
        /// Reads every attribute of one event. Only the zero-events case is checked before the
        /// event number is sent to the device.
        /// </summary>
        public void QueryEventAttributes(ushort EventNumber, out Dictionary<AttributeTypes.ArmAndEventAttributes, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            attributes = new Dictionary<AttributeTypes.ArmAndEventAttributes, object>();
            setmethods = new List<SetAttributeMethod>();
            keys = new List<int>();
            ushort num;
            GetTotalEventsStored(out num);
            // With no events stored, the empty outputs created above are returned as they are.
            if (num == 0)
                return;
            QueryEventAttributeKeys query = new QueryEventAttributeKeys(unit);
            query.EventNumber = EventNumber;

            // If the key query fails, the failure is logged and the method ends with the empty
            // outputs.
            try { query.SyncExecute(); }
            catch { RALMEDEX.Utilities.Logging.APILogger.Log("Error getting event attribute keys"); return; }
            foreach (ushort key in query.Keys)
            {
                AttributeTypes.ArmAndEventAttributes CurrentAttribute = (AttributeTypes.ArmAndEventAttributes)key;
                QueryEventAttribute CurrentAttributeQuery = new QueryEventAttribute(unit);
                CurrentAttributeQuery.EventNumber = EventNumber;
                CurrentAttributeQuery.Key = CurrentAttribute;
                // A failed value query is only logged. The attribute is still added below, with
                // whatever Value the command holds afterwards, and still gets a setter.
                try { CurrentAttributeQuery.SyncExecute(); }
                catch { RALMEDEX.Utilities.Logging.APILogger.Log(string.Format("Error getting event attribute{0}", CurrentAttribute)); }
                attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                keys.Add((int)key);
                setmethods.Add(delegate (object val)
                    {
                        SetEventAttribute tmp = new SetEventAttribute(unit);
                        // Each setter targets the event number passed to this call, which the
                        // closure captures.
                        tmp.EventNumber = EventNumber;
                        tmp.SetValue(CurrentAttribute, val, true);
                        // A failed write from this setter is logged and thrown on to the caller.
                        try { tmp.SyncExecute(); }
                        catch { RALMEDEX.Utilities.Logging.APILogger.Log(string.Format("Error setting event attribute{0}", CurrentAttribute)); throw; }
                    });
            }

        }

        /// <summary>
        /// Direct write of one attribute of the given event, with the overwrite flag chosen by the
        /// caller.
        /// </summary>
        public void SetEventAttribute(ushort EventNumber, AttributeTypes.ArmAndEventAttributes key, object value, bool ShouldOverwrite)
        {
            SetEventAttribute cmd = new SetEventAttribute(unit);
            cmd.EventNumber = EventNumber;
            cmd.SetValue(key, value, ShouldOverwrite);
            cmd.SyncExecute();
        }

        #endregion

        #region Advanced SLICE and Instant Test functions

        /// <summary>
        /// Sends the cutoff frequency in Hz to the unit in one command.
        /// </summary>
        public void SetAntiAliasFilterImmediately(float cutoffFrequencyHz)
        {
            SetAAFilterImmediate aaFilter = new SetAAFilterImmediate(unit);
            aaFilter.FrequencyHz = cutoffFrequencyHz;
            aaFilter.SyncExecute();
        }

        public void ResetEventList()
        {
            ResetEventList cmd = new ResetEventList(unit);
            cmd.SyncExecute();
        }

        public void Arm()
        {
            Arm cmd = new Arm(unit);
            cmd.SyncExecute();
        }

        public void Disarm()
        {
            Disarm cmd = new Disarm(unit);
            cmd.SyncExecute();
        }

        /// <summary>
        /// The channel count comes from the executed command, and adc is sized to match it. Entry x
        /// is channel x's value from the single sample.
        /// </summary>
        public void GetSingleSample(out short[] adc, out int channels)
        {
            RetrieveSingleSample cmd = new RetrieveSingleSample(unit);
            cmd.SyncExecute();

            channels = cmd.Channels;
            adc = new short[channels];
            for (int x = 0; x < channels; ++x)
                adc[x] = cmd.GetChannelData(x);
        }

        /// <summary>
        /// Reads the EventsStored system attribute. The cast unboxes, so Value must hold a ushort.
        /// Most event methods below call this first to reject event numbers that are not stored.
        /// </summary>
        public void GetTotalEventsStored(out ushort TotalEvents)
        {
            QuerySystemAttribute cmd = new QuerySystemAttribute(unit);
            cmd.Key = AttributeTypes.SystemAttributes.EventsStored;
            cmd.SyncExecute();
            TotalEvents = (ushort)cmd.Value;
        }

        /// <summary>
        /// Event numbers count from 0. With 3 events stored, index 3 or higher gives 0 channels
        /// without querying the event.
        /// </summary>
        public void GetTotalChannelsByEvent(ushort EventNumberFromZero, out byte TotalChannels)
        {
            ushort TotalEvents;
            GetTotalEventsStored(out TotalEvents);
            if (TotalEvents <= EventNumberFromZero)
            {
                TotalChannels = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.totalchannels;
            cmd.SyncExecute();
            // The cast unboxes, so the reply must come back as a byte.
            TotalChannels = (byte)cmd.Value;
        }

        /// <summary>
        /// True when the index is below the stored count: with 3 events, only indices 0 to 2 count
        /// as stored.
        /// </summary>
        public bool IsEventAlreadyStored(ushort EventNumberFromZero)
        {
            ushort TotalEvents;
            GetTotalEventsStored(out TotalEvents);
            return TotalEvents > EventNumberFromZero;
        }

        /// <summary>
        /// An absent event reports 0 channels, so every channel index fails for it. With 4
        /// channels, indices 0 to 3 pass.
        /// </summary>
        public bool IsChannelValidForEvent(ushort EventNumberFromZero, byte ChannelNumberFromZero)
        {
            byte TotalChannels;
            GetTotalChannelsByEvent(EventNumberFromZero, out TotalChannels);
            return ChannelNumberFromZero < TotalChannels;
        }

        /// <summary>
        /// Returns an empty string both for an event that is not stored and for a null reply.
        /// </summary>
        public void QueryEventDescription(ushort EventNumberFromZero, out string EventDescription)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                EventDescription = string.Empty;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.description;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                EventDescription = string.Empty;
                return;
            }

            // The reply may come as raw bytes, which are decoded as UTF-8, or already as a string.
            // Any other type makes the cast throw.
            EventDescription = cmd.Value is byte[] ? System.Text.Encoding.UTF8.GetString((byte[])cmd.Value) : (string)cmd.Value;
        }

        /// <summary>
        /// Same checks and decoding as QueryEventDescription, applied to the eventId attribute.
        /// </summary>
        public void QueryEventID(ushort EventNumberFromZero, out string EventID)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                EventID = string.Empty;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.eventId;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                EventID = string.Empty;
                return;
            }

            EventID = cmd.Value is byte[] ? System.Text.Encoding.UTF8.GetString((byte[])cmd.Value) : (string)cmd.Value;
        }

        /// <summary>
        /// Gives 0 for an absent event or a null reply. Otherwise the cast unboxes, so Value must
        /// be a boxed uint.
        /// </summary>
        public void QueryEventSampleRate(ushort EventNumberFromZero, out uint SampleRate)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                SampleRate = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.samplerate;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                SampleRate = 0;
                return;
            }

            SampleRate = (uint)cmd.Value;
        }

        /// <summary>
        /// Convert.ToSingle accepts any numeric Value, and the cast to uint then drops the
        /// fraction: 9999.7 becomes 9999.
        /// </summary>
        public void QueryEventActualSampleRate(ushort EventNumberFromZero, out uint SampleRate)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                SampleRate = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.actualSampleRate;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                SampleRate = 0;
                return;
            }

            SampleRate = (uint)Convert.ToSingle(cmd.Value);
        }

        /// <summary>
        /// Gives 0 for an absent event or a null reply. Otherwise Value must be a boxed ulong for
        /// the unboxing cast.
        /// </summary>
        public void GetPreTriggerSamplesByEvent(ushort EventNumberFromZero, out ulong PreTriggerSamples)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                PreTriggerSamples = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.pretrigger;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                PreTriggerSamples = 0;
                return;
            }

            PreTriggerSamples = (ulong)cmd.Value;
        }

        /// <summary>
        /// Mirror of GetPreTriggerSamplesByEvent for the posttrigger attribute, with the same 0
        /// results.
        /// </summary>
        public void GetPostTriggerSamplesByEvent(ushort EventNumberFromZero, out ulong PostTriggerSamples)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                PostTriggerSamples = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.posttrigger;
            cmd.SyncExecute();

            if (cmd.Value == null)
            {
                PostTriggerSamples = 0;
                return;
            }

            PostTriggerSamples = (ulong)cmd.Value;
        }

        /// <summary>
        /// Reads totalsamples, and falls back to pre-trigger plus post-trigger counts when that
        /// read fails or gives 0.
        /// </summary>
        public void GetTotalSamplesByEvent(ushort EventNumberFromZero, out ulong TotalSamples)
        {
            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                TotalSamples = 0;
                return;
            }

            QueryEventAttribute cmd = new QueryEventAttribute(unit);
            cmd.EventNumber = EventNumberFromZero;
            cmd.Key = AttributeTypes.ArmAndEventAttributes.totalsamples;
            try
            {
                cmd.SyncExecute();
                TotalSamples = (ulong)cmd.Value;
            }
            catch
            {
                TotalSamples = 0;
            }

            // Zero triggers the fallback too: 1000 pre-trigger and 4000 post-trigger samples give
            // 5000. Each helper called here queries the stored event count again.
            if (TotalSamples == 0)
            {
                ulong ps, pt;
                GetPreTriggerSamplesByEvent(EventNumberFromZero, out ps);
                GetPostTriggerSamplesByEvent(EventNumberFromZero, out pt);
                TotalSamples = ps + pt;
            }
        }

        /// <summary>
        /// Returns null for a channel or event that is not valid, or when the download gives
        /// nothing. Otherwise it returns a copy of one channel's samples.
        /// </summary>
        public void GetEventDataByChannel(ushort EventNumberFromZero, byte ChannelNumberFromZero, out short[] adc)
        {
            if (!IsChannelValidForEvent(EventNumberFromZero, ChannelNumberFromZero))
            {
                adc = null;
                return;
            }

            List<short[]> adcData;
            // Downloads every channel of the event, then keeps only the requested one.
            GetEventDataByEvent(EventNumberFromZero, out adcData);
            if (adcData == null)
            {
                adc = null;
                return;
            }
            // The buffer is sized from channel 0. BlockCopy counts bytes, so 2 * length copies
            // every short of the chosen channel.
            adc = new short[adcData[0].Length];
            Buffer.BlockCopy(adcData[ChannelNumberFromZero], 0, adc, 0, 2 * adcData[ChannelNumberFromZero].Length);
        }

        /// <summary>
        /// Requests the whole event as the inclusive range 0 to TotalSamples - 1.
        /// </summary>
        public void GetEventDataByEvent(ushort EventNumberFromZero, out List<short[]> adc)
        {
            ulong TotalSamples;
            GetTotalSamplesByEvent(EventNumberFromZero, out TotalSamples);
            GetEventSampleRangeByEvent(EventNumberFromZero, out adc, 0, TotalSamples - 1);
        }

        /// <summary>
        /// Creates the download command used by GetEventSampleRangeByEvent, with a fixed second
        /// constructor argument. It uses the parameter unit, not the field.
        /// </summary>
        public QueryEventDataBase GetQueryEventData(ICommunication unit)
        {
            return new QueryEventDataBase(unit, 120000);
        }

        /// <summary>
        /// Downloads samples FirstSample through LastSample, inclusive, for every channel of one
        /// event, as one short array per channel. Returns null for a reversed range, an absent
        /// event, or a range that runs past the stored samples.
        /// </summary>
        public void GetEventSampleRangeByEvent(ushort EventNumberFromZero, out List<short[]> adc, ulong FirstSample, ulong LastSample)
        {
            if (FirstSample > LastSample)
            {
                adc = null;
                return;
            }

            if (!IsEventAlreadyStored(EventNumberFromZero))
            {
                adc = null;
                return;
            }


            ulong TotalSamples;
            GetTotalSamplesByEvent(EventNumberFromZero, out TotalSamples);
            ulong TotalSamplesTransfered = LastSample - FirstSample + 1;
            // Example: FirstSample 100 and LastSample 199 ask for 100 samples. With 150 stored,
            // 100 + 100 > 150, so null is returned.
            if (FirstSample + TotalSamplesTransfered > TotalSamples)
            {
                adc = null;
                return;
            }

            byte TotalChannels;
            // The channel count read here becomes ChannelsDownloaded, and so sets the number of
            // arrays returned.
            GetTotalChannelsByEvent(EventNumberFromZero, out TotalChannels);



            QueryEventDataBase cmd = GetQueryEventData(unit);
            cmd.EventNumber = EventNumberFromZero;
            // LastSample stays fixed. Each pass below moves FirstSample past the samples received
            // so far.
            cmd.LastSample = LastSample;
            cmd.ChannelsDownloaded = TotalChannels;

            ulong samplesCopied = 0;
            adc = null;

            // The unit can return fewer samples than asked for, so downloading repeats until the
            // whole range is filled. Each pass appends at offset samplesCopied.
            while (samplesCopied < TotalSamplesTransfered)
            {
                cmd.FirstSample = FirstSample + samplesCopied;
                cmd.SyncExecute();

                ulong samplesRecieved = 0;
                // The output arrays are created once, on the first pass: one per downloaded
                // channel, each long enough for the whole range.
                if (adc == null)
                {
                    adc = new List<short[]>(cmd.ChannelsDownloaded);
                    // A List constructed with a count has exactly that Capacity, so this loop adds
                    // exactly ChannelsDownloaded arrays.
                    for (int x = 0; x < adc.Capacity; ++x)
                        adc.Add(new short[TotalSamplesTransfered]);
                }

                for (int x = 0; x < cmd.ChannelsDownloaded; ++x)
                {
                    cmd.GetChannelData(x, out short[] data);
                    // samplesRecieved ends up holding the last channel's length, so every channel
                    // is expected to return the same count on each pass.
                    samplesRecieved = (ulong)data.Length;
                    // Offsets and counts are in bytes, 2 per short, and the count is cut to what
                    // remains. Example: with 100 wanted, 60 already copied and 60 received, only
                    // 40 samples (80 bytes) are copied.
                    Buffer.BlockCopy(data, 0, adc[x], (int)(2*(samplesCopied)),data.Length>(int)(TotalSamplesTransfered-samplesCopied)? (int)(2*(TotalSamplesTransfered-samplesCopied)):2*data.Length);
                }
                // Advances by the full received count. On the last pass this can go past
                // TotalSamplesTransfered, which ends the loop.
                samplesCopied += samplesRecieved;
            }

        }

        #endregion

        /// <summary>
        /// Same enumerate-and-skip flow as the other bridge methods, over
        /// SystemAttributes_Bridge_SLICE2_GEN3, with the GEN3 query and set commands.
        /// </summary>
        public void QueryBridgeAttributes_SLICE2_GEN3(byte bridgeID, out Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE2_GEN3, object> attributes, out List<SetAttributeMethod> setmethods, out List<int> keys)
        {
            Array enumValues = System.Enum.GetValues(typeof(AttributeTypes.SystemAttributes_Bridge_SLICE2_GEN3));
            keys = new List<int>();
            attributes = new Dictionary<AttributeTypes.SystemAttributes_Bridge_SLICE2_GEN3, object>();
            setmethods = new List<SetAttributeMethod>();
            foreach (ushort key in enumValues)
            {
                try
                {
                    AttributeTypes.SystemAttributes_Bridge_SLICE2_GEN3 CurrentAttribute = (AttributeTypes.SystemAttributes_Bridge_SLICE2_GEN3)key;
                    QuerySystemAttribute_Slice2Bridge_GEN3 CurrentAttributeQuery = new QuerySystemAttribute_Slice2Bridge_GEN3(unit);
                    CurrentAttributeQuery.DeviceID = bridgeID;
                    CurrentAttributeQuery.Key = CurrentAttribute;
                    CurrentAttributeQuery.SyncExecute();
                    attributes.Add(CurrentAttribute, CurrentAttributeQuery.Value);
                    keys.Add((int)key);
                    setmethods.Add(delegate (object val)
                    {
                        SetSystemAttribute_Slice2Bridge_GEN3 tmp = new SetSystemAttribute_Slice2Bridge_GEN3(unit);
                        tmp.DeviceID = bridgeID;
                        tmp.SetValue(CurrentAttribute, val, true);
                        tmp.SyncExecute();
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Numeric values of the generation reply. The method below casts the device's byte
        /// straight to this enum.
        /// </summary>
        public enum SLICEPRO_Generation { SLICEPRO_GEN2 = 0, SLICEPRO_GEN3 = 1, SLICEPRO_REVC = 2 };
        public SLICEPRO_Generation GetSLICEProHardwareVersion(ICommunication comm)
        {
            byte Gen = 0;
            // If the connection does not support attribute queries, Gen stays 0 and the result is
            // SLICEPRO_GEN2.
            if (comm.IsCommandSupported(Communication.ProtocolLimited.Commands.ATTRIBUTE_QUERY))
            {
                QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(comm, 1000);
                // Addresses device group 0 and device 0 before the generation attribute is read.
                query.DeviceGroup = 0x00;
                query.DeviceID = 0x00;
                query.Key = AttributeTypes.SystemAttributesSLICE2.SliceproGenerationInstalled;
                query.SyncExecute();
                // The cast unboxes, so the reply must be a boxed byte. Any other value type throws
                // here.
                Gen = (byte)query.Value;
            }
            return (SLICEPRO_Generation)Gen;
        }

        /// <summary>
        /// Numeric base-unit codes. The value 5 has no member, and any unlisted code still casts to
        /// an unnamed enum value.
        /// </summary>
        public enum SLICEPRO_BaseType { SLICEPRO_BASE_SIM = 0, SLICE_NANO_PHRDR = 1, SLICE_BASE_PLUS = 2, SLICEPRO_DIM = 3, SLICEPRO_TOM = 4, SLICE6 = 6, SLICE6DB = 7, SLICE6_AIR = 8, POWER_PRO = 9, TSRAIR = 10, SLICE6DB_3 = 11, SLICEPRODB =12, SLICE6_FALCON = 13, SLICE_TC=14 };
        public SLICEPRO_BaseType GetSLICEProBaseType(ICommunication comm)
        {
            QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(comm, 2000);
            query.Key = AttributeTypes.SystemAttributesSLICE2.BaseUnitType;
            query.SyncExecute();
            // Convert.ToByte accepts any numeric reply from 0 to 255 and throws outside that
            // range. A reply of 5 returns (SLICEPRO_BaseType)5, which has no name.
            return (SLICEPRO_BaseType)(Convert.ToByte(query.Value));
        }

        #endregion
    }
}
