/*
 * Holds one encoded thumbnail image (width, height, format, a version number and the image bytes)
 * and moves it between the service DTO, XML, files, COM streams and System.Drawing images. In XML
 * the four values are attributes and the bytes are the element's base64 text. WriteXml writes them
 * into an element the caller opens, and ReadXml reads them back while consuming that element
 * whole.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using VALVIVEX.Tools.ComTypes;
using VALVIVEX.Tools.Helpers;

namespace ERepository
{
	[Serializable]
	[XmlRoot("Thumbnail", Namespace = "", IsNullable = false)]
	public sealed class FileThumbnail : IFileThumbnail
	{
		[XmlAttribute]
		public int Width
		{
			get;
			private set;
		}

		[XmlAttribute]
		public int Height
		{
			get;
			private set;
		}

		[XmlAttribute]
		public ThumbnailFormat Format
		{
			get;
			private set;
		}

		[XmlAttribute]
		public int AlgorithmVersion
		{
			get;
			private set;
		}

		[XmlText]
		public byte[] Data
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns null when there is no data. The bytes are decoded as stored, regardless of
		/// Format.
		/// </summary>
		public Image GetThumbnailImage()
		{
			Image image = null;
			if (Data != null)
			{
				image = Image.FromStream(new MemoryStream(Data));
			}

			return image;
		}

		void IFileThumbnail.SaveDataToStream(IStream stream)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			// Nothing is written for null or empty data, and the adapter around the COM stream is
			// disposed after the single write.
			if (Data != null && Data.Length > 0)
			{
				using (var adapter = new DataStreamFromComStream(stream))
				{
					adapter.Write(Data, 0, Data.Length);
				}
			}
		}

		public void SaveDataToFile(string filePath)
		{
			// The path is trimmed first, so a whitespace-only path also throws
			// ArgumentNullException.
			if (filePath == null || (filePath = filePath.Trim()) == string.Empty)
			{
				throw new ArgumentNullException(nameof(filePath));
			}

			// Null data writes nothing, but an empty array still creates or truncates the file.
			if (Data != null)
			{
				File.WriteAllBytes(filePath, Data);
			}
		}

		public FileThumbnail(int width, int height, ThumbnailFormat format, int algorithmVersion, byte[] data)
		{
			Width = width;
			Height = height;
			Format = format;
			AlgorithmVersion = algorithmVersion;
			Data = data;
		}

		internal FileThumbnail(ERepositoryServiceReference.FileThumbnailDto thumbnail)
		{
			if(thumbnail == null)
			{
				throw new ArgumentNullException( nameof( thumbnail ) );
			}

			Width = thumbnail.Width;
			Height = thumbnail.Height;
			// The DTO's format value is cast directly to ThumbnailFormat.
			Format = (ThumbnailFormat) thumbnail.Format;
			AlgorithmVersion = thumbnail.AlgorithmVersion;
			Data = thumbnail.Data;
		}

		internal void WriteXml(XmlWriter writer)
		{
			if(writer == null)
			{
				throw new ArgumentNullException( nameof( writer ) );
			}

			writer.WriteAttributeString("Width", XmlConvert.ToString(Width));
			writer.WriteAttributeString("Height", XmlConvert.ToString(Height));
			// Format is written by enum name, which ReadXml parses back with Enum.Parse.
			writer.WriteAttributeString("Format", Format.ToString());
			writer.WriteAttributeString("AlgorithmVersion", XmlConvert.ToString(AlgorithmVersion));

			if (Data != null)
			{
				writer.WriteString(Convert.ToBase64String(Data));
			}
		}

		/// <summary>
		/// Requires all four attributes on the current element and throws InvalidDataException if
		/// any is missing or blank. A self-closing element yields a thumbnail with null data.
		/// </summary>
		internal static FileThumbnail ReadXml(XmlReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException( nameof( reader ) );
			}

			var contentType = reader.MoveToContent();
			if (contentType != XmlNodeType.Element)
			{
				throw new InvalidDataException(string.Format("Invalid start node type '{0}', name '{1}'.", contentType, reader.LocalName));
			}

			var isEmpty = reader.IsEmptyElement;

			int width;
			int height;
			ThumbnailFormat format;
			int algorithmVersion;
			byte[] data = null;

			string attribValue = reader.GetAttribute("Width");
			if (string.IsNullOrWhiteSpace(attribValue))
			{
				throw new InvalidDataException("Missing required attribute 'Width'.");
			}
			width = XmlConvert.ToInt32(attribValue);

			attribValue = reader.GetAttribute("Height");
			if (string.IsNullOrWhiteSpace(attribValue))
			{
				throw new InvalidDataException("Missing required attribute 'Height'.");
			}
			height = XmlConvert.ToInt32(attribValue);

			attribValue = reader.GetAttribute("Format");
			if (string.IsNullOrWhiteSpace(attribValue))
			{
				throw new InvalidDataException("Missing required attribute 'Format'.");
			}
			format = (ThumbnailFormat)Enum.Parse(typeof(ThumbnailFormat), attribValue);

			attribValue = reader.GetAttribute("AlgorithmVersion");
			if (string.IsNullOrWhiteSpace(attribValue))
			{
				throw new InvalidDataException("Missing required attribute 'AlgorithmVersion'.");
			}
			algorithmVersion = XmlConvert.ToInt32(attribValue);

			// MoveToElement makes sure the reader is on the element node, not an attribute, before
			// ReadStartElement consumes the start tag.
			reader.MoveToElement();
			reader.ReadStartElement();
			if (!isEmpty)
			{
				// The text content is read as one string and base64-decoded; for example, "AQID"
				// gives the bytes 1, 2, 3.
				attribValue = reader.ReadContentAsString();
				data = Convert.FromBase64String(attribValue);

				contentType = reader.MoveToContent();
				if (contentType == XmlNodeType.EndElement)
				{ // Read end of element
					reader.ReadEndElement();
				}
			}

			return new FileThumbnail(width, height, format, algorithmVersion, data);
		}
	}
}
