// Stand-in for WCF's ServiceAuthenticationManager (.NET 4.5), which Mono's System.ServiceModel lacks.
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
	/// <summary>
	/// Per-request authentication hook that runs before the operation is dispatched.
	/// </summary>
	public class ServiceAuthenticationManager
	{
		public virtual ReadOnlyCollection<IAuthorizationPolicy> Authenticate(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message)
		{
			return authPolicy;
		}
	}
}
