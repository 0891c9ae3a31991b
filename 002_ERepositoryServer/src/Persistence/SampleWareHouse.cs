/*
 * Stores files for test tenants: file content goes on disk under a temp-folder root, while file
 * metadata rows and log records stay in process memory, one set per database name. A tenant's AIS
 * URL gives the database name (GetDbName), and content paths are built as
 * root/database/repository/relative path. Writes send the content through a SHA-256 CryptoStream
 * before a metadata row is added to or replaced in the MetadataTable. That table keeps a
 * (Repository, FileID) to row-index dictionary in step with its list. The static _databases
 * collection and _warehouseRoot are shared by every instance and set once in the static
 * constructor, which also seeds one sample file. Callers that need several table steps to act as
 * one hold the table's SyncRoot lock across them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.ComponentModel;
using System.Linq;
using ERepositoryServer.Properties;

namespace ERepositoryServer.Persistence
{
	/// <summary>
	/// In memory warehouse. Serves only for testing purposes.
	/// </summary>
	class SampleWarehouse : IWarehouse
	{
		/// <summary>
		/// Tenants must carry this AIS type; CheckTenant compares it ignoring case.
		/// </summary>
		private const string AISTYPE = "SAMPLE";
		private const string AISURL_START = "sample://localhost/";
		/// <summary>
		/// Root of all content on disk. Every file lives at root/database/repository/FilePath, and
		/// GetTenants lists the database folders directly under it.
		/// </summary>
		private static readonly string _warehouseRoot;
		
		/// <summary>
		/// Process-wide database set shared by all instances. It is created in the static
		/// constructor before the seed file is added, because AddFile writes into it.
		/// </summary>
		private static DatabaseCollection _databases;

		/// <summary>
		/// List-backed table whose public members lock on the list's SyncRoot. Subclasses hook
		/// OnInsert and OnRemoveAt, which always run with that lock held. An insert at index Count
		/// appends, and an insert at a lower index replaces that row.
		/// </summary>
		private class Table<T>
		{
			/// <summary>
			/// Exposed so callers can hold the lock across several calls, such as FindIndex
			/// followed by the indexer. Monitor locks are reentrant, so the nested locks taken by
			/// the members below do not block the same thread.
			/// </summary>
			public Object SyncRoot { get { return ((System.Collections.ICollection)Records).SyncRoot; } }

			public Int32 Count { get { lock (SyncRoot) { return Records.Count; } } }

			public void Add(T record)
			{
				// Null rows are rejected; a valid row is appended by inserting at the current
				// Count.
				if (record == null) throw new ArgumentNullException("record");
				lock (SyncRoot)
				{
					OnInsert(Records.Count, record);
				}
			}

			public T this[Int32 index]
			{
				get { lock (SyncRoot) { return Records[index]; } }
				// Setting at index Count appends a row, and a lower index replaces a row. A
				// negative index, or one above Count, throws from List.
				set { lock (SyncRoot) { OnInsert(index, value); } }
			}

			/// <summary>
			/// When index equals Count, the list first grows by one so that the assignment that
			/// follows lands on the new slot. For a lower index only the assignment runs.
			/// </summary>
			protected virtual void OnInsert(Int32 index, T record)
			{
				if (index == Records.Count) Records.Add(record);
				Records[index] = record;
			}

			public void RemoveAt(Int32 index)
			{
				lock (SyncRoot) { OnRemoveAt(index); }
			}

			/// <summary>
			/// List removal shifts every later row down by one position.
			/// </summary>
			protected virtual void OnRemoveAt(Int32 index)
			{
				Records.RemoveAt(index);
			}

			/// <summary>
			/// Only reachable through the locked members above, so every access goes through
			/// SyncRoot.
			/// </summary>
			private List<T> Records { get; } = new List<T>();
		}

		/// <summary>
		/// Metadata table with a key index from (Repository, FileID) to row position. This lets
		/// FindIndex avoid a scan and lets OnInsert reject a second row with the same key.
		/// </summary>
		private class MetadataTable : Table<FileMetadata>
		{
			/// <summary>
			/// Runs under the lock from Add or the indexer setter. For example, with rows A at 0
			/// and B at 1: setting index 1 to A throws because A sits at 0, while setting index 1
			/// to C drops B's key and maps C to 1.
			/// </summary>
			protected override void OnInsert(Int32 index, FileMetadata record)
			{
				FileIdentifier oldKey = null;
				// An index below Count means a replacement, so the key of the row being
				// overwritten is captured first.
				if (index < Count)
				{
					FileMetadata old = this[index];
					oldKey = new FileIdentifier(old.Repository, old.FileID);
				}

				FileIdentifier key = new FileIdentifier(record.Repository, record.FileID);

				int existingIndex;
				// The same key at the same index is allowed, so a row can be replaced by a new
				// version of itself.
				if (_index1.TryGetValue(key, out existingIndex))
				{
					if (existingIndex != index)
						throw new InvalidOperationException(string.Format("Cannot insert file at index {0}. The file with ID='{1}' and Repository='{2}' is already in the table on index {3}.", index, key.FileID, key.Repository, existingIndex));
				}

				// The base insert runs before the dictionary changes, so an out-of-range index
				// throws with the list and the index both untouched.
				base.OnInsert(index, record);
				
				// The old key is removed before the new key is added. When a row is replaced by
				// the same key, this keeps Dictionary.Add from throwing on a duplicate.
				if (oldKey != null)
					_index1.Remove(oldKey);
				_index1.Add(key, index);
			}

			/// <summary>
			/// Removing from the list shifts every later row down by one, so their entries in
			/// _index1 are shifted down with them.
			/// </summary>
			protected override void OnRemoveAt(Int32 index)
			{
				FileIdentifier oldKey = null;
				// The old key is read before removal; an index at or past Count reaches the base
				// call, which throws.
				if (index < Count)
				{
					FileMetadata old = this[index];
					oldKey = new FileIdentifier(old.Repository, old.FileID);
				}

				base.OnRemoveAt(index);

				if (oldKey != null)
					_index1.Remove(oldKey);
				// Example: rows A at 0, B at 1, C at 2. Removing index 1 drops B's key and moves C
				// from 2 to 1. The keys are copied to a list first so the dictionary is not
				// changed while it is being enumerated.
				foreach (var key in _index1.Where(E => E.Value > index).Select(E => E.Key).ToList())
					_index1[key]--;
			}

			/// <summary>
			/// Maps each key to its current row position; it must match the list after every insert
			/// and removal.
			/// </summary>
			Dictionary<FileIdentifier, int> _index1 = new Dictionary<FileIdentifier, int>();

			/// <summary>
			/// Returns the row position, or -1 when the key is absent.
			/// </summary>
			public int FindIndex(FileIdentifier key)
			{
				lock (SyncRoot)
				{
					int existing;
					if (_index1.TryGetValue(key, out existing))
						return existing;

					return -1;
				}
			}

            /// <summary>
            /// Holds the lock across the lookup and the read so that no row can shift in between.
            /// It returns the stored row itself, or null when absent.
            /// </summary>
            public FileMetadata Find(FileIdentifier key)
			{
				lock (SyncRoot)
				{
					var index = FindIndex(key);
					return index >= 0 ? this[index] : null;
				}
			}
		}

		/// <summary>
		/// Per-database storage: a metadata table and a log table, each guarded by its own table
		/// lock.
		/// </summary>
		private class Database
		{
			public Object SyncRoot { get; } = new Object();

			public MetadataTable Metadata { get; } = new MetadataTable();

			public Table<LogRecord> Log { get; } = new Table<LogRecord>();
		}

		/// <summary>
		/// Get-or-create collection keyed by database name, ignoring case, so "Demo" and "demo"
		/// share one Database. Entries are created on first access and never removed.
		/// </summary>
		private class DatabaseCollection
		{
			Dictionary<string, Database> _databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);

			public Database this[string name]
			{
				get
				{
					// A blank or whitespace name throws ArgumentNullException as well as a null
					// one.
					if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException("name");
					Database database;
					// The lock makes the lookup and the creation one step, so two callers asking
					// for a new name get the same instance.
					lock (_databases)
					{
						if (!_databases.TryGetValue(name, out database))
						{
							database = new Database();
							_databases.Add(name, database);
						}
					}
					return database;
				}
			}
		}

		/// <summary>
		/// Runs once before first use. It sets the root, creates the collection, and then seeds one
		/// text file through the private AddFile with overwrite on. A file left on disk by an
		/// earlier process is therefore rewritten instead of failing the constructor. The LogInfo
		/// argument also adds a Create log record.
		/// </summary>
		static SampleWarehouse()
		{
			_warehouseRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "SampleWarehouse");
			_databases = new DatabaseCollection();
			{
				string
					dbName = "dentist32",
					repository = "eParafa",
					fileID = "FC2B8870-D476-43F0-B807-A546172DC6D6",
					username = "testuser";

				Tenant tenant = new Tenant(AISTYPE, AISURL_START + dbName);
				var meta = new FileNewMetadata()
					{
						FileName = "LoremIpsum",
						FileExtension = "txt",
						FileDate = new DateTime(2018, 4, 3, 19, 43, 59),
						PatientID = "A8D44258-131B-456D-9216-1C46CEC08885",
						VisitID = "BE99BFEA-3BF3-4893-9CE9-F069D3A94C57",
						Creator = username,
						SignatureCertificateThumbprint = "eaa01c1c7b1e650411e198bda434f30e7c800ff8",
						SignatureExpiration = new DateTime(2018, 4, 3, 23, 59, 59),
						SignatureState = FileSignatureState.NotSigned,
						Tag = "This is tag",
					};
				// The content is the resource text encoded as UTF-8 without a byte-order mark. The
				// stream is disposed once AddFile has copied it.
				using (var con = new MemoryStream(new UTF8Encoding(false).GetBytes(Resources.LoremIpsum)))
					AddFile(tenant, repository, fileID, meta, con, new LogInfo("TESTPC", username), overwrite: true, state: null);
			}
		}

		/// <summary>
		/// Reads the disk, not _databases, so a database is listed only once a folder exists for
		/// it. CreateDirectory makes sure the root exists so GetDirectories does not throw.
		/// </summary>
		public Tenant[] GetTenants(Object state)
		{
			Directory.CreateDirectory(_warehouseRoot);
			// Directory.GetDirectories returns full paths; each tenant URL takes only the folder
			// name, the database name that GetDbName reads back.
			return Array.ConvertAll<string, Tenant>(Directory.GetDirectories(_warehouseRoot), S => new Tenant(AISTYPE, AISURL_START + System.IO.Path.GetFileName(S)));
		}

		/// <summary>
		/// Runs the same argument checks as AddFile without writing anything. It predicts a name
		/// collision only when a FileName is given, since without one AddFile names the file after
		/// a newly generated ID.
		/// </summary>
		public void CheckNewFileMetadata(Tenant tenant, string repository, FileNewMetadata metadata, Object state)
		{
			CheckTenant(tenant);
			Helpers.CheckRepositoryName(repository, "repository");
			if (metadata == null) throw new ArgumentNullException("metadata");
			if (!string.IsNullOrWhiteSpace(metadata.DirectoryName)) Helpers.CheckDirRelativePath(metadata.DirectoryName, "metadata.DirectoryName");
			if (!string.IsNullOrWhiteSpace(metadata.FileName)) Helpers.CheckFileName(metadata.FileName, "metadata.FileName");
			if (!string.IsNullOrWhiteSpace(metadata.FileExtension)) Helpers.CheckFileExtension(metadata.FileExtension, "metadata.FileExtension");
			if (string.IsNullOrWhiteSpace(metadata.Creator)) throw new ArgumentNullException("metadata.Creator");

			string dbName = GetDbName(tenant);
			// CheckDirName trims the name through ref and rejects blanks, invalid file-name
			// characters, '.' and '%'.
			CheckDirName(ref dbName, "tenant.dbName");

            if (!String.IsNullOrWhiteSpace(metadata.FileName))
			{
				// Check file path
				string dir = metadata.DirectoryName;
				// Uses a folder named by the current date in yyyyMMdd form, the same default
				// AddFile applies.
				if (String.IsNullOrWhiteSpace(dir)) dir = DateTime.Now.ToString("yyyyMMdd");
				
                string fileName = metadata.FileName;
				if (!String.IsNullOrWhiteSpace(metadata.FileExtension)) fileName += '.' + metadata.FileExtension;
				
				string filePath = System.IO.Path.Combine(_warehouseRoot, dbName, repository, dir, fileName);

				if (File.Exists(filePath))
					throw new FileExistsException(string.Format("Cannot add new file to the repository '{0}', because file '{1}' already exists on disk.", repository, filePath));
			}
		}

		/// <summary>
		/// Generates a new ID as an upper-case GUID in hyphenated "D" form (36 characters) and
		/// never overwrites an existing file.
		/// </summary>
		public FileIdentifier AddFile(Tenant tenant, string repository, FileNewMetadata metadata, Stream content, LogInfo logInfo, Object state)
		{
			return AddFile(tenant, repository, Guid.NewGuid().ToString("D").ToUpperInvariant(), metadata, content, logInfo, false, state);
		}

		/// <summary>
		/// Validates the arguments, builds the path, and writes the content while hashing it. It
		/// then stamps the file times, adds the metadata row and logs the call. The file is written
		/// before the row is added, so a table rejection such as a duplicate key can roll the file
		/// back in the catch block.
		/// </summary>
		private static FileIdentifier AddFile(Tenant tenant, string repository, string fileID, FileNewMetadata metadata, Stream content, LogInfo logInfo, bool overwrite, Object state)
		{
			CheckTenant(tenant);
			Helpers.CheckRepositoryName(repository, "repository");
			if (String.IsNullOrWhiteSpace(fileID)) throw new ArgumentNullException("fileID");
			if (metadata == null) throw new ArgumentNullException("metadata");
			if (!string.IsNullOrWhiteSpace(metadata.DirectoryName)) Helpers.CheckDirRelativePath(metadata.DirectoryName, "metadata.DirectoryName");
			if (!string.IsNullOrWhiteSpace(metadata.FileName)) Helpers.CheckFileName(metadata.FileName, "metadata.FileName");
			if (!string.IsNullOrWhiteSpace(metadata.FileExtension)) Helpers.CheckFileExtension(metadata.FileExtension, "metadata.FileExtension");
			if (String.IsNullOrWhiteSpace(metadata.Creator)) throw new ArgumentNullException("metadata.Creator");
			if (content == null) throw new ArgumentNullException("content");
			if (!content.CanRead) throw new ArgumentException("The stream is not readable", "content");

			string dbName = GetDbName(tenant);
			CheckDirName(ref dbName, "tenant.dbName");
			// Captured once so the default folder name, the file times and the log time all agree.
			var now = DateTime.Now;

			// Create file path
			string dir = metadata.DirectoryName;
			if (string.IsNullOrWhiteSpace(dir)) dir = now.ToString("yyyyMMdd");
			string fileName = metadata.FileName;
			// Without a FileName the file is named after the ID; for example, ID "ABC" with
			// extension "pdf" gives "ABC.pdf".
			if (String.IsNullOrWhiteSpace(fileName)) fileName = fileID;
			if (!String.IsNullOrWhiteSpace(metadata.FileExtension)) fileName += '.' + metadata.FileExtension;
			string filePath = System.IO.Path.Combine(_warehouseRoot, dbName, repository, dir);
			// Creates the repository and date folders as needed, and does nothing when they
			// already exist.
			Directory.CreateDirectory(filePath);
			string fullFilePath = System.IO.Path.Combine(filePath, fileName);

			// Early check for a clearer message; the CreateNew mode below still throws IOException
			// if the file appears in between.
			if (File.Exists(fullFilePath) && !overwrite)
				throw new FileExistsException(string.Format("Cannot add new file to the repository '{0}', because file '{1}' already exists on disk.", repository, fullFilePath));

			//transfer the file and save the hash
			bool opened = false;
			try
			{
				string sha256;
				// Create truncates an existing file for the seed path. CreateNew refuses an
				// existing file.
				var mode = overwrite ? FileMode.Create : FileMode.CreateNew;
				// FileShare.Read lets readers open the file while it is written; the buffer is 64
				// KB.
				using (FileStream fs = new FileStream(fullFilePath, mode, FileAccess.Write, FileShare.Read, 64 * 1024))
				using (var hasher = SHA256.Create())
				using (CryptoStream hs = new CryptoStream(fs, hasher, CryptoStreamMode.Write))
				{
					opened = true;
					// Bytes pass through the CryptoStream into the hasher and on to the file.
					// FlushFinalBlock completes the hash, so hasher.Hash is read before the hasher
					// is disposed.
					content.CopyTo(hs);
					hs.FlushFinalBlock();
					sha256 = Helpers.ToHexString(hasher.Hash);
				}
				// The file times are set after the streams are closed, and Modified and Created
				// are read back from the file so the metadata matches what the file system stores.
				FileInfo fi = new FileInfo(fullFilePath);
				fi.LastWriteTime = now;
				fi.CreationTime = now;
				var metadataNew = new FileMetadata()
					{
						Repository = repository,
						FileID = fileID,
						FilePath = System.IO.Path.Combine(dir, fileName),
						FileDate = metadata.FileDate,
						PatientID = metadata.PatientID,
						VisitID = metadata.VisitID,
						Modified = fi.LastWriteTime,
						Created = fi.CreationTime,
						Creator = metadata.Creator,
						Sha256 = sha256,
						SignatureCertificateThumbprint = metadata.SignatureCertificateThumbprint,
						SignatureExpiration = metadata.SignatureExpiration,
						SignatureState = metadata.SignatureState,
						Length = -1,
						Thumbnail = null,
						Tag = metadata.Tag,
					};
				// Replaces the -1 placeholder with the real size on disk.
				UpdateFileLength(dbName, metadataNew);
				// Throws InvalidOperationException if a row with the same Repository and FileID
				// exists; the catch block then deletes the file just written.
				_databases[dbName].Metadata.Add(metadataNew);
			}
			catch (Exception)
			{
				// Any failure after the file was opened, including a duplicate key from the table,
				// removes the file just written so disk and metadata do not drift apart. With
				// overwrite this also deletes the file that was there before. A file that another
				// caller created first is not this call's to delete.
				if (opened) File.Delete(fullFilePath);
				throw;
			}

			// The log record is written only after the file and the row are both in place, and
			// only when logInfo is given.
			if (logInfo != null)
			{
				var log = new LogRecord()
				{
					Time = now,
					ClientMachineName = logInfo.ClientMachineName,
					AuthUserName = logInfo.AuthUserName,
					Operation = OperationType.Create,
					Repository = repository,
					FileID = fileID,
				};
				_databases[dbName].Log.Add(log);
			}
			return new FileIdentifier(repository, fileID);
		}

		/// <summary>
		/// Updates content, metadata or both for an existing row. The row is found first, then a
		/// new metadata object is built and any new content is written to a temp file next to the
		/// current one. Under the table lock the file is swapped and the row replaced. Only updates
		/// that change content are logged.
		/// </summary>
		public void UpdateFile(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, Stream content, LogInfo logInfo, Object state)
		{
			CheckTenant(tenant);
			CheckFileIdentifier(file);
			// At least one of metadata and content must be supplied.
			if (metadata == null && content == null) throw new ArgumentException("Both metadata and content are null");
			if (content != null && !content.CanRead) throw new ArgumentException("The stream is not readable", "content");

			string dbName = GetDbName(tenant);
			CheckDirName(ref dbName, "tenant.dbName");

			var db = _databases[dbName];

			// This first lookup, outside the lock, supplies the current path and field values. The
			// row is looked up again under the lock before anything is changed.
			int index = db.Metadata.FindIndex(file);
			if (index < 0) throw new FileNotFoundException(string.Format(Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));

			var currMetadata = db.Metadata[index];

			string currPath = System.IO.Path.Combine(_warehouseRoot, dbName, file.Repository, currMetadata.FilePath);

			string tempPath = null;

			var metadataNew = currMetadata.Clone(content == null);

			// These fields are copied from the argument as given, nulls included. Repository,
			// FileID, FilePath, Creator and Created come from the current row.
			if (metadata != null)
			{
				metadataNew.FileDate = metadata.FileDate;
				metadataNew.PatientID = metadata.PatientID;
				metadataNew.SignatureCertificateThumbprint = metadata.SignatureCertificateThumbprint;
				metadataNew.SignatureExpiration = metadata.SignatureExpiration;
				metadataNew.SignatureState = metadata.SignatureState;
				metadataNew.Tag = metadata.Tag;
				metadataNew.VisitID = metadata.VisitID;
			}

			if (content == null)
			{
				// For a metadata-only update the content stays as it is and only Length is
				// refreshed from disk.
				UpdateFileLength(dbName, metadataNew);
			}
			else
			{
				string currDir = System.IO.Path.GetDirectoryName(currPath);
				string currFileName = System.IO.Path.GetFileName(currPath);
				// The temp name is "_tmp_", a random name, "_" and the current file name, in the
				// same folder. For example, "a.pdf" becomes "_tmp_x1y2z3w4.abc_a.pdf". Keeping it
				// in the same folder keeps the later Move on one volume.
				tempPath = System.IO.Path.Combine(currDir, String.Format("_tmp_{0}_", System.IO.Path.GetRandomFileName()) + currFileName);

				// Recreates the folder if it no longer exists, so the temp file can be written.
				Directory.CreateDirectory(currDir);

				string sha256;
				try
				{
					// CreateNew never overwrites an existing file at the temp path.
					using (FileStream fs = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 64 * 1024))
					using (var hasher = SHA256.Create())
					using (CryptoStream hs = new CryptoStream(fs, hasher, CryptoStreamMode.Write))
					{
						content.CopyTo(hs);
						hs.FlushFinalBlock();
						sha256 = Helpers.ToHexString(hasher.Hash);
					};
				}
				catch (Exception)
				{
					// A partly written temp file is removed on failure; the table has not been
					// touched at this point.
					if (File.Exists(tempPath)) File.Delete(tempPath);
					throw;
				}

				FileInfo fiTemp = new FileInfo(tempPath);
				metadataNew.Modified = fiTemp.LastWriteTime;
				metadataNew.Sha256 = sha256;
				metadataNew.Length = fiTemp.Length;
				metadataNew.Thumbnail = null;
				// A content-only update clears the three signature fields. A combined update keeps
				// the values taken from metadata.
				if (metadata == null)
				{
					metadataNew.SignatureCertificateThumbprint = null;
					metadataNew.SignatureExpiration = null;
					metadataNew.SignatureState = null;
				}
			}

			// The file swap and the metadata replace happen under the table lock, so readers
			// through the table see either the old pair or the new one. The index is looked up
			// again under the lock, as a delete since the first lookup shifts the rows.
			lock (db.Metadata.SyncRoot)
			{
				index = db.Metadata.FindIndex(file);
				if (index < 0)
				{
					// The file was deleted since the first lookup, so the new content is
					// discarded.
					if (!String.IsNullOrEmpty(tempPath)) File.Delete(tempPath);
					throw new FileNotFoundException(string.Format(Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));
				}
				if (!String.IsNullOrEmpty(tempPath))
				{
					// File.Move fails when the destination exists, so the current file is deleted
					// first; File.Delete does not throw for a missing file.
					File.Delete(currPath);
					File.Move(tempPath, currPath);
				}
				// Goes through MetadataTable.OnInsert; the same key at the same index passes its
				// duplicate check.
				db.Metadata[index] = metadataNew;
			}

			if (logInfo != null && content != null)
			{
				var log = new LogRecord()
				{
					Time = DateTime.Now,
					ClientMachineName = logInfo.ClientMachineName,
					AuthUserName = logInfo.AuthUserName,
					Operation = OperationType.Update,
					Repository = file.Repository,
					FileID = file.FileID,
				};
				db.Log.Add(log);
			}
		}

		/// <summary>
		/// Content-only entry point: it rejects nulls, then delegates with metadata set to null.
		/// </summary>
		public void UpdateFileContent(Tenant tenant, FileIdentifier file, Stream content, LogInfo logInfo, Object state)
		{
			if (tenant == null) throw new ArgumentNullException("tenant");
			if (file == null) throw new ArgumentNullException("file");
			if (content == null) throw new ArgumentNullException("content");
			UpdateFile(tenant, file, null, content, logInfo, state);
		}

		/// <summary>
		/// Metadata-only entry point. It passes a null logInfo, so no log record is written.
		/// </summary>
		public void UpdateFileMetadata(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, Object state)
		{
			if (tenant == null) throw new ArgumentNullException("tenant");
			if (file == null) throw new ArgumentNullException("file");
			if (metadata == null) throw new ArgumentNullException("metadata");
			UpdateFile(tenant, file, metadata, null, null, state);
		}

		/// <summary>
		/// Returns null both for an unknown ID and for a row whose file is missing on disk. A Read
		/// log record is written only when a stream is returned, and the caller owns and must
		/// dispose that stream.
		/// </summary>
		public Stream LoadFileContent(Tenant tenant, FileIdentifier file, LogInfo logInfo, Object state)
		{
			CheckTenant(tenant);
			CheckFileIdentifier(file);

			string dbName = GetDbName(tenant);
			CheckDirName(ref dbName, "tenant.dbName");

			var db = _databases[dbName];

			var metadata = db.Metadata.Find(file);
			if (metadata == null)
				return null;

			string filePath = System.IO.Path.Combine(_warehouseRoot, dbName, file.Repository, metadata.FilePath);

			if (!File.Exists(filePath))
				return null;

			if (logInfo != null)
			{
				var log = new LogRecord()
				{
					Time = DateTime.Now,
					ClientMachineName = logInfo.ClientMachineName,
					AuthUserName = logInfo.AuthUserName,
					Operation = OperationType.Read,
					Repository = file.Repository,
					FileID = file.FileID,
				};
				_databases[dbName].Log.Add(log);
			}
			return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
		}

		/// <summary>
		/// Removes the row under the lock, then deletes the file outside it. Returns true only when
		/// a row existed. The log record keeps the old metadata as a query string in Parameters.
		/// </summary>
		public bool DeleteFile(Tenant tenant, FileIdentifier file, LogInfo logInfo, Object state)
		{
			CheckTenant(tenant);
			CheckFileIdentifier(file);
			string dbName = GetDbName(tenant);
			CheckDirName(ref dbName, "tenant.dbName");

			FileMetadata metadataOld = null;

			var db = _databases[dbName];

			lock (db.Metadata.SyncRoot)
			{
				int index = db.Metadata.FindIndex(file);
				if (index >= 0)
				{
					metadataOld = db.Metadata[index];
					db.Metadata.RemoveAt(index);
				}
			}
			bool result = false;
			if (metadataOld != null)
			{
				File.Delete(System.IO.Path.Combine(_warehouseRoot, dbName, file.Repository, metadataOld.FilePath));
				if (logInfo != null)
				{
					var log = new LogRecord
					{
						Time = DateTime.Now,
						ClientMachineName = logInfo.ClientMachineName,
						AuthUserName = logInfo.AuthUserName,
						Operation = OperationType.Delete,
						Repository = file.Repository,
						FileID = file.FileID,
						Parameters = metadataOld.ToQueryString(),
					};
					_databases[dbName].Log.Add(log);
				}
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Runs the argument checks of RestoreFile without touching the disk or the table.
		/// </summary>
		public void CheckRestoreFileMetadata(Tenant tenant, FileMetadata metadata, object state)
		{
			CheckTenant(tenant);
			if (metadata == null) throw new ArgumentNullException("metadata");
			Helpers.CheckRepositoryName(metadata.Repository, "metadata.Repository");
			if (string.IsNullOrWhiteSpace(metadata.FileID)) throw new ArgumentNullException("metadata.FileID");
			Helpers.CheckFileRelativePath(metadata.FilePath, "metadata.FilePath");
			if (string.IsNullOrWhiteSpace(metadata.Creator)) throw new ArgumentNullException("metadata.Creator");
		}

		/// <summary>
		/// Puts a file back at the given FilePath under the given FileID and inserts or replaces
		/// its row. Unlike AddFile, it keeps the caller's Created and Modified and applies them to
		/// the file. What happens depends on whether content is given and whether the file already
		/// exists.
		/// </summary>
		public void RestoreFile(Tenant tenant, FileMetadata metadata, Stream content, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			if (metadata == null) throw new ArgumentNullException("metadata");
			metadata = metadata.Clone(false);
			Helpers.CheckRepositoryName(metadata.Repository, "metadata.Repository");
			if (string.IsNullOrWhiteSpace(metadata.FileID)) throw new ArgumentNullException("metadata.FileID");
			Helpers.CheckFileRelativePath(metadata.FilePath, "metadata.FilePath");
			if (string.IsNullOrWhiteSpace(metadata.Creator)) throw new ArgumentNullException("metadata.Creator");
			// Length >= 0 says a file exists, so content is required; a negative Length with no
			// content means no file is expected.
			if (content == null && metadata.Length >= 0) throw new ArgumentNullException("content", "Content is required if metadata.Length >= 0");
			if (content != null && !content.CanRead) throw new ArgumentException("The stream is not readable", "content");

			// Check tenant and get necessary paths
			string dbName = GetDbName(tenant);
			CheckDirName(ref dbName, "tenant.dbName");
			string fileDir = System.IO.Path.GetDirectoryName(metadata.FilePath);
			// GetDirectoryName of "a/b.txt" is "a". For "b.txt" it is empty, so only the
			// repository folder is created.
			Directory.CreateDirectory(System.IO.Path.Combine(_warehouseRoot, dbName, metadata.Repository, fileDir));
			string fullFilePath = System.IO.Path.Combine(_warehouseRoot, dbName, metadata.Repository, metadata.FilePath);

			// Restoring the file.
			if (content != null)
			{
				// 1. If the content stream is available then overwrite the content of the file and update any metadata
				//    based on actual file content and system info.
				//    Note: The metadata.Length may have been negative, if such is not an error.
				string sha256;
				using (FileStream fs = new FileStream(fullFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024))
				using (var sha = SHA256.Create())
				using (CryptoStream cs = new CryptoStream(fs, sha, CryptoStreamMode.Write))
				{
					content.CopyTo(cs);
					cs.FlushFinalBlock();
					sha256 = Helpers.ToHexString(sha.Hash);
				}
				FileInfo fi = new FileInfo(fullFilePath);
				// The file times are set after the streams close, so closing does not overwrite
				// them.
				fi.LastWriteTime = metadata.Modified;
				fi.CreationTime = metadata.Created;
				metadata.Sha256 = sha256;
				metadata.Length = fi.Length;
			}
			else if (File.Exists(fullFilePath))
			{
				// 2. If content is not available but the target file exists, check the hash and compare.
				//    Update dates if needed.
				if (!string.Equals(GetFileHash(fullFilePath), metadata.Sha256, StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException(
						string.Format("Content of the file ID='{0}' repository='{1}' path='{2}' already exists with different SHA256 hash.",
							metadata.FileID, metadata.Repository, metadata.FilePath));
				FileInfo fi = new FileInfo(fullFilePath);
				fi.LastWriteTime = metadata.Modified;
				fi.CreationTime = metadata.Created;
				metadata.Length = fi.Length;
			}
			else
			{
				// 3. The content stream is not available and the target file does not exists.
				//    Preserve the metadata.Length as negative.
				metadata.Length = -1;
			}
			// The thumbnail is always cleared on restore.
			metadata.Thumbnail = null;

			// Add or overwrite the database metadata
			var key = new FileIdentifier(metadata.Repository, metadata.FileID);
			var db = _databases[dbName];
			// The lookup and the insert or replace happen under one lock, so two restores of the
			// same key cannot both append.
			lock (db.Metadata.SyncRoot)
			{
				int index = db.Metadata.FindIndex(key);
				if (index >= 0)
				{
					db.Metadata[index] = metadata;
				}
				else
				{
					db.Metadata.Add(metadata);
				}
			}
		}

        /// <summary>
        /// Copies the matching rows under the lock, then refreshes Length from disk on the copies
        /// outside it. The stored rows are never handed out.
        /// </summary>
        public FileMetadata[] ListFileMetadata(Tenant tenant, MetadataFilter filter, int thumbnailSize, Object state)
        {
			CheckTenant(tenant);
			if (filter == null) throw new ArgumentNullException("filter");

            List<FileMetadata> result = new List<FileMetadata>();

			string dbName = GetDbName(tenant);
			var db = _databases[dbName];
			lock (db.Metadata.SyncRoot)
			{
				for (int i = 0; i < db.Metadata.Count; ++i)
				{
					FileMetadata m = db.Metadata[i];
					if (ConformsFilter(m, filter))
						result.Add(m.Clone(false));
				}
			}
			UpdateFileLengths(dbName, result);

			return result.ToArray();
        }

		/// <summary>
		/// Lists every match, records the total, sorts with tie-breaking keys, and returns the
		/// requested window. totalLength is the count before paging.
		/// </summary>
		public FileMetadata[] ListFileMetadataPaged(Tenant tenant, MetadataFilter filter, SortDescriptor[] order, int offset, int length, out int totalLength, int thumbnailSize, object state)
		{
			CheckTenant(tenant);
			if (filter == null) throw new ArgumentNullException("filter");
			if (order == null) throw new ArgumentNullException("order");
			if (Array.Exists(order, D => D == null)) throw new ArgumentException("order contains null item");
			if (offset < 0) throw new ArgumentOutOfRangeException("offset", offset, "offset must be >= 0");
			if (length < 0) throw new ArgumentOutOfRangeException("length", length, "length must be >= 0");

			var all = ListFileMetadata(tenant, filter, thumbnailSize, state);
			totalLength = all.Length;
			// A zero length, or an offset at or past the end, returns an empty array with
			// totalLength still set.
			if (length < 1 || offset >= all.Length)
			{
				return new FileMetadata[0];
			}

			// Set order to Repository, FileID if they are not set
			// Needed to provide stable paging.
			// The items would jump round between pages with unstable order.
			bool hasRepo = Array.Exists(order, S => String.Equals(S.PropertyName, "Repository", StringComparison.OrdinalIgnoreCase)),
				hasFileID = Array.Exists(order, S => String.Equals(S.PropertyName, "FileID", StringComparison.OrdinalIgnoreCase));
			if (!hasRepo || !hasFileID)
			{
				// Added keys take the direction of the last given descriptor, or ascending when
				// none is given. For example, [FileDate desc] becomes [FileDate desc, Repository
				// desc, FileID desc].
				ListSortDirection dir = order.Length <= 0 ? ListSortDirection.Ascending : order[order.Length - 1].Direction;
				int newOrderLength = order.Length;
				if (!hasRepo) ++newOrderLength;
				if (!hasFileID) ++newOrderLength;
				SortDescriptor[] newOrder = new SortDescriptor[newOrderLength];
				Array.Copy(order, newOrder, order.Length);
				// newOrderLength is reused here as the write position for the added keys.
				newOrderLength = order.Length;
				if (!hasRepo)
					newOrder[newOrderLength++] = new SortDescriptor("Repository", dir);
				if (!hasFileID)
					newOrder[newOrderLength++] = new SortDescriptor("FileID", dir);
				order = newOrder;
			}
			if (order.Length < 1) order = new[]
								{
									new SortDescriptor("FileID", ListSortDirection.Ascending),
								};

			var props = new PropertyInfo[order.Length];
			for (int i = 0; i < props.Length; ++i)
			{
				// Property names are resolved by reflection against FileMetadata. An unknown name
				// throws ArgumentException before any sorting.
				PropertyInfo prop = typeof(FileMetadata).GetProperty(order[i].PropertyName);
				if (prop == null) throw new ArgumentException(string.Format("Unknown property '{0}' used in sort descriptor.", order[i].PropertyName), "order");
				props[i] = prop;
			}
			// Compares by each descriptor in turn and returns the first non-zero result.
			// Array.Sort is not stable, hence the added Repository and FileID keys.
			Array.Sort(all, (x, y) =>
			{
				for (int i = 0; i < props.Length; ++i)
				{
					PropertyInfo prop = props[i];
					int c = Compare(prop.GetValue(x, null), prop.GetValue(y, null), order[i].Direction);
					if (c != 0) return c;
				}
				return 0;
			});
			// For example, 25 items with offset 20 and length 10 give 5 items.
			int count = Math.Min(length, all.Length - offset);
			var result = new FileMetadata[count];
			Array.Copy(all, offset, result, 0, count);
			return result;
		}

        /// <summary>
        /// Result order follows identifiers; unknown IDs are skipped, and a repeated ID gives a
        /// repeated copy.
        /// </summary>
        public FileMetadata[] ListFileMetadata(Tenant tenant, FileIdentifier[] identifiers, int thumbnailSize, Object state)
        {
			CheckTenant(tenant);
			if (identifiers == null) throw new ArgumentNullException("identifiers");

			var list = new List<FileMetadata>();
			string dbName = GetDbName(tenant);
			var db = _databases[dbName];
			lock (db.Metadata.SyncRoot)
			{
				foreach (FileIdentifier key in identifiers)
				{
					var metadata = db.Metadata.Find(key);
					if (metadata == null)
						continue;
					list.Add(metadata.Clone(false));
				}
			}
			UpdateFileLengths(dbName, list);
			return list.ToArray();
		}

        public void SaveThumbnail(Tenant tenant, FileIdentifier file, FileThumbnail thumbnail, Object state)
        {
			CheckTenant(tenant);
            if (file == null) throw new ArgumentNullException("file");
            if (thumbnail == null) throw new ArgumentNullException("thumbnail");
        }

		/// <summary>
		/// Adds the stored log records themselves to the result, not copies of them.
		/// </summary>
		public LogRecord[] GetLogRecords(Tenant tenant, LogFilter filter, Object state)
		{
			CheckTenant(tenant);
			if (filter == null) throw new ArgumentNullException("filter");

			var result = new List<LogRecord>();

			string dbName = GetDbName(tenant);
			var db = _databases[dbName];
			lock (db.Log.SyncRoot)
			{
				for (int i = 0; i < db.Log.Count; ++i)
				{
					LogRecord rec = db.Log[i];
					if (ConformsFilter(rec, filter))
						result.Add(rec);
				}
			}
			return result.ToArray();
		}

		#region Private helpers

		/// <summary>
		/// Both the AIS type and the URL prefix are compared ignoring case.
		/// </summary>
		private static void CheckTenant(Tenant tenant)
		{
			if (tenant == null) throw new ArgumentNullException("tenant");
			if (!string.Equals(tenant.AisType, AISTYPE, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(string.Format("Unknown AIS type '{0}'.", tenant.AisType), "tenant");
			if (!tenant.AisUrl.StartsWith(AISURL_START, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(string.Format("Unknown AIS URL '{0}'. AIS URL for AisType {1} must start with '{2}'.", tenant.AisUrl, AISTYPE, AISURL_START), "tenant");
		}

		/// <summary>
		/// Trims the value and writes it back through ref, so "  Demo " becomes "Demo". It rejects
		/// blanks, any invalid file-name character (path separators included), '.' and '%'.
		/// </summary>
		private static void CheckDirName(ref string value, string argName)
		{
			if (value == null || (value = value.Trim()) == string.Empty) throw new ArgumentNullException(argName);
			if (value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException(string.Format("Argument '{0}' contains an invalid character. Argument value is '{1}'.", argName, value), argName);
			if (value.IndexOfAny(new[] { '.', '%' }) >= 0) throw new ArgumentException(string.Format("Argument '{0}' contains an invalid character. Argument value is '{1}'.", argName, value), argName);
		}

		/// <summary>
		/// Rejects blank, rooted and invalid paths, any "..", and any '%'. The name part must be
		/// non-empty and valid. For example, "docs/a.txt" passes, while "../a.txt" and "a..b.txt"
		/// fail.
		/// </summary>
		private static void CheckFileRelativePath(string relPath, string argName)
		{
			if (relPath == null || (relPath = relPath.Trim()) == string.Empty) throw new ArgumentException(string.Format("Argument '{0}' is empty.", argName), argName);
			if (System.IO.Path.IsPathRooted(relPath)) throw new ArgumentException(string.Format("Argument '{0}' is rooted. Argument value is '{1}'.", argName, relPath), argName);
			if (relPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0) throw new ArgumentException(string.Format("Argument '{0}' contains an invalid character for paths. Argument value is '{1}'.", argName, relPath), argName);
			if (relPath.Contains("..")) throw new ArgumentException(string.Format("Argument '{0}' contains two dots, which is not allowed. Argument value is '{1}'.", argName, relPath), argName);
			if (relPath.Contains("%")) throw new ArgumentException(string.Format("Argument '{0}' contains '%', which is not allowed. Argument value is '{1}'.", argName, relPath), argName);
			string dir = System.IO.Path.GetDirectoryName(relPath);
			string fileName = System.IO.Path.GetFileName(relPath);
			if (String.IsNullOrEmpty(fileName)) throw new ArgumentException(string.Format("Argument '{0}' does not contain valid file name part. Argument value is '{1}'.", argName, relPath), argName);
			if (fileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) throw new ArgumentException(string.Format("File name part of argument '{0}' contains an invalid character for file name. Argument value is '{1}'.", argName, relPath), argName);
		}

		/// <summary>
		/// Validates a copy of Repository, so the trimmed value is discarded and lookups use the
		/// identifier as given.
		/// </summary>
		private void CheckFileIdentifier(FileIdentifier file)
		{
			if (file == null) throw new ArgumentNullException("file");
			string repo = file.Repository;
			CheckDirName(ref repo, "file.Repository");
			if (string.IsNullOrWhiteSpace(file.FileID)) throw new ArgumentNullException("file.FileID");
		}

		/// <summary>
		/// A trailing '/' leaves an empty name, which CheckDirName rejects with
		/// ArgumentNullException.
		/// </summary>
		private static string GetDbName(Tenant tenant)
		{
			// AIS URL is like "sample://localhost/Demo"
			int index = tenant.AisUrl.LastIndexOf('/');
			string s = tenant.AisUrl.Substring(index + 1);
			CheckDirName(ref s, "tenant.dbName");
			return s;
		}

		/// <summary>
		/// Every criterion that is set must match; null or empty criteria are ignored. Ranges are
		/// half-open, From inclusive and To exclusive, so a ModifiedTo at midnight excludes
		/// midnight itself. A row with no FileDate or SignatureExpiration fails whenever a bound on
		/// that field is set. Length bounds are inclusive at both ends.
		/// </summary>
		private static bool ConformsFilter(FileMetadata rec, MetadataFilter filter)
		{
			if (rec == null) throw new ArgumentNullException("rec");
			if (filter == null) throw new ArgumentNullException("filter");

			StringComparer comp = StringComparer.OrdinalIgnoreCase;

			if (!String.IsNullOrEmpty(filter.Repository) && !comp.Equals(filter.Repository, rec.Repository))
				return false;
			if (!String.IsNullOrEmpty(filter.FileID) && !comp.Equals(filter.FileID, rec.FileID))
				return false;
			if (filter.FileDateFrom != null && rec.FileDate == null)
				return false;
			if (filter.FileDateFrom != null && rec.FileDate.Value < filter.FileDateFrom.Value)
				return false;
			if (filter.FileDateTo != null && rec.FileDate == null)
				return false;
			if (filter.FileDateTo != null && rec.FileDate.Value >= filter.FileDateTo.Value)
				return false;
			if (!String.IsNullOrEmpty(filter.PatientID) && !comp.Equals(filter.PatientID, rec.PatientID))
				return false;
			if (!String.IsNullOrEmpty(filter.VisitID) && !comp.Equals(filter.VisitID, rec.VisitID))
				return false;
			if (filter.ModifiedFrom != null && rec.Modified < filter.ModifiedFrom.Value)
				return false;
			if (filter.ModifiedTo != null && rec.Modified >= filter.ModifiedTo.Value)
				return false;
			if (filter.CreatedFrom != null && rec.Created < filter.CreatedFrom.Value)
				return false;
			if (filter.CreatedTo != null && rec.Created >= filter.CreatedTo.Value)
				return false;
			if (!String.IsNullOrEmpty(filter.Creator) && !comp.Equals(filter.Creator, rec.Creator))
				return false;
			if (!String.IsNullOrEmpty(filter.SignatureCertificateThumbprint) && !comp.Equals(filter.SignatureCertificateThumbprint, rec.SignatureCertificateThumbprint))
				return false;
			if (filter.SignatureExpirationFrom != null && rec.SignatureExpiration == null)
				return false;
			if (filter.SignatureExpirationFrom != null && rec.SignatureExpiration.Value < filter.SignatureExpirationFrom.Value)
				return false;
			if (filter.SignatureExpirationTo != null && rec.SignatureExpiration == null)
				return false;
			if (filter.SignatureExpirationTo != null && rec.SignatureExpiration.Value >= filter.SignatureExpirationTo.Value)
				return false;
			if (filter.SignatureStateInclude != null)
			{
				FileSignatureStateInclude m = filter.SignatureStateInclude.Value;
				FileSignatureStateInclude all = FileSignatureStateInclude.Unknown | FileSignatureStateInclude.NotSigned | FileSignatureStateInclude.SignedWithoutTimestamp | FileSignatureStateInclude.SignedWithTimestamp | FileSignatureStateInclude.Unrecognized;
				// Mask bits outside the five known flags throw InvalidEnumArgumentException. A
				// null SignatureState is matched against the Unknown flag.
				if (((int)m & ~(int)all) != 0) throw new InvalidEnumArgumentException("SignatureStateInclude", (int)filter.SignatureStateInclude, typeof(FileSignatureStateInclude));
				if (rec.SignatureState == null && (m & FileSignatureStateInclude.Unknown) == 0) return false;
				if (rec.SignatureState == FileSignatureState.NotSigned && (m & FileSignatureStateInclude.NotSigned) == 0) return false;
				if (rec.SignatureState == FileSignatureState.SignedWithoutTimestamp && (m & FileSignatureStateInclude.SignedWithoutTimestamp) == 0) return false;
				if (rec.SignatureState == FileSignatureState.SignedWithTimestamp && (m & FileSignatureStateInclude.SignedWithTimestamp) == 0) return false;
				if (rec.SignatureState == FileSignatureState.Unrecognized && (m & FileSignatureStateInclude.Unrecognized) == 0) return false;
			}
			if (filter.LengthFrom != null)
			{
				if (rec.Length < filter.LengthFrom.Value) return false;
			}
			if (filter.LengthTo != null)
			{
				if (rec.Length > filter.LengthTo.Value) return false;
			}

			return true;
		}

		/// <summary>
		/// Same rules as the metadata filter: time ranges are half-open and text fields match
		/// ignoring case. A null Operations accepts any operation, while an empty array accepts
		/// none.
		/// </summary>
		private static bool ConformsFilter(LogRecord rec, LogFilter filter)
		{
			if (rec == null) throw new ArgumentNullException("rec");
			if (filter == null) throw new ArgumentNullException("filter");

			StringComparer comp = StringComparer.OrdinalIgnoreCase;

			if (filter.TimeFrom != null)
			{
				if (rec.Time < filter.TimeFrom.Value) return false;
			}
			if (filter.TimeTo != null)
			{
				if (rec.Time >= filter.TimeTo.Value) return false;
			}
			if (!String.IsNullOrEmpty(filter.ClientMachineName) && !comp.Equals(filter.ClientMachineName, rec.ClientMachineName))
				return false;
			if (!String.IsNullOrEmpty(filter.AuthUserName) && !comp.Equals(filter.AuthUserName, rec.AuthUserName))
				return false;
			if (filter.Operations != null && !Array.Exists(filter.Operations, OP => OP == rec.Operation))
				return false;
			if (!String.IsNullOrEmpty(filter.Repository) && !comp.Equals(filter.Repository, rec.Repository))
				return false;
			if (!String.IsNullOrEmpty(filter.FileID) && !comp.Equals(filter.FileID, rec.FileID))
				return false;
			if (!String.IsNullOrEmpty(filter.PatientID) && !comp.Equals(filter.PatientID, rec.PatientID))
				return false;
			if (!String.IsNullOrEmpty(filter.VisitID) && !comp.Equals(filter.VisitID, rec.VisitID))
				return false;
			return true;
		}

		/// <summary>
		/// Sets Length to the size on disk, or to -1 when the file is missing.
		/// </summary>
		private static void UpdateFileLength(string dbName, FileMetadata mtd)
		{
			string path = System.IO.Path.Combine(_warehouseRoot, dbName, mtd.Repository, mtd.FilePath);
			if (File.Exists(path))
				mtd.Length = new FileInfo(path).Length;
			else
				mtd.Length = -1;
		}

		private static void UpdateFileLengths(string dbName, IEnumerable<FileMetadata> list)
		{
			foreach (FileMetadata mtd in list)
			{
				UpdateFileLength(dbName, mtd);
			}
		}

		/// <summary>
		/// Hashes the whole file and formats it with Helpers.ToHexString, the same formatting used
		/// when Sha256 is stored.
		/// </summary>
		private static string GetFileHash(string filePath)
		{
			byte[] sha256;
			using (var sha = SHA256.Create())
			using (var fs = File.OpenRead(filePath))
			{
				sha256 = sha.ComputeHash(fs);
			}
			return Helpers.ToHexString(sha256);
		}

		/// <summary>
		/// Null and DBNull sort before any value, and two nulls are equal. Non-null values use
		/// IComparable, or else their ToString text. Descending negates the result, so null against
		/// 5 gives -1 ascending and 1 descending.
		/// </summary>
		private static int Compare(Object a, Object b, ListSortDirection direction)
		{
			int c;
			if (a == null || a is System.DBNull)
				c = (b == null || b is System.DBNull) ? 0 : -1;
			else
				if (b == null || b is System.DBNull)
				c = 1;
			else
			{
				IComparable aComp = a as IComparable;
				if (aComp != null)
					c = aComp.CompareTo(b);
				else
					c = a.ToString().CompareTo(b.ToString());
			}
			return direction == ListSortDirection.Descending ? -c : c;
		}
		#endregion
	}
}
