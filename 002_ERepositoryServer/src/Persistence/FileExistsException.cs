/*
 * Exception for a file that already exists, derived from IOException so callers catching I/O
 * errors also see it. Both message constructors set the same HResult, the parameterless one using
 * a resource text. The protected constructor restores the exception during deserialization.
 */
namespace ERepositoryServer.Persistence
{
	using System;
	using System.IdentityModel.Tokens;
	using System.IO;
	using System.Runtime.Serialization;
	using System.Security;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Security.Principal;
	using System.ServiceModel;
	using System.Xml.Serialization;
	using ERepositoryServer.Persistence;

	using Resources = ERepositoryServer.Properties.Resources;
	using PersistorSettings = System.Collections.Generic.IDictionary<string, string>;
	using AuthProvider = ERepositoryServer.Authentication.IAuthProvider;
	using AuthProviderSettings = System.Collections.Generic.IDictionary<string, string>;

	[Serializable]
	public class FileExistsException : IOException
	{
		public FileExistsException()
			: base(Resources.IO_FILE_EXISTS_EX)
		{
			HResult = unchecked((int)0x800700B7);
		}

		public FileExistsException(String message)
            : base(message)
        {
			HResult = unchecked((int)0x800700B7);
        }

        /// <summary>
        /// Required by the Serializable contract; HResult comes back from the serialized data
        /// instead of being set here.
        /// </summary>
        protected FileExistsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
	}
}
