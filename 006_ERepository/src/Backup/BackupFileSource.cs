namespace ERepository.Backup
{
	using System;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Backup file source.
	/// </summary>
	internal class BackupFileSource : IBackupFileSource
	{
		private BackupManifest _manifest;
		private FileMetadata[] _files;
		private Starter _starter;

		/// <summary>
		/// Ctor.
		/// </summary>
		/// <param name="manifest">Manifest.</param>
		/// <param name="files">Files.</param>
		/// <param name="starter">Whouse starter.</param>
		/// <exception cref="ArgumentNullException"><paramref name="manifest"/> or <paramref name="files"/> or <paramref name="starter"/> is <c>null</c>.</exception>
		public BackupFileSource(BackupManifest manifest, FileMetadata[] files, Starter starter)
		{
			if(manifest == null)
				throw new ArgumentNullException("manifest");

			if(files == null)
				throw new ArgumentNullException("files");

			if(starter == null)
				throw new ArgumentNullException("starter");

			this._manifest = manifest;
			this._files = files;
			this._starter = starter;
		}

		#region IBackupFileSource Members

		/// <summary>
		/// Gets <c>Stream</c> with serialized backup manifest.
		/// </summary>
		public Stream GetManifestStream()
		{
			// The stream is returned at position 0 and is owned by the caller. UTF-8 is written
			// without a BOM.
			MemoryStream ms = new MemoryStream();

			this._manifest.GetXmlPersistor().SaveToStream(ms,new UTF8Encoding(false));
			ms.Position = 0L;

			return ms;
		}

		/// <summary>
		/// Gets count of files which will be backed up.
		/// </summary>
		public int FileCount { get { return this._files.Length; } }

		/// <summary>
		/// Gets <c>FileMetadata</c> at <paramref name="index"/>
		/// used to save serialized file metadata into manifest.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is negative or greater than <c>FileCount - 1</c>.</exception>
		public FileMetadata GetFileMetadata(int index)
		{
			if(index < 0 || index >= this._files.Length)
				throw new ArgumentOutOfRangeException("index",index,"Index is out of range.");

			return this._files[index];
		}

		/// <summary>
		/// Gets <c>Stream</c> with file content or <c>null</c> if file content
		/// is not stored in WHOUSE.
		/// </summary>
		public Stream GetFileStream(int index)
		{
			FileMetadata file = GetFileMetadata(index);

			long fileSize;

			Stream result = null;

			// Content is loaded only for records with a length of zero or more. Negative lengths
			// give null, which the restore treats as entries with metadata only.
			if(file.Length >= 0)
			{
				// get content only for files, not directories, etc.
				result = this._starter.LoadFileContent(file.Repository,file.FileID,out fileSize);
			}

			// The event is raised even when there is no content, so the count of requests reaches
			// the file count.
			OnFileStreamRequested(new FileIndexEventArgs(index));

			return result;
		}

		/// <summary>
		/// Occurs during stream creation.
		/// </summary>
		public event EventHandler<FileIndexEventArgs> FileStreamRequested;

		/// <summary>
		/// Raises <c>FileStreamRequested</c>.
		/// </summary>
		protected virtual void OnFileStreamRequested(FileIndexEventArgs e)
		{
			if(FileStreamRequested != null)
				FileStreamRequested(this,e);
		}

		#endregion
	}
}
