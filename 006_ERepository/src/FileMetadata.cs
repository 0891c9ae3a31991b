/*
 * Carries the metadata of one repository file (path, dates, patient and visit IDs, length, hash,
 * signature data, an optional stored thumbnail and a tag) and turns it into thumbnails and XML. It
 * is filled either from a service FileMetadataDto or from XML through ReadXml, which resets every
 * property before reading. The public members use nullable dates and Color/Size values. The
 * explicit IFileMetadata members convert these to non-null dates and packed integer colors, then
 * call the public thumbnail methods. Thumbnail output flows from GetThumbnailImage to
 * GetThumbnailImageBytes for encoding, and then to a file or a read-only COM stream.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VALVIVEX.Tools.ComTypes;
using VALVIVEX.Tools.Helpers;
using ERepository.Helpers;

namespace ERepository
{
	[Serializable]
	[XmlRoot( "FileMetadata", Namespace = "", IsNullable = false )]
	public sealed class FileMetadata : IFileMetadata, IXmlSerializable
	{
		public string Repository
		{
			get;
			internal set;
		}

		public string FileID
		{
			get;
			internal set;
		}

		public string FilePath
		{
			get;
			internal set;
		}

		public DateTime? FileDate
		{
			get;
			set;
		}

		/// <summary>
		/// Interface view of FileDate: null maps to the OLE Automation zero date, and setting
		/// either that date or default(DateTime) stores null, so both sentinels round-trip to "no
		/// date".
		/// </summary>
		DateTime IFileMetadata.FileDate
		{
			get
			{
				return FileDate ?? DateTime.FromOADate( 0 );
			}
			set
			{
				FileDate = value == DateTime.FromOADate( 0 ) || value == default( DateTime ) ? null : (DateTime?)value;
			}
		}

		public string PatientID
		{
			get;
			set;
		}

		public string VisitID
		{
			get;
			set;
		}

		/// <summary>
		/// -1 marks an unknown length, and it is also the value ReadXml restores when no Length
		/// element is present.
		/// </summary>
		public long Length
		{
			get;
			internal set;
		} = -1;

		/// <summary>
		/// Length is formatted with the invariant culture, so 1234567 becomes "1234567" with no
		/// group separators in any locale.
		/// </summary>
		string IFileMetadata.Length
		{
			get
			{
				return Length.ToString( System.Globalization.NumberFormatInfo.InvariantInfo );
			}
		}

		public DateTime Modified
		{
			get;
			set;
		}

		public DateTime Created
		{
			get;
			internal set;
		}

		public string Creator
		{
			get;
			internal set;
		}

		public string Sha256
		{
			get;
			set;
		}

		public string SignatureCertificateThumbprint
		{
			get;
			set;
		}

		public DateTime? SignatureExpiration
		{
			get;
			set;
		}

		/// <summary>
		/// Uses the same null-to-sentinel mapping as the FileDate interface property.
		/// </summary>
		DateTime IFileMetadata.SignatureExpiration
		{
			get
			{
				return SignatureExpiration ?? DateTime.FromOADate( 0 );
			}
			set
			{
				SignatureExpiration = value == DateTime.FromOADate( 0 ) || value == default( DateTime ) ? null : (DateTime?)value;
			}
		}

		/// <summary>
		/// Unknown is the default and is not written to XML, so a SignatureState that is never read
		/// or is absent stays Unknown.
		/// </summary>
		public FileSignatureState SignatureState
		{
			get;
			set;
		} = FileSignatureState.Unknown;

		public FileThumbnail Thumbnail
		{
			get;
			internal set;
		}

		IFileThumbnail IFileMetadata.Thumbnail
		{
			get
			{
				return Thumbnail;
			}
		}

		public string Tag
		{
			get;
			set;
		}

		/// <summary>
		/// Produces a thumbnail of exactly thumbnailSize. It prefers the stored Thumbnail, then a
		/// per-extension image from ThumbnailCache, and finally GraphicHelper's rendering of a null
		/// image when neither has data.
		/// </summary>
		public Image GetThumbnailImage(Size thumbnailSize, Color backColor, int borderWidth, Color borderColor)
		{
			if (thumbnailSize.Width < 1)
			{
				throw new ArgumentException(string.Format("Invalid thumbnail size. Width must be > 0. Current value is {0}.", thumbnailSize.Width), nameof(thumbnailSize));
			}

			if (thumbnailSize.Height < 1)
			{
				throw new ArgumentException(string.Format("Invalid thumbnail size. Height must be > 0. Current value is {0}.", thumbnailSize.Height), nameof(thumbnailSize));
			}

			if (borderWidth < 0)
			{
				throw new ArgumentOutOfRangeException( nameof( borderWidth ), borderWidth, string.Format( "Argument borderWidth must be >= 0. Current valuse is {0}.", borderWidth ) );
			}

			// Color.Empty carries no ARGB value, so it is replaced with Transparent before
			// rendering.
			if (backColor == Color.Empty)
			{
				backColor = Color.Transparent;
			}
			if (borderColor == Color.Empty)
			{
				borderColor = Color.Transparent;
			}

			// The cache is asked for one size equal to the larger side; for example, a 160x90
			// request asks for 160.
			var metadataThumbnail = Thumbnail ?? ThumbnailCache.GetThumbnailForExtension( Path.GetExtension( FilePath ), Math.Max( thumbnailSize.Width, thumbnailSize.Height ) );
			if (metadataThumbnail == null || metadataThumbnail.Data == null || metadataThumbnail.Data.Length < 1)
			{
				return GraphicHelper.GetThumbnailFromImage(null, thumbnailSize, backColor, borderWidth, borderColor);
			}

			// When the stored image already has the requested size and no border is wanted, it is
			// decoded as is, without passing through GraphicHelper.
			if (thumbnailSize.Width == metadataThumbnail.Width && thumbnailSize.Height == metadataThumbnail.Height && borderWidth < 1)
			{
				return Image.FromStream(new MemoryStream(metadataThumbnail.Data));
			}

			// Otherwise the stored bytes are decoded, then rescaled and bordered by GraphicHelper,
			// and the decoded source image is disposed once the new image is returned.
			using (var input = new MemoryStream(metadataThumbnail.Data))
			using (var image = Image.FromStream(input))
			{
				return GraphicHelper.GetThumbnailFromImage(image, thumbnailSize, backColor, borderWidth, borderColor);
			}
		}

		/// <summary>
		/// Encodes the thumbnail as JPEG or PNG bytes, returning null when GetThumbnailImage yields
		/// no image.
		/// </summary>
		public byte[] GetThumbnailImageBytes(Size thumbnailSize, Color backColor, int borderWidth, Color borderColor, ThumbnailFormat format)
		{
			if (!Enum.IsDefined(typeof(ThumbnailFormat), format))
			{
				throw new InvalidEnumArgumentException(nameof(format), (int)format, typeof(ThumbnailFormat));
			}

			// Fast path: if the stored thumbnail already matches the size, the format and a zero
			// border, its own byte array is returned without decoding. Callers receive that array
			// itself. Only the stored Thumbnail qualifies here, not a ThumbnailCache image.
			if(Thumbnail != null && Thumbnail.Data != null && Thumbnail.Data.Length > 0
				&& thumbnailSize.Width == Thumbnail.Width && thumbnailSize.Height == Thumbnail.Height && borderWidth < 1 && format == Thumbnail.Format)
			{
				return Thumbnail.Data;
			}

			byte[] imageBytes = null;
			using (var image = GetThumbnailImage(thumbnailSize, backColor, borderWidth, borderColor))
			{
				if (image != null)
				{
					using (var stream = new MemoryStream())
					{
						switch (format)
						{
							case ThumbnailFormat.JPEG:
								image.Save(stream, ImageFormat.Jpeg);
								break;
							case ThumbnailFormat.PNG:
								image.Save(stream, ImageFormat.Png);
								break;
							// Reachable only for a defined ThumbnailFormat value other than JPEG
							// and PNG, since undefined values were rejected above.
							default:
								throw new ArgumentException(string.Format("Unsupported thumbnail format {0}", format), nameof(format));
						}
						imageBytes = stream.ToArray();
					}
				}
			}
			return imageBytes;
		}

		public void SaveThumbnailImageToFile(string fileName, Size thumbnailSize, Color backColor, int borderWidth, Color borderColor, ThumbnailFormat format)
		{
			// The name is trimmed before use, so a whitespace-only name also throws
			// ArgumentNullException.
			if (fileName == null || (fileName = fileName.Trim()) == string.Empty)
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			var buffer = GetThumbnailImageBytes(thumbnailSize, backColor, borderWidth, borderColor, format);
			// With no image, nothing is written and no existing file is touched.
			if (buffer != null)
			{
				File.WriteAllBytes(fileName, buffer);
			}
		}

		/// <summary>
		/// COM-facing variant: it checks sizes and border up front and builds the Size and Colors
		/// from packed ARGB integers, where 0 gives fully transparent black. It wraps the encoded
		/// bytes in a read-only stream, or returns null when there is no image.
		/// </summary>
		IStream IFileMetadata.GetThumbnailImageStream(int thumbnailWidth, int thumbnailHeight, int backColor, int borderWidth, int borderColor, ThumbnailFormat format)
		{
			if (thumbnailWidth < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(thumbnailWidth), string.Format("Invalid thumbnailWidth. Width must be > 0. Current value is {0}.", thumbnailWidth));
			}

			if (thumbnailHeight < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(thumbnailHeight), string.Format("Invalid thumbnailHeight. Height must be > 0. Current value is {0}.", thumbnailHeight));
			}

			if (borderWidth < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(borderWidth), borderWidth, string.Format("Argument borderWidth must be >= 0. Current valuse is {0}.", borderWidth));
			}

			if (!Enum.IsDefined(typeof(ThumbnailFormat), format))
			{
				throw new InvalidEnumArgumentException(nameof(format), (int)format, typeof(ThumbnailFormat));
			}

			var buffer = GetThumbnailImageBytes(new Size(thumbnailWidth, thumbnailHeight), Color.FromArgb(backColor), borderWidth, Color.FromArgb(borderColor), format);
			if (buffer != null)
			{
				return new ComReadOnlyStream(buffer);
			}

			return null;
		}

		/// <summary>
		/// COM-facing counterpart of SaveThumbnailImageToFile that takes sizes and packed ARGB
		/// colors as integers and validates every argument before any rendering starts.
		/// </summary>
		void IFileMetadata.SaveThumbnailImageToFile(string fileName, int thumbnailWidth, int thumbnailHeight, int backColor, int borderWidth, int borderColor, ThumbnailFormat format)
		{
			if (fileName == null || (fileName = fileName.Trim()) == string.Empty)
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			if (thumbnailWidth < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(thumbnailWidth), string.Format("Invalid thumbnailWidth. Width must be > 0. Current value is {0}.", thumbnailWidth));
			}

			if (thumbnailHeight < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(thumbnailHeight), string.Format("Invalid thumbnailHeight. Height must be > 0. Current value is {0}.", thumbnailHeight));
			}

			if (borderWidth < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(borderWidth), borderWidth, string.Format("Argument borderWidth must be >= 0. Current valuse is {0}.", borderWidth));
			}

			if (!Enum.IsDefined(typeof(ThumbnailFormat), format))
			{
				throw new InvalidEnumArgumentException(nameof(format), (int)format, typeof(ThumbnailFormat));
			}

			var buffer = GetThumbnailImageBytes(new Size(thumbnailWidth, thumbnailHeight), Color.FromArgb(backColor), borderWidth, Color.FromArgb(borderColor), format);
			if (buffer != null)
			{
				File.WriteAllBytes(fileName, buffer);
			}
		}

		/// <summary>
		/// Serializes through XmlPersistor with the XML declaration omitted.
		/// </summary>
		public string ToXml()
		{
			var persistor = new XmlPersistor<FileMetadata>(this);
			persistor.OmitXmlDeclaration = true;

			return persistor.ToXml();
		}

		public void SaveToWriter(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			var persistor = new XmlPersistor<FileMetadata>(this);
			persistor.SaveToWriter(writer);
		}

		/// <summary>
		/// Builds an empty instance via the internal constructor and lets XmlPersistor populate it
		/// from the reader.
		/// </summary>
		public static FileMetadata ReadFromXml(XmlReader reader)
		{
			if (reader == null)
			{
				throw new ArgumentNullException( nameof( reader ) );
			}

			var metadata = new FileMetadata();
			var persistor = new XmlPersistor<FileMetadata>(metadata);
			persistor.LoadFromReader(reader);

			return metadata;
		}

		#region [internal members]
		internal FileMetadata() { }

		/// <summary>
		/// Copies every DTO field. A missing SignatureState becomes Unknown, and the thumbnail DTO
		/// is wrapped in a FileThumbnail only when present.
		/// </summary>
		internal FileMetadata(ERepositoryServiceReference.FileMetadataDto mtd)
		{
			Repository = mtd.Repository;
			FileID = mtd.FileID;
			FilePath = mtd.FilePath;
			FileDate = mtd.FileDate;
			PatientID = mtd.PatientID;
			VisitID = mtd.VisitID;
			Length = mtd.Length;
			Modified = mtd.Modified;
			Created = mtd.Created;
			Creator = mtd.Creator;
			Sha256 = mtd.Sha256;
			SignatureCertificateThumbprint = mtd.SignatureCertificateThumbprint;
			SignatureExpiration = mtd.SignatureExpiration;
			SignatureState = mtd.SignatureState.HasValue ? (FileSignatureState)mtd.SignatureState.Value : FileSignatureState.Unknown;
			Thumbnail = mtd.Thumbnail == null ? null : new FileThumbnail(mtd.Thumbnail);
			Tag = mtd.Tag;
		}
		#endregion

		#region [IXmlSerializable]
		XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}

		/// <summary>
		/// Writes child elements in a fixed order. It omits empty strings, null dates, default
		/// Modified/Created values and an Unknown SignatureState, so ReadXml's reset values stand
		/// in for anything absent. Length is always written, even when -1.
		/// </summary>
		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			if (writer == null)
			{
				throw new ArgumentNullException(nameof(writer));
			}

			if (!string.IsNullOrEmpty(Repository))
			{
				writer.WriteElementString("Repository", Repository);
			}

			if (!string.IsNullOrEmpty(FileID))
			{
				writer.WriteElementString("FileID", FileID);
			}

			if (!string.IsNullOrEmpty(FilePath))
			{
				writer.WriteElementString("FilePath", FilePath);
			}

			if (FileDate != null)
			{
				// Dates are written in local-time mode, so the text carries the machine's local
				// offset.
				writer.WriteElementString("FileDate", XmlConvert.ToString(FileDate.Value, XmlDateTimeSerializationMode.Local));
			}

			if (!string.IsNullOrEmpty(PatientID))
			{
				writer.WriteElementString("PatientID", PatientID);
			}

			if (!string.IsNullOrEmpty(VisitID))
			{
				writer.WriteElementString("VisitID", VisitID);
			}

			writer.WriteElementString("Length", XmlConvert.ToString(Length));

			if (Modified != default(DateTime))
			{
				writer.WriteElementString("Modified", XmlConvert.ToString(Modified, XmlDateTimeSerializationMode.Local));
			}

			if (Created != default(DateTime))
			{
				writer.WriteElementString("Created", XmlConvert.ToString(Created, XmlDateTimeSerializationMode.Local));
			}

			if (!string.IsNullOrEmpty(Creator))
			{
				writer.WriteElementString("Creator", Creator);
			}

			if (!string.IsNullOrEmpty(Sha256))
			{
				writer.WriteElementString("Sha256", Sha256);
			}

			if (!string.IsNullOrEmpty(SignatureCertificateThumbprint))
			{
				writer.WriteElementString("SignatureCertificateThumbprint", SignatureCertificateThumbprint);
			}

			if (SignatureExpiration != null)
			{
				writer.WriteElementString("SignatureExpiration", XmlConvert.ToString(SignatureExpiration.Value, XmlDateTimeSerializationMode.Local));
			}

			if (SignatureState != FileSignatureState.Unknown)
			{
				// The state is stored as its integer value, which ReadXml casts back.
				writer.WriteElementString("SignatureState", XmlConvert.ToString((int)SignatureState));
			}

			if (Thumbnail != null)
			{
				// The Thumbnail element is opened here so FileThumbnail.WriteXml can add its
				// attributes before writing the base64 text.
				writer.WriteStartElement("Thumbnail");
				
				Thumbnail.WriteXml(writer);

				writer.WriteEndElement();
			}

			if (!string.IsNullOrEmpty(Tag))
			{
				writer.WriteElementString("Tag", Tag);
			}
		}

		/// <summary>
		/// Reads the element the reader is on, whatever its name, and fills the properties from its
		/// children.
		/// </summary>
		void IXmlSerializable.ReadXml(XmlReader reader)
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
			// The start element's depth bounds the loop: children sit deeper, and reaching this
			// depth again means the reader is at its end tag.
			var targetDepth = reader.Depth;

			// All properties are reset first, so values missing from the XML get the same defaults
			// that WriteXml treats as absent, rather than keeping old data.
			Repository = null;
			FileID = null;
			FilePath = null;
			FileDate = null;
			PatientID = null;
			VisitID = null;
			Length = -1;
			Modified = default(DateTime);
			Created = default(DateTime);
			Creator = null;
			Sha256 = null;
			SignatureCertificateThumbprint = null;
			SignatureExpiration = null;
			SignatureState = FileSignatureState.Unknown;
			Thumbnail = null;
			Tag = null;

			reader.ReadStartElement();
			if (!isEmpty)
			{
				// ReadElementContentAs* and Skip already leave the reader on the next node, so
				// Read is called only when the current node is not an element. In
				// <FileMetadata><FileID>x</FileID><Length>5</Length></FileMetadata>, reading
				// FileID lands on Length, which is handled without a Read. Reading Length lands on
				// the end tag at the start depth, which ends the loop.
				while (reader.Depth > targetDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						switch (reader.LocalName)
						{
							case "Repository":
								Repository = reader.ReadElementContentAsString();
								break;
							case "FileID":
								FileID = reader.ReadElementContentAsString();
								break;
							case "FilePath":
								FilePath = reader.ReadElementContentAsString();
								break;
							case "FileDate":
								FileDate = reader.ReadElementContentAsDateTime();
								break;
							case "PatientID":
								PatientID = reader.ReadElementContentAsString();
								break;
							case "VisitID":
								VisitID = reader.ReadElementContentAsString();
								break;
							case "Length":
								Length = reader.ReadElementContentAsLong();
								break;
							case "Modified":
								Modified = reader.ReadElementContentAsDateTime();
								break;
							case "Created":
								Created = reader.ReadElementContentAsDateTime();
								break;
							case "Creator":
								Creator = reader.ReadElementContentAsString();
								break;
							case "Sha256":
								Sha256 = reader.ReadElementContentAsString();
								break;
							case "SignatureCertificateThumbprint":
								SignatureCertificateThumbprint = reader.ReadElementContentAsString();
								break;
							case "SignatureExpiration":
								SignatureExpiration = reader.ReadElementContentAsDateTime();
								break;
							case "SignatureState":
								SignatureState = (FileSignatureState)reader.ReadElementContentAsInt();
								break;
							case "Thumbnail":
								// FileThumbnail.ReadXml consumes the whole Thumbnail element,
								// including its end tag.
								var thumb = FileThumbnail.ReadXml(reader);
								Thumbnail = thumb;
								break;
							case "Tag":
								Tag = reader.ReadElementContentAsString();
								break;
							default:
								// Unknown elements are skipped together with their whole subtree.
								reader.Skip();
								break;
						}
					}
				}

				// Whitespace or comments before the closing tag are skipped, so ReadEndElement
				// sees the end tag itself.
				contentType = reader.MoveToContent();
				if (contentType == XmlNodeType.EndElement)
				{ // Read end of element
					reader.ReadEndElement();
				}
			}
		}
		#endregion
	}
}
