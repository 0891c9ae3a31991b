using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Deployment.WindowsInstaller;

namespace ERepositoryTests.Installer
{
	/// <summary>
	/// One installation as the installer hands it to a custom action: its properties and its log.
	/// </summary>
	internal sealed class CustomActionRun
	{
		public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();
		public readonly StringBuilder Log = new StringBuilder();

		public ActionResult Run(Func<Session, ActionResult> action, string customActionData = null)
		{
			if (customActionData != null) Properties["CustomActionData"] = customActionData;
			return action(new Session(Properties, line => Log.AppendLine(line)));
		}
	}

	/// <summary>
	/// A folder made for one test and removed after it.
	/// </summary>
	public abstract class TempFolderTest : IDisposable
	{
		protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valnedor-" + Guid.NewGuid().ToString("N"))).FullName;

		protected string Make(string relative, string text = "x")
		{
			string path = Path.Combine(Dir, relative);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		public virtual void Dispose()
		{
			if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
		}
	}
}
