/*
 * Drives the service over HTTP through ServerFixture: SOAP operations go through Call with the
 * fixture's call context, and the REST file resource goes through Rest. Adding a file takes two
 * steps: PrepareMetadataForAdd returns a metadata id, then a PUT with that id and the bytes
 * returns the file identifier as XML. Faults and REST errors come back as XML whose Type and
 * Message elements sit in the contract namespace, and Error, Type and Message read them. Each test
 * lists by its own patient id, so files from other tests stay out of its listings.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using ERepositoryServer;
using Xunit;

namespace ERepositoryTests.Operations
{
	/// <summary>
	/// Every operation of IERepositoryWebService (SOAP) and IERepositoryWebServiceRest (REST) over HTTP
	/// against the started service and the SAMPLE warehouse, as a client calls them.
	/// </summary>
	[Collection("Server")]
	public class WebServiceOperationsTests
	{
		const string Repo = "eParafa";
		readonly ServerFixture _server;
		/// <summary>
		/// xunit makes a new instance for each test, so every test gets a fresh patient.
		/// </summary>
		readonly string _patient = "P" + Guid.NewGuid().ToString("N");

		public WebServiceOperationsTests(ServerFixture fixture)
		{
			_server = fixture;
		}

		/// <summary>
		/// The fixture's context is placed before each operation's own parameters; the user
		/// defaults to the fixture user.
		/// </summary>
		SoapResult Call(string operation, string parameters, string user = ServerFixture.User) =>
			_server.Call(operation, ServerFixture.Context + parameters, user);

		/// <summary>
		/// Returns the prepared metadata id, or null when the result element is absent; the visit
		/// is always V1.
		/// </summary>
		string PrepareAdd(string extension, string user = ServerFixture.User) =>
			Call("PrepareMetadataForAdd", ServerFixture.Param("repository", Repo) +
				ServerFixture.Param("metadata", new FileNewMetadataDto { FileExtension = extension, PatientID = _patient, VisitID = "V1" }), user)["PrepareMetadataForAddResult"]?.Value;

		HttpResponseMessage Put(string metadataID, byte[] content, string user = ServerFixture.User) =>
			_server.Rest(HttpMethod.Put, "file?metadata=" + metadataID + "&clientMachine=TESTPC", content, user);

		static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

		/// <summary>
		/// Error bodies are parsed as XML so that Type and Message can read their child elements.
		/// </summary>
		static XElement Error(HttpResponseMessage response) => XElement.Parse(Body(response));

		static string Type(XElement detail) => detail.Element(XName.Get("Type", ServerFixture.ContractNamespace)).Value;

		static string Message(XElement detail) => detail.Element(XName.Get("Message", ServerFixture.ContractNamespace)).Value;

		/// <summary>
		/// Chains the prepare and PUT steps and disposes the response after the identifier is read.
		/// </summary>
		string Add(string extension, byte[] content)
		{
			using (var response = Put(PrepareAdd(extension), content))
				return ServerFixture.Read<FileIdentifierDto>(XElement.Parse(Body(response))).FileID;
		}

		string AddText(string text) => Add("txt", Encoding.UTF8.GetBytes(text));

		static string File(string fileID) => ServerFixture.Param("file", new FileIdentifierDto { Repository = Repo, FileID = fileID });

		FileMetadataDto Load(string fileID, int thumbnailSize = 0) =>
			Call("LoadFileMetadata", File(fileID) + ServerFixture.Param("thumbnailSize", thumbnailSize)).Get<FileMetadataDto>("LoadFileMetadataResult");

		string Content(string fileID)
		{
			using (var response = _server.Rest(HttpMethod.Get, "file?repo=" + Repo + "&file=" + fileID + "&clientMachine=TESTPC"))
				return Body(response);
		}

		[Fact]
		public void PreparedAddThenPutStoresTheFile()
		{
			var id = PrepareAdd("txt");
			using (var response = Put(id, Encoding.UTF8.GetBytes("first content")))
			{
				var file = ServerFixture.Read<FileIdentifierDto>(XElement.Parse(Body(response)));

				Assert.Equal(Repo, file.Repository);
				// The content is read back through the REST GET, not through SOAP.
				Assert.Equal("first content", Content(file.FileID));
				Assert.Equal(_patient, Load(file.FileID).PatientID);
			}
		}

		[Fact]
		public void AddRefusesMissingExtensionReusedIdAndAnotherUser()
		{
			// Metadata with no extension is refused at the prepare step with an ArgumentException
			// fault.
			var noExtension = Call("PrepareMetadataForAdd", ServerFixture.Param("repository", Repo) + ServerFixture.Param("metadata", new FileNewMetadataDto()));
			Assert.Equal("System.ArgumentException", Type(noExtension.FaultDetail));

			var id = PrepareAdd("txt");
			// The first PUT uses up the prepared id, so a second PUT with the same id finds no
			// prepared metadata.
			Put(id, new byte[] { 1 }).Dispose();
			using (var reused = Put(id, new byte[] { 1 }))
				Assert.Contains("No prepared metadata", Message(Error(reused)));

			// The metadata is prepared by the default user, but otheruser sends the PUT, and the
			// creator check refuses it.
			using (var otherUser = Put(PrepareAdd("txt"), new byte[] { 1 }, user: "otheruser"))
				Assert.Contains("is different from metadata creator", Message(Error(otherUser)));
		}

		[Fact]
		public void LoadFileMetadataMakesThumbnailOfPng()
		{
			byte[] png;
			// A 200x100 solid red PNG; asking for a 50 thumbnail gives 50x25, which keeps the 2:1
			// aspect ratio.
			using (var bitmap = new Bitmap(200, 100))
			using (var stream = new MemoryStream())
			{
				using (var graphics = Graphics.FromImage(bitmap))
					graphics.Clear(Color.Red);
				bitmap.Save(stream, ImageFormat.Png);
				png = stream.ToArray();
			}

			var thumbnail = Load(Add("png", png), 50).Thumbnail;

			Assert.Equal(50, thumbnail.Width);
			Assert.Equal(25, thumbnail.Height);
			// The thumbnail is JPEG even though the source is PNG, and the decoded bytes confirm
			// the format.
			Assert.Equal(ThumbnailFormatDto.JPEG, thumbnail.Format);
			using (var image = Image.FromStream(new MemoryStream(thumbnail.Data)))
				Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
		}

		[Fact]
		public void ListingsFilterSortPageAndSelectByIds()
		{
			var ids = new[] { AddText("a"), AddText("b"), AddText("c") };
			var filter = ServerFixture.Param("filter", new MetadataFilterDto { Repository = Repo, PatientID = _patient });

			var all = Call("ListFileMetadata", filter + ServerFixture.Param("thumbnailSize", 0)).Get<FileMetadataDto[]>("ListFileMetadataResult");
			// Both sides are sorted before comparison, so the listing's own order does not matter
			// here.
			Assert.Equal(ids.OrderBy(X => X), all.Select(X => X.FileID).OrderBy(X => X));

			var sort = new[] { new SortDescriptorDto { PropertyName = "FileID", Direction = SortDirectionDto.Descending } };
			// With FileID descending, offset 1 and length 1, the page holds the middle file of the
			// three.
			var paged = Call("ListFileMetadataPaged", filter + ServerFixture.Param("sort", sort) + ServerFixture.Param("offset", 1) +
				ServerFixture.Param("length", 1) + ServerFixture.Param("thumbnailSize", 0));
			// totalLength counts every match of the filter, not only the rows on the page.
			Assert.Equal("3", paged["totalLength"].Value);
			// This expects the server's descending FileID order to agree with an ordinal string
			// sort of the ids.
			Assert.Equal(ids.OrderByDescending(X => X, StringComparer.Ordinal).ElementAt(1), paged.Get<FileMetadataDto[]>("ListFileMetadataPagedResult").Single().FileID);

			var byIds = Call("ListFileMetadataByIds", ServerFixture.Param("identifiers", new[] { new FileIdentifierDto { Repository = Repo, FileID = ids[2] } }) +
				ServerFixture.Param("thumbnailSize", 0)).Get<FileMetadataDto[]>("ListFileMetadataByIdsResult");
			Assert.Equal(ids[2], byIds.Single().FileID);
		}

		[Fact]
		public void GetOfUnknownFileReturnsTheErrorNotAnEmptyBody()
		{
			// A random GUID names no stored file, so the body must carry a FileNotFoundException
			// error instead of being empty.
			using (var response = _server.Rest(HttpMethod.Get, "file?repo=" + Repo + "&file=" + Guid.NewGuid() + "&clientMachine=TESTPC"))
				Assert.Equal("System.IO.FileNotFoundException", Type(Error(response)));
		}

		[Fact]
		public void PostReplacesContentAndAppliesPreparedUpdateMetadata()
		{
			var id = AddText("old");
			// A POST without metadata replaces only the content.
			_server.Rest(HttpMethod.Post, "file?repo=" + Repo + "&file=" + id + "&clientMachine=TESTPC", Encoding.UTF8.GetBytes("new")).Dispose();
			Assert.Equal("new", Content(id));

			var metadataID = Call("PrepareMetadataForUpdate", ServerFixture.Param("repository", Repo) +
				ServerFixture.Param("metadata", new FileUpdateMetadataDto { PatientID = _patient, Tag = "updated" }))["PrepareMetadataForUpdateResult"].Value;
			// A POST with prepared update metadata replaces the content and applies the Tag in the
			// same request.
			_server.Rest(HttpMethod.Post, "file?repo=" + Repo + "&file=" + id + "&metadata=" + metadataID + "&clientMachine=TESTPC", Encoding.UTF8.GetBytes("newer")).Dispose();

			Assert.Equal("newer", Content(id));
			Assert.Equal("updated", Load(id).Tag);
		}

		[Fact]
		public void UpdateFileMetadataThenDeleteTwice()
		{
			var id = AddText("x");
			Call("UpdateFileMetadata", File(id) + ServerFixture.Param("metadata", new FileUpdateMetadataDto { PatientID = _patient, Tag = "tagged" }));
			Assert.Equal("tagged", Load(id).Tag);

			// The first delete reports true and the second false, because the file is already
			// gone.
			Assert.Equal("true", Call("DeleteFile", File(id))["DeleteFileResult"].Value);
			Assert.Equal("false", Call("DeleteFile", File(id))["DeleteFileResult"].Value);
			// Metadata of a deleted file loads as null.
			Assert.Null(Load(id));
		}

		[Fact]
		public void RestoreWithContentAndWithoutContent()
		{
			var id = AddText("keep me");
			var metadata = Load(id);
			Call("DeleteFile", File(id));

			// The restore uses the metadata loaded before deletion, so the file comes back under
			// the same FileID and with the same Sha256.
			var restoreID = Call("PrepareMetadataForRestore", ServerFixture.Param("metadata", metadata))["PrepareMetadataForRestoreResult"].Value;
			Put(restoreID, Encoding.UTF8.GetBytes("keep me")).Dispose();
			Assert.Equal("keep me", Content(id));
			Assert.Equal(metadata.Sha256, Load(id).Sha256);

			Call("DeleteFile", File(id));
			// With Length set to -1, RestoreFileNoContent brings the record back without a PUT,
			// and the stored length stays -1.
			metadata.Length = -1;
			restoreID = Call("PrepareMetadataForRestore", ServerFixture.Param("metadata", metadata))["PrepareMetadataForRestoreResult"].Value;
			var restored = Call("RestoreFileNoContent", ServerFixture.Param("metadataID", restoreID)).Get<FileIdentifierDto>("RestoreFileNoContentResult");
			Assert.Equal(id, restored.FileID);
			Assert.Equal(-1, Load(id).Length);
		}

		[Fact]
		public void GetLogRecordsFiltersByOperationFileAndTime()
		{
			// The window starts a minute early and ends a minute late so small clock differences
			// do not drop the record.
			var from = DateTime.Now.AddMinutes(-1);
			var id = AddText("logged");
			// This GET writes the Read record. The filter asks only for Read, so the Create record
			// from AddText is excluded and Single expects exactly one.
			Content(id);

			var records = Call("GetLogRecords", ServerFixture.Param("filter", new LogFilterDto
			{
				Repository = Repo, FileID = id, Operations = new[] { OperationTypeDto.Read }, TimeFrom = from, TimeTo = DateTime.Now.AddMinutes(1)
			})).Get<LogRecordDto[]>("GetLogRecordsResult");

			var record = records.Single();
			Assert.Equal(OperationTypeDto.Read, record.Operation);
			Assert.Equal(ServerFixture.User, record.AuthUserName);
			Assert.Equal("TESTPC", record.ClientMachineName);
		}

		[Fact]
		public void HeadFileAnswersCallerAndChallengesAnonymous()
		{
			// HEAD with the default user answers OK, while a request with no user gets a Basic
			// challenge in WWW-Authenticate.
			using (var known = _server.Rest(HttpMethod.Head, "file"))
				Assert.Equal(HttpStatusCode.OK, known.StatusCode);
			using (var anonymous = _server.Rest(HttpMethod.Head, "file", user: null))
				Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
		}

		[Fact]
		public void PreparedIdsWorkOnceAndOnlyForTheirOwnOperation()
		{
			var id = AddText("x");
			// An id prepared for update fails in a PUT as being of unknown type.
			var updateID = Call("PrepareMetadataForUpdate", ServerFixture.Param("repository", Repo) + ServerFixture.Param("metadata", new FileUpdateMetadataDto { Tag = "t" }))["PrepareMetadataForUpdateResult"].Value;
			using (var put = Put(updateID, new byte[] { 1 }))
				Assert.Contains("is of unknown type", Message(Error(put)));

			var addID = PrepareAdd("txt");
			// An id prepared for add fails the same way in RestoreFileNoContent. In a POST, it is
			// reported as having no prepared metadata.
			var restore = Call("RestoreFileNoContent", ServerFixture.Param("metadataID", addID));
			Assert.Contains("is of unknown type", Message(restore.FaultDetail));
			using (var post = _server.Rest(HttpMethod.Post, "file?repo=" + Repo + "&file=" + id + "&metadata=" + addID + "&clientMachine=TESTPC", new byte[] { 1 }))
				Assert.Contains("No prepared metadata", Message(Error(post)));
		}

		[Fact]
		public void CallerWithoutRoleIsRefusedThroughUserSecurityException()
		{
			// guest has no role, so the SOAP fault and the REST error both carry
			// UserSecurityException.
			var result = Call("ListFileMetadata", ServerFixture.Param("filter", new MetadataFilterDto { Repository = Repo }) + ServerFixture.Param("thumbnailSize", 0), user: "guest");

			Assert.Equal("ERepositoryServer.Authentication.UserSecurityException", Type(result.FaultDetail));
			// AddText runs as the default user; only the GET that follows uses guest.
			using (var response = _server.Rest(HttpMethod.Get, "file?repo=" + Repo + "&file=" + AddText("x") + "&clientMachine=TESTPC", user: "guest"))
				Assert.Equal("ERepositoryServer.Authentication.UserSecurityException", Type(Error(response)));
		}
	}
}
