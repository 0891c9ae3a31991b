/*
 * Stores a backup as a single zip archive through SharpZipLib, with entries named
 * Repository\FilePath and the manifest stored as manifest.xml. MakeBackup opens or creates the
 * archive, queues one entry for each readable file and one for the manifest, and commits. During
 * the commit, the nested SourceEnumerator maps each entry name back to a source index and supplies
 * its content. Reading opens the archive lazily and keeps the ZipFile in _zipFile until Dispose
 * closes it, so the store must be disposed to release the archive file.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;

namespace ERepository.Backup
{
    /// <summary>
    /// Úložisko zálohy vo forme Zip archívu
    /// </summary>
    public class BackupStoreZip : IBackupStore, IDisposable
    {
        private const string MANIFEST_PATH = "manifest.xml";

        private readonly string _zipPath;
        /// <summary>
        /// Opened lazily by MakeBackup or GetFileStream and shared by both; null until first use
        /// and again after Dispose.
        /// </summary>
        private ZipFile _zipFile;

        public BackupStoreZip(string zipPath)
        {
            // Unlike the directory store, nothing is created on disk here; the archive is opened
            // or created on first use.
            if (zipPath == null || (zipPath = zipPath.Trim()) == string.Empty) { throw new ArgumentNullException(nameof(zipPath)); }
            if (!Path.IsPathRooted(zipPath)) { throw new ArgumentException("Path must be rooted.", nameof(zipPath)); }
            _zipPath = zipPath;
        }

        #region IDisposable

        public void Dispose()
        {
            if (_zipFile != null) { _zipFile.Close(); }
            _zipFile = null;
        }

        #endregion

        #region IBackupStore

        public string Name => _zipPath;

        public Stream GetManifestStream()
        {
            return GetFileStream(MANIFEST_PATH);
        }

        public Stream GetFileStream(FileMetadata metadata)
        {
            if (metadata == null) { throw new ArgumentNullException(nameof(metadata)); }
            var zipEntryName = Path.Combine(metadata.Repository, metadata.FilePath);
            return GetFileStream(zipEntryName);
        }

        public int MakeBackup(IBackupFileSource source)
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            if (_zipFile == null)
            {
                // An existing archive is opened for update rather than recreated.
                _zipFile = File.Exists(_zipPath) ? new ZipFile(_zipPath) : ZipFile.Create(_zipPath);
            }
            // SourceEnumerator is the data source for the entries added between here and
            // CommitUpdate.
            _zipFile.BeginUpdate(new DiskArchiveStorage(_zipFile), new SourceEnumerator(source));
            int nSaved = 0;
            for (int i = 0; i < source.FileCount; i++)
            {
                var metadata = source.GetFileMetadata(i);
                // A negative Length marks a file the source could not obtain, so it gets no entry
                // and is not counted, although SourceEnumerator still maps its name.
                if (metadata.Length < 0)
                {
                    continue; // na strane klienta sa nepodarilo získať súbor, preskakujem
                }
                var zipEntryPath = GetEntryName(metadata);
                _zipFile.Add(zipEntryPath);
                nSaved++;
            }
            // The manifest is added last, and its stream is requested from the source only when
            // the commit reaches that entry.
            _zipFile.Add(MANIFEST_PATH);
            // The queued entries are written to the archive here; before this call they exist only
            // in the pending update.
            _zipFile.CommitUpdate();
            return nSaved;
        }

        #endregion

        /// <summary>
        /// Vráti stream položky archívu podľa relatívnej cesty, alebo null, ak položka neexistuje.
        /// </summary>
        /// <param name="relPath"></param>
        /// <returns></returns>
        private Stream GetFileStream(string relPath)
        {
            if (_zipFile == null && File.Exists(_zipPath))
            {
                _zipFile = new ZipFile(_zipPath);
            }
            Stream s = null;
            if (_zipFile != null)
            {
                // Entry names are built with Path.Combine, so backslashes are turned into forward
                // slashes, the form zip entry names use, before the lookup.
                var entry = _zipFile.GetEntry(relPath.Replace('\\', '/'));
                if (entry != null)
                {
                    // The stream reads through the shared _zipFile, so the store should be
                    // disposed only after the caller is done with the stream.
                    s = _zipFile.GetInputStream(entry);
                }
            }
            return s;
        }

        /// <summary>
        /// Skonštruuje názov súboru podľa metadát.
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private static string GetEntryName(FileMetadata metadata)
        {
            return Path.Combine(metadata.Repository, metadata.FilePath);
        }

        /// <summary>
        /// Connects the zip library's pull model to IBackupFileSource: given an entry name during
        /// the commit, it returns that file's stream or the manifest stream.
        /// </summary>
        private class SourceEnumerator : IDynamicDataSource
        {
            private readonly IBackupFileSource _source;
            private readonly Dictionary<string, int> _ht;

            /// <summary>
            /// Konštruktor.
            /// </summary>
            /// <param name="source">Zdroj súborov na uloženie do zálohy.</param>
            public SourceEnumerator(IBackupFileSource source)
            {
                _source = source;
                // Names are compared case-insensitively, so two source files whose entry names
                // match or differ only by case make Dictionary.Add throw ArgumentException before
                // BeginUpdate is called.
                _ht = new Dictionary<string, int>(source.FileCount, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < source.FileCount; i++)
                {
                    var zipEntryPath = GetEntryName(source.GetFileMetadata(i));
                    _ht.Add(zipEntryPath, i);
                }
            }

            #region IDynamicDataSource

            public Stream GetSource(ZipEntry entry, string name)
            {
                Stream s;
                // The manifest is recognized by an exact, case-sensitive name; any other name must
                // be registered in _ht, or the indexer throws KeyNotFoundException.
                if (name == MANIFEST_PATH)
                {
                    s = _source.GetManifestStream(); // manifest sa vytvára až na požiadanie
                }
                else
                {
                    var fileIndex = _ht[name];
                    s = _source.GetFileStream(fileIndex);
                }
                return s;
            }

            #endregion
        }
    }
}
