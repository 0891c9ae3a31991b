using System;
using System.Runtime.Serialization;
using VALVIVEX.Tools;

namespace ERepositoryServer
{
    /// <summary>
    /// DataContract for ERepositoryWebService.GetFiles
    /// result member.
    /// Represents the repository's file metadata.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public class FileNewMetadataDto : FileDtoBase
    {
        #region Ctors

        /// <summary>
        /// Default ctor
        /// </summary>
        public FileNewMetadataDto()
        {
        }

        /// <summary>
        /// Creates an instance with the specified attributes.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="category">Category name/code</param>
        /// <param name="metadataFormat">Name of metadata data format.</param>
        /// <param name="metadata">The xml file's metadata</param>
        /// <param name="fileName">The file's name.</param>
        /// <param name="fileSize">The file's size in bytes</param>
        /// <param name="mimeType">The file's mime type/format</param>
        public FileNewMetadataDto(String repository, String category, String metadataFormat, String metadata, String fileName, Int32 fileSize, String mimeType ) : base(repository, category, metadataFormat, metadata)
        {
            // Name, size and MIME type describe the content being added. Repository, category and
            // metadata are handled by the base constructor.
            this.FileName = fileName;
            // This is the same Int32 size limit as in FileMetadataDto, so files above
            // Int32.MaxValue bytes cannot be described.
            this.FileSize = fileSize;
            this.MimeType = mimeType;
        }

        #endregion

        #region Public properties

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

        #endregion
    }
}
