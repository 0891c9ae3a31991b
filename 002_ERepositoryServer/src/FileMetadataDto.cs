using System.Runtime.Serialization;
using VALVIVEX.Tools;
using System;

namespace ERepositoryServer
{
    /// <summary>
    /// DataContract for ERepositoryWebService.GetFiles
    /// result member.
    /// Represents the repository's file metadata.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public class FileMetadataDto : FileDtoBase
    {
        /// <summary>
        /// Creates an instance with the specified attributes.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="category">Category name/code</param>
        /// <param name="metadataFormat">Name of metadata data format.</param>
        /// <param name="metadata">The xml file's metadata</param>
        /// <param name="metadata">The file ID.</param>
        /// <param name="fileID">The file's ID</param>
        /// <param name="fileVersion">The file's version</param>
        /// <param name="fileName">The file's name.</param>
        /// <param name="fileSize">The file's size in bytes</param>
        /// <param name="mimeType">The file's mime type/format</param>
        public FileMetadataDto(String repository, String category, String metadataFormat, String metadata, String fileID, String fileVersion, String fileName, Int32 fileSize, String mimeType, String createdUser, String createdTime, String lastModifiedUser, String lastModifiedTime, FileSignatureStateDto signatureState, String signerName, Byte[] thumbnail, ThumbnailFormatDto thumbnailFormat, DocumentActionDto action)
            : base(repository, category, metadataFormat, metadata)
        {
            // The base constructor has already set repository, category, format and metadata. This
            // constructor copies the remaining fields as given, in the same order as the parameter
            // list, so positional callers must keep that order.
            this.FileID = fileID;
            this.FileVersion = fileVersion;
            this.FileName = fileName;
            // FileSize is an Int32, so a size above Int32.MaxValue bytes (about 2 GB) cannot be
            // carried by this contract.
            this.FileSize = fileSize;
            this.MimeType = mimeType;
            this.CreatedUser = createdUser;
            // Times travel as strings, expected in ISO-8601 format, to keep the UTC/local
            // information that a DateTime member would lose. Nothing here parses or checks them.
            this.CreatedTime = createdTime;
            this.LastModifiedUser = lastModifiedUser;
            this.LastModifiedTime = lastModifiedTime;
            this.SignatureState = signatureState;
            this.SignerName = signerName;
            // Thumbnail may be null when no miniature was produced. In that case ThumbnailFormat
            // still holds a value, by default its first member, JPEG.
            this.Thumbnail = thumbnail;
            this.ThumbnailFormat = thumbnailFormat;
            // Action tells the client what the server requires for this document in list
            // responses.
            this.Action = action;
        }

        /// <summary>
        /// Default ctor
        /// </summary>
        public FileMetadataDto()
        {
        }


        #region Public properties

        /// <summary>
        /// Gets or sets the file ID.
        /// </summary>
        [DataMember]
        public String FileID { get; set; }

        /// <summary>
        /// Gets or sets the file's (document's) version (revision).
        /// </summary>
        [DataMember]
        public String FileVersion { get; set; }

        /// <summary>
        /// Gets or sets the file's name.
        /// </summary>
        [DataMember]
        public String FileName { get; set; }

        /// <summary>
        /// Gets or sets the file's size.
        /// </summary>
        [DataMember]
        public Int32 FileSize { get; set; }

        /// <summary>
        /// Gets or sets the file's mime type/format.
        /// </summary>
        [DataMember]
        public String MimeType { get; set; }

        /// <summary>
        /// Gets or sets the user's id which created the file.
        /// The user id is provided in the form defined by the Active Directory IAuthProvider plugin or by the BasicHttpAuthProvider identification service.
        /// </summary>
        [DataMember]
        public String CreatedUser { get; set; }

        /// <summary>
        /// Gets or sets the time at which the file was created.
        /// It is represented in the wsdl as a string in the ISO-8601 format. Note that ServiceModel type DateTime is mapped to XSD type dateTime which doesn't preserve UTC vs. local info.
        /// </summary>
        [DataMember]
        public String CreatedTime { get; set; }

        /// <summary>
        /// Gets or sets the user's id which last modified the file.
        /// The user id is provided in the form defined by the Active Directory IAuthProvider plugin or by the BasicHttpAuthProvider identification service.
        /// </summary>
        [DataMember]
        public String LastModifiedUser { get; set; }

        /// <summary>
        /// Gets or sets the time at which the file was last modified.
        /// It is represented in the wsdl as a string in the ISO-8601 format. Note that ServiceModel type DateTime is mapped to XSD type dateTime which doesn't preserve UTC vs. local info.
        /// </summary>
        [DataMember]
        public String LastModifiedTime { get; set; }

        /// <summary>
        /// Indicates the signature state of the file specified as one of the FileSignatureStateDto constants.
        /// </summary>
        [DataMember]
        public FileSignatureStateDto SignatureState { get; set; }

        /// <summary>
        /// Signer name (common name from certificate).
        /// </summary>
        [DataMember]
        public String SignerName { get; set; }

        /// <summary>
        /// If this file is an image file (e.g. (PNG,JPEG,GIF)) or "thumbnail" generation was requested, then Thumbnail property can hold a miniature of this image file. Otherwise this property is null. 
        /// </summary>
        [DataMember]
        public Byte[] Thumbnail { get; set; }

        /// <summary>
        /// Format of the miniature for the image files (e.g. PNG,JPEG)
        /// </summary>
        [DataMember]
        public ThumbnailFormatDto ThumbnailFormat { get; set; }

        /// <summary>
        /// Gets or sets the DocumentActionDto enum specifying what action the server required for the client in response to the ListDocument(ByID) method.
        /// </summary>
        [DataMember]
        public DocumentActionDto Action { get; set; }
        #endregion
    }
}
