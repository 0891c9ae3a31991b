namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Definition for operation types.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// File creation.
        /// </summary>
        Create,
        /// <summary>
        /// File reading.
        /// </summary>
        Read,
        /// <summary>
        /// File updating.
        /// </summary>
        Update,
        /// <summary>
        /// File deletion.
        /// </summary>
        Delete
    }
}
