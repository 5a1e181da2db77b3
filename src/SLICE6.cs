using System;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.Utilities.Logging;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Utility;
using SystemAttributes = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes;
using System.IO.Compression;
namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// SLICE6 specific service. This service overrides and adds SLICE6 specific implementations. Anything that is common between SLICE6 
    /// and SLICE 6 Ethernet should be added to the SLICE6_Base class.
    /// </summary>
    /// <typeparam name="T"> The communication type being used</typeparam>
    public class SLICE6<T> : SLICE6_Base<T>, IDASReconfigure where T : IConnection, new()
    {
        /// <summary>
        /// Caches the value read back from the device; -1 means it has not been read yet, so the
        /// next get goes to the device. SetMaxModuleCount clears it.
        /// </summary>
        private int _maxModuleCountSLICE6 = -1;

        void IDASReconfigure.SetMaxModuleCount(int count)
        {
            this._maxModuleCountSLICE6 = -1;
            try
            {
                if (DASInfo != null && DASInfo.Modules != null && DASInfo.Modules.Length > 0)
                {
                    // The power supply of module 0 is disabled first, and only when module info
                    // exists; with no modules known, the attribute is written directly.
                    this.DisablePowerSupply(this.DASInfo.Modules[0].TypeOfModule, 1);
                }

                SetSystemAttributeSLICE2 setSysCmd = new SetSystemAttributeSLICE2(this);
                // The count is cast to byte, so values above 255 wrap before they reach the
                // device.
                setSysCmd.SetValue(SystemAttributesSLICE2.MaxModuleCount, (byte)count);
                setSysCmd.SyncExecute();
            }
            catch (Exception ex)
            {
                APILogger.Log("Failed to set max module count", this.SerialNumber, ex);
                throw;
            }
        }

        int IDASReconfigure.GetMaxModuleCount()
        {
            // A cached value is returned without a device query; SetMaxModuleCount clears it, so
            // the count read after a set is the device's.
            if ((-1) != this._maxModuleCountSLICE6)
            {
                return this._maxModuleCountSLICE6;
            }

            try
            {
                QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(this);
                query.Key = SystemAttributesSLICE2.MaxModuleCount;
                query.SyncExecute();

                this._maxModuleCountSLICE6 = System.Convert.ToInt32(query.Value);

                return System.Convert.ToInt32(query.Value);
            }
            catch (Exception ex)
            {
                APILogger.Log("Failed to get max module count", this.SerialNumber, ex);
            }

            // On a query failure the known module count is used, 0 when no modules are known yet.
            return (this.DASInfo != null && this.DASInfo.Modules != null) ? this.DASInfo.Modules.Length : 0;
        }
    }
}
