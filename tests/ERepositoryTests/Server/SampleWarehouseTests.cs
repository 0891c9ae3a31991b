/*
 * Exercises the SAMPLE warehouse through the IWarehouse returned by ServerContext.GetPersistor,
 * along with the Helpers validators, query-string codec and thumbnail builder. Each test adds
 * files to repository "eParafa" through the Add helper, then reads them back with Read or
 * ListFileMetadata and checks content, metadata, paging, deletes, restores and log records. The
 * tenant, warehouse and log identity are fields, so every call in a test works against the same
 * tenant.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using ERepositoryServer;
using ERepositoryServer.Persistence;
using Xunit;

namespace ERepositoryTests.Server
{
	/// <summary>
	/// The sample warehouse jobs, reached as the server reaches them (ServerContext.GetPersistor("SAMPLE")).
	/// </summary>
	public class SampleWarehouseTests
	{
		private readonly IWarehouse _warehouse = ServerContext.GetPersistor("SAMPLE");
		/// <summary>
		/// xUnit builds a new class instance for each test, so the random GUID in the URL gives
		/// every test a tenant of its own and no data leaks between tests.
		/// </summary>
		private readonly Tenant _tenant = new Tenant("SAMPLE", "sample://localhost/t" + Guid.NewGuid().ToString("N"));
		private readonly LogInfo _log = new LogInfo("TESTPC", "tester");

		private FileIdentifier Add(string text, string patient = "P1", string visit = "V1", string name = null)
		{
			var meta = new FileNewMetadata { FileName = name, FileExtension = "txt", PatientID = patient, VisitID = visit, Creator = "tester", FileDate = new DateTime(2020, 1, 2) };
			// The metadata is checked before AddFile stores it and the content stream, and the
			// same metadata object is passed to both calls.
			_warehouse.CheckNewFileMetadata(_tenant, "eParafa", meta, null);
			return _warehouse.AddFile(_tenant, "eParafa", meta, Stream(text), _log, null);
		}

		private static MemoryStream Stream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

		private string Read(FileIdentifier file)
		{
			// The reader is disposed before the content stream, and both are released before the
			// text is returned.
			using (var s = _warehouse.LoadFileContent(_tenant, file, _log, null))
			using (var r = new StreamReader(s))
				return r.ReadToEnd();
		}

		[Fact]
		public void AddThenLoadContentAndMetadata()
		{
			var file = Add("hello", name: "report");
			Assert.Equal("hello", Read(file));
			var meta = _warehouse.ListFileMetadata(_tenant, new[] { file }, 0, null).Single();
			// "hello" is 5 UTF-8 bytes, so the stored Length counts bytes.
			Assert.Equal(5, meta.Length);
			Assert.Equal("P1", meta.PatientID);
			Assert.EndsWith("report.txt", meta.FilePath);
			// Adding a second file with the same name for the same patient and visit is expected
			// to throw FileExistsException.
			Assert.Throws<FileExistsException>(() => Add("again", name: "report"));
		}

		[Fact]
		public void UpdateContentAndMetadata()
		{
			var file = Add("old");
			_warehouse.UpdateFile(_tenant, file, new FileUpdateMetadata { PatientID = "P9", Tag = "t" }, Stream("new content"), _log, null);
			Assert.Equal("new content", Read(file));
			// A metadata-only update changes PatientID but leaves the content alone, so Length
			// stays at the 11 bytes of "new content".
			_warehouse.UpdateFileMetadata(_tenant, file, new FileUpdateMetadata { PatientID = "P7" }, null);
			var meta = _warehouse.ListFileMetadata(_tenant, new[] { file }, 0, null).Single();
			Assert.Equal("P7", meta.PatientID);
			Assert.Equal(11, meta.Length);
		}

		[Fact]
		public void ListFilteredPagedSortedAndByIds()
		{
			var a = Add("a", patient: "P1");
			var b = Add("bb", patient: "P2");
			var c = Add("ccc", patient: "P2");
			var p2 = _warehouse.ListFileMetadata(_tenant, new MetadataFilter { PatientID = "P2" }, 0, null);
			Assert.Equal(new[] { b.FileID, c.FileID }.OrderBy(X => X), p2.Select(M => M.FileID).OrderBy(X => X));

			int total;
			// Sorted by Length descending, the files run c (3), b (2), a (1). The single entry
			// asserted for this page is b, the second of them, while total still counts all 3
			// matches.
			var page = _warehouse.ListFileMetadataPaged(_tenant, new MetadataFilter(), new[] { new SortDescriptor("Length", ListSortDirection.Descending) }, 1, 1, out total, 0, null);
			Assert.Equal(3, total);
			Assert.Equal(b.FileID, page.Single().FileID);

			var byIds = _warehouse.ListFileMetadata(_tenant, new[] { c, a }, 0, null);
			Assert.Equal(2, byIds.Length);
		}

		[Fact]
		public void DeleteKeepsOtherFilesIntact()
		{
			var a = Add("a");
			var b = Add("b");
			var c = Add("c");
			Assert.True(_warehouse.DeleteFile(_tenant, a, _log, null));
			// Deleting a file that is already gone returns false rather than throwing.
			Assert.False(_warehouse.DeleteFile(_tenant, a, _log, null));

			// after a delete every other file still resolves to its own row and content
			_warehouse.UpdateFile(_tenant, b, null, Stream("b2"), _log, null);
			Assert.Equal("b2", Read(b));
			Assert.Equal("c", Read(c));
			Assert.Equal(c.FileID, _warehouse.ListFileMetadata(_tenant, new[] { c }, 0, null).Single().FileID);
			Assert.True(_warehouse.DeleteFile(_tenant, c, _log, null));
			Assert.Equal("b2", Read(b));
		}

		[Fact]
		public void GetTenantsGivesEachDatabaseByItsName()
		{
			var file = Add("x");
			// The tenant comes back from GetTenants rather than from the field, so the lookup must
			// reach the same data by AisUrl alone.
			Tenant tenant = _warehouse.GetTenants(null).Single(T => T.AisUrl == _tenant.AisUrl);
			Assert.Equal(file.FileID, _warehouse.ListFileMetadata(tenant, new[] { file }, 0, null).Single().FileID);
		}

		[Fact]
		public void RestoreWithAndWithoutContent()
		{
			var a = Add("keep me");
			var meta = _warehouse.ListFileMetadata(_tenant, new[] { a }, 0, null).Single();
			_warehouse.DeleteFile(_tenant, a, _log, null);

			_warehouse.CheckRestoreFileMetadata(_tenant, meta, null);
			_warehouse.RestoreFile(_tenant, meta, Stream("keep me"), _log, null);
			Assert.Equal("keep me", Read(a));

			// The second restore needs a new ID and path so it does not collide with the file just
			// restored. Length -1 with a null stream is expected to be stored as it is.
			var noContent = meta.Clone(false);
			noContent.FileID = Guid.NewGuid().ToString("D").ToUpperInvariant();
			noContent.FilePath = "20200101/other.txt";
			noContent.Length = -1;
			_warehouse.RestoreFile(_tenant, noContent, null, _log, null);
			Assert.Equal(-1, _warehouse.ListFileMetadata(_tenant, new[] { new FileIdentifier("eParafa", noContent.FileID) }, 0, null).Single().Length);
		}

		[Fact]
		public void LogRecordsFilteredByOperationAndFile()
		{
			var a = Add("a", patient: "P5", visit: "V5");
			Add("b");
			_warehouse.DeleteFile(_tenant, a, _log, null);

			var deletes = _warehouse.GetLogRecords(_tenant, new LogFilter { Operations = new[] { OperationType.Delete } }, null);
			var record = deletes.Single();
			Assert.Equal(a.FileID, record.FileID);
			Assert.Equal("tester", record.AuthUserName);
			var parameters = Helpers.ParseQueryString(record.Parameters);
			Assert.Equal("P5", parameters["PatientID"]);
			// File a has two log records: the one from its add and the one from its delete.
			Assert.Equal(2, _warehouse.GetLogRecords(_tenant, new LogFilter { FileID = a.FileID }, null).Length);
		}

		[Fact]
		public void QueryStringRoundTripLeavesOutEmptyValues()
		{
			// The FileID holds & and =, so it only round-trips if the encoder escapes them. The
			// whitespace-only PatientID and the unset Tag are both expected to be left out.
			var meta = new FileMetadata { Repository = "eParafa", FileID = "X&Y=Z", FilePath = "a b/c.txt", PatientID = " ", Created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Length = -1 };
			var parsed = Helpers.ParseQueryString(meta.ToQueryString());
			Assert.Equal("X&Y=Z", parsed["FileID"]);
			Assert.Equal("a b/c.txt", parsed["FilePath"]);
			Assert.Null(parsed["PatientID"]);
			Assert.Null(parsed["Tag"]);
			// The parsed date is converted to UTC before it is compared with the UTC Created
			// value.
			Assert.Equal(meta.Created, DateTime.Parse(parsed["Created"]).ToUniversalTime());
		}

		[Theory]
		[InlineData("..")]
		[InlineData("a%b")]
		[InlineData("")]
		public void ValidatorsRejectBadNames(string value)
		{
			Assert.ThrowsAny<ArgumentException>(() => Helpers.CheckRepositoryName(value, "repository"));
			Assert.ThrowsAny<ArgumentException>(() => Helpers.CheckFileName(value, "fileName"));
			// Prefixing "dir/" makes each bad value the last path segment; the empty value gives
			// "dir/".
			Assert.ThrowsAny<ArgumentException>(() => Helpers.CheckFileRelativePath("dir/" + value, "path"));
		}

		[Fact]
		public void ValidatorsAcceptPlainNamesAndRejectRootedOrEscapingPaths()
		{
			Helpers.CheckRepositoryName("eParafa", "repository");
			Helpers.CheckDirRelativePath("2020/01", "dir");
			Helpers.CheckFileRelativePath("2020/a.txt", "path");
			// A rooted path is rejected even though every segment is a plain name.
			Assert.ThrowsAny<ArgumentException>(() => Helpers.CheckFileRelativePath("/etc/passwd", "path"));
			Assert.ThrowsAny<ArgumentException>(() => Helpers.CheckDirRelativePath("../up", "dir"));
		}

		[Fact]
		public void ThumbnailIsScaledFromImage()
		{
			var png = new MemoryStream();
			using (var bmp = new Bitmap(80, 40))
				bmp.Save(png, ImageFormat.Png);
			png.Position = 0;
			// The 80×40 source with a size of 20 is expected to give 20×10, which keeps the 2:1
			// ratio.
			var thumb = Helpers.CreateThumbnail("SAMPLE", png, "png", 20);
			Assert.Equal(20, thumb.Width);
			Assert.Equal(10, thumb.Height);
			Assert.Equal(ThumbnailFormat.JPEG, thumb.Format);
			Assert.Equal(1, thumb.AlgorithmVersion);
			// Decoding Data checks that the bytes form a real image and not just matching
			// metadata.
			using (var img = Image.FromStream(new MemoryStream(thumb.Data)))
				Assert.Equal(20, img.Width);
		}
	}
}
