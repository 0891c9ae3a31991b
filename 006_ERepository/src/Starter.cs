/*
 * Exposes a repository web service to host code through one object that checks arguments, requires
 * a prior Initialize, and then hands each request to WebServiceHelper together with the shared
 * ModuleSettings. Long-running operations go through ProgressFrm.InvokeAction, which gets the work
 * as a delegate plus this instance as progress provider; the private routines raise
 * ProgressMessage and forward the service's own progress callbacks to it. Local-file variants open
 * a FileStream and reuse the same private routines as the stream variants. Backup operations
 * create a fresh Backup object per call, relay its progress to subscribers and an optional
 * TraceListener, and log failures before rethrowing. Files whose metadata comes back without a
 * usable thumbnail get one from ThumbnailCache by file extension.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.UI;
using VALVIVEX.Tools.UI.Common;
using ERepository.Backup;
using ERepository.ERepositoryServiceReference;
using ERepository.ErrorHandling;
using ERepository.Helpers;
using ERepository.Properties;
using ERepository.UI;

namespace ERepository
{
	/// <summary>
	/// User-facing class for access to the ERepository web service
	/// </summary>
	public sealed class Starter : IProgressProvider
	{
		/// <summary>
		/// The settings object is created once per instance and kept for its lifetime. Initialize
		/// and UnInitialize change its state instead of replacing it, so every helper call below
		/// reads the same object.
		/// </summary>
		public Starter()
		{
			Settings = new ModuleSettings();
		}

		/// <summary>
		/// Passed to every WebServiceHelper call; only the constructor assigns it, because the
		/// setter is private.
		/// </summary>
		public ModuleSettings Settings
		{
			get;
			private set;
		}

		/// <summary>
		/// The checks run in a fixed order and the first failure throws. Settings.Initialize is
		/// reached only when all checks pass, so a rejected call leaves the earlier initialization
		/// state untouched.
		/// </summary>
		public void Initialize(InitParams initParams)
		{
			if (initParams == null)
			{
				throw new ArgumentNullException("initParams");
			}

			if (string.IsNullOrWhiteSpace(initParams.ServerName))
			{
				throw new ArgumentException("ServerName is required", "initParams");
			}

			// Uri.CheckHostName returns Unknown for text that is neither a DNS-style name nor an
			// IP address. For example, "repo-host" passes as Dns, while "repo host" with a space
			// is rejected.
			if (Uri.CheckHostName(initParams.ServerName) == UriHostNameType.Unknown)
			{
				throw new ArgumentException(string.Format("ServerName '{0}' is invalid", initParams.ServerName), "initParams");
			}

			if (string.IsNullOrWhiteSpace(initParams.AisType))
			{
				throw new ArgumentException("AisType is required", "initParams");
			}

			if (string.IsNullOrWhiteSpace(initParams.AisUrl))
			{
				throw new ArgumentException("AisUrl is required", "initParams");
			}

			// At least one way to authenticate is required: an explicit user name, or the default
			// credentials.
			if (string.IsNullOrWhiteSpace(initParams.Username) && !initParams.UseDefaultCredentials)
			{
				throw new ArgumentException("Either UserName is required or UseDefaultCredentials must be set to true", "initParams");
			}

			if (!initParams.UseDefaultCredentials && initParams.Username.Contains(":"))
			{
				throw new ArgumentException("UserName cannot contain colon.", "initParams");
			}

			// Zero means unset and is replaced by 100. Any other value must lie in 60..160
			// inclusive, so 60 and 160 pass while 59 or 161 throw. The default is written back
			// into the caller's InitParams before Settings receives it.
			if (initParams.FormScalingFactor == 0)
			{
				initParams.FormScalingFactor = 100;
			}
			else if (initParams.FormScalingFactor < 60 || initParams.FormScalingFactor > 160)
			{
				throw new ArgumentException("FormScalingFactor must be between 60 and 160", "initParams");
			}

			Settings.Initialize(initParams);
		}

		/// <summary>
		/// Read straight from Settings, so it follows whatever Initialize and UnInitialize did to
		/// that shared object.
		/// </summary>
		public bool IsInitialized
		{
			get
			{
				return Settings.IsInitialized;
			}
		}

		public void UnInitialize()
		{
			Settings.UnInitialize();
		}

		/// <summary>
		/// Guards against use before Initialize, then passes the text through to the service with
		/// the current settings.
		/// </summary>
		public string Test(string text)
		{
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}
			return WebServiceHelper.Call_Test(Settings, text);
		}

		/// <summary>
		/// Neither checks initialization nor touches Settings; the two flags are handed unchanged
		/// to ShellHelper.
		/// </summary>
		public void OpenDocumentWithAssociatedProgram(string fileName, bool allowSelectApp, bool allowDangerousExtensions)
		{
			ShellHelper.OpenDocumentWithAssociatedProgram(fileName, allowSelectApp, allowDangerousExtensions);
		}

		/// <summary>
		/// Validates the identifiers and initialization, loads the metadata without a progress
		/// dialog, and fills in a fallback thumbnail when the server did not send a usable one.
		/// </summary>
		public FileMetadata LoadFileMetadata(string repository, string fileID, int thumbnailSize)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			FileMetadata metadata = WebServiceHelper.Call_LoadFileMetadata(Settings, repository, fileID, thumbnailSize);
			// Runs only when thumbnailSize is positive and the returned thumbnail is missing or
			// has empty data.
			AddThumbnailIfNecessary(metadata, thumbnailSize);
			return metadata;
		}

		public void UpdateFileMetadata(FileMetadata metadata)
		{
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			WebServiceHelper.Call_UpdateFileMetadata(Settings, metadata);
		}

		/// <summary>
		/// The boolean is whatever the service call reports; this method adds only argument and
		/// initialization checks.
		/// </summary>
		public bool DeleteFile(string repository, string fileID)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			return WebServiceHelper.Call_DeleteFile(Settings, repository, fileID);
		}

		/// <summary>
		/// No dialog is shown. The private overload returns null instead of throwing when the
		/// service reports FileNotFound, and contentLength comes from the service call.
		/// </summary>
		public Stream LoadFileContent(string repository, string fileID, out long contentLength)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			return LoadFileContentInternal(repository, fileID, out contentLength);
		}

		/// <summary>
		/// Downloads into a caller-owned writable stream inside the progress dialog. The result is
		/// captured by the delegate into res, so false means either FileNotFound or that the
		/// delegate never assigned a value.
		/// </summary>
		public bool LoadFileContent(IWin32Window dlgOwner, string repository, string fileID, Stream content, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			if (!content.CanWrite)
			{
				throw new ArgumentException("The stream is not writable.", "content");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			// Starts as false so that a value is defined even if InvokeAction returns without the
			// delegate setting it.
			bool res = false;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				res = LoadFileContentInternal(repository, fileID, content);
			}, this, uiShowDelay, allowAbort);
			return res;
		}

		public bool LoadFileContentToLocalFile(IWin32Window dlgOwner, string repository, string fileID, string localFilePath, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				throw new ArgumentNullException("localFilePath");
			}
			// Environment variables are expanded before the rooted-path check, so a path such as
			// "%TEMP%\doc.pdf" is accepted when the variable expands to an absolute folder.
			localFilePath = Environment.ExpandEnvironmentVariables(localFilePath);
			if (!Path.IsPathRooted(localFilePath))
			{
				throw new ArgumentException("Full path to the local file is required.", "localFilePath");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			// Creates any missing folders on the path; nothing happens when the folder already
			// exists.
			Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));

			bool res = false;
			// FileMode.Create creates or truncates the file before the download starts, so a
			// FileNotFound result returns false and leaves an empty file behind. FileShare.Read
			// lets other readers open it meanwhile, and the using block closes it after
			// InvokeAction returns.
			using (FileStream fs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
			{
				ProgressFrm.InvokeAction(dlgOwner, delegate()
				{
					res = LoadFileContentInternal(repository, fileID, fs);
				}, this, uiShowDelay, allowAbort);
			}
			return res;
		}

		/// <summary>
		/// Same steps as LoadFileContentToLocalFile but without ProgressFrm.
		/// LoadFileContentInternal still raises ProgressMessage, so subscribers see progress even
		/// here.
		/// </summary>
		public bool LoadFileContentToLocalFileNonVisual(string repository, string fileID, string localFilePath)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				throw new ArgumentNullException("localFilePath");
			}
			localFilePath = Environment.ExpandEnvironmentVariables(localFilePath);
			if (!Path.IsPathRooted(localFilePath))
			{
				throw new ArgumentException("Full path to the local file is required.", "localFilePath");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));

			bool res = false;
			using (FileStream fs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 65536))
			{
				res = LoadFileContentInternal(repository, fileID, fs);
			}
			return res;
		}

		/// <summary>
		/// Uploads the caller's readable stream as the new content of an existing file. Metadata is
		/// left alone because UpdateFileContentInternal passes no transaction.
		/// </summary>
		public void UpdateFileContent(IWin32Window dlgOwner, string repository, string fileID, Stream content, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			if (!content.CanRead)
			{
				throw new ArgumentException("The stream is not readable.", "content");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				UpdateFileContentInternal(repository, fileID, content);
			}, this, uiShowDelay, allowAbort);
		}

		/// <summary>
		/// The existence check runs before initialization is verified, so a missing file is
		/// reported even on an uninitialized object.
		/// </summary>
		public void UpdateFileContentFromLocalFile(IWin32Window dlgOwner, string repository, string fileID, string localFilePath, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				throw new ArgumentNullException("localFilePath");
			}
			localFilePath = Environment.ExpandEnvironmentVariables(localFilePath);
			if (!Path.IsPathRooted(localFilePath))
			{
				throw new ArgumentException("Full path to the local file is required.", "localFilePath");
			}
			if (!File.Exists(localFilePath))
			{
				throw new ArgumentException(string.Format("File '{0}' does not exist.", localFilePath));
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			// The file is opened for reading with FileShare.Read, so other processes can read it
			// but not write to it during the upload.
			using (FileStream fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
			{
				ProgressFrm.InvokeAction(dlgOwner, delegate()
				{
					UpdateFileContentInternal(repository, fileID, fs);
				}, this, uiShowDelay, allowAbort);
			}
		}

		/// <summary>
		/// Content and metadata may each be null, but not both. Null content means only the
		/// metadata is sent; otherwise the stream must be readable.
		/// </summary>
		public void UpdateFile(IWin32Window dlgOwner, string repository, string fileID, FileMetadata metadata, Stream content, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (content == null)
			{
				if (metadata == null)
				{
					throw new ArgumentException("Both content and metadata are null.");
				}
			}
			else
			{
				if (!content.CanRead)
				{
					throw new ArgumentException("The stream is not readable.", "content");
				}
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				UpdateFileInternal(repository, fileID, metadata, content);
			}, this, uiShowDelay, allowAbort);
		}

		/// <summary>
		/// A blank localFilePath selects the metadata-only path, and the path checks apply only
		/// when a path is given. Both blank path and null metadata are rejected.
		/// </summary>
		public void UpdateFileFromLocalFile(IWin32Window dlgOwner, string repository, string fileID, FileMetadata metadata, string localFilePath, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException("fileID");
			}
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				if (metadata == null)
				{
					throw new ArgumentException("Both localFilePath and metadata are null.");
				}
			}
			else
			{
				localFilePath = Environment.ExpandEnvironmentVariables(localFilePath);
				if (!Path.IsPathRooted(localFilePath))
				{
					throw new ArgumentException("Full path to the local file is required.", "localFilePath");
				}
				if (!File.Exists(localFilePath))
				{
					throw new ArgumentException(string.Format("File '{0}' does not exist.", localFilePath));
				}
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			// A blank path was never expanded above, so this test sees the same blank value and
			// skips opening a file.
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				// Only the metadata is updated
				ProgressFrm.InvokeAction(dlgOwner, delegate()
				{
					UpdateFileInternal(repository, fileID, metadata, null);
				}, this, uiShowDelay, allowAbort);
				return;
			}

			using (FileStream fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
			{
				ProgressFrm.InvokeAction(dlgOwner, delegate()
				{
					UpdateFileInternal(repository, fileID, metadata, fs);
				}, this, uiShowDelay, allowAbort);
			}
		}

		/// <summary>
		/// Requires a file extension in the new metadata and a readable stream. It returns the
		/// metadata the server reports for the stored file, with a fallback thumbnail when needed.
		/// </summary>
		public FileMetadata AddFile(IWin32Window dlgOwner, string repository, FileNewMetadata metadata, Stream content, int thumbnailSize, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (string.IsNullOrWhiteSpace(metadata.FileExtension))
			{
				throw new ArgumentNullException("metadata.FileExtension");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			if (!content.CanRead)
			{
				throw new ArgumentException("The stream is not readable.", "content");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			FileMetadata res = null;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				res = AddFileInternal(repository, metadata, content, thumbnailSize);
			}, this, uiShowDelay, allowAbort);
			// Runs after the dialog has returned. AddThumbnailIfNecessary ignores null, so a res
			// left null by the delegate is returned as is.
			AddThumbnailIfNecessary(res, thumbnailSize);
			return res;
		}

		/// <summary>
		/// Same flow as AddFile, but the content comes from a local file that must exist after
		/// environment-variable expansion.
		/// </summary>
		public FileMetadata AddFileFromLocalFile(IWin32Window dlgOwner, string repository, FileNewMetadata metadata, string localFilePath, int thumbnailSize, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException("repository");
			}
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (string.IsNullOrWhiteSpace(metadata.FileExtension))
			{
				throw new ArgumentNullException("metadata.FileExtension");
			}
			if (string.IsNullOrWhiteSpace(localFilePath))
			{
				throw new ArgumentNullException("localFilePath");
			}
			localFilePath = Environment.ExpandEnvironmentVariables(localFilePath);
			if (!Path.IsPathRooted(localFilePath))
			{
				throw new ArgumentException("Full path to the local file is required.", "localFilePath");
			}
			if (!File.Exists(localFilePath))
			{
				throw new ArgumentException(string.Format("File '{0}' does not exist.", localFilePath));
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			FileMetadata res = null;
			using (FileStream fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
			{
				ProgressFrm.InvokeAction(dlgOwner, delegate()
				{
					res = AddFileInternal(repository, metadata, fs, thumbnailSize);
				}, this, uiShowDelay, allowAbort);
			}
			AddThumbnailIfNecessary(res, thumbnailSize);
			return res;
		}

		/// <summary>
		/// Restores one file without a dialog: the metadata is registered first to obtain a
		/// transaction ID, and the content is then uploaded under that transaction. A contentLength
		/// of zero is allowed; only negative values are rejected.
		/// </summary>
		public FileIdentifier RestoreFile(FileMetadata metadata, Stream content, long contentLength)
		{
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			if (!content.CanRead)
			{
				throw new ArgumentException("Expected readable stream", "content");
			}
			if (contentLength < 0)
			{
				throw new ArgumentException(string.Format("Invalid value '{0}' of contentLength.", contentLength), "contentLength");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			string transactionID = WebServiceHelper.Call_PrepareMetadataForRestore(Settings, metadata);
			FileIdentifier res;
			// The caller's stream is wrapped together with contentLength for the upload; the
			// wrapper is disposed when the using block ends.
			using (NetStreamWrapper content2 = new NetStreamWrapper(content, false, contentLength))
			{
				res = new FileIdentifier(WebServiceHelper.Call_AddFileContent(Settings, transactionID, content2, null /* no need to notify about upload progress*/));
			}
			return res;
		}

		public FileIdentifier RestoreFileNoContent(FileMetadata metadata)
		{
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			// Overwrites Length on the caller's own metadata object before it is sent, so the
			// caller sees -1 afterwards.
			metadata.Length = -1;

			string transactionID = WebServiceHelper.Call_PrepareMetadataForRestore(Settings, metadata);
			return new FileIdentifier(WebServiceHelper.Call_RestoreFileNoContent(Settings, transactionID));
		}

		/// <summary>
		/// After the service call, fills in missing thumbnails, one by one or with
		/// Parallel.ForEach, depending on Settings.ParallelMissingThumbnailCreation.
		/// </summary>
		public FileMetadata[] ListFileMetadata(MetadataFilter filter, int thumbnailSize)
		{
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}

			FileMetadata[] res = WebServiceHelper.Call_ListFileMetadata(Settings, filter, thumbnailSize);
			AddThumbnailsWhereNecessary(res, thumbnailSize, Settings.ParallelMissingThumbnailCreation);
			return res;
		}

		/// <summary>
		/// Offset and length must be non-negative; length zero is allowed. totalLength is set by
		/// the service call, and the page is then post-processed for thumbnails like
		/// ListFileMetadata.
		/// </summary>
		public FileMetadata[] ListFileMetadataPaged(MetadataFilter filter, SortDescriptor[] sort, int offset, int length, out int totalLength, int thumbnailSize)
		{
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}
			if (sort == null)
			{
				throw new ArgumentNullException("sort");
			}
			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("offset", offset, "offset must be >= 0");
			}
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length", length, "length must be >= 0");
			}

			FileMetadata[] res = WebServiceHelper.Call_ListFileMetadataPaged(Settings, filter, sort, offset, length, out totalLength, thumbnailSize);
			AddThumbnailsWhereNecessary(res, thumbnailSize, Settings.ParallelMissingThumbnailCreation);
			return res;
		}

		/// <summary>
		/// Looks up metadata for the given identifiers and then fills in missing thumbnails.
		/// </summary>
		public FileMetadata[] ListFileMetadataByIds(FileIdentifier[] identifiers, int thumbnailSize)
		{
			if (identifiers == null)
			{
				throw new ArgumentNullException("identifiers");
			}

			FileMetadata[] res = WebServiceHelper.Call_ListFileMetadataByIds(Settings, identifiers, thumbnailSize);
			AddThumbnailsWhereNecessary(res, thumbnailSize, Settings.ParallelMissingThumbnailCreation);
			return res;
		}

		/// <summary>
		/// Folder-based backup. Returns the file count produced by Backup.CreateBackup, or 0 if the
		/// delegate never assigns it.
		/// </summary>
		public int CreateBackup(IWin32Window dlgOwner, string targetPath, string repository, DateTime? diffFrom, bool overwrite, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			// The path is trimmed inside the condition, so "  D:\Bak  " continues as "D:\Bak". A
			// whitespace-only path becomes "" and throws, and null stays null and throws.
			if (string.IsNullOrWhiteSpace(targetPath = targetPath == null ? null : targetPath.Trim()))
			{
				throw new ArgumentNullException("targetPath");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = CreateBackupInternal(targetPath, repository, diffFrom, overwrite, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		/// <summary>
		/// Same guard and dialog pattern as CreateBackup; createFullIfNone is passed to
		/// Backup.UpdateBackup unchanged.
		/// </summary>
		public int UpdateBackup(IWin32Window dlgOwner, string targetPath, string repository, bool createFullIfNone, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(targetPath = targetPath == null ? null : targetPath.Trim()))
			{
				throw new ArgumentNullException("targetPath");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = UpdateBackupInternal(targetPath, repository, createFullIfNone, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		/// <summary>
		/// Trims sourcePath the same way as targetPath above, then runs the restore inside the
		/// dialog.
		/// </summary>
		public int RestoreFromBackup(IWin32Window dlgOwner, string sourcePath, string repository, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (string.IsNullOrWhiteSpace(sourcePath = sourcePath == null ? null : sourcePath.Trim()))
			{
				throw new ArgumentNullException("sourcePath");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = RestoreFromBackupInternal(sourcePath, repository, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		/// <summary>
		/// Store-based overloads take an IBackupStore instead of a folder path, and have no
		/// overwrite flag.
		/// </summary>
		public int CreateBackup(IWin32Window dlgOwner, IBackupStore target, string repository, DateTime? diffFrom, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = CreateBackupInternal(target, repository, diffFrom, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		public int UpdateBackup(IWin32Window dlgOwner, IBackupStore target, string repository, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (target == null)
			{
				throw new ArgumentNullException("target");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = UpdateBackupInternal(target, repository, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		public int RestoreFromBackup(IWin32Window dlgOwner, IBackupStore source, string repository, TraceListener log, TimeSpan uiShowDelay, bool allowAbort)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			if (!IsInitialized)
			{
				throw new InvalidOperationException("Object is not initialized. Call Initialize first.");
			}

			int fileCount = 0;
			ProgressFrm.InvokeAction(dlgOwner, delegate()
			{
				fileCount = RestoreFromBackupInternal(source, repository, log);
			}, this, uiShowDelay, allowAbort);
			return fileCount;
		}

		/// <summary>
		/// Announces the download with a zero start time, then passes Service_ProgressMessage so
		/// that the service's own progress reaches ProgressMessage subscribers. Only FileNotFound
		/// becomes false; every other failure is rethrown with its original stack.
		/// </summary>
		private bool LoadFileContentInternal(string repository, string fileID, Stream content)
		{
			try
			{
				OnProgressMessage(new ProgressMessageEventArgs(Resources.DOWNLOADING_FILE_CONTENT, 0 /* startedSeconds*/));
				WebServiceHelper.Call_LoadFileContent(Settings, repository, fileID, content, Service_ProgressMessage); // Call ERepository web services to get the file
			}
			catch (UserERepositoryException ex)
			{
				if (ex.ErrorCode == ErrorCodes.FileNotFound)
				{
					return false;
				}
				throw;
			}

			return true;
		}

		/// <summary>
		/// contentLength is preset to -1 so the out parameter already holds a value before the
		/// call. A FileNotFound error gives null; any other error propagates.
		/// </summary>
		private Stream LoadFileContentInternal(string repository, string fileID, out long contentLength)
		{
			Stream content = null;
			contentLength = -1;
			try
			{
				content = WebServiceHelper.Call_LoadFileContent(Settings, repository, fileID, out contentLength);
			}
			catch (UserERepositoryException ex)
			{
				if (ex.ErrorCode == ErrorCodes.FileNotFound)
				{
					content = null;
				}
				else
				{
					throw;
				}
			}
			return content;
		}

		/// <summary>
		/// Passes a null transaction ID, so only the content is replaced.
		/// </summary>
		private void UpdateFileContentInternal(string repository, string fileID, Stream content)
		{
			OnProgressMessage(new ProgressMessageEventArgs(Resources.UPLOADING_FILE_CONTENT, 0 /* startedSeconds*/));
			WebServiceHelper.Call_UpdateFileContent(Settings, repository, fileID, null, content, Service_ProgressMessage); // Call ERepository web services to upload data
		}

		/// <summary>
		/// Null content sends the metadata alone, with no upload. Otherwise, metadata, if present,
		/// is registered first, and its transaction ID goes with the upload; null metadata sends
		/// the content with a null transaction ID.
		/// </summary>
		private void UpdateFileInternal(string repository, string fileID, FileMetadata metadata, Stream content)
		{
			if (content == null)
			{
				WebServiceHelper.Call_UpdateFileMetadata(Settings, metadata);
				return;
			}

			string transactionID = null;
			if (metadata != null)
			{
				// Prepare the new metadata
				OnProgressMessage(new ProgressMessageEventArgs(Resources.PREPARING_FILE_METADATA, false /*there is just one progress here*/));
				transactionID = WebServiceHelper.Call_PrepareMetadataForUpdate(Settings, repository, metadata);
			}

			OnProgressMessage(new ProgressMessageEventArgs(Resources.UPLOADING_FILE_CONTENT, 0 /* startedSeconds*/));
			WebServiceHelper.Call_UpdateFileContent(Settings, repository, fileID, transactionID, content, Service_ProgressMessage); // Call ERepository web services to upload data
		}

		/// <summary>
		/// Three server round trips in strict order: register the new metadata to get a transaction
		/// ID, upload the content under that ID, then reload the stored metadata. The upload needs
		/// the ID, and the reload needs the identifier the upload returns.
		/// </summary>
		private FileMetadata AddFileInternal(string repository, FileNewMetadata metadata, Stream content, int thumbnailSize)
		{
			// Prepare the new metadata
			OnProgressMessage(new ProgressMessageEventArgs(Resources.PREPARING_NEW_FILE_METADATA, false /*there is just one progress here*/));
			string transactionID = WebServiceHelper.Call_PrepareMetadataForAdd(Settings, repository, metadata);

			// Call ERepository web services to upload data
			OnProgressMessage(new ProgressMessageEventArgs(Resources.UPLOADING_NEW_FILE_CONTENT, 0 /* startedSeconds*/));
			FileIdentifierDto fileID = WebServiceHelper.Call_AddFileContent(Settings, transactionID, content, Service_ProgressMessage);

			// Call ERepository web services to download the data
			OnProgressMessage(new ProgressMessageEventArgs(Resources.DOWNLOADING_NEW_FILE_METADATA, false /*there is just one progress here*/));
			// Uses the repository and file ID returned by the upload rather than the caller's
			// repository argument.
			return WebServiceHelper.Call_LoadFileMetadata(Settings, fileID.Repository, fileID.FileID, thumbnailSize);
		}

		/// <summary>
		/// Each call builds its own Backup, so handlers attached here never pile up across calls.
		/// </summary>
		private int CreateBackupInternal(string targetPath, string repository, DateTime? diffFrom, bool overwrite, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			// Handlers run in the order they are attached: subscribers to ProgressMessage first,
			// then the optional log.
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				// Passes this Starter to the backup, which gives it access to the same initialized
				// settings and public operations.
				fileCount = backup.CreateBackup(this, targetPath, repository, diffFrom, overwrite);
			}
			catch (Exception ex)
			{
				// The full exception is written to the log before the rethrow; the bare throw
				// keeps the original stack trace.
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Same relay and logging as the path overload, but it writes to an IBackupStore and has no
		/// overwrite flag.
		/// </summary>
		private int CreateBackupInternal(IBackupStore target, string repository, DateTime? diffFrom, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				fileCount = backup.CreateBackup(this, target, repository, diffFrom);
			}
			catch (Exception ex)
			{
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Update variant for a folder path; createFullIfNone is passed to Backup.UpdateBackup
		/// unchanged.
		/// </summary>
		private int UpdateBackupInternal(string targetPath, string repository, bool createFullIfNone, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				fileCount = backup.UpdateBackup(this, targetPath, repository, createFullIfNone);
			}
			catch (Exception ex)
			{
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Update variant for an IBackupStore, with the same progress relay and error logging.
		/// </summary>
		private int UpdateBackupInternal(IBackupStore target, string repository, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				fileCount = backup.UpdateBackup(this, target, repository);
			}
			catch (Exception ex)
			{
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Restore variant reading from a folder path. Despite the copied comment below, it calls
		/// Backup.Restore.
		/// </summary>
		private int RestoreFromBackupInternal(string sourcePath, string repository, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				fileCount = backup.Restore(this, sourcePath, repository);
			}
			catch (Exception ex)
			{
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Restore variant reading from an IBackupStore.
		/// </summary>
		private int RestoreFromBackupInternal(IBackupStore source, string repository, TraceListener log)
		{
			int fileCount;

			// Create the backup
			ERepository.Backup.Backup backup = new ERepository.Backup.Backup();
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				OnProgressMessage(e); // call the module userr
			};
			backup.ProgressMessage += delegate(object s, ProgressMessageEventArgs e)
			{
				LogMessage(log, e); // log it if requested
			};
			try
			{
				fileCount = backup.Restore(this, source, repository);
			}
			catch (Exception ex)
			{
				LogError(log, ex);
				throw;
			}
			return fileCount;
		}

		/// <summary>
		/// Does nothing without a listener. Otherwise it writes the message when it is not blank,
		/// then the percentage only when progress is available and within 0..100. For example,
		/// ProgressPercent 45 writes "45%", while 120 writes nothing. It flushes after each event.
		/// </summary>
		private static void LogMessage(TraceListener log, ProgressMessageEventArgs e)
		{
			if (log != null)
			{
				if (!string.IsNullOrWhiteSpace(e.Message))
				{
					log.WriteLine(e.Message);
				}
				if (e.ProgressAvailable && e.ProgressPercent >= 0 && e.ProgressPercent <= 100)
				{
					log.WriteLine(string.Format("{0}%", e.ProgressPercent));
				}
				log.Flush();
			}
		}

		/// <summary>
		/// Fail receives ex.ToString(), so the logged text includes the exception type, message and
		/// stack trace.
		/// </summary>
		private static void LogError(TraceListener log, Exception ex)
		{
			if (log != null)
			{
				log.Fail(ex.ToString());
				log.Flush();
			}
		}

		/// <summary>
		/// A thumbnail counts only when its data array exists and holds at least one byte.
		/// </summary>
		private static bool IsValidThumbnail(FileThumbnail thumbnail)
		{
			return thumbnail != null && thumbnail.Data != null && thumbnail.Data.Length > 0;
		}

		/// <summary>
		/// A fallback is used only when thumbnails were requested (size above zero) and none usable
		/// came back. For example, FilePath "C:\docs\report.pdf" gives ".pdf", which is trimmed to
		/// "pdf" for the ThumbnailCache lookup.
		/// </summary>
		private static void AddThumbnailIfNecessary(FileMetadata metadata, int thumbnailSize)
		{
			if (metadata != null && thumbnailSize > 0 && !IsValidThumbnail(metadata.Thumbnail))
			{
				string extension = Path.GetExtension(metadata.FilePath).TrimStart('.');
				metadata.Thumbnail = ThumbnailCache.GetThumbnailForExtension(extension, thumbnailSize);
			}
		}

		/// <summary>
		/// Null arrays and non-positive sizes are ignored. With allowParalel, the entries are
		/// processed concurrently; each call touches only its own FileMetadata, but ThumbnailCache
		/// is then reached from several threads.
		/// </summary>
		private static void AddThumbnailsWhereNecessary(FileMetadata[] metadataArray, int thumbnailSize, bool allowParalel)
		{
			if (metadataArray != null && thumbnailSize > 0)
			{
				if (allowParalel)
				{
					Parallel.ForEach(metadataArray, delegate(FileMetadata M)
					{
						AddThumbnailIfNecessary(M, thumbnailSize);
					});
				}
				else
				{
					foreach (FileMetadata metadata in metadataArray)
					{
						AddThumbnailIfNecessary(metadata, thumbnailSize);
					}
				}
			}
		}

		#region Progress

		/// <summary>
		/// Notification about the progress of the progress provider that is returned by the host object.
		/// </summary>
		public event ProgressMessageEventHandler ProgressMessage;
		/// <summary>
		/// Raised only when someone has subscribed; the sender is always this Starter.
		/// </summary>
		private void OnProgressMessage(ProgressMessageEventArgs e)
		{
			if (ProgressMessage != null) ProgressMessage(this, e);
		}
		/// <summary>
		/// Adapter passed to WebServiceHelper: progress from the service is re-raised with this
		/// Starter as sender, and the original sender is dropped.
		/// </summary>
		private void Service_ProgressMessage(object sender, ProgressMessageEventArgs e)
		{
			OnProgressMessage(e);
		}

		#endregion /* Progress */
	}
}
