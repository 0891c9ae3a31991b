/*
 * Stores a backup as a plain directory tree: each file goes to root\Repository\FilePath and the
 * manifest goes to manifest.xml at the root. MakeBackup writes every file from an
 * IBackupFileSource in parallel, stamps creation and write times from the metadata, and writes the
 * manifest last. The Get*Stream methods open the same paths for reading and return null when a
 * file is absent. GetFullPath is shared by writing and reading, so both resolve a metadata entry
 * to the same location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ERepository.Backup
{
    /// <summary>
    /// Úložisko zálohy vo forme adresára
    /// </summary>
    public class BackupStoreDir : IBackupStore, IDisposable
    {
        private const string MANIFEST_PATH = "manifest.xml";

        private string _dirPath;

        /// <summary>
        /// Konštruktor
        /// </summary>
        /// <param name="dirPath"></param>
        public BackupStoreDir(string dirPath)
        {
            // The path is trimmed; null, empty or whitespace-only input throws
            // ArgumentNullException, and a relative path is rejected, so the store does not depend
            // on the current directory.
            if (dirPath == null || (dirPath = dirPath.Trim()) == string.Empty) { throw new ArgumentNullException(nameof(dirPath)); }
            if (!Path.IsPathRooted(dirPath)) { throw new ArgumentException("Path must be rooted.", nameof(dirPath)); }
            // The directory is created at construction, so even a store that is only read from
            // leaves the directory in place.
            Directory.CreateDirectory(dirPath);
            _dirPath = dirPath;
        }

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion

        #region IBackupStore

        public string Name => _dirPath;

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public Stream GetManifestStream()
        {
            var fullPath = Path.Combine(_dirPath, MANIFEST_PATH);
            if (File.Exists(fullPath))
            {
                return File.OpenRead(fullPath);
            }
            return null;
        }

        public Stream GetFileStream(FileMetadata metadata)
        {
            if (metadata == null) { throw new ArgumentNullException(nameof(metadata)); }
            var fullPath = GetFullPath(_dirPath, metadata);
            if (File.Exists(fullPath))
            {
                return File.OpenRead(fullPath);
            }
            return null;
        }

        public int MakeBackup(IBackupFileSource source)
        {
            if (source == null) { throw new ArgumentNullException(nameof(source)); }
            int nSaved = 0;
            var basePath = _dirPath;
            // Files are written concurrently, so nSaved is the only shared value changed inside
            // the loop and it is updated through Interlocked.
            Parallel.For(0, source.FileCount, i =>
            {
                var metadata = source.GetFileMetadata(i);
                var fullPath = GetFullPath(basePath, metadata);
                using (var content = source.GetFileStream(i))
                {
                    SaveFile(fullPath, content);
                    // A null stream from the source means the file could not be obtained, so no
                    // file is written and nothing is counted. Timestamps are set after SaveFile
                    // has closed its stream, because writing would move LastWriteTime.
                    if (content != null)
                    {
                        Interlocked.Increment(ref nSaved);
                        var fi = new FileInfo(fullPath);
                        fi.CreationTime = metadata.Created;
                        fi.LastWriteTime = metadata.Modified;
                    }
                }
            });
            // The manifest is written only after every iteration of the parallel loop has
            // finished.
            var manifestFullPath = Path.Combine(basePath, MANIFEST_PATH);
            using (var content = source.GetManifestStream())
            {
                SaveFile(manifestFullPath, content);
            }
            return nSaved;
        }

        #endregion

        /// <summary>
        /// Vráti úplnú cestu k súboru podľa metadát; cesta musí ležať v adresári zálohy.
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private static string GetFullPath(string basePath, FileMetadata metadata)
        {
            // The root gets a trailing separator so the prefix check cannot match a sibling
            // directory. Example: with root C:\bk\, the path C:\bk2\a fails the check, and
            // Repository r with FilePath ..\..\x resolves to C:\x and throws InvalidDataException.
            var root = Path.GetFullPath(basePath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(Path.Combine(root, metadata.Repository, metadata.FilePath));
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Format("File path '{0}' is outside of the backup directory.", Path.Combine(metadata.Repository, metadata.FilePath)));
            }
            return fullPath;
        }

        /// <summary>
        /// Uloží stream do súboru.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="content"></param>
        private static void SaveFile(string fullPath, Stream content)
        {
            // The parent directory is created even when content is null, so a file that could not
            // be read still leaves its folder behind.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath));
            if (content != null)
            {
                using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read, 0x14000))
                {
                    content.CopyTo(fs);
                }
            }
        }
    }
}
