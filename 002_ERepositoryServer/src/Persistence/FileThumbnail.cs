/*
 * Thumbnail image record with size, format, algorithm version and raw bytes, serialized to XML as
 * a Thumbnail element. Attributes carry the metadata and the element text carries the data. The
 * internal constructor copies from a FileThumbnailDto, casting its format to ThumbnailFormat.
 */
namespace ERepositoryServer.Persistence
{
	using System;
	using System.Xml.Serialization;

	[Serializable]
	[XmlRoot("Thumbnail", Namespace="", IsNullable=false)]
	public class FileThumbnail
	{
		public FileThumbnail()
		{
		}

		public FileThumbnail(int width, int height, ThumbnailFormat format, int algorithmVersion, byte[] data)
		{
			Width = width;
			Height = height;
			Format = format;
			AlgorithmVersion = algorithmVersion;
			Data = data;
		}

		internal FileThumbnail(FileThumbnailDto thumbnail)
		{
			if (thumbnail == null)
			{
				throw new ArgumentNullException("thumbnail");
			}

			Width = thumbnail.Width;
			Height = thumbnail.Height;
			Format = (ThumbnailFormat)thumbnail.Format;
			AlgorithmVersion = thumbnail.AlgorithmVersion;
			Data = thumbnail.Data;
		}

		[XmlAttribute]
		public int Width { get; set; }
		[XmlAttribute]
		public int Height { get; set; }
		[XmlAttribute]
		public ThumbnailFormat Format { get; set; }
		[XmlAttribute]
		public int AlgorithmVersion { get; set; }

		/// <summary>
		/// XmlSerializer writes a byte array used as element text as base64.
		/// </summary>
		[XmlText]
		public byte[] Data { get; set; }
	}
}
