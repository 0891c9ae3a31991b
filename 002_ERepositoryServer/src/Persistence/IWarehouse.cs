using System;
using System.IO;
using VALVIVEX.Tools;

namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Manages the lifetime of documents in the e-Repository.
    /// </summary>
    public interface IWarehouse
    {
        /// <summary>
        /// Vrací seznam Tenants v systému
        /// </summary>
        /// <returns></returns>
        Tenant[] GetTenants(object state);

        /// <summary>
        /// Checks the new file metadata
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="repository">Repository name/code</param>
        /// <param name="metadata">New file metadata.</param>
        void CheckNewFileMetadata(Tenant tenant, String repository, FileNewMetadata metadata, object state);

        /// <summary>
        /// Adds a new file with the supplied attributes and stream data.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="repository">Repository name/code</param>
        /// <param name="metadata">New file metadata.</param>
        /// <returns></returns>
        FileIdentifier AddFile(Tenant tenant, String repository, FileNewMetadata metadata, Stream content, LogInfo logInfo, object state);

        /// <summary>
        /// Updates the specified file
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">File identificator.</param>
        /// <param name="metadata">The file's metadata.</param>
        /// <param name="content">The file's content.</param>
        void UpdateFile(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, Stream content, LogInfo logInfo, object state);

        /// <summary>
        /// Updates the specified file's content. Called via REST.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">File identificator.</param>
        /// <param name="content">The file's content.</param>
        void UpdateFileContent(Tenant tenant, FileIdentifier file, Stream content, LogInfo logInfo, object state);

        /// <summary>
        /// Updates the specified file.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">File identificator.</param>
        /// <param name="metadata">The file's metadata.</param>
        void UpdateFileMetadata(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, object state);

        /// <summary>
        /// Loads a data stream with the content of the selected file.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">File identification.</param>
        /// <returns></returns>
        Stream LoadFileContent(Tenant tenant, FileIdentifier file, LogInfo logInfo, object state);

        /// <summary>
        /// Deletes a file from a specified (and existing) repository along with all its attributes, shadow copies of this file and shadow copies of the attributes.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">File identification.</param>
        /// <returns>True pokud byl soubor nalezenen a smazán, jinak false</returns>
        bool DeleteFile(Tenant tenant, FileIdentifier file, LogInfo logInfo, object state);

        /// <summary>
        /// Checks whether restore can proceed.
        /// </summary>
        void CheckRestoreFileMetadata(Tenant tenant, FileMetadata metadata, object state);

        /// <summary>
        /// Restores the specified file according to metadata and content.
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="metadata"></param>
        /// <param name="content"></param>
        void RestoreFile(Tenant tenant, FileMetadata metadata, Stream content, LogInfo logInfo, object state);

        /// <summary>
        /// Lists file metadata which match the specified filters.
        /// If the criteria is too general and the filters yield too many records, an exception is thrown and no metadata are returned.
        /// In case of an image file you can request a miniature of the specified size.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="filter">Definition of filters.</param>
        /// <param name="thumbnailSize">If this parameter is defined, a miniature of an image file is created. Null means no miniature is created.</param>
        /// <remarks>It may be beneficial to introduce caching of the unfiltered metadata in the warehouse, as reading of the metadata from disk may be quite slow.
        /// An option is to load and cache all metadata at startup and refresh the cache every time a new file is added (or its metadata changed/file is deleted)
        /// (also notify other servers by some system message to refresh the cache).</remarks>
        /// <returns>An array of file metadata which match the specified filters.</returns>
        FileMetadata[] ListFileMetadata(Tenant tenant, MetadataFilter filter, Int32 thumbnailSize, object state);

        /// <summary>
        /// Lists file metadata which match the specified filters and sorts them by a supplied criteria list.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="filter">The filter definition.</param>
        /// <param name="sort">The sort definition.</param>
        /// <param name="offset">The zero-based index of the first record to read. Set to 0 to read from the first record. Must be an non-negative number.</param>
        /// <param name="length">The maximum number of records to read. Must be a positive number.</param>
        /// <param name="totalLength"></param>
        /// <param name="thumbnailSize">The size of the long side (in pixels) of the thumbnail or 0 if no thumbnail required.</param>
        /// <returns>The metadata of the matching records.</returns>
        FileMetadata[] ListFileMetadataPaged(Tenant tenant, MetadataFilter filter, SortDescriptor[] sort, int offset, int length, out int totalLength, Int32 thumbnailSize, object state);

        /// <summary>
        /// Describes the metadata of the files as in the storage with the specified file identifiers.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="identifiers">The file identifiers.</param>
        /// <param name="thumbnailSize">The size of the long side (in pixels) of the thumbnail or 0 if no thumbnail required.</param>
        /// <returns>The metadata of the files specified by the identifier.</returns>
        FileMetadata[] ListFileMetadata(Tenant tenant, FileIdentifier[] identifiers, Int32 thumbnailSize, object state);

        /// <summary>
        /// Ulož vygenerovaný náhled do miniatury.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="file">Odkaz na dokument.</param>
        /// <param name="thumbnail">Náhled.</param>
        void SaveThumbnail(Tenant tenant, FileIdentifier file, FileThumbnail thumbnail, object state);

        /// <summary>
        /// Vrací log záznamy podle zadaného filtru.
        /// </summary>
        /// <param name="tenant">Tenant requesting this operation.</param>
        /// <param name="filter">Filtr pro logovací záznamy</param>
        /// <returns>Pole záznamů pokud existuje alespoň jeden záznam</returns>
        LogRecord[] GetLogRecords(Tenant tenant, LogFilter filter, object state);
    }
}
