namespace RALMEDEX.DAS.Concepts.Test.Module
{
    /// <summary>
    /// How a module records an event. Member names are written into the setup XML and parsed
    /// back, so they are the file format; the numeric value travels to SLICE units as the one-byte
    /// test type attribute and to SLICE DB units as the recording mode. Each family accepts its own
    /// names: SLICE CircularBuffer, RecorderMode and the ISO modes; TDAS TriggerStop and
    /// TriggerRestart; Ribeye Set_LowSpeed_Mode and Set_HighSpeed_Mode. Names for one mode share
    /// one value.
    /// </summary>
    public enum RecordingMode
    {
        /// <summary>
        /// No mode chosen.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Single trigger at a slow sample rate; the mode of a newly built module.
        /// </summary>
        SlowSampleSingleTrigger = 1,

        /// <summary>
        /// Records continuously into a circular buffer; the trigger ends the event after the
        /// post-trigger time, keeping the pre-trigger samples.
        /// </summary>
        CircularBuffer = 2,

        /// <summary>
        /// TDAS name of CircularBuffer: the trigger stops the running recording.
        /// </summary>
        TriggerStop = CircularBuffer,

        /// <summary>
        /// Recording begins at the start record signal and runs for the event length; the trigger
        /// marks time zero.
        /// </summary>
        RecorderMode = 3,

        /// <summary>
        /// TDAS name of RecorderMode: samples count from the start of recording.
        /// </summary>
        TriggerRestart = RecorderMode,

        /// <summary>
        /// TDAS auto mode: trigger stop, flushing the recording (not supported on a TOM).
        /// </summary>
        TriggerStopFlush = 4,

        /// <summary>
        /// Recording starts at the trigger.
        /// </summary>
        RecordOnTrigger = 5,

        /// <summary>
        /// Recording starts at the trigger and keeps the pre-trigger samples captured before it.
        /// </summary>
        RecordOnTriggerWithPrecaptureSamples = 6,

        /// <summary>
        /// ISO deceleration mode (needs the unit's polynomial command).
        /// </summary>
        Deceleration = 7,

        /// <summary>
        /// ISO acceleration mode (needs the unit's polynomial command).
        /// </summary>
        Acceleration = 8,

        /// <summary>
        /// ISO angular rate mode (needs the unit's filter command).
        /// </summary>
        AngularRate = 9,

        /// <summary>
        /// ISO wheel speed mode, X axis (needs the unit's filter command).
        /// </summary>
        Wheelspeed_Xaxis = 10,

        /// <summary>
        /// ISO wheel speed mode, Y axis (needs the unit's filter command).
        /// </summary>
        Wheelspeed_Yaxis = 11,

        /// <summary>
        /// Ribeye low speed mode: armed with the post-trigger time and no stop time.
        /// </summary>
        Set_LowSpeed_Mode = 12,

        /// <summary>
        /// Ribeye high speed mode: armed with a stop time of the pre- plus post-trigger time.
        /// </summary>
        Set_HighSpeed_Mode = 13,
    }
}
