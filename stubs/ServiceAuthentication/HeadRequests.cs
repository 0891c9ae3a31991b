// Stand-in for the HEAD requests WCF serves on Windows: Mono's HTTP reply channel makes messages only for
// GET, POST, PUT, DELETE and OPTIONS and never answers a HEAD request. Before the channel sees it, a HEAD
// request is turned into a GET that carries its method in a header; ServiceAuthenticationBehavior's
// inspector puts HEAD back before the operation is selected.
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.ServiceModel.Dispatcher;

namespace System.ServiceModel.Description
{
	static class HeadRequests
	{
		internal const string MethodHeader = "X-Mono-Http-Method";

		/// <summary>Hooks the HTTP listeners of the opened host.</summary>
		internal static void Enable(ServiceHostBase host)
		{
			var hooked = new HashSet<HttpListener>();
			foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
			{
				var listener = channelDispatcher.Listener;
				var manager = listener == null ? null : listener.GetType().GetProperty("ListenerManager", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(listener);
				var httpListener = manager == null ? null : manager.GetType().GetField("listener", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(manager) as HttpListener;
				if (httpListener == null || !hooked.Add(httpListener))
				{
					continue;
				}
				var selector = httpListener.AuthenticationSchemeSelectorDelegate;
				var schemes = httpListener.AuthenticationSchemes;
				httpListener.AuthenticationSchemeSelectorDelegate = request =>
				{
					if (request.HttpMethod == "HEAD")
					{
						typeof(HttpListenerRequest).GetField("method", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request, "GET");
						request.Headers[MethodHeader] = "HEAD";
					}
					return selector != null ? selector(request) : schemes;
				};
			}
		}
	}
}
