// Stand-in for WCF's ServiceAuthenticationBehavior and ServiceHostBase.Authentication (.NET 4.5), which
// Mono's System.ServiceModel lacks. It runs the ServiceAuthenticationManager per request as WCF does:
// identity from the transport (Basic through the host's UserNamePasswordValidator), a fresh
// ServiceSecurityContext whose AuthorizationContext Properties start with "Identities", the manager
// before the operation, its exception ending the request through the error handlers, and
// PrincipalPermissionMode.Custom taking Thread.CurrentPrincipal from Properties["Principal"]. A request
// whose body does not deserialize gets no BeforeSendReply from Mono: the formatter ends it instead.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;

namespace System.ServiceModel
{
	public static class ServiceHostBaseAuthenticationExtensions
	{
		extension(ServiceHostBase host)
		{
			public Description.ServiceAuthenticationBehavior Authentication
			{
				get
				{
					var behavior = host.Description.Behaviors.Find<Description.ServiceAuthenticationBehavior>();
					if (behavior == null)
					{
						behavior = new Description.ServiceAuthenticationBehavior();
						host.Description.Behaviors.Add(behavior);
					}
					return behavior;
				}
			}
		}
	}
}

namespace System.ServiceModel.Description
{
	public sealed class ServiceAuthenticationBehavior : IServiceBehavior
	{
		// Mono keeps ServiceSecurityContext.Current in one static field (not per thread), so requests
		// that carry a security context run one at a time, from AfterReceiveRequest to BeforeSendReply
		// (or to a failed DeserializeRequest).
		static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
		static readonly FieldInfo _currentField = typeof(ServiceSecurityContext).GetField("current", BindingFlags.Static | BindingFlags.NonPublic);
		static readonly FieldInfo _primaryIdentityField = typeof(ServiceSecurityContext).GetField("primary_identity", BindingFlags.Instance | BindingFlags.NonPublic);

		public ServiceAuthenticationManager ServiceAuthenticationManager { get; set; }

		void IServiceBehavior.Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
		}

		void IServiceBehavior.AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{
			// Mono's HTTP transport checks Basic credentials only with the host's credentials among the parameters
			if (bindingParameters.Find<ServiceCredentials>() == null)
			{
				bindingParameters.Add(serviceHostBase.Credentials);
			}
		}

