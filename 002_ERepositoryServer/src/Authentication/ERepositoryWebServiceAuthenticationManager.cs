namespace ERepositoryServer.Authentication
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.IdentityModel.Selectors;
	using System.IdentityModel.Policy;
	using System.Net;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Principal;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using System.ServiceModel.Web;
	using System.Text;
	using System.Web;

	using valvivex.servercore;

	using ERepositoryServer.ErrorHandling;
	using ERepositoryServer.Persistence;

	/// <summary>
	/// Resolves the tenant from the request, checks the caller through that tenant's provider, and
	/// stores Tenant, Principal and Identities in the authorization context.
	/// </summary>
	public class ERepositoryWebServiceAuthenticationManager : ServiceAuthenticationManager
	{
		private const string HEADER_AISTYPE = "X-VALVIVEX-AISTYPE";
		private const string HEADER_AISURL = "X-VALVIVEX-AISURL";

		public override ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
		{
			try
			{
				return AuthenticateCore(authPolicy, listenUri, ref message);
			}
			catch (Exception ex)
			{
				// Exceptions from the authentication manager are wrapped with FaultException<ExceptionDetail>, and contain no inner exception. 
				// It is not possible to intercept these errors using WCF IErrorHandler, the faults are unchanged. Store the original exception 
				// in the authorization context so the error handler can report it, and rethrow.
				ServiceSecurityContext.Current.AuthorizationContext.Properties["AuthException"] = ex;
				EventLogger.LogException(ex);
				throw;
			}
		}

		/// <summary>
		/// Reads the identity WCF has already placed under "Identities". More than one identity is
		/// an error.
		/// </summary>
		private ReadOnlyCollection<IAuthorizationPolicy> AuthenticateCore(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref System.ServiceModel.Channels.Message message)
		{
			IList<IIdentity> identities = null;

			AuthorizationContext authContext = ServiceSecurityContext.Current.AuthorizationContext;

			object identitiesObj;
			if (authContext != null && authContext.Properties.TryGetValue(@"Identities", out identitiesObj))
			{
				identities = identitiesObj as IList<IIdentity>;
			}

			// set Identities to not-null List with empty Identity, it must be set before throwing UnauthorizedAccessException to avoid calling standard WCF Authenticate
			authContext.Properties[@"Identities"] = new List<IIdentity>() { new GenericIdentity(String.Empty) };

			IIdentity identity = null;
			if (identities != null)
			{
				if (identities.Count > 1)
				{
					throw new InvalidOperationException(String.Format("Unexpected count of identities: {0}.", identities.Count));
				}
				else if (identities.Count > 0)
				{
					identity = identities[0];
				}
			}

			if (identity != null && identity.IsAuthenticated)
			{
				HttpRequestMessageProperty requestMessage = (HttpRequestMessageProperty)message.Properties[HttpRequestMessageProperty.Name];

				// Query string values take precedence over headers. Header values are
				// URL-unescaped by GetHeaderValue.
				var queryString = HttpUtility.ParseQueryString(requestMessage.QueryString);
				var headers = requestMessage.Headers;

				// get desired AIS type and URL from the header
				string aisType = queryString[@"AisType"];
				if (String.IsNullOrWhiteSpace(aisType))
				{
					aisType = GetHeaderValue(headers, HEADER_AISTYPE);
				}
				if (String.IsNullOrWhiteSpace(aisType))
				{
					throw new InvalidOperationException(String.Format("HTTP request does not contain required header {0}.", HEADER_AISTYPE));
				}

				// the url name can escape by UrlEncode
				string aisUrl = queryString[@"AisUrl"];
				if (String.IsNullOrWhiteSpace(aisUrl))
				{
					aisUrl = GetHeaderValue(headers, HEADER_AISURL);
				}
				// The blank check follows normalization, so it applies to the normalized value.
				aisUrl = AisUrlNormalizer.NormalizeAisUrl(aisType, aisUrl);
				if (String.IsNullOrWhiteSpace(aisUrl))
				{
					throw new InvalidOperationException(String.Format("HTTP request does not contain required header {0}.", HEADER_AISURL));
				}

				Tenant tenant = new Tenant(aisType, aisUrl);
				authContext.Properties[@"Tenant"] = tenant;

				var authProvider = ServerContext.GetAuthProvider(tenant.AisType);
				if (authProvider == null)
				{
					throw new InvalidOperationException(String.Format("Missing Authentication Provider specification for AIS '{0}' in the application configuration file.", tenant.AisType));
				}

				// This validator accepts any credentials, so the Basic header is decoded again and
				// checked by the tenant's provider.
				if (identity.AuthenticationType == @"NoneUserNamePasswordValidator")
				{
					// overwrite the Identity - the validator delegates to the real authentication provider
					// get username and password from Authorization header
					var authorization = headers.Get("Authorization") ?? String.Empty;
					if (!authorization.StartsWith(@"Basic ", StringComparison.OrdinalIgnoreCase))
					{
						throw new InvalidOperationException("Expected Authorization:Basic HTTP header.");
					}

					// Substring(6) skips "Basic ". Splitting at the first colon only lets
					// passwords contain colons: "ann:a:b" gives user "ann" and password "a:b".
					// Invalid base64 throws FormatException.
					var creds = Convert.FromBase64String(authorization.Substring(6).Trim());
					var pair = Encoding.UTF8.GetString(creds).Split(new char[] { ':' }, 2);
					var username = pair[0];
					var password = pair.Length > 1 ? pair[1] : null;

					// credentials without the colon carry no password and are refused, as the providers take no null password
					if (password != null && authProvider.ValidateUser(tenant, username, password, state: null))
					{
						identity = new GenericIdentity(username, "Basic");
					}
					else
					{
						// An empty name makes GenericIdentity unauthenticated, which leads to the
						// 401 path below.
						identity = new GenericIdentity(String.Empty);
					}
				}

				if(identity.IsAuthenticated)
				{
					// Roles are fetched only for authenticated identities.
					var roles = authProvider.GetUserRoles(tenant, identity, null);
					GenericPrincipal principal = new GenericPrincipal(identity, roles);
					authContext.Properties[@"Principal"] = principal;
				}

				authContext.Properties[@"Identities"] = new List<IIdentity>() { identity };
			}

			// below below this point identity must be authenticated
			if (identity == null || !identity.IsAuthenticated)
			{
				// Activate standard ?wsdl invocation
				if (listenUri.ToString().EndsWith("/mex", StringComparison.OrdinalIgnoreCase))
				{
					// Metadata requests to /mex get an anonymous principal with no roles, so they
					// are served without credentials.
					identity = new GenericIdentity(String.Empty);
					authContext.Properties[@"Identities"] = new List<IIdentity>() { identity };
					authContext.Properties[@"Principal"] = new GenericPrincipal(identity, null);
				}			
				else
				{
					// Sets 401 with an empty body before the throw ends processing.
					SendForbiddenResponse();
					throw new UnauthorizedAccessException();
				}
			}

			// Always explicitly call the base class implementation.
			return base.Authenticate(authPolicy, listenUri, ref message);
		}

		/// <summary>
		/// Returns null when the header is absent.
		/// </summary>
		private static string GetHeaderValue(WebHeaderCollection headers, string name)
		{
			string value = headers.Get(name);
			if (value != null)
			{
				value = Uri.UnescapeDataString(value);
			}
			return value;
		}

		private static void SendForbiddenResponse()
		{
			OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
			response.StatusCode = HttpStatusCode.Unauthorized;
			response.SuppressEntityBody = true;
		}
	}
}
