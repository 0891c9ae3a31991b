/*
 * Declares a COM-visible, enumerable collection of IFileMetadata returned by the listing calls.
 * Count is the number of items held and reachable through GetItem. TotalCount is the overall
 * number of matches, which can exceed Count when the list is a single page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VALVIVEX.Tools.ComTypes;

namespace ERepository
{
    [Description("Definuje všetky metadáta súboru v repository.")]
    [Guid("F587C06B-C0BB-4380-998A-DD282468CACC")]
    [ComVisible(true)]
    public interface IFileMetadataList : IEnumerable
    {
        int Count { [Description("Vráti počet prvkov tejto kolekcie.")] get; }

        int TotalCount { [Description("Vráti celkový počet prvkov.")] get; }

        [Description("Vráti konkrétny prvok z kolekcie na základe indexu.")]
        IFileMetadata GetItem(int index);

        [Description("Uloží stav objektu do XML.")]
        string ToXml();
    }
}
