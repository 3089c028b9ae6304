/*
 * Lets a generic dictionary be written to and read from XML, storing each entry as an item element
 * that holds a key element and a value element. Keys and values are handled by XmlSerializer
 * instances for their own types. WriteXml emits only the items, while ReadXml also consumes the
 * enclosing element.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace BelraVex.ObmeRix.CommonTypes
{
  [System.Serializable]
  public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
  {
    public SerializableDictionary() { }

    public SerializableDictionary(int capacity) : base(capacity) { }

    public SerializableDictionary(IEqualityComparer<TKey> comparer)
      : base(comparer) { }

    public SerializableDictionary(IDictionary<TKey, TValue> dictionary)
      : base(dictionary) { }

    public SerializableDictionary(int capacity, IEqualityComparer<TKey> comparer)
      : base(capacity, comparer) { }

    public SerializableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
      : base(dictionary, comparer) { }

    /// <summary>
    /// Supports the runtime serialization implied by the Serializable attribute by handing the data
    /// to the base dictionary.
    /// </summary>
    protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

    public XmlSchema GetSchema() {
      return null;
    }

    public virtual void ReadXml(XmlReader reader) {
	  var keySerializer = new XmlSerializer(typeof(TKey));
	  var valSerializer = new XmlSerializer(typeof(TValue));

	  // An empty element has no end tag, so after consuming it the method returns immediately.
	  bool wasEmpty = reader.IsEmptyElement;
	  reader.Read();
      if (wasEmpty)
        return;

	  while (reader.NodeType != XmlNodeType.EndElement) {
        reader.ReadStartElement("item");
        reader.ReadStartElement("key");
        var key = (TKey)keySerializer.Deserialize(reader);
        reader.ReadEndElement();
        reader.ReadStartElement("value");
        var val = (TValue)valSerializer.Deserialize(reader);
        reader.ReadEndElement();
        // Add throws on a duplicate key, so XML that lists the same key twice fails to load.
        Add(key, val);
        reader.ReadEndElement();
        // Skips whitespace between items, so the loop condition sees the next item or the closing
        // tag.
        reader.MoveToContent();
      }
      reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer) {
	  var keySerializer = new XmlSerializer(typeof(TKey));
	  var valSerializer = new XmlSerializer(typeof(TValue));

	  foreach (var key in Keys) {
        writer.WriteStartElement("item");
        
        writer.WriteStartElement("key");
        keySerializer.Serialize(writer, key);
        writer.WriteEndElement();
        
        writer.WriteStartElement("value");
        var val = this[key];
        valSerializer.Serialize(writer, val);
        writer.WriteEndElement();
        
        writer.WriteEndElement();
      }
    }
  }
}
