/*
 * Tests the client library's single-file jobs through ComStarter against the running server:
 * adding from files and streams, loading to streams and local files, updating content and
 * metadata, listing with filters, paging and sorting, thumbnails, deleting, and the last-error
 * state after failures. Each test uses its own ClientSession, whose Add puts files into "Docs"
 * with patient P1 unless told otherwise. ClientSession.Connect builds separate clients with a
 * wrong password or another user to check error codes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ERepository;
using ERepository.ErrorHandling;
using VALVIVEX.Tools.ComTypes;
using Xunit;

namespace ERepositoryTests.Client
{
	/// <summary>
	/// The client library's file jobs through ComStarter against the running server (SAMPLE tenant).
	/// </summary>
	[Collection("Server")]
	public class ClientFileJobsTests : IDisposable
	{
		private readonly ClientSession _s = new ClientSession();
		private ComStarter Com => _s.Com;

		public ClientFileJobsTests(ServerFixture fixture)
		{
		}

		public void Dispose() => _s.Dispose();

		[Fact]
		public void InitAndTest()
		{
			// The reply echoes the sent text, the authenticated user and the tenant URL given at
			// Init.
			string reply = Com.Test("hello");
			Assert.Contains("You send text 'hello'", reply);
			Assert.Contains("Your identity is '" + ServerFixture.User + "'", reply);
			Assert.Contains(_s.AisUrl, reply);
		}

		[Fact]
		public void AddFileFromLocalFile()
		{
			IFileMetadata file = _s.Add("report.txt", "hello server");

			Assert.Equal(ClientSession.Repository, file.Repository);
			Assert.EndsWith("/report.txt", file.FilePath);
			// Length is a string of the byte count: "hello server" is 12 UTF-8 bytes.
			Assert.Equal("12", file.Length);
			Assert.Equal("P1", file.PatientID);
			Assert.Equal(ServerFixture.User, file.Creator);
			Assert.Equal(Sha256("hello server"), file.Sha256);
			Assert.Equal("hello server", _s.Read(file));
		}

		[Fact]
		public void ImageThumbnails()
		{
			// A 200×100 image, a 2:1 ratio, so the scaled thumbnail shows whether the ratio is
			// kept.
			string png = Path.Combine(_s.Dir, "red.png");
			using (var bmp = new Bitmap(200, 100))
			{
				using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
				bmp.Save(png, ImageFormat.Png);
			}
			IFileNewMetadata md = Com.CreateEmptyMetadata();
			md.FileExtension = "png";

			// A thumbnail size of 64 scales the longer side to 64, giving 64×32.
			IFileMetadata added = Com.AddFileFromLocalFile(0, ClientSession.Repository, md, png, 64, -1, false);
			Assert.Equal(64, added.Thumbnail.Width);
			Assert.Equal(32, added.Thumbnail.Height);
			var saved = new MemoryComStream();
			added.Thumbnail.SaveDataToStream(saved);
			using (var thumb = new Bitmap(new MemoryStream(saved.Bytes)))
				AssertRed(thumb.GetPixel(32, 16));

			IFileMetadata loaded = Com.LoadFileMetadata(added.Repository, added.FileID, 64);
			// An 80×80 PNG with a white background and a 2 px black frame. The 2:1 image spans the
			// width but not the height, so (0,40) lies on the frame and (40,10) on the background
			// above the image.
			IStream framed = loaded.GetThumbnailImageStream(80, 80, Color.White.ToArgb(), 2, Color.Black.ToArgb(), ThumbnailFormat.PNG);
			using (var image = new Bitmap(new DataStreamFromComStream(framed)))
			{
				Assert.Equal(80, image.Width);
				AssertRed(image.GetPixel(40, 40));
				Assert.Equal(Color.Black.ToArgb(), image.GetPixel(0, 40).ToArgb());
				Assert.Equal(Color.White.ToArgb(), image.GetPixel(40, 10).ToArgb());
			}
		}

		/// <summary>
		/// Loose bounds accept the colour shifts that scaling and encoding cause.
		/// </summary>
		private static void AssertRed(Color c) => Assert.True(c.R > 200 && c.G < 60 && c.B < 60, c.ToString());

		[Fact]
		public void AddFileFromStreamAndLoadToStream()
		{
			IFileNewMetadata md = Com.CreateEmptyMetadata();
			md.FileExtension = "bin";
			IFileMetadata file = Com.AddFile(0, ClientSession.Repository, md, new MemoryComStream("from a stream"), 0, -1, false);

			var target = new MemoryComStream();
			Assert.True(Com.LoadFileContent(0, file.Repository, file.FileID, target, -1, false));
			Assert.Equal("from a stream", target.Text);
		}

		[Fact]
		public void LoadFileContentToLocalFile()
		{
			IFileMetadata file = _s.Add("a.txt", "to a local file");
			string target = Path.Combine(_s.Dir, "out", "a.txt");

			// The target's "out" folder doesn't exist beforehand, and the load is still expected
			// to succeed.
			Assert.True(Com.LoadFileContentToLocalFile(0, file.Repository, file.FileID, target, -1, false));
			Assert.Equal("to a local file", File.ReadAllText(target));
		}

		[Fact]
		public void LoadFileContentToLocalFileNonVisual()
		{
			IFileMetadata file = _s.Add("a.txt", "non-visually");
			string target = Path.Combine(_s.Dir, "nv.txt");

			Assert.True(Com.LoadFileContentToLocalFileNonVisual(file.Repository, file.FileID, target));
			Assert.Equal("non-visually", File.ReadAllText(target));
			// An unknown file ID gives false rather than an exception.
			Assert.False(Com.LoadFileContentToLocalFileNonVisual(file.Repository, Guid.NewGuid().ToString(), target));
		}

		[Fact]
		public void UpdateFileContentFromStream()
		{
			IFileMetadata file = _s.Add("a.txt", "old");

			Com.UpdateFileContent(0, file.Repository, file.FileID, new MemoryComStream("new content"), -1, false);

			Assert.Equal("new content", _s.Read(file));
			// "new content" is 11 bytes, so the stored Length follows the new content.
			Assert.Equal("11", Com.LoadFileMetadata(file.Repository, file.FileID, 0).Length);
		}

		[Fact]
		public void UpdateFileContentFromLocalFile()
		{
			IFileMetadata file = _s.Add("a.txt", "old");

			Com.UpdateFileContentFromLocalFile(0, file.Repository, file.FileID, _s.WriteFile("b.txt", "from a file"), -1, false);

			Assert.Equal("from a file", _s.Read(file));
		}

		[Fact]
		public void UpdateFileMetadata()
		{
			IFileMetadata file = _s.Add("a.txt", "content");
			file.PatientID = "P2";
			file.Tag = "tagged";
			file.FileDate = new DateTime(2021, 5, 6);

			Com.UpdateFileMetadata(file);

			IFileMetadata loaded = Com.LoadFileMetadata(file.Repository, file.FileID, 0);
			Assert.Equal("P2", loaded.PatientID);
			Assert.Equal("tagged", loaded.Tag);
			// Only the date part is compared, so a time or time-zone offset added on storage
			// doesn't matter.
			Assert.Equal(new DateTime(2021, 5, 6), loaded.FileDate.Date);
			Assert.Equal("content", _s.Read(file));
		}

		[Fact]
		public void UpdateFileMetadataAndContent()
		{
			IFileMetadata file = _s.Add("a.txt", "old");
			file.Tag = "both";

			Com.UpdateFile(0, file.Repository, file.FileID, file, new MemoryComStream("new"), -1, false);
			Assert.Equal("both", Com.LoadFileMetadata(file.Repository, file.FileID, 0).Tag);
			Assert.Equal("new", _s.Read(file));

			// without content only the metadata change
			file.Tag = "metadata only";
			Com.UpdateFile(0, file.Repository, file.FileID, file, null, -1, false);
			Assert.Equal("metadata only", Com.LoadFileMetadata(file.Repository, file.FileID, 0).Tag);

			file.Tag = "from a local file";
			Com.UpdateFileFromLocalFile(0, file.Repository, file.FileID, file, _s.WriteFile("c.txt", "newest"), -1, false);
			Assert.Equal("from a local file", Com.LoadFileMetadata(file.Repository, file.FileID, 0).Tag);
			Assert.Equal("newest", _s.Read(file));
		}

		[Fact]
		public void LoadFileMetadata()
		{
			IFileMetadata file = _s.Add("a.txt", "abc", patientID: "P7");

			IFileMetadata loaded = Com.LoadFileMetadata(file.Repository, file.FileID, 0);

			Assert.Equal(file.FilePath, loaded.FilePath);
			Assert.Equal("P7", loaded.PatientID);
			Assert.Equal("3", loaded.Length);
			// An unknown file ID gives null metadata.
			Assert.Null(Com.LoadFileMetadata(file.Repository, Guid.NewGuid().ToString(), 0));
		}

		[Fact]
		public void ListFileMetadata()
		{
			IFileMetadata a = _s.Add("a.txt", "a", patientID: "P1");
			_s.Add("b.txt", "b", patientID: "P2");
			IFileMetadata c = _s.Add("c.txt", "c", repository: "Other", patientID: "P1");
			IMetadataFilter filter = Com.CreateEmptyMetadataFilter();
			filter.PatientID = "P1";

			IFileMetadataList list = Com.ListFileMetadata(filter, 0);

			// The patient filter applies across repositories, so a ("Docs") and c ("Other") match
			// and b (P2) doesn't. The IDs are sorted because list order isn't fixed.
			Assert.Equal(new[] { a.FileID, c.FileID }.OrderBy(x => x), Enumerable.Range(0, list.Count).Select(i => list.GetItem(i).FileID).OrderBy(x => x));
			Assert.Equal(2, list.TotalCount);
		}

		[Fact]
		public void ListFileMetadataPaged()
		{
			foreach (string name in new[] { "b.txt", "c.txt", "a.txt" })
				_s.Add(name, name);
			var sort = new Sort();
			sort.FillFromString("[FilePath] DESC");

			// Sorted by FilePath descending (c, b, a), the arguments 1, 1 return one item, the
			// second one, b, while TotalCount still counts all 3.
			IFileMetadataList page = Com.ListFileMetadataPaged(Com.CreateEmptyMetadataFilter(), sort, 1, 1, 0);

			Assert.Equal(3, page.TotalCount);
			Assert.Equal(1, page.Count);
			Assert.EndsWith("/b.txt", page.GetItem(0).FilePath);
			// A bare column name is read as ascending and written back in brackets.
			sort.FillFromString("ItemDesc");
			Assert.Equal("[ItemDesc] ASC", sort.ToString());
		}

		[Fact]
		public void DeleteFile()
		{
			IFileMetadata file = _s.Add("a.txt", "to delete");

			Assert.True(Com.DeleteFile(file.Repository, file.FileID));

			Assert.Null(Com.LoadFileMetadata(file.Repository, file.FileID, 0));
			// After deletion, loading the content returns false, and a second delete returns false
			// instead of throwing.
			Assert.False(Com.LoadFileContent(0, file.Repository, file.FileID, new MemoryComStream(), -1, false));
			Assert.False(Com.DeleteFile(file.Repository, file.FileID));
		}

		[Fact]
		public void LastErrorAfterAnUnknownFile()
		{
			IFileMetadata file = _s.Add("a.txt", "x");
			Com.DeleteFile(file.Repository, file.FileID);

			var rest = Assert.Throws<UserERepositoryException>(() => Com.UpdateFileContent(0, file.Repository, file.FileID, new MemoryComStream("y"), -1, false));
			// The thrown exception itself is kept as the last exception. The later successful Test
			// call resets it to null and the code to S_OK.
			Assert.Same(rest, Com.GetLastException());
			Assert.Equal(ErrorCodes.FileNotFound, Com.GetLastErrorCode());

			Assert.Throws<UserERepositoryException>(() => Com.UpdateFileMetadata(file));
			Assert.Equal(ErrorCodes.FileNotFound, Com.GetLastErrorCode());

			Com.Test("ok");
			Assert.Null(Com.GetLastException());
			Assert.Equal(ErrorCodes.S_OK, Com.GetLastErrorCode());
		}

		[Fact]
		public void LastErrorAfterAWrongPassword()
		{
			// Connect succeeds with the wrong password; the failure first shows on a call to the
			// server.
			ComStarter com = ClientSession.Connect(_s.AisUrl, ServerFixture.User, "wrong");

			Assert.Throws<UserERepositoryException>(() => com.Test("hello"));
			Assert.Equal(ErrorCodes.AuthenticationFailed, com.GetLastErrorCode());

			Assert.Throws<UserERepositoryException>(() => com.LoadFileContentToLocalFile(0, ClientSession.Repository, "x", Path.Combine(_s.Dir, "x"), -1, false));
			Assert.Equal(ErrorCodes.AuthenticationFailed, com.GetLastErrorCode());
		}

		[Fact]
		public void UserWithoutRolesIsDeniedAccess()
		{
			// Signs in as "guest" with the fixture's password; adding a file must fail with
			// AccessDenied.
			ComStarter com = ClientSession.Connect(_s.AisUrl, "guest");
			IFileNewMetadata md = com.CreateEmptyMetadata();
			md.FileExtension = "txt";

			Assert.Throws<UserERepositoryException>(() => com.AddFile(0, ClientSession.Repository, md, new MemoryComStream("x"), 0, -1, false));
			Assert.Equal(ErrorCodes.AccessDenied, com.GetLastErrorCode());
		}

		private static string Sha256(string text)
		{
			// BitConverter gives uppercase hex pairs joined by dashes, and removing the dashes
			// gives the form compared with file.Sha256.
			using (var sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
		}
	}
}
