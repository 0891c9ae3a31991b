/*
 * Exercises a MEDICUS tenant end to end. Every SOAP call carries the MEDICUS aisType and
 * MedicusDb's Firebird URL, and file content travels over the REST file endpoint. Adding a file
 * takes two steps: PrepareMetadataForAdd returns a metadata id, then a PUT with that id and the
 * bytes stores the file and returns its FileIdentifierDto. Updates and restores follow the same
 * prepare-then-send order. Parameters and results are DataContract XML in the contract namespace,
 * written by Param and read by Read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ERepositoryServer;
using Xunit;

namespace ERepositoryTests.MedicusPersistor
{
	/// <summary>
	/// The jobs of a MEDICUS tenant through the started server (SOAP operations, REST file PUT/POST/GET as a client
	/// calls them), stored by the Firebird persistor in the stand-in AIS database. Each test has its own patient and
	/// visit.
	/// </summary>
	[Collection("Server")]
	public class MedicusJobTests
	{
		private readonly ServerFixture _server;
		/// <summary>
		/// xunit builds a new instance for each test, so every test gets its own new patient and
		/// visit rows.
		/// </summary>
		private readonly string _patient = MedicusDb.NewPatient();
		private readonly string _visit = MedicusDb.NewVisit();

		public MedicusJobTests(ServerFixture fixture)
		{
			_server = fixture;
		}

		/// <summary>
		/// Writes the value as a root element named after the parameter in the contract namespace,
		/// with no XML declaration, so pieces can be joined into an operation's parameter XML.
		/// </summary>
		private static string Param<T>(string name, T value)
		{
			var sb = new StringBuilder();
			using (var w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
				new DataContractSerializer(typeof(T), name, ServerFixture.ContractNamespace).WriteObject(w, value);
			return sb.ToString();
		}

		/// <summary>
		/// The element's own name and namespace are given as the root the serializer expects.
		/// </summary>
		private static T Read<T>(XElement e) =>
			(T)new DataContractSerializer(typeof(T), e.Name.LocalName, e.Name.NamespaceName).ReadObject(e.CreateReader());

		private SoapResult Call(string operation, string parameters) =>
			_server.Call(operation, ServerFixture.Context + parameters, aisType: "MEDICUS", aisUrl: MedicusDb.AisUrl);

		private T Result<T>(string operation, string parameters)
		{
			var result = Call(operation, parameters);
			// A fault fails the test with the fault detail as the message.
			Assert.False(result.IsFault, result.FaultDetail?.ToString());
			return Read<T>(result[operation + "Result"]);
		}

		/// <summary>
		/// Returns null when the call did not fault or the detail has no Type element.
		/// </summary>
		private string FaultType(string operation, string parameters) =>
			Call(operation, parameters).FaultDetail?.Element(XName.Get("Type", ServerFixture.ContractNamespace))?.Value;

		private byte[] Rest(HttpMethod method, string query, byte[] content = null)
		{
			using (var response = _server.Rest(method, query, content, aisType: "MEDICUS", aisUrl: MedicusDb.AisUrl))
			{
				// Every REST call made through this helper must answer 200; the body is returned
				// raw.
				Assert.Equal(HttpStatusCode.OK, response.StatusCode);
				return response.Content.ReadAsByteArrayAsync().Result;
			}
		}

		private FileNewMetadataDto NewMetadata(string fileName = null) =>
			new FileNewMetadataDto { FileName = fileName, FileExtension = "txt", PatientID = _patient, VisitID = _visit, SignatureState = FileSignatureStateDto.NotSigned };

		private string Prepare(FileNewMetadataDto metadata) =>
			Result<string>("PrepareMetadataForAdd", Param("repository", "eParafa") + Param("metadata", metadata));

		/// <summary>
		/// The PUT answers with the FileIdentifierDto as UTF-8 XML text.
		/// </summary>
		private FileIdentifierDto Put(string metadataId, byte[] content) =>
			Read<FileIdentifierDto>(XElement.Parse(Encoding.UTF8.GetString(Rest(HttpMethod.Put, "file?metadata=" + metadataId + "&clientMachine=TESTPC", content))));

		private FileIdentifierDto Add(string text, string fileName = null) => Put(Prepare(NewMetadata(fileName)), Encoding.UTF8.GetBytes(text));

		private byte[] Load(FileIdentifierDto file) => Rest(HttpMethod.Get, "file?repo=eParafa&file=" + file.FileID + "&clientMachine=TESTPC");

		private FileMetadataDto LoadMetadata(FileIdentifierDto file) =>
			Result<FileMetadataDto>("LoadFileMetadata", Param("file", file) + "<thumbnailSize>0</thumbnailSize>");

		private FileMetadataDto[] ListByIds(params FileIdentifierDto[] files) =>
			Result<FileMetadataDto[]>("ListFileMetadataByIds", Param("identifiers", files) + "<thumbnailSize>0</thumbnailSize>");

		[Fact]
		public void CheckAndAddFileForPatientAndVisit()
		{
			string name = "zprava" + Guid.NewGuid().ToString("N");
			var file = Add("hello", name);

			Assert.Equal("eParafa", file.Repository);
			Assert.Equal("hello", Encoding.UTF8.GetString(Load(file)));
			Assert.Equal("ERepositoryServer.Persistence.FileExistsException",
				FaultType("PrepareMetadataForAdd", Param("repository", "eParafa") + Param("metadata", NewMetadata(name))));
			var unknownVisit = NewMetadata();
			// MedicusDb draws its random IDs below int.MaxValue - 1, so this visit ID never
			// exists.
			unknownVisit.VisitID = "DEK-" + int.MaxValue;
			Assert.Equal("System.ArgumentException", FaultType("PrepareMetadataForAdd", Param("repository", "eParafa") + Param("metadata", unknownVisit)));

			// a folder named like a stored document takes no file: the failed save is an error, not a document
			var first = NewMetadata("doc");
			first.DirectoryName = name;
			Put(Prepare(first), Encoding.UTF8.GetBytes("doc"));
			var inside = NewMetadata("inner");
			// The folder is the first document's folder plus its stored doc.txt, a path that is
			// already a file. The PUT must answer with an ExceptionDetailEx body instead of an
			// identifier.
			inside.DirectoryName = name + "\\doc.txt";
			using (var response = _server.Rest(HttpMethod.Put, "file?metadata=" + Prepare(inside) + "&clientMachine=TESTPC", Encoding.UTF8.GetBytes("lost"), aisType: "MEDICUS", aisUrl: MedicusDb.AisUrl))
				Assert.StartsWith("<ExceptionDetailEx", response.Content.ReadAsStringAsync().Result);
		}

		[Fact]
		public void LoadFileMetadataReturnsTheDocumentRow()
		{
			var file = Add("hello");

			var meta = LoadMetadata(file);
			Assert.Equal(file.FileID, meta.FileID);
			Assert.Equal("eParafa", meta.Repository);
			Assert.Equal(_patient, meta.PatientID);
			Assert.Equal(_visit, meta.VisitID);
			// 5 is the byte length of "hello".
			Assert.Equal(5, meta.Length);
			Assert.Equal(FileSignatureStateDto.NotSigned, meta.SignatureState);
			// The expected shape is an 8-digit folder, then 8 digits, patient ID, birth number,
			// surname, name, visit type and a 6-digit number, joined by underscores, with .txt at
			// the end.
			Assert.Matches(@"^\d{8}/\d{8}_" + _patient + "_7551011234_Nováková_Jana_DEK_\\d{6}\\.txt$", meta.FilePath);
			// An unknown file ID gives null metadata, not a fault.
			Assert.Null(LoadMetadata(new FileIdentifierDto { Repository = "eParafa", FileID = int.MaxValue.ToString() }));
		}

		[Fact]
		public void ListFileMetadataByFilter()
		{
			var a = Add("a");
			var b = Add("b");

			var list = Result<FileMetadataDto[]>("ListFileMetadata", Param("filter", new MetadataFilterDto { PatientID = _patient }) + "<thumbnailSize>0</thumbnailSize>");
			// The IDs are sorted numerically before comparing, since the listing order is not part
			// of the check.
			Assert.Equal(new[] { a.FileID, b.FileID }, list.Select(M => M.FileID).OrderBy(int.Parse));
		}

		[Fact]
		public void ListFileMetadataPagedAndSorted()
		{
			var small = Add("1");
			var large = Add("333");
			var middle = Add("22");

			// By Length descending the order is 333, 22, 1. Offset 1 with length 2 skips the
			// largest and returns middle then small, while totalLength still counts all 3.
			var sort = new[] { new SortDescriptorDto { PropertyName = "Length", Direction = SortDirectionDto.Descending } };
			var result = Call("ListFileMetadataPaged", Param("filter", new MetadataFilterDto { PatientID = _patient }) + Param("sort", sort) +
				"<offset>1</offset><length>2</length><thumbnailSize>0</thumbnailSize>");
			Assert.False(result.IsFault, result.FaultDetail?.ToString());
			Assert.Equal("3", result["totalLength"].Value);
			Assert.Equal(new[] { middle.FileID, small.FileID }, Read<FileMetadataDto[]>(result["ListFileMetadataPagedResult"]).Select(M => M.FileID));
		}

		[Fact]
		public void ListFileMetadataByIdsKeepsTheAskedOrder()
		{
			var a = Add("a");
			var b = Add("b");

			// The unknown ID in the middle is left out, and the rest keep the order asked for: b,
			// then a.
			var list = ListByIds(b, new FileIdentifierDto { Repository = "eParafa", FileID = int.MaxValue.ToString() }, a);
			Assert.Equal(new[] { b.FileID, a.FileID }, list.Select(M => M.FileID));
		}

		[Fact]
		public void LoadFileContentReturnsTheBytesAndCommitsItsReadLog()
		{
			var content = new byte[150000];
			// A fixed seed makes the 150000 bytes the same on every run.
			new Random(6).NextBytes(content);
			var file = Put(Prepare(NewMetadata()), content);

			Assert.Equal(content, Load(file));
			// One load must leave exactly one EDOKUMENT_LOG row, visible from MedicusDb's separate
			// connection, so it has been committed.
			Assert.Equal(1, MedicusDb.ReadLogCount(file.FileID));
		}

		[Fact]
		public void UpdateFileContentAndMetadata()
		{
			var file = Add("old");
			var expiration = new DateTime(2031, 1, 2, 3, 4, 5);
			var update = new FileUpdateMetadataDto { SignatureState = FileSignatureStateDto.SignedWithTimestamp, SignatureExpiration = expiration };
			string metadataId = Result<string>("PrepareMetadataForUpdate", Param("repository", "eParafa") + Param("metadata", update));

			// A single POST carrying both the prepared metadata ID and the file's repo and ID
			// replaces the content and applies the metadata.
			Rest(HttpMethod.Post, "file?metadata=" + metadataId + "&repo=eParafa&file=" + file.FileID + "&clientMachine=TESTPC", Encoding.UTF8.GetBytes("new content"));
			Assert.Equal("new content", Encoding.UTF8.GetString(Load(file)));
			var meta = LoadMetadata(file);
			Assert.Equal(FileSignatureStateDto.SignedWithTimestamp, meta.SignatureState);
			Assert.Equal(expiration, meta.SignatureExpiration);
			// 11 is the byte length of "new content".
			Assert.Equal(11, meta.Length);

			// An update without SignatureExpiration must clear the expiration set above.
			var result = Call("UpdateFileMetadata", Param("file", file) + Param("metadata", new FileUpdateMetadataDto { SignatureState = FileSignatureStateDto.SignedWithoutTimestamp }));
			Assert.False(result.IsFault, result.FaultDetail?.ToString());
			meta = LoadMetadata(file);
			Assert.Equal(FileSignatureStateDto.SignedWithoutTimestamp, meta.SignatureState);
			Assert.Null(meta.SignatureExpiration);
		}

		[Fact]
		public void DeleteFileRemovesRowAndContent()
		{
			var file = Add("gone");

			Assert.True(Result<bool>("DeleteFile", Param("file", file)));
			Assert.Null(LoadMetadata(file));
			// Deleting the same file again returns false instead of faulting.
			Assert.False(Result<bool>("DeleteFile", Param("file", file)));
		}

		[Fact]
		public void RestoreFileBringsBackRowAndContentUnderItsId()
		{
			var file = Add("keep me");
			var meta = LoadMetadata(file);
			Assert.True(Result<bool>("DeleteFile", Param("file", file)));

			// Restore takes the full loaded metadata, so Creator can be changed on the way back;
			// the file must keep its original FileID.
			meta.Creator = "ADM";
			string metadataId = Result<string>("PrepareMetadataForRestore", Param("metadata", meta));
			var restored = Put(metadataId, Encoding.UTF8.GetBytes("keep me"));

			Assert.Equal(file.FileID, restored.FileID);
			Assert.Equal("keep me", Encoding.UTF8.GetString(Load(file)));
			var back = LoadMetadata(file);
			Assert.Equal(meta.FilePath, back.FilePath);
			Assert.Equal(_visit, back.VisitID);
			Assert.Equal("ADM", back.Creator);
		}

		[Fact]
		public void GetLogRecordsIsRefusedAsNotSupported()
		{
			Assert.Equal("System.NotSupportedException", FaultType("GetLogRecords", Param("filter", new LogFilterDto { Repository = "eParafa" })));
		}
	}
}
