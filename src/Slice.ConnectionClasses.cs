/*
 * Adds nested helper types to the partial Slice<T> service and declares the concrete device
 * classes, each binding one device family to a WinUSB or Ethernet connection. Every constructor
 * here except EthernetSliceDB's sets _bSupportsMultipleSampleRealtime, and only WinUSBSlice and
 * EthernetSlice, the two built directly on Slice<T>, set it to true.
 */
using System;
using System.Threading;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DAS.Concepts;
using RALMEDEX.DASLib.Connection;
using static RALMEDEX.DASLib.Service.InfoResult;
using static RALMEDEX.DAS.Concepts.Test.Module.Channel.Sensor;
using RALMEDEX.Utilities.Logging;
using Module = RALMEDEX.DASLib.Service.InfoResult.Module;

namespace RALMEDEX.DASLib.Service
{
    // 'T' represents the default connection type for this communication object
    // All other connection types are included for Covariance support
    public partial class Slice<T> : Communication<T>, IDASCommunication, IConfiguration, IDiagnos, ITriggerCheck, IRealTime,
        IArmStatus, IDownload, IInformation, System.IComparable<IDASCommunication>, System.IDisposable, IAutoArmStatus,
        IAutoArmed, IRangeBandwidthLimited, ITimeSynchronization, IConfigurationActions, IDiagnosticsActions,
        ITriggerCheckActions, IRealTimeActions, IArmActions, IDownloadActions
        where T : IConnection, new()
    {
        /// <summary>
        /// Members take implicit values 0 to 8 in declaration order, so inserting or reordering a
        /// member changes the value of every member after it.
        /// </summary>
        private enum diaglevels
        {
            AUTODIAG_REMOVE_OFFSET,
            AUTODIAG_VOLTAGE_INSERTION,
            AUTODIAG_SHUNT_TEST,
            AUTODIAG_EXCITATION_CHECK,
            AUTODIAG_NOISE_MEASUREMENT,
            AUTODIAG_INPUTV_BACKUPV,
            AUTODIAG_LT_CHECK,
            AUTODIAG_SATURATION,
            AUTODIAG_CALSIG_CHECK,
        };

        /// <summary>
        /// Holds, for one real-time request, its async callback info, a timer, the rate in samples
        /// per second with an interval in milliseconds, and whether several samples may be returned
        /// at once.
        /// </summary>
        protected class RealTimeAsyncPacket
        {
            public SliceServiceAsyncInfo info { get; set; }
            public Timer timer { get; set; }
            public int samplesPerSecond { get; set; }
            public int millisecBetweenSamples { get; set; }
            public bool AllowMultipleSampleRealtime { get; set; }
        }

        private partial class QueryDownloadAsyncInfo : SliceServiceAsyncInfo
        {
            /// <summary>
            /// Passes callback and user data to the base and records which event the download
            /// targets.
            /// </summary>
            public QueryDownloadAsyncInfo(ServiceCallback callback, object userData, int eventIndex) : base(callback, userData)
            {
                this.EventIndex = eventIndex;
            }
        }
    };

    public class WinUSBSlice : Slice<WINUSBConnection>
    {
        public WinUSBSlice()
        {
            // Set to true only in this class and in EthernetSlice.
            _bSupportsMultipleSampleRealtime = true;
        }
    }

    /// <summary>
    /// Built on SLICE2 over the WinUSB connection type, with multiple-sample real-time turned off.
    /// </summary>
    public class CDCUSBSlice : SLICE2<WINUSBConnection>
    {
        public CDCUSBSlice()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class WinUSBSlice1_5 : SLICE1_5<WINUSBConnection>
    {
        public WinUSBSlice1_5()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class WinUSBSlice6 : SLICE6<WINUSBConnection>
    {
        public WinUSBSlice6()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class WinUSBTSRAIR : TSRAIR<WINUSBConnection>
    {
        public WinUSBTSRAIR()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSlice : Slice<EthernetConnection>
    {
        public EthernetSlice()
        {
            _bSupportsMultipleSampleRealtime = true;
        }
    }

    public class EthernetSlice2 : SLICE2<EthernetConnection>
    {
        public EthernetSlice2()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSlice6 : SLICE6<EthernetConnection>
    {
        public EthernetSlice6()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSliceTC : SLICETC<EthernetConnection>
    {
        public EthernetSliceTC()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }
    public class EthernetSlice6Air : SLICE6AIR<EthernetConnection>
    {
        public EthernetSlice6Air()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSlice6ABR : SLICE6ABR<EthernetConnection>
    {
        public EthernetSlice6ABR()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    /// <summary>
    /// This class, EthernetPowerPro, EthernetSlice6DB3 and EthernetSliceProDB all derive from
    /// SLICE6DB&lt;EthernetConnection&gt; with identical bodies, so they differ only by type name.
    /// </summary>
    public class EthernetSlice6DB : SLICE6DB<EthernetConnection>
    {
        public EthernetSlice6DB()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetPowerPro : SLICE6DB<EthernetConnection>
    {
        public EthernetPowerPro()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetTSRAIR : TSRAIR<EthernetConnection>
    {
        public EthernetTSRAIR()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSlice6DB3 : SLICE6DB<EthernetConnection>
    {
        public EthernetSlice6DB3()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSliceProDB : SLICE6DB<EthernetConnection>
    {
        public EthernetSliceProDB()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }


    public class EthernetSlice1_5 : SLICE1_5<EthernetConnection>
    {
        public EthernetSlice1_5()
        {
            _bSupportsMultipleSampleRealtime = false;
        }
    }

    public class EthernetSliceDB : SliceDB<EthernetConnection>
    {
        /// <summary>
        /// True when the unit reports DIAG_GenericGainPlot as supported; IsCommandSupported is
        /// called on each read.
        /// </summary>
        public bool SupportsDiagnostics
        {
            get { return IsCommandSupported(Commands.DIAG_GenericGainPlot); }
        }

        /// <summary>
        /// Adds nothing to the base constructor and leaves _bSupportsMultipleSampleRealtime unset.
        /// </summary>
        public EthernetSliceDB()
            : base()
        {
        }

        /// <summary>
        /// Uses the serial number when it is neither null nor empty, otherwise the base text, so a
        /// unit shows as its serial once that is known.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(SerialNumber))
            {
                return SerialNumber;
            }
            return base.ToString();
        }
    }
}
