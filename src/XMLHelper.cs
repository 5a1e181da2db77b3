/*
 * Reads and writes XML elements that hold a single value as text, formatting and parsing numbers
 * in the invariant culture. Each Get method expects the reader on the value's start element and
 * leaves it on that element's end tag, or on the element itself when it is empty, so a caller
 * calls Read to reach the next sibling. The typed getters all go through GetString and then
 * TryParse, throwing XmlException with the element name and raw text when parsing fails. The Put
 * methods write a start tag, the text and an end tag.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Helper functions for working with system.xml.xmlserializer.serializer
    /// </summary>
    public class XMLHelper
    {
        /// <summary>
        /// An empty culture name gives the invariant culture, so numbers use a period as the
        /// decimal separator whatever the machine's locale is.
        /// </summary>
        public static CultureInfo InvariantCulture = new CultureInfo("");

        /// <summary>
        /// &lt;a/&gt; returns empty and stays on the element; &lt;a&gt;&lt;/a&gt; returns empty on
        /// the end tag; &lt;a&gt;x&lt;/a&gt; returns x on the end tag; a child element or comment
        /// inside throws.
        /// </summary>
        public static string GetString(XmlReader reader)
        {
            // Xml.ReadElementString doesn't work like you would expect here for 
            // null strings, so we are going to write it out manually
            if (reader.NodeType != XmlNodeType.Element)
            {
                throw new XmlException("XMLHelper.ReadElement: current node isn't an Element");
            }
            if (reader.IsEmptyElement)
            {
                return (string.Empty);
            }
            string sName = reader.Name;
            if (!reader.Read())
            {
                throw new XmlException("XMLHelper.ReadElement: EOF");
            }
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                return (string.Empty);
            }
            if (reader.NodeType != XmlNodeType.Text)
            {
                throw new XmlException("XMLHelper.ReadElement: current Element doesn't have text");
            }
            string s = reader.Value;
            if (!reader.Read())
            {
                throw new XmlException("XMLHelper.ReadElement: EOF");
            }
            if (reader.NodeType != XmlNodeType.EndElement)
            {
                throw new XmlException("XMLHelper.ReadElement: current Element doesn't have an EndElement");
            }
            return (s);
        }

        public static double GetDouble(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            double d;
            // NumberStyles.Float allows surrounding whitespace, a leading sign, a decimal point
            // and an exponent, but no thousands separators: "1.5E3" gives 1500, while "1,500"
            // throws.
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, XMLHelper.InvariantCulture, out d))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (d);
        }

        public static float GetFloat(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            float f;
            if (!float.TryParse(s, System.Globalization.NumberStyles.Float, XMLHelper.InvariantCulture, out f))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (f);
        }

        public static int GetInt(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            int i;
            // NumberStyles.Integer allows only whitespace and a leading sign: "+42" gives 42,
            // while "4.0" throws.
            if (!int.TryParse(s, System.Globalization.NumberStyles.Integer, XMLHelper.InvariantCulture, out i))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (i);
        }

        public static uint GetUInt(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            uint i;
            // A negative value such as "-1" fails to parse and throws.
            if (!uint.TryParse(s, System.Globalization.NumberStyles.Integer, XMLHelper.InvariantCulture, out i))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (i);
        }

        public static ulong GetUInt64(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            ulong u;
            if (!ulong.TryParse(s, System.Globalization.NumberStyles.Integer, XMLHelper.InvariantCulture, out u))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (u);
        }

        public static double? GetOptionalDouble(XmlReader reader)
        {
            string sName = reader.Name;
            // A nil element returns null without moving the reader. The value must be exactly
            // "true", so nil="1" falls through to parsing the empty text, which throws.
            if (reader.HasAttributes)
            {
                string nilValue = reader.GetAttribute("xsi:nil");
                if (!string.IsNullOrEmpty(nilValue) && nilValue == "true")
                {
                    return null;
                }

                nilValue = reader.GetAttribute("nil");
                if (!string.IsNullOrEmpty(nilValue) && nilValue == "true")
                {
                    return null;
                }
            }
            string s = XMLHelper.GetString(reader);
            double d;
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float, XMLHelper.InvariantCulture, out d))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (d);           
        }

        public static bool GetBool(XmlReader reader)
        {
            string sName = reader.Name;
            string s = XMLHelper.GetString(reader);
            bool b;
            // bool.TryParse accepts "True" or "false" in any case, but not "1" or "0".
            if (!bool.TryParse(s, out b))
            {
                throw new XmlException("XMLHelper.ReadXml: invalid " + sName + " " + s);
            }
            return (b);
        }

        /// <summary>
        /// Null or empty writes an element with no text, which GetString reads back as an empty
        /// string, so null comes back as empty.
        /// </summary>
        public static void PutString(XmlWriter writer, string tag, string value)
        {
            // Xml.WriteElementString doesn't work like you would expect here for 
            // null strings, so we are going to write it out manually
            writer.WriteStartElement(tag);
            if (!string.IsNullOrEmpty(value))
            {
                writer.WriteString(value);
            }
            writer.WriteEndElement();
        }

        public static void PutInt(XmlWriter writer, string tag, int value)
        {
            writer.WriteStartElement(tag);
            writer.WriteString(value.ToString(XMLHelper.InvariantCulture));
            writer.WriteEndElement();
        }

        public static void PutUInt(XmlWriter writer, string tag, uint value)
        {
            writer.WriteStartElement(tag);
            writer.WriteString(value.ToString(XMLHelper.InvariantCulture));
            writer.WriteEndElement();
        }

        public static void PutUInt64(XmlWriter writer, string tag, ulong value)
        {
            writer.WriteStartElement(tag);
            writer.WriteString(value.ToString(XMLHelper.InvariantCulture));
            writer.WriteEndElement();
        }

        public static void PutDouble(XmlWriter writer, string tag, double value)
        {
            writer.WriteStartElement(tag);
            // G17 keeps every significant digit so the value reads back exactly; 0.1 is written as
            // 0.10000000000000001.
            writer.WriteString(value.ToString("G17", XMLHelper.InvariantCulture));
            writer.WriteEndElement();
        }

        public static void PutOptionalDouble(XmlWriter writer, string tag, double? value)
        {
            writer.WriteStartElement(tag);
            //nil="true"
            if (!value.HasValue)
            {
                // Writes the attribute with the xsi prefix that GetOptionalDouble looks up by the
                // name "xsi:nil".
                writer.WriteAttributeString("xsi", "nil", null, "true");
            }
            else
            {
                writer.WriteString(value.Value.ToString("G17", XMLHelper.InvariantCulture));
            }
            writer.WriteEndElement();
        }

        public static void PutBool(XmlWriter writer, string tag, bool value)
        {
            writer.WriteStartElement(tag);
            // Writes "True" or "False", which GetBool parses back.
            writer.WriteString(value.ToString(XMLHelper.InvariantCulture));
            writer.WriteEndElement();
        }
    }
}
