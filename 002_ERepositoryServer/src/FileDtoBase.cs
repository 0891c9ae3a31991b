using System;
using System.Runtime.Serialization;
using VALVIVEX.Tools;

namespace ERepositoryServer
{
    /// <summary>
    /// DataContract for ERepositoryWebService.GetFiles
    /// result member.
    /// Represents an abstract class for storing file's metadata. Contains the attributes common to both FileMetadata and FileNewMetadata.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public abstract class FileDtoBase
    {
        #region Ctors

        /// <summary>
        /// Creates an instance with the specified attributes.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="category">Category name/code</param>
        /// <param name="metadataFormat">Name of metadata data format.</param>
        /// <param name="metadata">The xml file's metadata</param>
        public FileDtoBase(String repository, String category, String metadataFormat, String metadata)
        {
            // The constructor only copies values. None of them are validated here, including
            // MetadataFormat, which its own documentation says must not be null.
            this.Repository = repository;
            this.Category = category;
            this.MetadataFormat = metadataFormat;
            this.Metadata = metadata;
        }

        /// <summary>
        /// Default ctor
        /// </summary>
        public FileDtoBase()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the file repository.
        /// </summary>
        [DataMember]
        public String Repository { get; set; }

        /// <summary>
        /// Gets or sets the file category.
        /// </summary>
        [DataMember]
        public String Category { get; set; }

        /// <summary>
        /// A name of the metadata format in which the attached metadata are serialized as defined by the structure/schema attribute of the specific metadata format.
        /// Must not be null.
        /// </summary>
        [DataMember]
        public String MetadataFormat { get; set; }

        /// <summary>
        /// The xml file's metadata.
        /// </summary>
        [DataMember]
        public String Metadata { get; set; }

        #endregion
    }
}
