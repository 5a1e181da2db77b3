/*
 * Encodes and decodes tagged attribute values, so a reader can learn both the type and the byte
 * width from the leading tag alone. TypeOf picks a tag from a value's runtime type. Write emits
 * the tag, then either one scalar or a u16 count followed by elements. Read reverses this and
 * returns a scalar or a typed array. WriteScalar and ReadScalar fix each tag's width, and ClrType
 * maps a tag back to a .NET type.
 */
using System;
using System.IO;
using System.Text;
using static RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// Writes and reads attribute values as they travel: a u8 AttributeDataTypes tag, then the
    /// value; strings UTF-8 after a u16 length, arrays a u16 count and the elements.
    /// </summary>
    public static class AttributeValue
    {
        /// <summary>
        /// The tag a value of this .NET type travels under; characters travel as text.
        /// </summary>
        public static AttributeDataTypes TypeOf(object value)
        {
            // A char[] is treated as text, so it gets the String tag rather than an array of Char.
            if (value is string || value is char[])
            {
                return AttributeDataTypes.String;
            }
            // A null value reaches GetType and throws, so callers must pass a value.
            Type type = value.GetType();
            // Tags share TypeCode's numbering, and arrays OR in the Array flag; an int[] gives
            // Array combined with TypeCode.Int32's value.
            return type.IsArray ? AttributeDataTypes.Array | (AttributeDataTypes)Type.GetTypeCode(type.GetElementType())
                : (AttributeDataTypes)Type.GetTypeCode(type);
        }

        /// <summary>
        /// Converts the value to the given type, then writes the tag and the value.
        /// </summary>
        public static void Write(BinaryWriter writer, object value, AttributeDataTypes type)
        {
            // Turning a char[] into a string first lets both a String tag and an array tag handle
            // it as a string.
            value = value is char[] ? new string((char[])value) : value;
            writer.Write((byte)type);
            if ((type & AttributeDataTypes.Array) != 0)
            {
                AttributeDataTypes element = type & ~AttributeDataTypes.Array;
                // Under an array tag, an array is written as is, a string as its UTF-8 bytes, and
                // any other value as a one-element array; 7 under Array|Int32 writes count 1, then
                // one Int32.
                Array items = value as Array ?? (value is string ? Encoding.UTF8.GetBytes((string)value) : new[] { value });
                // The count comes first so Read can size its array before it reads the elements.
                writer.Write((ushort)items.Length);
                foreach (object item in items)
                {
                    WriteScalar(writer, item, element);
                }
            }
            else
            {
                WriteScalar(writer, value, type);
            }
        }

        /// <summary>
        /// Reads a tag and the value after it.
        /// </summary>
        public static object Read(BinaryReader reader, out AttributeDataTypes type)
        {
            type = (AttributeDataTypes)reader.ReadByte();
            if ((type & AttributeDataTypes.Array) == 0)
            {
                return ReadScalar(reader, type);
            }
            AttributeDataTypes element = type & ~AttributeDataTypes.Array;
            // ClrType gives the element type, so the result is a typed array such as Int32[] or
            // string[]; a string written under an array tag comes back as its bytes, not as text.
            Array items = Array.CreateInstance(ClrType(element), reader.ReadUInt16());
            for (int i = 0; i < items.Length; i++)
            {
                items.SetValue(ReadScalar(reader, element), i);
            }
            return items;
        }

        /// <summary>
        /// Writes a string as UTF-8 after its u16 length.
        /// </summary>
        public static void WriteString(BinaryWriter writer, string text)
        {
            // A null string is written as length 0; "né" is 3 UTF-8 bytes, so it is written as 03
            // 00 followed by those bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Reads a string written by WriteString.
        /// </summary>
        public static string ReadString(BinaryReader reader)
        {
            // The length counts bytes, not characters, matching WriteString.
            return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
        }

        private static Type ClrType(AttributeDataTypes type)
        {
            // The tag's number is read as a TypeCode whose name, after "System.", names the type;
            // TypeCode.Double's value gives System.Double.
            return type == AttributeDataTypes.String ? typeof(string) : Type.GetType("System." + ((TypeCode)type).ToString());
        }

        private static void WriteScalar(BinaryWriter writer, object value, AttributeDataTypes type)
        {
            // Convert.ChangeType widens or narrows the value to the tag's type and throws
            // OverflowException when it does not fit, as 300 under a UInt8 tag does.
            object converted = type == AttributeDataTypes.String ? Convert.ToString(value) : Convert.ChangeType(value, ClrType(type));
            switch (type)
            {
                case AttributeDataTypes.Boolean: writer.Write((bool)converted); break;
                // A Char goes out as its 2-byte UTF-16 code unit, not through BinaryWriter's char
                // overload, whose width follows the writer's encoding.
                case AttributeDataTypes.Char: writer.Write((ushort)(char)converted); break;
                case AttributeDataTypes.Int8: writer.Write((sbyte)converted); break;
                case AttributeDataTypes.UInt8: writer.Write((byte)converted); break;
                case AttributeDataTypes.Int16: writer.Write((short)converted); break;
                case AttributeDataTypes.UInt16: writer.Write((ushort)converted); break;
                case AttributeDataTypes.Int32: writer.Write((int)converted); break;
                case AttributeDataTypes.UInt32: writer.Write((uint)converted); break;
                case AttributeDataTypes.Int64: writer.Write((long)converted); break;
                case AttributeDataTypes.UInt64: writer.Write((ulong)converted); break;
                case AttributeDataTypes.Float32: writer.Write((float)converted); break;
                case AttributeDataTypes.Double: writer.Write((double)converted); break;
                case AttributeDataTypes.String: WriteString(writer, (string)converted); break;
                default: throw new NotSupportedException("Attribute data type " + type);
            }
        }

        private static object ReadScalar(BinaryReader reader, AttributeDataTypes type)
        {
            // This switch must mirror WriteScalar case by case; a tag missing here throws
            // NotSupportedException after the tag byte has been consumed.
            switch (type)
            {
                case AttributeDataTypes.Boolean: return reader.ReadBoolean();
                case AttributeDataTypes.Char: return (char)reader.ReadUInt16();
                case AttributeDataTypes.Int8: return reader.ReadSByte();
                case AttributeDataTypes.UInt8: return reader.ReadByte();
                case AttributeDataTypes.Int16: return reader.ReadInt16();
                case AttributeDataTypes.UInt16: return reader.ReadUInt16();
                case AttributeDataTypes.Int32: return reader.ReadInt32();
                case AttributeDataTypes.UInt32: return reader.ReadUInt32();
                case AttributeDataTypes.Int64: return reader.ReadInt64();
                case AttributeDataTypes.UInt64: return reader.ReadUInt64();
                case AttributeDataTypes.Float32: return reader.ReadSingle();
                case AttributeDataTypes.Double: return reader.ReadDouble();
                case AttributeDataTypes.String: return ReadString(reader);
                default: throw new NotSupportedException("Attribute data type " + type);
            }
        }
    }
}
