/*
 * Implements IWarehouse over Firebird databases that have one supported repository. File metadata
 * lives in the EDOKUMENT table and file bytes are handled only through database functions such as
 * A_FileSave, A_FileLoad and A_FileRename. Each public operation checks its tenant, repository and
 * metadata, then opens an ATransaction, which may borrow the caller's transaction passed as state.
 * It does its reads and writes and commits at the end. Any exception before the commit leaves an
 * owned transaction to roll back on disposal. Content replacement writes a temporary file first
 * and renames it into place after the metadata row is written.
 */
using VALVIVEX.Tools;
using valvivex.lib;
using valvivex.servercore;
using ERepositoryMedicusPersistor.Properties;
using ERepositoryServer;
using ERepositoryServer.Persistence;
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ERepositoryMedicusPersistor
{
	public partial class Persistor : IWarehouse
	{
		/// <summary>
		/// Matched case-insensitively against each configured AIS entry's type, and used as the
		/// AisType of every Tenant returned.
		/// </summary>
		private const string MEDICUS_AIS_TYPE = "MEDICUS";

		internal const string EPARAFA_WAREHOUSE_DIR = "eParafa";

		/// <summary>
		/// Visit IDs have the form type-record, for example DEK-123. This matches the VISITID
		/// column built as TYP || '-' || IDREC in the select.
		/// </summary>
		internal const char VISIT_ID_SEPARATOR = '-';

		internal const string FB_USERNAME = "MEDISR";

		internal const string FB_PASSWORD = "<FIREBIRD_PASSWORD>";

		/// <summary>
		/// A derived table over EDOKUMENT that renames columns to FileMetadata property names, so
		/// WHERE and ORDER BY clauses added after the closing parenthesis can use those names.
		/// SHA256, thumbprint and thumbnail are constant NULL, and LENGTH is computed per row by
		/// A_FileSize. The list and load methods repeat this same text inline, so a column change
		/// has to be made in each copy.
		/// </summary>
		private const string BASE_SELECT_EPARAFA = "\r\nSELECT * FROM\r\n(\r\n  SELECT CAST('eParafa' AS VARCHAR(20)) AS REPOSITORY,\r\n         ED.ID AS FILEID,\r\n         ED.CAS as FILEDATE,\r\n         ED.IDPAC as PATIENTID,\r\n         ED.TYP,\r\n         ED.IDREC,\r\n         ED.TYP || '-' || ED.IDREC as VISITID,\r\n         ED.CAS as CREATED,\r\n         coalesce(ED.MODIFIED, ED.CAS) as MODIFIED,\r\n         UZI.ZKRATKA as CREATOR,\r\n         ED.FILENAME,\r\n         ED.PATH,\r\n         trim(coalesce(ED.PATH, '') || ED.FILENAME) as FILEPATH,\r\n         ED.SIGNATURE_INFO,\r\n         ED.TSA_INFO,\r\n         NULL as SHA256,\r\n         NULL as SIGNATURECERTIFICATETHUMBPRINT,\r\n         ED.VALID_TO as SIGNATUREEXPIRATION,\r\n         ED.STATE AS SIGNATURESTATE,\r\n         --OCTET_LENGTH(A_FileLoad(ED.PATH, ED.FILENAME)) as \"LENGTH\",\r\n         A_FileSize(ED.PATH, ED.FILENAME) as \"LENGTH\",\r\n         NULL as THUMBNAIL,\r\n         NULL as LONGTS\r\n  FROM EDOKUMENT ED\r\n       LEFT JOIN KAR on ED.IDPAC = KAR.IDPAC\r\n       LEFT JOIN UZIVATEL UZI on ED.IDUZI = UZI.IDUZI\r\n)\r\n";

		/// <summary>
		/// Builds tenants from the configured AIS list. It keeps entries of this AIS type and
		/// normalizes each URL. Each distinct URL is probed with a non-pooled connection. Only
		/// databases that open and pass IsCurrentDbMedicusDatabase are returned.
		/// </summary>
		public Tenant[] GetTenants(object state)
		{
			string aisUrl = null;
			List<string> list = new List<string>();
			foreach (DatabaseAisInfo databaseAisInfo in AisSubscribers.GetAisList(new ValvivexContainer().Resolve<IValvivexServerConfig2>()).ToArray())
			{
				if (!MEDICUS_AIS_TYPE.Equals(databaseAisInfo.AisType, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				try
				{
					// When reading AisUrl throws UriFormatException, the raw text is taken from
					// aisDb/aisUrl in the entry's XML document. Entries with neither form are
					// skipped.
					aisUrl = databaseAisInfo.AisUrl.OriginalString.Trim().ToUpper();
				}
				catch (UriFormatException)
				{
					if (databaseAisInfo.Doc == null)
					{
						continue;
					}
					XmlNode xmlNode = databaseAisInfo.Doc.SelectSingleNode("aisDb/aisUrl");
					if (xmlNode == null)
					{
						continue;
					}
					aisUrl = xmlNode.InnerText.Trim().ToUpper();
				}
				string prefix = "FIREBIRD://";
				if (aisUrl.StartsWith(prefix))
				{
					aisUrl = aisUrl.Substring(prefix.Length).Trim();
				}
				// Because URLs are normalized first, a database configured twice produces one
				// tenant.
				if (string.IsNullOrWhiteSpace(aisUrl) || list.Contains(aisUrl))
				{
					continue;
				}
				using (FbConnection fbConnection = CreateConnection(aisUrl, pooling: false))
				{
					try
					{
						fbConnection.Open();
					}
					catch (FbException ex)
					{
						// An unreachable database is traced and skipped, so it does not stop
						// discovery of the rest.
						Trace.WriteLine("Cannot open Firebird connection '" + aisUrl + "'.");
						Trace.WriteLine(ex.ToString());
						continue;
					}
					if (IsCurrentDbMedicusDatabase(fbConnection))
					{
						list.Add(aisUrl);
					}
				}
			}
			return list.ConvertAll((string U) => new Tenant(MEDICUS_AIS_TYPE, U)).ToArray();
		}

		/// <summary>
		/// Runs the same checks AddFile makes before writing, but writes nothing. The visit must
		/// exist, and a non-blank PatientID must exist in KAR. Without a file name the check stops
		/// there, because AddFile will generate a unique name. The transaction is never committed,
		/// so an owned one is rolled back on disposal.
		/// </summary>
		public void CheckNewFileMetadata(Tenant tenant, string repository, FileNewMetadata metadata, object state)
		{
			CheckTenant(tenant);
			CheckRepository(ref repository, "repository");
			CheckMetadata(repository, metadata);
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				if (IsEParafaRepository(repository))
				{
					if (!ExistsVisit(aTransaction, metadata.VisitID))
					{
						throw new ArgumentException("Visit ID '" + metadata.VisitID + "' does not exist in the database.", "metadata");
					}
					if (!string.IsNullOrWhiteSpace(metadata.PatientID) && !ExistsPatient(aTransaction, metadata.PatientID))
					{
						throw new ArgumentException("Patient ID '" + metadata.PatientID + "' does not exist in the database.", "metadata");
					}
					if (string.IsNullOrWhiteSpace(metadata.FileName))
					{
						return;
					}
					// The path is the repository, then the directory, then the file name with the
					// extension. For example, directory dir, name scan and extension pdf give
					// R\dir\scan.pdf. A blank directory becomes the current date as yyyyMMdd.
					string filePath = Path.Combine(repository, GetEParafaFileContentPath(metadata.DirectoryName, metadata.FileName, metadata.FileExtension));
					if (FileExists(aTransaction, filePath))
					{
						throw new FileExistsException("File '" + filePath + "' already exists on disk.");
					}
					return;
				}
				throw GetInvalidRepositoryException(repository, "repository");
			}
		}

		/// <summary>
		/// Order of work: choose the file name, take a new ID from the GEN_EDOKUMENT_ID generator,
		/// write the content, insert the EDOKUMENT row, then commit. If the name has to be
		/// generated, the random number that makes it unique is also stored in the RANDOM column.
		/// </summary>
		public FileIdentifier AddFile(Tenant tenant, string repository, FileNewMetadata metadata, Stream content, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			CheckRepository(ref repository, "repository");
			CheckMetadata(repository, metadata);
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				string fileName = metadata.FileName;
				int id;
				// CheckMetadata has already rejected a non-blank, non-numeric PatientID, so only a
				// blank value reaches this point as null.
				int? patientId = (int.TryParse(metadata.PatientID, out id) ? new int?(id) : ((int?)null));
				int? randomId = null;
				if (string.IsNullOrWhiteSpace(fileName))
				{
					ParseVisitId(metadata.VisitID, out var type, out var _);
					fileName = GetNewFilename(aTransaction, type, patientId, out randomId);
				}
				// The ID is taken before the insert so the returned FileIdentifier and
				// EDOKUMENT.ID carry the same value.
				long newGeneratorId = GetNewGeneratorId(aTransaction, "GEN_EDOKUMENT_ID");
				FileIdentifier result = new FileIdentifier(repository, newGeneratorId.ToString());
				if (IsEParafaRepository(repository))
				{
					if (!ExistsVisit(aTransaction, metadata.VisitID))
					{
						throw new ArgumentException("Visit ID '" + metadata.VisitID + "' does not exist in the database.", "metadata");
					}
					string filePath = Path.Combine(repository, GetEParafaFileContentPath(metadata.DirectoryName, fileName, metadata.FileExtension));
					// The computed hash and length are not stored by this method.
					SaveFileContent(aTransaction, filePath, content, out var sha, out var length);
					AddMetadataEParafa(aTransaction, newGeneratorId, metadata.VisitID, patientId, randomId, filePath, metadata.Creator, metadata.SignatureExpiration, metadata.SignatureState, metadata.Tag);
				}
				else
				{
					throw GetInvalidRepositoryException(repository, "repository");
				}
				aTransaction.Commit();
				return result;
			}
		}

		/// <summary>
		/// Shared by UpdateFileContent and UpdateFileMetadata; at least one of metadata and content
		/// must be given. The row is loaded first, and FileNotFoundException is thrown when it is
		/// missing. Metadata updates only the signature columns. Content goes to a temporary file
		/// beside the old one, the row's attributes are updated, the old file is deleted and the
		/// temporary file is renamed onto the original path.
		/// </summary>
		public void UpdateFile(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, Stream content, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			if (metadata == null && content == null)
			{
				throw new ArgumentNullException("Both metadata and content are null.");
			}
			string repository = file.Repository;
			CheckRepository(ref repository, "file");
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				FileMetadata fileMetadata = LoadFileMetadata(aTransaction, file) ?? throw new FileNotFoundException(string.Format(Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, repository));
				// CreateMetadata strips the repository segment from FilePath, so it is added back
				// here to get the stored path.
				string contentPath = Path.Combine(repository, fileMetadata.FilePath);
				if (metadata != null && IsEParafaRepository(repository))
				{
					ParseFileId(file.FileID, out var id);
					string sql = "update EDOKUMENT set VALID_TO = @VALID_TO, STATE = @STATE, SIGNATURE_INFO = @SIGNATURE_INFO, TSA_INFO = @TSA_INFO where ID = @ID";
					using (FbCommand fbCommand = aTransaction.CreateCommand(sql))
					{
						fbCommand.Parameters.AddWithValue("@ID", id);
						fbCommand.Parameters.Add("@VALID_TO", FbDbType.TimeStamp).Value = DbValue(metadata.SignatureExpiration);
						AddSignatureStateParams(aTransaction, fbCommand.Parameters, metadata.SignatureState, metadata.Tag);
						// Zero affected rows means the row vanished after it was loaded, and that
						// is reported as not found.
						if (fbCommand.ExecuteNonQuery() < 1)
						{
							throw new FileNotFoundException(string.Format(Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, repository));
						}
					}
				}
				if (content != null)
				{
					// GetRandomFileName returns a name like ab12cd34.xyz. With the dot removed,
					// the temporary file becomes _tmp_ab12cd34xyz_scan.pdf in the same directory
					// as the target.
					string tempName = "_tmp_" + Path.GetRandomFileName().Replace(".", "") + "_" + Path.GetFileName(contentPath);
					string tempPath = Path.Combine(Path.GetDirectoryName(contentPath), tempName);
					SaveFileContent(aTransaction, tempPath, content, out var sha, out var length);
					// MODIFIED takes the client's local time. For a content-only call metadata is
					// null, so VALID_TO, STATE, SIGNATURE_INFO and TSA_INFO are all written as
					// NULL.
					UpdateFileAttributes(aTransaction, file, DateTime.Now, sha, length, metadata?.SignatureCertificateThumbprint, metadata?.SignatureExpiration, metadata?.SignatureState, metadata?.Tag);
					try
					{
						// FileDelete's return value is not checked. Only a failed rename raises an
						// error here.
						FileDelete(aTransaction, contentPath);
						if (!FileMove(aTransaction, tempPath, contentPath))
						{
							throw new IOException("Could not move file '" + tempPath + "' to '" + contentPath + "'.");
						}
					}
					catch
					{
						// Cleanup removes the temporary copy only when a file still exists at the
						// target path. Errors during cleanup are traced, and the original
						// exception is rethrown.
						try
						{
							if (FileExists(aTransaction, contentPath))
							{
								FileDelete(aTransaction, tempPath);
							}
						}
						catch (Exception ex2)
						{
							Trace.WriteLine(ex2.ToString());
						}
						throw;
					}
				}
				aTransaction.Commit();
			}
		}

		public void UpdateFileContent(Tenant tenant, FileIdentifier file, Stream content, LogInfo logInfo, object state)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			if (content == null)
			{
				throw new ArgumentNullException("content");
			}
			// No metadata is passed, so this goes down the content-only path of UpdateFile.
			UpdateFile(tenant, file, null, content, logInfo, state);
		}

		public void UpdateFileMetadata(Tenant tenant, FileIdentifier file, FileUpdateMetadata metadata, object state)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			// No content is passed, so only the EDOKUMENT signature columns change; logInfo is not
			// used on this path.
			UpdateFile(tenant, file, metadata, null, null, state);
		}

		/// <summary>
		/// Returns null when the file ID is not found or its size is unknown (Length -1). Otherwise
		/// the returned stream owns the transaction, command and reader. The finally block disposes
		/// them only when no stream was built. The caller must dispose the stream.
		/// </summary>
		public Stream LoadFileContent(Tenant tenant, FileIdentifier file, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			Stream result = null;
			ATransaction aTransaction = null;
			FbCommand cmd = null;
			FbDataReader reader = null;
			try
			{
				aTransaction = new ATransaction(tenant.AisUrl, state);
				if (logInfo != null)
				{
					// int.Parse throws FormatException on a non-numeric FileID before any lookup.
					// The read-log row inserted here only becomes permanent through the commit
					// below.
					LogOperation(aTransaction, file.Repository, int.Parse(file.FileID), OperationType.Read, logInfo, null);
				}
				FileMetadata fileMetadata = LoadFileMetadata(aTransaction, file);
				if (fileMetadata != null && fileMetadata.Length >= 0)
				{
					string path = Path.Combine(fileMetadata.Repository, fileMetadata.FilePath);
					string commandText = "select A_FILELOAD(@PATH, @FILENAME) as \"DATA\" from RDB$DATABASE";
					cmd = aTransaction.CreateCommand(commandText);
					cmd.Parameters.Add("@PATH", FbDbType.VarChar).Value = Path.GetDirectoryName(path);
					cmd.Parameters.Add("@FILENAME", FbDbType.VarChar).Value = Path.GetFileName(path);
					reader = cmd.ExecuteReader();
					// Reading to the end commits the transaction, which keeps the log row.
					// Disposing the stream before the end disposes an unfinished owned
					// transaction, which rolls that row back.
					result = new FbDataReaderStreamWrapper(reader, fileMetadata.Length, aTransaction.Commit, delegate
					{
						reader.Close();
						cmd.Dispose();
						aTransaction.Dispose();
					});
				}
			}
			finally
			{
				if (result == null)
				{
					if (reader != null)
					{
						reader.Dispose();
					}
					if (cmd != null)
					{
						cmd.Dispose();
					}
					aTransaction?.Dispose();
				}
			}
			return result;
		}

		/// <summary>
		/// Returns false when no row has this ID; the transaction still commits. When the row
		/// exists, it is deleted and then the file; the result is true whatever FileDelete returns.
		/// </summary>
		public bool DeleteFile(Tenant tenant, FileIdentifier file, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			bool result = false;
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				FileMetadata fileMetadata = LoadFileMetadata(aTransaction, file);
				if (fileMetadata != null)
				{
					string filePath = Path.Combine(fileMetadata.Repository, fileMetadata.FilePath);
					ParseFileId(file.FileID, out var id);
					if (IsEParafaRepository(file.Repository))
					{
						string sql = "DELETE FROM EDOKUMENT WHERE ID = @ID";
						using (FbCommand fbCommand = aTransaction.CreateCommand(sql))
						{
							fbCommand.Parameters.AddWithValue("@ID", id);
							fbCommand.ExecuteNonQuery();
						}
						FileDelete(aTransaction, filePath);
						result = true;
					}
				}
				aTransaction.Commit();
			}
			return result;
		}

		/// <summary>
		/// Validates restore arguments without opening a transaction or touching the database. The
		/// Parse calls are made only for the format exceptions they throw; the parsed values are
		/// discarded.
		/// </summary>
		public void CheckRestoreFileMetadata(Tenant tenant, FileMetadata metadata, object state)
		{
			CheckTenant(tenant);
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			string repository = metadata.Repository;
			CheckRepository(ref repository, "metadata.Repository");
			if (string.IsNullOrWhiteSpace(metadata.FileID))
			{
				throw new ArgumentNullException("metadata.FileID");
			}
			if (!int.TryParse(metadata.FileID, out var id))
			{
				throw new ArgumentException("metadata.FileID '" + metadata.FileID + "' is not convertible to int.", "metadata.FileID");
			}
			Helpers.CheckFileRelativePath(metadata.FilePath, "metadata.FilePath");
			if (string.IsNullOrWhiteSpace(metadata.Creator))
			{
				throw new ArgumentNullException("metadata.Creator");
			}
			if (IsEParafaRepository(repository))
			{
				repository = "eParafa";
				if (string.IsNullOrWhiteSpace(metadata.VisitID))
				{
					throw new ArgumentException("Metadata should contain VisitID for '" + repository + "' repository.", "metadata.VisitID");
				}
				ParseVisitId(metadata.VisitID, out var _, out id);
				if (!string.IsNullOrWhiteSpace(metadata.PatientID))
				{
					ParsePatientId(metadata.PatientID, out id);
				}
			}
			else
			{
				throw GetInvalidRepositoryException(repository, "repository");
			}
		}

		/// <summary>
		/// Content may be omitted only when the declared Length is negative. If content is given,
		/// it is written to a temporary file and checked against any declared Length (when &gt;= 0)
		/// and Sha256 (when non-empty); metadata then takes the actual values. Without content, an
		/// existing file at the path is checked and kept; if there is none, Length becomes -1. The
		/// metadata row is upserted before the temporary file is moved into place, so a failed move
		/// leaves an owned transaction uncommitted.
		/// </summary>
		public void RestoreFile(Tenant tenant, FileMetadata metadata, Stream content, LogInfo logInfo, object state)
		{
			CheckTenant(tenant);
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (content == null && metadata.Length >= 0)
			{
				throw new ArgumentNullException("content", "Content is required if metadata.Length >= 0");
			}
			if (content != null && !content.CanRead)
			{
				throw new ArgumentException("The stream is not readable", "content");
			}
			string repository = metadata.Repository;
			CheckRepository(ref repository, "metadata.Repository");
			Helpers.CheckFileRelativePath(metadata.FilePath, "metadata.FilePath");
			ParseFileId(metadata.FileID, out var id);
			new FileIdentifier(repository, id.ToString());
			string path = Path.Combine(repository, metadata.FilePath);
			string fileName = "_tmp_" + Path.GetRandomFileName().Replace(".", "") + "_" + Path.GetFileName(path);
			string tempPath = Path.Combine(Path.GetDirectoryName(path), fileName);
			using (ATransaction t = new ATransaction(tenant.AisUrl, state))
			{
				if (content != null)
				{
					SaveFileContent(t, tempPath, content, out var sha, out var length);
					// For example, declared Length 1000 with 998 bytes written throws here, before
					// any metadata is written.
					if (metadata.Length >= 0 && metadata.Length != length)
					{
						throw new InvalidOperationException($"Invalid length of the file ID='{metadata.FileID}' repository='{repository}' path='{metadata.FilePath}'. Declared length: {metadata.Length}, content length: {length}.");
					}
					// The hex hashes are compared case-insensitively, so upper- and lower-case
					// digits are treated as equal.
					if (!string.IsNullOrEmpty(metadata.Sha256) && !string.Equals(sha, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidOperationException("Invalid SHA256 hash of the file ID='" + metadata.FileID + "' repository='" + repository + "' path='" + metadata.FilePath + "'. Declared hash: '" + metadata.Sha256 + "', content hash: '" + sha + "'.");
					}
					metadata.Length = length;
					metadata.Sha256 = sha;
				}
				else
				{
					if (FileExists(t, path))
					{
						GetFileHashAndLength(t, path, out var sha2, out var length2);
						if (metadata.Length >= 0 && metadata.Length != length2)
						{
							throw new InvalidOperationException("Content of the file ID='" + metadata.FileID + "' repository='" + repository + "' path='" + metadata.FilePath + "' already exists with different length.");
						}
						if (!string.IsNullOrEmpty(metadata.Sha256) && !string.Equals(sha2, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
						{
							throw new InvalidOperationException("Content of the file ID='" + metadata.FileID + "' repository='" + repository + "' path='" + metadata.FilePath + "' already exists with different SHA256 hash.");
						}
						metadata.Length = length2;
						metadata.Sha256 = sha2;
						// A null tempPath makes the move step below skip, because the existing
						// file is already the content.
						tempPath = null;
					}
					else
					{
						metadata.Length = -1L;
						tempPath = null;
					}
				}
				// Passes the metadata with the Length and Sha256 values set above.
				RestoreMetadata(t, metadata);
				if (!string.IsNullOrWhiteSpace(tempPath))
				{
					if (FileExists(t, path))
					{
						FileDelete(t, path);
					}
					if (!FileMove(t, tempPath, path))
					{
						throw new IOException("Could not move file '" + tempPath + "' to '" + path + "'.");
					}
				}
				t.Commit();
			}
		}

		/// <summary>
		/// The command is created with empty text first because CreateWhereClause adds parameters
		/// to that same command. The SQL text is assigned only after the clause is built.
		/// thumbnailSize is not used.
		/// </summary>
		public FileMetadata[] ListFileMetadata(Tenant tenant, MetadataFilter filter, int thumbnailSize, object state)
		{
			CheckTenant(tenant);
			List<FileMetadata> list = new List<FileMetadata>();
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				using (FbCommand fbCommand = aTransaction.CreateCommand(""))
				{
					string where = ((filter == null) ? string.Empty : CreateWhereClause(filter, fbCommand));
					string select = "\r\nSELECT * FROM\r\n(\r\n  SELECT CAST('eParafa' AS VARCHAR(20)) AS REPOSITORY,\r\n         ED.ID AS FILEID,\r\n         ED.CAS as FILEDATE,\r\n         ED.IDPAC as PATIENTID,\r\n         ED.TYP,\r\n         ED.IDREC,\r\n         ED.TYP || '-' || ED.IDREC as VISITID,\r\n         ED.CAS as CREATED,\r\n         coalesce(ED.MODIFIED, ED.CAS) as MODIFIED,\r\n         UZI.ZKRATKA as CREATOR,\r\n         ED.FILENAME,\r\n         ED.PATH,\r\n         trim(coalesce(ED.PATH, '') || ED.FILENAME) as FILEPATH,\r\n         ED.SIGNATURE_INFO,\r\n         ED.TSA_INFO,\r\n         NULL as SHA256,\r\n         NULL as SIGNATURECERTIFICATETHUMBPRINT,\r\n         ED.VALID_TO as SIGNATUREEXPIRATION,\r\n         ED.STATE AS SIGNATURESTATE,\r\n         --OCTET_LENGTH(A_FileLoad(ED.PATH, ED.FILENAME)) as \"LENGTH\",\r\n         A_FileSize(ED.PATH, ED.FILENAME) as \"LENGTH\",\r\n         NULL as THUMBNAIL,\r\n         NULL as LONGTS\r\n  FROM EDOKUMENT ED\r\n       LEFT JOIN KAR on ED.IDPAC = KAR.IDPAC\r\n       LEFT JOIN UZIVATEL UZI on ED.IDUZI = UZI.IDUZI\r\n)\r\n";
					if (!string.IsNullOrWhiteSpace(where))
					{
						// The WHERE clause follows the derived table, so conditions can use the
						// aliases such as FileID and Modified.
						select = select + "\r\nWHERE " + where;
					}
					string sql = select;
					fbCommand.CommandText = sql;
					using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
					{
						while (fbDataReader.Read())
						{
							FileMetadata item = CreateMetadata(fbDataReader, out var _);
							list.Add(item);
						}
					}
				}
				aTransaction.Commit();
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns one page plus, in totalLength, the count of all rows that match the filter.
		/// </summary>
		public FileMetadata[] ListFileMetadataPaged(Tenant tenant, MetadataFilter filter, SortDescriptor[] order, int offset, int length, out int totalLength, int thumbnailSize, object state)
		{
			CheckTenant(tenant);
			if (offset < 0)
			{
				throw new ArgumentOutOfRangeException("offset", offset, $"Argument 'offset' must be >= 0. Current value is {offset}.");
			}
			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length", length, $"Argument 'length' must be >= 0. Current value is {length}.");
			}
			if (order == null)
			{
				order = new SortDescriptor[0];
			}
			// Repository and FileID are appended, in the direction of the last given key, whenever
			// they are missing. This gives the ROWS window a total order, so consecutive pages
			// neither repeat nor skip rows. [Created DESC] becomes [Created DESC, Repository DESC,
			// FileID DESC]; an empty order becomes [Repository ASC, FileID ASC].
			bool hasRepository = Array.Exists(order, (SortDescriptor S) => string.Equals(S.PropertyName, "Repository", StringComparison.OrdinalIgnoreCase));
			bool hasFileId = Array.Exists(order, (SortDescriptor S) => string.Equals(S.PropertyName, "FileID", StringComparison.OrdinalIgnoreCase));
			if (!hasRepository || !hasFileId)
			{
				ListSortDirection direction = ((order.Length == 0) ? ListSortDirection.Ascending : order[order.Length - 1].Direction);
				int count = order.Length;
				if (!hasRepository)
				{
					count++;
				}
				if (!hasFileId)
				{
					count++;
				}
				SortDescriptor[] extendedOrder = new SortDescriptor[count];
				Array.Copy(order, extendedOrder, order.Length);
				count = order.Length;
				if (!hasRepository)
				{
					extendedOrder[count] = new SortDescriptor("Repository", direction);
					count++;
				}
				if (!hasFileId)
				{
					extendedOrder[count] = new SortDescriptor("FileID", direction);
					count++;
				}
				order = extendedOrder;
			}
			List<FileMetadata> list = new List<FileMetadata>();
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				using (FbCommand fbCommand = aTransaction.CreateCommand(""))
				{
					string where = ((filter == null) ? string.Empty : CreateWhereClause(filter, fbCommand));
					string select = "\r\nSELECT * FROM\r\n(\r\n  SELECT CAST('eParafa' AS VARCHAR(20)) AS REPOSITORY,\r\n         ED.ID AS FILEID,\r\n         ED.CAS as FILEDATE,\r\n         ED.IDPAC as PATIENTID,\r\n         ED.TYP,\r\n         ED.IDREC,\r\n         ED.TYP || '-' || ED.IDREC as VISITID,\r\n         ED.CAS as CREATED,\r\n         coalesce(ED.MODIFIED, ED.CAS) as MODIFIED,\r\n         UZI.ZKRATKA as CREATOR,\r\n         ED.FILENAME,\r\n         ED.PATH,\r\n         trim(coalesce(ED.PATH, '') || ED.FILENAME) as FILEPATH,\r\n         ED.SIGNATURE_INFO,\r\n         ED.TSA_INFO,\r\n         NULL as SHA256,\r\n         NULL as SIGNATURECERTIFICATETHUMBPRINT,\r\n         ED.VALID_TO as SIGNATUREEXPIRATION,\r\n         ED.STATE AS SIGNATURESTATE,\r\n         --OCTET_LENGTH(A_FileLoad(ED.PATH, ED.FILENAME)) as \"LENGTH\",\r\n         A_FileSize(ED.PATH, ED.FILENAME) as \"LENGTH\",\r\n         NULL as THUMBNAIL,\r\n         NULL as LONGTS\r\n  FROM EDOKUMENT ED\r\n       LEFT JOIN KAR on ED.IDPAC = KAR.IDPAC\r\n       LEFT JOIN UZIVATEL UZI on ED.IDUZI = UZI.IDUZI\r\n)\r\n";
					if (!string.IsNullOrWhiteSpace(where))
					{
						select = select + "\r\nWHERE " + where;
					}
					string orderBy = string.Empty;
					for (int i = 0; i < order.Length; i++)
					{
						SortDescriptor sortDescriptor = order[i];
						// Sort names are spliced into the SQL text, so each must be a plain
						// identifier, and it must name a column alias of the derived table.
						if (sortDescriptor.PropertyName == null || !Regex.IsMatch(sortDescriptor.PropertyName, "^[A-Za-z_][A-Za-z0-9_]*$"))
						{
							throw new ArgumentException("Invalid sort property name '" + sortDescriptor.PropertyName + "'.", "order");
						}
						if (i > 0)
						{
							orderBy += ", ";
						}
						orderBy += sortDescriptor.PropertyName;
						orderBy += ((sortDescriptor.Direction == ListSortDirection.Descending) ? " DESC" : string.Empty);
					}
					// ROWS m TO n is 1-based and inclusive: offset 20 and length 10 select rows 21
					// to 30.
					string sql = select + " ORDER BY " + orderBy + " ROWS @OFFSET + 1 TO @OFFSET + @COUNT";
					fbCommand.CommandText = sql;
					fbCommand.Parameters.AddWithValue("@OFFSET", offset);
					fbCommand.Parameters.AddWithValue("@COUNT", length);
					using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
					{
						while (fbDataReader.Read())
						{
							FileMetadata item = CreateMetadata(fbDataReader, out var _);
							list.Add(item);
						}
					}
					// The count reuses the filtered select without ORDER BY or ROWS, on the same
					// command and parameters.
					sql = "SELECT COUNT(*) FROM (" + select + ")";
					fbCommand.CommandText = sql;
					totalLength = Convert.ToInt32(fbCommand.ExecuteScalar());
				}
				aTransaction.Commit();
			}
			return list.ToArray();
		}

		/// <summary>
		/// Every FileID is parsed first, so a non-numeric one throws FormatException, and any other
		/// repository throws. Results come back in input order; IDs not found are skipped, and a
		/// duplicated input ID appears twice in the output.
		/// </summary>
		public FileMetadata[] ListFileMetadata(Tenant tenant, FileIdentifier[] identifiers, int thumbnailSize, object state)
		{
			CheckTenant(tenant);
			if (identifiers == null)
			{
				throw new ArgumentNullException("identifiers");
			}
			if (identifiers.Length < 1)
			{
				return new FileMetadata[0];
			}
			int[] fileIds = Array.ConvertAll(identifiers, (FileIdentifier I) => int.Parse(I.FileID));
			List<int> list = new List<int>();
			for (int i = 0; i < identifiers.Length; i++)
			{
				FileIdentifier fileIdentifier = identifiers[i];
				if (IsEParafaRepository(fileIdentifier.Repository))
				{
					list.Add(fileIds[i]);
					continue;
				}
				throw GetInvalidRepositoryException(fileIdentifier.Repository, "identifiers");
			}
			Dictionary<int, FileMetadata> dictionary = new Dictionary<int, FileMetadata>(fileIds.Length);
			using (ATransaction aTransaction = new ATransaction(tenant.AisUrl, state))
			{
				if (list.Count > 0)
				{
					// The list holds only int values formatted by ToString, so the SQL text
					// contains digits only. For example, [5, 7] gives IN ('5', '7').
					string idList = string.Join("', '", list.ConvertAll((int I) => I.ToString()));
					string sql = "\r\nSELECT * FROM\r\n(\r\n  SELECT CAST('eParafa' AS VARCHAR(20)) AS REPOSITORY,\r\n         ED.ID AS FILEID,\r\n         ED.CAS as FILEDATE,\r\n         ED.IDPAC as PATIENTID,\r\n         ED.TYP,\r\n         ED.IDREC,\r\n         ED.TYP || '-' || ED.IDREC as VISITID,\r\n         ED.CAS as CREATED,\r\n         coalesce(ED.MODIFIED, ED.CAS) as MODIFIED,\r\n         UZI.ZKRATKA as CREATOR,\r\n         ED.FILENAME,\r\n         ED.PATH,\r\n         trim(coalesce(ED.PATH, '') || ED.FILENAME) as FILEPATH,\r\n         ED.SIGNATURE_INFO,\r\n         ED.TSA_INFO,\r\n         NULL as SHA256,\r\n         NULL as SIGNATURECERTIFICATETHUMBPRINT,\r\n         ED.VALID_TO as SIGNATUREEXPIRATION,\r\n         ED.STATE AS SIGNATURESTATE,\r\n         --OCTET_LENGTH(A_FileLoad(ED.PATH, ED.FILENAME)) as \"LENGTH\",\r\n         A_FileSize(ED.PATH, ED.FILENAME) as \"LENGTH\",\r\n         NULL as THUMBNAIL,\r\n         NULL as LONGTS\r\n  FROM EDOKUMENT ED\r\n       LEFT JOIN KAR on ED.IDPAC = KAR.IDPAC\r\n       LEFT JOIN UZIVATEL UZI on ED.IDUZI = UZI.IDUZI\r\n)\r\n WHERE FileID IN ('" + idList + "')";
					using (FbCommand fbCommand = aTransaction.CreateCommand(sql))
					{
						using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
						{
							while (fbDataReader.Read())
							{
								FileMetadata value = CreateMetadata(fbDataReader, out var fileID);
								dictionary[fileID] = value;
							}
						}
					}
				}
				aTransaction.Commit();
			}
			List<FileMetadata> result = new List<FileMetadata>(identifiers.Length);
			foreach (int key in fileIds)
			{
				if (dictionary.TryGetValue(key, out var value2))
				{
					result.Add(value2);
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Thumbnails are not stored, and CreateMetadata always returns Thumbnail as null.
		/// </summary>
		public void SaveThumbnail(Tenant tenant, FileIdentifier file, FileThumbnail thumbnail, object state)
		{
		}

		public LogRecord[] GetLogRecords(Tenant tenant, LogFilter filter, object state)
		{
			throw new NotSupportedException();
		}

		private static bool IsEParafaRepository(string repository)
		{
			return "eParafa".Equals(repository, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A database counts as the expected schema only when its VERSION table has both a
		/// VERSIONNUM and a CONFIG field, which makes the count exactly 2.
		/// </summary>
		private static bool IsCurrentDbMedicusDatabase(FbConnection c)
		{
			using (FbCommand fbCommand = c.CreateCommand())
			{
				fbCommand.CommandText = "\r\nSELECT COUNT(*)\r\nFROM RDB$RELATION_FIELDS\r\nWHERE RDB$RELATION_NAME = 'VERSION' AND RDB$FIELD_NAME IN ('VERSIONNUM', 'CONFIG')";
				return Convert.ToInt32(fbCommand.ExecuteScalar()) == 2;
			}
		}

		/// <summary>
		/// Checks that the tenant is not null, has this module's AIS type (ignoring case) and has a
		/// non-blank AisUrl.
		/// </summary>
		private static void CheckTenant(Tenant tenant)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			if (!"MEDICUS".Equals(tenant.AisType, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Invalid tenant AisType '" + tenant.AisType + "'.");
			}
			if (string.IsNullOrWhiteSpace(tenant.AisUrl))
			{
				throw new ArgumentNullException("tenant.AisUrl");
			}
		}

		private static ArgumentException GetInvalidRepositoryException(string repository, string paramName)
		{
			return new ArgumentException("Invalid repository name '" + repository + "'. Only 'eParafa' is supported.", paramName);
		}

		/// <summary>
		/// Trims the name, checks it with Helpers and rewrites it through ref to the canonical
		/// casing. For example, " EPARAFA " becomes the repository spelling used everywhere else.
		/// Any other name throws.
		/// </summary>
		private static void CheckRepository(ref string repository, string paramName)
		{
			if (repository == null || (repository = repository.Trim()) == string.Empty)
			{
				throw new ArgumentNullException(paramName);
			}
			Helpers.CheckRepositoryName(repository, paramName);
			if (IsEParafaRepository(repository))
			{
				repository = "eParafa";
				return;
			}
			throw GetInvalidRepositoryException(repository, paramName);
		}

		/// <summary>
		/// Creator and a dot-free extension are required. Directory and file name are optional but
		/// must pass the validators below. VisitID is required and must parse. PatientID is
		/// optional but must be numeric when given.
		/// </summary>
		private static void CheckMetadata(string repository, FileNewMetadata metadata)
		{
			if (metadata == null)
			{
				throw new ArgumentNullException("metadata");
			}
			if (string.IsNullOrWhiteSpace(metadata.Creator))
			{
				throw new ArgumentNullException("metadata.Creator");
			}
			if (string.IsNullOrWhiteSpace(metadata.FileExtension))
			{
				throw new ArgumentNullException("metadata.FileExtension");
			}
			if (!IsValidExtension(metadata.FileExtension))
			{
				throw new ArgumentException("Metadata FileExtension '" + metadata.FileExtension + "' has invalid format.", "metadata.FileExtension");
			}
			if (!string.IsNullOrEmpty(metadata.DirectoryName) && !IsValidDirectoryName(metadata.DirectoryName))
			{
				throw new ArgumentException("Metadata DirectoryName '" + metadata.DirectoryName + "' has invalid format.", "metadata.DirectoryName");
			}
			if (!string.IsNullOrEmpty(metadata.FileName) && !IsValidFileName(metadata.FileName))
			{
				throw new ArgumentException("Metadata FileName '" + metadata.FileName + "' has invalid format.", "metadata.FileName");
			}
			if (IsEParafaRepository(repository))
			{
				repository = "eParafa";
				if (string.IsNullOrWhiteSpace(metadata.VisitID))
				{
					throw new ArgumentException("Metadata should contain VisitID for '" + repository + "' repository.", "metadata");
				}
				ParseVisitId(metadata.VisitID, out var _, out var id);
				if (!string.IsNullOrWhiteSpace(metadata.PatientID))
				{
					ParsePatientId(metadata.PatientID, out id);
				}
			}
			else
			{
				throw GetInvalidRepositoryException(repository, "repository");
			}
		}

		/// <summary>
		/// Backslash is allowed as a segment separator. The name is rejected for a leading space,
		/// dot or backslash, a trailing space or dot, any other invalid file-name character, or a
		/// segment made only of dots. The do loop skips found backslashes. For example, a\b scans
		/// to -1 and passes, a:b stops at ':' and fails, and a\..\b fails on the .. segment.
		/// </summary>
		private static bool IsValidDirectoryName(string directory)
		{
			if (string.IsNullOrWhiteSpace(directory))
			{
				return false;
			}
			if (directory.StartsWith(" ") || directory.StartsWith(".") || directory.StartsWith("\\") || directory.EndsWith(" ") || directory.EndsWith("."))
			{
				return false;
			}
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
			int position = -1;
			int found;
			do
			{
				if (position >= directory.Length)
				{
					break;
				}
				found = directory.IndexOfAny(invalidFileNameChars, position + 1);
				position = found;
			}
			while (found >= 0 && directory[position] == '\\');
			if (position >= 0)
			{
				return false;
			}
			// Segments are trimmed before the dots-only test, so " .. " is rejected the same way
			// as "..".
			foreach (string segment in directory.Split('\\'))
			{
				string trimmed = segment.Trim();
				if (trimmed.Length > 0 && trimmed.Trim('.').Length == 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// On Windows Path.GetInvalidFileNameChars includes both separators, so a file name can
		/// never carry a directory part.
		/// </summary>
		private static bool IsValidFileName(string file)
		{
			if (string.IsNullOrWhiteSpace(file))
			{
				return false;
			}
			if (file.StartsWith(" ") || file.StartsWith(".") || file.EndsWith(" ") || file.EndsWith("."))
			{
				return false;
			}
			return file.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// The extension must not contain a dot: pdf passes and .pdf fails. Path.ChangeExtension
		/// adds the dot later.
		/// </summary>
		private static bool IsValidExtension(string ext)
		{
			if (string.IsNullOrWhiteSpace(ext))
			{
				return false;
			}
			if (ext.StartsWith(" ") || ext.EndsWith(" "))
			{
				return false;
			}
			if (ext.Contains("."))
			{
				return false;
			}
			return ext.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		private static FbConnection CreateConnection(string aisUrl, bool pooling)
		{
			Match match = Regex.Match(aisUrl, "^(firebird://)?(?<host>[^/:]+)(/(?<port>\\d+))?:(?<db>.+)", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				throw new ArgumentException("Invalid AIS URL '" + aisUrl + "'.");
			}
			FbConnectionStringBuilder fbConnectionStringBuilder = new FbConnectionStringBuilder
			{
				Pooling = pooling,
				DataSource = match.Result("${host}"),
				Database = match.Result("${db}"),
				UserID = FB_USERNAME,
				Password = FB_PASSWORD
			};
			string port = match.Result("${port}");
			// An unmatched port group gives an empty string, in which case the builder's default
			// port is kept.
			if (port != null && !string.IsNullOrEmpty(port))
			{
				fbConnectionStringBuilder.Port = int.Parse(port);
			}
			return new FbConnection(fbConnectionStringBuilder.ConnectionString);
		}

		/// <summary>
		/// Reads content through a CryptoStream so the SHA-256 is computed on the same pass.
		/// Content goes in 64 KiB reads: the first through A_FileSave and the rest through
		/// A_FileAppend. Any call returning 0 stops the loop and throws IOException. Disposing the
		/// CryptoStream also disposes the caller's content stream.
		/// </summary>
		private static void SaveFileContent(ATransaction t, string filePath, Stream content, out string sha256, out long length)
		{
			length = 0L;
			using (SHA256 sHA = SHA256.Create())
			{
				using (CryptoStream cryptoStream = new CryptoStream(content, sHA, CryptoStreamMode.Read))
				{
					byte[] buffer = new byte[65536];
					// An empty stream still calls A_FileSave once with zero bytes and skips
					// appending, which gives length 0.
					int read = cryptoStream.Read(buffer, 0, buffer.Length);
					// Copying into an exact-size array keeps stale bytes from the end of the
					// buffer out of the blob.
					byte[] data = new byte[read];
					Array.Copy(buffer, data, data.Length);
					int saveResult = 0;
					using (FbCommand fbCommand = t.CreateCommand("select A_FileSave(@PATH, @FILENAME, CAST(@DATA AS BLOB)) as \"RESULT\" from RDB$DATABASE"))
					{
						fbCommand.Parameters.Add("@PATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePath);
						fbCommand.Parameters.Add("@FILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePath);
						fbCommand.Parameters.Add("@DATA", FbDbType.Binary).Value = data;
						saveResult = (int)fbCommand.ExecuteScalar();
						if (saveResult != 0)
						{
							checked
							{
								length += read;
							}
						}
					}
					if (read > 0 && saveResult != 0)
					{
						using (FbCommand appendCommand = t.CreateCommand("select A_FileAppend(@PATH, @FILENAME, CAST(@DATA AS BLOB)) as \"RESULT\" from RDB$DATABASE"))
						{
							appendCommand.Parameters.Add("@PATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePath);
							appendCommand.Parameters.Add("@FILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePath);
							appendCommand.Parameters.Add("@DATA", FbDbType.Binary);
							// For example, 150000 bytes read in full blocks go out as 65536
							// (save), 65536 and 18928 (appends), giving length 150000.
							while ((read = cryptoStream.Read(buffer, 0, buffer.Length)) > 0)
							{
								if (saveResult == 0)
								{
									break;
								}
								data = new byte[read];
								Array.Copy(buffer, data, data.Length);
								appendCommand.Parameters["@DATA"].Value = data;
								saveResult = (int)appendCommand.ExecuteScalar();
								if (saveResult != 0)
								{
									checked
									{
										length += read;
									}
								}
							}
						}
					}
					if (saveResult == 0)
					{
						throw new IOException("Could not save file '" + filePath + "'.");
					}
				}
				// Reaching the end of the stream finalizes the transform, so Hash covers every
				// byte that was read.
				sha256 = Helpers.ToHexString(sHA.Hash);
			}
		}

		/// <summary>
		/// Uses the database server's clock. This gives the CAS timestamp of new rows and the
		/// fallback signing dates.
		/// </summary>
		private static DateTime GetServerDateTime(ATransaction t)
		{
			using (FbCommand fbCommand = t.CreateCommand("SELECT CAST('NOW' AS TIMESTAMP) FROM RDB$DATABASE"))
			{
				return (DateTime)fbCommand.ExecuteScalar();
			}
		}

		/// <summary>
		/// The generator name is spliced into SQL, so it is checked against an identifier pattern
		/// first. GEN_ID(name, 1) increments the generator and returns the new value.
		/// </summary>
		internal static long GetNewGeneratorId(ATransaction t, string gen)
		{
			if (string.IsNullOrWhiteSpace(gen))
			{
				throw new ArgumentNullException("gen");
			}
			if (!Regex.IsMatch(gen, "^[A-Za-z_][A-Za-z0-9_$]*$"))
			{
				throw new ArgumentException("Invalid generator name '" + gen + "'.", "gen");
			}
			using (FbCommand fbCommand = t.CreateCommand("SELECT GEN_ID(" + gen + ", 1) FROM RDB$DATABASE"))
			{
				return (long)fbCommand.ExecuteScalar();
			}
		}

		/// <summary>
		/// Returns trimmed text only when the XPath hits an element. A null parent, no match or a
		/// non-element node gives null.
		/// </summary>
		internal static string GetXmlElementValue(XmlNode parentNode, string xpath)
		{
			if (parentNode != null)
			{
				XmlNode xmlNode = parentNode.SelectSingleNode(xpath);
				if (xmlNode != null && xmlNode.NodeType == XmlNodeType.Element)
				{
					return xmlNode.InnerText.Trim();
				}
			}
			return null;
		}

		/// <summary>
		/// Formats local time followed by one suffix when local daylight saving applies and another
		/// when it does not, then the UTC equivalent in parentheses. With a zone two hours ahead of
		/// UTC, 14:00:00 local appears as 14:00:00 with the suffix, then 12:00:00 UTC.
		/// </summary>
		internal static string FormatSignatureTimestamp(DateTime timestamp)
		{
			string text = timestamp.ToString("dd.MM.yyyy HH:mm:ss");
			text = (TimeZoneInfo.Local.IsDaylightSavingTime(timestamp) ? (text + " SELČ") : (text + " SEČ"));
			return text + " (" + TimeZoneInfo.ConvertTimeToUtc(timestamp, TimeZoneInfo.Local).ToString("dd.MM.yyyy HH:mm:ss") + " UTC)";
		}

		internal static void AddSignatureStateParams(ATransaction t, FbParameterCollection paramCollection, FileSignatureState? signatureState, string tag)
		{
			paramCollection.Add("@STATE", FbDbType.SmallInt).Value = ((!signatureState.HasValue) ? ((object)DBNull.Value) : ((object)(int)signatureState.Value));
			string signatureInfo = null;
			string tsaInfo = null;
			if (!string.IsNullOrWhiteSpace(tag))
			{
				// A null XmlResolver means external resources referenced by the tag are not
				// fetched.
				XmlDocument xmlDocument = new XmlDocument
				{
					XmlResolver = null
				};
				try
				{
					xmlDocument.LoadXml(tag);
					XmlNode signatureNode = xmlDocument.DocumentElement.LastChild;
					DateTime date;
					DateTimeFormatInfo dateTimeFormat = CultureInfo.GetCultureInfo("cs-CZ").DateTimeFormat;
					if (signatureNode != null)
					{
						XmlNode subjectNode = signatureNode.SelectSingleNode("certificateInfo/subject");
						if (subjectNode != null)
						{
							string subjectName = GetXmlElementValue(subjectNode, "cn");
							string issuerName = null;
							string issuer = GetXmlElementValue(signatureNode, "certificateInfo/issuer");
							if (!string.IsNullOrWhiteSpace(issuer))
							{
								// Matches key=value pairs of the issuer DN, either unquoted with
								// backslash-escaped commas or quoted. The first CN wins, compared
								// case-sensitively. For example, CN=Example CA\, Unit, O=Org gives
								// Example CA, Unit.
								Regex regex = new Regex(",?\\s*([^=,]+)\\s*=\\s*(([^\",]|(?<=\\\\),)+)|,?\\s*([^=,]+)\\s*=\\s*\"([^\"]+)\"");
								for (Match match = regex.Match(issuer); match.Success; match = match.NextMatch())
								{
									if (match.Groups.Count > 2 && match.Groups[1].Value.Equals("CN"))
									{
										issuerName = match.Groups[2].Value.Replace("\\,", ",");
										break;
									}
									if (match.Groups.Count > 5 && match.Groups[4].Value.Equals("CN"))
									{
										issuerName = match.Groups[5].Value.Replace("\\,", ",");
										break;
									}
								}
							}
							// The signer text is the fixed prefix, then the subject's cn, then the
							// issuer CN in brackets; the issuer part is empty when none was found.
							signatureInfo = $"Elektronicky podepsal(a): {subjectName} [{issuerName}]";
							string distinguishedName = null;
							foreach (XmlNode childNode in subjectNode.ChildNodes)
							{
								if (childNode.NodeType == XmlNodeType.Element && !string.IsNullOrWhiteSpace(childNode.InnerText))
								{
									// The DN is built from the subject's child elements in
									// document order, with upper-cased names and commas escaped.
									// For example, <cn>A, B</cn><o>Org</o> gives CN=A\, B, O=Org.
									distinguishedName = distinguishedName + (string.IsNullOrEmpty(distinguishedName) ? "" : ", ") + childNode.Name.ToUpper() + "=" + childNode.InnerText.Replace(",", "\\,");
								}
							}
							signatureInfo = signatureInfo + "\r\nDN: " + distinguishedName;
							// signdate is parsed with the cs-CZ date format. If it is missing or
							// unparseable, the server time is used.
							if (!DateTime.TryParse(GetXmlElementValue(signatureNode, "signdate"), dateTimeFormat, DateTimeStyles.None, out date))
							{
								date = GetServerDateTime(t);
							}
							signatureInfo = signatureInfo + ", Datum: " + FormatSignatureTimestamp(date);
						}
						// Timestamp fields come from the last timestamp element, or from the
						// signature node itself when there is none. TSA text is produced only when
						// a serial number or thumbprint is present.
						XmlNode timestampNode = signatureNode.SelectSingleNode("timestamp[last()]");
						if (timestampNode == null)
						{
							timestampNode = signatureNode;
						}
						string serialNumber = GetXmlElementValue(timestampNode, "certificateInfoTS/serialNumber");
						string thumbprint = GetXmlElementValue(timestampNode, "certificateInfoTS/thumbprint");
						if (!string.IsNullOrWhiteSpace(serialNumber) || !string.IsNullOrWhiteSpace(thumbprint))
						{
							string tsaName = GetXmlElementValue(timestampNode, "certificateInfoTS/subject/cn");
							string tsaOrganization = GetXmlElementValue(timestampNode, "certificateInfoTS/subject/o");
							string notBefore = GetXmlElementValue(timestampNode, "certificateInfoTS/notBefore");
							string notAfter = GetXmlElementValue(timestampNode, "certificateInfoTS/notAfter");
							if (!DateTime.TryParse(GetXmlElementValue(timestampNode, "timeStampDate"), dateTimeFormat, DateTimeStyles.None, out date))
							{
								date = GetServerDateTime(t);
							}
							tsaInfo = $"{tsaName} ({tsaOrganization});\r\nDatum a čas použití razítka: {FormatSignatureTimestamp(date)}\r\nPlatnost od: {notBefore}; Platnost do: {notAfter}";
						}
					}
				}
				catch (XmlException ex)
				{
					Trace.WriteLine("Cannot parse metadata tag as XML document.");
					Trace.WriteLine(ex.ToString());
					throw;
				}
			}
			// Blank texts are stored as NULL rather than as empty strings.
			paramCollection.AddWithValue("@SIGNATURE_INFO", (!string.IsNullOrWhiteSpace(signatureInfo)) ? ((object)signatureInfo) : ((object)DBNull.Value));
			paramCollection.AddWithValue("@TSA_INFO", (!string.IsNullOrWhiteSpace(tsaInfo)) ? ((object)tsaInfo) : ((object)DBNull.Value));
		}

		/// <summary>
		/// Adds a trailing separator, using the alternate one if the path already contains it;
		/// blank paths come back unchanged. The select builds FILEPATH as PATH || FILENAME, so a
		/// missing separator would join the directory and file name into one segment.
		/// </summary>
		private static string AppendPathSeparator(string path)
		{
			string result = path;
			char directorySeparatorChar = Path.DirectorySeparatorChar;
			string separator = directorySeparatorChar.ToString();
			char altDirectorySeparatorChar = Path.AltDirectorySeparatorChar;
			string altSeparator = altDirectorySeparatorChar.ToString();
			if (!string.IsNullOrWhiteSpace(path) && !path.EndsWith(separator) && !path.EndsWith(altSeparator))
			{
				result = ((!path.Contains(altSeparator)) ? (result + separator) : (result + altSeparator));
			}
			return result;
		}

		/// <summary>
		/// Inserts the new EDOKUMENT row. CAS comes from server time, IDPRAC and IDODD are NULL,
		/// and PATH keeps the repository prefix plus a trailing separator. IDUZI comes from a
		/// subselect on UZIVATEL.ZKRATKA.
		/// </summary>
		private static void AddMetadataEParafa(ATransaction t, long fileId, string visitId, int? patientId, int? randomId, string contentPath, string creator, DateTime? signatureExpiration, FileSignatureState? signatureState, string tag)
		{
			ParseVisitId(visitId, out var type, out var id);
			string sql = "insert into EDOKUMENT (ID, TYP, CAS, FILENAME, PATH, IDREC, IDPRAC, IDODD, IDPAC, STATE, SIGNATURE_INFO, TSA_INFO, RANDOM, VALID_TO, IDUZI) values (@ID, @TYP, @CAS, @FILENAME, @PATH, @IDREC, @IDPRAC, @IDODD, @IDPAC, @STATE, @SIGNATURE_INFO, @TSA_INFO, @RANDOM, @VALID_TO, (SELECT IDUZI FROM UZIVATEL WHERE ZKRATKA = @UZI))";
			using (FbCommand fbCommand = t.CreateCommand(sql))
			{
				fbCommand.Parameters.AddWithValue("@ID", fileId);
				fbCommand.Parameters.AddWithValue("@TYP", type);
				fbCommand.Parameters.AddWithValue("@CAS", GetServerDateTime(t));
				fbCommand.Parameters.AddWithValue("@FILENAME", Path.GetFileName(contentPath));
				fbCommand.Parameters.AddWithValue("@PATH", AppendPathSeparator(Path.GetDirectoryName(contentPath)));
				fbCommand.Parameters.AddWithValue("@IDREC", id);
				fbCommand.Parameters.AddWithValue("@IDPRAC", DBNull.Value);
				fbCommand.Parameters.AddWithValue("@IDODD", DBNull.Value);
				fbCommand.Parameters.AddWithValue("@IDPAC", patientId ?? ((object)DBNull.Value));
				AddSignatureStateParams(t, fbCommand.Parameters, signatureState, tag);
				fbCommand.Parameters.AddWithValue("@RANDOM", randomId ?? ((object)DBNull.Value));
				fbCommand.Parameters.Add("@VALID_TO", FbDbType.TimeStamp).Value = DbValue(signatureExpiration);
				// A creator longer than three characters becomes NULL, so the subselect finds no
				// user and IDUZI is stored as NULL.
				fbCommand.Parameters.AddWithValue("@UZI", (!string.IsNullOrWhiteSpace(creator) && creator.Length <= 3) ? ((object)creator) : ((object)DBNull.Value));
				fbCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Maps a visit type code, ignoring case, to the table ExistsVisit searches; PRI, PRO, PS
		/// and PZ share one table. An unknown code throws ArgumentException. Because table names
		/// come only from this map, no caller text reaches the SQL.
		/// </summary>
		private static string GetTableName(string type)
		{
			switch (type.ToUpperInvariant())
			{
			case "DEK":
				return "DEKURS";
			case "LZ":
				return "LEKZPRAVY";
			case "AN":
				return "ANAMNEZA";
			case "EP":
				return "EPIKRIZA";
			case "PRI":
			case "PRO":
			case "PS":
			case "PZ":
				return "HOSPITALIZACE";
			case "RL":
				return "OSE_LEKLIST";
			case "HZ":
				return "HOSP_ZPRAVY";
			case "REH":
				return "REHPEC";
			case "HLS":
				return "OSE_HLASENI";
			case "FIL":
				return "FILES";
			default:
				throw new ArgumentException("Unknown document type '" + type + "'.", "GetTableName");
			}
		}

		private static bool ExistsVisit(ATransaction t, string visitId)
		{
			ParseVisitId(visitId, out var type, out var id);
			using (FbCommand fbCommand = t.CreateCommand("SELECT ID FROM " + GetTableName(type) + " WHERE ID = @ID"))
			{
				fbCommand.Parameters.AddWithValue("@ID", id);
				// A missing row makes ExecuteScalar return null, so the is int test is false. A
				// found ID is an int.
				return fbCommand.ExecuteScalar() is int;
			}
		}

		private static bool ExistsPatient(ATransaction t, string patientId)
		{
			ParsePatientId(patientId, out var id);
			using (FbCommand fbCommand = t.CreateCommand("SELECT IDPAC FROM KAR WHERE IDPAC = @ID"))
			{
				fbCommand.Parameters.AddWithValue("@ID", id);
				// Same pattern as ExistsVisit, against KAR.IDPAC.
				return fbCommand.ExecuteScalar() is int;
			}
		}

		private static bool ExistsMetadata(ATransaction t, string fileId)
		{
			ParseFileId(fileId, out var id);
			using (FbCommand fbCommand = t.CreateCommand("SELECT ID FROM EDOKUMENT WHERE ID = @ID"))
			{
				fbCommand.Parameters.AddWithValue("@ID", id);
				// Decides between update and insert in RestoreMetadataEParafa.
				return fbCommand.ExecuteScalar() is int;
			}
		}

		/// <summary>
		/// Builds a file name from the current local date, the patient's ID, birth number, surname
		/// and first name, the type, and a six-digit random number. Patient fields are empty when
		/// there is no patient or no KAR row. For example, with no patient and random 37 the name
		/// is the date, five underscores, then DEK_000037.
		/// </summary>
		private static string GetNewFilename(ATransaction t, string type, int? patientId, out int? randomId)
		{
			string surname = string.Empty;
			string firstName = string.Empty;
			string birthNumber = string.Empty;
			randomId = null;
			if (patientId.HasValue)
			{
				using (FbCommand fbCommand = t.CreateCommand("select PRIJMENI, JMENO, RODCIS from KAR where IDPAC = @IDPAC"))
				{
					fbCommand.Parameters.AddWithValue("@IDPAC", patientId);
					using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
					{
						if (fbDataReader.Read())
						{
							surname = fbDataReader["PRIJMENI"] as string;
							firstName = fbDataReader["JMENO"] as string;
							birthNumber = fbDataReader["RODCIS"] as string;
						}
					}
				}
			}
			using (FbCommand fbCommand = t.CreateCommand("select RESULT from GET_EDOKUMENT_RAND(null, @IDPAC)"))
			{
				fbCommand.Parameters.AddWithValue("@IDPAC", patientId ?? ((object)DBNull.Value));
				// The random number comes from the GET_EDOKUMENT_RAND procedure. A null result is
				// written as 000000 in the name, and randomId stays null.
				randomId = (int?)fbCommand.ExecuteScalar();
			}
			string value = $"{DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}_{patientId}_{birthNumber}_{surname}_{firstName}_{type}_{(randomId ?? 0).ToString("D6")}";
			// Every invalid file-name character is replaced with '-', for example a '/' inside a
			// surname.
			return string.Join("-", value.Split(Path.GetInvalidFileNameChars()));
		}

		/// <summary>
		/// ChangeExtension replaces any existing extension: scan.txt with pdf gives scan.pdf, and
		/// scan gives scan.pdf.
		/// </summary>
		private static string GetEParafaFileContentPath(string directory, string filename, string extension)
		{
			if (string.IsNullOrWhiteSpace(directory))
			{
				directory = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
			}
			if (string.IsNullOrWhiteSpace(filename))
			{
				throw new ArgumentNullException("filename");
			}
			if (!string.IsNullOrWhiteSpace(extension))
			{
				filename = Path.ChangeExtension(filename, extension);
			}
			return Path.Combine(directory, filename);
		}

		/// <summary>
		/// Maps one row of the derived select. DB NULLs become null, a non-long Length becomes -1,
		/// and SignatureState is read as a SMALLINT. Modified and Created are cast directly, which
		/// works because Modified falls back to CAS in the select.
		/// </summary>
		private static FileMetadata CreateMetadata(IDataRecord dr, out int fileID)
		{
			fileID = (int)dr["FileID"];
			string repository = (string)dr["Repository"];
			string filePath = (string)dr["FilePath"];
			// A leading segment equal to the repository is removed, so R\dir\scan.pdf becomes
			// dir\scan.pdf, relative to the repository.
			string[] parts = filePath.Split(new char[2] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
			if (parts.Length != 0 && parts[0].Equals(repository, StringComparison.OrdinalIgnoreCase))
			{
				filePath = Path.Combine(parts.Skip(1).ToArray());
			}
			FileMetadata fileMetadata = new FileMetadata
			{
				Repository = repository,
				FileID = fileID.ToString(),
				FilePath = filePath
			};
			object value = dr["FileDate"];
			fileMetadata.FileDate = (value is DateTime) ? (DateTime?)(DateTime)value : null;
			value = dr["PatientID"];
			fileMetadata.PatientID = (value is int) ? ((int)value).ToString() : null;
			string visitId = dr["VisitID"] as string;
			fileMetadata.VisitID = ((visitId != null) ? visitId : null);
			fileMetadata.Modified = (DateTime)dr["Modified"];
			fileMetadata.Created = (DateTime)dr["Created"];
			fileMetadata.Creator = dr["Creator"] as string;
			fileMetadata.Sha256 = dr["SHA256"] as string;
			fileMetadata.SignatureCertificateThumbprint = dr["SignatureCertificateThumbprint"] as string;
			value = dr["SignatureExpiration"];
			fileMetadata.SignatureExpiration = (value is DateTime) ? (DateTime?)(DateTime)value : null;
			value = dr["SignatureState"];
			fileMetadata.SignatureState = (value is short) ? (FileSignatureState?)(FileSignatureState)(short)value : null;
			value = dr["Length"];
			fileMetadata.Length = (value is long) ? (long)value : -1L;
			fileMetadata.Thumbnail = null;
			fileMetadata.Tag = null;
			return fileMetadata;
		}

		/// <summary>
		/// Returns null for any other repository or a missing row. A non-numeric FileID throws
		/// FormatException from int.Parse.
		/// </summary>
		private static FileMetadata LoadFileMetadata(ATransaction t, FileIdentifier file)
		{
			FileMetadata result = null;
			if (IsEParafaRepository(file.Repository))
			{
				string commandText = "\r\nSELECT * FROM\r\n(\r\n  SELECT CAST('eParafa' AS VARCHAR(20)) AS REPOSITORY,\r\n         ED.ID AS FILEID,\r\n         ED.CAS as FILEDATE,\r\n         ED.IDPAC as PATIENTID,\r\n         ED.TYP,\r\n         ED.IDREC,\r\n         ED.TYP || '-' || ED.IDREC as VISITID,\r\n         ED.CAS as CREATED,\r\n         coalesce(ED.MODIFIED, ED.CAS) as MODIFIED,\r\n         UZI.ZKRATKA as CREATOR,\r\n         ED.FILENAME,\r\n         ED.PATH,\r\n         trim(coalesce(ED.PATH, '') || ED.FILENAME) as FILEPATH,\r\n         ED.SIGNATURE_INFO,\r\n         ED.TSA_INFO,\r\n         NULL as SHA256,\r\n         NULL as SIGNATURECERTIFICATETHUMBPRINT,\r\n         ED.VALID_TO as SIGNATUREEXPIRATION,\r\n         ED.STATE AS SIGNATURESTATE,\r\n         --OCTET_LENGTH(A_FileLoad(ED.PATH, ED.FILENAME)) as \"LENGTH\",\r\n         A_FileSize(ED.PATH, ED.FILENAME) as \"LENGTH\",\r\n         NULL as THUMBNAIL,\r\n         NULL as LONGTS\r\n  FROM EDOKUMENT ED\r\n       LEFT JOIN KAR on ED.IDPAC = KAR.IDPAC\r\n       LEFT JOIN UZIVATEL UZI on ED.IDUZI = UZI.IDUZI\r\n)\r\n WHERE FileID = @ID";
				using (FbCommand fbCommand = t.CreateCommand(commandText))
				{
					fbCommand.Parameters.AddWithValue("@ID", int.Parse(file.FileID));
					using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
					{
						if (fbDataReader.Read())
						{
							result = CreateMetadata(fbDataReader, out var _);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Length comes from A_FileSize. A length of 0 or less leaves sha256 null and skips
		/// loading. Otherwise the A_FILELOAD chunks are hashed through FbDataReaderStreamWrapper
		/// with no callbacks, so nothing is committed here.
		/// </summary>
		private static void GetFileHashAndLength(ATransaction t, string filePath, out string sha256, out long length)
		{
			sha256 = null;
			length = -1L;
			using (FbCommand fbCommand = t.CreateCommand("select A_FileSize(@PATH, @FILENAME) as \"LENGTH\" from RDB$DATABASE"))
			{
				fbCommand.Parameters.AddWithValue("@PATH", Path.GetDirectoryName(filePath));
				fbCommand.Parameters.AddWithValue("@FILENAME", Path.GetFileName(filePath));
				using (FbDataReader fbDataReader = fbCommand.ExecuteReader())
				{
					while (fbDataReader.Read())
					{
						length = (long)fbDataReader["LENGTH"];
					}
				}
			}
			if (length <= 0)
			{
				return;
			}
			using (FbCommand loadCommand = t.CreateCommand("select A_FILELOAD(@PATH, @FILENAME) as \"DATA\" from RDB$DATABASE"))
			{
				loadCommand.Parameters.AddWithValue("@PATH", Path.GetDirectoryName(filePath));
				loadCommand.Parameters.AddWithValue("@FILENAME", Path.GetFileName(filePath));
				FbDataReader dataReader = loadCommand.ExecuteReader();
				Stream inputStream = new FbDataReaderStreamWrapper(dataReader, length, null, null);
				sha256 = Helpers.ToHexString(SHA256.Create().ComputeHash(inputStream));
				dataReader.Close();
			}
		}

		/// <summary>
		/// Only MODIFIED, VALID_TO and the three signature columns are written. Other repositories
		/// are silently ignored.
		/// </summary>
		private void UpdateFileAttributes(ATransaction t, FileIdentifier file, DateTime lastModified, string sha256, long length, string signatureCertificateThumbprint, DateTime? signatureExpiration, FileSignatureState? signatureState, string tag)
		{
			if (IsEParafaRepository(file.Repository))
			{
				ParseFileId(file.FileID, out var id);
				string sql = "update EDOKUMENT set MODIFIED = @MODIFIED, VALID_TO = @VALID_TO, STATE = @STATE, SIGNATURE_INFO = @SIGNATURE_INFO, TSA_INFO = @TSA_INFO where ID = @ID";
				using (FbCommand fbCommand = t.CreateCommand(sql))
				{
					fbCommand.Parameters.AddWithValue("@ID", id);
					fbCommand.Parameters.AddWithValue("@MODIFIED", lastModified);
					fbCommand.Parameters.Add("@VALID_TO", FbDbType.TimeStamp).Value = DbValue(signatureExpiration);
					AddSignatureStateParams(t, fbCommand.Parameters, signatureState, tag);
					fbCommand.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// DEK-123 gives DEK and 123. DEK alone, or DEK-x, throws ArgumentException. The type is
		/// not checked against GetTableName here.
		/// </summary>
		private static void ParseVisitId(string visitId, out string type, out int id)
		{
			string[] parts = visitId.Split(new char[1] { '-' }, 2, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 2)
			{
				type = parts[0];
				if (!string.IsNullOrWhiteSpace(type) && int.TryParse(parts[1], out id))
				{
					return;
				}
			}
			throw new ArgumentException("Visit ID '" + visitId + "' has incorrect format.", "ParseVisitId");
		}

		private static void ParsePatientId(string patientId, out int id)
		{
			// int.TryParse allows surrounding whitespace, so " 42" parses to 42.
			if (!int.TryParse(patientId, out id))
			{
				throw new ArgumentException("Patient ID '" + patientId + "' has incorrect format.", "ParsePatientId");
			}
		}

		private static void ParseFileId(string fileId, out int id)
		{
			if (!int.TryParse(fileId, out id))
			{
				throw new ArgumentException("File ID '" + fileId + "' has incorrect format.", "ParseFileId");
			}
		}

		/// <summary>
		/// Only Read is supported. The row records just the document ID; repository, logInfo and
		/// parameters are not written.
		/// </summary>
		private static void LogOperation(ATransaction t, string repository, int fileId, OperationType operation, LogInfo logInfo, string parameters)
		{
			if (operation != OperationType.Read)
			{
				throw new ArgumentException("Unsupported logging operation 'operation'");
			}
			using (FbCommand fbCommand = t.CreateCommand("insert into EDOKUMENT_LOG (DOCID) values (@DOCID)"))
			{
				fbCommand.Parameters.AddWithValue("@DOCID", fileId);
				fbCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// ANDs the conditions on the derived table's aliases, each value going in as a parameter
		/// of cmd. Date and signature-expiration ranges are From-inclusive and To-exclusive; length
		/// bounds are inclusive at both ends. A malformed VisitID filter throws.
		/// </summary>
		private static string CreateWhereClause(MetadataFilter filter, FbCommand cmd)
		{
			if (filter == null)
			{
				throw new ArgumentNullException("filter");
			}
			if (cmd == null)
			{
				throw new ArgumentNullException("cmd");
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (!string.IsNullOrEmpty(filter.Repository))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Repository = @Repository");
				cmd.Parameters.AddWithValue("@Repository", filter.Repository);
			}
			if (!string.IsNullOrEmpty(filter.FileID))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("FileID = @FileID");
				// A non-numeric FileID filter is passed as 0 rather than rejected; the PatientID
				// filter below does the same.
				cmd.Parameters.AddWithValue("@FileID", int.TryParse(filter.FileID, out var fileId) ? fileId : 0);
			}
			if (filter.FileDateFrom.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("FileDate >= @FileDateFrom");
				cmd.Parameters.AddWithValue("@FileDateFrom", filter.FileDateFrom.Value);
			}
			if (filter.FileDateTo.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("FileDate < @FileDateTo");
				cmd.Parameters.AddWithValue("@FileDateTo", filter.FileDateTo.Value);
			}
			if (!string.IsNullOrEmpty(filter.PatientID))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("PatientID = @PatientID");
				cmd.Parameters.AddWithValue("@PatientID", int.TryParse(filter.PatientID, out var patientId) ? patientId : 0);
			}
			if (!string.IsNullOrEmpty(filter.VisitID))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				ParseVisitId(filter.VisitID, out var type, out var id);
				// The visit filter tests TYP and IDREC separately instead of the concatenated
				// VISITID.
				stringBuilder.AppendLine("IDREC = @IDREC AND TYP = @TYP");
				cmd.Parameters.AddWithValue("@IDREC", id);
				cmd.Parameters.AddWithValue("@TYP", type);
			}
			if (filter.ModifiedFrom.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Modified >= @ModifiedFrom");
				cmd.Parameters.AddWithValue("@ModifiedFrom", filter.ModifiedFrom.Value);
			}
			if (filter.ModifiedTo.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Modified < @ModifiedTo");
				cmd.Parameters.AddWithValue("@ModifiedTo", filter.ModifiedTo.Value);
			}
			if (filter.CreatedFrom.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Created >= @CreatedFrom");
				cmd.Parameters.AddWithValue("@CreatedFrom", filter.CreatedFrom.Value);
			}
			if (filter.CreatedTo.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Created < @CreatedTo");
				cmd.Parameters.AddWithValue("@CreatedTo", filter.CreatedTo.Value);
			}
			if (!string.IsNullOrEmpty(filter.Creator))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("Creator = @Creator");
				cmd.Parameters.AddWithValue("@Creator", filter.Creator);
			}
			if (!string.IsNullOrEmpty(filter.SignatureCertificateThumbprint))
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("SignatureCertificateThumbprint = @SignatureCertificateThumbprint");
				cmd.Parameters.AddWithValue("@SignatureCertificateThumbprint", filter.SignatureCertificateThumbprint);
			}
			if (filter.SignatureExpirationFrom.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("SignatureExpiration >= @SignatureExpirationFrom");
				cmd.Parameters.AddWithValue("@SignatureExpirationFrom", filter.SignatureExpirationFrom.Value);
			}
			if (filter.SignatureExpirationTo.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("SignatureExpiration < @SignatureExpirationTo");
				cmd.Parameters.AddWithValue("@SignatureExpirationTo", filter.SignatureExpirationTo.Value);
			}
			FileSignatureStateInclude? signatureStateInclude = filter.SignatureStateInclude;
			if (signatureStateInclude.HasValue)
			{
				FileSignatureStateInclude stateInclude = signatureStateInclude.GetValueOrDefault();
				// Only the low four bits are allowed. Bit 1 selects a NULL state, and bits 2, 4
				// and 8 select states 0, 1 and 2. The chosen states are ORed inside parentheses.
				// For example, 5 gives (SignatureState IS NULL OR SignatureState = 1), 0 adds
				// nothing, and 16 throws.
				if (((int)stateInclude & ~15) != 0)
				{
					throw new InvalidEnumArgumentException("SignatureStateInclude", (int)filter.SignatureStateInclude.Value, typeof(FileSignatureStateInclude));
				}
				string separator = ((stringBuilder.Length > 0) ? "AND (" : "(");
				if (((int)stateInclude & 1) != 0)
				{
					stringBuilder.Append(separator);
					stringBuilder.AppendLine("SignatureState IS NULL");
					separator = " OR ";
				}
				if (((int)stateInclude & 2) != 0)
				{
					stringBuilder.Append(separator);
					stringBuilder.AppendLine($"SignatureState = {0}");
					separator = " OR ";
				}
				if (((int)stateInclude & 4) != 0)
				{
					stringBuilder.Append(separator);
					stringBuilder.AppendLine($"SignatureState = {1}");
					separator = " OR ";
				}
				if (((int)stateInclude & 8) != 0)
				{
					stringBuilder.Append(separator);
					stringBuilder.AppendLine($"SignatureState = {2}");
					separator = " OR ";
				}
				if (separator == " OR ")
				{
					stringBuilder.Append(")");
				}
			}
			if (filter.LengthFrom.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				// LENGTH is quoted to match the quoted alias in the select.
				stringBuilder.AppendLine("\"LENGTH\" >= @LengthFrom");
				cmd.Parameters.AddWithValue("@LengthFrom", filter.LengthFrom.Value);
			}
			if (filter.LengthTo.HasValue)
			{
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append(" AND ");
				}
				stringBuilder.AppendLine("\"LENGTH\" <= @LengthTo");
				cmd.Parameters.AddWithValue("@LengthTo", filter.LengthTo.Value);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The path is split into directory and file name for the database function, and a nonzero
		/// result is read as true.
		/// </summary>
		private static bool FileExists(ATransaction t, string filePath)
		{
			int result;
			using (FbCommand fbCommand = t.CreateCommand("select A_FileExists(@PATH, @FILENAME) as \"RESULT\" from RDB$DATABASE"))
			{
				fbCommand.Parameters.Add("@PATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePath);
				fbCommand.Parameters.Add("@FILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePath);
				result = (int)fbCommand.ExecuteScalar();
			}
			return result != 0;
		}

		private static bool FileDelete(ATransaction t, string filePath)
		{
			int result;
			using (FbCommand fbCommand = t.CreateCommand("select A_FileDelete(@PATH, @FILENAME) as \"RESULT\" from RDB$DATABASE"))
			{
				fbCommand.Parameters.Add("@PATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePath);
				fbCommand.Parameters.Add("@FILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePath);
				result = (int)fbCommand.ExecuteScalar();
			}
			return result != 0;
		}

		/// <summary>
		/// Both paths are split the same way. Callers treat false as a failed move and throw
		/// IOException.
		/// </summary>
		private static bool FileMove(ATransaction t, string filePathSource, string filePathTarget)
		{
			int result;
			using (FbCommand fbCommand = t.CreateCommand("select A_FileRename(@SRCPATH, @SRCFILENAME, @DSTPATH, @DSTFILENAME) as \"RESULT\" from RDB$DATABASE"))
			{
				fbCommand.Parameters.Add("@SRCPATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePathSource);
				fbCommand.Parameters.Add("@SRCFILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePathSource);
				fbCommand.Parameters.Add("@DSTPATH", FbDbType.VarChar).Value = Path.GetDirectoryName(filePathTarget);
				fbCommand.Parameters.Add("@DSTFILENAME", FbDbType.VarChar).Value = Path.GetFileName(filePathTarget);
				result = (int)fbCommand.ExecuteScalar();
			}
			return result != 0;
		}

		private static void RestoreMetadata(ATransaction t, FileMetadata metadata)
		{
			if (IsEParafaRepository(metadata.Repository))
			{
				RestoreMetadataEParafa(t, metadata);
				return;
			}
			throw GetInvalidRepositoryException(metadata.Repository, "metadata");
		}

		/// <summary>
		/// Upserts by ID. The update keeps existing IDPRAC, IDODD and IDUZI when the new value is
		/// NULL. RANDOM is always set to NULL. CAS and MODIFIED come from Created and Modified, and
		/// the visit must exist.
		/// </summary>
		private static void RestoreMetadataEParafa(ATransaction t, FileMetadata metadata)
		{
			ParseFileId(metadata.FileID, out var id);
			if (string.IsNullOrWhiteSpace(metadata.VisitID))
			{
				throw new InvalidOperationException("Cannot restore file with ID '" + metadata.FileID + "' in repository 'eParafa' because of mising Visit ID.");
			}
			ParseVisitId(metadata.VisitID, out var type, out var visitId);
			if (!ExistsVisit(t, metadata.VisitID))
			{
				throw new InvalidOperationException("Cannot restore file with ID '" + metadata.FileID + "' in repository 'eParafa' because visit with ID '" + metadata.VisitID + "' does not exist in database.");
			}
			string sql = (ExistsMetadata(t, metadata.FileID) ? "update EDOKUMENT set TYP = @TYP, CAS = @CAS, FILENAME = @FILENAME, PATH = @PATH, IDREC = @IDREC, IDPRAC = COALESCE(@IDPRAC, IDPRAC), IDODD = COALESCE(@IDODD, IDODD), IDPAC = @IDPAC, STATE = @STATE, SIGNATURE_INFO = @SIGNATURE_INFO, TSA_INFO = @TSA_INFO, RANDOM = @RANDOM, VALID_TO = @VALID_TO, MODIFIED = @MODIFIED, IDUZI = COALESCE((SELECT IDUZI FROM UZIVATEL WHERE ZKRATKA = @UZI), IDUZI) where ID = @ID" : "insert into EDOKUMENT (ID, TYP, CAS, FILENAME, PATH, IDREC, IDPRAC, IDODD, IDPAC, STATE, SIGNATURE_INFO, TSA_INFO, RANDOM, VALID_TO, MODIFIED, IDUZI) values (@ID, @TYP, @CAS, @FILENAME, @PATH, @IDREC, @IDPRAC, @IDODD, @IDPAC, @STATE, @SIGNATURE_INFO, @TSA_INFO, @RANDOM, @VALID_TO, @MODIFIED, (SELECT IDUZI FROM UZIVATEL WHERE ZKRATKA = @UZI))");
			using (FbCommand fbCommand = t.CreateCommand(sql))
			{
				fbCommand.Parameters.AddWithValue("@ID", id);
				fbCommand.Parameters.AddWithValue("@TYP", type);
				fbCommand.Parameters.AddWithValue("@CAS", metadata.Created);
				fbCommand.Parameters.AddWithValue("@MODIFIED", metadata.Modified);
				fbCommand.Parameters.AddWithValue("@FILENAME", Path.GetFileName(metadata.FilePath));
				// For example, FilePath dir\scan.pdf gives PATH R\dir\ and FILENAME scan.pdf.
				fbCommand.Parameters.AddWithValue("@PATH", AppendPathSeparator(Path.Combine(metadata.Repository, Path.GetDirectoryName(metadata.FilePath))));
				fbCommand.Parameters.AddWithValue("@IDREC", visitId);
				fbCommand.Parameters.AddWithValue("@IDPRAC", DBNull.Value);
				fbCommand.Parameters.AddWithValue("@IDODD", DBNull.Value);
				fbCommand.Parameters.AddWithValue("@IDPAC", (int.TryParse(metadata.PatientID, out var result)) ? ((object)result) : ((object)DBNull.Value));
				AddSignatureStateParams(t, fbCommand.Parameters, metadata.SignatureState, metadata.Tag);
				fbCommand.Parameters.AddWithValue("@RANDOM", DBNull.Value);
				fbCommand.Parameters.Add("@VALID_TO", FbDbType.TimeStamp).Value = DbValue(metadata.SignatureExpiration);
				fbCommand.Parameters.AddWithValue("@UZI", (!string.IsNullOrWhiteSpace(metadata.Creator) && metadata.Creator.Length <= 3) ? ((object)metadata.Creator) : ((object)DBNull.Value));
				fbCommand.ExecuteNonQuery();
			}
			// Rewrites FileID in canonical int form, so " 007" becomes 7.
			metadata.FileID = id.ToString();
		}

		/// <summary>
		/// Null and empty strings both become DBNull.Value.
		/// </summary>
		private static object DbValue(string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				return value;
			}
			return DBNull.Value;
		}

		private static object DbValue(DateTime? value)
		{
			// A null DateTime? boxes to null, which is then replaced by DBNull.Value for the
			// parameter.
			object obj = value;
			if (obj == null)
			{
				obj = DBNull.Value;
			}
			return obj;
		}
	}
}
