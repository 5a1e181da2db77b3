using System;
using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Equality by SerialNumber only, so two connections to the same device collapse in sets and
    /// dictionaries.
    /// </summary>
    public class IDASCommunicationEqComparer : IEqualityComparer<IDASCommunication>
    {
        /// <summary>
        /// two devices are equal when they have the same serial number
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Equals(IDASCommunication x, IDASCommunication y)
        {
            // Two nulls are equal by reference; one null is never equal.
            if (Object.ReferenceEquals(x, y)) return true;
            else if (x == null || y == null) return false;
            else return x.SerialNumber == y.SerialNumber;
        }

        /// <summary>
        /// required by IEqualityComparer interface
        /// </summary>
        /// <param name="idascom"></param>
        /// <returns></returns>
        public int GetHashCode(IDASCommunication idascom)
        {
            if (idascom == null)
            {
                return 0;
            }
            // Matches Equals: equal serial numbers give equal hashes. A null SerialNumber throws
            // here.
            return idascom.SerialNumber.GetHashCode();
        }
    }
}
