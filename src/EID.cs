using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// An electronic ID (a sensor's or battery's 1-wire ID), as hex text.
    /// </summary>
    [Serializable]
    public class EID
    {
        public EID()
        {
        }

        public EID(string id)
        {
            ID = id;
        }

        public string ID { get; set; }

        /// <summary>
        /// True when an ID was read: not empty and not all zeros.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(ID) && ID.Trim('0').Length > 0;
        }
    }
}
