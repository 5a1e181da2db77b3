using System.Configuration;

namespace RALMEDEX.DASLib.Settings.Properties
{
    /// <summary>
    /// The library's settings; the files name the class, and read none of its values yet.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());
    }
}
