using System.Security.Principal;

namespace ERepositoryServer.Authentication
{
	/// <summary>
	/// Poskytovatel autentizačních/autorizačních služeb.
    /// Metody vyžadují, aby pro každého Tenantu uvedeného v FilePath, byl zadefinován příslušný AIS URL.
	/// </summary>
	public interface IAuthProvider
	{
		/// <summary>
		/// Validate user name and password. 
        /// Parameters cannot be null (use empty string especially in case of password) 
		/// </summary>
		/// <param name="userName">Neprázdné uživatelské jméno</param>
		/// <param name="password">Uživatelské heslo</param>
		/// <param name="tenant">Tenant zadaný voláním</param>
		/// <param name="state">State předané na poskytovatele</param>
		/// <returns></returns>
        bool ValidateUser(Tenant tenant, string userName, string password, object state);

        /// <summary>
        /// Získání informací o uživateli.
        /// </summary>
        /// <param name="tenant">Tenant zadaný voláním</param>
        /// <param name="userPrincipal">Identita uživatele</param>
        /// <param name="state">State předané na poskytovatele</param>
        /// <returns>Role uživatele</returns>
        string[] GetUserRoles(Tenant tenant, IIdentity userIdentity, object state);

        /// <summary>
        /// Autorizace uživatele na základě zadaných informací.
        /// </summary>
        /// <param name="tenant">Tenant zadaný voláním</param>
        /// <param name="userPrincipal">Definice uživatele</param>
        /// <param name="target">Zabezpečovaná entita</param>
        /// <param name="repository">Repository dotčené entity (null pokud není relevantní)</param>
        /// <param name="fileID">Identifikátor dokumentu dotčené entity. Pro entity ukládání metadat a zakládání souborů je identifikátor prázdný řetězec. (null pokud není relevantní)</param>
        /// <param name="targetParams">Absolutní URI zabezpečované metody</param>
        /// <param name="state">State předané na poskytovatele</param>
        /// <returns>True pokud bylo uživateli povoleno připojení</returns>
        bool AuthorizeUser(Tenant tenant, IPrincipal userPrincipal, SecurityTarget target, 
            string repository, string fileID, string targetParams, object state);
	}
}
