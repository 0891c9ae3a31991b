using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.ServiceModel;
using System.ServiceModel.Web;
using ERepositoryServer.Persistence;
using ERepositoryServer.Authentication;
using ERepositoryServer.ErrorHandling;
using Helpers = ERepositoryServer.Persistence.Helpers;
using System.Runtime.Caching;
using VALVIVEX.Tools.Helpers;
using ERepositoryServer.Properties;

namespace ERepositoryServer
{
    /// <summary>
    /// This class serves both the SOAP contract and the REST contract. Each operation validates its
    /// arguments, then resolves the tenant, then checks access, then gets the persistor for the
    /// tenant's AIS type. Add, update and restore are split into a Prepare call and a content call
    /// that share the static metadata cache.
    /// </summary>
    public class ERepositoryWebService: IERepositoryWebService, IERepositoryWebServiceRest
    {
        #region Public methods

        /// <summary>
        /// Gets the contract version.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public ContractVersionDto GetContractVersion(CallContextDto context)
        {
            // VersionNumber is fixed at 1. The build time is read from the PE header of this
            // assembly, so it changes with every build.
            return new ContractVersionDto
            {
                VersionNumber = 1,
                ServerBuildTimeUtc = PEHelper.GetBuildTimeUtcFromPEHeader(System.Reflection.Assembly.GetExecutingAssembly())
            };
        }

        /// <summary>
        /// Test the web service.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public string Test(CallContextDto context, string text)
        {
            // Check input arguments.
            if (context == null)
                throw new ArgumentNullException("context");
            if (string.IsNullOrEmpty(text))
                throw new ArgumentNullException("text");
            
            // When text is "throw", we throw an exception to verify our exception handling.
            if (text != null && text.Contains("throw"))
                throw new VALVIVEX.Tools.Exceptions.UserException("Hello world", new ArgumentException("This is argument exception"));

            // Add information about identity.
            string returnValue = string.Format("You send text '{0}'", text);

            returnValue += "\r\n\r\n";

            returnValue += string.Format("Your identity is '{0}'.", Thread.CurrentPrincipal.Identity.Name);
            returnValue += "\r\n";

            returnValue += "Your roles: ";
            if (Thread.CurrentPrincipal.IsInRole("Admin"))
                returnValue += "Admin, ";
            if (Thread.CurrentPrincipal.IsInRole("User"))
                returnValue += "User";
            // This removes the trailing separator when only Admin matched. For example, "Your
            // roles: Admin, " becomes "Your roles: Admin".
            returnValue = returnValue.TrimEnd(',', ' ');
            returnValue += "\r\n";

            returnValue += string.Format("Your machine name is '{0}'.", context.ClientMachineName);


            // Add information about tenant.
            Tenant tenant = null;
            ServiceSecurityContext securityContext = ServiceSecurityContext.Current;
            if (securityContext != null)
            {
                System.IdentityModel.Policy.AuthorizationContext authorizationContext = securityContext.AuthorizationContext;
                if (authorizationContext != null)
                {
                    object tenantValue;
                    // Same lookup as GetCurrentTenant. Here a missing tenant is reported as empty
                    // values instead of throwing.
                    if (authorizationContext.Properties.TryGetValue("Tenant", out tenantValue) == true)
                    {
                        tenant = (Tenant)tenantValue;
                    }
                }
            }
            returnValue += "\r\n\r\n";
            returnValue += "Tenant information:";
            returnValue += "\r\n" + string.Format("AisType = '{0}'", tenant == null ? null : tenant.AisType);
            returnValue += "\r\n" + string.Format("AisUrl = '{0}'", tenant == null ? null : tenant.AisUrl);

            return returnValue;
        }

