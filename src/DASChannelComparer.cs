using System;
using System.Collections.Generic;
using RALMEDEX.Common.Interface.DASFactory;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Orders channels by DAS display order, then position in the DAS list, then serial number, and
    /// within one DAS by channel display order, falling back to channel number.
    /// </summary>
    public class DASChannelComparer : IComparer<DASChannel>
    {
        #region Private Fields

        /// <summary>
        /// The list of all logged on dases. Mainly to reference das display order. 
        /// </summary>
        private readonly List<IDASCommunication> _dasList;

        #endregion Private Fields

        #region Constructors

        public DASChannelComparer(List<IDASCommunication> dasList)
        {
            _dasList = dasList;
        }

        #endregion Constructors

        #region Public Methods

        public int Compare(DASChannel left, DASChannel right)
        {
            if (ReferenceEquals(left, right))
                return 0;
            // Nulls sort before any channel.
            if (right == null)
                return 1;
            if (left == null)
                return -1;
            try
            {
                //And the das! frankly this situation should not happen
                if (!ReferenceEquals(left.OwningModule.OwningDAS, right.OwningModule.OwningDAS))
                {
                    var leftDasOrder = left.OwningModule.OwningDAS.ConfigData.DasDisplayOrder;
                    var rightDasOrder = right.OwningModule.OwningDAS.ConfigData.DasDisplayOrder;
                    if (!leftDasOrder.Equals(rightDasOrder))
                        return leftDasOrder.CompareTo(rightDasOrder);
                    else
                    {
                        // IndexOf returns -1 for a DAS missing from the list, so such DASes sort
                        // first among ties.
                        var leftIndex = _dasList.IndexOf(left.OwningModule.OwningDAS);
                        var rightIndex = _dasList.IndexOf(right.OwningModule.OwningDAS);
                        if (!leftIndex.Equals(rightIndex))
                        {
                            return leftIndex.CompareTo(rightIndex);
                        }
                    }
                    return left.OwningModule.OwningDAS.SerialNumber.CompareTo(right.OwningModule.OwningDAS.SerialNumber);
                }

            }
            catch (Exception ex)
            {
                // A failure here is only logged; the comparison continues with channel display
                // order, which may mix channels of different DASes.
                APILogger.Log("DASChannel.Compare - failed to compare das order", ex);
            }

            //the das are the same, the module wasn't set up right if we hit this spot
            //just compare the numbers in this case;  
            //Let's see if we can get the channel display order...
            try
            {
                var leftChannelDisplayOrder = left.OwningModule.OwningDAS.ConfigData.GetDisplayOrder(left.Number);
                var rightChannelDisplayOrder = right.OwningModule.OwningDAS.ConfigData.GetDisplayOrder(right.Number);

                // -1 means no display order; both sides must have one, otherwise the channel
                // number decides.
                if ((leftChannelDisplayOrder != -1) && (rightChannelDisplayOrder != -1))
                {
                    return leftChannelDisplayOrder.CompareTo(rightChannelDisplayOrder);
                }
            }
            catch (Exception ex)
            {
                APILogger.Log("DASChannel.Compare - failed to compare channel display orders", ex);
            }

            //If we made it this far, we still don't have one.
            return left.Number.CompareTo(right.Number);
        }

        #endregion Public Methods
    }
}
