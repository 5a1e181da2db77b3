namespace RALMEDEX.DASLib.Service
{
    using RALMEDEX.DASLib.Command;
    using RALMEDEX.DASLib.Command.SLICE;
    using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
    using System;

    public class SLICE2<T> : SLICE2_Base<T>, IDASReconfigure where T: RALMEDEX.DASLib.Connection.IConnection, new()
    {
        /// <summary>
        /// -1 means not read yet. GetMaxModuleCount caches the first value it reads, and
        /// SetMaxModuleCount clears it.
        /// </summary>
        private int _maxModuleCount = -1;

        void IDASReconfigure.SetMaxModuleCount(int count)
        {
            this._maxModuleCount = -1;
            try
            {
                // Power to the first module is turned off before the count is changed, but only
                // when module info is known.
                if ((base.DASInfo != null) && (base.DASInfo.Modules != null) && (base.DASInfo.Modules.Length > 0))
                {
                    base.DisablePowerSupply(base.DASInfo.Modules[0].TypeOfModule, 1);
                }
                SetSystemAttributeSLICE2 cmd = new SetSystemAttributeSLICE2(this);
                // The count is sent as a byte, so values outside 0 to 255 wrap. Failures are
                // logged and thrown.
                cmd.SetValue(SystemAttributesSLICE2.MaxModuleCount, (byte)count, true);
                cmd.SyncExecute();
            }
            catch (Exception exception)
            {
                RALMEDEX.Utilities.Logging.APILogger.Log(new object[] { "Failed to set max module count", base.SerialNumber, exception });
                throw;
            }
        }

        int IDASReconfigure.GetMaxModuleCount()
        {
            if (-1 == this._maxModuleCount)
            {
                try
                {
                    QuerySystemAttributeSLICE2 query = new QuerySystemAttributeSLICE2(this) {
                        Key = SystemAttributesSLICE2.MaxModuleCountRep
                    };
                    query.SyncExecute();
                    this._maxModuleCount = Convert.ToInt32(query.Value);
                    return Convert.ToInt32(query.Value);
                }
                catch (Exception exception)
                {
                    RALMEDEX.Utilities.Logging.APILogger.Log(new object[] { "Failed to get max module count", base.SerialNumber, exception });
                }
                // On failure, the number of known modules (0 when none are known yet) is returned
                // instead and nothing is cached, so the next call tries again.
                return ((base.DASInfo != null) && (base.DASInfo.Modules != null)) ? base.DASInfo.Modules.Length : 0;
            }
            return this._maxModuleCount;
        }
    }
}
