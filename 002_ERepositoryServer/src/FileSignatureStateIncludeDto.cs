using System;
using System.Runtime.Serialization;

namespace ERepositoryServer
{
	/// <summary>
	/// Identifies states to be included in FilterMetadata.
	/// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
	[Flags()]
	public enum FileSignatureStateIncludeDto
	{
		/// <summary>
		/// File/Document is unchecked.
		/// </summary>
		[EnumMember]
		Unknown = 1,

        /// <summary>
        /// File/Document isn't signed.
        /// </summary>
        [EnumMember]
		NotSigned = 2,

		/// <summary>
		/// File/Document is signed, but without timestamp.
		/// </summary>
		[EnumMember]
		SignedWithoutTimestamp = 4,

		/// <summary>
		/// File/Document is signed time-stamped.
		/// </summary>
		[EnumMember]
		SignedWithTimestamp = 8,

		/// <summary>
		/// File/Document is signed with an unrecognized signature.
		/// </summary>
		[EnumMember]
		Unrecognized = 16
	}
}
