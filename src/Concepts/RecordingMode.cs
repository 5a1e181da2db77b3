namespace RALMEDEX.DAS.Concepts.Test.Module
{
    /// <summary>
    /// How a module records. The names are written into the setup XML; names for one mode
    /// share one value.
    /// </summary>
    public enum RecordingMode
    {
        Undefined = 0,
        CircularBuffer = 1,
        RecordOnTrigger = CircularBuffer,
        RecorderMode = 2,
        RecordOnTriggerWithPrecaptureSamples = 3,
        TriggerStop = 4,
        TriggerStopFlush = 5,
        TriggerRestart = 6,
        Set_LowSpeed_Mode = 7,
        SlowSampleSingleTrigger = Set_LowSpeed_Mode,
        Set_HighSpeed_Mode = 8,
        Acceleration = 9,
        Deceleration = 10,
        AngularRate = 11,
        Wheelspeed_Xaxis = 12,
        Wheelspeed_Yaxis = 13
    }
}
