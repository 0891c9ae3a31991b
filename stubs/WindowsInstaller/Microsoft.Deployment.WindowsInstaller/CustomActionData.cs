// Stand-in for Windows Installer's CustomActionData (Microsoft.Deployment.WindowsInstaller): the
// property CustomActionData parsed into keys and values.
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Deployment.WindowsInstaller
{
	/// <summary>
	/// Parsed as the installer does: entries "k=v" separated by ';' (";;" is a ';' inside an entry,
	/// unescaped in values), an entry without '=' is one key with no value, the first of two equal
	/// keys is kept, and an empty string has no keys.
	/// </summary>
	public sealed class CustomActionData
	{
		private readonly Dictionary<string, string> data = new Dictionary<string, string>();

		internal CustomActionData(string keyValueList)
		{
			StringBuilder entry = new StringBuilder();
			for (int i = 0; i <= keyValueList.Length; i++)
			{
				if (i < keyValueList.Length && keyValueList[i] == ';' && i + 1 < keyValueList.Length && keyValueList[i + 1] == ';')
				{
					entry.Append(";;");
					i++;
				}
				else if (i == keyValueList.Length || keyValueList[i] == ';')
				{
					Add(entry.ToString());
					entry.Length = 0;
				}
				else
				{
					entry.Append(keyValueList[i]);
				}
			}
		}

		private void Add(string entry)
		{
			if (entry.Length == 0) return;
			int equals = entry.IndexOf('=');
			string key = equals < 0 ? entry : entry.Substring(0, equals);
			string value = equals < 0 ? null : entry.Substring(equals + 1).Replace(";;", ";");
			if (!data.ContainsKey(key)) data.Add(key, value);
		}

		public ICollection<string> Keys
		{
			get { return data.Keys; }
		}
	}
}
