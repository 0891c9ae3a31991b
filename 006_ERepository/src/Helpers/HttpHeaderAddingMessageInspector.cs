/*
 * Adds the configured HTTP headers to each outgoing WCF request by editing its HTTP request
 * property just before sending; replies are left untouched.
 */
using System.Net;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ERepository.Helpers
{
	internal class HttpHeaderAddingMessageInspector : IClientMessageInspector
	{
		private WebHeaderCollection _headers;

		public HttpHeaderAddingMessageInspector(WebHeaderCollection headers)
		{
			if (headers == null) throw new System.ArgumentNullException("headers");
			_headers = headers;
		}

		public void AfterReceiveReply(ref Message reply, object correlationState)
		{
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			HttpRequestMessageProperty httpRequestProperty;
			// An existing property is reused so headers already set on it are kept; otherwise one
			// is created and attached.
			if (request.Properties.ContainsKey(HttpRequestMessageProperty.Name))
			{
				httpRequestProperty = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
			}
			else
			{
				httpRequestProperty = new HttpRequestMessageProperty();
				request.Properties.Add(HttpRequestMessageProperty.Name, httpRequestProperty);
			}

			// Add appends to an existing header of the same name rather than replacing it.
			foreach (string key in _headers.AllKeys)
				httpRequestProperty.Headers.Add(key, _headers[key]);

			// Null is the correlation state, since AfterReceiveReply does nothing with it.
			return null;
		}
	}
}
