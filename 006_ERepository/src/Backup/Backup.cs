namespace ERepository.Backup
{
	using System;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.IO;
	using System.ServiceModel;
	using System.Text;
	using System.Threading;

	using VALVIVEX.Tools.Exceptions;
	using VALVIVEX.Tools.UI.Common;

	using ERepository.ERepositoryServiceReference;
	using ERepository.ErrorHandling;
	using ERepository.Exceptions;
	using ERepository.Properties;




	/// <summary>
	/// Implements backup and restore functionality.
	/// </summary>
	internal class Backup : IProgressProvider
	{
		private const string COMPRESSED_EXT = ".zip";

		#region IProgressProvider Members

		/// <summary>
		/// Occurs when progress message is conveyed.
		/// </summary>
		public event ProgressMessageEventHandler ProgressMessage;

		/// <summary>
		/// Raises ProgressMessage.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected virtual void OnProgressMessage(ProgressMessageEventArgs e)
		{
			if(ProgressMessage != null)
			{
				ProgressMessage(this,e);
			}
		}

		#endregion

		#region Event helpers

		/// <summary>
		/// Fires ProgressMessage.
		/// </summary>
		/// <param name="msg">Message.</param>
		/// <param name="args">Message arguments.</param>
		private void FireMessage(string msg, params object[] args)
		{
			if(msg != null)
			{
				OnProgressMessage(new ProgressMessageEventArgs(string.Format(msg,args)));
			}
		}

		/// <summary>
		/// Fires ProgressMessage.
		/// </summary>
		/// <param name="progressPercent">Progress percent.</param>
		private void FireMessage(int progressPercent)
		{
			OnProgressMessage(new ProgressMessageEventArgs(progressPercent));
		}

		/// <summary>
		/// Fires ProgressMessage.
		/// </summary>
		/// <param name="progressPercent">Progress percent.</param>
		/// <param name="message">Message.</param>
		private void FireMessage(int progressPercent, string message)
		{
			OnProgressMessage(new ProgressMessageEventArgs(message,progressPercent));
		}

		#endregion

		/// <summary>
		/// Backups/updates the wHouse into specified file or folder.
		/// Depending on the target file/folder existence, it either creates a new backup
		/// or updates existing one. When creating a new backup and restore is performed
		/// then existing WHOUSEs files are preserved (there is no restriction on who restore is done
		/// when existing data).
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="targetPath">File or folder.</param>
		/// <param name="repository">Repository.</param>
		/// <param name="fullIfNotExists">If true and <c>targetPath</c> file or folder doesn't exist
		/// then backup is full, if false then exception is thrown.</param>
		/// <returns>How many files were copied to the backup.</returns>
		public int UpdateBackup(
		  Starter starter
		, string targetPath
		, string repository
		, bool fullIfNotExists
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be initialized","starter");

			// The path is trimmed before the empty check, so a blank string is rejected like a
			// null one.
			if(targetPath == null || (targetPath = targetPath.Trim()) == string.Empty)
				throw new ArgumentNullException("targetPath");

			targetPath = Environment.ExpandEnvironmentVariables(targetPath);

			if(targetPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				throw new ArgumentException(string.Format("Target path '{0}' contains invalid characters.",targetPath),"targetPath");

			targetPath = Path.GetFullPath(targetPath);


			OnProgressMessage(new ProgressMessageEventArgs(Resources.BK_STARTING_BACKUP,false));


			int copiedFiles;
			bool zipped;
			// The existence of a file, rather than the extension, decides zip versus folder here;
			// any existing file is opened as a zip.
			bool targetExists =  // target file or folder exists?
				  (zipped = File.Exists(targetPath))
				|| Directory.Exists(targetPath);

			if(! targetExists)
			{
				if(fullIfNotExists)
				{
					FireMessage(Resources.BK_CANNOT_UPDATE_PERFORMING_FULL,targetPath);
					// A missing target falls back to a full backup of the same repository, with no
					// overwrite since nothing exists there.
					copiedFiles = CreateBackup(starter,targetPath,repository,null,false);
					return copiedFiles;
				}

				throw new UserException(string.Format(Resources.BK_CANNOT_UPDATE_BCK_0_NOT_EXISTS,targetPath));
			}


			IBackupStore target;
			if(! zipped)
			{
				target = new BackupStoreDir(targetPath);
			}
			else
			{
				target = new BackupStoreZip(targetPath);
			}
			// The store is disposed even on failure, so a zip archive is closed and its file
			// released.
			try
			{
				FireMessage(Resources.BK_UPDATING_EXISTING_BACKUP);
				copiedFiles = UpdateBackup(starter,target,repository);
			}
			finally
			{
				if(target != null)
					target.Dispose();
			}
			return copiedFiles;
		}

		/// <summary>
		/// Creates backup into specified file or folder.
		/// Depending on the target file extension, it either creates a zip file or folder.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="targetPath">File or folder. If path ends with '.zip' then it'll be zipped, if not it'll be folder.</param>
		/// <param name="repository">Repository to be backed up. 'null', empty or whitespace means all respositories.</param>
		/// <param name="diffFrom"><c>null</c> means full backup. Value means differencial backup - only files
		/// with LastModified after specified moment will be copied.</param>
		/// <param name="overwrite">If <c>true</c> then <c>targetFile</c> is overwritten, otherwise
		/// <c>UserException</c> is thrown.</param>
		/// <seealso cref="CreateBackup(Starter,IBackupStore,string,DateTime?)"/>
		/// <returns>How many files were copied into the backup.</returns>
		public int CreateBackup(
			  Starter starter
			, string targetPath
			, string repository
			, DateTime? diffFrom
			, bool overwrite
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be initialized","starter");

			if(targetPath == null || (targetPath = targetPath.Trim()) == string.Empty)
				throw new ArgumentNullException("targetPath");

			targetPath = Environment.ExpandEnvironmentVariables(targetPath);

			if(targetPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				throw new ArgumentException(string.Format("Target path '{0}' contains invalid characters.",targetPath),"targetPath");

			targetPath = Path.GetFullPath(targetPath);


			OnProgressMessage(new ProgressMessageEventArgs(Resources.BK_STARTING_BACKUP,false));

			// When creating, the extension alone decides the format: a path ending in .zip, in any
			// case, gives an archive, and anything else gives a folder.
			bool zipped =
				  targetPath.EndsWith(COMPRESSED_EXT,StringComparison.OrdinalIgnoreCase)
				;

			// Only an existing entry of the chosen kind counts, so a folder named x.zip does not
			// block creating a zip archive at x.zip.
			if(zipped ? File.Exists(targetPath) : Directory.Exists(targetPath))
			{
				if(overwrite)
				{
					FireMessage(Resources.BK_DELETING_EXISTING_BCK_0,targetPath);

					// delete file or folder if exists
					if(zipped && File.Exists(targetPath))
					{
						File.Delete(targetPath);
					}
					else if(! zipped && Directory.Exists(targetPath))
					{
						// The delete is recursive, so the whole folder tree goes.
						Directory.Delete(targetPath,true);
					}
					FireMessage(Resources.BK_DELETED_EXISTING_BCK);
				}
				else
				{
					throw new UserException(string.Format(Resources.BK_CANNOT_CREATE_BK_0_ALREADY_EXISTS,targetPath));
				}
			}

			int copiedFiles;
			IBackupStore target;
			if(! zipped)
			{
				target = new BackupStoreDir(targetPath);
			}
			else
			{
				target = new BackupStoreZip(targetPath);
			}
			try
			{
				FireMessage(Resources.BK_BACKING_UP_TO_BCK_0,targetPath);
				copiedFiles = CreateBackup(starter,target,repository,diffFrom);
			}
			finally
			{
				if(target != null)
					target.Dispose();
			}
			return copiedFiles;
		}

		/// <summary>
		/// Restores WHOUSE from specified folder or zipped storage (which should contain the same content
		/// as backup folder).
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="sourcePath">Where to restore data from. If path ends with '.zip' then it'll be
		/// treated as a zipped content, if not it'll be folder.</param>
		/// <param name="repository">Repository to be restored. 'null', empty or whitespace means all repositories.</param>
		/// <returns>How many files were actually updated with the backup.</returns>
		/// <seealso cref="Restore(Starter,IBackupStore,string)"/>
		public int Restore(
			  Starter starter
			, string sourcePath
			, string repository
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be initialized","starter");

			if(sourcePath == null || (sourcePath = sourcePath.Trim()) == string.Empty)
				throw new ArgumentNullException("sourcePath");

			sourcePath = Environment.ExpandEnvironmentVariables(sourcePath);

			if(sourcePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				throw new ArgumentException(string.Format("Source path '{0}' contains invalid characters.",sourcePath),"sourcePath");

			sourcePath = Path.GetFullPath(sourcePath);


			OnProgressMessage(new ProgressMessageEventArgs(Resources.BK_STARTING_RESTORE,false));

			// Any existing file is opened as a zip archive, whatever its name.
			bool zipped =
				File.Exists(sourcePath)
				;

			if(! zipped && ! Directory.Exists(sourcePath))
			{
				throw new UserException(string.Format(Resources.BK_CANNOT_RESTORE_FROM_0_DOES_NOT_EXIST,sourcePath));
			}

			int copiedFiles;
			IBackupStore source;
			if(! zipped)
			{
				source = new BackupStoreDir(sourcePath);
			}
			else
			{
				source = new BackupStoreZip(sourcePath);
			}
			try
			{
				FireMessage(Resources.BK_RESTORING_FROM_BCK_0,sourcePath);
				copiedFiles = Restore(starter,source,repository);
			}
			finally
			{
				if(source != null)
					source.Dispose();
			}
			return copiedFiles;
		}

		/// <summary>
		/// Performs incremental backup. If repository is <c>null</c>, it means all WHOUSE files,
		/// otherwise backup just one single repository.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="target">Backup target.</param>
		/// <param name="repository">Repository name, <c>null</c> means all repositories.</param>
		/// <returns>How many files were copied to the backup.</returns>
		public int UpdateBackup(
			  Starter starter
			, IBackupStore target
			, string repository
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be initialized","starter");

			if(target == null)
				throw new ArgumentNullException("target");

			DateTime started = DateTime.UtcNow;

			FireMessage(Resources.BK_GETTING_MANIFEST_FROM_0,target.Name);

			BackupManifest manifest = this.LoadManifest(target);
			if(manifest == null)
			{
				throw new UserException(string.Format(Resources.BK_CANNOT_UPDATE_0_NO_MANIFEST,target.Name));
			}

			FireMessage(Resources.BK_GOT_MANIFEST_FROM_0,target.Name);
			FireMessage(Resources.BK_CHECKING_EXISTING_MANIFEST);

			// A backup is updated only when it was made for the same system type and URL; empty
			// and null count as equal.
			if(! StringsAreEqual(manifest.AisType,starter.Settings.AisType))
			{
				throw new UserException(string.Format(Resources.BK_BCK_0_BAD_AISTYPE_1_CURRENT_2
					,target.Name
					,manifest.AisType
					,starter.Settings.AisType
				));
			}

			if(! StringsAreEqual(manifest.AisUrl,starter.Settings.AisUrl))
			{
				throw new UserException(string.Format(Resources.BK_BCK_0_BAD_AISURL_1_CURRENT_2
					,target.Name
					,manifest.AisUrl
					,starter.Settings.AisUrl
				));
			}

			// For updates the repository must match exactly, so a backup of all repositories
			// cannot be updated for just one.
			if(! StringsAreEqual(manifest.Repository,repository))
			{
				throw new InvalidOperationException(string.Format(Resources.BK_BCK_0_BAD_REPOSITORY_1_CURRENT_2
					,target.Name
					,manifest.Repository
					,repository
				));
			}

			// The server name is overwritten, so an existing backup takes on the current server.
			manifest.Server = starter.Settings.ServerName;
			manifest.Modified = DateTime.Now;

			FireMessage(Resources.BK_EXISTING_MANIFEST_CHECKED);

			if(string.IsNullOrWhiteSpace(manifest.Repository))
				FireMessage(Resources.BK_UPDATING_EXISTING_BCK_ALL_FILES);
			else
				FireMessage(Resources.BK_UPDATING_EXISTING_BCK_REPO_0,manifest.Repository);

			if(manifest.DiffFrom.HasValue)
				FireMessage(Resources.BK_BCK_TYPE_DIFF_FROM_0,manifest.DiffFrom.Value);
			else
				FireMessage(Resources.BK_BCK_TYPE_FULL);

			int copiedFiles = this.PerformBackupCore(starter,manifest,target);

			FireMessage(Resources.BK_EXISTING_BCK_SUCCESSFULY_UPDATED);
			Trace.WriteLine(string.Format("UpdateBackup duration: {0}",DateTime.UtcNow - started));
			return copiedFiles;
		}

		/// <summary>
		/// Performs backup. If repository is <c>null</c>, it means all WHOUSE files,
		/// otherwise backup just one single repository.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="target">Backup target.</param>
		/// <param name="repository">Repository name, <c>null</c> means all repositories.</param>
		/// <param name="diffFrom">Backup type - full or incremental. <c>null</c> means full
		/// backup - <c>LastModified</c> of candidate files is not taken into account. If a value
		/// is specified then only files which were modified after specified time are copied
		/// to the backup.</param>
		/// <returns>How many files were copied to the backup.</returns>
		public int CreateBackup(
			  Starter starter
			, IBackupStore target
			, string repository
			, DateTime? diffFrom
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be innitialized","starter");

			if(target == null)
				throw new ArgumentNullException("target");

			DateTime started = DateTime.UtcNow;

			BackupManifest manifest = new BackupManifest
			{
				 AisType = starter.Settings.AisType
				,AisUrl = starter.Settings.AisUrl
				,Server = starter.Settings.ServerName
				,Repository = repository
				,DiffFrom = diffFrom
				,Created = DateTime.Now
				
			};
			manifest.Modified = manifest.Created;

			if(string.IsNullOrWhiteSpace(manifest.Repository))
				FireMessage(Resources.BK_CREATING_BCK_ALL_FILES);
			else
				FireMessage(Resources.BK_CREATING_BCK_REPO_0,manifest.Repository);

			if(manifest.DiffFrom.HasValue)
				FireMessage(Resources.BK_BCK_TYPE_DIFF_FROM_0,manifest.DiffFrom.Value);
			else
				FireMessage(Resources.BK_BCK_TYPE_FULL);

			int copiedFiles = this.PerformBackupCore(starter,manifest,target);

			FireMessage(Resources.BK_BCK_SUCCESSFULY_CREATED);
			Trace.WriteLine(string.Format("CreateBackup duration: {0}",DateTime.UtcNow - started));
			return copiedFiles;
		}

		/// <summary>
		/// Restores data from backup to the WHOUSE.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="source">Backup source.</param>
		/// <param name="repository">Repository name, <c>null</c> means restore all repositories.</param>
		/// <returns>How many files were actually updated with the backup.</returns>
		public int Restore(
			  Starter starter
			, IBackupStore source
			, string repository
		)
		{
			if(starter == null)
				throw new ArgumentNullException("starter");

			if(! starter.IsInitialized)
				throw new ArgumentException("Starter must be innitialized","starter");

			if(source == null)
				throw new ArgumentNullException("source");

			FireMessage(Resources.BK_GETTING_MANIFEST_FROM_0,source.Name);

			BackupManifest manifest = this.LoadManifest(source);
			if(manifest == null)
			{
				throw new UserException(string.Format(Resources.BK_CANNOT_RESTORE_FROM_0_NO_MANIFEST,source.Name));
			}

			FireMessage(Resources.BK_GOT_MANIFEST_FROM_0,source.Name);
			FireMessage(Resources.BK_CHECKING_EXISTING_MANIFEST);

			if(! StringsAreEqual(manifest.AisType,starter.Settings.AisType))
			{
				throw new UserException(string.Format(Resources.BK_RST_BCK_0_BAD_AISTYPE_1_CURRENT_2
					,source.Name
					,manifest.AisType
					,starter.Settings.AisType
				));
			}

			if(! StringsAreEqual(manifest.AisUrl,starter.Settings.AisUrl))
			{
				throw new UserException(string.Format(Resources.BK_RST_BCK_0_BAD_AISURL_1_CURRENT_2
					,source.Name
					,manifest.AisUrl
					,starter.Settings.AisUrl
				));
			}

			// A backup of all repositories, which has a null, empty or blank Repository, may be
			// restored for any single repository. A backup of one repository must match the
			// requested one.
			if(! string.IsNullOrWhiteSpace(manifest.Repository) && ! StringsAreEqual(manifest.Repository,repository))
			{
				throw new InvalidOperationException(string.Format(Resources.BK_RST_BCK_0_BAD_REPOSITORY_1_CURRENT_2
					,source.Name
					,manifest.Repository
					,repository
				));
			}

			FireMessage(Resources.BK_EXISTING_MANIFEST_CHECKED);

			if(string.IsNullOrWhiteSpace(repository))
				FireMessage(Resources.BK_RESTORING_ALL_FILES);
			else
				FireMessage(Resources.BK_RESTORING_REPO_0,repository);

			if(manifest.DiffFrom.HasValue)
				FireMessage(Resources.BK_BCK_TYPE_DIFF_FROM_0,manifest.DiffFrom.Value);
			else
				FireMessage(Resources.BK_BCK_TYPE_FULL);

			int copiedFiles = this.PerformRestoreCore(starter,manifest,source,repository);

			FireMessage(Resources.BK_RESTORE_SUCCESSFULY_FINISHED);
			return copiedFiles;
		}

		#region Core

		/// <summary>
		/// Loads backup manifest.
		/// </summary>
		private BackupManifest LoadManifest(IBackupStore target)
		{
			BackupManifest manifest = null;
			// A null manifest stream means there is no manifest, and the callers turn that into a
			// user error.
			using(Stream stream = target.GetManifestStream())
			{
				if(stream != null)
				{
					manifest = new BackupManifest();
					manifest.GetXmlPersistor().LoadFromStream(stream,Encoding.UTF8);
				}
			}
			return manifest;
		}

		/// <summary>
		/// Performs backup using specified backup manifest and backup storage.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="manifest">Manifest used to specify backup - repository, last modified filter, etc.</param>
		/// <param name="target">Target for backup.</param>
		/// <returns>How many files were copied into the backup.</returns>
		private int PerformBackupCore(
			  Starter starter
			, BackupManifest manifest
			, IBackupStore target
		)
		{
			// prepare backup content

			if(manifest.DiffFrom.HasValue)
			{
				FireMessage(Resources.BK_GETTING_LIST_WHOUSE_FILES_MODI_FROM_0,manifest.DiffFrom.Value);
			}
			else
			{
				FireMessage(Resources.BK_GETTING_LIST_WHOUSE_FILES);
			}

			MetadataFilter filter = new MetadataFilter
			{
				 Repository = manifest.Repository
				,ModifiedFrom = manifest.DiffFrom
			};

			const int PageSize = 10000;

			List<FileMetadata> metadataList = null;
			FileMetadata[] metadataPage = null;
			int modiratedProgress;
			// Progress here is by pages fetched against the total count the first page reports; it
			// is raised only when the whole percent grows, so with 25,000 files and pages of
			// 10,000 the steps are 40, 80 and 100.
			int prevProgress = 0;
			FireMessage(0);
			do
			{
				// The skip is the number of records gathered so far, so each call asks for the
				// next page. The out value carries the total count, and the loop stops once that
				// many are gathered or a page comes back empty, so a shrinking list cannot loop
				// forever.
				metadataPage = starter.ListFileMetadataPaged(filter,new SortDescriptor[]{},((metadataList == null) ? 0 : metadataList.Count),PageSize,out modiratedProgress,0);
				if(metadataList == null)
				{
					// The first reported total is used as the initial capacity; if it is zero, the
					// list simply starts empty.
					metadataList = new List<FileMetadata>(modiratedProgress);
				}

				metadataList.AddRange(metadataPage);

				if(modiratedProgress > 0)
				{
					// checked makes an overflow of 100 * count throw instead of wrapping into a
					// wrong or negative percent.
					int progress = checked(100 * metadataList.Count) / modiratedProgress;
					if(progress > prevProgress)
					{
						prevProgress = progress;
						FireMessage(progress);
					}
				}
			}
			while(metadataList.Count < modiratedProgress && metadataPage.Length > 0);
			// The final 100 is sent only if the loop did not reach it, for example when the total
			// was zero or the fetched count fell short.
			if(prevProgress < 100)
				FireMessage(100);

			FireMessage(Resources.BK_GOT_LIST_0_FILES,metadataList.Count);

			// create index on existing files

			int existingFilesCount = manifest.FileMetadataList.Count;

			// The index maps each (repository, file id) pair to its position in the manifest list,
			// so the slot can be overwritten in place. Dictionary.Add throws if the manifest holds
			// the same pair twice.
			Dictionary<FileIdentifier,int> existingFilesIndex = new Dictionary<FileIdentifier,int>(existingFilesCount);
			if(existingFilesCount > 0)
			{
				FireMessage(Resources.BK_CREATING_INDEX_ON_0_EXISTING_FILES,existingFilesCount);

				for(int i = 0  ;  i < existingFilesCount  ;  i++)
				{
					FileMetadata existingFile = manifest.FileMetadataList[i];
					existingFilesIndex.Add(new FileIdentifier(existingFile.Repository,existingFile.FileID),i);
				}

				FireMessage(Resources.BK_INDEX_CREATED);
			}

			// get files to copy

			FireMessage(Resources.BK_GETTING_LIST_MODI_OR_NEW_FILES_TO_BACKUP);

			List<FileMetadata> filesToCopy = new List<FileMetadata>();
			foreach(FileMetadata currentPhysicalFile in metadataList)
			{
				int existingFileIndex;
				if(existingFilesIndex.TryGetValue(new FileIdentifier(currentPhysicalFile.Repository,currentPhysicalFile.FileID),out existingFileIndex))
				{
					// metadata exists

					FileMetadata existingFile = manifest.FileMetadataList[existingFileIndex];
					// A file already in the backup is copied again only when ShouldCopyFile
					// prefers the current record; its manifest entry is then replaced, so the
					// saved manifest describes what the store now holds.
					if(ShouldCopyFile(currentPhysicalFile,existingFile))
					{
						// this file modified after current backup, update it
						manifest.FileMetadataList[existingFileIndex] = currentPhysicalFile;

						filesToCopy.Add(currentPhysicalFile);
					}

					continue;
				}

				// a new file, copy it
				manifest.FileMetadataList.Add(currentPhysicalFile);

				filesToCopy.Add(currentPhysicalFile);
			}

			FireMessage(Resources.BK_GOT_LIST_0_FILES_TO_BACKUP,filesToCopy.Count);

			// perform backup

			int filesToCopyCount = filesToCopy.Count;

			FireMessage(Resources.BK_BACKING_UP_0_FILES,filesToCopyCount);
			FireMessage(0);

			// The manifest is handed over after it was updated above, so the store saves the
			// merged list of old and new entries.
			BackupFileSource source = new BackupFileSource(manifest,filesToCopy.ToArray(),starter);

			// It starts at -1 so that the first callback, even at 0 percent, counts as progress.
			prevProgress = -1;
			long lastProgressTicks = DateTime.UtcNow.Ticks;
			int count = 0;
			// This handler may run on several threads, so the counter and both progress fields
			// change only through Interlocked. A message goes out when the percent rises and this
			// thread wins the exchange, or when a second has passed since the last message. The
			// tick exchange then lets only one thread report per change.
			source.FileStreamRequested += (s,e) =>
			{
				int currentCount = Interlocked.Increment(ref count);
				// filesToCopyCount is never zero here when the event fires, since the event is
				// raised once per requested file; 3 files give 33, 66 and 100.
				int currentProgress = checked(100 * currentCount) / filesToCopyCount;

				long currentTicks = DateTime.UtcNow.Ticks;

				// update progress imediatelly or every second
				int oldProgress = prevProgress;
				long oldProgressTicks = lastProgressTicks;
				// 10,000,000 ticks is one second, as a DateTime tick is 100 ns.
				if(currentProgress > oldProgress && oldProgress == Interlocked.CompareExchange(ref prevProgress,currentProgress,oldProgress)
					|| currentTicks >= checked(oldProgressTicks + 10000000L)  // 10000000 ticks == 1 sec
				)
				{
					if(oldProgressTicks == Interlocked.CompareExchange(ref lastProgressTicks,currentTicks,oldProgressTicks))
					{
						// old value is still old value

						FireMessage(currentProgress,string.Format(Resources.BK_PROCESSING_FILE_0_FROM_1,currentCount,filesToCopyCount));
					}
				}
			};

			// The return value is what the store reports as copied, which may differ from
			// filesToCopyCount.
			int copiedFiles = target.MakeBackup(source);

			if(prevProgress < 100)
				FireMessage(100);

			FireMessage(Resources.BK_BACKED_UP_0_FILES_FROM_TOTAL_1_FOR_BCK,copiedFiles,filesToCopyCount);

			return copiedFiles;
		}

		/// <summary>
		/// Restores WHOUSE from specified backup storage.
		/// </summary>
		/// <param name="starter">Starter.</param>
		/// <param name="manifest">Backup manifest used to specify backup - repository, last modified filter, etc.</param>
		/// <param name="target">Source backup.</param>
		/// <param name="repository">Repository name, <c>null</c> means restore everything.</param>
		/// <returns>How many files were actually updated with the backup.</returns>
		private int PerformRestoreCore(
			  Starter starter
			, BackupManifest manifest
			, IBackupStore target
			, string repository
		)
		{
			// prepare candidate ids

			FireMessage(Resources.BK_GETTING_LIST_CANDIDATES_TO_RESTORE);

			List<FileIdentifier> candidateIds = new List<FileIdentifier>(manifest.FileMetadataList.Count);
			foreach(FileMetadata candidate in manifest.FileMetadataList)
			{
				// Repository names compare without regard to case; a null, empty or blank filter
				// takes every manifest entry.
				if(string.IsNullOrWhiteSpace(repository) || repository.Equals(candidate.Repository,StringComparison.OrdinalIgnoreCase))
				{
					candidateIds.Add(new FileIdentifier(candidate.Repository,candidate.FileID));
				}
			}

			FireMessage(Resources.BK_GOT_LIST_0_CANDIDATES_TO_RESTORE,candidateIds.Count);

			// get existing whouse files

			FireMessage(Resources.BK_GETTING_LIST_FILES_ALREADY_IN_WHOUSE);

			// Only the candidate ids are asked for, so the server returns only the records the
			// backup could affect.
			FileMetadata[] existingMetadata = starter.ListFileMetadataByIds(candidateIds.ToArray(),0);

			FireMessage(Resources.BK_FOUND_0_FILES_ALREADY_IN_WHOUSE,existingMetadata.Length);

			// create index on existing files

			Dictionary<FileIdentifier,int> existingFilesIndex = new Dictionary<FileIdentifier,int>(existingMetadata.Length);

			if(existingMetadata.Length > 0)
			{
				FireMessage(Resources.BK_CREATING_INDEX_ON_0_EXISTING_FILES,existingMetadata.Length);

				for(int i = 0  ;  i < existingMetadata.Length  ;  i++)
				{
					FileMetadata existingFile = existingMetadata[i];
					existingFilesIndex.Add(new FileIdentifier(existingFile.Repository,existingFile.FileID),i);
				}

				FireMessage(Resources.BK_INDEX_CREATED);
			}

			// perform the restore

			FireMessage(Resources.BK_GETTING_LIST_FILES_TO_RESTORE);

			List<FileMetadata> filesToRestore = new List<FileMetadata>();
			// Entries outside the repository filter are skipped: they are not candidates, and
			// the server was not asked whether they exist.
			foreach(FileMetadata currentFileMetadata in manifest.FileMetadataList)
			{
				if(! string.IsNullOrWhiteSpace(repository) && ! repository.Equals(currentFileMetadata.Repository,StringComparison.OrdinalIgnoreCase))
					continue;

				int existingFileIndex;
				if(existingFilesIndex.TryGetValue(new FileIdentifier(currentFileMetadata.Repository,currentFileMetadata.FileID),out existingFileIndex))
				{
					// metadata exists

					FileMetadata existingFile = existingMetadata[existingFileIndex];
					// An existing file is overwritten only when the backup record wins under
					// ShouldCopyFile; a file missing from the store is always restored.
					if(ShouldCopyFile(currentFileMetadata,existingFile))
					{
						filesToRestore.Add(currentFileMetadata);
					}
				}
				else
				{
					filesToRestore.Add(currentFileMetadata);
				}
			}

			FireMessage(Resources.BK_GOT_LIST_0_FILES_TO_RESTORE,filesToRestore.Count);

			int filesToRestoreCount = filesToRestore.Count;
			int restoredFiles = 0;

			if(filesToRestoreCount > 0)
			{
				FireMessage(Resources.BK_RESTORING_0_FILES,filesToRestoreCount);
				int prevProgress = -1;
				FireMessage(0);

				// enumerate content sources

				List<UserException> errors = new List<UserException>();
				for(int currentFileIndex = 0  ;  currentFileIndex < filesToRestoreCount  ;  currentFileIndex++)
				{
					FileMetadata currentFileMetadata = filesToRestore[currentFileIndex];
					// A null stream means the store has no content for this record; the using
					// block accepts a null.
					using(Stream currentFileStream = target.GetFileStream(currentFileMetadata))
					{
						try
						{
							if(currentFileStream != null)
							{
								// file content exist, restore it

								if(currentFileStream.CanSeek)
								{
									long fileSize = currentFileStream.Length;
									if(fileSize != currentFileMetadata.Length)
									{
										throw new UserException(string.Format(Resources.BK_BCK_0_CORRUPTED_FILE_ID_1_REPO_2_PATH_3_MANIFEST_LEN_4_REAL_LEN_5
											,target.Name
											,currentFileMetadata.FileID
											,currentFileMetadata.Repository
											,currentFileMetadata.FilePath
											,currentFileMetadata.Length
											,fileSize
										));
									}
								}

								// a file with content, update it

								try
								{
									starter.RestoreFile(currentFileMetadata,currentFileStream,currentFileMetadata.Length);
								}
								catch(FaultException<ExceptionDetailEx> ex)
								{
									// The service reports a hash mismatch only by its message
									// text, so a fault mentioning SHA256 becomes a user error that
									// names the backup; other faults pass through unchanged.
									if(ex.Detail.Message.IndexOf("SHA256",StringComparison.OrdinalIgnoreCase) >= 0)
									{
										throw new UserException(string.Format(Resources.BK_CANNOT_RESTORE_FILE_ID_0_REPO_1_PATH_2_INVALID_HASH_IN_BCK_3
											,currentFileMetadata.FileID
											,currentFileMetadata.Repository
											,currentFileMetadata.FilePath
											,target.Name
										),ex);
									}
									throw;
								}
								restoredFiles++;
							}
							else
							{
								// invalid manifest, restore metadata record only

								if(currentFileMetadata.Length >= 0)
								{
									throw new UserException(string.Format(Resources.BK_CANNOT_RESTORE_FILE_ID_0_REPO_1_PATH_2_MISSING_IN_BCK_3
										,currentFileMetadata.FileID
										,currentFileMetadata.Repository
										,currentFileMetadata.FilePath
										,target.Name
									));
								}

								FireMessage(Resources.BK_CANNOT_RESTORE_CNTNT_FILE_ID_0_REPO_1_PATH_2_RESTORING_MNFST
									,currentFileMetadata.FileID
									,currentFileMetadata.Repository
									,currentFileMetadata.FilePath
								);

								starter.RestoreFileNoContent(currentFileMetadata);
							}
						}
						catch(UserException ex)
						{
							errors.Add(ex);
						}
					}

					// The percent uses the index before the increment, so it stays below 100
					// inside the loop, and the closing 100 is sent afterwards.
					int currentProgress = checked(100 * currentFileIndex) / filesToRestoreCount;
					if(currentProgress > prevProgress)
					{
						prevProgress = currentProgress;
						FireMessage(currentProgress,string.Format(Resources.BK_PROCESSING_FILE_0_FROM_1,checked(currentFileIndex + 1),filesToRestoreCount));
					}
				}

				if(100 > prevProgress)
					FireMessage(100);

				if(errors.Count > 0)
				{
					// Files restored before the failure stay restored; the caller gets the
					// aggregate instead of a count.
					throw new UserAggregateException(string.Format(Resources.BK_RESTORE_FILE_ERRORS_0,errors.Count),errors);
				}

				FireMessage(Resources.BK_RESTORED_0_FILES,filesToRestoreCount);
			}

			// Records restored without content are not counted, only files whose content was
			// written.
			return restoredFiles;
		}

		/// <summary>
		/// Determines whether specified strings are equal.
		/// </summary>
		private static bool StringsAreEqual(string s1, string s2)
		{
			// Null and empty count as equal; otherwise the comparison is ordinal and ignores case.
			// Whitespace-only strings are not treated as empty.
			if(string.IsNullOrEmpty(s1))
				return string.IsNullOrEmpty(s2);

			if(string.IsNullOrEmpty(s2))
				return false;

			return string.Equals(s1,s2,StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Determines whether <paramref name="file"/> should be copied over <paramref name="existingFile"/>,
		/// depending on <c>Modified</c> and <c>Length</c> (negative length means folders, symlinks, ...).
		/// </summary>
		private static bool ShouldCopyFile(FileMetadata file, FileMetadata existingFile)
		{
			#region Compare Modified times

			// determine if new file is newer
			if(file.Modified > existingFile.Modified)
			{
				// 'file' has newer modified datetime

				if(file.Length >= 0L)
				{
					// 'file' has defined length, return true
					return true;
				}
				else
				{
					// 'file' has undefined length

					if(existingFile.Length >= 0L)
					{
						// 'existingFile' has length defined, return false
						return false;
					}
					// none of the files has defined length, return true
				}

				return true;
			}
			else if(file.Modified == existingFile.Modified)
			{
				// the same modified datetimes

				// cannot update with undefined length
				return file.Length >= 0L && existingFile.Length < 0L;
			}
			else
			{
				// 'existingFile' has newer modified datetime

				if(file.Length >= 0L)
				{
					// 'file' has defined length

					if(existingFile.Length >= 0L)
					{
						// 'existingFile' has length defined, return false
						return false;
					}

					// 'existingFile' has undefined length, return true
					return true;
				}

				return false;
			}

			#endregion
		}

		#endregion
	}
}
