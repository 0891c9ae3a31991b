/*
 * Accepts every user: credential checks and authorization always return true, and every identity
 * gets the fixed roles Admin and User, whatever the tenant or arguments.
 */
namespace ERepositoryServer.Authentication
{
	using System.Security.Principal;
	using ERepositoryServer.Persistence;

	public class PcdrAuthProvider : IAuthProvider
	{
		public bool ValidateUser(Tenant tenant, string userName, string password, object state)
		{
			return true;
		}

		public string[] GetUserRoles(Tenant tenant, IIdentity userIdentity, object state)
		{
			return new string[] { "Admin", "User" };
		}

		public bool AuthorizeUser(Tenant tenant, IPrincipal userPrincipal, SecurityTarget target, string repository, string fileID, string targetParams, object state)
		{
			return true;
		}
	}
}
