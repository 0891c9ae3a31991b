/*
 * Declares the metadata a client supplies when it adds a file to the repository, exposed to COM;
 * IComStarter.CreateEmptyMetadata returns the empty instance that AddFile takes. DirectoryName and
 * FileName are preferences the repository may replace, while FileExtension is required for a new
 * file. When an existing file is updated, the two naming fields must be empty or equal to the
 * stored ones. ToXml, FillFromXml and GetXmlPersistor let the object be saved and restored as XML.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VALVIVEX.Tools.XML;

namespace ERepository
{
    [Description("Definuje metadáta zadané klientom, ktoré sa majú preniesť do repository.")]
    [Guid("BBD6A2BF-597B-4203-83C1-C3467DCE1CCE")]
    [ComVisible(true)]
    public interface IFileNewMetadata
    {
        string DirectoryName { [Description("Relatívna cesta k preferovanému adresáru vzhľadom na repository, kde má byť súbor fyzicky uložený. Nepovinné. Napríklad '11111000\\20171231'. V prípade pridávania súboru ak nie je adresár zadaný, repository vyberie vhodný adresár. V prípade aktualizácie metadát existujúceho súboru nesmie byť zadaný, alebo musí byť zhodný s pôvodným.")] get; set; }

        string FileName { [Description("Preferovaný názov súboru bez prípony a bez cesty. Nepovinné. Napríklad 'Meno_Priezvisko'. V prípade pridávania súboru ak nie je zadaný, repository vytvorí vhodný názov. V prípade aktualizácie metadát existujúceho súboru nesmie byť zadaný, alebo musí byť zhodný s pôvodným.")] get; set; }

        string FileExtension { [Description("Prípona súboru, napríklad 'pdf'. Pri vytváraní nového súboru povinné!")] get; set; }

        DateTime FileDate { [Description("Dátum, ku ktorému sa vzťahuje súbor (napr. dátum vyšetrenia). Nepovinné. Namiesto hodnoty null je použitá hodnota 30.12.1899.")] get; set; }

        string PatientID { [Description("Ľubovoľný jednoznačný identifikátor pacienta v AIS. Nepovinné.")] get; set; }

        string VisitID { [Description("Jednoznačný identifikátor návštevy pacienta (resp. vyšetrenia) v AIS. Nepovinné.")] get; set; }

        string SignatureCertificateThumbprint { [Description("Odtlačok podpisového certifikátu. Nepovinné.")] get; set; }

        DateTime SignatureExpiration { [Description("Dátum a čas expirácie podpisu (posledného časového razítka). Nepovinné. Namiesto hodnoty null je použitá hodnota 30.12.1899.")] get; set; }

        FileSignatureState SignatureState { [Description("Stav elektronického podpisu súboru.")] get; set; }

        string Tag { [Description("Get, set akékoľvek poznámky. Pre použitie v AIS. Nepovinné.")] get; set; }

        [Description("Uloží stav objektu do XML.")]
        string ToXml();

        /// <summary>
        /// Pairs with ToXml: ToXml saves the object's state as XML text and this method restores
        /// state from it.
        /// </summary>
        [Description("Obnoví stav objektu z XML.")]
        void FillFromXml(string xml);

        [Description("Vráti XML perzistor")]
        IXmlPersist GetXmlPersistor();
    }
}
