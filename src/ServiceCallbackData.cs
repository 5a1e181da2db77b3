using System;
using System.Collections.Generic;
using System.Linq;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// The result of one callback. DataSamples is filled only for NewData calls.
    /// </summary>
    public class ServiceCallbackData
    {
        public enum CallbackStatus
        {
            /// <summary>
            /// Used for progress reporting callbacks
            /// </summary>
            ProgressReport,
            /// <summary>
            /// Used during downloads to signal that this callback includes new data
            /// </summary>
            NewData,
            /// <summary>
            /// Used to indicate a timeout
            /// </summary>
            Timeout,
            /// <summary>
            /// Used to indicate that the command has completed successfully
            /// </summary>
            Success,
            /// <summary>
            /// Used to indicate that the command has failed.  Check return message for reason code
            /// </summary>
            Failure,
            /// <summary>
            /// used to indicate that the operation has been canceled
            /// </summary>
            Canceled,
            InvalidParameters,
        };

        public CallbackStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public Exception ErrorException { get; set; }
        public int ProgressValue { get; set; }
        public object UserData { get; set; }


        /// <summary>
        /// For NewData calls, this field will stored any data parsed from the DAS.
        /// </summary>
        public SampleData[] DataSamples
        {
            get
            {
                // The getter returns a new array each time, so changing the array does not change
                // the stored samples.
                return _Data.ToArray();
            }
            set
            {
                // The setter copies the input, so later changes to the caller's array are not
                // seen; a null value throws from the List constructor.
                _Data = new List<SampleData>(value);
            }
        }

        private IList<SampleData> _Data = new List<SampleData>();

        public void AddSampleData(System.Int16[][] data, ulong sampleNumber)
        {
            _Data.Add(new SampleData(data, sampleNumber));
        }

        public SampleData GetSampleData(int index)
        {
            // Throws ArgumentOutOfRangeException if index is outside 0 to GetNumberOfSamples()
            // minus one.
            return _Data[index];
        }

        public int GetNumberOfSamples()
        {
            return _Data.Count;
        }
    }

    /// <summary>
    /// One sample block read from the unit, tagged with the sample number it starts at. Data is
    /// stored as given, without a copy.
    /// </summary>
    public class SampleData
    {
        public System.Int16[][] Data { get; set; }
        public ulong SampleNumber { get; set; }

        public SampleData(System.Int16[][] data, ulong sampleNumber)
        {
            Data = data;
            SampleNumber = sampleNumber;
        }
    }
}
