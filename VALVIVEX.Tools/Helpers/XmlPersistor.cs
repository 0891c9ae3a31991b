using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using VALVIVEX.Tools.XML;

namespace VALVIVEX.Tools.Helpers
{
	/// <summary>
	/// Saves and loads one instance through its IXmlSerializable implementation. Loading fills the
	/// given instance in place; no new object is created. The root element is the one named by the
	/// type's [XmlRoot] (the type name without it). Output is indented and input keeps whitespace:
	/// the types' ReadXml methods step over whitespace nodes between sibling elements.
	/// </summary>
	public class XmlPersistor<T> : IXmlPersist
		where T : IXmlSerializable
	{
		private readonly T _instance;

		public XmlPersistor(T instance)
		{
			if (instance == null)
				throw new ArgumentNullException(nameof(instance));
			_instance = instance;
		}

		/// <summary>
		/// Leaves the XML declaration out of the documents written by ToXml and SaveToStream.
		/// </summary>
		public bool OmitXmlDeclaration { get; set; }

		public string ToXml()
		{
			var sb = new StringBuilder();
			using (var sw = new StringWriter(sb))
			using (var writer = XmlWriter.Create(sw, CreateWriterSettings(null)))
			{
				SaveDocument(writer);
			}
			return sb.ToString();
		}

		public void FromXml(string xml)
		{
			if (xml == null)
				throw new ArgumentNullException(nameof(xml));
			using (var sr = new StringReader(xml))
			using (var reader = XmlReader.Create(sr, CreateReaderSettings()))
			{
				LoadFromReader(reader);
			}
		}

		public void SaveToStream(Stream stream, Encoding encoding)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			using (var writer = XmlWriter.Create(stream, CreateWriterSettings(encoding ?? Encoding.UTF8)))
			{
				SaveDocument(writer);
			}
		}

		public void LoadFromStream(Stream stream, Encoding encoding)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			using (var sr = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, true))
			using (var reader = XmlReader.Create(sr, CreateReaderSettings()))
			{
				LoadFromReader(reader);
			}
		}

		/// <summary>
		/// Writes the instance as one element (root name and namespace from [XmlRoot]) into a
		/// writer that may already be inside a document.
		/// </summary>
		public void SaveToWriter(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			XmlRootAttribute root = typeof(T).GetCustomAttribute<XmlRootAttribute>();
			string name = root != null && !string.IsNullOrEmpty(root.ElementName) ? root.ElementName : typeof(T).Name;
			writer.WriteStartElement(name, root != null ? root.Namespace ?? string.Empty : string.Empty);
			_instance.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Fills the instance from the element the reader is on (or the next element); the reader
		/// is left after that element.
		/// </summary>
		public void LoadFromReader(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));
			if (reader.MoveToContent() != XmlNodeType.Element)
				throw new InvalidDataException(string.Format("No element to read {0} from.", typeof(T).Name));
			_instance.ReadXml(reader);
		}

		private void SaveDocument(XmlWriter writer)
		{
			writer.WriteStartDocument();
			SaveToWriter(writer);
			writer.WriteEndDocument();
			writer.Flush();
		}

		private XmlWriterSettings CreateWriterSettings(Encoding encoding)
		{
			var settings = new XmlWriterSettings
			{
				Indent = true,
				OmitXmlDeclaration = OmitXmlDeclaration,
				CloseOutput = false
			};
			if (encoding != null)
				settings.Encoding = encoding;
			return settings;
		}

		private static XmlReaderSettings CreateReaderSettings()
		{
			return new XmlReaderSettings
			{
				IgnoreWhitespace = false,
				IgnoreComments = true,
				IgnoreProcessingInstructions = true,
				CloseInput = false
			};
		}
	}
}
