using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ERepositoryTests
{
	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture>
	{
	}

	/// <summary>
	/// Starts the real service (001's Service.Initialize) once for the "Server" collection, with a temp
	/// server root (logs/ inside) that the Windows Installer stand-in (MSI_PRODUCTS) reports as the
	/// installed server's InstallLocation; Dispose stops it (Uninitialize).
	/// </summary>
	public class ServerFixture : IDisposable
	{
		public const string BaseUrl = "http://127.0.0.1:12377/erepository/erepository-1";
		public const string SoapPath = "/BA/soap";
		public const string RestPath = "/BA/rest";
		public const string ContractNamespace = "http://cz.valvivex.com/eRepository/contract";
		public const string ServerProductCode = "{8FE2C676-72E8-4024-9066-710FE32112E8}";
		/// <summary>The SOAP call context every operation takes, as parameter XML.</summary>
		public const string Context = "<context><ClientMachineName>TESTPC</ClientMachineName></context>";
		/// <summary>A user SampleAuthProvider accepts with roles Admin and User.</summary>
		public const string User = "adminuser";
		public const string Password = "secret";

		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		readonly ERepositoryServerService.Service _service;
		readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

		public ServerFixture()
		{
			ServerRoot = Path.Combine(Path.GetTempPath(), "erepository-server-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(ServerRoot, "logs"));
			var products = Path.Combine(ServerRoot, "msi-products.ini");
			File.WriteAllText(products, "[" + ServerProductCode + "]\nInstallLocation=" + ServerRoot + "\n");
			Environment.SetEnvironmentVariable("MSI_PRODUCTS", products);
			SampleAisUrl = "sample://localhost/test" + Guid.NewGuid().ToString("N");

			_service = new ERepositoryServerService.Service();
			_service.Initialize();
		}

		/// <summary>The temp folder the installer stand-in reports as the server's root.</summary>
		public string ServerRoot { get; }

		/// <summary>A SAMPLE tenant URL of its own for this test run.</summary>
		public string SampleAisUrl { get; }

		/// <summary>
		/// Sends an HTTP request to BaseUrl + pathAndQuery with Basic credentials (none when user is null)
		/// and the AIS headers (none when aisType is null; aisUrl null means SampleAisUrl).
		/// </summary>
		public HttpResponseMessage Send(HttpMethod method, string pathAndQuery, HttpContent content = null,
			string user = User, string password = Password, string aisType = "SAMPLE", string aisUrl = null)
		{
			var request = new HttpRequestMessage(method, BaseUrl + pathAndQuery) { Content = content };
			if (user != null)
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
			}
			if (aisType != null)
			{
				request.Headers.Add("X-VALVIVEX-AISTYPE", aisType);
				request.Headers.Add("X-VALVIVEX-AISURL", Uri.EscapeDataString(aisUrl ?? SampleAisUrl));
			}
			return _http.SendAsync(request).Result;
		}

		/// <summary>A REST call on the Basic endpoint (RestPath + "/" + pathAndQuery).</summary>
		public HttpResponseMessage Rest(HttpMethod method, string pathAndQuery, byte[] content = null,
			string user = User, string password = Password, string aisType = "SAMPLE", string aisUrl = null)
		{
			ByteArrayContent body = null;
			if (content != null)
			{
				// as the client sends it; Mono's HTTP channel dies on a PUT/POST without Content-Type
				body = new ByteArrayContent(content);
				body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
			}
			return Send(method, RestPath + "/" + pathAndQuery, body, user, password, aisType, aisUrl);
		}

		/// <summary>
		/// Calls an IERepositoryWebService operation on the Basic SOAP endpoint; parametersXml is the
		/// content of the operation element, e.g. Context + "&lt;text&gt;hi&lt;/text&gt;" (contract namespace).
		/// </summary>
		public SoapResult Call(string operation, string parametersXml,
			string user = User, string password = Password, string aisType = "SAMPLE", string aisUrl = null)
		{
			var envelope = "<s:Envelope xmlns:s=\"" + Soap.NamespaceName + "\"><s:Body><" + operation + " xmlns=\"" + ContractNamespace + "\">" +
				parametersXml + "</" + operation + "></s:Body></s:Envelope>";
			var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
			content.Headers.Add("SOAPAction", "\"" + ContractNamespace + "/IERepositoryWebService/" + operation + "\"");
			using (var response = Send(HttpMethod.Post, SoapPath, content, user, password, aisType, aisUrl))
			{
				var text = response.Content.ReadAsStringAsync().Result;
				var body = text.Length == 0 ? null : XDocument.Parse(text).Root.Element(Soap + "Body").Elements().First();
				return new SoapResult(response.StatusCode, body);
			}
		}

		/// <summary>A data contract value (e.g. a server DTO) as the XML of a parameter named name.</summary>
		public static string Param<T>(string name, T value)
		{
			var document = new XDocument();
			using (var writer = document.CreateWriter())
				new DataContractSerializer(typeof(T), name, ContractNamespace).WriteObject(writer, value);
			return document.Root.ToString(SaveOptions.DisableFormatting);
		}

		/// <summary>Reads a data contract value (e.g. a REST body or a SOAP result element).</summary>
		public static T Read<T>(XElement element)
		{
			using (var reader = element.CreateReader())
				return (T)new DataContractSerializer(typeof(T), element.Name.LocalName, element.Name.NamespaceName).ReadObject(reader);
		}

		/// <summary>Escapes text for an XML element.</summary>
		public static string Xml(string text)
		{
			return new XText(text ?? string.Empty).ToString();
		}

		public void Dispose()
		{
			_service.Uninitialize();
			_http.Dispose();
		}
	}

	/// <summary>The answer of a SOAP call: HTTP status and the element inside the SOAP body.</summary>
	public class SoapResult
	{
		public SoapResult(HttpStatusCode status, XElement body)
		{
			Status = status;
			Body = body;
		}

		public HttpStatusCode Status { get; }

		/// <summary>The response element (e.g. TestResponse) or s:Fault; null for an empty body.</summary>
		public XElement Body { get; }

		public bool IsFault => Body != null && Body.Name.LocalName == "Fault";

		/// <summary>The ExceptionDetailEx a fault carries, or null.</summary>
		public XElement FaultDetail => IsFault ? Body.Element("detail")?.Elements().FirstOrDefault() : null;

		/// <summary>The named element of the response (e.g. "TestResult", "totalLength"), or null.</summary>
		public XElement this[string name] => Body?.Element(XName.Get(name, ServerFixture.ContractNamespace));

		/// <summary>The named element of the response read as a data contract value.</summary>
		public T Get<T>(string name) => ServerFixture.Read<T>(this[name]);
	}
}
