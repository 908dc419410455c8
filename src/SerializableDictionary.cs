/*
 * A Dictionary that implements IXmlSerializable. Each entry is written as an item element holding
 * key and value elements, and their contents are serialized with an XmlSerializer created for TKey
 * or TValue.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

[XmlRoot("dictionary")]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
{
	public XmlSchema GetSchema()
	{
		return null;
	}

	public void ReadXml(XmlReader reader)
	{
		XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
		XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

		// An empty element such as dictionary/ has no end tag. The method consumes it and returns
		// before the loop starts looking for one.
		bool wasEmpty = reader.IsEmptyElement;
		reader.Read();

		if (wasEmpty)
		{
			return;
		}

		// Reads items until the wrapper's end element. A repeated key makes Add throw.
		while (reader.NodeType != XmlNodeType.EndElement)
		{
			reader.ReadStartElement("item");

			reader.ReadStartElement("key");
			TKey key = (TKey)keySerializer.Deserialize(reader);
			reader.ReadEndElement();

			reader.ReadStartElement("value");
			TValue value = (TValue)valueSerializer.Deserialize(reader);
			reader.ReadEndElement();

			Add(key, value);

			reader.ReadEndElement();
			// Skips whitespace so the loop condition sees the next item or the wrapper's end
			// element.
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	/// <summary>
	/// Writes only the item elements; the wrapper element around them is written by the caller's
	/// serializer.
	/// </summary>
	public void WriteXml(XmlWriter writer)
	{
		XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
		XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

		foreach (TKey key in Keys)
		{
			writer.WriteStartElement("item");

			writer.WriteStartElement("key");
			keySerializer.Serialize(writer, key);
			writer.WriteEndElement();

			writer.WriteStartElement("value");
			TValue value = this[key];
			valueSerializer.Serialize(writer, value);
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}

}
