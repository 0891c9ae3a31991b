/*
 * Drives the running server through the shared ServerFixture. Call sends a named SOAP operation
 * with the context and parameter XML, and gives back the HTTP status, result elements and fault
 * detail. Rest calls the REST file endpoint. The Server collection hands every test here the same
 * fixture, so each test checks only what its own requests answered. Result and fault elements are
 * looked up in the contract namespace through the XName helper at the bottom.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace ERepositoryTests.Host
{
	/// <summary>
	/// The started service (Service.Initialize) over HTTP: contract version, Test, the refusals of the
	/// authentication manager as the WCF stand-in runs it, and the daily log in the installed root.
	/// </summary>
	[Collection("Server")]
	public class ServiceHostTests
	{
		readonly ServerFixture _server;

		public ServiceHostTests(ServerFixture fixture)
		{
			_server = fixture;
		}

		[Fact]
		public void GetContractVersionReturnsVersionOneAndThisBuildsTime()
		{
			var result = _server.Call("GetContractVersion", ServerFixture.Context);

			Assert.Equal(HttpStatusCode.OK, result.Status);
			var answer = result["GetContractVersionResult"];
			Assert.Equal("1", answer.Element(XName("VersionNumber")).Value);
			// ServerBuildTimeUtc is parsed and turned to UTC so it can be compared with the
			// assembly file's UTC write time. The window accepts a stamp from ten minutes before
			// the write to one minute after it: for a file written at 12:00, anything from 11:50
			// through 12:01 passes.
			var buildTime = DateTime.Parse(answer.Element(XName("ServerBuildTimeUtc")).Value).ToUniversalTime();
			var written = File.GetLastWriteTimeUtc(typeof(ERepositoryServer.ERepositoryWebService).Assembly.Location);
			Assert.InRange(buildTime, written.AddMinutes(-10), written.AddMinutes(1));
		}

		[Fact]
		public void TestEchoesTextCallerRolesAndTenant()
		{
			// Without aisType or aisUrl arguments the call runs under the fixture's default
			// tenant, which the echo must report as SAMPLE with the fixture's SampleAisUrl.
			var result = _server.Call("Test", ServerFixture.Context + "<text>hello there</text>", user: "adminuser");

			var text = result["TestResult"].Value;
			Assert.Contains("You send text 'hello there'", text);
			Assert.Contains("Your identity is 'adminuser'.", text);
			Assert.Contains("Your roles: Admin, User", text);
			Assert.Contains("Your machine name is 'TESTPC'.", text);
			Assert.Contains("AisType = 'SAMPLE'", text);
			Assert.Contains("AisUrl = '" + _server.SampleAisUrl + "'", text);
		}

		[Fact]
		public void EachRequestSeesOnlyItsOwnCallerAndTenant()
		{
			// The first answer is discarded. This call only runs ahead of the second, so that a
			// caller, role or URL left over from it would show up in the second echo.
			_server.Call("Test", ServerFixture.Context + "<text>a</text>", user: "adminuser", aisUrl: "sample://localhost/first");
			var text = _server.Call("Test", ServerFixture.Context + "<text>b</text>", user: "plainuser", aisUrl: "sample://localhost/second")["TestResult"].Value;

			Assert.Contains("Your identity is 'plainuser'.", text);
			// The trailing newline requires the role list to end right after User, so a leaked
			// Admin role fails the check.
			Assert.Contains("Your roles: User\n", text);
			Assert.Contains("AisUrl = 'sample://localhost/second'", text);
		}

		[Fact]
		public void TestWithThrowComesBackAsFaultWithExceptionDetailEx()
		{
			// With this text Test is expected to fail. The fault detail must be an
			// ExceptionDetailEx holding the outer type and message and a nested InnerException
			// element.
			var result = _server.Call("Test", ServerFixture.Context + "<text>please throw</text>");

			Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
			var detail = result.FaultDetail;
			Assert.Equal("ExceptionDetailEx", detail.Name.LocalName);
			Assert.Equal("VALVIVEX.Tools.Exceptions.UserException", detail.Element(XName("Type")).Value);
			Assert.Equal("Hello world", detail.Element(XName("Message")).Value);
			Assert.Equal("System.ArgumentException", detail.Element(XName("InnerException")).Element(XName("Type")).Value);
		}

		[Fact]
		public void RequestWhoseBodyDoesNotParseLeavesTheServiceAnswering()
		{
			// An XML declaration inside an element makes the body unparsable. Its response is
			// ignored, and the next call checks that the host still answers.
			_server.Call("Test", ServerFixture.Context + "<text><?xml version=\"1.0\"?><broken></text>");

			var result = _server.Call("GetContractVersion", ServerFixture.Context);
			Assert.Equal("1", result["GetContractVersionResult"].Element(XName("VersionNumber")).Value);
		}

		[Theory]
		[InlineData("adminuser", "wrongpassword")]
		[InlineData("adminuser", "a bad one")]
		[InlineData(null, null)]
		public void RefusedCallerGets401AndNoAnswer(string user, string password)
		{
			// The null/null row sends no credentials, and the other rows send a wrong password for
			// a known user. Each must get 401 with no SOAP body.
			var result = _server.Call("Test", ServerFixture.Context + "<text>hi</text>", user, password);

			Assert.Equal(HttpStatusCode.Unauthorized, result.Status);
			Assert.Null(result.Body);
		}

		[Fact]
		public void MissingAisHeaderEndsInFaultOfTheManagersOwnException()
		{
			// A null aisType leaves out the AIS type header. The refusal must come back as a 500
			// fault of InvalidOperationException that names the header, not as a 401.
			var result = _server.Call("Test", ServerFixture.Context + "<text>hi</text>", aisType: null);

			Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
			Assert.Equal("System.InvalidOperationException", result.FaultDetail.Element(XName("Type")).Value);
			Assert.Contains("X-VALVIVEX-AISTYPE", result.FaultDetail.Element(XName("Message")).Value);
		}

		[Fact]
		public void RestBasicEndpointChallengesAnonymousGet()
		{
			// The query values are arbitrary. An anonymous GET must get exactly one Basic
			// WWW-Authenticate challenge and an empty body.
			using (var response = _server.Rest(HttpMethod.Get, "file?repo=r&file=f&clientMachine=m", user: null))
			{
				Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
				Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);
				Assert.Empty(response.Content.ReadAsByteArrayAsync().Result);
			}
		}

		[Fact]
		public void DailyLogIsWrittenIntoTheInstalledServerRoot()
		{
			// Single() requires exactly one matching daily log in ServerRoot/logs, so either a
			// missing file or a second one fails the test.
			var log = Directory.GetFiles(Path.Combine(_server.ServerRoot, "logs"), "valvivex.erepository-1-*.log").Single();

			string text;
			// FileShare.ReadWrite lets the read succeed even while the server still has the log
			// open for writing.
			using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				text = reader.ReadToEnd();
			Assert.Contains("ERepository web service was open", text);
		}

		/// <summary>
		/// Every result and fault child is in the contract namespace, so a lookup by bare name
		/// would find nothing.
		/// </summary>
		static System.Xml.Linq.XName XName(string name) => System.Xml.Linq.XName.Get(name, ServerFixture.ContractNamespace);
	}
}
