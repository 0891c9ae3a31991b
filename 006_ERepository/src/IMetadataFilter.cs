/*
 * Declares a COM-visible set of criteria for selecting file metadata. A null string criterion
 * means no restriction on that field. Date bounds form half-open ranges, inclusive at From and
 * exclusive at To, while the Length bounds are inclusive at both ends. The whole filter can be
 * saved with ToXml and restored with FillFromXml.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.ComponentModel;

namespace ERepository
{
    [Description("Definuje filter pre získanie metadát.")]
    [ComVisible(true)]
    [Guid("EC1982B5-1DC3-442D-8DD0-9B761DD3BADE")]
    public interface IMetadataFilter
    {
        string Repository
        {
            [Description("ID úložiska. Napr. 'eParafa' alebo 'Attachments'. Ak je null, vráti sa zoznam súborov za všetky úložiská.")]
            get; set;
        }

        /// <summary>
        /// FileID is unique only within a repository, so pairing it with Repository pins down a
        /// single file.
        /// </summary>
        string FileID
        {
            [Description("Jedinečný identifikátor súboru v rámci repository. Ak je zadané, vráti len súbor s daným FileID.")]
            get; set;
        }

        /// <summary>
        /// DateTime is a value type and cannot be null, so how an unset bound is recognised depends
        /// on the implementation, not on null.
        /// </summary>
        DateTime FileDateFrom
        {
            [Description("Ak je zadané, zahrnie len súbory, kde FileDate je väčšie alebo rovné FileDateFrom.")]
            get; set;
        }

        /// <summary>
        /// Because To is exclusive, setting FileDateFrom to the first day of a month and FileDateTo
        /// to the first day of the next covers exactly that month without overlap.
        /// </summary>
        DateTime FileDateTo
        {
            [Description("Ak je zadané, zahrnie len súbory, kde FileDate je menšie než FileDateTo.")]
            get; set;
        }

        string PatientID
        {
            [Description("ID pacienta. Ak je null, vráti sa zoznam súborov za všetkých pacientov.")]
            get; set;
        }

        string VisitID
        {
            [Description("ID návštevy. Ak je null, vráti sa zoznam súborov za všetky návštevy.")]
            get; set;
        }

        /// <summary>
        /// ModifiedFrom and ModifiedTo follow the same half-open rule as the file-date bounds.
        /// </summary>
        DateTime ModifiedFrom
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Modified je väčšie alebo rovné ModifiedFrom.")]
            get; set;
        }

        DateTime ModifiedTo
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Modified je menšie než ModifiedTo.")]
            get; set;
        }

        /// <summary>
        /// The Created bounds also use the From-inclusive, To-exclusive rule.
        /// </summary>
        DateTime CreatedFrom
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Created je väčšie alebo rovné CreatedFrom.")]
            get; set;
        }

        DateTime CreatedTo
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Created je menšie než CreatedTo.")]
            get; set;
        }

        string Creator
        {
            [Description("Ak je zadané, zahrnie len súbory so zhodnou hodnotou Creator.")]
            get; set;
        }

        string SignatureCertificateThumbprint
        {
            [Description("Ak je zadané, zahrnie len súbory so zhodnou hodnotou SignatureCertificateThumbprint.")]
            get; set;
        }

        /// <summary>
        /// The signature-expiration bounds use the same half-open rule as the other date ranges.
        /// </summary>
        DateTime SignatureExpirationFrom
        {
            [Description("Ak je zadané, zahrnie len súbory, kde SignatureExpiration je väčšie alebo rovné SignatureExpirationFrom.")]
            get; set;
        }

        DateTime SignatureExpirationTo
        {
            [Description("Ak je zadané, zahrnie len súbory, kde SignatureExpiration je menšie než SignatureExpirationTo.")]
            get; set;
        }

        /// <summary>
        /// This is a mask, not a single state, so several signature states can be accepted at once.
        /// </summary>
        FileSignatureStateInclude SignatureStateInclude
        {
            [Description("Zahrnie len súbory s požadovaným stavom elektronického podpisu podľa masky.")]
            get; set;
        }

        /// <summary>
        /// Unlike the date bounds, the length bounds are strings.
        /// </summary>
        string LengthFrom
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Length je väčšie alebo rovné LengthFrom.")]
            get; set;
        }

        /// <summary>
        /// LengthTo is inclusive, so with LengthFrom 100 and LengthTo 200 a Length of exactly 200
        /// still matches, unlike the exclusive date upper bounds.
        /// </summary>
        string LengthTo
        {
            [Description("Ak je zadané, zahrnie len súbory, kde Length je menšie alebo rovné LengthTo.")]
            get; set;
        }

        [Description("Uloží stav objektu do XML.")]
        string ToXml();

        [Description("Obnoví stav objektu z XML.")]
        void FillFromXml(string xml);
    }
}
