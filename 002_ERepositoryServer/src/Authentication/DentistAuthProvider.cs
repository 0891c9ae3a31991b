/*
 * Checks a tenant user's credentials by opening a SQL Server login with them, and looks up roles
 * and access decisions by running stored procedures in the tenant's database. GetDataSource parses
 * the tenant's AisUrl into server and database, and GetConnectionString turns that into a pooled
 * builder with no initial catalog. Each public method then adds its own credentials. Role and
 * authorization calls pass a JSON string built with EscapeJsonString as a parameter, then scan the
 * returned text with regular expressions rather than parsing it as JSON.
 */
namespace ERepositoryServer.Authentication
{
	using System;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;


	using ERepositoryServer.Configuration;
	using ERepositoryServer.Persistence;
	using ERepositoryServer.Properties;

	public class DentistAuthProvider : IAuthProvider
	{
		public bool ValidateUser(Tenant tenant, string userName, string password, object state)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			else if (String.IsNullOrWhiteSpace(tenant.AisUrl))
			{
				throw new ArgumentException("Tenant does not contain AisUrl.", "tenant");
			}
			else if (String.IsNullOrWhiteSpace(userName))
			{
				throw new ArgumentNullException("userName");
			}

			// connect
			string aisDb;
			var connectionStringBuilder = GetConnectionString(tenant.AisUrl, out aisDb);
			// ValidateUser authenticates as the caller's own SQL login, while the role and
			// authorization methods switch the builder to integrated security instead.
			connectionStringBuilder.UserID = userName;
			connectionStringBuilder.Password = password;

			using (var connection = new SqlConnection(connectionStringBuilder.ToString()))
			{
				try
				{
					// the connection pool is limited, using this exception insures reopen
					try
					{
						connection.Open();
					}
					catch(SqlException ex)
					{
						if(ex.Number != 233) // A connection was successfully established with the server, but then an error occurred during the login process. (provider: Named Pipes Provider, error: 0 - No process is on the other end of the pipe.)
						{
							throw;
						}

						// Only one retry is made. If this second Open fails with a login error,
						// the outer handler still turns it into false, and any other error
						// propagates.
						connection.Open(); // should not fail, pooling used
					}
				}
				catch(SqlException ex)
				{
					if (ex.Number == 18456) // login failed
					{
						return false;
					}

					throw;
				}
			}

			// The connection is disposed right after opening, because its only purpose is proving
			// that the server accepted the credentials.
			return true;
		}

		public string[] GetUserRoles(Tenant tenant, IIdentity userIdentity, object state)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			else if (String.IsNullOrWhiteSpace(tenant.AisUrl))
			{
				throw new ArgumentException("Tenant does not contain AisUrl.", "tenant");
			}
			else if (userIdentity == null)
			{
				throw new ArgumentNullException("userIdentity");
			}

			var database = string.Empty;
			var connectionStringBuilder = GetConnectionString(tenant.AisUrl, out database);

			// Runs under the Windows identity of the server process, not the user's, so the user
			// is identified only by name inside the JSON.
			connectionStringBuilder.IntegratedSecurity = true;

			// The database name is spliced into a USE [..] statement, so any name containing
			// brackets or quotes is refused before the command text is built.
			if (database.LastIndexOfAny(new[] { '[', ']', '"', '\'' }) >= 0)
			{
				throw new InvalidOperationException(string.Format("Invalid name of database '{0}' parsed from AisUrl '{1}'", database, tenant.AisUrl));
			}

			var inputJson = @"{ ""module"" : ""eRepository"", ""userName"" : ""{userName}"",}";
			inputJson = inputJson.Replace("{userName}", EscapeJsonString(userIdentity.Name));

			// InitialCatalog is left empty, so the batch switches to the tenant database for the
			// procedure and back to master afterwards, leaving the pooled connection in master.
			var cmdText = "USE [" + database + "]\r\n";
			cmdText += "EXEC G2_GetUserRoles @inputJson\r\n";
			cmdText += "USE [master]\r\n";

			StringBuilder output = new StringBuilder();

