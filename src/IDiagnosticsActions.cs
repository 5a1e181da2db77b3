/*
 * Declares the internal diagnostics and trigger-check operations. Each returns void and takes the
 * ServiceCallback and userData as its last two arguments, the reverse of the arming interface,
 * which puts them first.
 */
namespace RALMEDEX.DASLib.Service
{
    interface IDiagnosticsActions
    {
        void PrepareForBridgeResistanceMeasurement(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData);

        void PrepareForDiagnostics(uint DiagnosticsSampleRateHz, float DiagnosticsAAFilterFrequencyHz, ServiceCallback callback, object userData);

        void DiagnosAndGetResults(ServiceCallback callback, object userData);

        /// <summary>
        /// WhichResult selects the pre-event or the post-event result set for the given event
        /// number.
        /// </summary>
        void GetEventDiagnosticsResults(int EventNumber, PrePostResults WhichResult, ServiceCallback callback, object userData);

        void TriggerCheckArm(double delay, double duration, ServiceCallback callback, object userData);

        void TriggerCheckTrigger(ServiceCallback callback, object userData);

        void TriggerCheckDownload(double delay, double duration, ServiceCallback callback, object userData);
    }
}
