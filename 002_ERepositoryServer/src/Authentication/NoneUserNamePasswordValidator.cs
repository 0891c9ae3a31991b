namespace ERepositoryServer.Authentication
{
	using System.IdentityModel.Selectors;
	using System.IdentityModel.Policy;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Principal;
	using System.ServiceModel;


	// Default UsernamePasswordValidator fails if the password is empty. NoneUserNamePasswordValidator accepts both empty user name and empty password.

	public class NoneUserNamePasswordValidator : UserNamePasswordValidator
	{
		/// <summary>
		/// Must not throw. The real check runs in ERepositoryWebServiceAuthenticationManager, which
		/// recognizes identities from this validator by its type name.
		/// </summary>
		public override void Validate(string userName, string password)
		{
			// always succeeds, user name and password are checked by IAuthProvider interface
		}
	}
}
