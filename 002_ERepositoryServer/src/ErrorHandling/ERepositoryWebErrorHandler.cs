namespace ERepositoryServer.ErrorHandling
{
	using System;
	using System.Security;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using System.ServiceModel.Dispatcher;
	using System.Security.Permissions;
	using ERepositoryServer.Authentication;

	/// <summary>
	/// HandleError returns true for every error, so WCF treats all errors as handled.
	/// </summary>
	internal class ERepositoryWebErrorHandler : IErrorHandler
	{
		public bool HandleError(Exception error)
		{
			return true;
		}

		public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
			// if the error is not a FaultContract, then mask the error by
			// changing it to a generic FaultContract
			if(error is FaultException && error.InnerException == null)
			{
				// Check the exception thrown by the authentication manager.
				// Some WCF exceptions like UriFormatException are wrapped with FaultException<ExceptionDetail>, FaultException<TransportException> etc, and does not have inner exception. 
				// Usually the exception is informative - i.e. the specified URI could not be accessed. This further detail is lost if the exception is wrapped with FaultException. 
				// The authentication manager therefore stores the original exception in its own Authenticate method, e.g:
				// ServiceSecurityContext.Current.AuthorizationContext.Properties["AuthException"] = ex;
				ServiceSecurityContext securityContext = ServiceSecurityContext.Current;
				// Only a wrapping fault without an inner exception is replaced by the exception
				// the authentication manager stored. Other errors pass unchanged.
				if (securityContext != null)
				{
					var authContext = securityContext.AuthorizationContext;
					if (authContext != null)
					{
						object exceptionObject;
						if (authContext.Properties.TryGetValue("AuthException", out exceptionObject))
						{
							Exception authException = exceptionObject as Exception;
							if (authException != null)
							{
								error = authException;
							}
						}
					}
				}
			}

			// Without a SOAP envelope the exception detail is the whole body. SOAP gets an
			// InternalServiceFault fault whose reason is the error message.
			if(version.Envelope == EnvelopeVersion.None)
			{
				ExceptionDetailEx xd = new ExceptionDetailEx(error);
				fault = Message.CreateMessage(version, null, xd);
			}
			else
			{
				var faultCode = new FaultCode("InternalServiceFault");
				string message = error.Message;
				ExceptionDetailEx xd = new ExceptionDetailEx(error);
				fault = Message.CreateMessage(version, faultCode, message, xd, null);
			}
		}
	}
}
