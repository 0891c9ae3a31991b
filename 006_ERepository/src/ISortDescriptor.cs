/*
 * Pairs a column name with a sort direction for use in ISort. The descriptor's properties are
 * read-only, so its values are fixed once it is created.
 */
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.ComponentModel;

namespace ERepository
{
    [Description("Definuje poradie (vzostupné/zostupné) pre potreby zoradenia.")]
    [ComVisible(true)]
    [Guid("FB0B1F9D-0DE3-48DC-BAAF-3E3F52E48B06")]
    public enum SortDirection
    {
        [Description("Vzostupné zoradenie.")]
        Ascending,

        [Description("Zostupné zoradenie.")]
        Descending
    }

    [Description("Definuje stĺpec a poradie (vzostupné/zostupné) pre potreby zoradenia.")]
    [ComVisible(true)]
    [Guid("F4DA3EA4-6673-443D-823B-53CF981EB5EA")]
    public interface ISortDescriptor
    {
        string PropertyName
        {
            [Description("Názov stĺpca")]
            get;
        }

        SortDirection Direction
        {
            [Description("Radenie - vzostupné alebo zostupné")]
            get;
        }
    }
}
