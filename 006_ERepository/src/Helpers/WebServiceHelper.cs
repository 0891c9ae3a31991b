/*
 * Each public Call_ method builds a fresh SOAP client or HttpWebRequest from ModuleSettings, so
 * nothing is kept between calls except the process-wide ServicePointManager settings that
 * GetBaseUrl changes. SOAP calls run through CallSoap, which closes the client on success, aborts
 * it on failure and passes the failure to MapException. REST calls run through CreateRestRequest
 * and then Upload or GetResponse, and reply bodies go through ThrowIfExceptionDetail because the
 * server can report an error inside a successful response. The Conversions region maps the
 * module's metadata types to the generated DTOs by copying fields and casting enums by value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using System.Xml;
using VALVIVEX.Tools.UI.Common;
using ERepository.Configuration;
using ERepository.ERepositoryServiceReference;
using ERepository.ErrorHandling;
using ERepository.Properties;

namespace ERepository.Helpers
{
	/// <summary>
	/// The transport to the ERepository server. Metadata go over SOAP through the generated proxy,
	/// file content over the server's REST interface. The address is Defaults' BaseUrl with the
	/// server name in place of {0}. With a user name the calls use the "/BA/" endpoints and HTTP
	/// Basic credentials, with UseDefaultCredentials the "/WA/" endpoints and Windows credentials.
	/// Every request carries the AIS type and URL, which select the server's tenant.
	/// Failures come back as UserERepositoryException or ERepositoryException with the matching
	/// ErrorCodes value; other server faults stay FaultException&lt;ExceptionDetailEx&gt;.
	/// </summary>
	internal static class WebServiceHelper
	{
		private const string CONTRACT_NAMESPACE = "http://cz.valvivex.com/eRepository/contract";
		private const string HEADER_AISTYPE = "X-VALVIVEX-AISTYPE";
		private const string HEADER_AISURL = "X-VALVIVEX-AISURL";
		private const string HEADER_CLIENTMACHINE = "X-VALVIVEX-CLIENTMACHINE";
		/// <summary>
		/// MapException stores FileAlreadyExists in a fault's Data under this key, because that
		/// fault is returned as it is rather than wrapped in a module exception.
		/// </summary>
		private const string ERROR_CODE_KEY = "ERepository_ErrorCode";
		/// <summary>
		/// GetBaseUrl only raises a server's connection limit to this value; it never lowers a
		/// limit that is already higher.
		/// </summary>
		private const int CONNECTION_LIMIT = 16;
		/// <summary>
		/// CopyWithProgress reads and writes in chunks of this size, so progress is checked at most
		/// once per chunk.
		/// </summary>
		private const int COPY_BUFFER_SIZE = 81920;

		#region SOAP calls

		public static string Call_Test(ModuleSettings settings, string text)
		{
			// Returns whatever string the server's Test operation gives back for the text.
			return CallSoap(settings, (client, context) => client.Test(context, text));
		}

		public static FileMetadata Call_LoadFileMetadata(ModuleSettings settings, string repository, string fileID, int thumbnailSize)
		{
			FileMetadataDto dto = CallSoap(settings, (client, context) => client.LoadFileMetadata(context, new FileIdentifierDto { Repository = repository, FileID = fileID }, thumbnailSize));
			// A null reply from the server becomes null here rather than an exception.
			return dto == null ? null : new FileMetadata(dto);
		}

		public static void Call_UpdateFileMetadata(ModuleSettings settings, FileMetadata metadata)
		{
			CallSoap(settings, (client, context) =>
			{
				client.UpdateFileMetadata(context, new FileIdentifierDto { Repository = metadata.Repository, FileID = metadata.FileID }, ToUpdateDto(metadata));
				// The dummy result only lets the void operation share CallSoap's generic path.
				return true;
			});
		}

		public static bool Call_DeleteFile(ModuleSettings settings, string repository, string fileID)
		{
			return CallSoap(settings, (client, context) => client.DeleteFile(context, new FileIdentifierDto { Repository = repository, FileID = fileID }));
		}

		public static string Call_PrepareMetadataForAdd(ModuleSettings settings, string repository, FileNewMetadata metadata)
		{
			// The returned metadata ID is what Call_AddFileContent later uploads the content
			// against.
			return CallSoap(settings, (client, context) => client.PrepareMetadataForAdd(context, repository, ToNewDto(metadata)));
		}

		public static string Call_PrepareMetadataForUpdate(ModuleSettings settings, string repository, FileMetadata metadata)
		{
			// The returned ID can be passed as metadataID to Call_UpdateFileContent, so metadata
			// and content change in one upload.
			return CallSoap(settings, (client, context) => client.PrepareMetadataForUpdate(context, repository, ToUpdateDto(metadata)));
		}

		public static string Call_PrepareMetadataForRestore(ModuleSettings settings, FileMetadata metadata)
		{
			// The returned ID feeds Call_AddFileContent or Call_RestoreFileNoContent.
			return CallSoap(settings, (client, context) => client.PrepareMetadataForRestore(context, ToFileMetadataDto(metadata)));
		}

		public static FileIdentifierDto Call_RestoreFileNoContent(ModuleSettings settings, string metadataID)
		{
			return CallSoap(settings, (client, context) => client.RestoreFileNoContent(context, metadataID));
		}

		public static FileMetadata[] Call_ListFileMetadata(ModuleSettings settings, MetadataFilter filter, int thumbnailSize)
		{
			FileMetadataDto[] dtos = CallSoap(settings, (client, context) => client.ListFileMetadata(context, ToFilterDto(filter), thumbnailSize));
			return ToFileMetadata(dtos);
		}

		public static FileMetadata[] Call_ListFileMetadataPaged(ModuleSettings settings, MetadataFilter filter, SortDescriptor[] sort, int offset, int length, out int totalLength, int thumbnailSize)
		{
			// Direction is cast by numeric value, so SortDirection and SortDirectionDto must keep
			// the same values. A null sort array throws here, before any request is sent.
			SortDescriptorDto[] sortDtos = sort.Select(S => new SortDescriptorDto { PropertyName = S.PropertyName, Direction = (SortDirectionDto)S.Direction }).ToArray();
			var page = CallSoap(settings, (client, context) =>
			{
				// An out parameter cannot be assigned from inside the lambda, so the total travels
				// with the page in a tuple and reaches totalLength only after CallSoap succeeds.
				int total;
				FileMetadataDto[] dtos = client.ListFileMetadataPaged(out total, context, ToFilterDto(filter), sortDtos, offset, length, thumbnailSize);
				return Tuple.Create(dtos, total);
			});
			totalLength = page.Item2;
			return ToFileMetadata(page.Item1);
		}

		public static FileMetadata[] Call_ListFileMetadataByIds(ModuleSettings settings, FileIdentifier[] identifiers, int thumbnailSize)
		{
			// A null identifiers array throws here, before any request is sent.
			FileIdentifierDto[] ids = identifiers.Select(I => new FileIdentifierDto { Repository = I.Repository, FileID = I.FileID }).ToArray();
			FileMetadataDto[] dtos = CallSoap(settings, (client, context) => client.ListFileMetadataByIds(context, ids, thumbnailSize));
			return ToFileMetadata(dtos);
		}

		#endregion

		#region REST calls

		/// <summary>
		/// Uploads the content of a file whose metadata were prepared for add or restore under
		/// <paramref name="metadataID"/> (PUT file?metadata=).
		/// </summary>
		public static FileIdentifierDto Call_AddFileContent(ModuleSettings settings, string metadataID, Stream content, ProgressMessageEventHandler progress)
		{
			// The reply body is the new file's identifier serialized by DataContractSerializer;
			// Upload has already thrown if the body was an ExceptionDetailEx.
			HttpWebRequest request = CreateRestRequest(settings, "PUT", "metadata=" + Uri.EscapeDataString(metadataID));
			byte[] reply = Upload(settings, request, content, progress);
			using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(reply, XmlDictionaryReaderQuotas.Max))
			{
				return (FileIdentifierDto)new DataContractSerializer(typeof(FileIdentifierDto)).ReadObject(reader);
			}
		}

		/// <summary>
		/// Replaces the content of a file (POST file?repo=&amp;file=), together with the metadata
		/// prepared for update under <paramref name="metadataID"/> when it is given.
		/// </summary>
		public static void Call_UpdateFileContent(ModuleSettings settings, string repository, string fileID, string metadataID, Stream content, ProgressMessageEventHandler progress)
		{
			string query = "repo=" + Uri.EscapeDataString(repository) + "&file=" + Uri.EscapeDataString(fileID);
			// Without a metadata ID only the content is replaced.
			if (!string.IsNullOrEmpty(metadataID))
				query += "&metadata=" + Uri.EscapeDataString(metadataID);
			HttpWebRequest request = CreateRestRequest(settings, "POST", query);
			Upload(settings, request, content, progress);
		}

		/// <summary>
		/// Downloads the content of a file (GET file?repo=&amp;file=) into <paramref name="content"/>.
		/// A file the server does not have gives UserERepositoryException(FileNotFound).
		/// </summary>
		public static void Call_LoadFileContent(ModuleSettings settings, string repository, string fileID, Stream content, ProgressMessageEventHandler progress)
		{
			long contentLength;
			// The stream from the overload, network or buffered XML, is disposed before the target
			// is flushed.
			using (Stream body = Call_LoadFileContent(settings, repository, fileID, out contentLength))
			{
				CopyWithProgress(body, content, contentLength, progress);
			}
			content.Flush();
		}

		/// <summary>
		/// Opens the content of a file for reading; the caller disposes the stream, whose Length is
		/// the announced content length (-1 when the server sent none).
		/// </summary>
		public static Stream Call_LoadFileContent(ModuleSettings settings, string repository, string fileID, out long contentLength)
		{
			HttpWebRequest request = CreateRestRequest(settings, "GET", "repo=" + Uri.EscapeDataString(repository) + "&file=" + Uri.EscapeDataString(fileID));
			HttpWebResponse response = GetResponse(settings, request);
			try
			{
				// ContentLength is -1 when the server sent no length, and CopyWithProgress then
				// reports no progress.
				contentLength = response.ContentLength;
				if (IsXml(response.ContentType))
				{
					// The server answers errors with an XML ExceptionDetailEx body, possibly with
					// status 200; file content is sent as octet-stream.
					byte[] body = ReadAll(response);
					// Throws for an error body; an XML body that is not an ExceptionDetailEx falls
					// through and is returned as the file's content.
					ThrowIfExceptionDetail(settings, body);
					// The whole body is already in memory, so the connection is released before
					// the buffered copy is returned.
					response.Close();
					contentLength = body.Length;
					return new MemoryStream(body, false);
				}
				// On this path the response stays open so the body can be streamed; only the catch
				// below closes it.
				return new NetStreamWrapper(response.GetResponseStream(), true, contentLength);
			}
			catch
			{
				// Runs on any failure, including the error thrown by ThrowIfExceptionDetail, so
				// the connection is not held.
				response.Close();
				throw;
			}
		}

		#endregion

		#region Plumbing

		/// <summary>
		/// Abort comes before mapping because a faulted channel cannot be closed normally. When
		/// MapException returns the same object, the bare throw keeps the original stack trace.
		/// </summary>
		private static T CallSoap<T>(ModuleSettings settings, Func<ERepositoryWebServiceClient, CallContextDto, T> call)
		{
			ERepositoryWebServiceClient client = CreateSoapClient(settings);
			try
			{
				// Each call sends a new context holding only the machine name.
				T result = call(client, new CallContextDto { ClientMachineName = Environment.MachineName });
				client.Close();
				return result;
			}
			catch (Exception ex)
			{
				client.Abort();
				Exception mapped = MapException(settings, ex);
				if (mapped == ex)
					throw;
				throw mapped;
			}
		}

		private static ERepositoryWebServiceClient CreateSoapClient(ModuleSettings settings)
		{
			string baseUrl = GetBaseUrl(settings);
			// https uses transport security; plain http uses TransportCredentialOnly, which still
			// sends credentials without TLS.
			var binding = new BasicHttpBinding(IsHttps(baseUrl) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly)
			{
				MaxReceivedMessageSize = int.MaxValue,
				MaxBufferSize = int.MaxValue,
				ReaderQuotas = XmlDictionaryReaderQuotas.Max
			};
			// Windows credentials when UseDefaultCredentials is set, otherwise Basic with the user
			// name and password set below.
			binding.Security.Transport.ClientCredentialType = settings.UseDefaultCredentials ? HttpClientCredentialType.Windows : HttpClientCredentialType.Basic;
			var client = new ERepositoryWebServiceClient(binding, new EndpointAddress(baseUrl + (settings.UseDefaultCredentials ? "/WA/soap" : "/BA/soap")));
			if (!settings.UseDefaultCredentials)
			{
				client.ClientCredentials.UserName.UserName = settings.Username;
				client.ClientCredentials.UserName.Password = GetPassword(settings);
			}
			var headers = new WebHeaderCollection();
			// The AIS type and URL are escaped so any character can stand in a header value; the
			// machine name is sent as it is.
			headers[HEADER_AISTYPE] = Uri.EscapeDataString(settings.AisType);
			headers[HEADER_AISURL] = Uri.EscapeDataString(settings.AisUrl);
			headers[HEADER_CLIENTMACHINE] = Environment.MachineName;
			if (!settings.UseDefaultCredentials)
			{
				// Sent with the first request as well, so no 401 challenge round trip is needed
				// (the server answers the challenge before reading the request body).
				headers[HttpRequestHeader.Authorization] = GetBasicAuthorization(settings);
			}
			client.Endpoint.Behaviors.Add(new HttpHeaderAddingClientBehavior(headers));
			return client;
		}

		private static HttpWebRequest CreateRestRequest(ModuleSettings settings, string method, string query)
		{
			// Example: with UseDefaultCredentials, repository R and file F, a GET goes to BaseUrl
			// + "/WA/rest/file?repo=R&file=F&clientMachine=" + the escaped machine name.
			string url = GetBaseUrl(settings) + (settings.UseDefaultCredentials ? "/WA/rest/file?" : "/BA/rest/file?")
				+ query + "&clientMachine=" + Uri.EscapeDataString(Environment.MachineName);
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = method;
			request.Headers[HEADER_AISTYPE] = Uri.EscapeDataString(settings.AisType);
			request.Headers[HEADER_AISURL] = Uri.EscapeDataString(settings.AisUrl);
			request.Headers[HEADER_CLIENTMACHINE] = Environment.MachineName;
			if (settings.UseDefaultCredentials)
			{
				// The current user's Windows credentials answer the server's authentication
				// challenge.
				request.UseDefaultCredentials = true;
			}
			else
			{
				// Sent with the first request: the upload streams are not buffered, so they could
				// not be sent again after a 401 challenge.
				request.Headers[HttpRequestHeader.Authorization] = GetBasicAuthorization(settings);
			}
			return request;
		}

		/// <summary>
		/// Sends the content as the request body, with its length when the stream knows it
		/// (chunked otherwise), and returns the reply body.
		/// </summary>
		private static byte[] Upload(ModuleSettings settings, HttpWebRequest request, Stream content, ProgressMessageEventHandler progress)
		{
			// -1 stands for an unknown length.
			long length = -1;
			try
			{
				// For a seekable stream only the bytes from the current position are sent; for
				// example, a 1000-byte stream at position 200 sends 800. A stream that throws on
				// Length keeps -1 and is sent chunked.
				length = content.CanSeek ? content.Length - content.Position : content.Length;
			}
			catch (NotSupportedException)
			{
			}
			request.ContentType = "application/octet-stream";
			// Without buffering the body goes straight to the network, so ContentLength or chunked
			// mode must be set before GetRequestStream.
			request.AllowWriteStreamBuffering = false;
			if (length >= 0)
				request.ContentLength = length;
			else
				request.SendChunked = true;
			try
			{
				using (Stream body = request.GetRequestStream())
				{
					// With length -1 no progress is reported.
					CopyWithProgress(content, body, length, progress);
				}
			}
			catch (WebException ex)
			{
				// Failures reported by the connection become module exceptions; other exceptions
				// fall to the next catch.
				throw MapException(settings, ex);
			}
			catch
			{
				// An upload broken off (e.g. the job aborted by the user) must not leave the
				// server waiting for the rest of the body.
				request.Abort();
				throw;
			}
			// A successful status can still carry an ExceptionDetailEx body, which is thrown after
			// the reply is read in full.
			using (HttpWebResponse response = GetResponse(settings, request))
			{
				byte[] reply = ReadAll(response);
				ThrowIfExceptionDetail(settings, reply);
				return reply;
			}
		}

		private static HttpWebResponse GetResponse(ModuleSettings settings, HttpWebRequest request)
		{
			try
			{
				// A WebException, including one for an HTTP error status, is mapped, and for a
				// protocol error MapException reads the response body for an ExceptionDetailEx.
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex)
			{
				throw MapException(settings, ex);
			}
		}

		private static void CopyWithProgress(Stream source, Stream target, long length, ProgressMessageEventHandler progress)
		{
			byte[] buffer = new byte[COPY_BUFFER_SIZE];
			long copied = 0;
			int lastPercent = -1;
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
			{
				target.Write(buffer, 0, read);
				copied += read;
				if (progress != null && length > 0)
				{
					// The percent is rounded down and capped at 100 in case the stream grows past
					// its announced length. Example: 40000 of 160000 bytes gives 25. A callback
					// fires only when the whole percent changes, so there are at most 101 calls.
					int percent = (int)Math.Min(100, copied * 100 / length);
					if (percent != lastPercent)
					{
						lastPercent = percent;
						// The sender is null because the helper is static.
						progress(null, new ProgressMessageEventArgs(percent));
					}
				}
			}
		}

		private static byte[] ReadAll(WebResponse response)
		{
			using (Stream stream = response.GetResponseStream())
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}

		private static bool IsXml(string contentType)
		{
			// Only the media type prefix is compared, so parameters such as charset do not matter.
			return contentType != null && (contentType.StartsWith("application/xml", StringComparison.OrdinalIgnoreCase) || contentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Throws the error that a REST reply body describes, if it is an ExceptionDetailEx.
		/// </summary>
		private static void ThrowIfExceptionDetail(ModuleSettings settings, byte[] body)
		{
			ExceptionDetailEx detail = ReadExceptionDetail(body);
			if (detail != null)
				throw MapException(settings, new FaultException<ExceptionDetailEx>(detail, detail.Message));
		}

		private static ExceptionDetailEx ReadExceptionDetail(byte[] body)
		{
			// An empty or missing body means there is no error.
			if (body == null || body.Length == 0)
				return null;
			try
			{
				using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(body, XmlDictionaryReaderQuotas.Max))
				{
					// Only a root element with exactly this name and namespace is deserialized;
					// other XML, or text that throws XmlException, yields null.
					if (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "ExceptionDetailEx" && reader.NamespaceURI == CONTRACT_NAMESPACE)
						return (ExceptionDetailEx)new DataContractSerializer(typeof(ExceptionDetailEx)).ReadObject(reader);
				}
			}
			catch (XmlException)
			{
			}
			return null;
		}

		/// <summary>
		/// Turns a transport failure or a server fault into the module's exception with its error
		/// code. Faults that have no code of their own are returned as they are.
		/// </summary>
		private static Exception MapException(ModuleSettings settings, Exception ex)
		{
			// Server faults are matched by the server-side exception type name. File-not-found and
			// access-denied types are wrapped. A FileExistsException fault keeps its type and gets
			// FileAlreadyExists in Data, and other types are returned unchanged.
			var fault = ex as FaultException<ExceptionDetailEx>;
			if (fault != null)
			{
				string type = fault.Detail == null ? null : fault.Detail.Type;
				switch (type)
				{
					case "System.IO.FileNotFoundException":
						return new UserERepositoryException(ErrorCodes.FileNotFound, fault.Detail.Message, fault);
					case "System.UnauthorizedAccessException":
					case "System.Security.SecurityException":
					case "ERepositoryServer.Authentication.UserSecurityException":
						return new UserERepositoryException(ErrorCodes.AccessDenied, fault.Detail.Message, fault);
					case "ERepositoryServer.Persistence.FileExistsException":
						fault.Data[ERROR_CODE_KEY] = ErrorCodes.FileAlreadyExists;
						break;
				}
				return fault;
			}
			// Other faults, including ones without a detail, pass through unchanged.
			if (ex is FaultException)
				return ex;
			// These security exceptions derive from CommunicationException, so they must be
			// checked before the general CommunicationException case at the end.
			if (ex is MessageSecurityException)
				return AuthenticationFailed(settings, ex);
			if (ex is SecurityAccessDeniedException)
				return new UserERepositoryException(ErrorCodes.AccessDenied, Resources.EREPOSITORY_SERVER_ACCESS_DENIED, ex);
			if (ex is TimeoutException)
				return new UserERepositoryException(ErrorCodes.Timeout, Resources.TIMEOUT_EREPOSITORY_SERVER, ex);

			// The WebException is either the exception itself, as on the REST path, or the inner
			// exception of a wrapping exception.
			var webEx = (ex as WebException) ?? (ex.InnerException as WebException);
			if (webEx != null)
			{
				switch (webEx.Status)
				{
					case WebExceptionStatus.ConnectFailure:
						return new UserERepositoryException(ErrorCodes.CommunicationError, Resources.EREPOSITORY_SERVER_CONNECT_FAILURE, ex);
					case WebExceptionStatus.NameResolutionFailure:
						return new UserERepositoryException(ErrorCodes.CommunicationError, Resources.EREPOSITORY_SERVER_NAME_RESOLUTION_FAILURE, ex);
					case WebExceptionStatus.Timeout:
						return new UserERepositoryException(ErrorCodes.Timeout, Resources.TIMEOUT_EREPOSITORY_SERVER, ex);
					case WebExceptionStatus.TrustFailure:
					case WebExceptionStatus.SecureChannelFailure:
						return new ERepositoryException(ErrorCodes.CommunicationError, Resources.EREPOSITORY_SERVER_TRUST_FAILURE, ex);
					case WebExceptionStatus.ProtocolError:
						var response = webEx.Response as HttpWebResponse;
						// The error body is read only when the WebException was thrown directly.
						// Example: a 404 whose body is a FileNotFoundException detail is mapped
						// again as a fault and becomes UserERepositoryException(FileNotFound).
						if (response != null && ex == webEx)
						{
							ExceptionDetailEx detail = ReadExceptionDetail(ReadAll(response));
							if (detail != null)
								return MapException(settings, new FaultException<ExceptionDetailEx>(detail, detail.Message));
						}
						if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
							return AuthenticationFailed(settings, ex);
						if (response != null && response.StatusCode == HttpStatusCode.Forbidden)
							return new UserERepositoryException(ErrorCodes.AccessDenied, Resources.EREPOSITORY_SERVER_ACCESS_DENIED, ex);
						// Other protocol errors fall through to the generic communication error
						// below.
						break;
				}
			}
			if (ex is EndpointNotFoundException)
				return new UserERepositoryException(ErrorCodes.CommunicationError, Resources.EREPOSITORY_SERVER_CONNECT_FAILURE, ex);
			// Any remaining WebException status becomes a communication error; anything else is
			// returned unchanged and rethrown by the caller.
			if (ex is CommunicationException || webEx != null)
				return new ERepositoryException(ErrorCodes.CommunicationError, Resources.EREPOSITORY_SERVER_COMMUNICATION_FAILURE, ex);
			return ex;
		}

		private static Exception AuthenticationFailed(ModuleSettings settings, Exception ex)
		{
			// The message depends on which kind of credentials was used.
			return new UserERepositoryException(ErrorCodes.AuthenticationFailed,
				settings.UseDefaultCredentials ? Resources.EREPOSITORY_SERVER_WIN_AUTH_FAILED : Resources.EREPOSITORY_SERVER_USERNAME_PWD_AUTH_FAILED, ex);
		}

		/// <summary>
		/// BaseUrl with the server name in place of {0}, without a trailing slash. Also raises the
		/// connection limit to the server (backups download files in parallel) and, for https with
		/// BypassServerCertificateValidation, accepts any server certificate.
		/// </summary>
		private static string GetBaseUrl(ModuleSettings settings)
		{
			string host = settings.ServerName;
			// An IPv6 literal is bracketed so it can stand in a URL, e.g. ::1 becomes [::1]; a
			// name that is already bracketed is left alone.
			if (Uri.CheckHostName(host) == UriHostNameType.IPv6 && !host.StartsWith("["))
				host = "[" + host + "]";
			// Trailing slashes are removed so the endpoint paths appended later start with a
			// single slash.
			string baseUrl = string.Format(CultureInfo.InvariantCulture, Defaults.Instance.Common.BaseUrl, host).TrimEnd('/');
			// ServicePointManager settings apply to the whole process and stay after this call.
			ServicePoint servicePoint = ServicePointManager.FindServicePoint(new Uri(baseUrl));
			if (servicePoint.ConnectionLimit < CONNECTION_LIMIT)
				servicePoint.ConnectionLimit = CONNECTION_LIMIT;
			if (IsHttps(baseUrl) && settings.BypassServerCertificateValidation)
				ServicePointManager.ServerCertificateValidationCallback = AcceptAnyCertificate;
			return baseUrl;
		}

		private static bool AcceptAnyCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			return true;
		}

		private static bool IsHttps(string url)
		{
			// Only the scheme prefix decides transport security, compared case-insensitively.
			return url.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The HTTP Basic credentials; the server decodes the pair as UTF-8.
		/// </summary>
		private static string GetBasicAuthorization(ModuleSettings settings)
		{
			// Example: user a and password b encode "a:b", which gives "Basic YTpi".
			return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Username + ":" + GetPassword(settings)));
		}

		private static string GetPassword(ModuleSettings settings)
		{
			// A missing password becomes an empty string; otherwise NetworkCredential turns the
			// SecureString into plain text.
			return settings.SecurePassword == null ? string.Empty : new NetworkCredential(string.Empty, settings.SecurePassword).Password;
		}

		#endregion

		#region Conversions

		private static FileMetadata[] ToFileMetadata(FileMetadataDto[] dtos)
		{
			// A null array from the server becomes an empty one, so the list calls never return
			// null.
			return dtos == null ? new FileMetadata[0] : dtos.Select(D => new FileMetadata(D)).ToArray();
		}

		/// <summary>
		/// Unknown has no wire value: it travels as a missing state.
		/// </summary>
		private static FileSignatureStateDto? ToDto(FileSignatureState state)
		{
			// Other states are cast by numeric value, so both enums must keep the same values.
			return state == FileSignatureState.Unknown ? (FileSignatureStateDto?)null : (FileSignatureStateDto)state;
		}

		private static FileNewMetadataDto ToNewDto(FileNewMetadata md)
		{
			return new FileNewMetadataDto
			{
				DirectoryName = md.DirectoryName,
				FileName = md.FileName,
				FileExtension = md.FileExtension,
				FileDate = md.FileDate,
				PatientID = md.PatientID,
				VisitID = md.VisitID,
				SignatureCertificateThumbprint = md.SignatureCertificateThumbprint,
				SignatureExpiration = md.SignatureExpiration,
				SignatureState = ToDto(md.SignatureState),
				Tag = md.Tag
			};
		}

		private static FileUpdateMetadataDto ToUpdateDto(FileMetadata md)
		{
			return new FileUpdateMetadataDto
			{
				FileDate = md.FileDate,
				PatientID = md.PatientID,
				VisitID = md.VisitID,
				SignatureCertificateThumbprint = md.SignatureCertificateThumbprint,
				SignatureExpiration = md.SignatureExpiration,
				SignatureState = ToDto(md.SignatureState),
				Tag = md.Tag
			};
		}

		private static FileMetadataDto ToFileMetadataDto(FileMetadata md)
		{
			// The thumbnail format is also cast by value; a null thumbnail stays null.
			return new FileMetadataDto
			{
				Repository = md.Repository,
				FileID = md.FileID,
				FilePath = md.FilePath,
				FileDate = md.FileDate,
				PatientID = md.PatientID,
				VisitID = md.VisitID,
				Modified = md.Modified,
				Created = md.Created,
				Creator = md.Creator,
				Sha256 = md.Sha256,
				SignatureCertificateThumbprint = md.SignatureCertificateThumbprint,
				SignatureExpiration = md.SignatureExpiration,
				SignatureState = ToDto(md.SignatureState),
				Length = md.Length,
				Thumbnail = md.Thumbnail == null ? null : new FileThumbnailDto
				{
					Width = md.Thumbnail.Width,
					Height = md.Thumbnail.Height,
					Format = (ThumbnailFormatDto)md.Thumbnail.Format,
					AlgorithmVersion = md.Thumbnail.AlgorithmVersion,
					Data = md.Thumbnail.Data
				},
				Tag = md.Tag
			};
		}

		/// <summary>
		/// Any has no wire value: it travels as a missing criterion.
		/// </summary>
		private static MetadataFilterDto ToFilterDto(MetadataFilter f)
		{
			// The signature state filter uses the same cast by value; the other criteria are
			// copied unchanged.
			return new MetadataFilterDto
			{
				Repository = f.Repository,
				FileID = f.FileID,
				FileDateFrom = f.FileDateFrom,
				FileDateTo = f.FileDateTo,
				PatientID = f.PatientID,
				VisitID = f.VisitID,
				ModifiedFrom = f.ModifiedFrom,
				ModifiedTo = f.ModifiedTo,
				CreatedFrom = f.CreatedFrom,
				CreatedTo = f.CreatedTo,
				Creator = f.Creator,
				SignatureCertificateThumbprint = f.SignatureCertificateThumbprint,
				SignatureExpirationFrom = f.SignatureExpirationFrom,
				SignatureExpirationTo = f.SignatureExpirationTo,
				SignatureStateInclude = f.SignatureStateInclude == FileSignatureStateInclude.Any ? (FileSignatureStateIncludeDto?)null : (FileSignatureStateIncludeDto)f.SignatureStateInclude,
				LengthFrom = f.LengthFrom,
				LengthTo = f.LengthTo
			};
		}

		#endregion
	}
}
