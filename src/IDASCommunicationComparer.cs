/*
 * Orders IDASCommunication devices by SerialNumber and puts a null device before any non-null one,
 * so the comparer can drive sorting or sorted collections.
 */
using System;
using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    public class IDASCommunicationComparer : IComparer<IDASCommunication>
    {
        public int Compare(IDASCommunication x, IDASCommunication y)
        {
            if (x == null && y == null)
            {
                return 0;
            }
            else if (x != null && y == null)
            {
                return 1;
            }
            else if (x == null && y != null)
            {
                return -1;
            }
            // Check whether the compared objects are reference equal.
            if (Object.ReferenceEquals(x, y)) return 0;

            // Two different objects with the same serial number compare as 0, which matches the
            // serial-number equality of IDASCommunicationEqComparer.
            return x.SerialNumber.CompareTo(y.SerialNumber);
        }
    }
}
