using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VALVIVEX.Tools.Exceptions;
using ERepository.ErrorHandling;

namespace ERepository.Helpers
{
	/// <summary>
	/// Opens local documents in the program the desktop associates with their type.
	/// </summary>
	internal static class ShellHelper
	{
		/// <summary>
		/// ShellExecute's "no application is associated with the specified file" error.
		/// </summary>
		private const int ERROR_NO_ASSOCIATION = 1155;

		/// <summary>
		/// Types that run code when opened; they are refused unless explicitly allowed.
		/// </summary>
		private static readonly string[] DangerousExtensions =
		{
			".exe", ".com", ".bat", ".cmd", ".pif", ".scr", ".cpl", ".msi", ".msp", ".msc", ".jar",
			".vb", ".vbs", ".vbe", ".js", ".jse", ".ws", ".wsf", ".wsc", ".wsh", ".ps1", ".psm1",
			".hta", ".reg", ".lnk", ".inf", ".application", ".gadget", ".sh"
		};

		/// <summary>
		/// On Windows the shell opens the file; when no program is associated and
		/// <paramref name="allowSelectApp"/> is set, the "Open with" dialog lets the user choose
		/// one. Elsewhere the desktop's opener, xdg-open, is started with the file.
		/// </summary>
		public static void OpenDocumentWithAssociatedProgram(string fileName, bool allowSelectApp, bool allowDangerousExtensions)
		{
			if (string.IsNullOrWhiteSpace(fileName))
				throw new ArgumentNullException(nameof(fileName));
			fileName = Path.GetFullPath(Environment.ExpandEnvironmentVariables(fileName.Trim()));
			if (!File.Exists(fileName))
				throw new UserERepositoryException(ErrorCodes.FileNotFound, string.Format("The file '{0}' does not exist.", fileName));
			string extension = Path.GetExtension(fileName);
			if (!allowDangerousExtensions && DangerousExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
				throw new UserException(string.Format("Files of type '{0}' may not be opened.", extension));

			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				try
				{
					using (Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true }))
					{
					}
				}
				catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_NO_ASSOCIATION && allowSelectApp)
				{
					using (Process.Start(new ProcessStartInfo("rundll32.exe", "shell32.dll,OpenAs_RunDLL " + fileName) { UseShellExecute = false }))
					{
					}
				}
			}
			else
			{
				using (Process.Start(new ProcessStartInfo("xdg-open", "\"" + fileName.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }))
				{
				}
			}
		}
	}
}
