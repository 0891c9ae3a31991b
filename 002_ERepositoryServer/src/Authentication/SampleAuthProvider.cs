using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace ERepositoryServer.Authentication
{
    /// <summary>
    /// Sample authentication provider.
    /// Slouží jako ukázka implementace při použití Active Directory.
    /// </summary>
    class SampleAuthProvider : IAuthProvider
    {
        #region IAuthProvider

        /// <summary>
        /// Validuje
        /// </summary>
        /// <param name="userName">Neprázdné uživatelské jméno</param>
        /// <param name="password">Uživatelské heslo</param>
        /// <param name="tenant">Tenant zadaný voláním</param>
        /// <param name="state">State předané na poskytovatele</param>
        /// <returns></returns>
        public bool ValidateUser(Tenant tenant, string userName, string password, object state)
        {
            // All three arguments are checked before the password rule, so a null or blank
            // argument throws instead of returning false.
            if (tenant == null)
            {
                throw new ArgumentNullException("tenant");
            }

            if (String.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentNullException("userName");
            }

            if (password == null)
            {
                throw new ArgumentNullException("password");
            }

            // The password is accepted unless it contains "wrong" or "bad", ignoring case, so an
            // empty password passes. The user name plays no part in the result.
            return password.IndexOf("wrong", StringComparison.OrdinalIgnoreCase) < 0 &&
                   password.IndexOf("bad", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Získání informací o uživateli.
        /// </summary>
        /// <param name="tenant">Tenant zadaný voláním</param>
        /// <param name="userPrincipal">Identita uživatele</param>
        /// <param name="state">State předané na poskytovatele</param>
        /// <returns>Role uživatele v daném tenantu</returns>
        public string[] GetUserRoles(Tenant tenant, IIdentity userIdentity, object state)
        {
            if (tenant == null)
            {
                throw new ArgumentNullException("tenant");
            }

            if (userIdentity == null)
            {
                throw new ArgumentNullException("userIdentity");
            }

            // An unauthenticated identity gets an empty role array rather than null, so callers
            // can iterate the result without a null check.
            if (!userIdentity.IsAuthenticated)
            {
                return new string[] { };
            }
            else if (userIdentity.Name.Contains("\\"))
            {
                // Pokud je třeba doladit podporu Active Directory (načtení oprávnění z AD grup), pak doporučujeme podívat se na:
                // http://msdn.microsoft.com/en-us/library/system.directoryservices.accountmanagement.principal.getgroups.aspx
                // Properties – obsahuje záznamy AD objektu – tzn. uživatele
                // MemberOf – Seznam skupin v nichž je uživatel členem
                return new string[] { "Admin", "User" };
            }
            else
            {
                // A name without a backslash gets roles from its own text. For example,
                // "superadmin_user" yields both roles, and "guest" yields none.
                var roles = new List<string>(2);
                if (userIdentity.Name.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    roles.Add("Admin");
                }
                if (userIdentity.Name.IndexOf("user", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    roles.Add("User");
                }

                return roles.ToArray();
            }
        }

        /// <summary>
        /// Autorizace uživatele na základě zadaných informací.
        /// </summary>
        /// <param name="userPrincipal">Definice uživatele</param>
        /// <param name="target">Zabezpečovaná entita</param>
        /// <param name="repository">Repository dotčené entity (null pokud není relevantní)</param>
        /// <param name="documentID">Identifikátor dokumentu dotčené entity. Pro entity ukládání metadat a zakládání souborů je identifikátor prázdný řetězec. (null pokud není relevantní)</param>
        /// <param name="targetParams">Absolutní URI zabezpečované metody (null pokud není relevantní)</param>
        /// <param name="state">State předané na poskytovatele</param>
        /// <returns>True pokud lze uživateli povolit připojení (uživatel je v roli "User" nebo "Admin")</returns>
        public bool AuthorizeUser(Tenant tenant, IPrincipal userPrincipal, SecurityTarget target, string repository, string fileID, string targetParams, object state)
        {
            // Both the tenant and its AisUrl are required here, even though the decision below
            // uses neither of them.
            if (tenant == null)
            {
                throw new ArgumentNullException("tenant");
            }

            if (String.IsNullOrWhiteSpace(tenant.AisUrl))
            {
                throw new ArgumentException("Tenant does not contain AisUrl.", "tenant");
            }

            if (userPrincipal == null)
            {
                throw new ArgumentNullException("userPrincipal");
            }

            // This depends on the declared order of SecurityTarget: every value up to ReadLog (7)
            // passes the role check, and any higher value is refused. A new target added after
            // ReadLog is therefore denied unless this bound changes.
            return target <= SecurityTarget.ReadLog && (userPrincipal.IsInRole("Admin") || userPrincipal.IsInRole("User"));
        }

        #endregion
    }
}
