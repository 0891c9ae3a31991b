/*
 * Declares a COM-visible, enumerable collection of sort descriptors that defines ordering. It can
 * be converted to and from XML and an ORDER BY-style string. Descriptors are created through Add
 * rather than being set from outside.
 */
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.ComponentModel;

namespace ERepository
{
    [Description("Kolekcia SortDescriptorov, definuje poradie ORDER BY.")]
    [ComVisible(true)]
    [Guid("B9680A0A-B0BD-4D7F-B2E6-618A1CB4D333")]
    public interface ISort : IEnumerable
    {
        int Count
        {
            [Description("Vráti počet prvkov kolekcie.")]
            get;
        }

        /// <summary>
        /// The position of each descriptor in the collection is its ORDER BY priority.
        /// </summary>
        [Description("Pridá ďalší SortDescriptor")]
        void Add(string propertyName, SortDirection sortDirection);

        /// <summary>
        /// Indexes the same collection that Count measures.
        /// </summary>
        [Description("Vráti konkrétny prvok z kolekcie na základe indexu.")]
        ISortDescriptor GetItem(int index);

        [Description("Načíta stav objektu z XML.")]
        void FillFromXml(string xml);

        [Description("Uloží stav objektu do XML.")]
        string ToXml();

        [Description("Načíta stav objektu z reťazca typu ORDER BY: \"[Column1] ASC, [Column2] DESC\"")]
        void FillFromString(string order);

        /// <summary>
        /// Redeclared with new so that ToString becomes a member of this COM interface. It produces
        /// the same format that FillFromString accepts.
        /// </summary>
        [Description("Vráti stav objektu ako reťazec typu ORDER BY: \"[Column1] ASC, [Column2] DESC\"")]
        new string ToString();
    }
}
