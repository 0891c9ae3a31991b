using System;

namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Identifies states to be included in FilterMetadata.
    /// </summary>
    [Flags()]
    public enum FileSignatureStateInclude
    {
        /// <summary>
        /// File/Document is unchecked.
        /// </summary>
        Unknown = 1,

        /// <summary>
        /// File/Document isn't signed.
        /// </summary>
        NotSigned = 2,

        /// <summary>
        /// File/Document is signed, but without timestamp.
        /// </summary>
        SignedWithoutTimestamp = 4,

        /// <summary>
        /// File/Document is signed with timestamp.
        /// </summary>
        SignedWithTimestamp = 8,

        /// <summary>
        /// File/Document is signed with unrecognized signature.
        /// </summary>
        Unrecognized = 16
    }
}
