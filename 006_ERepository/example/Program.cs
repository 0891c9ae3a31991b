/*
 * Runs an end-to-end pass against a live server. It initializes the client from the command-line
 * arguments, adds the local file, then lists, pages, loads and downloads it, changes and
 * re-uploads it, edits its metadata and deletes it. With an eighth argument it also makes folder
 * and zip backups before the delete, updates them, restores the deleted file from the zip and
 * deletes it again. Each step prints its result; any exception ends the run with exit code 1 and
 * the client's last error code.
 */
using System;
using System.IO;
using ERepository;

namespace ERepositoryExample
{
	/// <summary>
	/// Uses the client library as a COM client would: creates ComStarter, initializes it and runs
	/// the file jobs against a running server, printing what comes back.
	/// With a backup folder it also backs the repository up to a folder and to a zip there, updates
	/// both backups and restores the deleted file from the zip.
	/// Usage: ERepositoryExample.exe server aisType aisUrl user password repository localFile [backupFolder]
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// Exit code 2 means a wrong argument count: seven arguments without backups, eight
			// with them.
			if (args.Length != 7 && args.Length != 8)
			{
				Console.Error.WriteLine("Usage: ERepositoryExample.exe <server> <aisType> <aisUrl> <user> <password> <repository> <localFile> [<backupFolder>]");
				return 2;
			}
			string repository = args[5];
			// Resolved to an absolute path against the current directory before it is handed to
			// the client.
			string localFile = Path.GetFullPath(args[6]);

