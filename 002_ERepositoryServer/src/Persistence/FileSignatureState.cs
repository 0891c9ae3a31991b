namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Defines possible states of signed file.
    /// </summary>
    public enum FileSignatureState
    {
        /// <summary>
        /// File/Document isn't signed.
        /// </summary>
        NotSigned,

        /// <summary>
        /// File/Document is signed, but without timestamp.
        /// </summary>
        SignedWithoutTimestamp,

        /// <summary>
        /// File/Document is signed with timestamp.
        /// </summary>
        SignedWithTimestamp,

        /// <summary>
        /// File/Document is signed with unrecognized signature.
        /// </summary>
        Unrecognized
    }
}
