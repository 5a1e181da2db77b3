using System;
using System.Collections.Generic;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Equality comparer for analog input channels, meant for de-duplicating them across sets or
    /// dictionaries by hardware position and display order.
    /// </summary>
    public class AnalogInputDASChannelComparer : IEqualityComparer<AnalogInputDASChannel>
    {
        /// <summary>
        /// This comparer will provide essentailly a "unique" AnalogInputDASChannel based on the following characteristcs:
        /// Module ChannelNumber, ModuleArrayIndex, DasSerial, and AbsoluteDisplayOrder.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public bool Equals(AnalogInputDASChannel x, AnalogInputDASChannel y)
        {
            //x & y will be equal "Null", or the same memory reference.
            if (ReferenceEquals(x, y))
                return true;

            //neither x nor y can be null
            if ( (x == null) || (y == null) )
                return false;

            //x and y's module can't be null
            if ( (x.OwningModule == null) || (y.OwningModule == null) )
                return false;

            //x and y's das shouldn't be null
            if ( ( x.OwningModule.OwningDAS == null ) || ( y.OwningModule.OwningDAS == null ) )
                return false;

            //x and y can't have empty das serial numbers (should have already been populated by the das)
            if ( string.IsNullOrEmpty( x.OwningModule.OwningDAS.SerialNumber ) || string.IsNullOrEmpty( y.OwningModule.OwningDAS.SerialNumber ) )
                return false;

            // AbsoluteDisplayOrder is part of the identity, so the same physical channel listed at
            // two display positions counts as two distinct channels.
            bool displayOrderEqual = x.AbsoluteDisplayOrder.Equals(y.AbsoluteDisplayOrder);

            // All four fields must match, and only after both serial numbers are known to be
            // non-empty; two channels that both lack a serial are never equal unless they are the
            // same reference.
            return ((x.ModuleChannelNumber.Equals(y.ModuleChannelNumber)) &&
                    (x.OwningModule.ModuleArrayIndex.Equals(y.OwningModule.ModuleArrayIndex)) &&
                    (x.OwningModule.OwningDAS.SerialNumber.Equals(y.OwningModule.OwningDAS.SerialNumber)) &&
                    (displayOrderEqual));
        }

        /// <summary>
        /// Implement a get hash code for our custom object.  To save time will return the xor of hash codes used to test equality.
        /// </summary>
        /// <param name="analog"></param>
        /// <returns></returns>
        public int GetHashCode(AnalogInputDASChannel analog)
        {
            // Every channel that Equals can never match (null, no module, no DAS, empty serial)
            // hashes to 0, so these share one bucket.
            if (analog == null)
                return 0;

            if (analog.OwningModule == null)
                return 0;

            if (analog.OwningModule.OwningDAS == null)
                return 0;

            if (string.IsNullOrEmpty(analog.OwningModule.OwningDAS.SerialNumber))
                return 0;

            // XOR of the same four fields that Equals compares keeps equal channels hashing alike;
            // two fields with equal hashes cancel to zero, which only costs speed, not
            // correctness.
            return (analog.ModuleChannelNumber.GetHashCode() ^
                    analog.OwningModule.ModuleArrayIndex.GetHashCode() ^
                    analog.OwningModule.OwningDAS.SerialNumber.GetHashCode()
                    ^ (analog.AbsoluteDisplayOrder.GetHashCode()));
        }
    }
}
