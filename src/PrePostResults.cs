/*
 * Selects pre-event or post-event diagnostics results, with implicit int values 0 and 1.
 */
namespace RALMEDEX.DASLib.Service
{
    public enum PrePostResults : int
    {
        PreEventDiagnosticsResult,
        PostEventDiagnosticsResult
    }
}
