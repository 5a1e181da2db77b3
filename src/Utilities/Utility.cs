using System;
using RALMEDEX.Utilities;

namespace RALMEDEX.DASLib.Utility
{
    /// <summary>
    /// Checksums.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// One step of the CRC-16 (CCITT polynomial 0x1021) over a 16-bit word, most
        /// significant bit first.
        /// </summary>
        public static ushort Math_DoCRC16Step(ushort data, ushort crc)
        {
            crc ^= data;
            for (int bit = 0; bit < 16; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }

    /// <summary>
    /// Reads values out of byte buffers.
    /// </summary>
    public static class ByteConvertor
    {
        /// <summary>
        /// The little-endian ulong at the offset.
        /// </summary>
        public static void Convert(byte[] data, int offset, ref ulong value)
        {
            value = BitConverter.ToUInt64(data, offset);
        }
    }

    /// <summary>
    /// Named values of mixed types that XmlSerializer writes to and reads from a file.
    /// </summary>
    public class XmlDictionary
    {
        public SerializableDictionary<string, object> Dictionary { get; set; } = new SerializableDictionary<string, object>();
    }
}
