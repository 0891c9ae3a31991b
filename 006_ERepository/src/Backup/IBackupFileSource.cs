/*
 * Supplies a backup with a manifest stream, a file count, and per-index file metadata and content
 * streams.
 */
using ERepository.ErrorHandling;
using System.IO;

namespace ERepository.Backup
{
    public interface IBackupFileSource
    {
        Stream GetManifestStream();

        int FileCount { get; }

        FileMetadata GetFileMetadata(int index);

        Stream GetFileStream(int index);
    }
}
