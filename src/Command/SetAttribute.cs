using System.Collections.Generic;
using System.IO;
using RALMEDEX.DASLib.Communication;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// Writes attribute values under keys of TKey: a u16 count, then per value its u16 key,
    /// a u8 overwrite flag and the value.
    /// </summary>
    public class SetAttribute<TKey> : CommandBase where TKey : struct
    {
        private readonly List<KeyValuePair<ushort, object[]>> _values = new List<KeyValuePair<ushort, object[]>>();

        protected SetAttribute(ICommunication sock, ushort code, int timeoutMillisec) : base(sock, code, timeoutMillisec)
        {
        }

        /// <summary>
        /// Sets the value, typed by its .NET type, over any value already stored.
        /// </summary>
        public void SetValue(TKey key, object value)
        {
            SetValue(key, value, true);
        }

        public void SetValue(TKey key, object value, bool overwrite)
        {
            SetValue(key, value, AttributeValue.TypeOf(value), overwrite);
        }

        public void SetValue(TKey key, object value, AttributeDataTypes dataType, bool overwrite)
        {
            _values.Add(new KeyValuePair<ushort, object[]>(System.Convert.ToUInt16(key), new object[] { value, dataType, overwrite }));
        }

        protected override void WriteParameters(BinaryWriter writer)
        {
            writer.Write((ushort)_values.Count);
            foreach (KeyValuePair<ushort, object[]> entry in _values)
            {
                writer.Write(entry.Key);
                writer.Write((bool)entry.Value[2]);
                AttributeValue.Write(writer, entry.Value[0], (AttributeDataTypes)entry.Value[1]);
            }
        }
    }
}
