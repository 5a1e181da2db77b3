/*
 * Reads and writes recorder configuration through attribute commands sent over com. Arm-level
 * properties such as sample rate, filter, trigger sample counts and test type go through
 * GetArmAttribute and SetArmAttribute. Per-event methods build a QueryEventAttribute or
 * SetEventAttribute, set EventNumber (cast to ushort) and Key, run SyncExecute and then unbox
 * Value. Several optional event attributes return 0, null or an empty array when the query fails,
 * and some queries first check IsCommandSupported. TestID and TestDescription also mirror their
 * values into the communication object's ConfigData when it is reachable.
 */
namespace RALMEDEX.DASLib.Service
{
    using RALMEDEX.DASLib.Command;
    using RALMEDEX.DASLib.Command.SLICE;
    using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
    using RALMEDEX.DAS.Concepts;
    using System;
    using System.Dynamic;
    using RALMEDEX.DAS.Concepts.Test.Module;
    using System.ComponentModel;
    using RALMEDEX.DASLib.Communication;
    using RALMEDEX.Utilities.Logging;
    using RALMEDEX.DASLib.Command.Ribeye;

    partial class Slice<T> : IDASCommunication where T : RALMEDEX.DASLib.Connection.IConnection, new()
    {
        protected partial class ConfigAttributes
        {
            /// <summary>
            /// EventConfig and FileConfig are aliases, so EventConfig equals Event (1) and
            /// FileConfig equals Diagnostic (0), while UserAttributes is explicitly 4.
            /// </summary>
            public enum FileStore { Diagnostic, Event, UserAttributes=4, EventConfig = Event, FileConfig = Diagnostic };

            public float[] GetScaleFactors()
            {
                // Runs the scale-factor query synchronously; the as cast yields null rather than
                // throwing when Value is not a float[].
                var sCommand = new QueryArmAttribute(com);
                sCommand.Key = ArmAndEventAttributes.SCALE_FACTORS;
                sCommand.SyncExecute();
                return sCommand.Value as float[];
            }

            public uint SampleRate
            {
                get
                {
                    uint value;
                    // Like the other arm-backed properties below, each get and set is a separate
                    // round trip through GetArmAttribute or SetArmAttribute with the matching key.
                    GetArmAttribute(ArmAndEventAttributes.SAMPLE_RATE, out value);
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.SAMPLE_RATE, value);
                }
            }

            public float ActualSampleRate
            {
                get
                {
                    // The device-reported rate is asked for only when the protocol supports the
                    // ADC sample-rate query; a failed read is logged and treated like an
                    // unsupported one.
                    if (com.IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.QUERY_ADC_SAMPLE_RATE))
                    {
                        try
                        {
                            float rateAsFloat;
                            GetArmAttribute(ArmAndEventAttributes.ACTUAL_SAMPLE_RATE, out rateAsFloat);
                            return rateAsFloat;
                        }
                        catch (Exception e)
                        {
                            RALMEDEX.Utilities.Logging.APILogger.Log("Failed to get ActualSampleRateHz, ", e);
                        }
                    }

                    //fall-back to just SampleRate as a float
                    return Convert.ToSingle(this.SampleRate);
                }
            }

