using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ERepository;
using VALVIVEX.Tools.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace ERepositoryTests.Client
{
	/// <summary>
	/// A ComStarter initialized as a COM client would do it, against the fixture's server (the
	/// library's own Defaults give the address), on a SAMPLE tenant of its own, plus a temp folder.
	/// </summary>
	public class ClientSession : IDisposable
	{
		public const string Repository = "Docs";

		public ClientSession(string user = ServerFixture.User, string password = ServerFixture.Password)
		{
			AisUrl = "sample://localhost/client" + Guid.NewGuid().ToString("N");
			Com = Connect(AisUrl, user, password);
			Dir = Path.Combine(Path.GetTempPath(), "erepository-client-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Dir);
		}

		public ComStarter Com { get; }
		public string AisUrl { get; }
		public string Dir { get; }

		public static ComStarter Connect(string aisUrl, string user = ServerFixture.User, string password = ServerFixture.Password)
		{
			var com = new ComStarter();
			IInitParams pars = com.CreateEmptyInitParams();
			pars.ServerName = "localhost";
			pars.AisType = "SAMPLE";
			pars.AisUrl = aisUrl;
			pars.Username = user;
			pars.SetPassword(password);
			com.Init(pars);
			return com;
		}

		/// <summary>Writes a local file in the temp folder and returns its full path.</summary>
		public string WriteFile(string name, string text)
		{
			string path = Path.Combine(Dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		public IFileMetadata Add(string name, string text, string repository = Repository, string patientID = "P1")
		{
			IFileNewMetadata md = Com.CreateEmptyMetadata();
			md.FileName = Path.GetFileNameWithoutExtension(name);
			md.FileExtension = Path.GetExtension(name).TrimStart('.');
			md.PatientID = patientID;
			return Com.AddFileFromLocalFile(0, repository, md, WriteFile(name, text), 0, -1, false);
		}

		/// <summary>The content of a file on the server (null when it has none).</summary>
		public string Read(IFileMetadata file)
		{
			var target = new MemoryComStream();
			return Com.LoadFileContent(0, file.Repository, file.FileID, target, -1, false) ? target.Text : null;
		}

		public void Dispose()
		{
			Directory.Delete(Dir, true);
		}
	}

	/// <summary>
	/// A managed COM IStream over memory, as a COM client hands it to the library.
	/// </summary>
	public class MemoryComStream : IStream
	{
		protected readonly MemoryStream Data;

		public MemoryComStream(string text = null)
		{
			Data = new MemoryStream();
			if (text != null)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				Data.Write(bytes, 0, bytes.Length);
				Data.Position = 0;
			}
		}

		public MemoryComStream(byte[] bytes)
		{
			Data = new MemoryStream(bytes);
		}

		public string Text => Encoding.UTF8.GetString(Data.ToArray());

		public byte[] Bytes => Data.ToArray();

		public virtual void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			int n = Data.Read(pv, 0, cb);
			if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
		}

		public void Write(byte[] pv, int cb, IntPtr pcbWritten)
		{
			Data.Write(pv, 0, cb);
			if (pcbWritten != IntPtr.Zero) Marshal.WriteInt32(pcbWritten, cb);
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			long position = Data.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, position);
		}

		public void SetSize(long libNewSize) => Data.SetLength(libNewSize);
		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
		public void Commit(int grfCommitFlags) { }
		public void Revert() { }
		public void LockRegion(long libOffset, long cb, int dwLockType) { }
		public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
		public void Stat(out STATSTG pstatstg, int grfStatFlag) => pstatstg = new STATSTG { type = 2, cbSize = Data.Length };
		public void Clone(out IStream ppstm) => throw new NotSupportedException();
	}
}
