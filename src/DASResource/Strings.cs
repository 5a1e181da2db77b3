/*
 * Holds the library's messages as read-only properties, each returning a fixed English literal.
 * Messages with {n} items are composite format strings for string.Format, and the caller must pass
 * an argument for every index used, or Format throws FormatException. Messages ending in ": " have
 * no placeholder and are prefixes that the failure text is appended to. Several groups repeat the
 * same text under separate names, one per service or unit family, so editing one message leaves
 * its twins unchanged.
 */
namespace RALMEDEX.DASLib.DASResource
{
    /// <summary>
    /// The messages the library reports.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The same text appears as the configuration, diagnostics, realtime and trigger check
        /// Verify_Err1; each is its own literal.
        /// </summary>
        public static string ArmingService_Verify_Err1 => "A unit in the list is null.";

        public static string ArmingService_Verify_Err2 => "A unit in the list cannot be armed.";

        public static string ConfigurationService_ConfigurationValidEx_Err1 => "The setup is not valid for this unit.";

        public static string ConfigurationService_Verify_Err1 => "A unit in the list is null.";

        public static string ConfigurationService_Verify_Err2 => "A unit in the list cannot be configured.";

        public static string DiagnosticsService_Verify_Err1 => "A unit in the list is null.";

        public static string DiagnosticsService_Verify_Err2 => "A unit in the list does not support diagnostics.";

        /// <summary>
        /// One message covers both a null unit and a unit that cannot download, so the text alone
        /// does not tell the two apart.
        /// </summary>
        public static string DownloadService_Verify_Err1 => "A unit in the list is null or cannot download.";

        /// <summary>
        /// {0} takes the unit; no other argument is read.
        /// </summary>
        public static string InvalidConfig => "The setup of unit {0} is not valid.";

        public static string RealtimeService_Verify_Err1 => "A unit in the list is null.";

        public static string RealtimeService_Verify_Err2 => "A unit in the list does not support realtime.";

        /// <summary>
        /// The exception text is appended, so "The cancel callback failed: " + "x" reads "The
        /// cancel callback failed: x".
        /// </summary>
        public static string RibeyeAsyncInfoCancelError => "The cancel callback failed: ";

        public static string RibeyeAsyncInfoError => "The error callback failed: ";

        public static string RibeyeAsyncInfoNewDataError => "The new data callback failed: ";

        public static string RibeyeAsyncInfoProgressError => "The progress callback failed: ";

        public static string RibeyeAsyncInfoSuccessError => "The success callback failed: ";

        /// <summary>
        /// {0} is the one channel at fault.
        /// </summary>
        public static string Ribeye_VerifyConfig_ProportionalNotSupported => "Channel {0}: proportional to excitation is not supported.";

        /// <summary>
        /// The SLICE callback messages repeat the Ribeye ones word for word, and so do the TDAS
        /// ones further down.
        /// </summary>
        public static string SLICEAsyncInfoCancelError => "The cancel callback failed: ";

        public static string SLICEAsyncInfoError => "The error callback failed: ";

        public static string SLICEAsyncInfoNewDataError => "The new data callback failed: ";

        public static string SLICEAsyncInfoProgressError => "The progress callback failed: ";

        public static string SLICEAsyncInfoSuccessError => "The success callback failed: ";

        /// <summary>
        /// This is a prefix like the callback messages, followed by the reason the next block did
        /// not start.
        /// </summary>
        public static string SLICEDownloadExtraDownloadStartError => "The next download block could not be started: ";

        /// <summary>
        /// {0} is the unit whose status was not recognised.
        /// </summary>
        public static string ServiceBase_MyCallback_Err1 => "Unit {0} reported an unknown status.";

        /// <summary>
        /// Neither of these messages has a placeholder, so arguments passed to Format are ignored.
        /// </summary>
        public static string ServiceBase_Verify_Err1 => "The list of units is empty.";

        public static string ServiceBase_Verify_Err2 => "No callback was given.";

        public static string Slice_DownloadEventCallback_Err1 => "The unit failed to send event data.";

        public static string Slice_Download_Err1 => "Nothing to download was requested.";

        /// <summary>
        /// The unit comes first, before a colon, so Format with "U1" gives "U1: the unit is not
        /// connected."
        /// </summary>
        public static string Slice_LaunchAsyncWorker_Err1 => "{0}: the unit is not connected.";

        public static string Slice_LaunchAsyncWorker_Err2 => "{0}: the work could not be started.";

        public static string Slice_QueryDownload_Err1 => "The events could not be read from the unit.";

        public static string Slice_RetrieveAttributes_Err2 => "The stored setup could not be read.";