			// pooling used by default
			using (SqlConnection connection = new SqlConnection(connectionStringBuilder.ToString()))
			{
				connection.Open();
				SqlCommand command = new SqlCommand { Connection = connection };
				command.Parameters.AddWithValue("@inputJson", inputJson);
				command.CommandText = cmdText;

				// Execute the command and process the results.
				using (SqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						// The first column of every row is appended in order, so a result returned
						// over several rows is joined back into one string.
						output.Append(reader[0].ToString());
					}
				}
			}

			string[] userRoles = null;

			// The match is case-insensitive and allows whitespace around the colon, and the
			// captured value ends at the next double quote.
			Match m = Regex.Match(output.ToString(), @"""userRoles""\s*:\s*""(?<userRoles>[^""]*)""", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				// Splits on commas and spaces and drops empty entries, e.g. "Admin, User" gives
				// ["Admin", "User"].
				userRoles = m.Result(@"${userRoles}").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			}

			// Callers get an empty array, never null, when no userRoles field was found.
			return userRoles ?? new string[0];
		}

		public bool AuthorizeUser(Tenant tenant, IPrincipal userPrincipal, SecurityTarget target, string repository, string fileID, string targetParams, object state)
		{
			if (tenant == null)
			{
				throw new ArgumentNullException("tenant");
			}
			else if (String.IsNullOrWhiteSpace(tenant.AisUrl))
			{
				throw new ArgumentException("Tenant does not contain AisUrl.", "tenant");
			}
			else if (userPrincipal == null)
			{
				throw new ArgumentNullException("userPrincipal");
			}

			// connect
			var database = string.Empty;
			var connectionStringBuilder = GetConnectionString(tenant.AisUrl, out database);

			connectionStringBuilder.IntegratedSecurity = true;

			if (database.LastIndexOfAny(new[] { '[', ']', '"', '\'' }) >= 0)
			{
				throw new InvalidOperationException(string.Format("Invalid name of database '{0}' parsed from AisUrl '{1}'", database, tenant.AisUrl));
			}

			// Optional fields are added only when non-empty, each preceded by a comma and a line
			// break. With only a target, the object holds module, userName and securityTarget and
			// ends without a trailing comma.
			StringBuilder inputJson = new StringBuilder();
			inputJson.AppendLine("{");
			inputJson.AppendLine(@"  ""module"" : ""eRepository"",");
			inputJson.AppendFormat(@"  ""userName"" : ""{0}"",", EscapeJsonString(userPrincipal.Identity.Name));
			inputJson.AppendLine();
			inputJson.AppendFormat(@"  ""securityTarget"" : ""{0}""", EscapeJsonString(target.ToString()));
			if (!string.IsNullOrEmpty(targetParams))
			{
				inputJson.AppendLine(",");
				inputJson.AppendFormat(@"  ""securityTargetParams"" : ""{0}""", EscapeJsonString(targetParams));
			}
			if(!string.IsNullOrEmpty(repository))
			{
				inputJson.AppendLine(",");
				inputJson.AppendFormat(@"  ""repository"" : ""{0}""", EscapeJsonString(repository));
			}
			if(!string.IsNullOrEmpty(fileID))
			{
				inputJson.AppendLine(",");
				inputJson.AppendFormat(@"  ""fileID"" : ""{0}""", EscapeJsonString(fileID));
			}
			inputJson.AppendLine();
			inputJson.Append("}");

			var cmdText = "USE [" + database + "]\r\n";
			cmdText += "EXEC G2_AuthorizeUser @inputJson\r\n";
			cmdText += "USE [master]\r\n";

			StringBuilder output = new StringBuilder();
			// pooling used by default
			using (SqlConnection connection = new SqlConnection(connectionStringBuilder.ToString()))
			{
				connection.Open();
				SqlCommand command = new SqlCommand { Connection = connection };
				command.Parameters.AddWithValue("@inputJson", inputJson.ToString());
				command.CommandText = cmdText;

				// Execute the command and process the results.
				using (SqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						output.Append(reader[0].ToString());
					}
				}
			}

			// Accepts grant as either a JSON boolean or the string "true", in any letter case.
			if (Regex.IsMatch(output.ToString(), @"""grant""\s*:\s*(""true""|true)", RegexOptions.IgnoreCase))
			{
				return true;
			}

			// Unlike the grant check, this pattern and the helpParam one need exactly one space on
			// each side of the colon and are case-sensitive.
			var match = Regex.Match(output.ToString(), @"""errorMessage"" : ""(?<errorMessage>[^""]*)""");
			if(match.Success)
			{
				var errorMessage = match.Result(@"${errorMessage}");
				if(!String.IsNullOrWhiteSpace(errorMessage))
				{
					string helpParam = null;

					match = Regex.Match(output.ToString(), @"""helpParam"" : ""(?<helpParam>[^""]*)""");
					if(match.Success)
					{
						helpParam = match.Result(@"${helpParam}");

						// A blank helpParam is treated as absent, so it matches none of the known
						// codes below.
						if (String.IsNullOrWhiteSpace(helpParam))
						{
							helpParam = null;
						}
					}

					// The four known codes replace the server text with a localized resource
					// message while still carrying the code on the exception.
					if (helpParam == "NO_PERM_READ_MEDICAL_DOCS")
					{
						throw new UserSecurityException(Resources.NO_PERM_READ_MEDICAL_DOCS, helpParam);
					}
					else if (helpParam == "NO_PERM_WRITE_MEDICAL_DOCS")
					{
						throw new UserSecurityException(Resources.NO_PERM_WRITE_MEDICAL_DOCS, helpParam);
					}
					else if (helpParam == "NO_PERM_IMPERSONATE_DOCTOR")
					{
						throw new UserSecurityException(Resources.NO_PERM_IMPERSONATE_DOCTOR, helpParam);
					}
					else if (helpParam == "NO_PERM_IMPERSONATE_WORKPLACE")
					{
						throw new UserSecurityException(Resources.NO_PERM_IMPERSONATE_WORKPLACE, helpParam);
					}

					// Any other or missing code reports the errorMessage text returned by the
					// procedure.
					throw new UserSecurityException(errorMessage, helpParam);
				}
			}

			return false;
		}

		/// <summary>
		/// Returns the builder without credentials. Callers set either UserID and Password or
		/// IntegratedSecurity, and receive the database name separately for their USE statements.
		/// </summary>
		private static SqlConnectionStringBuilder GetConnectionString(string aisUrl, out string dbName)
		{
			string dataSource;
			string initialCatalog;
			GetDataSource(aisUrl, out dataSource, out initialCatalog);

			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
			//Set various connection properties, as follows:
			//The database provider can pool connections up to a maximum value (the default Max Pool Size is 100).
			builder.Pooling = true;
			builder.DataSource = dataSource;
			// we must do custom login recovery and have own default database
			builder.InitialCatalog = String.Empty;

			// shared memory reaches only a server on this machine
			if (dataSource.StartsWith("(local)", StringComparison.OrdinalIgnoreCase))
			{
				builder.NetworkLibrary = "dbmslpcn";
			}

			builder.ApplicationName = typeof(DentistAuthProvider).FullName;

			dbName = initialCatalog;			

			return builder;
		}

		private static void GetDataSource(string aisUrl, out string dataSource, out string initialCatalog)
		{
			if(String.IsNullOrWhiteSpace(aisUrl))
			{
				throw new ArgumentNullException("aisUrl");
			}

			string pattern = @"^mssql://(?<srv>[^/]+)/(?<inst>[^/]+)/(?<db>[^/?]+)";
			var m = Regex.Match(aisUrl, pattern, RegexOptions.IgnoreCase);
			if (!m.Success)
			{
				throw new ArgumentException("AisUrl '{0}' has invalid format. Required format is mssql://{machine}/{instance}/{database}[?optional params]".Replace("{0}", aisUrl));
			}

			// Segments are URL-decoded after matching, so an encoded character such as %20 can
			// appear inside a name.
			string srv = HttpUtility.UrlDecode(m.Result(@"${srv}"));
			string inst = HttpUtility.UrlDecode(m.Result(@"${inst}"));
			string db = HttpUtility.UrlDecode(m.Result(@"${db}"));

			string srvName;

			// Mapping local addresses to (local) lets GetConnectionString pick the shared-memory
			// library for them.
			if ("localhost".Equals(srv, StringComparison.OrdinalIgnoreCase) || "127.0.0.1".Equals(srv, StringComparison.OrdinalIgnoreCase))
			{
				srvName = "(local)";
			}
			else
			{
				srvName = srv;
			}

			// The default instance name, in any letter case, is left off, giving just the server
			// name.
			if (!"mssqlserver".Equals(inst, StringComparison.OrdinalIgnoreCase))
			{
				srvName += @"\" + inst;
			}

			dataSource = srvName;
			initialCatalog = db;
		}

		//http://www.json.org/json2.js

		private static string EscapeJsonString(string s)
		{
			if(String.IsNullOrEmpty(s))
			{
				return s;
			}

			// Matches every control character from 0x00 to 0x1F, plus double quote and backslash.
			s = Regex.Replace(s, @"[\x00-\x1F]|""|\\", delegate(Match M)
			{
				var c = M.Value;

				switch (c)
				{
					case @"""":
					case @"\":
						return @"\" + c;
					case "\b":
						return @"\b";
					case "\f":
						return @"\f";
					case "\n":
						return @"\n";
					case "\r":
						return @"\r";
					case "\t":
						return @"\t";
					default:
						var n = (int)c[0];

						return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"\u{0:X4}", n);
				}
			});

			return s;
		}
	}
}
