/*
 * Stores files for tenants on disk and keeps their metadata and an audit log in per-tenant
 * PostgreSQL tables of the erepository schema, implementing the server's IWarehouse contract. Each
 * public member resolves the tenant to a cached RepInfo, which carries the connection string and
 * maps repository names to folders, then hands off to an internal static worker. Workers run their
 * SQL through ATransaction, which either joins a transaction passed in as state or opens its own,
 * so several calls can share one commit. File writes go to temporary or backup names and are moved
 * into place around the database update. On-disk length and SHA-256 are checked or recorded next
 * to the rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

using Npgsql;
using NpgsqlTypes;

namespace ERepositoryPgPersistor
{
  /// <summary>
  /// Represents the PostgressSQL database persistor for the ERepository server. 
  /// </summary>
  public class Persistor : ERepositoryServer.Persistence.IWarehouse
  {
    /// <summary>
    /// Trace switch named after the lowercased class name; its "1" default turns it on unless
    /// configuration says otherwise. GetTenants writes its per-database diagnostics only while the
    /// switch is enabled.
    /// </summary>
    private static System.Diagnostics.BooleanSwitch ssIntf = new System.Diagnostics.BooleanSwitch(typeof(Persistor).Name.ToLowerInvariant(), "Protokoluje rozhrani " + typeof(Persistor).ToString(), "1");

    /// <summary>
    /// Module version passed to AisInitModule when a tenant's database is resolved for the first
    /// time.
    /// </summary>
    internal const int VERSION = 1;

    /// <summary>
    /// Format mask that CreateConnectionString fills with port, user and password, in that order.
    /// The database name is appended separately, which is why the mask already ends with a
    /// semicolon.
    /// </summary>
    private const string CONNECTION_STRING_MASK = @"Host=127.0.0.1;Port={0};Username={1};Password={2};";
    /// <summary>
    /// Shared column list for metadata reads. CreateMetadata reads these columns by name, so a
    /// column added here needs a matching read there. Callers append a WHERE clause and, when
    /// paging, an ORDER BY.
    /// </summary>
    private const string BASE_SELECT = "SELECT fileid, repository, filepath, filedate, patientid, visitid, modified, created, creator, signaturecertificatethumbnail, signatureexpiration, signaturestate, sha256, tag FROM erepository.metadata";
    /// <summary>
    /// Process-wide cache of resolved tenants, keyed through TenantEqualityComparer so that equal
    /// tenants built separately hit the same entry. It is guarded by _connStrCacheLock, and nothing
    /// in this class removes entries.
    /// </summary>
    private static readonly Dictionary<ERepositoryServer.Tenant, RepInfo> _connStrCache = new Dictionary<ERepositoryServer.Tenant, RepInfo>(new TenantEqualityComparer());
    private static ReaderWriterLockSlim _connStrCacheLock = new ReaderWriterLockSlim();

    /// <summary>
    /// Per-tenant connection data: the connection string plus the folder templates from
    /// erepository.paths, expanded lazily into absolute repository folders. One instance is shared
    /// by all threads working on the tenant, so both path dictionaries are published with
    /// Interlocked and the resolved cache is read and written under _lock.
    /// </summary>
    internal class RepInfo
    {
      private string _valvivexServerPath;
      private string _dbName;

      /// <summary>
      /// Raw folder templates keyed by repository name, loaded from the database; null until
      /// EnsurePathsAreLoaded runs.
      /// </summary>
      private volatile Dictionary<string, string> _paths;
      /// <summary>
      /// Case-insensitive cache of expanded and created folders per repository, written only under
      /// the write lock.
      /// </summary>
      private volatile Dictionary<string, string> _resolvedPaths;
      private ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

      /// <summary>
      /// All three values must be non-blank. They feed the database connection and the {cgmserver}
      /// and {database}/{db} placeholders.
      /// </summary>
      public RepInfo(string connectionString, string valvivexServerPath, string dbName)
      {
        if (string.IsNullOrWhiteSpace(connectionString))
        {
          throw new ArgumentNullException(nameof(connectionString));
        }

        if (string.IsNullOrWhiteSpace(valvivexServerPath))
        {
          throw new ArgumentNullException(nameof(valvivexServerPath));
        }

        if (string.IsNullOrWhiteSpace(dbName))
        {
          throw new ArgumentNullException(nameof(dbName));
        }

        this.ConnectionString = connectionString;
        _valvivexServerPath = valvivexServerPath;
        _dbName = dbName;
      }

      public string ConnectionString { get; private set; }

      /// <summary>
      /// Loads the path table on first use. Two threads can both query the database, but
      /// CompareExchange publishes only the first result, so every caller sees the same dictionary.
      /// </summary>
      public void EnsurePathsAreLoaded()
      {
        if (_paths == null)
        {
          Interlocked.CompareExchange(ref _paths, LoadPaths(this.ConnectionString), null);
        }
      }

      /// <summary>
      /// Resolves a repository name to an absolute folder and creates the folder when it is
      /// missing. A template for the exact name wins. Otherwise the "*" entry is used, and it must
      /// contain {repository} or {repo} so repositories do not share one folder. Otherwise a
      /// built-in default applies. Example: with "*" set to D:\store\{db}\{repo} and database ais1,
      /// repository "scans" resolves to D:\store\ais1\scans.
      /// </summary>
      public string GetRepositoryPath(string repository)
      {
        if (string.IsNullOrEmpty(repository))
        {
          throw new ArgumentNullException(nameof(repository));
        }
        // the name becomes a folder under the storage root, so it may not step out of it
        ERepositoryServer.Persistence.Helpers.CheckRepositoryName(repository, nameof(repository));

        this.EnsurePathsAreLoaded();

        // Created lazily in the same way as _paths; CompareExchange keeps the first dictionary if
        // two threads race.
        if (_resolvedPaths == null)
        {
          Interlocked.CompareExchange(ref _resolvedPaths, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), null);
        }

        string s;

        // Fast path under the shared read lock: a cached name returns without touching the file
        // system.
        try
        {
          _lock.EnterReadLock();

          if (_resolvedPaths.TryGetValue(repository, out s))
          { // resolved path is cached
            return s;
          }
        }
        finally
        {
          _lock.ExitReadLock();
        }

        // The lookup ignores case, because LoadPaths builds the dictionary with OrdinalIgnoreCase.
        _paths.TryGetValue(repository, out s);

        if (string.IsNullOrWhiteSpace(s))
        {
          _paths.TryGetValue("*", out s);

          if (string.IsNullOrWhiteSpace(s))
          {
            // Built-in template used when neither an exact nor a "*" entry exists. The
            // replacements below expand it in the same way as a stored one.
            s = @"{cgmserver}\data\erepository\{database}\{repository}";
          }
          else if (s.IndexOf("{repository}") < 0 && s.IndexOf("{repo}") < 0)
          {
            // Only the shared "*" template must vary by repository. A template stored for one
            // specific repository is exempt from this check.
            throw new InvalidOperationException($"Default repository path '{s}' does not contain '{{repository}}' placeholder string.");
          }
        }

        // Quotes and spaces around a stored template are dropped before expansion. Short and long
        // placeholder spellings are both replaced, so {db} and {database}, and {repo} and
        // {repository}, are interchangeable.
        s = s.Trim(new char[] { '"', ' ' });
        s = s.Replace(@"{cgmserver}", _valvivexServerPath);
        s = s.Replace(@"{database}", _dbName);
        s = s.Replace(@"{db}", _dbName);
        s = s.Replace(@"{repository}", repository);
        s = s.Replace(@"{repo}", repository);

        // Normalises relative segments, so the cached value is an absolute path that
        // CombineRepositoryPath can prefix-check against.
        s = Path.GetFullPath(s);

        if (!Directory.Exists(s))
        {
          Directory.CreateDirectory(s);
          // Access rules are applied only to folders created here, and only on Windows. An
          // existing folder keeps its current security.
          if (Environment.OSVersion.Platform == PlatformID.Win32NT)
          { // Windows ACLs only
            ERepositoryServer.Persistence.Helpers.SetDirectorySecurity(s, admins: true, system: true, locService: true, netService: true);
          }
        }

        // Another thread may have resolved the same name while this one created the folder. The
        // upgradeable lock rechecks and keeps the first stored path, so all callers return the
        // same string.
        try
        {
          _lock.EnterUpgradeableReadLock();
          string resolvedPath;
          if (_resolvedPaths.TryGetValue(repository, out resolvedPath))
          {
            s = resolvedPath;
          }
          else
          {
            try
            {
              _lock.EnterWriteLock();
              _resolvedPaths[repository] = s;
            }
            finally
            {
              _lock.ExitWriteLock();
            }
          }
        }
        finally
        {
          _lock.ExitUpgradeableReadLock();
        }

        System.Diagnostics.Trace.WriteLine($"The repository '{repository}' is using path '{s}'.");

        return s;
      }


      /// <summary>
      /// Reads every row of erepository.paths in a short transaction on a connection of its own. It
      /// takes no part in any caller's transaction.
      /// </summary>
      private static Dictionary<string, string> LoadPaths(string connectionString)
      {
        Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using (var cn = new NpgsqlConnection(connectionString))
        {
          cn.Open();
          using (var t = cn.BeginTransaction())
          {
            using (var cmd = new NpgsqlCommand("SELECT repository, path FROM erepository.paths", t.Connection, t))
            using (var r = cmd.ExecuteReader())
            {
              while (r.Read())
              {
                string repository = r["repository"] as string;
                string path = r["path"] as string;
                // overwrite duplicates end use the last
                paths[repository] = path;
              }
            }
            t.Commit();
          }
        }
        return paths;
      }
    }

    private static string _valvivexServerPath;
    private static string _valvivexServerPort;

    /// <summary>
    /// Resolved on first use and then shared; CompareExchange stores the value only if no other
    /// thread stored one first.
    /// </summary>
    private static string ValvivexServerPath
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_valvivexServerPath))
        {
          string value = ERepositoryServer.Persistence.Helpers.ResolveValvivexServerRootDir();
          Interlocked.CompareExchange(ref _valvivexServerPath, value, null);
        }
        return _valvivexServerPath;
      }
    }

    /// <summary>
    /// PostgreSQL port read from the server configuration on first use and cached for the process,
    /// in the same way as ValvivexServerPath.
    /// </summary>
    private static string ValvivexServerPort
    {
      get
      {
        if (string.IsNullOrWhiteSpace(_valvivexServerPort))
        {
          cgmserverlib.ValvivexServerConfig config = new cgmserverlib.ValvivexServerConfig();
          string value = config.ResolvePostgressPort();
          Interlocked.CompareExchange(ref _valvivexServerPort, value, null);
        }
        return _valvivexServerPort;
      }
    }

    /// <summary>
    /// Builds the connection string for the local host with the erepository user. When no database
    /// name is given, the string carries no Database key.
    /// </summary>
    private static string CreateConnectionString(string dbName)
    {
      string s = string.Format(CONNECTION_STRING_MASK, ValvivexServerPort, "erepository", "DB_PASSWORD_PLACEHOLDER");
      if (!string.IsNullOrWhiteSpace(dbName))
      {
        s += $"Database={dbName};";
      }

      return s;
    }

    /// <summary>
    /// Returns the cached RepInfo for a tenant. On a miss it asks the server client for the
    /// tenant's database id, subscribing the tenant and asking again when the first lookup fails.
    /// It then initialises the erepository module at VERSION and caches the result. Lookups of an
    /// already cached tenant take only the read lock. Two threads missing together both call the
    /// server, but only the first RepInfo is stored and both return it.
    /// </summary>
    internal static RepInfo GetRepositoryConnectionInfo(ERepositoryServer.Tenant tenant)
    {
      if (tenant == null)
      {
        throw new ArgumentNullException(nameof(tenant));
      }

      RepInfo repInfo;

      try
      {
        _connStrCacheLock.EnterReadLock();

        if (_connStrCache.TryGetValue(tenant, out repInfo))
        {
          return repInfo;
        }
      }
      finally
      {
        _connStrCacheLock.ExitReadLock();
      }

      var valvivexServerClient = new valvivex.servermanager.ValvivexServerClient();

      System.Xml.XmlElement doc;
      string valvivexServerPath;
      string dbName;

      Guid dbid;
      if (!valvivexServerClient.AisGetInfoByUrl(out doc, out valvivexServerPath, out dbName, out dbid, tenant.AisType, tenant.AisUrl))
      {
        valvivexServerClient.AisSubscribe(out doc, tenant.AisType, tenant.AisUrl, string.Empty);
        valvivexServerClient.AisGetInfoByUrl(out doc, out dbName, out valvivexServerPath, out dbid, tenant.AisType, tenant.AisUrl);
      }

      doc = valvivexServerClient.AisInitModule(dbid, "erepository", VERSION);

      // The database name is "ais" followed by the id as 32 hex digits without hyphens (Guid
      // format "N"). The same name goes into the connection string and the {database} placeholder.
      string valvivexDbName = "ais" + dbid.ToString("N");
      repInfo = new RepInfo(CreateConnectionString(valvivexDbName), ValvivexServerPath, valvivexDbName);

      // Double-checked insert: the upgradeable lock lets only one thread at a time recheck and
      // write.
      try
      {
        _connStrCacheLock.EnterUpgradeableReadLock();

        if (_connStrCache.TryGetValue(tenant, out RepInfo repInfo2))
        {
          repInfo = repInfo2;
        }
        else
        {
          try
          {
            _connStrCacheLock.EnterWriteLock();
            _connStrCache[tenant] = repInfo;
          }
          finally
          {
            _connStrCacheLock.ExitWriteLock();
          }
        }
      }
      finally
      {
        _connStrCacheLock.ExitUpgradeableReadLock();
      }
      return repInfo;
    }

    /// <summary>
    /// Lists the subscribed databases from the server configuration and returns a tenant for each
    /// one whose application info declares an erepository schema. An entry that raises
    /// UriFormatException is traced and skipped, so one bad entry does not hide the others.
    /// </summary>
    private static ERepositoryServer.Tenant[] GetTenants()
    {
      List<ERepositoryServer.Tenant> tenantsErep = new List<ERepositoryServer.Tenant>();
      List<ERepositoryServer.Tenant> tenantsAll = new List<ERepositoryServer.Tenant>();

      foreach (var dbInfo in valvivex.servercore.AisSubscribers.GetAisList(new valvivex.lib.ValvivexContainer().Resolve<valvivex.lib.IValvivexServerConfig2>()).ToArray())
      {

        try
        {
          System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|database|{DateTime.Now.ToString("o")}|{dbInfo.DbName}");
          System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|ais|{DateTime.Now.ToString("o")}|{dbInfo.AisType}|{dbInfo.AisUrl}|{dbInfo.ApplicationInfo?.OuterXml}|{dbInfo.Dbid}|{dbInfo.DbName}|{dbInfo.Doc?.OuterXml}");

          var tenant = new ERepositoryServer.Tenant(dbInfo.AisType, dbInfo.AisUrl.OriginalString);

          // The tenant's Tag carries the database name.
          tenant.Tag = dbInfo.DbName;

          tenantsAll.Add(tenant);


          var doc = dbInfo.ApplicationInfo;
          // The XPath looks for a schema element named erepository under /aisDb/schemas. Databases
          // without application info, or without that element, are not returned.
          if (doc != null && (doc.SelectSingleNode("/aisDb/schemas/schema[@name='erepository']") != null))
          {
            System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|erepository schema found|{DateTime.Now.ToString("o")}|{dbInfo.AisType}|{dbInfo.AisUrl}|{dbInfo.Dbid}");
            tenantsErep.Add(tenant);
          }
        }
        catch (UriFormatException)
        {
          System.Diagnostics.Trace.WriteLineIf(ssIntf.Enabled, $"[{ssIntf.DisplayName}]|database has invalid AisUrl|{DateTime.Now.ToString("o")}|{dbInfo.DbName}|{dbInfo.Doc?.OuterXml}");
        }

      }

      return tenantsErep.ToArray();
    }

    /// <summary>
    /// Standalone overload. It wraps the check in an ATransaction built from state, so it joins a
    /// caller's transaction when one is passed and otherwise opens and commits its own.
    /// </summary>
    internal static bool ExistsFile(string cnString, ERepositoryServer.FileIdentifier file, object state)
    {
      bool result;
      using (var t = new ATransaction(cnString, state))
      {
        result = ExistsFile(t, file);
        t.Commit();
      }
      return result;
    }

    /// <summary>
    /// PostgreSQL returns COUNT(*) as bigint, hence the cast to long. The FileID string must parse
    /// as a Guid, or the Guid constructor throws before the query runs.
    /// </summary>
    private static bool ExistsFile(NpgsqlTransaction t, ERepositoryServer.FileIdentifier file)
    {
      bool exists = false;
      using (var cmd = new NpgsqlCommand(
        "SELECT COUNT(*) FROM erepository.metadata WHERE repository=@repository AND fileid=@fileid",
        t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@repository", file.Repository);
        cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
        exists = (long)cmd.ExecuteScalar() > 0;
      }
      return exists;
    }

    /// <summary>
    /// Creates a new file. It picks a new Guid id, builds the path from the requested or default
    /// folder and name, writes the content while hashing it, stamps the file times and inserts the
    /// metadata row. The folder defaults to the current day as yyyyMMdd and the name to the
    /// upper-case id, with the extension appended after a dot when given. Example: no folder, name
    /// or extension gives &lt;day&gt;\&lt;ID&gt;; extension "pdf" gives &lt;day&gt;\&lt;ID&gt;.pdf.
    /// </summary>
    internal static ERepositoryServer.FileIdentifier AddFile(string cnString, string repositoryPath, string repository, ERepositoryServer.Persistence.FileNewMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      if (string.IsNullOrEmpty(repository))
      {
        throw new ArgumentNullException(nameof(repository));
      }

      if (metadata == null)
      {
        throw new ArgumentNullException(nameof(metadata));
      }

      if (content == null)
      {
        throw new ArgumentNullException(nameof(content));
      }

      Guid fileId = Guid.NewGuid();

      // The id is kept as upper-case Guid text, the same format CreateMetadata produces for ids
      // read back from the database.
      var fileIdentifier = new ERepositoryServer.FileIdentifier(repository, fileId.ToString().ToUpperInvariant());

      // One timestamp serves the default folder name, the file times and the Created and Modified
      // columns, so they agree.
      DateTime dateTime = DateTime.Now;

      string fileRepDirName = metadata.DirectoryName;
      if (string.IsNullOrWhiteSpace(fileRepDirName))
      {
        fileRepDirName = GetDefaultRepositoryDirName(dateTime);
      }
      string fileName = metadata.FileName;
      if (string.IsNullOrWhiteSpace(fileName))
      {
        fileName = GetDefaultFileName(fileId);
      }
      if (!string.IsNullOrWhiteSpace(metadata.FileExtension))
      {
        fileName += "." + metadata.FileExtension;
      }
      // CombineRepositoryPath rejects a folder or file name that climbs out of the repository
      // root, for example a DirectoryName of "..\other".
      string fullFileName = CombineRepositoryPath(repositoryPath, Path.Combine(fileRepDirName, fileName));
      // Early rejection. SaveNewFile also opens the file with FileMode.CreateNew, so a file that
      // appears between this check and the write still fails.
      if (File.Exists(fullFileName))
      {
        throw new ERepositoryServer.Persistence.FileExistsException($"Cannot add new file to the repository '{repository}', because file '{fullFileName}' already exists on disk.");
      }
      bool saved = false;
      try
      {
        string hash = SaveNewFile(fullFileName, content);
        saved = true;

        // Created and Modified are taken from the FileInfo after the times are set, so the columns
        // carry the file's timestamps.
        var fi = new FileInfo(fullFileName);
        fi.LastWriteTime = dateTime;
        fi.CreationTime = dateTime;

        var newMetadata = new ERepositoryServer.Persistence.FileMetadata()
        {
          Repository = fileIdentifier.Repository,
          FileID = fileIdentifier.FileID,
          FilePath = Path.Combine(fileRepDirName, fileName),
          FileDate = metadata.FileDate,
          PatientID = metadata.PatientID,
          VisitID = metadata.VisitID,
          Created = fi.CreationTime,
          Modified = fi.LastWriteTime,
          Creator = metadata.Creator,
          SignatureCertificateThumbprint = metadata.SignatureCertificateThumbprint,
          SignatureExpiration = metadata.SignatureExpiration,
          SignatureState = metadata.SignatureState,
          Tag = metadata.Tag,
          Sha256 = hash,
          Length = fi.Length
        };
        // AddMetadata runs in its own ATransaction and logs a Create entry when logInfo is given.
        // A duplicate id there raises FileExistsException, which triggers the cleanup below.
        AddMetadata(cnString, newMetadata, logInfo, state);
      }
      catch
      {
        try
        {
          // a file that another request created first is not this request's to delete
          if (saved)
          {
            File.Delete(fullFileName);
          }
        }
        catch (Exception ex)
        {
          System.Diagnostics.Trace.WriteLine(ex.ToString());
        }
        throw;
      }

      return fileIdentifier;
    }

    /// <summary>
    /// Upsert keyed by (fileid, repository). The CTE updates an existing row and returns it, and
    /// the INSERT runs only when the update touched nothing. Unlike UpdateFileMetadata, it
    /// overwrites every column, including path, times, creator and hash. Empty optional strings
    /// (patient, visit, thumbprint, hash, tag) are written as NULL.
    /// </summary>
    private static void RestoreMetadata(NpgsqlTransaction t, ERepositoryServer.Persistence.FileMetadata metadata)
    {
      if (t == null)
      {
        throw new ArgumentNullException(nameof(t));
      }

      if (metadata == null)
      {
        throw new ArgumentNullException(nameof(metadata));
      }

      const string sqlCommand = @"
WITH upsert AS
(
	UPDATE 
		erepository.metadata 
	SET 
		filepath = @filepath,
		filedate = @filedate,
		patientid = @patientid,
		visitid = @visitid,
		modified = @modified,
		created = @created,
		creator = @creator,
		signaturecertificatethumbnail = @signaturecertificatethumbnail,
		signatureexpiration = @signatureexpiration,
		signaturestate = @signaturestate,
		sha256 = @sha256,
		tag = @tag
	WHERE 
		fileid = @fileid AND
		repository = @repository
	RETURNING *
)
INSERT INTO 
	erepository.metadata(
		fileid,
		repository,
		filepath,
		filedate,
		patientid,
		visitid,
		modified,
		created,
		creator,
		signaturecertificatethumbnail,
		signatureexpiration,
		signaturestate,
		sha256,
		tag) 
	SELECT 
		@fileid,
		@repository,
		@filepath,
		@filedate,
		@patientid,
		@visitid,
		@modified,
		@created,
		@creator,
		@signaturecertificatethumbnail,
		@signatureexpiration,
		@signaturestate,
		@sha256,
		@tag 
WHERE NOT EXISTS (SELECT 1 FROM upsert);
";

      using (NpgsqlCommand cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@fileid", new Guid(metadata.FileID));
        cmd.Parameters.AddWithValue("@repository", metadata.Repository);
        cmd.Parameters.AddWithValue("@filepath", metadata.FilePath);
        cmd.Parameters.AddWithValue("@filedate", metadata.FileDate.HasValue ? (object)metadata.FileDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@patientid", string.IsNullOrEmpty(metadata.PatientID) ? DBNull.Value : (object)metadata.PatientID);
        cmd.Parameters.AddWithValue("@visitid", string.IsNullOrEmpty(metadata.VisitID) ? DBNull.Value : (object)metadata.VisitID);
        cmd.Parameters.AddWithValue("@modified", metadata.Modified);
        cmd.Parameters.AddWithValue("@created", metadata.Created);
        cmd.Parameters.AddWithValue("@creator", metadata.Creator);
        cmd.Parameters.AddWithValue("@signaturecertificatethumbnail", string.IsNullOrEmpty(metadata.SignatureCertificateThumbprint) ? DBNull.Value : (object)metadata.SignatureCertificateThumbprint);
        cmd.Parameters.AddWithValue("@signatureexpiration", metadata.SignatureExpiration.HasValue ? (object)metadata.SignatureExpiration.Value : DBNull.Value);
        // The signature state enum is stored as its integer value, and CreateMetadata casts it
        // back.
        cmd.Parameters.AddWithValue("@signaturestate", metadata.SignatureState.HasValue ? (object)(int)metadata.SignatureState.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@sha256", string.IsNullOrEmpty(metadata.Sha256) ? DBNull.Value : (object)metadata.Sha256);
        cmd.Parameters.AddWithValue("@tag", string.IsNullOrEmpty(metadata.Tag) ? DBNull.Value : (object)metadata.Tag);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Restores a file from a record. With content, the stream is written to a temporary name
    /// beside the target and checked against the declared length and SHA-256, and the record takes
    /// the measured values. Without content, a file already on disk is verified the same way and
    /// kept; if none exists, the record is restored with Length -1. The row upsert, the optional
    /// Update log entry and the move of the temporary file into place all happen before the
    /// transaction commits.
    /// </summary>
    internal static void RestoreFile(string cnString, string repositoryPath, ERepositoryServer.Persistence.FileMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      if (metadata == null)
      {
        throw new ArgumentNullException(nameof(metadata));
      }

      // Content may be omitted only when metadata.Length is negative, meaning the record describes
      // no stored bytes.
      if (content == null && metadata.Length >= 0)
      {
        throw new ArgumentNullException(nameof(content), "Content is required if metadata.Length >= 0");
      }

      if (content != null && !content.CanRead)
      {
        throw new ArgumentException("The stream is not readable", nameof(content));
      }

      var fileIdentifier = new ERepositoryServer.FileIdentifier(metadata.Repository, metadata.FileID);

      string fullFilePath = CombineRepositoryPath(repositoryPath, metadata.FilePath);

      string fileName = Path.GetFileName(fullFilePath);
      // The temporary name is "_tmp_" plus a random name without its dot plus the real file name.
      // It sits in the target's own folder, so the later File.Move stays within one directory.
      string baseName = "_tmp_" + Path.GetRandomFileName().Replace(".", "") + "_";
      string tmpPath = Path.Combine(Path.GetDirectoryName(fullFilePath), baseName + fileName);

      bool restoreContent = content != null;
      if (restoreContent)
      {
        string hash = SaveNewFile(tmpPath, content);

        var fi = new FileInfo(tmpPath);
        // A negative declared length skips the length check, and an empty declared hash skips the
        // hash check. The hash comparison ignores case.
        if (metadata.Length >= 0 && (metadata.Length != fi.Length))
        {
          // The temporary file is removed before throwing; nothing has touched the database yet.
          File.Delete(tmpPath);
          throw new InvalidOperationException($"Invalid length of the file ID='{metadata.FileID}' repository='{metadata.Repository}' path='{metadata.FilePath}'. Declared length: {metadata.Length}, content length: {fi.Length}.");
        }
        if (!string.IsNullOrEmpty(metadata.Sha256) && !string.Equals(hash, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
        {
          File.Delete(tmpPath);
          throw new InvalidOperationException($"Invalid SHA256 hash of the file ID='{metadata.FileID}' repository='{metadata.Repository}' path='{metadata.FilePath}'. Declared hash: '{metadata.Sha256}', content hash: '{hash}'.");
        }

        fi.LastWriteTime = metadata.Modified;
        fi.CreationTime = metadata.Created;

        // The measured values replace the declared ones, so the row written below describes what
        // is on disk.
        metadata.Length = fi.Length;
        metadata.Sha256 = hash;
      }
      else
      {
        if (File.Exists(fullFilePath))
        {
          var fi = new FileInfo(fullFilePath);
          if (metadata.Length >= 0 && (metadata.Length != fi.Length))
          {
            throw new InvalidOperationException($"Content of the file ID='{metadata.FileID}' repository='{metadata.Repository}' path='{metadata.FilePath}' already exists with different length.");
          }
          string hash =  GetFileHash(fullFilePath);
          if (!string.IsNullOrEmpty(metadata.Sha256) && !string.Equals(hash, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
          {
            throw new InvalidOperationException($"Content of the file ID='{metadata.FileID}' repository='{metadata.Repository}' path='{metadata.FilePath}' already exists with different SHA256 hash.");
          }

          fi.LastWriteTime = metadata.Modified;
          fi.CreationTime = metadata.Created;

          metadata.Length = fi.Length;
          metadata.Sha256 = hash;
          // Clearing tmpPath tells the transaction block below that there is nothing to move.
          tmpPath = null;
        }
        else
        {
          // -1 is the same marker UpdateLength uses for a file missing on disk.
          metadata.Length = - 1;
          tmpPath = null;
        }
      }

      using (ATransaction t = new ATransaction(cnString, state))
      {
        RestoreMetadata(t, metadata);

        if (logInfo != null)
        {
          LogOperation(t, new Guid(fileIdentifier.FileID), fileIdentifier.Repository, logInfo, ERepositoryServer.Persistence.OperationType.Update, null);
        }

        // An existing target is deleted and replaced, and otherwise its folder is created first.
        // Both steps happen inside the transaction, before Commit.
        if (!string.IsNullOrWhiteSpace(tmpPath))
        {
          if (File.Exists(fullFilePath))
          {
            File.Delete(fullFilePath);
          }
          else
          {
            Directory.CreateDirectory(Path.GetDirectoryName(fullFilePath));
          }
          File.Move(tmpPath, fullFilePath);
        }
        t.Commit();
      }
    }

    /// <summary>
    /// Folder name for files added without one: the date formatted as yyyyMMdd.
    /// </summary>
    private static string GetDefaultRepositoryDirName(DateTime dateTime)
    {
      return dateTime.ToString("yyyyMMdd");
    }

    /// <summary>
    /// Joins a stored relative path to the repository root and refuses any result outside it. Both
    /// sides are normalised with GetFullPath, and the prefix ends with a separator. So a root of
    /// C:\rep accepts a\b.pdf but rejects ..\x (which becomes C:\x) and a sibling such as C:\rep2.
    /// The comparison ignores case.
    /// </summary>
    private static string CombineRepositoryPath(string repositoryPath, string relativePath)
    {
      string basePath = Path.GetFullPath(repositoryPath);
      string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
      string prefix = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
      {
        throw new ArgumentException($"The file path '{relativePath}' points outside of the repository folder.", nameof(relativePath));
      }
      return fullPath;
    }

    /// <summary>
    /// Default file name: the id in upper case with hyphens, the same text as the FileID.
    /// </summary>
    private static string GetDefaultFileName(Guid fileID)
    {
      return fileID.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Builds folder\name[.ext]. The folder and name are required and the extension is optional.
    /// </summary>
    private static string CreateRepositoryFilePath(string fileRepDirName, string fileName, string fileExt)
    {
      if (string.IsNullOrWhiteSpace(fileRepDirName))
      {
        throw new ArgumentNullException(nameof(fileRepDirName));
      }

      if (string.IsNullOrEmpty(fileName))
      {
        throw new ArgumentNullException(nameof(fileName));
      }

      string fileNameExt = fileName;

      if (!string.IsNullOrWhiteSpace(fileExt))
      {
        fileNameExt += "." + fileExt;
      }

      return Path.Combine(fileRepDirName, fileNameExt);
    }

    /// <summary>
    /// Writes the stream to a file that must not exist yet and returns the hex SHA-256 of the
    /// written bytes. CreateNew makes the open fail if the file appears after the existence check,
    /// and FileShare.Read lets readers open the file while it is being written. The bytes pass
    /// through a CryptoStream, so hashing and writing take one pass over the content.
    /// </summary>
    internal static string SaveNewFile(string fullFileName, Stream content)
    {
      if (string.IsNullOrEmpty(fullFileName))
      {
        throw new ArgumentNullException(nameof(fullFileName));
      }

      if (content == null)
      {
        throw new ArgumentNullException(nameof(content));
      }

      if (File.Exists(fullFileName))
      {
        throw new ERepositoryServer.Persistence.FileExistsException(string.Format(Properties.Resources.IO_FILE_0_EXISTS_EX, fullFileName));
      }

      // Missing folders, such as a new day folder, are created on demand.
      string dir = Path.GetDirectoryName(fullFileName);
      if (!Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
      }


      string result = null;
      using (FileStream output = new FileStream(fullFileName, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
      {
        try
        {
          using (SHA256 sha256 = SHA256.Create())
          {
            using (CryptoStream cs = new CryptoStream(output, sha256, CryptoStreamMode.Write))
            {
              content.CopyTo(cs);
              // FlushFinalBlock completes the hash, and sha256.Hash is read only after that.
              cs.FlushFinalBlock();
            }

            result = ERepositoryServer.Persistence.Helpers.ToHexString(sha256.Hash);
          }
        }
        catch
        {
          // the partly written file is this call's own
          output.Dispose();
          File.Delete(fullFileName);
          throw;
        }
      }

      return result;
    }

    /// <summary>
    /// Hashes an existing file by reading it fully. RestoreFile uses it to verify content already
    /// on disk.
    /// </summary>
    private static string GetFileHash(string filePath)
    {
      byte[] hash;
      using (SHA256 sha256 = SHA256.Create())
      {
        using (FileStream fs = File.OpenRead(filePath))
        {
          hash = sha256.ComputeHash(fs);
        }
      }
      return ERepositoryServer.Persistence.Helpers.ToHexString(hash);
    }

    /// <summary>
    /// Records new content by writing Modified, hash and signature fields in one UPDATE. Signature
    /// arguments given as null are written as NULL. Zero affected rows means the record is gone,
    /// which is reported as FileNotFoundException.
    /// </summary>
    private static void UpdateModifiedHashAndSignature(NpgsqlTransaction t, ERepositoryServer.FileIdentifier file, DateTime modified, string hash, string signatureCertificateThumbprint, DateTime? signatureExpiration, ERepositoryServer.Persistence.FileSignatureState? signatureState)
    {
      using (var cmd = new NpgsqlCommand(
        "UPDATE erepository.metadata SET modified = @modified, sha256 = @sha256, signaturecertificatethumbnail = @signaturecertificatethumbnail, signatureexpiration = @signatureexpiration, signaturestate = @signaturestate WHERE repository = @repository AND fileid = @fileid",
        t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
        cmd.Parameters.AddWithValue("@repository", file.Repository);
        cmd.Parameters.AddWithValue("@modified", modified);
        cmd.Parameters.AddWithValue("@sha256", hash);
        cmd.Parameters.AddWithValue("@signaturecertificatethumbnail", string.IsNullOrEmpty(signatureCertificateThumbprint) ? DBNull.Value : (object)signatureCertificateThumbprint);
        cmd.Parameters.AddWithValue("@signatureexpiration", signatureExpiration.HasValue ? (object)signatureExpiration.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@signaturestate", signatureState.HasValue ? (object)(int)signatureState.Value : DBNull.Value);

        if (cmd.ExecuteNonQuery() == 0)
        {
          throw new System.IO.FileNotFoundException(string.Format(Properties.Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));
        }
      }
    }

    /// <summary>
    /// Inserts one metadata row after checking that the (repository, fileid) pair is free. When
    /// logInfo is set, it logs a Create operation in the same transaction, so the row and its log
    /// entry commit together.
    /// </summary>
    internal static void AddMetadata(string cnString, ERepositoryServer.Persistence.FileMetadata metadata, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      if (string.IsNullOrEmpty(cnString))
      {
        throw new ArgumentNullException(nameof(cnString));
      }
      if (metadata == null)
      {
        throw new ArgumentNullException(nameof(metadata));
      }

      using (var t = new ATransaction(cnString, state))
      {
        if (ExistsFile(t, new ERepositoryServer.FileIdentifier(metadata.Repository, metadata.FileID)))
        {
          throw new ERepositoryServer.Persistence.FileExistsException($"File with ID '{metadata.FileID}' already exists in repository '{metadata.Repository}'.");
        }

        const string sqlCommand = @"
INSERT INTO 
	erepository.metadata(
		fileid,
		repository,
		filepath,
		filedate,
		patientid,
		visitid,
		modified,
		created,
		creator,
		signaturecertificatethumbnail,
		signatureexpiration,
		signaturestate,
		sha256,
		tag) 
	SELECT 
		@fileid,
		@repository,
		@filepath,
		@filedate,
		@patientid,
		@visitid,
		@modified,
		@created,
		@creator,
		@signaturecertificatethumbnail,
		@signatureexpiration,
		@signaturestate,
		@sha256,
		@tag
";

        // Parsed once and reused for the insert and the log entry.
        Guid fileIdGuid = new Guid(metadata.FileID);

        using (NpgsqlCommand cmd = t.CreateCommand(sqlCommand))
        {
          cmd.Parameters.AddWithValue("@fileid", fileIdGuid);
          cmd.Parameters.AddWithValue("@repository", metadata.Repository);
          cmd.Parameters.AddWithValue("@filepath", metadata.FilePath);
          cmd.Parameters.AddWithValue("@filedate", metadata.FileDate.HasValue ? (object)metadata.FileDate.Value : DBNull.Value);
          cmd.Parameters.AddWithValue("@patientid", string.IsNullOrEmpty(metadata.PatientID) ? DBNull.Value : (object)metadata.PatientID);
          cmd.Parameters.AddWithValue("@visitid", string.IsNullOrEmpty(metadata.VisitID) ? DBNull.Value : (object)metadata.VisitID);
          cmd.Parameters.AddWithValue("@modified", metadata.Modified);
          cmd.Parameters.AddWithValue("@created", metadata.Created);
          cmd.Parameters.AddWithValue("@creator", metadata.Creator);
          cmd.Parameters.AddWithValue("@signaturecertificatethumbnail", string.IsNullOrEmpty(metadata.SignatureCertificateThumbprint) ? DBNull.Value : (object)metadata.SignatureCertificateThumbprint);
          cmd.Parameters.AddWithValue("@signatureexpiration", metadata.SignatureExpiration.HasValue ? (object)metadata.SignatureExpiration.Value : DBNull.Value);
          cmd.Parameters.AddWithValue("@signaturestate", metadata.SignatureState.HasValue ? (object)(int)metadata.SignatureState.Value : DBNull.Value);
          cmd.Parameters.AddWithValue("@sha256", string.IsNullOrEmpty(metadata.Sha256) ? DBNull.Value : (object)metadata.Sha256);

          cmd.Parameters.AddWithValue("@tag", string.IsNullOrEmpty(metadata.Tag) ? DBNull.Value : (object)metadata.Tag);

          cmd.ExecuteNonQuery();
        }

        if (logInfo != null)
        {
          LogOperation(t, fileIdGuid, metadata.Repository, logInfo, ERepositoryServer.Persistence.OperationType.Create, null);
        }
        t.Commit();
      }
    }

    /// <summary>
    /// Appends one audit row stamped with the local time. The operation enum is stored as int and
    /// an empty parameters string as NULL.
    /// </summary>
    private static void LogOperation(NpgsqlTransaction t, Guid fileIdGuid, string repository, ERepositoryServer.Persistence.LogInfo logInfo, ERepositoryServer.Persistence.OperationType operation, string parameters)
    {
      const string sqlCommand = @"
INSERT INTO erepository.log(
	fileid,
	repository,
	datetime,
	clientmachinename,
	authusername,
	operation,
	parameters)
VALUES(
	@fileid,
	@repository,
	@datetime,
	@clientmachinename,
	@authusername,
	@operation,
	@parameters)
";

      using (NpgsqlCommand cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@fileid", fileIdGuid);
        cmd.Parameters.AddWithValue("@repository", repository);
        cmd.Parameters.AddWithValue("@datetime", DateTime.Now);
        cmd.Parameters.AddWithValue("@clientmachinename", logInfo.ClientMachineName);
        cmd.Parameters.AddWithValue("@authusername", logInfo.AuthUserName);
        cmd.Parameters.AddWithValue("@operation", (int)operation);
        cmd.Parameters.AddWithValue("@parameters", string.IsNullOrEmpty(parameters) ? DBNull.Value : (object)parameters);
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Logs in an ATransaction of its own, for callers such as LoadFileContent that hold no
    /// transaction at that point.
    /// </summary>
    private static void LogOperation(string cnString, Guid fileIdGuid, string repository, ERepositoryServer.Persistence.LogInfo logInfo, ERepositoryServer.Persistence.OperationType operation, string parameters, object state)
    {
      using (var t = new ATransaction(cnString, state))
      {
        LogOperation(t, fileIdGuid, repository, logInfo, operation, parameters);
        t.Commit();
      }
    }

    /// <summary>
    /// Opens the file for reading and logs a Read operation. It returns null when the record exists
    /// but the file is gone from disk; a missing record raises FileNotFoundException from
    /// LoadFullFilePath. The caller owns the returned stream, but if logging fails the stream is
    /// closed here before the exception propagates.
    /// </summary>
    internal static Stream LoadFileContent(string cnString, string repositoryPath, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      if (string.IsNullOrEmpty(cnString))
      {
        throw new ArgumentNullException(nameof(cnString));
      }
      if (file == null)
      {
        throw new ArgumentNullException(nameof(file));
      }

      Stream result = null;
      string fullFilePath = LoadFullFilePath(cnString, repositoryPath, file, state);
      if (!string.IsNullOrWhiteSpace(fullFilePath) && File.Exists(fullFilePath))
      {
        result = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        if (logInfo != null)
        {
          try
          {
            LogOperation(cnString, new Guid(file.FileID), file.Repository, logInfo, ERepositoryServer.Persistence.OperationType.Read, null, state);
          }
          catch
          {
            result.Dispose();
            throw;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Reads the stored relative path for a file id and turns it into an absolute path inside the
    /// repository root. A missing row and a blank path both raise FileNotFoundException.
    /// </summary>
    internal static string LoadFullFilePath(string cnString, string repositoryPath, ERepositoryServer.FileIdentifier file, object state)
    {
      if (string.IsNullOrEmpty(cnString))
      {
        throw new ArgumentNullException(nameof(cnString));
      }
      if (file == null)
      {
        throw new ArgumentNullException(nameof(file));
      }

      string filePath;
      using (var t = new ATransaction(cnString, state))
      {
        using (var cmd = t.CreateCommand("SELECT filepath FROM erepository.metadata WHERE repository=@repository AND fileid=@fileid"))
        {
          cmd.Parameters.AddWithValue("@repository", file.Repository);
          cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
          filePath = cmd.ExecuteScalar() as string;
        }
        t.Commit();
      }

      if (string.IsNullOrWhiteSpace(filePath))
      {
        throw new FileNotFoundException(string.Format(Properties.Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));
      }

      return CombineRepositoryPath(repositoryPath, filePath);
    }

    /// <summary>
    /// Lookup from tenant to RepInfo to repository folder; the folder is created if it does not
    /// exist.
    /// </summary>
    internal static string GetRepositoryPath(ERepositoryServer.Tenant tenant, string repository)
    {
      if (tenant == null)
      {
        throw new ArgumentNullException(nameof(tenant));
      }
      if (string.IsNullOrWhiteSpace(repository))
      {
        throw new ArgumentNullException(nameof(repository));
      }

      return Persistor.GetRepositoryConnectionInfo(tenant).GetRepositoryPath(repository);
    }

    /// <summary>
    /// Same as the string overload, but the connection string and repository folder are resolved
    /// from the tenant first.
    /// </summary>
    internal static string LoadFullFilePath(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, object state)
    {
      if (tenant == null)
      {
        throw new ArgumentNullException(nameof(tenant));
      }
      if (file == null)
      {
        throw new ArgumentNullException(nameof(file));
      }

      RepInfo repInfo = Persistor.GetRepositoryConnectionInfo(tenant);

      return LoadFullFilePath(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, state);
    }

    /// <summary>
    /// Reads the single metadata row for an identifier, or returns null when none exists. A second
    /// row raises NotSupportedException instead of one being picked. Length is not set here.
    /// </summary>
    private static ERepositoryServer.Persistence.FileMetadata LoadFileMetadata(NpgsqlTransaction t, ERepositoryServer.FileIdentifier file)
    {
      ERepositoryServer.Persistence.FileMetadata metadata = null;
      using (var cmd = new NpgsqlCommand(
        BASE_SELECT + " WHERE repository=@repository AND fileid=@fileid",
        t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@repository", file.Repository);
        cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
        using (var r = cmd.ExecuteReader())
        {
          int counter = 0;

          while (r.Read())
          {
            if (counter == 0)
            {
              metadata = CreateMetadata(r);
            }
            else
            {
              throw new NotSupportedException("Too many records");
            }
            counter++;
          }
        }
        return metadata;
      }
    }

    /// <summary>
    /// Deletes the record and then the file. The path is resolved first, so an unknown id raises
    /// FileNotFoundException before anything changes. The Delete log entry carries the full
    /// metadata as a query string, which GetLogRecords reads back to recover patient and visit ids
    /// once the row is gone.
    /// </summary>
    internal static bool DeleteFile(string cnString, string repositoryPath, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      int affectedRowCount;

      var fullFilePath = LoadFullFilePath(cnString, repositoryPath, file, state);

      using (var t = new ATransaction(cnString, state))
      {
        // The metadata is read before the delete so that the log entry can carry it.
        var metadata = LoadFileMetadata(t, file);

        using (var cmd = new NpgsqlCommand(
          "DELETE FROM erepository.metadata WHERE repository=@repository AND fileid=@fileid",
          t.Connection, t))
        {
          cmd.Parameters.AddWithValue("@repository", file.Repository);
          cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
          affectedRowCount = cmd.ExecuteNonQuery();
        }

        if (logInfo != null && affectedRowCount > 0)
        {
          LogOperation(t, new Guid(file.FileID), file.Repository, logInfo, ERepositoryServer.Persistence.OperationType.Delete, metadata.ToQueryString());
        }
        t.Commit();

        // The file is removed only after this call's Commit, so a failed database step leaves it
        // on disk.
        File.Delete(fullFilePath);
      }
      return affectedRowCount > 0;
    }

    /// <summary>
    /// Replaces metadata, content or both. New content is first written to a _tmpnew_ file. Inside
    /// the transaction, the rows are updated, the current file is renamed to _tmpbak_ and the new
    /// file renamed into place, then the transaction commits. The backup and commit flags record
    /// how far the renames got, so the catch block can undo them, and the finally block removes
    /// leftover temporary files.
    /// </summary>
    internal static void UpdateFile(string cnString, string repositoryPath, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.FileUpdateMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      if (string.IsNullOrWhiteSpace(cnString))
      {
        throw new ArgumentException($"'{nameof(cnString)}' cannot be null or whitespace.", nameof(cnString));
      }

      if (string.IsNullOrWhiteSpace(repositoryPath))
      {
        throw new ArgumentException($"'{nameof(repositoryPath)}' cannot be null or whitespace.", nameof(repositoryPath));
      }

      if (file == null)
      {
        throw new ArgumentNullException(nameof(file));
      }

      // At least one of metadata and content is required. A metadata-only update leaves the file
      // on disk untouched.
      if (metadata == null && content == null)
      {
        throw new ArgumentNullException("Both metadata and content are null.");
      }

      // The current row is read in a transaction of its own, before any file is written, to get
      // the stored path and creation time.
      ERepositoryServer.Persistence.FileMetadata dbm;
      using (var t = new ATransaction(cnString, state))
      {
        dbm = LoadFileMetadata(t, file);
        t.Commit();
      }

      if (dbm == null)
      {
        throw new FileNotFoundException(string.Format(Properties.Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));
      }

      string fullPath = CombineRepositoryPath(repositoryPath, dbm.FilePath);
      string dir = Path.GetDirectoryName(fullPath);

      string fileName = Path.GetFileName(fullPath);

      // One random token names both temporary files, for example _tmpbak_<token>_scan.pdf and
      // _tmpnew_<token>_scan.pdf, so both sit next to the current file.
      string baseName = Path.GetRandomFileName().Replace(".", "");

      string fullBackPath = Path.Combine(dir, "_tmpbak_" + baseName + "_" + fileName);
      string fullNewPath = Path.Combine(dir, "_tmpnew_" + baseName + "_" + fileName);

      bool backup = false;
      bool commit = false;
      bool deleteTmpFiles = false;
      try
      {
        FileInfo newFi = null;
        string hash = null;
        if (content != null)
        {
          hash = SaveNewFile(fullNewPath, content);
          newFi = new FileInfo(fullNewPath);
          // The replacement keeps the stored creation time, and its write time becomes the new
          // Modified value.
          newFi.CreationTime = dbm.Created;
        }

        using (var t = new ATransaction(cnString, state))
        {
          if (metadata != null)
          {
            UpdateFileMetadata(t, file, metadata);
          }

          if (newFi != null)
          {
            // Runs after UpdateFileMetadata, so when both are given, the signature values written
            // here match those just set. With content alone, all three are null and the stored
            // signature is cleared.
            UpdateModifiedHashAndSignature(t, file, newFi.LastWriteTime, hash, metadata?.SignatureCertificateThumbprint, metadata?.SignatureExpiration, metadata?.SignatureState);

            if (logInfo != null)
            {
              LogOperation(t, new Guid(file.FileID), file.Repository, logInfo, ERepositoryServer.Persistence.OperationType.Update, null);
            }

            // The swap happens inside the transaction, before Commit. A failing Commit therefore
            // reaches the catch block with both renames done, and the previous content is put
            // back.
            File.Move(fullPath, fullBackPath);
            backup = true;
            File.Move(fullNewPath, fullPath);
            commit = true;
          }
          t.Commit();
        }
      }
      catch
      {
        try
        {
          // commit means both renames succeeded, so the new file goes back to its temporary name
          // and the backup returns to the real name. backup alone means only the first rename
          // happened.
          if (commit)
          {
            File.Move(fullPath, fullNewPath);
            File.Move(fullBackPath, fullPath);
          }
          else if (backup)
          {
            File.Move(fullBackPath, fullPath);
          }
        }
        catch
        {
          // If undoing the renames fails, the temporary files may hold the only good copy, so the
          // finally block leaves them in place.
          deleteTmpFiles = true;
        }

        throw;
      }
      finally
      {
        // Cleanup runs on success too. The backup of the old content and any unused new file are
        // deleted, but only while a file sits at the real name; if that name is empty, both
        // temporary files stay.
        if (!deleteTmpFiles)
        {
          try
          {
            if (File.Exists(fullPath))
            {
              if (File.Exists(fullNewPath))
              {
                File.Delete(fullNewPath);
              }
              if (File.Exists(fullBackPath))
              {
                File.Delete(fullBackPath);
              }
            }
          }
          catch (Exception ex)
          {
            System.Diagnostics.Trace.WriteLine(ex.ToString());
          }
        }
      }
    }

    /// <summary>
    /// Partial metadata update that sets only the client-editable columns; path, times, creator and
    /// hash keep their values. Empty values are written as NULL, so every listed column is
    /// overwritten rather than merged. Zero affected rows raises FileNotFoundException.
    /// </summary>
    private static void UpdateFileMetadata(NpgsqlTransaction t, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.FileUpdateMetadata metadata)
    {
      const string sqlCommand = @"
UPDATE 
	erepository.metadata 
SET 
	filedate = @filedate,
	patientid = @patientid,
	visitid = @visitid,
	signaturecertificatethumbnail = @signaturecertificatethumbnail,
	signatureexpiration = @signatureexpiration,
	signaturestate = @signaturestate,
	tag = @tag
WHERE 
	repository=@repository AND 
	fileid = @fileid
";

      using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
      {
        cmd.Parameters.AddWithValue("@fileid", new Guid(file.FileID));
        cmd.Parameters.AddWithValue("@repository", file.Repository);
        cmd.Parameters.AddWithValue("@filedate", metadata.FileDate.HasValue ? (object)metadata.FileDate.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@patientid", string.IsNullOrEmpty(metadata.PatientID) ? DBNull.Value : (object)metadata.PatientID);
        cmd.Parameters.AddWithValue("@visitid", string.IsNullOrEmpty(metadata.VisitID) ? DBNull.Value : (object)metadata.VisitID);
        cmd.Parameters.AddWithValue("@signaturecertificatethumbnail", string.IsNullOrEmpty(metadata.SignatureCertificateThumbprint) ? DBNull.Value : (object)metadata.SignatureCertificateThumbprint);
        cmd.Parameters.AddWithValue("@signatureexpiration", metadata.SignatureExpiration.HasValue ? (object)metadata.SignatureExpiration.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@signaturestate", metadata.SignatureState.HasValue ? (object)(int)metadata.SignatureState.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("@tag", string.IsNullOrEmpty(metadata.Tag) ? DBNull.Value : (object)metadata.Tag);

        if (cmd.ExecuteNonQuery() == 0)
        {
          throw new System.IO.FileNotFoundException(string.Format(Properties.Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, file.FileID, file.Repository));
        }
      }
    }

    /// <summary>
    /// Null and DBNull become an empty nullable; any other value goes through Get.
    /// </summary>
    private static T? GetNullable<T>(object obj) where T : struct
    {
      if (obj == null || obj is DBNull)
      {
        return null;
      }

      return Get<T>(obj);
    }

    /// <summary>
    /// Converts a column value. A value already of type T is returned as is. For reference types,
    /// null and DBNull become null. IConvertible values go through Convert.ChangeType, for example
    /// a long 5 read as int. Anything else is cast directly and throws if the types are
    /// incompatible.
    /// </summary>
    private static T Get<T>(object obj)
    {
      if (obj is T)
      {
        return (T)obj;
      }

      if (typeof(T).IsClass)
      {
        if (obj == null || obj is DBNull)
        {
          return default(T);
        }
      }

      if (obj is IConvertible)
      {
        return (T)Convert.ChangeType(obj, typeof(T));
      }
      return (T)obj;
    }

    /// <summary>
    /// Checks, before an upload, that the target path for a new file is free and inside the
    /// repository, using the same naming as AddFile. With no file name, a fresh random id is used,
    /// so the check then mainly tests that the folder stays inside the repository.
    /// </summary>
    private static void CheckNewFileMetadata(string cnString, string repositoryPath, ERepositoryServer.Persistence.FileNewMetadata metadata, object state)
    {
      string fileRepDirName = metadata.DirectoryName;
      if (string.IsNullOrWhiteSpace(fileRepDirName))
      {
        fileRepDirName = GetDefaultRepositoryDirName(DateTime.Now);
      }
      string fileName = metadata.FileName;
      if (string.IsNullOrWhiteSpace(fileName))
      {
        fileName = GetDefaultFileName(Guid.NewGuid());
      }
      string fullFileName = CombineRepositoryPath(repositoryPath, CreateRepositoryFilePath(fileRepDirName, fileName, metadata.FileExtension));
      if (File.Exists(fullFileName))
      {
        throw new ERepositoryServer.Persistence.FileExistsException();
      }
    }

    /// <summary>
    /// Reads all rows matching the filter, then measures each file on disk and drops those outside
    /// the filter's length bounds, because length is not a database column. Files missing on disk
    /// get Length -1.
    /// </summary>
    internal static ERepositoryServer.Persistence.FileMetadata[] ListFiles(RepInfo repInfo, ERepositoryServer.Persistence.MetadataFilter filter, object state)
    {
      if (repInfo == null)
      {
        throw new ArgumentNullException(nameof(repInfo));
      }

      var files = new List<ERepositoryServer.Persistence.FileMetadata>();

      using (var t = new ATransaction(repInfo.ConnectionString, state))
      {
        string sqlCommand = BASE_SELECT;

        MetadataFilterHelper filterHelper = null;
        if (filter != null)
        {
          filterHelper = new MetadataFilterHelper(filter);
          sqlCommand += filterHelper.CreateWhereClause();
        }

        using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
        {
          if (filterHelper != null)
          {
            filterHelper.CreateSqlParameters(cmd);
          }

          using (var r = cmd.ExecuteReader())
          {
            while (r.Read())
            {
              var metadata = CreateMetadata(r);
              files.Add(metadata);
            }
          }
        }
        t.Commit();
      }

      // Walks backwards so that RemoveAt does not shift rows still to be checked.
      for (int i = files.Count - 1; i >= 0; i--)
      {
        ERepositoryServer.Persistence.FileMetadata metadata = files[i];
        UpdateLength(repInfo.GetRepositoryPath(metadata.Repository), metadata);
        if (!ConformsLengthConditions(metadata, filter))
        {
          files.RemoveAt(i);
        }
      }

      return files.ToArray();
    }

    /// <summary>
    /// Returns one page of metadata and the total number of matches. The ORDER BY always ends with
    /// repository and fileid, so rows with equal sort keys keep the same order from page to page.
    /// Without a length filter, the database counts and pages with OFFSET/LIMIT. With one, every
    /// matching row is read and measured on disk, and the page is cut in memory.
    /// </summary>
    internal static ERepositoryServer.Persistence.FileMetadata[] ListFilesPaged(RepInfo repInfo, ERepositoryServer.Persistence.MetadataFilter filter, ERepositoryServer.Persistence.SortDescriptor[] order, int offset, int length, out int totalLength, object state)
    {
      if (repInfo == null)
      {
        throw new ArgumentNullException(nameof(repInfo));
      }

      if (offset < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Argument '{nameof(offset)}' must be >= 0. Current value is {offset}.");
      }

      if (length < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(length), length, $"Argument '{nameof(length)}' must be >= 0. Current value is {length}.");
      }

      if (order == null)
      {
        order = new ERepositoryServer.Persistence.SortDescriptor[0];
      }

      // Matching ignores case, so "fileid" also counts as FileID.
      bool orderByRepository = Array.Exists(order, s => string.Equals(s.PropertyName, nameof(ERepositoryServer.Persistence.FileMetadata.Repository), StringComparison.OrdinalIgnoreCase));
      bool orderFileID = Array.Exists(order, s => string.Equals(s.PropertyName, nameof(ERepositoryServer.Persistence.FileMetadata.FileID), StringComparison.OrdinalIgnoreCase));

      if (!orderByRepository || !orderFileID)
      {
        // sorting must always be stable - add sort by repository and fileid if they are not used in ordering
        var sorDir = order.Length == 0 ? ListSortDirection.Ascending : order[order.Length - 1].Direction;

        int n = order.Length;
        if (!orderByRepository)
        {
          n += 1;
        }
        if (!orderFileID)
        {
          n += 1;
        }
        // The appended keys take the direction of the last requested key, or ascending when none
        // was given. Example: [FileDate desc] becomes [FileDate desc, Repository desc, FileID
        // desc].
        var x = new ERepositoryServer.Persistence.SortDescriptor[n];
        Array.Copy(order, x, order.Length);
        n = order.Length;

        if (!orderByRepository)
        {
          x[n] = new ERepositoryServer.Persistence.SortDescriptor(nameof(ERepositoryServer.Persistence.FileMetadata.Repository), sorDir);
          n += 1;
        }
        if (!orderFileID)
        {
          x[n] = new ERepositoryServer.Persistence.SortDescriptor(nameof(ERepositoryServer.Persistence.FileMetadata.FileID), sorDir);
          n += 1;
        }
        order = x;
      }

      // The count uses the same WHERE clause as the data query, so the filter parameters must be
      // added to both commands.
      string sqlCommandCount = "SELECT COUNT(*) FROM erepository.metadata";

      string sqlCommand = BASE_SELECT;

      MetadataFilterHelper filterHelper = null;
      if (filter != null)
      {
        filterHelper = new MetadataFilterHelper(filter);
        string whereClause = filterHelper.CreateWhereClause();
        sqlCommandCount += whereClause;
        sqlCommand += whereClause;
      }

      // Length bounds are checked against the file on disk, not in SQL, and this flag picks
      // between the two branches below.
      bool isLengthFilterUsed = filter != null && (filter.LengthFrom.HasValue || filter.LengthTo.HasValue);


      sqlCommand += " ORDER BY ";
      for (int i = 0; i < order.Length; i++)
      {
        ERepositoryServer.Persistence.SortDescriptor sortDescriptor = order[i];

        if (i > 0)
        {
          sqlCommand += ", ";
        }
        // Property names become quoted lower-case column names, with any double quote turned into
        // an underscore so a name cannot close the identifier. For example, FileDate becomes
        // "filedate".
        sqlCommand += "\"" + sortDescriptor.PropertyName.ToLowerInvariant().Replace("\"", "_") + "\" "; // DB sanitize
        // Rows with NULL in a sort column come first when ascending and last when descending.
        sqlCommand += sortDescriptor.Direction == ListSortDirection.Descending ? "DESC NULLS LAST" : "ASC NULLS FIRST";
      }

      repInfo.EnsurePathsAreLoaded();

      var files = new List<ERepositoryServer.Persistence.FileMetadata>();
      if (isLengthFilterUsed)
      {
        // It does not make sense to even read files without physical record on disk. Count is computed for existing
        // files only. Therefore the metadata must be loaded one by one, length determined. Only when the condition
        // is met the file metadata is included in results.
        using (var t = new ATransaction(repInfo.ConnectionString, state))
        {
          using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
          {
            if (filterHelper != null)
            {
              filterHelper.CreateSqlParameters(cmd);
            }

            using (var r = cmd.ExecuteReader())
            {
              totalLength = 0;

              while (r.Read())
              {
                var metadata = CreateMetadata(r);
                UpdateLength(repInfo.GetRepositoryPath(metadata.Repository), metadata);

                // totalLength counts the matches so far. A match is kept once the count passes
                // offset and while the page has room. Example: offset 2 and length 3 keep the 3rd,
                // 4th and 5th matches, and the loop still runs to the end so that totalLength
                // covers every match.
                if (ConformsLengthConditions(metadata, filter))
                {
                  totalLength += 1;

                  if (totalLength > offset)
                  {
                    if (files.Count < length)
                    {
                      files.Add(metadata);
                    }
                  }
                }

              }
            }
          }
          t.Commit();
        }
      }
      else
      {
        using (var t = new ATransaction(repInfo.ConnectionString, state))
        {
          using (var cmd = new NpgsqlCommand(sqlCommandCount, t.Connection, t))
          {
            filterHelper?.CreateSqlParameters(cmd);

            var n = (long)cmd.ExecuteScalar();
            // checked throws OverflowException instead of wrapping if the count exceeds
            // int.MaxValue.
            totalLength = checked((int)n);
          }

          // offset and length are integers already checked to be non-negative, formatted directly
          // into the SQL. A length of 0 gives LIMIT 0 and an empty page, while totalLength still
          // reports the count.
          sqlCommand += string.Format(" OFFSET {0} LIMIT {1}", offset, length);

          using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
          {
            if (filterHelper != null)
            {
              filterHelper.CreateSqlParameters(cmd);
            }

            using (var r = cmd.ExecuteReader())
            {
              // Length is measured here but not filtered, so files missing on disk stay in the
              // page with Length -1.
              while (files.Count < length && r.Read())
              {
                var metadata = CreateMetadata(r);
                UpdateLength(repInfo.GetRepositoryPath(metadata.Repository), metadata);
                files.Add(metadata);
              }
            }
          }
          t.Commit();
        }
      }


      return files.ToArray();
    }

    /// <summary>
    /// Fetches metadata for a list of identifiers. Rows returned by the helper's WHERE clause are
    /// kept only if their exact (repository, file id) pair was requested, using FileIdentifier's
    /// own equality, and the kept rows are then measured on disk. An empty list returns an empty
    /// array without a query.
    /// </summary>
    internal static ERepositoryServer.Persistence.FileMetadata[] ListFiles(RepInfo repInfo, ERepositoryServer.FileIdentifier[] identifiers, object state)
    {
      if (repInfo == null)
      {
        throw new ArgumentNullException(nameof(repInfo));
      }

      if (identifiers == null)
      {
        throw new ArgumentNullException(nameof(identifiers));
      }

      if (identifiers.Length < 1)
      {
        return new ERepositoryServer.Persistence.FileMetadata[0];
      }

      string sqlCommand = BASE_SELECT;

      var filterHelper = new MetadataIdentifiersFilterHelper(identifiers);

      sqlCommand += filterHelper.CreateWhereClause();

      var files = new List<ERepositoryServer.Persistence.FileMetadata>();

      using (var t = new ATransaction(repInfo.ConnectionString, state))
      {
        using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
        {
          filterHelper.CreateSqlParameters(cmd);

          using (var r = cmd.ExecuteReader())
          {
            while (r.Read())
            {
              var metadata = CreateMetadata(r);
              files.Add(metadata);
            }
          }
        }
        t.Commit();
      }

      // Duplicate identifiers collapse into a single key here.
      Dictionary<ERepositoryServer.FileIdentifier, bool> fileIdentHash = new Dictionary<ERepositoryServer.FileIdentifier, bool>(identifiers.Length);
      foreach (var fileIdentifier in identifiers)
      {
        fileIdentHash[fileIdentifier] = true;
      }

      for (int i = files.Count - 1; i >= 0; i--)
      {
        ERepositoryServer.Persistence.FileMetadata metadata = files[i];
        if (!fileIdentHash.ContainsKey(new ERepositoryServer.FileIdentifier(metadata.Repository, metadata.FileID)))
        {
          files.RemoveAt(i);
        }
      }

      foreach (var metadata in files)
      {
        UpdateLength(repInfo.GetRepositoryPath(metadata.Repository), metadata);
      }

      return files.ToArray();
    }

    /// <summary>
    /// Reads audit rows joined to the current metadata. For a deleted file, the join yields no
    /// patient or visit, so these are taken from the parameters text, which DeleteFile fills with
    /// the metadata as a query string.
    /// </summary>
    internal static ERepositoryServer.Persistence.LogRecord[] GetLogRecords(string cnString, ERepositoryServer.Persistence.LogFilter filter, object state)
    {
      if (string.IsNullOrEmpty(cnString))
      {
        throw new ArgumentNullException(nameof(cnString));
      }

      var log = new List<ERepositoryServer.Persistence.LogRecord>();
      using (var t = new ATransaction(cnString, state))
      {
        string sqlCommand = @"
SELECT 
	erepository.log.fileid,
	erepository.log.repository,
	erepository.log.datetime,
	erepository.log.clientmachinename,
	erepository.log.authusername,
	erepository.log.operation,
	erepository.log.parameters,
	erepository.log.tag,
	erepository.metadata.patientid,
	erepository.metadata.visitid
FROM 
	erepository.log
	LEFT JOIN erepository.metadata ON 
	(
		erepository.log.repository=erepository.metadata.repository AND
		erepository.log.fileid=erepository.metadata.fileid
	)";

        LogFilterHelper filterHelper = null;
        if (filter != null)
        {
          filterHelper = new LogFilterHelper(filter);
          sqlCommand += filterHelper.CreateWhereClause();
        }

        using (var cmd = new NpgsqlCommand(sqlCommand, t.Connection, t))
        {
          filterHelper?.CreateSqlParameters(cmd);

          using (var r = cmd.ExecuteReader())
          {
            while (r.Read())
            {
              // Ids are formatted as upper-case Guid text, like every FileID this class returns.
              ERepositoryServer.Persistence.LogRecord record = new ERepositoryServer.Persistence.LogRecord()
              {
                FileID = Get<Guid>(r["fileid"]).ToString().ToUpperInvariant(),
                Repository = Get<string>(r["repository"]),
                Time = Get<DateTime>(r["datetime"]),
                ClientMachineName = Get<string>(r["clientmachinename"]),
                AuthUserName = Get<string>(r["authusername"]),
                Operation = (ERepositoryServer.Persistence.OperationType)Get<int>(r["operation"]),
                Parameters = Get<string>(r["parameters"]),
                Tag = Get<string>(r["tag"]),
                PatientID = Get<string>(r["patientid"]),
                VisitID = Get<string>(r["visitid"])
              };
              if (string.IsNullOrWhiteSpace(record.PatientID) || string.IsNullOrWhiteSpace(record.VisitID))
              {
                if (!string.IsNullOrEmpty(record.Parameters))
                {
                  // The parameters are parsed as a query string, and the keys PatientID and
                  // VisitID fill only the values that are still blank.
                  NameValueCollection keyValuePairs = ERepositoryServer.Persistence.Helpers.ParseQueryString(record.Parameters);
                  if (string.IsNullOrWhiteSpace(record.PatientID))
                  {
                    record.PatientID = keyValuePairs["PatientID"];
                  }
                  if (string.IsNullOrWhiteSpace(record.VisitID))
                  {
                    record.VisitID = keyValuePairs["VisitID"];
                  }
                }
              }

              log.Add(record);
            }
          }
        }
        t.Commit();
      }
      return log.ToArray();
    }

    /// <summary>
    /// Maps one BASE_SELECT row to FileMetadata. modified and created are cast directly, so they
    /// must not be NULL; nullable columns use GetNullable. Length is left for UpdateLength to fill.
    /// </summary>
    private static ERepositoryServer.Persistence.FileMetadata CreateMetadata(IDataRecord record)
    {
      var metadata = new ERepositoryServer.Persistence.FileMetadata();

      var fileId = Get<Guid>(record["fileid"]);
      metadata.FileID = fileId.ToString().ToUpperInvariant();

      metadata.Repository = Get<string>(record["repository"]);
      metadata.FilePath = Get<string>(record["filepath"]);
      metadata.FileDate = GetNullable<DateTime>(record["filedate"]);
      metadata.PatientID = Get<string>(record["patientid"]);
      metadata.VisitID = Get<string>(record["visitid"]);
      metadata.Modified = (DateTime)record["modified"];
      metadata.Created = (DateTime)record["created"];
      metadata.Creator = Get<string>(record["creator"]);
      metadata.SignatureCertificateThumbprint = Get<string>(record["signaturecertificatethumbnail"]);
      metadata.SignatureExpiration = GetNullable<DateTime>(record["signatureexpiration"]);
      int? signatureState = GetNullable<int>(record["signaturestate"]);
      metadata.SignatureState = signatureState.HasValue ? (ERepositoryServer.Persistence.FileSignatureState?)signatureState.Value : (ERepositoryServer.Persistence.FileSignatureState?)null;
      metadata.Sha256 = Get<string>(record["sha256"]);
      metadata.Tag = Get<string>(record["tag"]);
      return metadata;
    }

    /// <summary>
    /// Sets Length from the file on disk, or to -1 when the file does not exist, so callers can
    /// tell a missing file from an empty one.
    /// </summary>
    private static void UpdateLength(string repositoryPath, ERepositoryServer.Persistence.FileMetadata metadata)
    {
      var fi = new FileInfo(Path.Combine(repositoryPath, metadata.FilePath));
      if (fi.Exists)
      {
        metadata.Length = fi.Length;
      }
      else
      {
        metadata.Length = -1;
      }
    }

    /// <summary>
    /// The bounds are inclusive: a file passes when LengthFrom &lt;= Length &lt;= LengthTo for each
    /// bound that is set. A missing file (-1) fails any LengthFrom of 0 or more and passes a lone
    /// LengthTo. A null filter passes everything.
    /// </summary>
    private static bool ConformsLengthConditions(ERepositoryServer.Persistence.FileMetadata metadata, ERepositoryServer.Persistence.MetadataFilter filter)
    {
      if (filter != null)
      {
        if (filter.LengthFrom.HasValue && metadata.Length < filter.LengthFrom.Value)
        {
          return false;
        }
        if (filter.LengthTo.HasValue && metadata.Length > filter.LengthTo.Value)
        {
          return false;
        }
      }
      return true;
    }

    #region IWarehouse Members

    /// <summary>
    /// Gets the available tenants. 
    /// </summary>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>An array of accessible tenants.</returns>
    public ERepositoryServer.Tenant[] GetTenants(object state)
    {
      return GetTenants();
    }

    /// <summary>
    /// Resolves, and if needed creates, the repository folder, then throws FileExistsException if
    /// the new file's path is already taken.
    /// </summary>
    public void CheckNewFileMetadata(ERepositoryServer.Tenant tenant, string repository, ERepositoryServer.Persistence.FileNewMetadata metadata, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      CheckNewFileMetadata(repInfo.ConnectionString, repInfo.GetRepositoryPath(repository), metadata, state);
    }

    /// <summary>
    /// Adds a new file and its metadata to the <see cref="ERepositoryServer.Tenant"/> specified by 
    /// <paramref name="tenant"/> into the repository specified by the <paramref name="repository"/> parameter. 
    /// </summary>
    /// <param name="tenant">The tenant the file is added into.</param>
    /// <param name="repository">Name  of the repository in the <paramref name="tenant"/>.</param>
    /// <param name="metadata">Metadata of the new file. <see cref="ERepositoryServer.Persistence.FileMetadata.FileDate"/> is optional.</param>
    /// <param name="content">Content of the new file.</param>
    /// <param name="logInfo">Identifier of the client's request.</param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <exception cref="System.IO.IOException">An I/O error occurs.</exception>
    public ERepositoryServer.FileIdentifier AddFile(ERepositoryServer.Tenant tenant, string repository, ERepositoryServer.Persistence.FileNewMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      // The public members follow this pattern: resolve the tenant's RepInfo, expand the
      // repository to its folder, then call the static worker with the connection string.
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      return AddFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(repository), repository, metadata, content, logInfo, state);
    }

    /// <summary>
    /// Updates file metadata and/or file content for the file identified by <paramref name="file"/> in the <see cref="ERepositoryServer.Tenant"/>
    /// specified by the <paramref name="tenant"/> paramater.
    /// </summary>
    /// <param name="tenant">The tenant the file is in.</param>
    /// <param name="file">File identifier.</param>
    /// <param name="metadata">
    /// File metadata. <see cref="ERepositoryServer.Persistence.FileMetadata.Repository"/> and <see cref="ERepositoryServer.Persistence.FileMetadata.FileID"/>
    /// are mandatory. Other members will be updated if specified.
    /// </param>
    /// <param name="content">New content of the file. It can ne <c>null</c> in case only the metadata should be updated.</param>
    /// <param name="logInfo">
    /// Log info about action requester. Can be null, when the change is not caused
    /// by a client call.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <exception cref="System.ArgumentException"><paramref name="file"/> is null.</exception>
    /// <exception cref="System.IO.FileNotFoundException">File with id <paramref name="file"/> does not exist.</exception>
    public void UpdateFile(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.FileUpdateMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      UpdateFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, metadata, content, logInfo, state);
    }

    public void UpdateFileContent(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      // Content-only update: with metadata null, UpdateFile changes no metadata columns beyond
      // Modified, hash and signature.
      UpdateFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, null, content, logInfo, state);
    }

    public void UpdateFileMetadata(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.FileUpdateMetadata metadata, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      // Metadata-only update, written without a log entry because logInfo is passed as null.
      UpdateFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, metadata, null, null, state);
    }

    /// <summary>
    /// Loads content of the file identified by <paramref name="file"/> in the <see cref="ERepositoryServer.Tenant"/>
    /// specified by the <paramref name="tenant"/> paramater.
    /// </summary>
    /// <param name="tenant">The tenant the file is in.</param>
    /// <param name="file">Identifier of the file.</param>
    /// <param name="logInfo">
    /// Log info about action requester. Can be null, when the change is not caused
    /// by a client call.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>Stream with file content. It must be closed or disposed by the calling code.</returns>
    /// <exception cref="System.ArgumentException"><paramref name="file"/> is null.</exception>
    /// <exception cref="System.IO.FileNotFoundException">File with id <paramref name="file"/> does not exist.</exception>
    public Stream LoadFileContent(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      return LoadFileContent(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, logInfo, state);
    }

    /// <summary>
    /// Deletes the file identified by <paramref name="file"/>. 
    /// </summary>
    /// <param name="tenant">The tenant the file is in.</param>
    /// <param name="file">File identifier.</param>
    /// <param name="logInfo">
    /// Log info about action requester. Can be null, when the change is not caused
    /// by a client call.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>
    /// <c>true</c> when the file has been deleted, <c>false</c> when
    /// the file does not exist.
    /// </returns>
    /// <exception cref="System.ArgumentException"><paramref name="file"/> is null.</exception>
    public bool DeleteFile(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      return DeleteFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(file.Repository), file, logInfo, state);
    }

    /// <summary>
    /// Retrieves metadata of files that match the search creteria defined by the <paramref name="filter"/>
    /// parameter from the <see cref="ERepositoryServer.Tenant"/> specified by 
    /// the <paramref name="tenant"/> parameter. 
    /// </summary>
    /// <param name="tenant">The tenant to retrieve file metadata from.</param>
    /// <param name="filter">
    ///   Search criteria. Can be <c>null</c>. <see cref="ERepositoryServer.Persistence.FileMetadata.FileDate"/>,
    ///   <see cref="ERepositoryServer.Persistence.FileMetadata.FileDate"/> and <see cref="ERepositoryServer.Persistence.FileMetadata.Repository"/>
    ///   are optional. Other properties are reserved for future, server ignores them.
    /// </param>
    /// <param name="thumbnailSize">
    /// Desired minimal size of thumbnail in pixels. Can be ignored by some implementations.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>
    /// Metadata of files that match the ciriteria or an empty array, when no file matches them.
    /// </returns>
    public ERepositoryServer.Persistence.FileMetadata[] ListFileMetadata(ERepositoryServer.Tenant tenant, ERepositoryServer.Persistence.MetadataFilter filter, int thumbnailSize, object state)
    {
      var repInfo = Persistor.GetRepositoryConnectionInfo(tenant);

      return ListFiles(repInfo, filter, state);
    }

    /// <summary>
    /// Retrieves metadata of files that match the search creteria defined by the <paramref name="filter"/>
    /// parameter from the <see cref="ERepositoryServer.Tenant"/> specified by 
    /// the <paramref name="tenant"/> parameter. 
    /// </summary>
    /// <param name="tenant">The tenant to retrieve file metadata from.</param>
    /// <param name="filter">
    ///   Search criteria. Can be <c>null</c>. <see cref="ERepositoryServer.Persistence.FileMetadata.FileDate"/>,
    ///   <see cref="ERepositoryServer.Persistence.FileMetadata.FileDate"/> and <see cref="ERepositoryServer.Persistence.FileMetadata.Repository"/>
    ///   are optional. Other properties are reserved for future, server ignores them.
    /// </param>
    /// <param name="order">
    /// An array of <see cref="ERepositoryServer.Persistence.SortDescriptor"/> or <c>null</c>, when no ordering criterion is specified.
    /// </param>
    /// <param name="offset">
    /// Position in the Page object to start returned block of records.
    /// </param>
    /// <param name="length">
    /// Maximum number of returned records.
    /// </param>
    /// <param name="totalLength">
    /// Total number of all found records.
    /// </param>
    /// <param name="thumbnailSize">
    /// Desired minimal size of thumbnail in pixels. Can be ignored by some implementations.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>
    /// Metadata of files that match the ciriteria or an empty array, when no file matches them.
    /// </returns>
    public ERepositoryServer.Persistence.FileMetadata[] ListFileMetadataPaged(ERepositoryServer.Tenant tenant, ERepositoryServer.Persistence.MetadataFilter filter, ERepositoryServer.Persistence.SortDescriptor[] order, int offset, int length, out int totalLength, int thumbnailSize, object state)
    {
      var repInfo = GetRepositoryConnectionInfo(tenant);
      return ListFilesPaged(repInfo, filter, order, offset, length, out totalLength, state);
    }


    /// <summary>
    /// Retrieves metadata of files passed by <paramref name="identifiers"/>
    /// parameter from the <see cref="ERepositoryServer.Tenant"/> specified by 
    /// the <paramref name="tenant"/> parameter. 
    /// </summary>
    /// <param name="tenant">The tenant to retrieve file metadata from.</param>
    /// <param name="identifiers">
    ///   Identifiers to read metadata for.
    /// </param>
    /// <param name="thumbnailSize">
    /// Desired minimal size of thumbnail in pixels. Can be ignored by some implementations.
    /// </param>
    /// <param name="state">
    /// The context parameter. Contains the DB connection transaction,
    /// when <see cref="ERepositoryServer.Server.Transaction"/> is called.
    /// Can be <c>null</c>
    /// </param>
    /// <returns>
    /// Metadata of files that match the ciriteria or an empty array, when no file matches them.
    /// </returns>
    /// <exception cref="System.ArgumentException"><paramref name="identifiers"/> is null.</exception>
    public ERepositoryServer.Persistence.FileMetadata[] ListFileMetadata(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier[] identifiers, int thumbnailSize, object state)
    {
      var repInfo = GetRepositoryConnectionInfo(tenant);
      return ListFiles(repInfo, identifiers, state);
    }

    public void SaveThumbnail(ERepositoryServer.Tenant tenant, ERepositoryServer.FileIdentifier file, ERepositoryServer.Persistence.FileThumbnail thumbnail, object state)
    {
    }

    public ERepositoryServer.Persistence.LogRecord[] GetLogRecords(ERepositoryServer.Tenant tenant, ERepositoryServer.Persistence.LogFilter filter, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      return GetLogRecords(repInfo.ConnectionString, filter, state);
    }

    public void CheckRestoreFileMetadata(ERepositoryServer.Tenant tenant, ERepositoryServer.Persistence.FileMetadata metadata, object state)
    {
      // Checks only for a null record; length, hash and path checks happen in RestoreFile.
      if (metadata == null)
      {
        throw new ArgumentNullException(nameof(metadata));
      }
    }

    public void RestoreFile(ERepositoryServer.Tenant tenant, ERepositoryServer.Persistence.FileMetadata metadata, Stream content, ERepositoryServer.Persistence.LogInfo logInfo, object state)
    {
      RepInfo repInfo = GetRepositoryConnectionInfo(tenant);
      // The folder comes from metadata.Repository, so a restored record lands in the folder of the
      // repository it names.
      RestoreFile(repInfo.ConnectionString, repInfo.GetRepositoryPath(metadata.Repository), metadata, content, logInfo, state);
    }

    #endregion

    /// <summary>
    /// Wraps a PostgreSQL transaction in one of three modes chosen by state. An outer ATransaction
    /// is joined and a bare NpgsqlTransaction is borrowed; anything else, including null, opens a
    /// new connection and transaction owned by this object. Only an owned transaction is committed,
    /// rolled back or disposed here, so nested calls can all call Commit without ending the outer
    /// unit of work.
    /// </summary>
    internal class ATransaction : IDisposable
    {
      private NpgsqlTransaction _transaction;
      private NpgsqlConnection _connection;
      private bool _finished;

      public ATransaction(string connString)
        : this(connString, null)
      {
      }

      internal ATransaction(string connString, object state)
      {
        // Joined mode: the outer transaction is taken through the implicit conversion, and
        // _connection stays null, so this object does not own it. Raising this object's
        // BeforeCommit also fires the outer object's handlers.
        if (state is ATransaction trans)
        {
          _transaction = trans;
          BeforeCommit += (object s, EventArgs e) =>
          {
            trans.BeforeCommit?.Invoke(trans, e);
          };
          return;
        }
        _transaction = state as NpgsqlTransaction;
        if (_transaction == null)
        {
          _connection = new NpgsqlConnection(connString);
          _connection.Open();
          // Owned mode: the connection is opened here and closed in Dispose.
          _transaction = _connection.BeginTransaction();
        }
      }

      public event EventHandler BeforeCommit;

      public NpgsqlConnection Connection
      {
        get
        {
          return _transaction.Connection;
        }
      }

      private bool OwnTransaction
      {
        get
        {
          return _connection != null;
        }
      }

      private bool Finished
      {
        get
        {
          // Also counts as finished once the transaction's connection is gone, so Dispose does not
          // roll back a transaction that has already ended.
          return _finished || _transaction.Connection == null;
        }
      }

      /// <summary>
      /// BeforeCommit fires on every Commit, owned or not, but only an owned transaction is
      /// actually committed.
      /// </summary>
      public void Commit()
      {
        BeforeCommit?.Invoke(this, EventArgs.Empty);
        if (OwnTransaction)
        {
          _transaction.Commit();
          _finished = true;
        }
      }

      public void Rollback()
      {
        if (OwnTransaction)
        {
          _transaction.Rollback();
          _finished = true;
        }
      }

      /// <summary>
      /// Rolls back an owned transaction that was neither committed nor rolled back, for example
      /// when an exception leaves a using block, then releases the transaction and connection.
      /// Joined and borrowed transactions are left untouched.
      /// </summary>
      public void Dispose()
      {
        if (OwnTransaction)
        {
          if (!this.Finished)
          {
            _transaction.Rollback();
          }
          _transaction.Dispose();
          _connection?.Dispose();
        }
      }

      /// <summary>
      /// The command is bound to this transaction's connection, with the transaction passed through
      /// the implicit conversion.
      /// </summary>
      public NpgsqlCommand CreateCommand(string sql)
      {
        return new NpgsqlCommand(sql, this.Connection, this);
      }

      /// <summary>
      /// Lets an ATransaction be passed where an NpgsqlTransaction is expected, as in ExistsFile(t,
      /// file); null converts to null.
      /// </summary>
      public static implicit operator NpgsqlTransaction(ATransaction at)
      {
        if (at == null)
        {
          return null;
        }
        return at._transaction;
      }
    }
  }
}
