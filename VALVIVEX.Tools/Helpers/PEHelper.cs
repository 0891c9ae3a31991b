using System;
using System.IO;
using System.Reflection;

namespace VALVIVEX.Tools.Helpers
{
	public static class PEHelper
	{
		/// <summary>
		/// Reads the link time stamp (IMAGE_FILE_HEADER.TimeDateStamp) of the assembly's file.
		/// </summary>
		public static DateTime GetBuildTimeUtcFromPEHeader(Assembly assembly)
		{
			byte[] header = new byte[2048];
			using (FileStream stream = new FileStream(assembly.Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Read(header, 0, header.Length);
			}

			// e_lfanew at 0x3C points to "PE\0\0", the file header follows; TimeDateStamp is its third field
			int peOffset = BitConverter.ToInt32(header, 0x3C);
			uint secondsSince1970 = BitConverter.ToUInt32(header, peOffset + 8);
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secondsSince1970);
		}
	}
}