		void IServiceBehavior.ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			serviceHostBase.Opened += (sender, e) => HeadRequests.Enable(serviceHostBase);
			foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
			{
				ServiceEndpoint endpoint = null;
				foreach (var candidate in serviceDescription.Endpoints)
				{
					if (channelDispatcher.Listener != null && candidate.ListenUri == channelDispatcher.Listener.Uri)
					{
						endpoint = candidate;
					}
				}
				if (endpoint == null)
				{
					continue;
				}
				// Mono's binding elements lose the transport security of WebHttpBinding and the realm
				var transport = endpoint.Binding is BasicHttpBinding ? ((BasicHttpBinding)endpoint.Binding).Security.Transport :
					endpoint.Binding is WebHttpBinding ? ((WebHttpBinding)endpoint.Binding).Security.Transport : null;
				var inspector = new Inspector(this, serviceHostBase, endpoint.ListenUri,
					transport != null && transport.ClientCredentialType == HttpClientCredentialType.Basic, transport == null ? null : transport.Realm);
				foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
				{
					endpointDispatcher.DispatchRuntime.MessageInspectors.Add(inspector);
					foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
					{
						operation.Invoker = new Invoker(operation.Invoker);
						operation.Formatter = new Formatter(operation.Formatter);
					}
				}
			}
		}

		/// <summary>What one request carries from the authentication to the operation and the reply.</summary>
		sealed class RequestState : IExtension<OperationContext>
		{
			public Exception Error;
			public bool Basic;
			public string Realm;
			public bool Ended;
			public void Attach(OperationContext owner) { }
			public void Detach(OperationContext owner) { }
		}

		sealed class Inspector : IDispatchMessageInspector
		{
			readonly ServiceAuthenticationBehavior _behavior;
			readonly ServiceHostBase _host;
			readonly Uri _listenUri;
			readonly bool _basic;
			readonly string _realm;

			public Inspector(ServiceAuthenticationBehavior behavior, ServiceHostBase host, Uri listenUri, bool basic, string realm)
			{
				_behavior = behavior;
				_host = host;
				_listenUri = listenUri;
				_basic = basic;
				_realm = realm;
			}

			public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
			{
				_gate.Wait();
				// Mono's channel factories and listeners leave the TransactionScope they open as the ambient transaction of
				// the thread that opened them; WCF runs an operation without one, so a stray one must not reach it
				System.Transactions.Transaction.Current = null;
				object http;
				if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out http) &&
					((HttpRequestMessageProperty)http).Headers[HeadRequests.MethodHeader] == "HEAD")
				{
					((HttpRequestMessageProperty)http).Method = "HEAD";
				}
				var state = new RequestState { Basic = _basic, Realm = _realm };
				OperationContext.Current.Extensions.Add(state);
				try
				{
					var identities = new List<IIdentity>();
					var identity = _basic ? GetBasicIdentity(request) : null;
					if (identity != null)
					{
						identities.Add(identity);
					}
					var policies = new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[0]);
					var authorizationContext = AuthorizationContext.CreateDefaultAuthorizationContext(policies);
					authorizationContext.Properties["Identities"] = identities;
					var securityContext = new ServiceSecurityContext(authorizationContext, policies);
					_currentField.SetValue(null, securityContext);
					Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(String.Empty), null);

					if (_behavior.ServiceAuthenticationManager != null)
					{
						_behavior.ServiceAuthenticationManager.Authenticate(policies, _listenUri, ref request);
					}

					object value;
					authorizationContext.Properties.TryGetValue("Identities", out value);
					var result = value as IList<IIdentity>;
					if (result != null && result.Count == 1)
					{
						_primaryIdentityField.SetValue(securityContext, result[0]);
					}
					if (_host.Authorization.PrincipalPermissionMode == PrincipalPermissionMode.Custom &&
						authorizationContext.Properties.TryGetValue("Principal", out value) && value is IPrincipal)
					{
						Thread.CurrentPrincipal = (IPrincipal)value;
					}
				}
				catch (Exception ex)
				{
					state.Error = ex;
				}
				return state;
			}

			public void BeforeSendReply(ref Message reply, object correlationState)
			{
				var state = (RequestState)correlationState;
				try
				{
					var response = WebOperationContext.Current.OutgoingResponse;
					if (state.Error != null && reply != null && response.StatusCode != HttpStatusCode.OK)
					{
						// Mono's fault path does not apply the outgoing response context (status set by the manager)
						object value;
						HttpResponseMessageProperty property;
						if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out value))
						{
							property = (HttpResponseMessageProperty)value;
						}
						else
						{
							property = new HttpResponseMessageProperty();
							reply.Properties[HttpResponseMessageProperty.Name] = property;
						}
						property.StatusCode = response.StatusCode;
						property.SuppressEntityBody = response.SuppressEntityBody;
						if (response.StatusCode == HttpStatusCode.Unauthorized && state.Basic)
						{
							property.Headers[HttpResponseHeader.WwwAuthenticate] = "Basic realm=\"" + state.Realm + "\"";
						}
						if (reply.IsFault && property.SuppressEntityBody)
						{
							// Mono's HTTP channel answers every fault message with 500
							reply = Message.CreateMessage(reply.Version, (string)null);
							reply.Properties[HttpResponseMessageProperty.Name] = property;
						}
					}
				}
				finally
				{
					EndRequest(state);
				}
			}

			/// <summary>Clears the request's security context and releases the gate, once per request.</summary>
			public static void EndRequest(RequestState state)
			{
				if (state.Ended)
				{
					return;
				}
				state.Ended = true;
				_currentField.SetValue(null, null);
				Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(String.Empty), null);
				_gate.Release();
			}

			/// <summary>The identity WCF makes from a Basic Authorization header with the host's validator.</summary>
			IIdentity GetBasicIdentity(Message request)
			{
				object value;
				if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out value))
				{
					return null;
				}
				var authorization = ((HttpRequestMessageProperty)value).Headers[HttpRequestHeader.Authorization];
				if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
				var credentials = _host.Credentials.UserNameAuthentication;
				if (credentials.UserNamePasswordValidationMode != UserNamePasswordValidationMode.Custom || credentials.CustomUserNamePasswordValidator == null)
				{
					return null;
				}
				try
				{
					var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
					credentials.CustomUserNamePasswordValidator.Validate(pair[0], pair.Length > 1 ? pair[1] : null);
					return new GenericIdentity(pair[0], credentials.CustomUserNamePasswordValidator.GetType().Name);
				}
				catch (Exception)
				{
					return null;
				}
			}
		}

		/// <summary>Ends the request when its body does not deserialize: Mono then sends no reply through the inspector.</summary>
		sealed class Formatter : IDispatchMessageFormatter
		{
			readonly IDispatchMessageFormatter _inner;

			public Formatter(IDispatchMessageFormatter inner)
			{
				_inner = inner;
			}

			public void DeserializeRequest(Message message, object[] parameters)
			{
				try
				{
					_inner.DeserializeRequest(message, parameters);
				}
				catch (Exception)
				{
					var state = OperationContext.Current.Extensions.Find<RequestState>();
					if (state != null)
					{
						Inspector.EndRequest(state);
					}
					throw;
				}
			}

			public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
			{
				return _inner.SerializeReply(messageVersion, parameters, result);
			}
		}

		/// <summary>Ends the request with the authentication error before the operation runs.</summary>
		sealed class Invoker : IOperationInvoker
		{
			readonly IOperationInvoker _inner;

			public Invoker(IOperationInvoker inner)
			{
				_inner = inner;
			}

			public bool IsSynchronous { get { return _inner.IsSynchronous; } }

			public object[] AllocateInputs()
			{
				return _inner.AllocateInputs();
			}

			public object Invoke(object instance, object[] inputs, out object[] outputs)
			{
				ThrowAuthenticationError();
				return _inner.Invoke(instance, inputs, out outputs);
			}

			public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
			{
				ThrowAuthenticationError();
				return _inner.InvokeBegin(instance, inputs, callback, state);
			}

			public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
			{
				return _inner.InvokeEnd(instance, out outputs, result);
			}

			static void ThrowAuthenticationError()
			{
				var state = OperationContext.Current.Extensions.Find<RequestState>();
				if (state != null && state.Error != null)
				{
					// WCF hands the error handlers a FaultException without inner exception; Mono passes only
					// exceptions wrapped as the operation's own (TargetInvocationException) to IErrorHandler.ProvideFault
					throw new TargetInvocationException(new FaultException<ExceptionDetail>(new ExceptionDetail(state.Error), state.Error.Message));
				}
			}
		}
	}
}
