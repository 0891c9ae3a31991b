using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace valvivex.servercore
{
	/// <summary>
	/// Slouží k normalizaci AIS URL uložených v konfiguračním souboru
	/// </summary>
	public class AisUrlNormalizer
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="aisType"></param>
		/// <param name="aisUrl"></param>
		/// <returns></returns>
		public static string NormalizeAisUrl(string aisType, string aisUrl)
		{
			string normUrl = aisUrl;
			if (aisType == "PCDOKTOR" && aisUrl.StartsWith("cache://") && aisUrl.EndsWith("/"))
			{
				string suffix = ReadSharedConfig();
				// The local appSettings value is used only when the shared config gives null. A
				// shared value that is present but blank blocks the fallback and adds no suffix.
				if (suffix == null) suffix = ReadLocalConfig();
				if (!String.IsNullOrWhiteSpace(suffix))
				{
					normUrl += suffix;
				}
			}
			return normUrl;
		}

		private static string ReadLocalConfig()
		{
			return System.Configuration.ConfigurationManager.AppSettings["PcDoktorCacheDefaultDomain"];
		}

		private static string ReadSharedConfig()
		{
			string suffix = null;

			try
			{
				// The "core" folder is looked for as a sibling of the folder holding the running
				// executable. If there is no such folder, or more than one, the result is null.
				FileInfo myFile = new FileInfo(Process.GetCurrentProcess().MainModule.FileName); //get server core foldr
				DirectoryInfo[] coreDir = myFile.Directory.Parent.GetDirectories("core"); //find parent dir and then find core dir (wether exist or not)
				if (coreDir.Length == 1)
				{
					FileInfo[] monitorConfigFile = coreDir[0].GetFiles("valvivex.servercore.exe.config"); //selfcheck monitor config
					if (monitorConfigFile.Length == 1)
					{
                        // With XmlResolver set to null, loading the file does not fetch any
                        // external DTD or entity.
                        XmlDocument monitorDoc = new XmlDocument() {XmlResolver = null};
					    var f = monitorConfigFile[0];
						monitorDoc.Load(f.FullName);

						XmlNode node = monitorDoc.SelectSingleNode("/configuration/appSettings/add[@key=\"PcDoktorCacheDefaultDomain\"]/@value");
						if (node != null)
						{
							suffix = node.Value;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Any failure to read the shared file is only traced, so the method returns null
				// and the local setting is used.
				Trace.WriteLine(String.Format("Selhalo čtení valvivex.servercore.exe.config s chybou {0}", e.ToString()));
			}

			return suffix;
		}
	}
}
