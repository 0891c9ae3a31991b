using System;
using System.Runtime.Serialization;
using VALVIVEX.Tools;

namespace ERepositoryServer
{
    /// <summary>
    /// Definition for representing a file content with a specified identification.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public class FileIdentifierDto
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="documentID">Document ID</param>
        /// <param name="fileID">File ID</param>
        /// <param name="fileVersion">File Version</param>
        public FileIdentifierDto(String repository, String documentID, String fileID, String fileVersion)
        {
            // The fourth constructor argument, fileVersion, is stored in ContentHash, because this
            // type has no separate version property. Arguments are taken as repository,
            // documentID, fileID; note that the properties are assigned in a different order.
            this.Repository = repository;
            this.FileID = fileID;
            this.DocumentID = documentID;
            this.ContentHash = fileVersion;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public FileIdentifierDto()
        {
        }

        #region Public properties

        /// <summary>
        /// Gets or sets the file repository.
        /// </summary>
        [DataMember]
        public String Repository { get; set; }

        /// <summary>
        /// Gets or sets the file content version.
        /// </summary>
        [DataMember]
        public String ContentHash { get; set; }

        /// <summary>
        /// Gets or sets the file ID.
        /// </summary>
        [DataMember]
        public String FileID { get; set; }

        /// <summary>
        /// Gets or sets the document ID.
        /// </summary>
        [DataMember]
        public String DocumentID { get; set; }

        #endregion
    }
}
