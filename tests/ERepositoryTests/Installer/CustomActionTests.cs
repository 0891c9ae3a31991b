/*
 * Runs the soltera custom actions directly on files under the per-test folder from TempFolderTest.
 * CustomActionData goes in through CustomActionRun, which also collects the properties and log the
 * action leaves behind. Folder actions take "path|flag" fields. The safe-delete actions are used
 * in pairs: after CA_DelDirSafe the folder is expected under path_backup.tmp, and then either
 * CA_DelSafeRollback puts it back or CA_DelSafeCommit removes it. Tests that need an independent
 * second run use a fresh CustomActionRun.
 */
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using valneDor;
using Xunit;

namespace ERepositoryTests.Installer
{
	/// <summary>
	/// The custom actions on folders and files, each run as the installer runs it.
	/// </summary>
	public class CustomActionTests : TempFolderTest
	{
		private readonly CustomActionRun _msi = new CustomActionRun();

		[Fact]
		public void DelDirSafeThenRollbackBringsTheFolderBack()
		{
			string app = Path.Combine(Dir, "app");
			// The read-only file checks that the safe delete and the rollback both cope with
			// read-only attributes.
			File.SetAttributes(Make("app/sub/a.txt", "old"), FileAttributes.ReadOnly);

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DelDirSafe, app + "|true"));
			Assert.False(Directory.Exists(app));
			Make("app/new.txt");
			// new.txt is created where the folder was, to show that rollback replaces whatever is
			// there with the backup instead of merging into it.
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DelSafeRollback, app));

			Assert.Equal("old", File.ReadAllText(Path.Combine(app, "sub/a.txt")));
			Assert.False(File.Exists(Path.Combine(app, "new.txt")));
			Assert.False(Directory.Exists(app + "_backup.tmp"));
		}

		[Fact]
		public void DelDirSafeThenCommitRemovesTheBackup()
		{
			string app = Path.Combine(Dir, "app");
			Make("app/sub/a.txt");
			// A stale backup left from an earlier run must be replaced by the new backup, not
			// merged with it.
			Make("app_backup.tmp/stale.txt");

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DelDirSafe, app + "|true"));
			Assert.True(File.Exists(Path.Combine(app + "_backup.tmp", "sub/a.txt")));
			Assert.False(File.Exists(Path.Combine(app + "_backup.tmp", "stale.txt")));
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DelSafeCommit, app + "|true"));

			Assert.False(Directory.Exists(app));
			Assert.False(Directory.Exists(app + "_backup.tmp"));
		}

		[Fact]
		public void DeleteDirectoryRecursiveAndNot()
		{
			Make("tree/sub/a.txt");
			Directory.CreateDirectory(Path.Combine(Dir, "empty"));

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DeleteDirectory, Path.Combine(Dir, "tree") + "|true"));
			// With "false" the delete is not recursive, which succeeds here only because the
			// folder is empty.
			Assert.Equal(ActionResult.Success, new CustomActionRun().Run(soltera.CA_DeleteDirectory, Path.Combine(Dir, "empty") + "|false"));

			Assert.Empty(Directory.GetFileSystemEntries(Dir));
		}

		[Fact]
		public void IsPostgresDbClusterSetsOneWhenDataPgsqlExistsElseEmpty()
		{
			// The action combines a backslash path, which resolves on this platform only when Mono
			// maps backslashes, so the test refuses to run without MONO_IOMAP=all.
			Assert.True(Environment.GetEnvironmentVariable("MONO_IOMAP") == "all", "run the tests with MONO_IOMAP=all (the action combines @\"data\\pgsql\")");
			Directory.CreateDirectory(Path.Combine(Dir, "srv/data/pgsql"));

			// TARGETDIR is given with a trailing separator, and the action looks for data/pgsql
			// under it.
			_msi.Properties["TARGETDIR"] = Path.Combine(Dir, "srv") + "/";
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_ISPOSTGRESDBCLUSTER));
			Assert.Equal("1", _msi.Properties["ISPOSTGRESDBCLUSTER"]);

			// Same run object: the "1" set above must be gone from the dictionary once TARGETDIR
			// has no data/pgsql folder.
			_msi.Properties["TARGETDIR"] = Dir + "/";
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_ISPOSTGRESDBCLUSTER));
			Assert.False(_msi.Properties.ContainsKey("ISPOSTGRESDBCLUSTER"));
		}

		[Fact]
		public void SetBinPathPostgreTurnsBackslashesToSlashes()
		{
			_msi.Properties["BINPATHPOSTGRE"] = @"C:\srv\bin\pgsql\bin";

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_SetBinPathPostgre));

			Assert.Equal("C:/srv/bin/pgsql/bin", _msi.Properties["BINPATHPOSTGRE"]);
		}

		[Fact]
		public void Commentipv6CommentsTheIpv6Lines()
		{
			// Only the ::1 line may be commented out; the local and IPv4 lines must stay
			// unchanged.
			string hba = Make("pg_hba.conf", "local all all trust\nhost all all 127.0.0.1/32 trust\nhost all all ::1/128 trust\n");

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_Commentipv6, hba));

			Assert.Equal(new[] { "local all all trust", "host all all 127.0.0.1/32 trust", "#host all all ::1/128 trust" }, File.ReadAllLines(hba));
			// No "part" file may be left beside pg_hba.conf after the rewrite.
			Assert.False(File.Exists(hba + "part"));
		}

		[Fact]
		public void DeleteFilesDeletesTheListedFiles()
		{
			string a = Make("a.txt"), b = Make("b.txt"), keep = Make("keep.txt");
			// The list holds a read-only file and a path that does not exist. Both must be handled
			// so that only keep.txt remains.
			File.SetAttributes(b, FileAttributes.ReadOnly);

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.DeleteFiles, a + "|" + b + "|" + Path.Combine(Dir, "missing.txt")));

			Assert.Equal(new[] { keep }, Directory.GetFiles(Dir));
		}

		[Theory]
		[InlineData("CA_POSTGRESSTOP", "")]
		[InlineData("CA_POSTGRESSTOP", "bin")]
		[InlineData("CA_DelDirSafe", "app")]
		[InlineData("CA_DelSafeRollback", "")]
		[InlineData("CA_DeleteDirectory", "app")]
		[InlineData("CA_POSTCONFSQL", "postgresql.conf")]
		[InlineData("CA_Commentipv6", "")]
		[InlineData("DeleteFiles", "")]
		public void MissingFieldsFail(string action, string customActionData)
		{
			Make("app/a.txt");
			// The action is looked up by name and bound to the installer's entry signature, so one
			// theory covers every action.
			var run = (Func<Session, ActionResult>)Delegate.CreateDelegate(typeof(Func<Session, ActionResult>), typeof(soltera).GetMethod(action));

			// An empty data string is passed as it is; otherwise the named path under Dir is
			// passed. Every case lacks a needed field, must fail, and must leave app/a.txt in
			// place.
			Assert.Equal(ActionResult.Failure, _msi.Run(run, customActionData.Length == 0 ? "" : Path.Combine(Dir, customActionData)));
			Assert.True(File.Exists(Path.Combine(Dir, "app/a.txt")));
		}

		[Fact]
		public void PostConfSqlEmptyPortMeans12379()
		{
			// The conf sits in databaze/data/pgsql. cgmserver.conf is expected beside it, and the
			// log folder two levels up at databaze/logs.
			string conf = Make("databaze/data/pgsql/postgresql.conf", "port = 5432\n");

			// The trailing "|" gives an empty port field, which must fall back to 12379.
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_POSTCONFSQL, conf + "|"));

			Assert.Contains("port='12379'", File.ReadAllLines(Path.Combine(Dir, "databaze/data/pgsql/cgmserver.conf")));
			Assert.Contains("log_directory='" + Path.Combine(Dir, "databaze/logs") + "'", File.ReadAllLines(Path.Combine(Dir, "databaze/data/pgsql/cgmserver.conf")));
			// The original port line stays; only the include line is appended.
			Assert.Equal(new[] { "port = 5432", "include 'cgmserver.conf'" }, File.ReadAllLines(conf));
		}

		[Fact]
		public void CommitWithoutSecondFieldDeletesTheBackupYetFails()
		{
			Make("app_backup.tmp/a.txt");

			// Without the second field the action reports failure, yet the backup folder must
			// already be removed.
			Assert.Equal(ActionResult.Failure, _msi.Run(soltera.CA_DelSafeCommit, Path.Combine(Dir, "app")));

			Assert.False(Directory.Exists(Path.Combine(Dir, "app_backup.tmp")));
		}

		[Fact]
		public void ArgumentsAreTheFirstKeyOnly()
		{
			Make("one/a.txt");
			Make("two/a.txt");

			// a second entry after ';' is not read; "name=value" puts the fields into the value, which is not read
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_DeleteDirectory, Path.Combine(Dir, "one") + "|true;" + Path.Combine(Dir, "two") + "|true"));
			// With "DIR=" in front, the fields sit in a value the action does not read, so it
			// fails and "two" stays.
			Assert.Equal(ActionResult.Failure, new CustomActionRun().Run(soltera.CA_DeleteDirectory, "DIR=" + Path.Combine(Dir, "two") + "|true"));

			Assert.Equal(new[] { Path.Combine(Dir, "two") }, Directory.GetDirectories(Dir));
		}

		[Fact]
		public void FailedDeleteAsksJettyToStopAndWaitsSeconds()
		{
			Make("tree/a.txt");
			// The listener answers "Stopped" on the port the action uses, and records what the
			// action sends when the non-recursive delete of a non-empty folder fails.
			using (var jetty = new JettyListener(SafeFilesystemOperationsJettyPort, "Stopped"))
			{
				Assert.Equal(ActionResult.Failure, _msi.Run(soltera.CA_DeleteDirectory, Path.Combine(Dir, "tree") + "|false"));

				// The key line and then "stop", each ending in CRLF.
				Assert.Equal("JETTY_STOP_KEY_PLACEHOLDER\r\nstop\r\n", jetty.Received());
			}
			// The log must show both the wait and the result of the stop request.
			Assert.Contains("Waiting 10sec for jetty to stop", _msi.Log.ToString());
			Assert.Contains("StopJetty done|", _msi.Log.ToString());
			Assert.True(File.Exists(Path.Combine(Dir, "tree/a.txt")));
		}

		/// <summary>
		/// Port the action under test is expected to contact for the stop request.
		/// </summary>
		private const int SafeFilesystemOperationsJettyPort = 12384;
	}
}
