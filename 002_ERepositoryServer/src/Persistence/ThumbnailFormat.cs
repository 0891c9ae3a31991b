namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Definition for thumbnail format.
    /// </summary>
    public enum ThumbnailFormat
    {
        /// <summary>
        /// JPEG (lossy)
        /// </summary>
        JPEG,
        /// <summary>
        /// PNG (lossless)
        /// </summary>
        PNG
    }
}
