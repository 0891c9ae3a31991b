/*
 * Disposable, named backup target that reads manifest and file streams back and builds a backup
 * from a file source.
 */
using System;
using System.IO;

namespace ERepository.Backup
{
    public interface IBackupStore : IDisposable
    {
        string Name { get; }

        Stream GetManifestStream();

        Stream GetFileStream(FileMetadata metadata);

        int MakeBackup(IBackupFileSource source);
    }
}
