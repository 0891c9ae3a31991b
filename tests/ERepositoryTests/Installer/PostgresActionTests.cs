/*
 * Runs the PostgreSQL custom actions against a real cluster from PostgresCluster, which xunit
 * creates once for the class and disposes after it. The constructor writes the pg_ctl wrapper and
 * runs initdb. Start launches postgres with its socket in the cluster folder plus any extra
 * options. Dispose stops the server in immediate mode if postmaster.pid remains, then deletes the
 * folder. The actions are pointed at PgBin, where the wrapper script forwards to this machine's
 * pg_ctl.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using valneDor;
using Xunit;

namespace ERepositoryTests.Installer
{
	/// <summary>
	/// A throwaway PostgreSQL 15 cluster laid out as the installer lays it (ROOT/data/pgsql), owned
	/// by the postgres user when the tests run as root (pg_ctl refuses root), on loopback port 54341.
	/// ROOT/pgbin/pg_ctl.exe runs this machine's pg_ctl as the cluster's owner.
	/// </summary>
	public sealed class PostgresCluster : IDisposable
	{
		public const int Port = 54341;
		private const string Bin = "/usr/lib/postgresql/15/bin/";
		/// <summary>
		/// Root is decided by user name; as root, every postgres program is run through runuser as
		/// postgres.
		/// </summary>
		private static readonly bool Root = Environment.UserName == "root";

		public readonly string Folder = Path.Combine(Path.GetTempPath(), "valnedor-pg-" + Guid.NewGuid().ToString("N"));
		public string DataDir => Path.Combine(Folder, "data/pgsql");
		public string PgBin => Path.Combine(Folder, "pgbin");

		public PostgresCluster()
		{
			Directory.CreateDirectory(Path.Combine(Folder, "data"));
			Directory.CreateDirectory(PgBin);
			// exec makes pg_ctl replace the shell, so its exit code and all arguments pass through
			// unchanged.
			File.WriteAllText(Path.Combine(PgBin, "pg_ctl.exe"), "#!/bin/sh\nexec " + (Root ? "runuser -u postgres -- " : "") + Bin + "pg_ctl \"$@\"\n");
			Exec("chmod", "+x " + Path.Combine(PgBin, "pg_ctl.exe"));
			// The chown runs after the script is written, so postgres owns both the wrapper and
			// the data folder.
			if (Root) Exec("chown", "-R postgres:postgres " + Folder);
			// Trust authentication means no password is needed, and --no-sync skips flushing the
			// new cluster to disk.
			AsOwner("initdb", "--no-sync -A trust -U postgres -D " + DataDir);
		}

		/// <summary>
		/// Starts the server on the data folder; extra options go to postgres.
		/// </summary>
		public void Start(string options = "") => AsOwner("pg_ctl", "start -w -t 60 -l " + Path.Combine(Folder, "start.log") + " -D " + DataDir + " -o \"-k " + Folder + " " + options + "\"");

		public string[] Postmaster => File.ReadAllLines(Path.Combine(DataDir, "postmaster.pid"));

		public void Dispose()
		{
			// Immediate mode stops the server without waiting for clients to finish.
			if (File.Exists(Path.Combine(DataDir, "postmaster.pid"))) AsOwner("pg_ctl", "stop -m immediate -D " + DataDir);
			Directory.Delete(Folder, true);
		}

		private static void AsOwner(string program, string arguments) => Exec(Root ? "runuser" : Bin + program, (Root ? "-u postgres -- " + Bin + program + " " : "") + arguments);

		private static void Exec(string program, string arguments)
		{
			using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				// Output from both streams is kept so that a non-zero exit throws with it in the
				// message.
				string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0) throw new InvalidOperationException(program + " " + arguments + ": " + output);
			}
		}
	}

	public class PostgresActionTests : IClassFixture<PostgresCluster>
	{
		private readonly PostgresCluster _pg;
		private readonly CustomActionRun _msi = new CustomActionRun();

		public PostgresActionTests(PostgresCluster pg)
		{
			_pg = pg;
		}

		[Fact]
		public void PostgresStopStopsTheRunningClusterAndNothingToStopSucceeds()
		{
			// Port and loopback address are given on the command line, so the stop action has a
			// running cluster to find.
			_pg.Start("-p " + PostgresCluster.Port + " -c listen_addresses=127.0.0.1");

			// The fields are PgBin|DataDir.
			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_POSTGRESSTOP, _pg.PgBin + "|" + _pg.DataDir));
			Assert.False(File.Exists(Path.Combine(_pg.DataDir, "postmaster.pid")));
			Assert.Contains("postgres is stopped", _msi.Log.ToString());

			// A second stop, with no server running, must still succeed.
			Assert.Equal(ActionResult.Success, new CustomActionRun().Run(soltera.CA_POSTGRESSTOP, _pg.PgBin + "|" + _pg.DataDir));
		}

		[Fact]
		public void PostConfSqlIncludesCgmserverConfOnceAndPostgresTakesIt()
		{
			string conf = Path.Combine(_pg.DataDir, "postgresql.conf");

			Assert.Equal(ActionResult.Success, _msi.Run(soltera.CA_POSTCONFSQL, conf + "|" + PostgresCluster.Port));
			// A second run checks that the include line is not added again.
			Assert.Equal(ActionResult.Success, new CustomActionRun().Run(soltera.CA_POSTCONFSQL, conf + "|" + PostgresCluster.Port));
			Assert.Single(File.ReadAllLines(conf), line => line == "include 'cgmserver.conf'");
			Assert.Contains("port='" + PostgresCluster.Port + "'", File.ReadAllLines(Path.Combine(_pg.DataDir, "cgmserver.conf")));

			// Start passes no port here, so the port and address in postmaster.pid can only come
			// from cgmserver.conf.
			_pg.Start();
			try
			{
				Assert.Equal(PostgresCluster.Port.ToString(), _pg.Postmaster[3]);
				Assert.Equal("127.0.0.1", _pg.Postmaster[5]);
				// The log folder is derived from the data folder two levels up, giving
				// Folder/logs.
				Assert.NotEmpty(Directory.GetFiles(Path.Combine(_pg.Folder, "logs"), "postgresql-*.log"));
			}
			finally
			{
				// Stopping in finally leaves the cluster down for the other test even if an
				// assertion failed.
				Assert.Equal(ActionResult.Success, new CustomActionRun().Run(soltera.CA_POSTGRESSTOP, _pg.PgBin + "|" + _pg.DataDir));
			}
		}
	}
}
