/*
 * Holds one snapshot of arm, trigger, recording and fault flags, together with sample progress and
 * voltages, as plain settable properties with no logic of its own.
 */
using System;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Utility;

namespace RALMEDEX.DASLib.Service
{
    public class ArmStatus
    {
        public bool IsArmed { get; set; }
        public bool IsTriggered { get; set; }
        public bool IsRecording { get; set; }
        public bool IsFaulted { get; set; }
        public bool IsInRealtime { get; set; }
        public double TimeRemainingSeconds { get; set; }
        public UInt64 TotalSamples { get; set; }
        public UInt64 CurrentSample { get; set; }
        public UInt32 SampleRate { get; set; }
        /// <summary>
        /// Nullable, so this stays null unless assigned, whereas the non-nullable members default
        /// to false or zero.
        /// </summary>
        public double? InputMilliVolts { get; set; }
        public double? BatteryMilliVolts { get; set; }
        public int EventNumber { get; set; }
        public int RecordingMode { get; set; }
        public string FaultMessage { get; set; }
        public bool IsRearming { get; set; }
    }
}
