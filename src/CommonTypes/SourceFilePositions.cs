/*
 * Holds an ordered list of source positions and reads and writes it as XML. Each list operation is
 * passed straight to the inner list. On write, adjacent positions that share a path are merged
 * into one Position element: its text is the path and its lines attribute holds the
 * comma-separated line numbers. On read, these elements are expanded back into one position per
 * line. Equality and hash code are both element-by-element and depend on order.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Linq;

namespace BelraVex.ObmeRix.CommonTypes
{
	public sealed class SourceFilePositions : IList<SourceFilePosition>, IXmlSerializable
	{
		private const char LINE_SEPARATOR = ',';
		private const string POSITION_ATTRIBUTE_NAME = "lines";
		public const string POSITION_NODE_NAME = "Position";
		private const string POSITIONS_NODE_NAME = "Positions";

		private IList<SourceFilePosition> _positions = new List<SourceFilePosition>();

		public SourceFilePositions()
		{
		}

		public SourceFilePositions(IList<SourceFilePosition> positions)
		{
			// The given list is kept as the store, not copied, so later changes through either
			// reference are seen by both.
			this._positions = positions;
		}

		public SourceFilePosition this[int index]
		{
			get
			{
				return this._positions[index];
			}
			set
			{
				this._positions[index] = value;
			}
		}

		public int Count => this._positions.Count;

		public bool IsReadOnly => this._positions.IsReadOnly;

		public void Add(SourceFilePosition item)
		{
			this._positions.Add(item);
		}

		public void Clear()
		{
			this._positions.Clear();
		}

		public bool Contains(SourceFilePosition item)
		{
			return this._positions.Contains(item);
		}

		public void CopyTo(SourceFilePosition[] array, int arrayIndex)
		{
			this._positions.CopyTo(array, arrayIndex);
		}

		public IEnumerator<SourceFilePosition> GetEnumerator()
		{
			return this._positions.GetEnumerator();
		}

		public int IndexOf(SourceFilePosition item)
		{
			return this._positions.IndexOf(item);
		}

		public void Insert(int index, SourceFilePosition item)
		{
			this._positions.Insert(index, item);
		}

		public bool Remove(SourceFilePosition item)
		{
			return this._positions.Remove(item);
		}

		public void RemoveAt(int index)
		{
			this._positions.RemoveAt(index);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this._positions.GetEnumerator();
		}

		XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}

		void IXmlSerializable.ReadXml(XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				return;
			}

			// These three locals are shared with AddCurrentPositions: the element start stores the
			// lines, its text supplies the path, and a closing or self-closing tag turns them into
			// positions.
			var lines = (string[])null;
			var lastElementName = string.Empty;
			var nodeValue = string.Empty;

			// For lines "3,7" and text "a.cs" this adds (a.cs,3) and (a.cs,7). It then clears the
			// path and lines so the next Position starts fresh.
			void AddCurrentPositions()
			{
				// A Position with no lines attribute is rejected rather than read as zero
				// positions.
				if (lines is null || !lines.Any())
				{
					throw new XmlException(string.Format("Missing attribute '{0}'.", POSITION_ATTRIBUTE_NAME));
				}

				foreach (var line in lines)
				{
					// One unparsable entry, such as "3,x", fails the whole element, and positions
					// already added from it stay in the list.
					if (!int.TryParse(line, out var lineNumber))
					{
						throw new XmlException(string.Format(
							"Invalid format of the '{0}' attribute value for the '{1}' element : {2}.",
							POSITION_ATTRIBUTE_NAME,
							POSITION_NODE_NAME,
							string.Join(LINE_SEPARATOR.ToString(), lines)));
					}

					this._positions.Add(new SourceFilePosition(nodeValue, lineNumber));
				}

				nodeValue = string.Empty;
				lines = null;
			}

			// The reader starts on the wrapper element; its Position children follow.
			if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals(POSITIONS_NODE_NAME))
			{
				reader.Read();
			}

			do
			{
				if (reader.IsEmptyElement)
				{
					// A self-closing Position has no text or end tag, so it is turned into
					// positions here, using whatever path is held at that point.
					if (reader.NodeType == XmlNodeType.Element && reader.Name.Equals(POSITION_NODE_NAME))
					{
						lines = reader.GetAttribute(POSITION_ATTRIBUTE_NAME)?.Split(',');
						AddCurrentPositions();
					}

					lastElementName = string.Empty;
				}
				else if (reader.NodeType == XmlNodeType.EndElement)
				{
					if (reader.Name.Equals(POSITIONS_NODE_NAME))
					{
						// Reading stops at the wrapper's end tag, which leaves the reader
						// positioned on it.
						break;
					}
					else if (lastElementName.Equals(POSITION_NODE_NAME))
					{
						// Closing a tracked Position commits the lines and the text captured since
						// its start tag.
						AddCurrentPositions();
					}

					lastElementName = string.Empty;
				}
				else if (reader.NodeType == XmlNodeType.Element)
				{
					// Once a Position is tracked, elements nested inside it are ignored until the
					// next reset.
					if (!lastElementName.Equals(POSITION_NODE_NAME))
					{
						lastElementName = reader.Name;

						if (lastElementName.Equals(POSITION_NODE_NAME))
						{
							// The lines are stored now, but the positions are built only once the
							// path text has been read.
							lines = reader.GetAttribute(POSITION_ATTRIBUTE_NAME)?.Split(',');
						}
					}
				}
				else if (reader.NodeType == XmlNodeType.Text)
				{
					// Text outside a tracked Position, such as whitespace between elements, is
					// ignored.
					if (lastElementName.Equals(POSITION_NODE_NAME))
					{
						nodeValue = reader.Value;
					}
				}
			}
			while (reader.Read());
		}

		/// <summary>
		/// Compact file paths and line number.
		/// It is used to avoid the same information storage
		/// when a set of lines from each file path.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, List<int>>> GetCompactPositions(IList<SourceFilePosition> positions)
		{
			// Only consecutive runs merge. For a:1, a:2, b:5, a:9 the result is a:[1,2], b:[5],
			// a:[9], so order is preserved on a round trip.
			var compactPositions = new List<KeyValuePair<string, List<int>>>();
			foreach (var position in positions)
			{
				// The path is compared only with the last group, using the OS-dependent
				// comparison, so paths that differ only in letter case may merge on some
				// platforms.
				if (!compactPositions.Any()
					|| !string.Equals(compactPositions[compactPositions.Count - 1].Key, position.FilePath, EnvironmentUtils.OSDependentPathComparisonOption))
				{
					compactPositions.Add(new KeyValuePair<string, List<int>>(position.FilePath, new List<int> { position.LineNumber }));
				}
				else
				{
					compactPositions[compactPositions.Count - 1].Value.Add(position.LineNumber);
				}
			}

			return compactPositions;
		}

		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			var positions = GetCompactPositions(this._positions);

			foreach (var position in positions)
			{
				// Only the Position children are written here, with no Positions wrapper, so
				// ReadXml must handle both a starting wrapper and a bare sequence.
				writer.WriteStartElement(POSITION_NODE_NAME);
				writer.WriteAttributeString(POSITION_ATTRIBUTE_NAME, string.Join(LINE_SEPARATOR.ToString(), position.Value));
				writer.WriteValue(position.Key);
				writer.WriteEndElement();
			}
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (object.ReferenceEquals(this, obj))
			{
				return true;
			}

			var instance = obj as SourceFilePositions;
			if (instance != null)
			{
				// Comparison is by position in order, so the same positions in a different order
				// are not equal.
				if (this.Count != instance.Count)
				{
					return false;
				}

				for (int i = 0; i < this.Count; ++i)
				{
					if (!this[i].Equals(instance[i]))
					{
						return false;
					}
				}

				return true;
			}

			return false;
		}

		public override string ToString()
		{
			// skip first position
			IEnumerable<SourceFilePosition> enumerable = _positions.Skip(1);
			// For a.cs(1), b.cs(4) and c.cs(9) this gives "b.cs(4)|c.cs(9)". An empty or one-item
			// list gives an empty string.
			return string.Join("|", enumerable);
		}

		public override int GetHashCode()
		{
			// The hash starts at 1 and each item gives hash*31+itemHash, so an empty list hashes
			// to 1. Order changes the result, matching the ordered Equals.
			return this._positions.Aggregate(1, (oldVal, newVal) => oldVal * 31 + newVal.GetHashCode());
		}
	}
}
