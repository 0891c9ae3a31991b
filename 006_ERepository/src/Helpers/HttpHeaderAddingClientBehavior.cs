/*
 * A WCF client endpoint behavior that attaches a fixed set of HTTP headers to outgoing requests;
 * only the client hook does anything, by registering a message inspector that carries the headers.
 */
using System.Net;
using System.ServiceModel.Description;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace ERepository.Helpers
{
	internal class HttpHeaderAddingClientBehavior : IEndpointBehavior
	{
		private WebHeaderCollection _headers;

		public HttpHeaderAddingClientBehavior(WebHeaderCollection headers)
		{
			if (headers == null) throw new System.ArgumentNullException("headers");
			_headers = headers;
		}

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
		}

		public void Validate(ServiceEndpoint endpoint)
		{
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// Each call adds another inspector, all sharing this same header collection.
			clientRuntime.MessageInspectors.Add(new HttpHeaderAddingMessageInspector(_headers));
		}
	}
}
