/*
 * Operation attribute that registers ERepositoryWebErrorHandler on the channel dispatcher serving
 * the operation. The client, binding and validation hooks do nothing.
 */
namespace ERepositoryServer.ErrorHandling
{
	using System;
	using System.Collections.ObjectModel;
	using System.ServiceModel;
	using System.ServiceModel.Channels;
	using System.ServiceModel.Configuration;
	using System.ServiceModel.Description;
	using System.ServiceModel.Dispatcher;
	using System.Security.Permissions;
	using System.Security;

	internal class ERepositoryWebExceptionHandlingBehaviorAttribute : Attribute, IOperationBehavior
	{
		public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
		{
		}

		public void Validate(OperationDescription operationDescription)
		{
		}

		public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
		{
			// get the collection
			Collection<IErrorHandler> eh = dispatchOperation.Parent.ChannelDispatcher.ErrorHandlers;

			// make sure there is no existing exception handler already assigned
			foreach(var h in eh)
			{
				// Several operations share one channel dispatcher, so without this type check each
				// operation carrying the attribute would add another handler. The check keeps one
				// instance per dispatcher.
				if(h is ERepositoryWebErrorHandler)
				{
					return;
				}
			}

			// append our own exception handler to the dispatch chain
			eh.Add(new ERepositoryWebErrorHandler());
		}
	}
}
