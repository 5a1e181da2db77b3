using System;
using System.Collections.Generic;
using System.Threading;
using DeviceStandIn;
using RALMEDEX.Common.Interface.DASFactory;
using RALMEDEX.DASLib.Service;
using Xunit;
using static RALMEDEX.DASLib.Service.ServiceBase;

namespace DASLib.Tests
{
    /// <summary>
    /// Runs a service call to its end and keeps every callback; connects units to in-process
    /// stand-ins.
    /// </summary>
    public static class ServiceRunner
    {
        /// <summary>
        /// start receives a callback that records each callback and signals on AllFinished; the
        /// list is locked because callbacks can arrive on service threads. If AllFinished does not
        /// come within 30 s, the test fails.
        /// </summary>
        public static List<CallbackData> Run(Action<Callback> start)
        {
            List<CallbackData> seen = new List<CallbackData>();
            ManualResetEvent finished = new ManualResetEvent(false);
            start(data =>
            {
                lock (seen)
                {
                    seen.Add(data);
                }
                if (data.Status == CallbackData.CallbackStatus.AllFinished)
                {
                    finished.Set();
                }
            });
            Assert.True(finished.WaitOne(30000), "the service did not finish");
            return seen;
        }

        /// <summary>
        /// Runs the call and checks that every unit ended in success.
        /// </summary>
        public static List<CallbackData> RunOk(Action<Callback> start)
        {
            List<CallbackData> seen = Run(start);
            foreach (CallbackData data in seen)
            {
                // The message carries the callback's error text and exception, so a failing test
                // shows the cause.
                Assert.True(data.Status != CallbackData.CallbackStatus.Failure && data.Status != CallbackData.CallbackStatus.Canceled, data.ErrorMessage + " " + data.ErrorException);
            }
            return seen;
        }

        public static IDASCommunication Connect(StandIn standIn)
        {
            return DASFactory.Connect(standIn.ConnectString);
        }
    }
}