			// Created before the try so the catch can still ask it for its last error code.
			var com = new ComStarter();
			try
			{
				IInitParams pars = com.CreateEmptyInitParams();
				pars.ServerName = args[0];
				pars.AisType = args[1];
				pars.AisUrl = args[2];
				pars.Username = args[3];
				pars.SetPassword(args[4]);
				com.Init(pars);

				Console.WriteLine("Test: " + com.Test("hello"));

				IFileNewMetadata newMetadata = com.CreateEmptyMetadata();
				// For a local file report.pdf this gives FileName "report" and FileExtension
				// "pdf", with the dot removed.
				newMetadata.FileName = Path.GetFileNameWithoutExtension(localFile);
				newMetadata.FileExtension = Path.GetExtension(localFile).TrimStart('.');
				newMetadata.PatientID = "P1";
				newMetadata.Tag = "example";
				// uiShowDelayMs -1: wait for the job without ever showing the progress window
				IFileMetadata added = com.AddFileFromLocalFile(0, repository, newMetadata, localFile, 0, -1, false);
				Console.WriteLine("Added: " + added.ToXml());

				IMetadataFilter filter = com.CreateEmptyMetadataFilter();
				filter.Repository = repository;
				filter.PatientID = "P1";
				IFileMetadataList list = com.ListFileMetadata(filter, 0);
				Console.WriteLine("ListFileMetadata: {0} file(s)", list.Count);
				for (int i = 0; i < list.Count; i++)
					Console.WriteLine("  {0} {1} {2} bytes", list.GetItem(i).FileID, list.GetItem(i).FilePath, list.GetItem(i).Length);

				var sort = new Sort();
				sort.FillFromString("[Modified] DESC");
				IFileMetadataList page = com.ListFileMetadataPaged(filter, sort, 0, 1, 0);
				// The guard on Count keeps GetItem(0) from being called on an empty page, which
				// prints "-" instead.
				Console.WriteLine("ListFileMetadataPaged: {0} of {1}, first {2}", page.Count, page.TotalCount, page.Count > 0 ? page.GetItem(0).FileID : "-");

				IFileMetadata loaded = com.LoadFileMetadata(repository, added.FileID, 0);
				Console.WriteLine("LoadFileMetadata: {0} {1} Sha256={2}", loaded.FileID, loaded.FilePath, loaded.Sha256);

				// The download goes to the temp folder under a name built from the new file ID and
				// the local file's extension.
				string downloaded = Path.Combine(Path.GetTempPath(), "erepository-example-" + added.FileID + Path.GetExtension(localFile));
				bool found = com.LoadFileContentToLocalFileNonVisual(repository, added.FileID, downloaded);
				// FilesEqual confirms that the downloaded bytes match the original exactly.
				Console.WriteLine("LoadFileContentToLocalFileNonVisual: {0}, {1} bytes in {2}, same as the original: {3}",
					found, new FileInfo(downloaded).Length, downloaded, FilesEqual(localFile, downloaded));

				// Appends a timestamped line so the content, and therefore Length, differs from
				// what was added.
				File.AppendAllText(downloaded, Environment.NewLine + "updated " + DateTime.Now.ToString("o"));
				com.UpdateFileContentFromLocalFile(0, repository, added.FileID, downloaded, -1, false);
				Console.WriteLine("UpdateFileContentFromLocalFile: length now {0}", com.LoadFileMetadata(repository, added.FileID, 0).Length);

				// The metadata object loaded earlier is edited and sent back whole; reloading it
				// afterwards shows what the server kept.
				loaded.Tag = "example, updated";
				loaded.VisitID = "V1";
				com.UpdateFileMetadata(loaded);
				IFileMetadata updated = com.LoadFileMetadata(repository, added.FileID, 0);
				Console.WriteLine("UpdateFileMetadata: Tag='{0}' VisitID='{1}'", updated.Tag, updated.VisitID);

				// Both stay null without a backup folder, and a non-null zip later decides whether
				// the restore step runs.
				string folder = null, zip = null;
				if (args.Length == 8)
				{
					// With backupFolder C:\bk this yields C:\bk\backup and C:\bk\backup.zip, each
					// with its own .log file beside it.
					folder = Path.Combine(Path.GetFullPath(args[7]), "backup");
					zip = folder + ".zip";
					// OLE date 0 = full backup; overwrite an earlier backup of the same name
					Console.WriteLine("CreateBackup to a folder: {0} file(s) in {1}, log {1}.log",
						com.CreateBackup(0, folder, repository, DateTime.FromOADate(0), true, folder + ".log", -1, false), folder);
					Console.WriteLine("CreateBackup to a zip: {0} file(s) in {1}",
						com.CreateBackup(0, zip, repository, DateTime.FromOADate(0), true, zip + ".log", -1, false), zip);
					// Pauses one second, then changes and re-uploads the file, so the following
					// UpdateBackup calls have a change made after both backups.
					System.Threading.Thread.Sleep(1000);
					File.AppendAllText(downloaded, Environment.NewLine + "changed for the backup update");
					com.UpdateFileContentFromLocalFile(0, repository, added.FileID, downloaded, -1, false);
					Console.WriteLine("UpdateBackup of the folder: {0} new or changed file(s)", com.UpdateBackup(0, folder, repository, false, folder + ".log", -1, false));
					Console.WriteLine("UpdateBackup of the zip: {0} new or changed file(s)", com.UpdateBackup(0, zip, repository, false, zip + ".log", -1, false));
				}

				Console.WriteLine("DeleteFile: " + com.DeleteFile(repository, added.FileID));
				// A null result from LoadFileMetadata is taken to mean the file is gone.
				Console.WriteLine("LoadFileMetadata after delete: " + (com.LoadFileMetadata(repository, added.FileID, 0) == null ? "none" : "still there"));

				if (zip != null)
				{
					Console.WriteLine("RestoreFromBackup from the zip: {0} file(s), log {1}.restore.log", com.RestoreFromBackup(0, zip, repository, zip + ".restore.log", -1, false), zip);
					// If LoadFileMetadata returns null here, the next line throws and the catch
					// returns 1.
					IFileMetadata restored = com.LoadFileMetadata(repository, added.FileID, 0);
					Console.WriteLine("Restored: {0} {1} {2} bytes", restored.FileID, restored.FilePath, restored.Length);
					// Deletes the restored file again, so the run ends without the example file in
					// the repository.
					Console.WriteLine("DeleteFile: " + com.DeleteFile(repository, added.FileID));
				}
				File.Delete(downloaded);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Failed: error code {0}: {1}", com.GetLastErrorCode(), ex.Message);
				return 1;
			}
		}

		/// <summary>
		/// Reads both files fully into memory. A length mismatch returns false before any byte is
		/// compared.
		/// </summary>
		private static bool FilesEqual(string a, string b)
		{
			byte[] x = File.ReadAllBytes(a), y = File.ReadAllBytes(b);
			if (x.Length != y.Length)
				return false;
			for (int i = 0; i < x.Length; i++)
				if (x[i] != y[i])
					return false;
			return true;
		}
	}
}
