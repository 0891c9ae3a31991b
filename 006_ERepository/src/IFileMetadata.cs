/*
 * Declares the COM view of a stored file's full metadata: its identity and path within a
 * repository, AIS-supplied fields, size, timestamps, creator, SHA-256 hash, signature data and an
 * optional thumbnail. Only FileDate, PatientID, VisitID, SignatureCertificateThumbprint,
 * SignatureExpiration, SignatureState and Tag have setters. These are the settable fields of
 * IFileNewMetadata minus DirectoryName, FileName and FileExtension, and every other member is
 * read-only. ToXml and the thumbnail methods give the serialized and rendered forms.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VALVIVEX.Tools.ComTypes;

namespace ERepository
{
    [Description("Definuje všetky metadáta súboru v repository.")]
    [Guid("A76C0E0B-07BE-4D17-BFB5-C58EB58117B8")]
    [ComVisible(true)]
    public interface IFileMetadata
    {
        string Repository { [Description("Identifikátor repository. Povinné.")] get; }

        string FileID { [Description("Jedinečný identifikátor súboru v rámci repository. Povinné.")] get; }

        string FilePath { [Description("Názov súboru s príponou a relatívnou cestou vzhľadom na repository, napríklad '20171231\\Meno_Priezvisko.pdf'. Povinné.")] get; }

        DateTime FileDate { [Description("Dátum, ku ktorému sa vzťahuje súbor (napr. dátum vyšetrenia). Ak nebol zadaný, položka obsahuje dátum 30.12.1899.")] get; set; }

        string PatientID { [Description("Obsahuje jednoznačný identifikátor pacienta v AIS, ktorý bol odovzdaný v pôvodných metadátach. Môže obsahovať null.")] get; set; }

        string VisitID { [Description("Obsahuje jednoznačný identifikátor návštevy pacienta (resp. vyšetrenia) v AIS, ktorý bol odovzdaný v pôvodných metadátach. Môže obsahovať null.")] get; set; }

        /// <summary>
        /// The byte count is exposed as a string, so COM callers must parse it rather than read a
        /// number.
        /// </summary>
        string Length { [Description("Veľkosť súboru v bajtoch (oktetoch). Povinné.")] get; }

        DateTime Modified { [Description("Dátum a čas poslednej modifikácie obsahu alebo metadát súboru. Povinné.")] get; }

        DateTime Created { [Description("Čas prvého importu súboru do repository. Povinné.")] get; }

        string Creator { [Description("Meno používateľa, ktorý súbor vložil do repository. Povinné.")] get; }

        /// <summary>
        /// Hex text of the 32-byte SHA-256 digest, which is 64 characters.
        /// </summary>
        string Sha256 { [Description("Kontrolný SHA-256 hash obsahu súboru v hexadecimálnom tvare. Povinné.")] get; }

        string SignatureCertificateThumbprint { [Description("Odtlačok podpisového certifikátu. Môže obsahovať null.")] get; set; }

        DateTime SignatureExpiration { [Description("Dátum a čas expirácie podpisu (posledného časového razítka). Ak nie je zadaný, položka obsahuje dátum 30.12.1899.")] get; set; }

        FileSignatureState SignatureState { [Description("Stav elektronického podpisu súboru.")] get; set; }

        /// <summary>
        /// Can be null, so check it before use; GetThumbnailImageStream and
        /// SaveThumbnailImageToFile render an image at a size the caller chooses.
        /// </summary>
        IFileThumbnail Thumbnail { [Description("Vráti náhľad súboru. Ak náhľad nie je k dispozícii, vráti null.")] get; }

        string Tag { [Description("Obsahuje text, ktorý bol odovzdaný v pôvodných metadátach. Pre použitie v AIS.")] get; set; }

        [Description("Uloží stav objektu do XML.")]
        string ToXml();

        [Description("Vráti náhľad súboru ako IStream.")]
        IStream GetThumbnailImageStream(int thumbnailWidth, int thumbnailHeight, int backColor, int borderWidth, int borderColor, ThumbnailFormat format);

        [Description("Uloží náhľad do lokálneho súboru.")]
        void SaveThumbnailImageToFile(string fileName, int thumbnailWidth, int thumbnailHeight, int backColor, int borderWidth, int borderColor, ThumbnailFormat format);
    }
}
