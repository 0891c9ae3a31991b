/*
 * Tests backups made through ComStarter against the shared server: full backups to a folder or a
 * zip, differential backups from a date, updates of an existing backup, and restores, including
 * damaged manifests. Each test gets its own ClientSession, so it has its own tenant and temp
 * folder, and every backup target lives in that folder so Dispose removes it. The constructor adds
 * three files, and the tests address them by position. Manifest and Ids read a backup's
 * manifest.xml and reduce it to sorted file IDs for comparison. Tests that depend on modification
 * times sleep more than a second between steps so that the times differ.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ERepository;
using ERepository.Backup;
using ERepository.Exceptions;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ERepositoryTests.Client
{
	/// <summary>
	/// Backup to a folder or a zip, update and restore, through ComStarter against the running server.
	/// </summary>
	[Collection("Server")]
	public class ClientBackupTests : IDisposable
	{
		private readonly ClientSession _s = new ClientSession();
		private ComStarter Com => _s.Com;
		private readonly IFileMetadata[] _files;

		public ClientBackupTests(ServerFixture fixture)
		{
			// _files[0] and _files[1] go to ClientSession.Repository ("Docs") and _files[2] goes
			// to "Other", so a backup of one repository sees only the first two.
			_files = new[] { _s.Add("a.txt", "alpha"), _s.Add("b.txt", "beta"), _s.Add("c.txt", "gamma", repository: "Other") };
		}

		public void Dispose() => _s.Dispose();

		private string Target(string name) => Path.Combine(_s.Dir, name);

		/// <summary>
		/// Disposes the stream it is given, so callers pass a freshly opened stream and don't close
		/// it themselves.
		/// </summary>
		private static BackupManifest Manifest(Stream stream)
		{
			var manifest = new BackupManifest();
			using (stream)
				manifest.GetXmlPersistor().LoadFromStream(stream, Encoding.UTF8);
			return manifest;
		}

		/// <summary>
		/// Both overloads sort the IDs so that equality ignores the order of the manifest or the
		/// array.
		/// </summary>
		private static string[] Ids(BackupManifest manifest) => manifest.FileMetadataList.Select(f => f.FileID).OrderBy(x => x).ToArray();

		private string[] Ids(params IFileMetadata[] files) => files.Select(f => f.FileID).OrderBy(x => x).ToArray();

		/// <summary>
		/// Each delete must return true, so deleting a file that is already gone fails the test.
		/// </summary>
		private void DeleteAll(params IFileMetadata[] files)
		{
			foreach (IFileMetadata f in files)
				Assert.True(Com.DeleteFile(f.Repository, f.FileID));
		}

		[Fact]
		public void CreateBackupToFolder()
		{
			string target = Target("bk"), log = Target("bk.log");

			// A null repository and OADate 0 as the start give a full backup of both repositories,
			// so the count is 3.
			Assert.Equal(3, Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, log, -1, false));

			Assert.Equal(Ids(_files), Ids(Manifest(File.OpenRead(Path.Combine(target, "manifest.xml")))));
			// In a folder backup each file lies under a subfolder named after its repository.
			Assert.Equal("gamma", File.ReadAllText(Path.Combine(target, "Other", _files[2].FilePath)));
			Assert.Contains("Backup was successfully created.", File.ReadAllText(log));
		}

		[Fact]
		public void CreateBackupToZip()
		{
			string target = Target("bk.zip");

			Assert.Equal(3, Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false));

			using (var zip = new ZipFile(target))
			{
				Assert.Equal(Ids(_files), Ids(Manifest(zip.GetInputStream(zip.GetEntry("manifest.xml")))));
				// Zip entry names join the repository and the FilePath with "/".
				using (var reader = new StreamReader(zip.GetInputStream(zip.GetEntry("Docs/" + _files[0].FilePath))))
					Assert.Equal("alpha", reader.ReadToEnd());
			}
			// A second backup to the same existing zip is expected to throw UserException.
			Assert.Throws<VALVIVEX.Tools.Exceptions.UserException>(() => Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false));
		}

		[Fact]
		public void CreateDifferentialBackupOfOneRepository()
		{
			// One second after the last setup file's modification, so none of the three counts
			// unless changed; the 1.5 s sleep puts the next update after this point.
			DateTime from = Com.LoadFileMetadata(_files[2].Repository, _files[2].FileID, 0).Modified.AddSeconds(1);
			System.Threading.Thread.Sleep(1500);
			IFileMetadata changed = _files[0];
			Com.UpdateFileContent(0, changed.Repository, changed.FileID, new MemoryComStream("alpha 2"), -1, false);
			// Added to "Other" while the backup covers only "Docs", so only the changed file is
			// counted.
			IFileMetadata added = _s.Add("d.txt", "delta", repository: "Other");
			string target = Target("diff");

			Assert.Equal(1, Com.CreateBackup(0, target, ClientSession.Repository, from, false, null, -1, false));

			BackupManifest manifest = Manifest(File.OpenRead(Path.Combine(target, "manifest.xml")));
			Assert.Equal(Ids(changed), Ids(manifest));
			Assert.Equal(ClientSession.Repository, manifest.Repository);
			Assert.Equal(from, manifest.DiffFrom.Value, TimeSpan.FromSeconds(1));
		}

		[Theory]
		[InlineData("bk")]
		[InlineData("bk.zip")]
		public void UpdateBackupCopiesNewAndChangedFilesOnly(string name)
		{
			string target = Target(name);
			Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false);
			// The sleep of more than a second lets the following changes register as newer than
			// the backup.
			System.Threading.Thread.Sleep(1100);
			Com.UpdateFileContent(0, _files[1].Repository, _files[1].FileID, new MemoryComStream("beta 2"), -1, false);
			IFileMetadata added = _s.Add("d.txt", "delta");

			// Two files: the changed b and the added d. The immediate second update finds nothing
			// new and returns 0.
			Assert.Equal(2, Com.UpdateBackup(0, target, null, false, Target("update.log"), -1, false));
			Assert.Equal(0, Com.UpdateBackup(0, target, null, false, null, -1, false));

			DeleteAll(_files.Concat(new[] { added }).ToArray());
			// All four files are deleted first, so the restored content shows that the updated
			// backup holds the new versions.
			Assert.Equal(4, Com.RestoreFromBackup(0, target, null, null, -1, false));
			Assert.Equal("beta 2", _s.Read(_files[1]));
			Assert.Equal("delta", _s.Read(added));
			Assert.Contains("Existing backup was successfully updated.", File.ReadAllText(Target("update.log")));
		}

		[Fact]
		public void UpdateBackupCreatesAFullOneWhenTheTargetIsMissing()
		{
			string target = Target("none");

			Assert.Throws<VALVIVEX.Tools.Exceptions.UserException>(() => Com.UpdateBackup(0, target, null, false, null, -1, false));
			// The fourth argument false makes a missing target an error; true makes the update
			// create a full backup of all three files instead.
			Assert.Equal(3, Com.UpdateBackup(0, target, null, true, null, -1, false));
			Assert.Equal(Ids(_files), Ids(Manifest(File.OpenRead(Path.Combine(target, "manifest.xml")))));
		}

		[Theory]
		[InlineData("bk")]
		[InlineData("bk.zip")]
		public void RestoreBringsBackDeletedFiles(string name)
		{
			string target = Target(name), log = Target("restore.log");
			Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false);
			DeleteAll(_files[0], _files[2]);

			Assert.Equal(2, Com.RestoreFromBackup(0, target, null, log, -1, false));

			Assert.Equal("alpha", _s.Read(_files[0]));
			Assert.Equal("gamma", _s.Read(_files[2]));
			IFileMetadata restored = Com.LoadFileMetadata(_files[0].Repository, _files[0].FileID, 0);
			Assert.Equal(_files[0].FilePath, restored.FilePath);
			Assert.Equal(_files[0].Sha256, restored.Sha256);
			Assert.Contains("Restored successfully!", File.ReadAllText(log));

			// a backup of all repositories, in a folder whose name holds braces, restored for one repository
			string braced = Target("{0}" + name);
			Assert.Equal(3, Com.CreateBackup(0, braced, null, DateTime.FromOADate(0), false, null, -1, false));
			DeleteAll(_files[0], _files[2]);
			// Restoring only "Docs" from a backup of both repositories brings back one file, while
			// c stays deleted.
			Assert.Equal(1, Com.RestoreFromBackup(0, braced, ClientSession.Repository, null, -1, false));
			Assert.Equal("alpha", _s.Read(_files[0]));
			Assert.Null(_s.Read(_files[2]));
		}

		[Fact]
		public void RestoreFromABackupWhoseFileListIsEmpty()
		{
			string target = Target("bk"), manifestPath = Path.Combine(target, "manifest.xml");
			Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false);
			XDocument manifest = XDocument.Load(manifestPath);
			// Removing every FileMetadata element leaves a manifest that lists no files.
			manifest.Descendants("FileMetadata").Remove();
			manifest.Save(manifestPath);

			// Runs on a task with a 60 s wait, so a restore that never returns fails the test
			// instead of hanging the run.
			var restore = System.Threading.Tasks.Task.Run(() => Com.RestoreFromBackup(0, target, null, null, -1, false));
			Assert.True(restore.Wait(TimeSpan.FromSeconds(60)), "The restore did not finish.");
			Assert.Equal(0, restore.Result);
		}

		[Fact]
		public void RestoreOfAFileWithoutContentInTheBackup()
		{
			string target = Target("bk"), manifestPath = Path.Combine(target, "manifest.xml");
			Com.CreateBackup(0, target, null, DateTime.FromOADate(0), false, null, -1, false);
			DeleteAll(_files);
			// a's content is gone from the backup and its entry says it has none; b's content is
			// gone while its entry still has a length
			XDocument manifest = XDocument.Load(manifestPath);
			XElement entry = manifest.Descendants("FileMetadata").Single(e => (string)e.Element("FileID") == _files[0].FileID);
			entry.Element("Length").Value = "-1";
			entry.Element("FilePath").Value = "{0}" + _files[0].FilePath;
			manifest.Save(manifestPath);
			File.Delete(Path.Combine(target, "Docs", _files[0].FilePath));
			File.Delete(Path.Combine(target, "Docs", _files[1].FilePath));

			// One aggregated failure is expected, for b only. a is restored as metadata without
			// content, and c is restored normally.
			var ex = Assert.Throws<UserAggregateException>(() => Com.RestoreFromBackup(0, target, null, null, -1, false));

			Assert.Contains(_files[1].FileID, Assert.Single(ex.InnerExceptions).Message);
			IFileMetadata metadataOnly = Com.LoadFileMetadata(_files[0].Repository, _files[0].FileID, 0);
			Assert.Equal("-1", metadataOnly.Length);
			Assert.Null(_s.Read(_files[0]));
			Assert.Null(Com.LoadFileMetadata(_files[1].Repository, _files[1].FileID, 0));
			Assert.Equal("gamma", _s.Read(_files[2]));
		}
	}
}