            public float AAFilter
            {
                get
                {
                    float value;
                    GetArmAttribute(ArmAndEventAttributes.AA_FILTER, out value);
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.AA_FILTER, value);
                }
            }

            public string TestID
            {
                get
                {
                    string value;
                    // The arm attribute gives the first value, but when com is an
                    // IDASCommunication its ConfigData.TestID replaces it; if the as cast yields
                    // null, the NullReferenceException is swallowed and the arm value is kept.
                    GetArmAttribute(ArmAndEventAttributes.TEST_ID, out value);
                    try
                    {
                        value = (com as IDASCommunication).ConfigData.TestID;
                    }
                    catch (Exception)
                    {
                        // ignore the exception
                    }
                    return value;
                }
                set
                {
                    // The device attribute is written first, and the ConfigData copy is then
                    // updated on a best-effort basis, so a failure there does not undo the device
                    // write.
                    SetArmAttribute(ArmAndEventAttributes.TEST_ID, value);
                    try
                    {
                        (com as IDASCommunication).ConfigData.TestID = value;
                    }
                    catch (Exception)
                    {
                        // ignore the exception
                    }
                }
            }

            public string TestDescription
            {
                get
                {
                    string value;
                    // Uses the same lookup order as TestID: the arm attribute first, replaced by
                    // ConfigData.Description whenever that can be read.
                    GetArmAttribute(ArmAndEventAttributes.TEST_DESCRIPTION, out value);
                    try
                    {
                        value = (com as IDASCommunication).ConfigData.Description;
                    }
                    catch (Exception)
                    {
                        // ignore the exception
                    }
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.TEST_DESCRIPTION, value);
                    try
                    {
                        (com as IDASCommunication).ConfigData.Description = value;
                    }
                    catch (Exception)
                    {
                        // ignore the exception
                    }
                }
            }

            public ulong PreTriggerSamples
            {
                get
                {
                    ulong value;
                    GetArmAttribute(ArmAndEventAttributes.PRE_TRIGGER, out value);
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.PRE_TRIGGER, value);
                }
            }

            public ulong PostTriggerSamples
            {
                get
                {
                    ulong value;
                    GetArmAttribute(ArmAndEventAttributes.POST_TRIGGER, out value);
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.POST_TRIGGER, value);
                }
            }

            public RecordingMode TestType
            {
                get
                {
                    RecordingMode value;
                    GetArmAttribute(ArmAndEventAttributes.TEST_TYPE, out value);
                    return value;
                }
                set
                {
                    SetArmAttribute(ArmAndEventAttributes.TEST_TYPE, value);
                }
            }

            public uint CalculateNumberOfModules(ConfigurationData config, uint numChannels)
            {
                // Uses integer division, so the remainder is dropped: for example, 10 channels
                // gives 3 modules and 2 channels gives 0.
                return numChannels / 3;
            }

            /// <summary>
            /// Reads the stored total sample count for an event, rebuilding it from pre- and
            /// post-trigger counts when the query throws or returns zero.
            /// </summary>
            public ulong GetEventTotalSamples(int eventNum)
            {
                ulong eventTotalSamples = 0;
                bool useBackup = false;

                QueryEventAttribute queryEventCommand = new QueryEventAttribute(com);
                queryEventCommand.EventNumber = (ushort)eventNum;
                queryEventCommand.Key = ArmAndEventAttributes.EVENT_TOTAL_SAMPLES;

                try
                {
                    queryEventCommand.SyncExecute();
                    // The unboxing cast requires Value to be a boxed ulong; a different type
                    // throws here and switches to the backup path.
                    eventTotalSamples = (ulong)queryEventCommand.Value;

                    // A total of zero is treated the same as a failed query.
                    if (eventTotalSamples == 0)
                    {
                        useBackup = true;
                    }
                }
                catch (Exception)
                {
                    useBackup = true;
                }
                if (useBackup)
                {
                    try
                    {
                        QueryEventAttribute queryCommand = new QueryEventAttribute(com);
                        queryCommand.EventNumber = (ushort)eventNum;
                        queryCommand.Key = ArmAndEventAttributes.PRE_TRIGGER;
                        queryCommand.SyncExecute();
                        ulong preTriggerSamples = (ulong)queryCommand.Value;

                        queryCommand = new QueryEventAttribute(com);
                        queryCommand.EventNumber = (ushort)eventNum;
                        queryCommand.Key = ArmAndEventAttributes.POST_TRIGGER;
                        queryCommand.SyncExecute();
                        ulong postTriggerSamples = (ulong)queryCommand.Value;

                        // The extra 1 counts the trigger sample itself; for example, 1000
                        // pre-trigger and 4000 post-trigger samples give 5001.
                        eventTotalSamples = preTriggerSamples + postTriggerSamples + 1;

                        // Writes the computed total back to the event, so later calls can read
                        // EVENT_TOTAL_SAMPLES directly without recomputing it.
                        SetEventAttribute setCommand = new SetEventAttribute(com);
                        setCommand.EventNumber = (ushort)eventNum;
                        ((SetAttribute<ArmAndEventAttributes>)setCommand).SetValue(
                            ArmAndEventAttributes.EVENT_TOTAL_SAMPLES, 
                            eventTotalSamples,
                            true);
                        setCommand.SyncExecute();
                    }
                    catch (Exception ex)
                    {
                        // Any failure while recomputing or writing the total is wrapped, so
                        // callers see one exception type for the backup path.
                        throw new ApplicationException("encountered problem re-querying pre/post samples after initial total sample request failure", ex);
                    }
                }

                return eventTotalSamples;
            }

            public ulong GetEventTriggerSampleNumber(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.EVENT_TRIGGER_SAMPLE_NUMBER;
                try
                {
                    // Any failure reading this attribute gives 0, so callers cannot tell a failure
                    // apart from a real sample number of 0.
                    cmd.SyncExecute();
                }
                catch (Exception)
                {
                    // ignore the exception as this is an optional api
                    return 0;
                }
                if (cmd.Value == null)
                {
                    // the value is null, can't send to a ulong without an exception, even with an as cast
                    return 0;
                }
                return (ulong)cmd.Value;
            }

            public void SetEventTriggerSampleNumber(int eventNum, ulong sampleNumber)
            {
                SetEventAttribute cmd = new SetEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.SetValue(ArmAndEventAttributes.EVENT_TRIGGER_SAMPLE_NUMBER, sampleNumber, true);
                cmd.SyncExecute();
            }

            public ulong GetEventStartRecordSampleNumber(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.EVENT_START_RECORDING_SAMPLE_NUMBER;
                try
                {
                    cmd.SyncExecute();
                }
                catch (Exception)
                {
                    // ignore the exception as this is an optional api
                    return 0;
                }
                // There is no null check here, unlike GetEventTriggerSampleNumber, so a null Value
                // throws on unboxing.
                return (ulong)cmd.Value;
            }

            public uint GetEventSamplerate(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.SAMPLE_RATE;
                cmd.SyncExecute();
                return (uint)cmd.Value;
            }

            public uint GetEventTotalChannels(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.ACTIVE_CHANNELS;
                cmd.SyncExecute();
                // Value must be a boxed byte, because unboxing as any other type throws
                // InvalidCastException; the byte is then widened to uint.
                return (byte)cmd.Value;
            }

            public virtual DateTime GetEventStartTime(int eventNum)
            {
                // Returns DateTime with zero ticks (midnight, 1 January 0001) unless a derived
                // class overrides it.
                return (new DateTime(0));
            }

            public double GetEventAAFilter(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.AA_FILTER;
                cmd.SyncExecute();
                // Value must be a boxed float, which is then widened to double.
                return (float)cmd.Value;
            }

            public double GetEventExcitation(int eventNum)
            {

                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                throw new ApplicationException("GetEventExcitation needs to be implemented by channel ...");
            }

            private int[] GetLevelTriggerQualificationSamples(int eventNum)
            {
                try
                {
                    QueryEventAttribute cmd = new QueryEventAttribute(com);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.LEVEL_TRIGGER_QUALIFICATION_SAMPLES;
                    cmd.SyncExecute();
                    // Failures are rethrown as ApplicationException with the event number in the
                    // message; GetEventLevelTriggerT0AdjustmentSamples and
                    // GetEventLevelTriggerSeen catch these.
                    return (int[])cmd.Value;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("encountered problem getting number of level trigger qualification samples from hardware for event " + eventNum.ToString(), ex);
                }
            }
            private bool[] GetLevelTriggerSeen(int eventNum)
            {
                try
                {
                    QueryEventAttribute cmd = new QueryEventAttribute(com);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.LEVEL_TRIGGERED;
                    cmd.SyncExecute();
                    return (bool[])cmd.Value;
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("encountered problem getting \"level trigger seen\" condition from hardware for event " + eventNum.ToString(), ex);
                }
            }

            /// <summary>
            /// Pairs each adjustment with the level-triggered flag at the same index, keeping an
            /// adjustment only where the flag is true; for example, adjustments [5, 7, 9] with
            /// flags [true, false] give [5, null, null].
            /// </summary>
            public int?[] GetEventLevelTriggerT0AdjustmentSamples(int eventNum)
            {
                try
                {
                    QueryEventAttribute cmd = new QueryEventAttribute(com);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.LEVEL_TRIGGER_T0_ADJUSTMENT_SAMPLES;
                    cmd.SyncExecute();
                    //This data was set in parallel with LEVEL_TRIGGERED condition.
                    //So, we need to be low level here, and query the conditions, as well as the 
                    //sample number adjustments...
                    int[] sampleAdjusts = (int[])cmd.Value;
                    bool[] levelTriggered = this.GetLevelTriggerSeen(eventNum);

                    // The result length follows the adjustment array; any index past the end of
                    // the flag array becomes null.
                    int?[] ret = new int?[sampleAdjusts.Length];

                    for (int i = 0; i < ret.Length; i++)
                    {
                        ret[i] = (i < levelTriggered.Length && levelTriggered[i] == true) ? new int?(sampleAdjusts[i]): null;
                    }
                    return ret;
                }
                catch (Exception)
                {
                    // Any failure, including one from GetLevelTriggerSeen, makes the whole result
                    // null rather than an array of nulls.
                    return null;
                }
            }

            public bool[] GetEventLevelTriggerSeen(int eventNum)
            {
                try
                {
                    return GetLevelTriggerSeen(eventNum);
                }
                catch (Exception)
                {
                    // Failures give an empty array, so callers can index it only after checking
                    // Length.
                    return new bool[0];
                }
            }

            public bool EventHasBeenDownloaded(int eventNum, out uint flag)
            {
                try
                {
                    QueryEventAttribute cmd = new QueryEventAttribute(com);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.EVENT_HAS_BEEN_DOWNLOADED;
                    cmd.SyncExecute();
                    // Value must be a boxed uint; any non-zero flag counts as downloaded, and on
                    // failure the flag is set to 0 and the method returns false.
                    flag = (uint)cmd.Value;
                    return flag != 0;
                }
                catch (Exception)
                {
                    flag = 0;
                    return false;
                }
            }
            public void SetEventDownloaded(int eventNum, uint flag)
            {
                SetEventAttribute cmd = new SetEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                // Writes the given flag value as is; EventHasBeenDownloaded reads it back and
                // treats any non-zero value as downloaded.
                cmd.SetValue(ArmAndEventAttributes.EVENT_HAS_BEEN_DOWNLOADED, flag, true);
                cmd.SyncExecute();
            }

            public string GetEventID(int eventNum)
            {
                try
                {
                    // Takes the ID from the event's XML configuration first; any exception from
                    // retrieval or deserialization falls through to the raw attribute query below.
                    string xmlConfig = RetrieveEventXMLConfig(eventNum, null);
                    return ConfigurationData.DeserializeFromString(xmlConfig).TestID;
                }
                catch (Exception)
                {
                    // if the xml config value was not available, fall through to the existing implementation
                }

                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.EVENT_ID;
                cmd.SyncExecute();
                // should come back a string as a byte array
                var testID = cmd.Value as byte[];
                // When Value is neither a byte array nor a string, this returns null.
                if (testID == null)
                {
                    return cmd.Value as string;
                }
                return System.Text.Encoding.UTF8.GetString(testID);
            }

            public UInt16 GetEventFaultFlags(int eventNum)
            {
                // When the protocol does not support event config queries, 0 is returned, which
                // looks the same as no fault flags.
                if (com.IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.QUERY_EVENT_CONFIG_DATA))
                {
                    //this query has a longer than normal timeout to allow for multiple long erase or found events
                    QueryEventAttribute cmd = new QueryEventAttribute(com, 120000);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.EVENT_FAULT_FLAGS;
                    cmd.SyncExecute();
                    // should come back a number
                    return (UInt16)cmd.Value;
                }
                else
                {
                    return 0;
                }
            }

            public byte GetEventArmAttempts(int eventNum)
            {
                // When the protocol does not support the arm-attempts query, the method returns 0
                // without contacting the device.
                if (com.IsCommandSupported(RALMEDEX.DASLib.Communication.ProtocolLimited.Commands.QUERY_EVENT_ARM_ATTEMPTS))
                {
                    //this query has a longer than normal timeout to allow for multiple long erase or found events
                    QueryEventAttribute cmd = new QueryEventAttribute(com, 120000);
                    cmd.EventNumber = (ushort)eventNum;
                    cmd.Key = ArmAndEventAttributes.EVENT_ARM_ATTEMPTS;
                    cmd.SyncExecute();
                    // should come back a number
                    return (byte)cmd.Value;
                }
                else
                {
                    return 0;
                }
            }

            public string GetEventDescription(int eventNum)
            {
                QueryEventAttribute cmd = new QueryEventAttribute(com);
                cmd.EventNumber = (ushort)eventNum;
                cmd.Key = ArmAndEventAttributes.EVENT_DESCRIPTION;
                cmd.SyncExecute();
                // should come back a string as a byte array
                var description = cmd.Value as byte[];
                // An empty byte array goes to the string cast, which yields null for a byte[], so
                // an empty description returns null instead of an empty string.
                if (description == null || description.Length == 0)
                {
                    return cmd.Value as string;
                }
                return System.Text.Encoding.UTF8.GetString(description);
            }
        }
    }
}
