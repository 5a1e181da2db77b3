// A stand-in for recorder hardware, not a recorder: serves the units named on the command line
// on loopback ports until the program is stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// DeviceStandIn MODEL:SERIAL:PORT[:MODULES] ...  e.g. Ribeye:RB0001:5001:2
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: DeviceStandIn MODEL:SERIAL:PORT[:MODULES] ...");
                return 2;
            }
            List<StandIn> standIns = new List<StandIn>();
            foreach (string arg in args)
            {
                string[] parts = arg.Split(':');
                int modules = parts.Length > 3 ? int.Parse(parts[3]) : 1;
                StandIn standIn = new StandIn(Create(parts[0], parts[1], modules), int.Parse(parts[2]));
                standIns.Add(standIn);
                Console.WriteLine("{0} {1} on {2}", parts[0], parts[1], standIn.ConnectString);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// The stand-in unit of the model.
        /// </summary>
        public static Unit Create(string model, string serialNumber, int modules)
        {
            switch (model)
            {
                case "Ribeye":
                    return new RibeyeUnit(serialNumber, modules);
                case "Slice":
                case "Slice1_5":
                case "Slice2":
                case "Slice6":
                case "Slice6Air":
                case "Slice6ABR":
                case "Slice6DB":
                case "Slice6DB3":
                case "SliceProDB":
                case "SliceTC":
                case "PowerPro":
                case "TSRAIR":
                    return new SliceUnit(model, serialNumber, modules);
                case "TDAS":
                    return new TdasUnit(serialNumber, modules);
                case "SliceDB":
                    return new SliceDBUnit(serialNumber, modules);
                default:
                    throw new ArgumentException("No stand-in for model " + model);
            }
        }
    }
}
