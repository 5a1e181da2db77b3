namespace RALMEDEX.DASLib.Command.SLICE
{
    /// <summary>
    /// The attribute keys of the SLICE recorders, and the data types their values travel as.
    /// </summary>
    public class AttributeTypes
    {
        /// <summary>
        /// The type tag of an attribute value on the wire (the value's TypeCode; 0x80 marks an
        /// array). Names for one type share one value.
        /// </summary>
        public enum AttributeDataTypes : byte
        {
            Boolean = 3,
            Char = 4,
            Int8 = 5,
            UInt8 = 6,
            Int16 = 7,
            UInt16 = 8,
            Int32 = 9,
            UInt32 = 10,
            Int64 = 11,
            UInt64 = 12,
            Float32 = 13,
            IEEEFloat32 = Float32,
            Double = 14,
            String = 18,
            Utf8 = String,
            Array = 0x80,
            BinaryData = Array | UInt8
        }

        /// <summary>
        /// The user attributes a unit keeps for its host.
        /// </summary>
        public enum SliceUserAttributes : ushort
        {
            DASDisplayOrder = 1,
            DASDisplayOrderId = DASDisplayOrder,
            ChannelDisplayOrder = 2,
            ChannelDisplayOrderId = ChannelDisplayOrder,
            FirstUseDate = 3,
            RecordingOrder = 4,
            UnitDisplayOrder = 5
        }

        /// <summary>
        /// Named by an alias in Ribeye.cs, which Service.EID shadows.
        /// </summary>
        public class EID
        {
        }

        /// <summary>
        /// Named by an alias in Ribeye.cs, which Service.InfoResult shadows.
        /// </summary>
        public class InfoResult
        {
        }
    }
}
