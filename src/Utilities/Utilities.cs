using System;
using System.Collections;
using System.Linq;

namespace RALMEDEX.Utilities
{
    /// <summary>
    /// Text of a list, for log lines.
    /// </summary>
    public static class ArrayToString
    {
        /// <summary>
        /// The items' texts, comma separated, in brackets.
        /// </summary>
        public static string ArrayObjectToString(IEnumerable items)
        {
            return items == null ? "null" : "[" + string.Join(", ", items.Cast<object>().Select(i => Convert.ToString(i))) + "]";
        }
    }

    /// <summary>
    /// Bytes as hex text.
    /// </summary>
    public static class HexEncoding
    {
        /// <summary>
        /// Two upper-case hex digits per byte, in order.
        /// </summary>
        public static string ToString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }
    }

    /// <summary>
    /// The display text of an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
