using System.Runtime.Serialization;

namespace ERepositoryServer
{
    /// <summary>
    /// Defines possible formats of generated thumbnails.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public enum ThumbnailFormatDto
    {
        /// <summary>
        /// JPEG format (lossy)
        /// </summary>
        [EnumMember]
        JPEG,

        /// <summary>
        /// PNG format (lossless)
        /// </summary>
        [EnumMember]
        PNG
    }
}
