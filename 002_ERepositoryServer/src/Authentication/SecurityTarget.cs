namespace ERepositoryServer.Authentication
{
    /// <summary>
    /// Entities secured by the authorization.
    /// </summary>
    public enum SecurityTarget
    {
        /// <summary>
        /// Adding a new file.
        /// </summary>
        AddFile = 0,

        /// <summary>
        /// Reading a file content.
        /// </summary>
        ReadFile = 1,

        /// <summary>
        /// Writing a file content.
        /// </summary>
        WriteFile = 2,

        /// <summary>
        /// Deleting a file.
        /// </summary>
        DeleteFile = 3,

        /// <summary>
        /// Reading a file metadata.
        /// </summary>
        ReadFileMetadata = 4,

        /// <summary>
        /// Writing a file metadata.
        /// </summary>
        WriteFileMetadata = 5,

        /// <summary>
        /// Restoring a file.
        /// </summary>
        RestoreFile = 6,

        /// <summary>
        /// Reading the log.
        /// </summary>
        ReadLog = 7
    }
}
