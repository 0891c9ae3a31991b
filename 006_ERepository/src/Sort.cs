/*
 * Keeps an ordered list of sort keys, each a property name with a direction, and converts it to
 * and from text and XML. FillFromString parses a comma-separated order string, and ToString writes
 * the same list back as bracketed names with ASC or DESC. FillFromXml, ToXml and the
 * IXmlSerializable methods handle a list of SortDescriptor elements. Both parsers build a new list
 * and replace the contents only after the whole input has been read, so input that throws leaves
 * the existing keys unchanged.
 */
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.XML;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ERepository
{
    /// <summary>
    /// Represent sorting options. Contains list of SortDescription. You can access full list or any item by its index.
    /// Use GetXmlPersistor() extension method for XML serialization/deserialization.
    /// </summary>
    [Serializable]
    [XmlRoot("Sort", Namespace = "", IsNullable = false)]
    public sealed class Sort : ISort, IEnumerable, IXmlSerializable
    {
        /// <summary>
        /// Order matters: the first descriptor is the primary key. Every entry has a non-blank
        /// name, since the SortDescriptor constructor rejects blank ones.
        /// </summary>
        private List<SortDescriptor> _innerList = new List<SortDescriptor>();

        public Sort() { }

        public int Count { get { return _innerList.Count; } }

        public void Add(string propertyName, SortDirection sortDirection)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                throw new ArgumentNullException(nameof(propertyName));
            _innerList.Add(new SortDescriptor(propertyName, sortDirection));
        }

        /// <summary>
        /// The index must be between 0 and Count - 1; otherwise the list indexer throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public ISortDescriptor GetItem(int index)
        {
            return _innerList[index];
        }

        /// <summary>
        /// Returns a new array, so changes to it do not affect this list.
        /// </summary>
        public SortDescriptor[] ToArray()
        {
            return _innerList.ToArray();
        }

        public void FillFromXml(string xml)
        {
            new XmlPersistor<Sort>(this).FromXml(xml);
        }

        public string ToXml()
        {
            return new XmlPersistor<Sort>(this) { OmitXmlDeclaration = true }.ToXml();
        }

        /// <summary>
        /// Example: "Name desc, [Last, First]" yields Name descending, then "Last, First"
        /// ascending. Brackets let a name hold commas and are removed. Keywords match in any case,
        /// and a missing keyword means ascending. An empty string clears the list. An empty column,
        /// as in "A,,B", or a blank string makes the SortDescriptor constructor throw
        /// ArgumentNullException.
        /// </summary>
        public void FillFromString(string order)
        {
            if (order == null)
                throw new ArgumentNullException();

            var newList = new List<SortDescriptor>();
            string keyword_ascending;
            string keyword_descending;
            string pattern;
            Match m;
            keyword_ascending = "ASC|ASCENDING";
            keyword_descending = "DESC|DESCENDING";
            // A column is either a bracketed name, which may contain commas, or text up to the
            // next comma; the optional direction keyword, after white space, must come right
            // before a comma or the end.
            pattern = @"(^\s*|,\s*)(?<col>\[[^\]]+\]|[^,]*?)(\s+(?<dir>" + keyword_ascending + "|" + keyword_descending + @"))?\s*(?=,|$)";

            // Matches are taken in sequence, each starting where the previous one ended, with the
            // separating comma included at its start.
            m = Regex.Match(order, pattern, RegexOptions.IgnoreCase);
            for (int pos = 0; pos < order.Length; /* see the end of the body */)
            {
                if (!m.Success) // Not expected to ever happen.
                    throw new ArgumentException(string.Format("Invalid order string '{0}'.", order));

                // Only a name both opened and closed by a bracket loses them, so "[Name]" becomes
                // "Name" while "[Name" is kept as typed.
                string col = m.Result("${col}");
                if (col.StartsWith("[") && col.EndsWith("]")) // bug 65318
                    col = col.Substring(1, col.Length - 2);

                string dir = m.Result("${dir}");
                SortDirection sortDir;
                if (string.Equals(dir, "ASC", StringComparison.OrdinalIgnoreCase))
                    sortDir = SortDirection.Ascending;
                else if (string.Equals(dir, "ASCENDING", StringComparison.OrdinalIgnoreCase))
                    sortDir = SortDirection.Ascending;
                else if (string.Equals(dir, "DESC", StringComparison.OrdinalIgnoreCase))
                    sortDir = SortDirection.Descending;
                else if (string.Equals(dir, "DESCENDING", StringComparison.OrdinalIgnoreCase))
                    sortDir = SortDirection.Descending;
                else if (string.IsNullOrWhiteSpace(dir)) // Default
                    sortDir = SortDirection.Ascending;
                else
                    throw new ArgumentException(string.Format("Invalid direction '{0}' specifioed in order string '{1}'.", dir, order));

                newList.Add(new SortDescriptor(col, sortDir));
                // Advancing pos to the end of this match ends the loop once the last match reaches
                // the end of the string.
                pos = m.Index + m.Length;
                m = m.NextMatch();
            }

            // The list is replaced only after every part has been parsed.
            _innerList.Clear();
            _innerList.AddRange(newList);
        }

        /// <summary>
        /// Writes each key as its name in brackets plus ASC or DESC, separated by ", ", for example
        /// "[Name] DESC, [Date] ASC". FillFromString accepts this form and removes the brackets. An
        /// empty list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder o = new StringBuilder();
            foreach (SortDescriptor sortDesc in _innerList)
            {
                if (o.Length > 0)
                    o.Append(", ");
                o.AppendFormat("[{0}] ", sortDesc.PropertyName);
                o.Append(sortDesc.Direction == SortDirection.Ascending ? "ASC" : "DESC");
            }
            return o.ToString();
        }

        internal SortDescriptor[] GetDescriptors()
        {
            return _innerList.ToArray();
        }

        #region IEnumerable

        /// <summary>
        /// Enumerates the live list, so changing it during enumeration makes the enumerator throw
        /// InvalidOperationException.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }

        #endregion IEnumerable

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads SortDescriptor child elements in document order and skips any other element. The
        /// list is replaced only when reading finishes without an exception.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            #region Parameter Check

            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            #endregion Parameter Check

            var srcDepth = reader.MoveToContent();
            if (srcDepth != XmlNodeType.Element)
                throw new InvalidDataException($"Invalid start node type '{srcDepth}', name '{reader.LocalName}'.");
            bool srcEmpty = reader.IsEmptyElement;
            int srcInitDepth = reader.Depth;
            var newList = new List<SortDescriptor>();
            reader.ReadStartElement();
            if (!srcEmpty)
            {
                // The reader is not advanced while on an element, because ReadDescriptor and Skip
                // both leave it after the element they handled.
                while (reader.Depth > srcInitDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.LocalName == typeof(SortDescriptor).Name)
                        {
                            var descriptor = ReadDescriptor(reader);
                            newList.Add(descriptor);
                        }
                        else
                            reader.Skip();
                    }
                }

                srcDepth = reader.MoveToContent();
                if (srcDepth == XmlNodeType.EndElement)
                    reader.ReadEndElement();
            }
            _innerList.Clear();
            _innerList.AddRange(newList);
        }

        /// <summary>
        /// Reads one SortDescriptor element with the reader on its start tag. PropertyName is
        /// trimmed and required. Direction is optional, defaults to Ascending and goes through
        /// Enum.Parse, which is case-sensitive here and throws on an unknown name.
        /// </summary>
        private static SortDescriptor ReadDescriptor(XmlReader reader)
        {
            bool srcEmpty = reader.IsEmptyElement;
            int srcInitDepth = reader.Depth;
            string propertyName = null;
            SortDirection sortDirection = SortDirection.Ascending;

            reader.ReadStartElement();
            if (!srcEmpty)
            {
                while (reader.Depth > srcInitDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            case "PropertyName":
                                propertyName = reader.ReadElementContentAsString();
                                continue;
                            case "Direction":
                                string direction = reader.ReadElementContentAsString();
                                sortDirection = (SortDirection)Enum.Parse(typeof(SortDirection), direction);
                                continue;
                        }
                        reader.Skip();
                    }
                }

                var srcDepth = reader.MoveToContent();
                if (srcDepth == XmlNodeType.EndElement)
                    reader.ReadEndElement();
            }

            // A missing or blank name throws InvalidDataException; a name with surrounding spaces
            // is stored trimmed.
            if (propertyName == null || (propertyName = propertyName.Trim()) == string.Empty)
                throw new InvalidDataException("PropertyName is required element");
            return new SortDescriptor(propertyName, sortDirection);
        }

        /// <summary>
        /// Writes one SortDescriptor element per key, with the direction as its enum name so that
        /// Enum.Parse in ReadDescriptor reads it back.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            #region Parameter Check

            if (writer == null)
                throw new ArgumentNullException("writer");

            #endregion Parameter Check

            foreach (SortDescriptor descriptor in _innerList)
            {
                writer.WriteStartElement("SortDescriptor");
                writer.WriteElementString("PropertyName", descriptor.PropertyName);
                writer.WriteElementString("Direction", descriptor.Direction.ToString());
                writer.WriteEndElement();
            }
        }

        #endregion IXmlSerializable Members
    }
}
