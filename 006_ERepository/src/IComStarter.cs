/*
 * Declares the COM entry point of the client module: initialization, adding, updating, loading,
 * listing and deleting repository files, backup and restore, and error reporting. The Create*
 * methods return empty parameter objects that other members take: init params for Init, new
 * metadata for AddFile and AddFileFromLocalFile, and a filter for ListFileMetadata and
 * ListFileMetadataPaged. Failures are kept per thread for GetLastException and GetLastErrorCode.
 * The interface is COM-visible with a fixed GUID, so changing the order or signatures of its
 * members breaks clients built against it.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VALVIVEX.Tools.ComTypes;

namespace ERepository
{
    [Description("Hlavný vstupný bod do klientskej časti modulu eRepository pre COM klientov.")]
    [Guid("E3138DD2-6803-4773-8A34-66F8C58D2C05")]
    [ComVisible(true)]
    public interface IComStarter
    {
        /// <summary>
        /// When true, an exception left by a call is shown at the end of that call; when false,
        /// callers have to use GetLastException and GetLastErrorCode.
        /// </summary>
        bool AutoShowExceptions { [Description("Get, set - či sa má na konci volania každej metódy rozhrania zobraziť prípadná výnimka.")] get; set; }

        /// <summary>
        /// Both last-error getters read per-thread state, so they must be called on the same thread
        /// that made the failing call.
        /// </summary>
        [Description("Vráti poslednú výnimku z tohto rozhrania v tomto vlákne.")]
        Exception GetLastException();

        [Description("Vráti error kód pre poslednú vyhodenú výnimku z tohto rozhrania v tomto vlákne.")]
        ErrorHandling.ErrorCodes GetLastErrorCode();

        [Description("Vytvorí prázdny objekt s inicializačnými parametrami modulu.")]
        IInitParams CreateEmptyInitParams();

        [Description("Inicializuje modul, odovzdá sa sieťový názov servera, AisUrl, prihlasovacie údaje")]
        void Init(IInitParams pars);

        [Description("Testovacia metóda pre test spojenia s eRepository serverom.")]
        string Test(string text);

        [Description("Vytvorí prázdny objekt s novými metadátami súboru")]
        IFileNewMetadata CreateEmptyMetadata();

        /// <summary>
        /// hwndOwner is the parent window for any UI, uiShowDelayMs controls when that UI appears,
        /// and allowAbort lets the user cancel; the same three parameters recur on the interactive
        /// methods.
        /// </summary>
        [Description("Pridá nový súbor do repository, obsah je v IStream.")]
        IFileMetadata AddFile(int hwndOwner, string repository, IFileNewMetadata metadata, IStream content, int thumbnailSize, int uiShowDelayMs, bool allowAbort);

        [Description("Pridá nový súbor do repository, obsah je v lokálnom súbore.")]
        IFileMetadata AddFileFromLocalFile(int hwndOwner, string repository, IFileNewMetadata metadata, string localFilePath, int thumbnailSize, int uiShowDelayMs, bool allowAbort);

        /// <summary>
        /// The update methods differ only in where the content comes from; UpdateFile and
        /// UpdateFileFromLocalFile also change the metadata in the same transaction.
        /// </summary>
        [Description("Uloží nový obsah existujúceho súboru, obsah čerpá z IStream.")]
        void UpdateFileContent(int hwndOwner, string repository, string fileID, IStream content, int uiShowDelayMs, bool allowAbort);

        [Description("Uloží nový obsah existujúceho súboru, obsah čerpá z lokálneho súboru.")]
        void UpdateFileContentFromLocalFile(int hwndOwner, string repository, string fileID, string localFilePath, int uiShowDelayMs, bool allowAbort);

        [Description("")]
        void UpdateFileMetadata(IFileMetadata metadata);

        [Description("Načíta obsah súboru do IStream.")]
        bool LoadFileContent(int hwndOwner, string repository, string fileID, IStream content, int uiShowDelayMs, bool allowAbort);

        [Description("Načíta obsah súboru do lokálneho súboru.")]
        bool LoadFileContentToLocalFile(int hwndOwner, string repository, string fileID, string localFilePath, int uiShowDelayMs, bool allowAbort);

        /// <summary>
        /// Same as LoadFileContentToLocalFile but without window, delay or abort parameters, for
        /// callers that have no UI.
        /// </summary>
        [Description("Načíta obsah súboru do lokálneho súboru.")]
        bool LoadFileContentToLocalFileNonVisual(string repository, string fileID, string localFilePath);

        [Description("Načíta metadáta súboru.")]
        IFileMetadata LoadFileMetadata(string repository, string fileID, int thumbnailSize);

        [Description("Zmaže súbor")]
        bool DeleteFile(string repository, string fileID);

        [Description("Vytvorí prázdny objekt s výberovými kritériami súborov pre potreby volania ListFileMetadata.")]
        IMetadataFilter CreateEmptyMetadataFilter();

        [Description("Získa zoznam metadát súborov podľa filtra")]
        IFileMetadataList ListFileMetadata(IMetadataFilter filter, int thumbnailSize);

        /// <summary>
        /// offset and length select a page of the filtered, sorted result, and the returned list's
        /// TotalCount gives the full size for further paging.
        /// </summary>
        [Description("Získa čiastočný zoznam metadát súborov podľa filtra")]
        IFileMetadataList ListFileMetadataPaged(IMetadataFilter filter, ISort sort, int offset, int length, int thumbnailSize);

        [Description("Otvorí súbor asociovaným programom.")]
        void OpenDocumentWithAssociatedProgram(string fileName, bool allowSelectApp, bool allowDangerousExtensions);

        /// <summary>
        /// diffFrom is not nullable, so COM callers always pass some date for it.
        /// </summary>
        [Description("Vytvorí plnú alebo diferenciálnu zálohu.")]
        int CreateBackup
        (
            int hwndOwner,
            string targetPath,
            string repository,
            DateTime diffFrom,
            bool overwrite,
            string logFile,
            int uiShowDelayMs,
            bool allowAbort
        );

        /// <summary>
        /// Works on an existing backup at targetPath; createFullIfNone covers the case where no
        /// backup exists there yet.
        /// </summary>
        [Description("Aktualizuje existujúcu plnú alebo diferenciálnu zálohu.")]
        int UpdateBackup
        (
            int hwndOwner,
            string targetPath,
            string repository,
            bool createFullIfNone,
            string logFile,
            int uiShowDelayMs,
            bool allowAbort
        );

        [Description("Obnoví súbory zo zálohy.")]
        int RestoreFromBackup
        (
            int hwndOwner,
            string sourcePath,
            string repository,
            string logFile,
            int uiShowDelayMs,
            bool allowAbort
        );

        /// <summary>
        /// A null exception is a no-op, so the result of GetLastException can be passed in
        /// directly.
        /// </summary>
        [Description("Zobrazí odovzdanú výnimku ako MessageBox alebo odosielacie okno, podľa typu. Ak exception == null, neurobí nič.")]
        void ShowException(int hwndOwner, Exception exception);

        [Description("Umožňuje v jednej transakcii aktualizovať obsah a metadáta súboru.")]
        void UpdateFile(int hwndOwner, string repository, string fileID, IFileMetadata metadata, IStream content, int uiShowDelayMs, bool allowAbort);

        [Description("Umožňuje v jednej transakcii aktualizovať obsah a metadáta súboru.")]
        void UpdateFileFromLocalFile(int hwndOwner, string repository, string fileID, IFileMetadata metadata, string localFilePath, int uiShowDelayMs, bool allowAbort);
    }
}
