using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;
using ERepositoryServer.ErrorHandling;
using VALVIVEX.Tools;

namespace ERepositoryServer
{
    /// <summary>
    /// Poskytuje služby pro práci s profilem e-Repository.
    /// </summary>
    [ServiceContract(Namespace = Config.NAMESPACE)]
    public interface IERepositoryWebService
    {
        /// <summary>
        /// Returns the contract supported by this service.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        ContractVersionDto GetContractVersion(CallContextDto context);

        /// <summary>
        /// Test komunikace s touto službou.
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>Text odeslaný na výstup</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        string Test(CallContextDto context, string text);

        /// <summary>
        /// Loads the file's metadata.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="documentID">File ID</param>
        /// <param name="thumbnailSize">Miniature size in range 50..400 px or null if the miniature is unrequired.</param>
        /// <returns>File metadata instance</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        FileMetadataDto LoadFileMetadata(CallContextDto context, FileIdentifierDto file, Int32 thumbnailSize);

        /// <summary>
        /// Updates the file's metadata.
        /// </summary>
        /// <param name="repository">Repository name/code</param>
        /// <param name="documentID">File ID</param>
        /// <param name="expectedContentHash">Expected SHA-256 hash of the current stored content</param>
        /// <param name="matadata">New file's metadata</param>
        /// <returns>Modified file version</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        void UpdateFileMetadata(CallContextDto context, FileIdentifierDto file, FileUpdateMetadataDto metadata);

        /// <summary>
        /// Deletes a file from a specified repository along with all its attributes, shadow copies of this file and shadow copies of the attributes.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="file"></param>
        /// <returns>True pokud byl soubor nalezenen a smazán, jinak false</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        Boolean DeleteFile(CallContextDto context, FileIdentifierDto file);

        /// <summary>
        /// Validates metadata against the repository format and the authoritiaves and returns an ID of the metadata
        /// => to check passed metadata we have to call the both methods AddFile and ListFileMetadata 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="repository"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        string PrepareMetadataForAdd(CallContextDto context, string repository, FileNewMetadataDto metadata);

        /// <summary>
        /// Validates metadata against the repository format and the authoritiaves and returns an ID of the metadata
        /// => to check passed metadata we have to call the both methods UpdateFileMetadata and ListFileMetadata 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="repository"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        string PrepareMetadataForUpdate(CallContextDto context, string repository, FileUpdateMetadataDto metadata);

        /// <summary>
        /// Vytvoří platná metadata pro restore z validních existujících metadat.
        /// Metoda je určena pro validaci platných existujících metadat (ne pro validaci nových metadat poskytnutých klientem, viz PrepareMetadataFor...)
        /// po načtení metadat skrze ListFileMetadata(...).
        /// </summary>
        /// <param name="context"></param>
        /// <param name="repository"></param>
        /// <param name="metadata">Validní existující metadata (ne nové poskytnuté klientem)</param>
        /// <returns>Požadované restore metadata.</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        string PrepareMetadataForRestore(CallContextDto context, FileMetadataDto metadata);

        /// <summary>
        /// Restores the file version from the shadow copy.
        /// Obnova probíhá validací uložených metadat soubory s aktuálně uloženými
        /// </summary>
        /// <param name="context">The context</param>
        /// <param name="metadataID">The metadata ID</param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        FileIdentifierDto RestoreFileNoContent(CallContextDto context, String metadataID);

        /// <summary>
        /// Lists file metadata which match the specified filters and sorts them by a supplied criteria list. If there are too many records
        /// the search will be aborted and an exception thrown.
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="filters"></param>
        /// <param name="thumbnailSize"></param>
        /// <returns>List of the file metadata or null if the search was aborted</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        FileMetadataDto[] ListFileMetadata(CallContextDto context, MetadataFilterDto filter, Int32 thumbnailSize);

