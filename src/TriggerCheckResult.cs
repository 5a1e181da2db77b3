using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// measured milliVolt parameter values that are used in diagnostics to determine
    //  met QC performance benchmarks
    /// </summary>
    public class BaseInputValues
    {
        /// <summary>
        /// Plain value holder; units are in the names, millivolts and degrees Celsius.
        /// </summary>
        public double InputMilliVolts { get; set; }
        public double BatteryMilliVolts { get; set; }
        public bool BatteryIsCharging { get; set; }
        public double TemperatureC { get; set; }
    }

    public class TriggerCheckResult
    {
        /// <summary>
        /// Is* fields report the present state; Has* fields report whether the state occurred at
        /// any time.
        /// </summary>
        public bool IsStatusGood { get; set; }
        public bool IsStartRecordActive { get;set; }
        public bool HasStartRecordBeenActive { get; set; }
        public bool IsTriggered { get; set; }
        public bool HasTriggered { get; set; }
    }
}
