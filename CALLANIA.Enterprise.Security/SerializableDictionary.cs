using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace CALLANIA.Enterprise.Security
{
    /// <summary>
    /// Name:      SerializableDictionary 
    /// Purpose:   This is used for serializable dictinaory to store and manage values.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// Returns no schema.
        /// </summary>
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return (null);
        }

        /// <summary>
        /// this mehod is used to read xml.
        /// </summary>
        /// <param name="reader">it takes xmlreader as param</param>
        public void ReadXml(System.Xml.XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Must be read before Read(), which moves past the wrapper's start tag. A self-closing
            // wrapper leaves the dictionary empty.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            reader.MoveToContent();
            // Remembered because ReadStartElement consumes an empty Properties element whole,
            // leaving no end tag to read afterwards.
            bool noMembers = reader.IsEmptyElement;
            reader.ReadStartElement("Properties");
            // Each pass reads one Member. The loop stops at the closing tag that follows the last
            // one.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("Member");

                reader.ReadStartElement("Key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("Value");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // A repeated key in the XML makes Add throw.
                this.Add(key, value);

                reader.ReadEndElement();
                reader.MoveToContent();         
            }
            // The end of Properties, when it had members, and then the end of the wrapper element.
            if (!noMembers)
                reader.ReadEndElement();
            reader.ReadEndElement();
        }

        /// <summary>
        /// this mehod is used to write xml.
        /// </summary>
        /// <param name="writer">it takes xmlwriter as param</param>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Writes Properties, then Member elements, each holding a Key and a Value serialised
            // by XmlSerializer. ReadXml expects exactly this shape.
            writer.WriteStartElement("Properties");
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("Member");

                writer.WriteStartElement("Key");
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("Value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
