// Stand-in for the Windows Installer session handed to a custom action (Session of
// Microsoft.Deployment.WindowsInstaller over msi.dll, which does not exist here). The host
// (the runner) gives it the property table and a log sink.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Deployment.WindowsInstaller
{
	/// <summary>
	/// One running installation as a custom action sees it: its properties, its log and its messages.
	/// </summary>
	public sealed class Session
	{
		private readonly IDictionary<string, string> properties;
		private readonly System.Action<string> log;
		private CustomActionData customActionData;
		private bool closed;

		/// <summary>
		/// properties is the installation's property table; the session reads and writes it in place.
		/// log receives every line the action logs and every message it sends.
		/// </summary>
		public Session(IDictionary<string, string> properties, System.Action<string> log)
		{
			if (properties == null) throw new System.ArgumentNullException("properties");
			if (log == null) throw new System.ArgumentNullException("log");
			this.properties = properties;
			this.log = log;
		}

		/// <summary>
		/// The property CustomActionData that the installer passes to a deferred action, parsed once.
		/// </summary>
		public CustomActionData CustomActionData
		{
			get
			{
				if (customActionData == null) customActionData = new CustomActionData(this["CustomActionData"]);
				return customActionData;
			}
		}

		/// <summary>
		/// An unset property reads as ""; setting null or "" removes the property.
		/// </summary>
		public string this[string property]
		{
			get
			{
				if (property == null) throw new System.ArgumentNullException("property");
				string value;
				return properties.TryGetValue(property, out value) && value != null ? value : "";
			}
			set
			{
				if (property == null) throw new System.ArgumentNullException("property");
				if (string.IsNullOrEmpty(value)) properties.Remove(property);
				else properties[property] = value;
			}
		}

		/// <summary>
		/// The installer sets each directory's target path as the property of the directory's name,
		/// so the target path is read from there.
		/// </summary>
		public string GetTargetPath(string directory)
		{
			if (directory == null) throw new System.ArgumentNullException("directory");
			string path;
			if (!properties.TryGetValue(directory, out path) || string.IsNullOrEmpty(path))
				throw new System.ArgumentException("Directory not found: " + directory, "directory");
			return path;
		}

		public void Log(string msg)
		{
			if (msg == null) throw new System.ArgumentNullException("msg");
			log(msg);
		}

		/// <summary>
		/// Without a user interface a message goes to the log: field 0 of the record is the template,
		/// [n] in it stands for field n. Nobody answers it, so the result is None.
		/// </summary>
		public MessageResult Message(InstallMessage messageType, Record record)
		{
			if (record == null) throw new System.ArgumentNullException("record");
			string text = Regex.Replace(record.GetString(0), @"\[(\d+)\]", m => record.GetString(int.Parse(m.Groups[1].Value)));
			log(messageType + ": " + text);
			return MessageResult.None;
		}

		/// <summary>
		/// True once the installer has closed the session (the user cancelled).
		/// </summary>
		public bool IsClosed
		{
			get { return closed; }
		}

		public void Close()
		{
			closed = true;
		}
	}
}
