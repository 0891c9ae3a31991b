using System.Runtime.Serialization;

namespace ERepositoryServer
{
    /// <summary>
    /// Defines the sort direction for one criteria within a query.
    /// </summary>
    [DataContractAttribute(Namespace = Config.NAMESPACE)]
    public enum SortDirectionDto
    {
        /// <summary>
        /// The records are to be sorted in ascending order of the attribute's value.
        /// </summary>
        [EnumMember]
        Ascending,

        /// <summary>
        /// The records are to be sorted in descending order of the attribute's value.
        /// </summary>
        [EnumMember]
        Descending
    }
}
