using System;
using System.IO;
using ERepository;

namespace ERepositoryExample
{
	/// <summary>
	/// Uses the client library as a COM client would: creates ComStarter, initializes it and runs
	/// the file jobs against a running server, printing what comes back.
	/// Usage: ERepositoryExample.exe server aisType aisUrl user password repository localFile
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 7)
			{
				Console.Error.WriteLine("Usage: ERepositoryExample.exe <server> <aisType> <aisUrl> <user> <password> <repository> <localFile>");
				return 2;
			}
			string repository = args[5];
			string localFile = Path.GetFullPath(args[6]);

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
				Console.WriteLine("ListFileMetadataPaged: {0} of {1}, first {2}", page.Count, page.TotalCount, page.Count > 0 ? page.GetItem(0).FileID : "-");

				IFileMetadata loaded = com.LoadFileMetadata(repository, added.FileID, 0);
				Console.WriteLine("LoadFileMetadata: {0} {1} Sha256={2}", loaded.FileID, loaded.FilePath, loaded.Sha256);

				string downloaded = Path.Combine(Path.GetTempPath(), "erepository-example-" + added.FileID + Path.GetExtension(localFile));
				bool found = com.LoadFileContentToLocalFileNonVisual(repository, added.FileID, downloaded);
				Console.WriteLine("LoadFileContentToLocalFileNonVisual: {0}, {1} bytes in {2}, same as the original: {3}",
					found, new FileInfo(downloaded).Length, downloaded, FilesEqual(localFile, downloaded));

				File.AppendAllText(downloaded, Environment.NewLine + "updated " + DateTime.Now.ToString("o"));
				com.UpdateFileContentFromLocalFile(0, repository, added.FileID, downloaded, -1, false);
				Console.WriteLine("UpdateFileContentFromLocalFile: length now {0}", com.LoadFileMetadata(repository, added.FileID, 0).Length);

				loaded.Tag = "example, updated";
				loaded.VisitID = "V1";
				com.UpdateFileMetadata(loaded);
				IFileMetadata updated = com.LoadFileMetadata(repository, added.FileID, 0);
				Console.WriteLine("UpdateFileMetadata: Tag='{0}' VisitID='{1}'", updated.Tag, updated.VisitID);

				Console.WriteLine("DeleteFile: " + com.DeleteFile(repository, added.FileID));
				Console.WriteLine("LoadFileMetadata after delete: " + (com.LoadFileMetadata(repository, added.FileID, 0) == null ? "none" : "still there"));
				File.Delete(downloaded);
				return 0;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Failed: error code {0}: {1}", com.GetLastErrorCode(), ex.Message);
				return 1;
			}
		}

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
