using System;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Electronic ID of a sensor, squib or battery, as the unit reports it: SLICE units read a
    /// one-wire ID and report its bytes, written here as upper-case hex (HexEncoding.ToString),
    /// TDAS units report the ID as text. An empty ID means no ID.
    /// </summary>
    [Serializable]
    public class EID
    {
        /// <summary>
        /// Creates an empty ID.
        /// </summary>
        public EID()
        {
            this.ID = string.Empty;
        }

        /// <summary>
        /// Creates an ID from its text.
        /// </summary>
        /// <param name="id">the ID as reported by the unit</param>
        public EID(string id)
        {
            this.ID = id;
        }

        /// <summary>
        /// The ID text.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// True when an ID was read: the text is not empty and is not all zeros or all F (what a
        /// one-wire read gives when no device answers, e.g. "0000000000000000" or
        /// "FFFFFFFFFFFFFFFF"). Callers retry the read on an invalid ID, or leave it out of the
        /// channel.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrEmpty(this.ID))
            {
                return false;
            }
            string trimmed = this.ID.Trim();
            return trimmed.Trim('0').Length > 0 && trimmed.Trim('F', 'f').Length > 0;
        }
    }
}
