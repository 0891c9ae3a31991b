using System.Runtime.Serialization;

namespace ERepositoryServer
{
    /// <summary>
    /// Defines possible states of a document signature.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public enum FileSignatureStateDto
    {
        /// <summary>
        /// File/Document isn't signed.
        /// </summary>
        [EnumMember]
        NotSigned,

        /// <summary>
        /// File/Document is signed, but without timestamp.
        /// </summary>
        [EnumMember]
        SignedWithoutTimestamp,

        /// <summary>
        /// File/Document is signed with timestamp.
        /// </summary>
        [EnumMember]
        SignedWithTimestamp,

        /// <summary>
        /// File/Document is signed with an unrecognized signature.
        /// </summary>
        [EnumMember]
        Unrecognized
    }
}
