/*
 * Exercises the PostgreSQL persistor for a PCDOKTOR tenant the way a client would, through a WCF
 * channel for SOAP and through the fixture's REST sender. Both paths carry the AIS type and URL
 * that choose the tenant. Each test instance gets a random repository name, so listings and log
 * queries see only that test's files. Add prepares metadata over SOAP and then PUTs the content,
 * and Put reads the returned identifier out of the response XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;
using ERepositoryServer;
using Xunit;

namespace ERepositoryTests.PgPersistor
{
	/// <summary>
	/// The PostgreSQL persistor's jobs for a PCDOKTOR tenant, called as a client calls them: SOAP operations and the
	/// REST file resource of the running server. Each test works in a repository of its own.
	/// </summary>
	[Collection("Server")]
	public class PgJobsTests
	{
		private const string AisType = "PCDOKTOR";
		private const string AisUrl = "cache://localhost/ERTEST";
		private readonly ServerFixture _fixture;
		/// <summary>
		/// "pg" plus the first 12 hex digits of a new GUID, made again for each test instance.
		/// </summary>
		private readonly string _repo = "pg" + Guid.NewGuid().ToString("N").Substring(0, 12);
		private readonly CallContextDto _ctx = new CallContextDto { ClientMachineName = "TESTPC" };

		public PgJobsTests(ServerFixture fixture)
		{
			_fixture = fixture;
		}

		private T Soap<T>(Func<IERepositoryWebService, T> call)
		{
			// TransportCredentialOnly sends the Basic credentials over plain HTTP without TLS.
			var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
			binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
			using (var factory = new ChannelFactory<IERepositoryWebService>(binding, ServerFixture.BaseUrl + ServerFixture.SoapPath))
			{
				factory.Credentials.UserName.UserName = ServerFixture.User;
				factory.Credentials.UserName.Password = ServerFixture.Password;
				var channel = factory.CreateChannel();
				// The scope makes OperationContext.Current belong to this channel, so the HTTP
				// headers set on the next lines go out with the request. The call has to run
				// inside the scope and before the factory is disposed.
				using (new OperationContextScope((IContextChannel)channel))
				{
					var http = new HttpRequestMessageProperty();
					http.Headers["X-VALVIVEX-AISTYPE"] = AisType;
					http.Headers["X-VALVIVEX-AISURL"] = AisUrl;
					OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = http;
					return call(channel);
				}
			}
		}

		private string Rest(HttpMethod method, string query, string body = null)
		{
			// A null body sends no content, as GET needs.
			var content = body == null ? null : new ByteArrayContent(Encoding.UTF8.GetBytes(body));
			if (content != null)
				content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream"); // without it the server never answers a PUT/POST
			using (var resp = _fixture.Send(method, ServerFixture.RestPath + "/file?" + query, content, aisType: AisType, aisUrl: AisUrl))
				return resp.Content.ReadAsStringAsync().Result;
		}

		/// <summary>PUT of prepared metadata (add or restore) with content; returns the file identifier the server gives.</summary>
		private FileIdentifierDto Put(string metadataId, string content)
		{
			var xml = XDocument.Parse(Rest(HttpMethod.Put, "metadata=" + metadataId + "&clientMachine=TESTPC", content));
			// Elements are matched by local name, so the namespace is ignored. Single throws if an
			// element is missing or repeated.
			string Value(string name) => xml.Root.Elements().Single(e => e.Name.LocalName == name).Value;
			return new FileIdentifierDto { Repository = Value("Repository"), FileID = Value("FileID") };
		}

		private FileIdentifierDto Add(string content, string patient = "P1", string visit = "V1", string name = null, DateTime? fileDate = null)
		{
			var md = new FileNewMetadataDto { FileName = name, FileExtension = "txt", PatientID = patient, VisitID = visit, FileDate = fileDate };
			return Put(Soap(c => c.PrepareMetadataForAdd(_ctx, _repo, md)), content);
		}

		private string Content(FileIdentifierDto file) => Rest(HttpMethod.Get, $"repo={file.Repository}&file={file.FileID}&clientMachine=TESTPC");

		private FileMetadataDto Meta(FileIdentifierDto file) => Soap(c => c.LoadFileMetadata(_ctx, file, 0));

		private static string Sha256(string text)
		{
			using (var sha = SHA256.Create())
				return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
		}

		[Fact]
		public void AddThenLoadMetadata()
		{
			var file = Add("hello", name: "report");
			var meta = Meta(file);
			// Length 5 is the byte count of "hello", and the creator is the authenticated fixture
			// user.
			Assert.Equal((_repo, "P1", "V1", ServerFixture.User, 5L, Sha256("hello")), (meta.Repository, meta.PatientID, meta.VisitID, meta.Creator, meta.Length, meta.Sha256));
			// The stored path ends with the given name plus the extension.
			Assert.EndsWith("report.txt", meta.FilePath);
			// the prepare step refuses a name that is taken
			Assert.ThrowsAny<FaultException>(() => Soap(c => c.PrepareMetadataForAdd(_ctx, _repo, new FileNewMetadataDto { FileName = "report", FileExtension = "txt", DirectoryName = meta.FilePath.Split('/')[0] })));
		}

		[Fact]
		public void LoadContent()
		{
			Assert.Equal("some content", Content(Add("some content")));
		}

		[Fact]
		public void ListFilteredPagedSortedAndByIds()
		{
			// File dates are January, February and March; the patients are P1, P2, P1, so
			// filtering by P1 gives files 0 and 2.
			var f = new[] { Add("a", "P1", fileDate: new DateTime(2024, 1, 1)), Add("bb", "P2", fileDate: new DateTime(2024, 2, 1)), Add("ccc", "P1", fileDate: new DateTime(2024, 3, 1)) };
			var byPatient = Soap(c => c.ListFileMetadata(_ctx, new MetadataFilterDto { Repository = _repo, PatientID = "P1" }, 0));
			Assert.Equal(new[] { f[0].FileID, f[2].FileID }.OrderBy(x => x), byPatient.Select(m => m.FileID).OrderBy(x => x));

			int total = 0;
			// FileDate descending orders March, February, January. Offset 1 with length 1 returns
			// the February file, f[1], while total still counts 3.
			var page = Soap(c => c.ListFileMetadataPaged(_ctx, new MetadataFilterDto { Repository = _repo },
				new[] { new SortDescriptorDto { PropertyName = "FileDate", Direction = SortDirectionDto.Descending } }, 1, 1, out total, 0));
			Assert.Equal(3, total);
			Assert.Equal(f[1].FileID, page.Single().FileID);

			var byIds = Soap(c => c.ListFileMetadataByIds(_ctx, new[] { f[0], f[2] }, 0));
			// The lengths 1 and 3 come from "a" and "ccc", the two files asked for by id.
			Assert.Equal(new[] { 1L, 3L }, byIds.Select(m => m.Length).OrderBy(x => x));
		}

		[Fact]
		public void UpdateContentAndMetadata()
		{
			var file = Add("old");
			var updateId = Soap(c => c.PrepareMetadataForUpdate(_ctx, _repo, new FileUpdateMetadataDto { PatientID = "P9", VisitID = "V9", Tag = "t" }));
			// The POST with prepared update metadata replaces the content; "new content" is 11
			// bytes.
			Rest(HttpMethod.Post, $"repo={_repo}&file={file.FileID}&metadata={updateId}&clientMachine=TESTPC", "new content");
			Assert.Equal("new content", Content(file));
			var meta = Meta(file);
			Assert.Equal(("P9", "t", 11L, Sha256("new content")), (meta.PatientID, meta.Tag, meta.Length, meta.Sha256));

			// The lambda returns 0 only because Soap needs a result type. This update changes
			// patient and visit but leaves the content as it was.
			Soap(c => { c.UpdateFileMetadata(_ctx, file, new FileUpdateMetadataDto { PatientID = "P7", VisitID = "V7" }); return 0; });
			Assert.Equal(("P7", "V7", "new content"), (Meta(file).PatientID, Meta(file).VisitID, Content(file)));
		}

		[Fact]
		public void Delete()
		{
			var file = Add("to delete");
			Assert.True(Soap(c => c.DeleteFile(_ctx, file)));
			Assert.Null(Meta(file));
			Assert.Empty(Soap(c => c.ListFileMetadata(_ctx, new MetadataFilterDto { Repository = _repo }, 0)));
		}

		[Fact]
		public void RestoreWithContent()
		{
			// The FileID is an uppercase GUID, and the restore PUT keeps it instead of assigning a
			// new one. Length 8 is "restored".
			var md = new FileMetadataDto
			{
				Repository = _repo, FileID = Guid.NewGuid().ToString().ToUpperInvariant(), FilePath = "restored/r1.txt", PatientID = "P5", VisitID = "V5",
				Creator = "archive", Created = new DateTime(2020, 5, 1), Modified = new DateTime(2020, 5, 2), Length = 8, Sha256 = Sha256("restored"),
			};
			var file = Put(Soap(c => c.PrepareMetadataForRestore(_ctx, md)), "restored");
			Assert.Equal(md.FileID, file.FileID);
			var meta = Meta(file);
			Assert.Equal(("P5", "archive", 8L, new DateTime(2020, 5, 1), "restored/r1.txt"), (meta.PatientID, meta.Creator, meta.Length, meta.Created, meta.FilePath));
			Assert.Equal("restored", Content(file));
		}

		[Fact]
		public void RestoreWithoutContentKeepsTheFileOnDisk()
		{
			var file = Add("kept");
			var md = Meta(file);
			md.PatientID = "P6";
			// Length -1 goes with restoring without content. The stored length then reads 4, the
			// size of "kept" still on disk, and only the patient changes.
			md.Length = -1;
			// The inner Soap call opens its own channel factory to prepare the restore before the
			// outer call uses its id.
			var restored = Soap(c => c.RestoreFileNoContent(_ctx, Soap(c2 => c2.PrepareMetadataForRestore(_ctx, md))));
			Assert.Equal(file.FileID, restored.FileID);
			Assert.Equal(("P6", 4L), (Meta(file).PatientID, Meta(file).Length));
			Assert.Equal("kept", Content(file));
		}

		[Fact]
		public void LogRecordsOfADeletedFileKeepPatientAndVisit()
		{
			var file = Add("logged", "P3", "V3");
			Content(file);
			Soap(c => c.DeleteFile(_ctx, file));
			var log = Soap(c => c.GetLogRecords(_ctx, new LogFilterDto { Repository = _repo, FileID = file.FileID }));
			// Ordered by time, the log holds the create, the GET's read and the delete.
			Assert.Equal(new[] { "Create", "Read", "Delete" }, log.OrderBy(r => r.Time).Select(r => r.Operation.ToString()));
			Assert.All(log, r => Assert.Equal(("TESTPC", ServerFixture.User), (r.ClientMachineName, r.AuthUserName)));
			var deleted = log.Single(r => r.Operation == OperationTypeDto.Delete);
			// The delete record still names P3 and V3 after the metadata row is gone.
			Assert.Equal(("P3", "V3"), (deleted.PatientID, deleted.VisitID));
		}
	}
}
