using System.Runtime.Serialization;

namespace ERepositoryServer
{
    /// <summary>
    /// Definition of logged operations.
    /// </summary>
    [DataContractAttribute(Namespace=Config.NAMESPACE)]
    public enum OperationTypeDto
    {
        /// <summary>
        /// File create.
        /// </summary>
        [EnumMember]
        Create,
        /// <summary>
        /// File read.
        /// </summary>
        [EnumMember]
        Read,
        /// <summary>
        /// File update.
        /// </summary>
        [EnumMember]
        Update,
        /// <summary>
        /// File delete.
        /// </summary>
        [EnumMember]
        Delete
    }
}
