using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RALMEDEX.Utilities
{
    /// <summary>
    /// A dictionary XmlSerializer can write and read: each entry is an item element with its
    /// value's type, the key and the value; values keep their types on the way back. Written to
    /// an empty writer it is a document of its own, its items in a dictionary element.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            reader.MoveToContent();
            bool empty = reader.IsEmptyElement;
            reader.Read();
            if (empty)
            {
                return;
            }
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element)
            {
                Type valueType = Type.GetType(reader.GetAttribute("type"));
                reader.ReadStartElement("item");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                TValue value = (TValue)new XmlSerializer(valueType).Deserialize(reader);
                reader.ReadEndElement();
                reader.MoveToContent();
                this[key] = value;
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            bool document = writer.WriteState == WriteState.Start;
            if (document)
            {
                writer.WriteStartElement("dictionary");
            }
            foreach (KeyValuePair<TKey, TValue> entry in this)
            {
                writer.WriteStartElement("item");
                writer.WriteAttributeString("type", entry.Value.GetType().AssemblyQualifiedName);
                keySerializer.Serialize(writer, entry.Key);
                new XmlSerializer(entry.Value.GetType()).Serialize(writer, entry.Value);
                writer.WriteEndElement();
            }
            if (document)
            {
                writer.WriteEndElement();
            }
        }
    }
}
