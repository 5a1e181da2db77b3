using System;

namespace RALMEDEX.DASLib.Service
{
    #region IDASCommuncation Interface
    /// <summary>
    /// Aggregates every per-unit capability interface, so one object represents one recorder;
    /// IComparable allows sorting units and IDisposable means callers must dispose it.
    /// </summary>
    public interface IDASCommunication :
        IConfiguration,
        IDiagnos,
        ITriggerCheck,
        IRealTime,
        IArmStatus,
        IDownload,
        IInformation,
        IComparable<IDASCommunication>,
        IDisposable,
        IAutoArmStatus,
        IAutoArmed,
        IRangeBandwidthLimited,
        ITimeSynchronization
    {
        /// <summary>
        /// read the first use date
        /// </summary>
        void ReadFirstUseDate();

        /// <summary>
        /// Set the "first use date" for the DAS.
        /// </summary>
        void SetFirstUseDate(DateTime date);

        /// <summary>
        /// The date of the first time this DAS was armed.  May be null.
        /// </summary>
        DateTime? FirstUseDate { get; set; }

        /// <summary>
        /// does this DAS support first use date?  (Newer do.)
        /// </summary>
        bool IsFirstUseDateSupported { get; set; }

        /// <summary>
        /// Get the "low" threshold for the input voltage (Think non-charging "batter voltage"
        /// </summary>
        float InputLowVoltage { get; set; }

        /// <summary>
        /// Get the "high" threshold for the input voltage (Think charging "batter voltage"
        /// </summary>
        float InputHighVoltage { get; set; }

        /// <summary>
        /// Get the "low" threshold for the batter voltage
        /// </summary>
        float BatteryLowVoltage { get; set; }

        /// <summary>
        /// Get the "high" threshold for the batter voltage
        /// </summary>
        float BatteryHighVoltage { get; set; }

        /// <summary>
        /// The only settable identity member here; FirmwareVersion is read-only.
        /// </summary>
        string SerialNumber { get; set; }

        string FirmwareVersion { get; }

        /// <summary>
        /// Has the diagnostics test be run?
        /// </summary>
        bool DiagnosticsHasBeenRun { get; set; }

        /// <summary>
        /// Has the configure test been run?
        /// Controls the order of running tests.
        /// </summary>
        bool ConfigureHasBeenRun { get; set; }

        /// <summary>
        /// Configured channels can be fewer than NumberOfChannels, which counts all channels on the
        /// unit.
        /// </summary>
        int NumberOfConfiguredChannels();

        int NumberOfChannels();

        uint MaxSampleRate();

        bool SupportsAutoArm();

        bool SupportsLevelTrigger();

        bool SupportsRealtime();

        bool SupportsMultipleEvents();

        bool SupportsTriggerInversion();

        /// <summary>
        /// InvertTrigger only takes effect on units where SupportsTriggerInversion returns true;
        /// InvertStart pairs with SupportsStartInversion the same way.
        /// </summary>
        bool InvertTrigger { get; set; }

        bool SupportsStartInversion();

        bool InvertStart { get; set; }

        bool IgnoreShortedStart { get; set; }

        bool IgnoreShortedTrigger { get; set; }

        bool SupportsHardwareInputCheck();

        bool SupportsMultipleSampleRealtime();

        bool ControlsDAQ();

        /// <summary>
        /// Checks a rate against the anti-alias filter before it is used.
        /// </summary>
        bool CheckAAF(float rate);

        /// <summary>
        /// When true, diagnostics must run at the recording sample rate.
        /// </summary>
        bool RequireDiagnosticRateMatchSampleRate();

        string GetEventConfigString(int p);
    }

    #endregion
}
