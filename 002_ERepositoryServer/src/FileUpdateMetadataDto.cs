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
    public class FileUpdateMetadataDto : FileDtoBase
    {
        #region Ctors

        /// <summary>
        /// Creates an instance with the specified attributes.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="category">Category name/code</param>
        /// <param name="metadataFormat">Name of metadata data format.</param>
        /// <param name="metadata">The xml file's metadata</param>
        /// <param name="action">Specification how to modify the document</param>
        public FileUpdateMetadataDto(string repository, string category, string metadataFormat, string metadata, DocumentActionDto action)
            : base(repository, category, metadataFormat, metadata)
        {
            // Only Action is added on top of the base fields. When an instance is built with the
            // default constructor, Action is the first member of DocumentActionDto until it is
            // set.
            this.Action = action;
        }

        /// <summary>
        /// Default ctor
        /// </summary>
        public FileUpdateMetadataDto()
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the DocumentActionDto enum specifying what action the server required for the client in response to the ListDocument(ByID) method.
        /// </summary>
        [DataMember]
        public DocumentActionDto Action { get; set; }

        #endregion
    }
}
