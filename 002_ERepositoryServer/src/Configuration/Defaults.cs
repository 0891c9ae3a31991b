using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using ERepositoryServer.Persistence;

namespace ERepositoryServer.Configuration
{
	// "Properties" and "Methods" sections are mandatory (see texts of "ConfigurationProperty" attributes)
	// all used elements and collections must be declared (deriving ConfigurationElement)

	internal class Defaults : ConfigurationSection
	{
		/// <summary>
		/// Assigned once, under _lockObj, by Instance.
		/// </summary>
		private static Defaults _instance;

		private Defaults()
			: base()
		{
			InitializeDefault();
		}

		/// <summary>
		/// Only the first eRepositoryServerDefaults element of the embedded Defaults.xml is read.
		/// _initializing makes IsReadOnly false for this time only, so deserializing and removing
		/// elements can modify the section.
		/// </summary>
		protected override void InitializeDefault()
		{
			// this section does not support serialization, have to parse config manually
			// (Mono marks child collections created while the section is read-only as read-only too)
			_initializing = true;
			using(Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType(), "Defaults.xml"))
			using(XmlReader xmlReader = XmlReader.Create(xmlStream))
			{
				while(xmlReader.Read())
				{
					if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.LocalName == "eRepositoryServerDefaults")
					{
						this.DeserializeElement(xmlReader, false);
						break;
					}
				}
			}

			// remove ugly SAMPLE definition from the top of the aisDefinitions element to force users to overwrite it if they want to see it at the top of the list
			AisDefinitions.RemoveAisDefinition("SAMPLE");
			_initializing = false;
		}


		/// <summary>
		/// The section from the application configuration takes precedence. The embedded defaults
		/// are used only when that section is absent.
		/// </summary>
		public static Defaults Instance
		{
			get
			{
				if(_instance == null)
				{
					lock(_lockObj)
					{
						if(_instance == null)
						{
							_instance = (Defaults)ConfigurationManager.GetSection("eRepositoryServerDefaults");
						}

						if(_instance == null)
						{
							_instance = new Defaults();
						}
					}
				}

				return _instance;
			}
		}


		/// <summary>
		/// Outside InitializeDefault the section reports read-only, so the configuration base
		/// classes reject changes.
		/// </summary>
		public override bool IsReadOnly()
		{
			return !_initializing;
		}

		private bool _initializing;


		[ConfigurationPropertyAttribute("AisDefinitions")]
		[ConfigurationCollection(typeof(AisDefinitionsElement))]
		public AisDefinitionsElement AisDefinitions
		{
			get { return (AisDefinitionsElement)this["AisDefinitions"]; }
		}


		private static object _lockObj = new object();
	}

#pragma warning disable CA1001 // CA1001: implement IDisposable? Does not make sense here: base class InitializeDefault() could be called before all disposable resources are allocated.

	internal class AisDefinitionsElement : ConfigurationElementCollection
	{
		protected override ConfigurationElement CreateNewElement()
		{
			return new AisDefinitionElement();
		}

		/// <summary>
		/// Elements are keyed by AisType, so RemoveAisDefinition takes an AisType.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((AisDefinitionElement)element).AisType;
		}

		/// <summary>
		/// A case-insensitive linear search that returns null for an unknown type. A null argument
		/// throws ArgumentNullException.
		/// </summary>
		public AisDefinitionElement GetSpecificAisDefinition(string aisType)
		{
			if (aisType == null)
			{
				throw new ArgumentNullException("name");
			}

			foreach (AisDefinitionElement elem in this)
			{
				if (String.Equals(elem.AisType, aisType, StringComparison.OrdinalIgnoreCase))
				{
					return elem;
				}
			}

			return null;
		}

		internal void RemoveAisDefinition(string name)
		{
			BaseRemove(name);
		}
	}

	internal class AisDefinitionElement : ConfigurationElement
	{
		[ConfigurationPropertyAttribute("AisType", IsKey = true, IsRequired = true)]
		public string AisType
		{
			get { return (string)this["AisType"]; }
			set { this["AisType"] = value; }
		}


		[ConfigurationPropertyAttribute("AuthProviderType", IsRequired = true)]
		public string AuthProviderType
		{
			get { return (string)this["AuthProviderType"]; }
			set { this["AuthProviderType"] = value; }
		}


		[ConfigurationPropertyAttribute("PersistorType", IsRequired = true)]
		public string PersistorType
		{
			get { return (string)this["PersistorType"]; }
			set { this["PersistorType"] = value; }
		}


		[ConfigurationPropertyAttribute("SaveThumbnails", IsRequired = true, DefaultValue = true)]
		public bool SaveThumbnails
		{
			get { return (bool)this["SaveThumbnails"]; }
			set { this["SaveThumbnails"] = value; }
		}


		[ConfigurationPropertyAttribute("ThumbnailFormat", IsRequired = true, DefaultValue = ThumbnailFormat.JPEG)]
		public ThumbnailFormat ThumbnailFormat
		{
			get { return (ThumbnailFormat)this["ThumbnailFormat"]; }
			set { this["ThumbnailFormat"] = value; }
		}


		[ConfigurationPropertyAttribute("ParallelThumbnailCreation", IsRequired = true, DefaultValue = true)]
		public bool ParallelThumbnailCreation
		{
			get { return (bool)this["ParallelThumbnailCreation"]; }
			set { this["ParallelThumbnailCreation"] = value; }
		}


		// This is an expensive call extracting XML fragment on every invocation!
		// If you want to observe such type of call in VS Diagnostic Tools, there can be seen "get_xxx" methods on subnodes, but not property itself
		[ConfigurationPropertyAttribute("settings", IsDefaultCollection = true)]
		public KeyValueConfigurationCollection Settings
		{
			get { return (KeyValueConfigurationCollection)this["settings"]; }
		}
	}

#pragma warning restore CA1001
}
