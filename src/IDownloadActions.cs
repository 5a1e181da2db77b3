/*
 * Declares the internal download operations. Cancel and ClearCancel take no callback, while the
 * others report through a ServiceCallback with userData.
 */
namespace RALMEDEX.DASLib.Service
{
    interface IDownloadActions
    {
        void Download(ServiceCallback callback, object userData);

        void Cancel();

        void ClearCancel();

        void QueryDownload(ServiceCallback callback, object userData, int eventIndex);

        void QueryDownloadedStatus(ServiceCallback callback, object userData);

        void SetTriggerSampleNumbers(ServiceCallback callback, object userData);

        /// <summary>
        /// triggerSamples is an array, so one event can carry several trigger sample positions.
        /// </summary>
        void SetEventInfo(int eventIndex, string id, System.Guid guid, ulong totalSamples, ulong[] triggerSamples, ulong startRecordSample, ServiceCallback callback, object userData);
    }
}