        public static string Slice_RetrieveAttributes_Err3 => "The stored setup is incomplete.";

        public static string Slice_RetrieveAttributes_Err4 => "The stored setup does not match the unit.";

        public static string Slice_RetrieveEventAttributes_Err1 => "The event's setup could not be read.";

        public static string Slice_RetrieveEventAttributes_Err2 => "The event's setup is incomplete.";

        public static string Slice_VerifyConfig_Err1 => "There is no setup.";

        /// <summary>
        /// {0} is the module; the one text covers both zero channels and too many.
        /// </summary>
        public static string Slice_VerifyConfig_Err10 => "Module {0} has no channels or more than it can hold.";

        /// <summary>
        /// Here and in the channel messages below, {0} is the module and {1} the channel, in that
        /// order.
        /// </summary>
        public static string Slice_VerifyConfig_Err11 => "Module {0} channel {1} belongs to another module.";

        public static string Slice_VerifyConfig_Err12 => "Module {0} channel {1} has the wrong channel number.";

        public static string Slice_VerifyConfig_Err13 => "Module {0} channel {1} has an unsupported mode.";

        public static string Slice_VerifyConfig_Err14 => "Module {0} channel {1} is not an analog input.";

        public static string Slice_VerifyConfig_Err15 => "Module {0} channel {1} has an unsupported bridge.";

        /// <summary>
        /// This message needs four arguments: module, channel, then lower and upper resistance. For
        /// example, (2, 5, 120, 1000) gives "Module 2 channel 5: the bridge resistance must be
        /// between 120 and 1000 ohms."
        /// </summary>
        public static string Slice_VerifyConfig_Err16 => "Module {0} channel {1}: the bridge resistance must be between {2} and {3} ohms.";

        public static string Slice_VerifyConfig_Err17 => "Module {0} channel {1}: the anti-alias filter cannot be bypassed.";

        public static string Slice_VerifyConfig_Err18 => "Module {0} channel {1}: the range is negative.";

        public static string Slice_VerifyConfig_Err19 => "Module {0} channel {1} has no engineering units.";

        public static string Slice_VerifyConfig_Err20 => "Module {0} channel {1} has an unsupported excitation.";

        public static string Slice_VerifyConfig_Err22 => "Module {0} channel {1} has an unsupported zero method.";

        /// <summary>
        /// This message is for a zero-average window whose start is later than its end.
        /// </summary>
        public static string Slice_VerifyConfig_Err23 => "Module {0} channel {1}: the zero average starts after it stops.";

        /// <summary>
        /// This message is for a zero-average window that runs past the end of the recording.
        /// </summary>
        public static string Slice_VerifyConfig_Err25 => "Module {0} channel {1}: the zero average ends after the recording.";

        public static string Slice_VerifyConfig_Err3 => "The setup has no test ID.";

        public static string Slice_VerifyConfig_Err4 => "The setup's modules do not match the unit's.";

        public static string Slice_VerifyConfig_Err5 => "Module {0} is out of order.";

        public static string Slice_VerifyConfig_Err7 => "Module {0} asks for a mode or filter the unit does not support.";

        /// <summary>
        /// {1} is the bare maximum rate, since the text already adds "Hz".
        /// </summary>
        public static string Slice_VerifyConfig_Err8 => "Module {0}: the sample rate is above the maximum of {1} Hz.";

        /// <summary>
        /// {1} is the sample capacity, and the text adds "samples".
        /// </summary>
        public static string Slice_VerifyConfig_Err9 => "Module {0}: the recording is longer than the {1} samples it can hold.";

        /// <summary>
        /// {0} is the unit, as in TriggerShorted.
        /// </summary>
        public static string StartRecordShorted => "The start record input of unit {0} is shorted.";

        public static string TDASAsyncInfoCancelError => "The cancel callback failed: ";

        public static string TDASAsyncInfoError => "The error callback failed: ";

        public static string TDASAsyncInfoNewDataError => "The new data callback failed: ";

        public static string TDASAsyncInfoProgressError => "The progress callback failed: ";

        public static string TDASAsyncInfoSuccessError => "The success callback failed: ";

        /// <summary>
        /// {0} is the unit that has no open link.
        /// </summary>
        public static string TDAS_Download_NotConnected => "Unit {0} is not connected.";

        public static string TriggerCheckService_Verify_Err1 => "A unit in the list is null.";

        /// <summary>
        /// This message is the TriggerCheckService counterpart of the other Verify_Err2 messages.
        /// </summary>
        public static string TriggerCheckService_Verify_Err2 => "A unit in the list cannot check its trigger.";

        public static string TriggerShorted => "The trigger input of unit {0} is shorted.";
    }
}