        /// <summary>
        /// Loads the file metadata.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="file">The file identifier.</param>
        /// <param name="thumbnailSize">
        /// Maximum width or height of created thumbnail http://en.wikipedia.org/wiki/Thumbnail
        /// Zero or less disables thumbnail creation.
        /// </param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileMetadataDto LoadFileMetadata(CallContextDto context, FileIdentifierDto file, int thumbnailSize)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            // Validate file argument.
            FileIdentifier fileID = CheckFileIdentifier(file, "file");
            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.ReadFileMetadata, fileID.Repository, fileID.FileID);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));
            
            // Do the job.
            FileMetadata[] metadataArray = persistor.ListFileMetadata(tenant, new[] { fileID }, thumbnailSize, null);

            // Convert result.
            FileMetadata metadata;
            // One identifier is requested, so more than one result means the persistor broke its
            // contract. No result is not an error; it returns null to the client.
            if (metadataArray == null || metadataArray.Length < 1)
                metadata = null;
            else if (metadataArray.Length == 1)
                metadata = metadataArray[0];
            else 
                throw new InvalidOperationException(string.Format("Unexpected file metadata count '{0}' of file with Repository='{1}' and FileID='{2}'.", metadataArray.Length, fileID.Repository, fileID.FileID));
            
            // Add thumbnail if necessary.
            AddThumbnailIfNecessary(tenant, persistor, metadata, thumbnailSize);

            // Return value.
            if (metadata != null)
                return new FileMetadataDto(metadata);
            else
                return null;
        }

        /// <summary>
        /// Updates the file metadata.
        /// The informations for the metadata will be logged to the change log under the 'context' user name and client machine.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="file">The file identifier.</param>
        /// <param name="metadata">Metadata to update.</param>
        [ERepositoryWebExceptionHandlingBehavior]
        public void UpdateFileMetadata(CallContextDto context, FileIdentifierDto file, FileUpdateMetadataDto metadata)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            FileIdentifier fileID = CheckFileIdentifier(file, "file");
            if (metadata == null)
                throw new ArgumentNullException("metadata");
            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.WriteFileMetadata, fileID.Repository, fileID.FileID);
            
            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            FileUpdateMetadata storageMetadata = new FileUpdateMetadata(metadata);

            // Do the job.
            persistor.UpdateFileMetadata(tenant, fileID, storageMetadata, null);
        }

        /// <summary>
        /// Deletes the stored file.
        /// The informations about deleted file will be recorded to the change log under the 'context' user name and client machine.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="file">The file identifier.</param>
        /// <returns>True when the file was deleted. False when no such file existed (metadata or content missing).</returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public bool DeleteFile(CallContextDto context, FileIdentifierDto file)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            FileIdentifier fileID = CheckFileIdentifier(file, "file");
            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.DeleteFile, fileID.Repository, fileID.FileID);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Create log info.
            LogInfo logInfo = new LogInfo(context.ClientMachineName, GetCurrentUserName());

            // Do the job.
            return persistor.DeleteFile(tenant, fileID, logInfo, null);
        }

        /// <summary>
        /// Prepares the file metadata in order to add file.
        /// The metadata are cached and will be used by only the next call to the 'AddFileContent' method.
        /// If at least the Extension property in the metadata isn't supplied, an exception will be throwed.
        /// If the other metadata (e.g. VisitID, Repository, FileName, DirectoryName) aren't supplied, default values will be used. 
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="repository">The repository.</param>
        /// <param name="metadata">Metadata of new file. Some metadata can be implicit when not supplied.</param>
        /// <returns>Prepared metadata identifier.</returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public string PrepareMetadataForAdd(CallContextDto context, string repository, FileNewMetadataDto metadata)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");

            if (string.IsNullOrWhiteSpace(repository))
                throw new ArgumentNullException("repository");
            Helpers.CheckRepositoryName(repository, "repository");

            if (metadata == null)
                throw new ArgumentNullException("metadata");
            // Extension is the only mandatory field. DirectoryName and FileName are validated only
            // when given; otherwise defaults are left to the persistor.
            if (string.IsNullOrWhiteSpace(metadata.FileExtension))
                throw new ArgumentException("Extension is required for new file.", "metadata.FileExtension");
            Helpers.CheckFileExtension(metadata.FileExtension, "metadata.FileExtension");
            if (string.IsNullOrWhiteSpace(metadata.DirectoryName) == false)
                Helpers.CheckDirRelativePath(metadata.DirectoryName, "metadata.DirectoryName");
            if (string.IsNullOrWhiteSpace(metadata.FileName) == false)
                Helpers.CheckFileName(metadata.FileName, "metadata.FileName");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            string targetParams = string.IsNullOrWhiteSpace(metadata.VisitID) ? null : "VisitID=" + metadata.VisitID;
            // targetParams looks like "VisitID=123" when a VisitID is given, and null otherwise.
            // This lets the auth provider authorize per visit.
            CheckAccess(tenant, SecurityTarget.AddFile, repository, null, targetParams);

            
            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            FileNewMetadata storageMetadata = new FileNewMetadata(metadata, Thread.CurrentPrincipal.Identity.Name);

            // Check metadata.
            persistor.CheckNewFileMetadata(tenant, repository, storageMetadata, null);

            // Generate metadataID.
            string metadataID = Guid.NewGuid().ToString("D").ToUpperInvariant();

            // Cache metadata for next use in AddFileContent method.
            _cache.Add(metadataID, new Tuple<string, FileNewMetadata>(repository, storageMetadata), new DateTimeOffset(DateTime.UtcNow + CACHED_OBJECT_EXPIRATION));

            // Return metadataID.
            return metadataID;
        }

        /// <summary>
        /// Prepares the file metadata in order to update file.
        /// The metadata are cached and will be used by only the next call to the 'Update' method.
        /// The load file content setting will be taken from the metadata.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="repository">The repository.</param>
        /// <param name="metadata">The metadata.</param>
        /// <returns>Prepared metadata identifier.</returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public string PrepareMetadataForUpdate(CallContextDto context, string repository, FileUpdateMetadataDto metadata)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (string.IsNullOrWhiteSpace(repository))
                throw new ArgumentNullException("repository");
            Helpers.CheckRepositoryName(repository, "repository");
            if (metadata == null)
                throw new ArgumentNullException("metadata");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            string targetParams = string.IsNullOrWhiteSpace(metadata.VisitID) ? null : "VisitID=" + metadata.VisitID;
            CheckAccess(tenant, SecurityTarget.AddFile, repository, null, targetParams);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            FileUpdateMetadata storageMetadata = new FileUpdateMetadata(metadata);

            // Generate metadataID.
            string metadataID = Guid.NewGuid().ToString("D").ToUpperInvariant();

            // Cache metadata for next use in Update method
            _cache.Add(metadataID, storageMetadata, new DateTimeOffset(DateTime.UtcNow + CACHED_OBJECT_EXPIRATION));

            // Return metadataID.
            return metadataID;
        }

        /// <summary>
        /// Prepares the file metadata in order to restore file.
        /// The metadata are cached and will be used by only the next call to the 'AddFileContent' method.
        /// If at least the repository, fileID, filePath and creator properties in the metadata are not supplied, an exception will be throwed.
        /// If the FileCreated property is not set, the DateTime.Now will be used.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="metadata">The metadata.</param>
        /// <returns>Prepared metadata identifier.</returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public string PrepareMetadataForRestore(CallContextDto context, FileMetadataDto metadata)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (metadata == null)
                throw new ArgumentNullException("metadata");
            Helpers.CheckRepositoryName(metadata.Repository, "metadata.Repository");
            if (string.IsNullOrWhiteSpace(metadata.FileID))
                throw new ArgumentNullException("metadata.FileID");
            // FilePath is validated without a prior null check, so a missing path is rejected by
            // Helpers.CheckFileRelativePath.
            Helpers.CheckFileRelativePath(metadata.FilePath, "metadata.FilePath");
            if (string.IsNullOrWhiteSpace(metadata.Creator))
                throw new ArgumentNullException("metadata.Creator");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.RestoreFile, metadata.Repository, metadata.FileID);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            FileMetadata storageMetadata = new FileMetadata(metadata);

            // Check metadata.
            persistor.CheckRestoreFileMetadata(tenant, storageMetadata, null);

            // Generate metadataID.
            string metadataID = Guid.NewGuid().ToString("D").ToUpperInvariant();

            // Cache metadata for next use in AddFileContent method.
            _cache.Add(metadataID, storageMetadata, new DateTimeOffset(DateTime.UtcNow + CACHED_OBJECT_EXPIRATION));

            // Return metadataID.
            return metadataID;
        }

        /// <summary>
        /// Restores the file without file content.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="metadataID">The metadata file identifier. Previosuly prepared using PrepareMetadataForRestore method.</param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileIdentifierDto RestoreFileNoContent(CallContextDto context, string metadataID)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (string.IsNullOrWhiteSpace(metadataID))
                throw new ArgumentNullException("metadataID");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");

            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Create log info.
            LogInfo logInfo = new LogInfo(context.ClientMachineName, GetCurrentUserName());

            // Get prepared metadata.
            FileIdentifier fileIdentifier;
            // This uses the same one-shot removal as AddFileContent. Here only restore metadata is
            // accepted. A prepared add tuple ends in the "unknown type" exception and is still
            // consumed.
            // Remove alone still returns an entry past its expiration until the cache trims it;
            // Get returns null for it.
            object cachedObject = _cache.Get(metadataID) == null ? null : _cache.Remove(metadataID);
            FileMetadata restoreMetadata = cachedObject as FileMetadata;
            if (restoreMetadata != null)
            {
                // Check access.
                CheckAccess(tenant, SecurityTarget.RestoreFile, restoreMetadata.Repository, restoreMetadata.FileID);
                // Do the job.
                persistor.RestoreFile(tenant, restoreMetadata, null, logInfo, null);
                fileIdentifier = new FileIdentifier(restoreMetadata.Repository, restoreMetadata.FileID);
            }
            else if (cachedObject == null)
            {
                // If cachedObject is null, then metadataID doesn't exist.
                throw new ArgumentException(string.Format("No prepared metadata with ID='{0}' were found.", metadataID));
            }
            else
            {
                // If previous if is false, then metadata ID doesn't exist or is of invalid type.
                throw new ArgumentException(string.Format("Prepared metadata with ID='{0}' is of unknown type '{1}'.", metadataID, cachedObject.GetType().FullName));
            }

            return new FileIdentifierDto() { Repository = fileIdentifier.Repository, FileID = fileIdentifier.FileID };
        }

        /// <summary>
        /// Loads the content of the file.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="fileID">The file identifier.</param>
        /// <param name="clientMachine">
        /// The name of client machine.
        /// Can be null or empty, in this case the 'X-VALVIVEX-CLIENTMACHINE' header value will be used, when present.
        /// </param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public Stream LoadFileContent(string repository, string fileID, string clientMachine)
        {
            // Validate input.
            if (string.IsNullOrWhiteSpace(repository))
                throw new ArgumentNullException("repository");
            Helpers.CheckRepositoryName(repository, "repository");
            if (string.IsNullOrWhiteSpace(fileID))
                throw new ArgumentNullException("fileID");
            // The query value wins. The X-VALVIVEX-CLIENTMACHINE header is used only when the
            // query value is null or whitespace. The name is then required, because it goes into
            // the change log entry.
            if (string.IsNullOrWhiteSpace(clientMachine))
                clientMachine = WebOperationContext.Current.IncomingRequest.Headers["X-VALVIVEX-CLIENTMACHINE"];
            if (string.IsNullOrWhiteSpace(clientMachine))
                throw new ArgumentNullException("clientMachine");

            FileIdentifier fileIdentifier = new FileIdentifier(repository, fileID);

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.ReadFile, fileIdentifier.Repository, fileIdentifier.FileID);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));
            
            // Create log info.
            LogInfo logInfo = new LogInfo(clientMachine, GetCurrentUserName());
            
            // Do the job.
            Stream fileContent = persistor.LoadFileContent(tenant, fileIdentifier, logInfo, null);
            // The persistor signals a missing file with a null stream. It is turned into
            // FileNotFoundException here rather than returning an empty body.
            if (fileContent == null)
                throw new FileNotFoundException(string.Format(Resources.FILE_ID_0_NOT_FOUND_IN_REPOSITORY_1, fileIdentifier.FileID, fileIdentifier.Repository));
            
            // The stream is returned undisposed, because WCF writes it to the response and owns it
            // from here.
            return fileContent;
        }

        /// <summary>
        /// Updates the content of the file.
        /// </summary>
        /// <param name="content">The content to write.</param>
        [ERepositoryWebExceptionHandlingBehavior]
        public void UpdateFileContent(Stream content)
        {
            // Get parameters from the query string.
            NameValueCollection queryParams = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
            string metadataID = queryParams["metadata"];
            string repository = queryParams["repo"];
            string fileID = queryParams["file"];
            string clientMachine = queryParams["clientMachine"];
            // This uses the same fallback as LoadFileContent: the header fills in only when the
            // query parameter is blank.
            if (string.IsNullOrWhiteSpace(clientMachine))
                clientMachine = WebOperationContext.Current.IncomingRequest.Headers["X-VALVIVEX-CLIENTMACHINE"];

            // Validate input.
            if (string.IsNullOrWhiteSpace(repository))
                throw new ArgumentNullException("repository");
            Helpers.CheckRepositoryName(repository, "repository");
            if (string.IsNullOrWhiteSpace(fileID))
                throw new ArgumentNullException("fileID");
            if (string.IsNullOrWhiteSpace(clientMachine))
                throw new ArgumentNullException("clientMachine");
            if (content == null)
                throw new ArgumentNullException("content");

            FileIdentifier fileIdentifier = new FileIdentifier(repository, fileID);

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Create log info.
            LogInfo logInfo = new LogInfo(clientMachine, GetCurrentUserName());

            // Get prepared metadata.
            FileUpdateMetadata storageMetadata;
            // An empty metadataID is allowed here. It updates only the content and passes null
            // metadata to the persistor.
            if (string.IsNullOrEmpty(metadataID) == true)
            {
                storageMetadata = null;
            }
            else
            {
                // The entry is removed before the access check below, so a metadataID is consumed
                // even when the write is then denied.
                object cachedObject = _cache.Get(metadataID) == null ? null : _cache.Remove(metadataID);
                // A missing entry and an expired entry look the same: both come back as null.
                if (cachedObject == null)
                    // If cachedObject is null, then metadataID doesn't exist.
                    throw new ArgumentException(string.Format("No prepared metadata with ID='{0}' were found.", metadataID));
                FileUpdateMetadata updateMetadata = cachedObject as FileUpdateMetadata;
                // Any other cached type, such as metadata prepared for add or restore, is
                // rejected. This stops one kind of prepared ID from driving an update.
                if (updateMetadata != null)
                    storageMetadata = updateMetadata;
                else
                    // If previous if is false, then metadata ID doesn't exist or is of invalid type.
                    throw new ArgumentException(string.Format("Prepared metadata with ID='{0}' is of unknown type '{1}'.", metadataID, cachedObject.GetType().FullName));
            }

            // Check access.
            CheckAccess(tenant, SecurityTarget.WriteFile, fileIdentifier.Repository, fileIdentifier.FileID);
            
            // Do the job.
            persistor.UpdateFile(tenant, fileIdentifier, storageMetadata, content, logInfo, null);
        }

        /// <summary>
        /// Adds the content of the file.
        /// For adding new file content the correct file metadata must be previously prepared using the 'PrepareMetadataForAdd' method.
        /// When the correct metadata are not prepared, an exception is thrown.
        /// The informations about added file will be recorded to the change log under the current user name and supplied client machine name.
        /// </summary>
        /// <param name="content">The content to write.</param>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileIdentifierDto AddFileContent(Stream content)
        {
            // Get parameters from the query string.
            NameValueCollection queryParams = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
            string metadataID = queryParams["metadata"];
            string clientMachine = queryParams["clientMachine"];
            if (string.IsNullOrWhiteSpace(clientMachine))
                clientMachine = WebOperationContext.Current.IncomingRequest.Headers["X-VALVIVEX-CLIENTMACHINE"];

            // Validate input.
            if (string.IsNullOrWhiteSpace(metadataID))
                throw new ArgumentNullException("metadataID");
            if (string.IsNullOrWhiteSpace(clientMachine))
                throw new ArgumentNullException("clientMachine");
            if (content == null)
                throw new ArgumentNullException("content");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Create log info.
            LogInfo logInfo = new LogInfo(clientMachine, GetCurrentUserName());

            // Get prepared metadata.
            FileIdentifier fileIdentifier;
            // Remove both reads and deletes the entry, so each metadataID can be used only once. A
            // second call with the same ID finds nothing and throws. The runtime type of the
            // cached object selects the operation: FileMetadata means restore, and Tuple<string,
            // FileNewMetadata> means add.
            object cachedObject = _cache.Get(metadataID) == null ? null : _cache.Remove(metadataID);
            // Restore is tested before add because PrepareMetadataForRestore caches a bare
            // FileMetadata, while PrepareMetadataForAdd caches a tuple. Changing either cached
            // shape requires changing this dispatch too.
            FileMetadata restoreMetadata = cachedObject as FileMetadata;
            if (restoreMetadata != null)
            {
                // Check access.
                CheckAccess(tenant, SecurityTarget.RestoreFile, restoreMetadata.Repository, restoreMetadata.FileID);
                // Do the job.
                persistor.RestoreFile(tenant, restoreMetadata, content, logInfo, null);
                fileIdentifier = new FileIdentifier(restoreMetadata.Repository, restoreMetadata.FileID);
            }
            else
            {
                // Item1 is the repository that was validated and access-checked when the metadata
                // was prepared. Item2 is the metadata built under the preparing user's identity
                // name.
                Tuple<string, FileNewMetadata> addMetadata = cachedObject as Tuple<string, FileNewMetadata>;
                if (addMetadata != null)
                {
                    string repository = addMetadata.Item1;
                    FileNewMetadata storageMetadata = addMetadata.Item2;


                    // Check access.
                    CheckAccess(tenant, SecurityTarget.AddFile, repository, null);

                    // The 'Creator' metadata property is used from underlaying persistor layer, when the desired behavior is to store only the current identity name (File.Created = DateTime.UtcNow, File.Creator = Thread.CurrentPrincipal.Identity.Name).
                    // Because of this arhitecture, if the contract behavior should be changed, then creator property should be moved from metadata objects to AddFileContent method.
                    // Check that the metadata contains only the 'current' identity name and not someone else. Allowing another creator name would allow impersonification.
                    if (storageMetadata.Creator != Thread.CurrentPrincipal.Identity.Name)
                        throw new InvalidOperationException(string.Format("Current user identity name '{0}' is different from metadata creator '{1}'.", Thread.CurrentPrincipal.Identity.Name, storageMetadata.Creator));

                    // Do the job.
                    fileIdentifier = persistor.AddFile(tenant, repository, storageMetadata, content, logInfo, null);
                }
                else if (cachedObject == null)
                {
                    // If cachedObject is null, then metadataID doesn't exist.
                    throw new ArgumentException(string.Format("No prepared metadata with ID='{0}' were found.", metadataID));
                }
                else
                {
                    // If previous if is false, then metadata ID doesn't exist or is of invalid type.
                    throw new ArgumentException(string.Format("Prepared metadata with ID='{0}' is of unknown type '{1}'.", metadataID, cachedObject.GetType().FullName));
                }
            }

            return new FileIdentifierDto { Repository = fileIdentifier.Repository, FileID = fileIdentifier.FileID };
        }
        
        /// <summary>
        /// Lists the file metadata in specified repository.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="filter">The filter to restrict metadata.</param>
        /// <param name="thumbnailSize">
        ///     Maximum width or height of created thumbnail http://en.wikipedia.org/wiki/Thumbnail
        ///     Zero or less disables thumbnail creation.
        /// </param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileMetadataDto[] ListFileMetadata(CallContextDto context, MetadataFilterDto filter, int thumbnailSize)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (filter == null)
                throw new ArgumentNullException("filter");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.ReadFileMetadata, filter.Repository, null);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            MetadataFilter metadataFilter = new MetadataFilter(filter);

            // Do the job.
            FileMetadata[] metadataArray = persistor.ListFileMetadata(tenant, metadataFilter, thumbnailSize, null);

            // Add thumbnails.
            AddThumbnailsWhereNecessary(tenant, persistor, metadataArray, thumbnailSize);
            
            // Convert result.
            if (metadataArray != null)
                return Array.ConvertAll(metadataArray, M => new FileMetadataDto(M));
            else
                return new FileMetadataDto[0];
        }

        /// <summary>
        /// Lists the file metadata in specified repository.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="filter">The filter to restrict metadata.</param>
        /// <param name="sort">The sort descriptors.</param>
        /// <param name="offset">Zero based index of the first file metadata to  return.</param>
        /// <param name="length">The number of file metadata to return.</param>
        /// <param name="totalLength">The number of all files matching the filter.</param>
        /// <param name="thumbnailSize">
        ///     Maximum width or height of created thumbnail http://en.wikipedia.org/wiki/Thumbnail
        ///     Zero or less disables thumbnail creation.
        /// </param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileMetadataDto[] ListFileMetadataPaged(CallContextDto context, MetadataFilterDto filter, SortDescriptorDto[] sort, int offset, int length, out int totalLength, int thumbnailSize)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (filter == null)
                throw new ArgumentNullException("filter");
            if (sort == null)
                throw new ArgumentNullException("sort");
            // Null items are rejected before conversion, because the SortDescriptor constructor is
            // called on every item.
            if (Array.Exists(sort, D => D == null))
                throw new ArgumentException("Sort contains null item");
            // Zero is accepted for both offset and length. A length of 0 still returns totalLength
            // from the persistor.
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", offset, "offset must be >= 0");
            if (length < 0)
                throw new ArgumentOutOfRangeException("length", length, "length must be >= 0");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.ReadFileMetadata, filter.Repository, null);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert metadata.
            MetadataFilter metadataFilter = new MetadataFilter(filter);

            // Convert sorts.
            SortDescriptor[] sortDescriptors = Array.ConvertAll(sort, S => new SortDescriptor(S));
            // Repository and FileID matches are case-insensitive, so a client sort on "fileid"
            // counts as already sorting by FileID.
            bool sortedByRepository = Array.Exists(sortDescriptors, S => string.Equals(S.PropertyName, "Repository", StringComparison.OrdinalIgnoreCase));
            bool sortedByFileID = Array.Exists(sortDescriptors, S => string.Equals(S.PropertyName, "FileID", StringComparison.OrdinalIgnoreCase));
            // Add repository and file ID to sort so the order is stable.
            if (sortedByRepository == false || sortedByFileID == false)
            {
                // Get ascending or descending sort of the last statement. Replicate for new sort statements.
                ListSortDirection lastSortDirection = sortDescriptors.Length > 0 ? sortDescriptors[sortDescriptors.Length - 1].Direction : ListSortDirection.Ascending;
                // Make new sort descriptors array.
                int newCount = sortDescriptors.Length;
                if (sortedByRepository == false)
                    newCount++;
                if (sortedByFileID == false)
                    newCount++;
                SortDescriptor[] newSortDescriptors = new SortDescriptor[newCount];
                // Copy old.
                Array.Copy(sortDescriptors, newSortDescriptors, sortDescriptors.Length);
                // newCount is reused as the write index for the appended descriptors. Repository
                // always lands before FileID.
                newCount = sortDescriptors.Length;
                if (sortedByRepository == false)
                {
                    newSortDescriptors[newCount] = new SortDescriptor("Repository", lastSortDirection);
                    newCount++;
                }
                if (sortedByFileID == false)
                {
                    newSortDescriptors[newCount] = new SortDescriptor("FileID", lastSortDirection);
                    newCount++;
                }
                sortDescriptors = newSortDescriptors;
            }

            // Do the job.
            FileMetadata[]  metadataArray = persistor.ListFileMetadataPaged(tenant, metadataFilter, sortDescriptors, offset, length, out totalLength, thumbnailSize, null);

            // Add thumbnails.
            AddThumbnailsWhereNecessary(tenant, persistor, metadataArray, thumbnailSize);

            // Convert result.
            if (metadataArray != null)
                return Array.ConvertAll(metadataArray, M => new FileMetadataDto(M));
            else
                return new FileMetadataDto[0];
        }

        /// <summary>
        /// Lists the file metadata in specified repository.
        /// </summary>
        /// <param name="context">The call context.</param>
        /// <param name="identifiers">The identifiers.</param>
        /// <param name="thumbnailSize">
        ///     Maximum width or height of created thumbnail http://en.wikipedia.org/wiki/Thumbnail
        ///     Zero or less disables thumbnail creation.
        /// </param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public FileMetadataDto[] ListFileMetadataByIds(CallContextDto context, FileIdentifierDto[] identifiers, int thumbnailSize)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (identifiers == null)
                throw new ArgumentNullException("identifiers");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");

            // Convert.
            FileIdentifier[] fileIdentifiers = Array.ConvertAll(identifiers, I => new FileIdentifier(I.Repository, I.FileID));

            // Get all the distinct repository names.
            Dictionary<string, string> distinctRepositories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The keys are case-insensitive, so "Repo" and "repo" produce a single access check.
            // Any repository that fails its check stops the whole call before any metadata is
            // read.
            Array.ForEach(fileIdentifiers, F => distinctRepositories[F.Repository] = F.Repository);
            
            // Check access first.
            foreach (string repository in distinctRepositories.Keys)
            {
                // An empty identifiers array skips every access check and still reaches the
                // persistor.
                CheckAccess(tenant, SecurityTarget.ReadFileMetadata, repository, null);
            }

            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Do the job.
            FileMetadata[] metadataArray = persistor.ListFileMetadata(tenant, fileIdentifiers, thumbnailSize, null);

            // Add thumbnails.
            AddThumbnailsWhereNecessary(tenant, persistor, metadataArray, thumbnailSize);
            
            // Convert result.
            if (metadataArray != null)
                return Array.ConvertAll(metadataArray, M => new FileMetadataDto(M));
            else
                return new FileMetadataDto[0];
        }

        /// <summary>
        /// Gets the log records.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="filter">Log filter</param>
        /// <returns></returns>
        [ERepositoryWebExceptionHandlingBehavior]
        public LogRecordDto[] GetLogRecords(CallContextDto context, LogFilterDto filter)
        {
            // Validate input.
            if (context == null)
                throw new ArgumentNullException("context");
            if (filter == null)
                throw new ArgumentNullException("filter");

            // Get current tenant.
            Tenant tenant = GetCurrentTenant();
            if (tenant == null)
                throw new InvalidOperationException("No tenant present. Probably missing X-VALVIVEX-AISTYPE and/or X-VALVIVEX-AISURL HTTP headers in the request.");
            // Check access first.
            CheckAccess(tenant, SecurityTarget.ReadLog, filter.Repository, null);


            // Get warehouse/persistor.
            IWarehouse persistor = ServerContext.GetPersistor(tenant.AisType);
            if (persistor == null)
                throw new InvalidOperationException(string.Format("No persistor was found for the AIS '{0}'", tenant.AisType));

            // Convert filter.
            LogFilter logFilter = new LogFilter(filter);

            // Do the job.
            LogRecord[] logRecordArray = persistor.GetLogRecords(tenant, logFilter, null);

            // Convert result.
            if (logRecordArray != null)
                return Array.ConvertAll(logRecordArray, R => new LogRecordDto(R));
            else
                return new LogRecordDto[0];
        }

        /// <summary>
        /// Prepares service for the request authentication.
        /// The client needs to submit just simple GET request without returning any result.
        /// </summary>
        [ERepositoryWebExceptionHandlingBehavior]
        public void PreAuthenticate()
        {
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Checks the file identifier.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <param name="argName">Name of the argument.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">file;file.FileID</exception>
        private FileIdentifier CheckFileIdentifier(FileIdentifierDto file, string argName)
        {
            if (file == null)
                throw new ArgumentNullException("file");
            Helpers.CheckRepositoryName(file.Repository, "file.Repository");
            if (string.IsNullOrWhiteSpace(file.FileID))
                throw new ArgumentNullException("file.FileID");

            FileIdentifier fileID = new FileIdentifier(file.Repository, file.FileID);

            // The raw DTO values are checked above with the parameter names of this method. The
            // combined identifier is then checked under the caller's argument name.
            Helpers.CheckFileIdentifier(fileID, argName);

            return fileID;
        }

        /// <summary>
        /// Checks the access to requested operation/resource.
        /// </summary>
        /// <param name="tenant">Current tenant</param>
        /// <param name="target">The target.</param>
        /// <param name="repository">The repository.</param>
        /// <param name="fileID">The file identifier.</param>
        /// <param name="targetParams">Custom target parameters.</param>
        /// <returns></returns>
        private static void CheckAccess(Tenant tenant, SecurityTarget target, string repository, string fileID, string targetParams = null)
        {
            // The principal is validated first, so an unauthenticated call fails here even when
            // the tenant has no auth provider configured.
            IPrincipal principal = GetCurrentPrincipal();
            IAuthProvider authProvider = ServerContext.GetAuthProvider(tenant.AisType);
            if (authProvider == null)
                throw new InvalidOperationException(string.Format("Missing Authentication Provider specification for AIS '{0}' in the application configuration file.", tenant.AisType));

            // Only an explicit false from the provider is turned into a UserSecurityException.
            // Exceptions thrown by the provider propagate unchanged.
            if (authProvider.AuthorizeUser(tenant, principal, target, repository, fileID, targetParams, null) == false)
                throw new UserSecurityException(target);
        }

        /// <summary>
        /// Gets the current principal.
        /// </summary>
        /// <returns></returns>
        private static IPrincipal GetCurrentPrincipal()
        {
            // Use .NET Thread class.
            IPrincipal principal = Thread.CurrentPrincipal;
            if (principal == null)
                throw new Exception("Current thread principal is null.");
            // Anonymous callers are rejected before any authorization provider is consulted.
            if (principal.Identity.IsAuthenticated == false)
                throw new Exception(string.Format("Current thread identity '{0}' is not authenticated.", principal.Identity.Name));

            // Use WCF classes.
            IIdentity identity = ServiceSecurityContext.Current.PrimaryIdentity;
            if (identity == null)
                throw new Exception("Current service security context primary identity is null.");
            // This compares object references, not names. The thread principal must wrap the exact
            // identity instance WCF authenticated, so a principal rebuilt with the same name
            // fails.
            if (principal.Identity != identity)
                throw new Exception(string.Format("Identities don't match. ServiceSecurityContext.Current.PrimaryIdentity: '{0}', Thread.CurrentPrincipal.Identity: '{1}'.", identity.Name, principal.Identity.Name));

            return principal;
        }

        /// <summary>
        /// Gets the current user.
        /// </summary>
        /// <returns></returns>
        private static string GetCurrentUserName()
        {
            // This runs the full principal and identity checks on every call, so building LogInfo
            // can throw the same errors as CheckAccess.
            return GetCurrentPrincipal().Identity.Name;
        }

        /// <summary>
        /// Gets the current tenant.
        /// </summary>
        /// <returns></returns>
        private Tenant GetCurrentTenant()
        {
            ServiceSecurityContext securityContext = ServiceSecurityContext.Current;
            if (securityContext != null)
            {
                System.IdentityModel.Policy.AuthorizationContext authorizationContext = securityContext.AuthorizationContext;
                if (authorizationContext != null)
                {
                    object tenantValue;
                    // The tenant is read from the authorization context properties under the key
                    // "Tenant". If the key is missing, null is returned and every caller turns
                    // that into the "No tenant present" error.
                    if (authorizationContext.Properties.TryGetValue("Tenant", out tenantValue) == true)
                    {
                        // A direct cast is used, so a value of another type under "Tenant" throws
                        // InvalidCastException instead of returning null.
                        return (Tenant)tenantValue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Determines whether we need to add thumbnail.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <param name="thumbnailSize">Size of the thumbnail.</param>
        /// <returns></returns>
        private static bool NeedToAddThumbnail(FileMetadata metadata, int thumbnailSize)
        {
            // A null entry is skipped silently. This lets single-file loads pass through a missing
            // result.
            if (metadata == null)
                return false;

            // If we don't want thumbnail we must properly clen it.
            if (thumbnailSize <= 0)
            {
                // A thumbnail the persistor already loaded is cleared, so callers that asked for
                // none never receive stale thumbnail bytes.
                metadata.Thumbnail = null;
                return false;
            }

            // The extension comes from FilePath without its dot. For example, "a/b/scan.PNG" gives
            // "PNG", and a path with no extension gives an empty string and no thumbnail.
            string extension = Path.GetExtension(metadata.FilePath).TrimStart('.');
            if (string.IsNullOrWhiteSpace(extension))
                return false;
                
            // We don't support thumbnails so we will keep it clean.
            if (Helpers.SupportsThumbnails(extension) == false)
            {
                return false;
            }
            // We don't have a thumbnail so we definitely need to add it.
            else if (metadata.Thumbnail == null)
            {
                return true;
            }
            // We need to upgrade to new version.
            else if (metadata.Thumbnail.AlgorithmVersion < Helpers.GetThumbnailCurrentAlgorithmVersion(extension))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the thumbnails where necessary.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="persistor">The persistor used to store the thumbnail.</param>
        /// <param name="metadataArray">The metadata array.</param>
        /// <param name="thumbnailSize">Size of the thumbnail.</param>
        private static void AddThumbnailsWhereNecessary(Tenant tenant, IWarehouse persistor, FileMetadata[] metadataArray, int thumbnailSize)
        {
            if (tenant == null)
                throw new ArgumentNullException("tenant");
            if (persistor == null)
                throw new ArgumentNullException("persistor");
            if (metadataArray == null || metadataArray.Length < 1)
                return;
            // With size 0 no thumbnail is made; NeedToAddThumbnail clears any thumbnails loaded
            // by the persistor.
            if (thumbnailSize <= 0)
            {
                Array.ForEach(metadataArray, M => NeedToAddThumbnail(M, thumbnailSize));
                return;
            }

            // parallelize thumbnail creation.
            if (ServerContext.GetParallelThumbnailCreation(tenant.AisType) == true)
            {
                // Convert metadata to thumbnail.
                System.Threading.Tasks.Parallel.ForEach(metadataArray, M =>
                {
                    AddThumbnailIfNecessary(tenant, persistor, M, thumbnailSize);
                });
            }
            // Convert metadata to thumbnail sequentialy.
            else
            {
                foreach (FileMetadata metadata in metadataArray)
                {
                    AddThumbnailIfNecessary(tenant, persistor, metadata, thumbnailSize);
                }
            }
        }

        /// <summary>
        /// Adds the thumbnail if necessary.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="persistor">The persistor used to store the thumbnail.</param>
        /// <param name="metadata">The metadata.</param>
        /// <param name="thumbnailSize">Size of the thumbnail.</param>
        private static void AddThumbnailIfNecessary(Tenant tenant, IWarehouse persistor, FileMetadata metadata, int thumbnailSize)
        {
            if (tenant == null)
                throw new ArgumentNullException("tenant");
            if (persistor == null)
                throw new ArgumentNullException("persistor");
            if (NeedToAddThumbnail(metadata, thumbnailSize))
            {
                FileIdentifier fileID = new FileIdentifier(metadata.Repository, metadata.FileID);
                string extension = Path.GetExtension(metadata.FilePath).TrimStart('.');
                // This overwrites the existing thumbnail, including an outdated one. If creation
                // fails, the result is null and the item ends up without a thumbnail.
                metadata.Thumbnail = TryCreateThumbnail(tenant, persistor, fileID, extension, thumbnailSize);
                // Saving happens only for a successful thumbnail and only when the tenant's
                // configuration enables it. Otherwise the thumbnail is rebuilt on every listing.
                if (metadata.Thumbnail != null && ServerContext.ShouldSaveThumbnails(tenant.AisType) == true)
                {
                    persistor.SaveThumbnail(tenant, fileID, metadata.Thumbnail, null);
                }
            }
        }

        /// <summary>
        /// Tries to create a thumbnail for the file, but will never throw an exception.
        /// </summary>
        /// <param name="tenant">The tenant.</param>
        /// <param name="persistor">The persistor.</param>
        /// <param name="fileID">The file identifier.</param>
        /// <param name="extension">The file extension.</param>
        /// <param name="thumbnailSize">Size of the thumbnail.</param>
        /// <returns></returns>
        private static FileThumbnail TryCreateThumbnail(Tenant tenant, IWarehouse persistor, FileIdentifier fileID, string extension, int thumbnailSize)
        {
            if (tenant == null)
                throw new ArgumentNullException("tenant");
            if (persistor == null)
                throw new ArgumentNullException("persistor");
            if (fileID == null)
                throw new ArgumentNullException("fileID");

            
            FileThumbnail thumbnail = null;

            try
            {
                // The size and extension are checked again, so the method is also safe to call
                // directly, outside NeedToAddThumbnail.
                if (thumbnailSize > 0 && Helpers.SupportsThumbnails(extension) == true)
                {
                    // LoadFileContent is called with null log info. The stream is disposed when
                    // the thumbnail is done or when creation throws.
                    using (Stream stream = persistor.LoadFileContent(tenant, fileID, null, null))
                    {
                        if (stream != null)
                        {
                            thumbnail = Helpers.CreateThumbnail(tenant.AisType, stream, extension, thumbnailSize);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file or an undecodable image, is traced and
                // turned into a null thumbnail, so listing metadata never fails because of
                // thumbnails.
                Trace.WriteLine(ex.ToString());
            }

            return thumbnail;
        }

        #endregion
        
        #region Fields

        internal const string NAMESPACE = "http://cz.valvivex.com/eRepository/contract";

        /// <summary>
        /// Prepared metadata lives for one minute. The upload or restore that uses a metadataID
        /// must arrive within that time, or the entry expires and the call fails with "No prepared
        /// metadata".
        /// </summary>
        private static readonly TimeSpan CACHED_OBJECT_EXPIRATION = new TimeSpan(hours:0, minutes:1, seconds:0);
        /// <summary>
        /// The cache is static, so every service instance and concurrent call shares it. A
        /// metadataID prepared in one request can be consumed by a later, separate request. Entries
        /// are keyed by the uppercase GUID string returned from the Prepare methods.
        /// </summary>
        private static MemoryCache _cache = new MemoryCache("MetadataCache");

        #endregion
    }
}
