using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace ERepositoryServerService
{
    public class Service : ServiceBase
    {
        public const string SERVICE_NAME = "valvivex.erepository-1";

        ServiceHost _serviceHost;
        IContainer components;

        public Service()
        {
            InitializeComponent();

            this.ServiceName = SERVICE_NAME;
        }

        protected override void OnStart(string[] args)
        {
            Trace.WriteLine("+OnStart");
            try
            {
                Initialize();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                throw;
            }
            finally
            {
                Trace.WriteLine("-OnStart");
            }
        }

        protected override void OnStop()
        {
            Trace.WriteLine("+OnStop");
            try
            {
                Uninitialize();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                throw;
            }
            finally
            {
                Trace.WriteLine("-OnStop");
            }
        }

        internal void Initialize()
        {
            CreateERepositoryAutorollTraceListener();

            Trace.WriteLine("Initializing ERepository web service...");
            _serviceHost = CreateERepositoryWebService();
            Trace.WriteLine("ERepository web service was initialized");

            Trace.WriteLine("Opening ERepository web service...");
            _serviceHost.Open(TimeSpan.FromSeconds(20));
            Trace.WriteLine("ERepository web service was open");

            foreach (var ep in _serviceHost.Description.Endpoints)
            {
                Trace.WriteLine("ERepository web service is listening on URI: " + ep.ListenUri);
            }
        }

        internal void Uninitialize()
        {
            Trace.WriteLine("Aborting ERepository web service host...");
            _serviceHost.Abort();
            Trace.WriteLine("Aborted ERepository web service host");

            Trace.WriteLine("Closing ERepository web service host...");
            _serviceHost.Close();
            Trace.WriteLine("Closed ERepository web service host");
        }

        static ServiceHost CreateERepositoryWebService()
        {
            var configured = false;
            ServicesSection servicesSection = ConfigurationManager.GetSection("system.serviceModel/services") as ServicesSection;
            ServiceHost host;
            var serviceType = typeof (ERepositoryServer.ERepositoryWebService);

            //try to load the configuration from the configuration file
            if (servicesSection != null)
            {
                foreach (ServiceElement service in servicesSection.Services)
                {
                    if (service.Name == "ERepositoryServer" + '.' + "ERepositoryWebService")
                    {
                        configured = true;
                        break;
                    }
                }
            }

            if (configured)
            {
                host = new ServiceHost(serviceType);
                Trace.WriteLine("ERepository web service was configured from the configuration file");
            }
            else
            {
                host = CreateERepositoryWebServiceHost(serviceType,
                                                       typeof(ERepositoryServer.IERepositoryWebService),
                                                       typeof(ERepositoryServer.IERepositoryWebServiceRest));
                Trace.WriteLine("ERepository web service was configured in code");
            }

            host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Custom;
            if (!(host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator is ERepositoryServer.Authentication.NoneUserNamePasswordValidator))
            {
                host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new ERepositoryServer.Authentication.NoneUserNamePasswordValidator();
            }

            if (!(host.Authentication.ServiceAuthenticationManager is ERepositoryServer.Authentication.ERepositoryWebServiceAuthenticationManager))
            {
                host.Authentication.ServiceAuthenticationManager = new ERepositoryServer.Authentication.ERepositoryWebServiceAuthenticationManager();
            }
            host.Authorization.PrincipalPermissionMode = PrincipalPermissionMode.Custom;

            return host;
        }

        static ServiceHost CreateERepositoryWebServiceHost(Type serviceType, Type contractType, Type restContractType)
        {
            var loopbackBaseAddressText = string.Format("http://{0}:12377/erepository/erepository-1", IPAddress.Loopback);
            var loopbackBaseAddress = new Uri(loopbackBaseAddressText);
            var host = new ServiceHost(serviceType, loopbackBaseAddress);

            var basicAuthBinding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly)
                                   {
                                       Name = "ERepositoryWebServiceBindingBA_soap",
                                       UseDefaultWebProxy = true,
                                       Security =
                                       {
                                           Transport =
                                           {
                                               ClientCredentialType = HttpClientCredentialType.Basic,
                                               Realm = "eRepository"
                                           }
                                       },
                                       MaxReceivedMessageSize = 50000000
                                   };
            var basicAuthEndpointUri = new EndpointAddress(loopbackBaseAddressText + "/BA/soap");
            var basicAuthContract = ContractDescription.GetContract(contractType, serviceType);
            var basicAuthEndpoint = new ServiceEndpoint(basicAuthContract, basicAuthBinding, basicAuthEndpointUri)
                                    {
                                        Name = "ERepositoryWebService_BasicAuth_soap"
                                    };
            host.Description.Endpoints.Add(basicAuthEndpoint);

            var winAuthBinding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly)
                                 {
                                     Name = "ERepositoryWebServiceBindingWA_soap",
                                     UseDefaultWebProxy = true,
                                     Security =
                                     {
                                         Transport =
                                         {
                                             ClientCredentialType = HttpClientCredentialType.Windows
                                         }
                                     },
                                     MaxReceivedMessageSize = 50000000
                                 };
            var winAuthEndpointUri = new EndpointAddress(loopbackBaseAddressText + "/" + "WA" + '/' + "soap");
            var winAuthEndpoint = new ServiceEndpoint(basicAuthContract, winAuthBinding, winAuthEndpointUri)
                                  {
                                      Name = "ERepositoryWebService_WindowsAuth_soap"
                                  };
            host.Description.Endpoints.Add(winAuthEndpoint);

            var restBasicAuthBinding = new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly)
                                       {
                                           Name = "ERepositoryWebServiceBindingBA_rest",
                                           UseDefaultWebProxy = true,
                                           MaxReceivedMessageSize = Int32.MaxValue,
                                           TransferMode = TransferMode.StreamedRequest,
                                           Security =
                                           {
                                               Transport =
                                               {
                                                   ClientCredentialType = HttpClientCredentialType.Basic,
                                                   Realm = "eRepository"
                                               }
                                           }
                                       };
            var restBasicAuthEndpointUri = new EndpointAddress(loopbackBaseAddressText + "/BA/rest");
            var restBasicAuthContract = ContractDescription.GetContract(restContractType, serviceType);
            var restBasicAuthEndpoint = new ServiceEndpoint(restBasicAuthContract, restBasicAuthBinding,
                                                            restBasicAuthEndpointUri);
            if (restBasicAuthEndpoint.Behaviors.Find<WebHttpBehavior>() == null)
            {
                restBasicAuthEndpoint.Behaviors.Add(new WebHttpBehavior());
            }
            restBasicAuthEndpoint.Name = "ERepositoryWebService_BasicAuth_rest";
            host.Description.Endpoints.Add(restBasicAuthEndpoint);

            var restWinAuthBinding = new WebHttpBinding(WebHttpSecurityMode.TransportCredentialOnly)
                                     {
                                         Name = "ERepositoryWebServiceBindingWA_rest",
                                         UseDefaultWebProxy = true,
                                         MaxReceivedMessageSize = Int32.MaxValue,
                                         TransferMode = TransferMode.StreamedRequest,
                                         Security =
                                         {
                                             Transport =
                                             {
                                                 ClientCredentialType = HttpClientCredentialType.Windows
                                             }
                                         }
                                     };
            var restWinAuthEndpointUri = new EndpointAddress(loopbackBaseAddressText + "/WA/rest");
            var restWinAuthEndpoint = new ServiceEndpoint(restBasicAuthContract, restWinAuthBinding,
                                                          restWinAuthEndpointUri);
            if (restWinAuthEndpoint.Behaviors.Find<WebHttpBehavior>() == null)
            {
                restWinAuthEndpoint.Behaviors.Add(new WebHttpBehavior());
            }
            restWinAuthEndpoint.Name = "ERepositoryWebService_WindowsAuth_rest";
            host.Description.Endpoints.Add(restWinAuthEndpoint);

            var httpMexAddress = new EndpointAddress(loopbackBaseAddressText + "/mex");
            var httpMexEP = new ServiceMetadataEndpoint(httpMexAddress);
            host.Description.Endpoints.Add(httpMexEP);

            var metadataBehavior = host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (metadataBehavior == null)
            {
                host.Description.Behaviors.Add(new ServiceMetadataBehavior
                                               {
                                                   HttpGetEnabled = true
                                               });
            }
            else
            {
                metadataBehavior.HttpGetEnabled = true;
            }

            var debugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debugBehavior == null)
            {
                host.Description.Behaviors.Add(new ServiceDebugBehavior
                                               {
                                                   IncludeExceptionDetailInFaults = true
                                               });
            }
            else
            {
                debugBehavior.IncludeExceptionDetailInFaults = true;
            }

            return host;
        }

        static void CreateERepositoryAutorollTraceListener()
        {
            TraceListener result = null;
            const string listenerName = "erepository-autoroll";
            foreach (TraceListener existent in Trace.Listeners)
            {
                if (String.Equals(existent.Name, listenerName, StringComparison.OrdinalIgnoreCase))
                {
                    result = existent;
                    break;
                }
            }
            if (result == null)
            {
                var valvivexServerRootDirectory = ERepositoryServer.Persistence.Helpers.ResolveValvivexServerRootDir();
                if (!String.IsNullOrWhiteSpace(valvivexServerRootDirectory))
                {
                    var logsDirectory = Path.Combine(valvivexServerRootDirectory, @"logs");
                    if (Directory.Exists(logsDirectory))
                    {
                        Trace.AutoFlush = true;
                        Trace.IndentSize = 0;
                        result = new Microsoft.VisualBasic.Logging.FileLogTraceListener(listenerName)
                                 {
                                     TraceOutputOptions = TraceOptions.ThreadId,
                                     Location = Microsoft.VisualBasic.Logging.LogFileLocation.Custom,
                                     CustomLocation = logsDirectory,
                                     MaxFileSize = 1000000,
                                     Append = true,
                                     LogFileCreationSchedule = Microsoft.VisualBasic.Logging.LogFileCreationScheduleOption.Daily,
                                     BaseFileName = Service.SERVICE_NAME
                                 };

                        Trace.Listeners.Add(result);
                    }
                }
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }
}
