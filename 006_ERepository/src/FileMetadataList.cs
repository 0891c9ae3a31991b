/*
 * Holds the FileMetadata items given at construction, together with a TotalCount that may exceed
 * the number of items held, and writes them as XML. Reading a list back from XML is not supported
 * and throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VALVIVEX.Tools.Helpers;

namespace ERepository
{
	[Serializable]
	[XmlRoot("FileMetadataList", Namespace = "", IsNullable = false)]
	public sealed class FileMetadataList : IFileMetadataList, IEnumerable, IXmlSerializable
	{
		private List<FileMetadata> _innerList = new List<FileMetadata>();

		public FileMetadataList() { }

		/// <summary>
		/// Items are copied into the inner list first, because the TotalCount check compares
		/// against the resulting Count; for example, 3 items with totalCount 2 throws.
		/// </summary>
		internal FileMetadataList(IEnumerable<FileMetadata> collection, int totalCount)
		{
			if (collection == null)
			{
				throw new ArgumentNullException(nameof(collection));
			}

			_innerList.AddRange(collection);

			if (totalCount < Count)
			{
				throw new ArgumentOutOfRangeException( nameof( totalCount ), totalCount, $"TotalCount, whose length is '{totalCount}' must be >= collection.Count, length '{Count}'." );
			}

			TotalCount = totalCount;
		}

		public int Count
		{
			get
			{
				return _innerList.Count;
			}
		}

		public int TotalCount
		{
			get;
			private set;
		}

		/// <summary>
		/// The index is passed straight to the list, so values outside 0..Count-1 throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public IFileMetadata GetItem(int index)
		{
			return _innerList[index];
		}

		public string ToXml()
		{
			var persistor = new XmlPersistor<FileMetadataList>(this);
			persistor.OmitXmlDeclaration = true;

			return persistor.ToXml();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _innerList.GetEnumerator();
		}

		XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}

		void IXmlSerializable.ReadXml(XmlReader reader)
		{
			throw new NotSupportedException();
		}

		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException( nameof( writer ) );
			}

			// The attribute is written only when TotalCount exceeds Count. It is written before
			// any child element, because XmlWriter requires attributes to precede content.
			if (TotalCount > Count)
			{
				writer.WriteAttributeString( "TotalCount", XmlConvert.ToString( TotalCount ) );
			}

			foreach (var item in _innerList)
			{
				writer.WriteStartElement( "FileMetadata" );

				( (IXmlSerializable)item ).WriteXml( writer );

				writer.WriteEndElement();
			}
		}
	}
}
