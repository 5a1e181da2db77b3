using RALMEDEX.DAS.Concepts;
using RALMEDEX.DAS.Concepts.Test.Module.Channel;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System;
using Module = RALMEDEX.DASLib.Service.InfoResult.Module;
namespace RALMEDEX.DASLib.Service
{
    public class SLICE6DB<T> : SLICE6DB_Base<T>, IDASReconfigure
        where T : IConnection, new()
    {
        /// <summary>
        /// -1 means the maximum has not been read from the unit yet.
        /// </summary>
        private int _maxModuleCountSLICE6 = -1;
        /// <summary>
        /// The power supply of the first module is turned off before the unit is told how many
        /// modules to enable. Failures are logged and thrown. The cached maximum is cleared, so
        /// the next get reads the unit.
        /// </summary>
        void IDASReconfigure.SetMaxModuleCount(int count)
        {
            _maxModuleCountSLICE6 = -1;
            try
            {
                if (DASInfo != null && DASInfo.Modules != null && DASInfo.Modules.Length > 0)
                {
                    DisablePowerSupply(DASInfo.Modules[0].TypeOfModule, 1);
                }
                SetSystemAttributeSLICE2 cmd = new SetSystemAttributeSLICE2(this);
                // The count is cast to a byte, so values above 255 wrap.
                cmd.SetValue(SystemAttributesSLICE2.NUMBER_OF_MODULES_ENABLED, (byte)count);
                cmd.SyncExecute();
            }
            catch(Exception e)
            {
                APILogger.Log("Failed to set max module count", SerialNumber, e);
                throw;
            }
        }

        int IDASReconfigure.GetMaxModuleCount()
        {
            if (-1 == _maxModuleCountSLICE6)
            {
                try
                {
                    QuerySystemAttributeSLICE2 cmd = new QuerySystemAttributeSLICE2(this);
                    cmd.Key = SystemAttributesSLICE2.MAX_NUMBER_OF_MODULES;
                    cmd.SyncExecute();
                    // Cached only on success; after a failure the query is tried again on the next
                    // call.
                    _maxModuleCountSLICE6 = Convert.ToInt32(cmd.Value);
                    return Convert.ToInt32(cmd.Value);
                }
                catch (Exception e)
                {
                    APILogger.Log("Failed to get max module count", SerialNumber, e);
                }
                // Fallback when the query fails: the number of modules currently reported, 0
                // when none are known yet.
                return (this.DASInfo != null && this.DASInfo.Modules != null) ? this.DASInfo.Modules.Length : 0;
            }
            else
            {
                return _maxModuleCountSLICE6;
            }
        }
    }
}