        /// <summary>
        /// Lists file metadata which match the specified filters and sorts them by a supplied criteria list.
        /// </summary>
        /// <param name="filter">The filter definition.</param>
        /// <param name="sort">The sort definition.</param>
        /// <param name="offset">The zero-based index of the first record to read. Set to 0 to read from the first record. Must be an non-negative number.</param>
        /// <param name="length">The maximum number of records to read. Must be a positive number.</param>
        /// <param name="totalLength">Total length of matching items.</param>
        /// <param name="thumbnailSize">The size of the long side (in pixels) of the thumbnail or 0 if no thumbnail required.</param>
        /// <returns>The metadata of the matching records.</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        FileMetadataDto[] ListFileMetadataPaged(CallContextDto context, MetadataFilterDto filter, SortDescriptorDto[] sort, Int32 offset, Int32 length, out Int32 totalLength, Int32 thumbnailSize);

        /// <summary>
        /// Describes the metadata of the files as in the storage with the specified file identifiers.
        /// </summary>
        /// <param name="identifiers">The file identifiers.</param>
        /// <param name="thumbnailSize">The size of the long side (in pixels) of the thumbnail or 0 if no thumbnail required.</param>
        /// <returns>The metadata of the files specified by the identifier.</returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        FileMetadataDto[] ListFileMetadataByIds(CallContextDto context, FileIdentifierDto[] identifiers, Int32 thumbnailSize);

        /// <summary>
        /// Vrátí log záznamů.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        LogRecordDto[] GetLogRecords(CallContextDto context, LogFilterDto filter);
    }

    /// <summary>
    /// Definuje přímý http REST přístup k metodám
    /// </summary>
    [ServiceContract(Namespace = Config.NAMESPACE)]
    public interface IERepositoryWebServiceRest
    {
        /// <summary>
        /// Returns a file content in the requested format. In case of an image files you can request an automatic downsize.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        [WebGet(UriTemplate = "file?repo={repository}&file={fileID}&clientMachine={clientMachine}")]
        Stream LoadFileContent(String repository, String fileID, String clientMachine);

        /// <summary>
        /// Aktualizuje obsah existujícího souboru. Použito pro přístup přes HTTP v b2b, webovém editoru a PC-Radiologu.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="file"></param>
        /// <param name="content"></param>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        [WebInvoke(UriTemplate = "file", Method = "POST")]
        void UpdateFileContent(Stream content);

        /// <summary>
        /// Zakládá nový soubor. Použito pro přístup přes HTTP v b2b, webovém editoru a PC-Radiologu jako alternativa k AddFile
        /// </summary>
        /// <param name="context"></param>
        /// <param name="file"></param>
        /// <param name="content"></param>
        [OperationContract]
        [FaultContract(typeof(ExceptionDetailEx))]
        [WebInvoke(UriTemplate = "file", Method = "PUT")]
        FileIdentifierDto AddFileContent(Stream content);


        /// <summary>
        /// Umožní serveru, aby provedl predikci autenticace klienta.
        /// 
        /// Problém na straně serveru: aby server mohl identifikovat při každém příchozím požadavvku, zdali má běžet autentifikace
        /// + autorizace, a to ještě než je obsloužen samotný request, potřebuje server znát i hlavičky pro daný service kontrakt, 
        /// které jsou odeslány z klienta na server (Content-Length, Content-Type) - informace o hlavičkách je v metodě ProcessRequest (HttpRequest)
        /// v Global.asax.cs. 
        /// To je proto, že je nutné rozlišovat v https případě, kdy body požadavku neobsahuje nic, co synatkticky příslušné 
        /// službě rozpozná (např. nesprávný tvar URL/hlaviček) a tedy je nutné, aby autorizace neprobíhala.
        /// Řešením je HTTP PreAuthenticate metoda.
        /// (Pozn. do hlaviček nelze zapisovat.)
        /// 
        /// Je nutné, aby tato metoda proběhla na serveru kvůli kontraktu.
        /// </summary>
        [OperationContract]
		[FaultContract(typeof(ExceptionDetailEx))]
        [WebInvoke(UriTemplate = "file", Method = "HEAD")]
        void PreAuthenticate();
    }
}
