/*
 * Supplies application-wide default settings as a lazily created, read-only configuration section.
 * Instance first asks the configuration system for an "eRepositoryDefaults" section; if none is
 * registered, it builds one from an embedded Defaults.xml resource and deserializes that
 * resource's matching element into the same properties. The Common element groups the flags and
 * base URL.
 */
using System.Configuration;
using System.Reflection;
using System.Xml;

namespace ERepository.Configuration {
    internal class Defaults : ConfigurationSection {
        static Defaults _instance;
        static object _lockObj = new object();

        Defaults() {
            InitializeDefault();
        }

        protected override void InitializeDefault() {
            // The resource is resolved relative to this type's namespace, so Defaults.xml must be
            // embedded beside this class. Only the first eRepositoryDefaults element is
            // deserialized, and if none is found nothing is loaded.
            using (var resStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(this.GetType(), "Defaults.xml"))
            using (var reader = XmlReader.Create(resStream))
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "eRepositoryDefaults") {
                        this.DeserializeElement(reader, false);
                        return;
                    }
        }

        public static Defaults Instance {
            get {
                // Double-checked locking: the inner check stops a second thread from creating
                // another instance after the first one has finished inside the lock.
                if (_instance == null)
                    lock (_lockObj) {
                        if (_instance == null)
                            _instance = (Defaults)ConfigurationManager.GetSection("eRepositoryDefaults");

                        // Fallback used when the application configuration declares no
                        // eRepositoryDefaults section.
                        if (_instance == null)
                            _instance = new Defaults();
                    }

                return _instance;
            }
        }

        /// <summary>
        /// Marks the section as read-only for the configuration system, so these settings are not
        /// meant to be changed at runtime.
        /// </summary>
        public override bool IsReadOnly() {
            return true;
        }

        [ConfigurationProperty("Common")]
        public CommonDefaults Common {
            get { return (CommonDefaults)this["Common"]; }
            set { this["Common"] = value; }
        }
    }

    internal class CommonDefaults : ConfigurationElement {
        /// <summary>
        /// Each property is required, so a source missing any of these attributes fails during
        /// deserialization.
        /// </summary>
        [ConfigurationProperty("BypassServerCertificateValidation", IsRequired = true)]
        public bool BypassServerCertificateValidation {
            get { return (bool)this["BypassServerCertificateValidation"]; }
            set { this["BypassServerCertificateValidation"] = value; }
        }

        [ConfigurationProperty("AutoShowExceptions", IsRequired = true)]
        public bool AutoShowExceptions {
            get { return (bool)this["AutoShowExceptions"]; }
            set { this["AutoShowExceptions"] = value; }
        }

        [ConfigurationProperty("EnableVisualStyles", IsRequired = true)]
        public bool EnableVisualStyles {
            get { return (bool)this["EnableVisualStyles"]; }
            set { this["EnableVisualStyles"] = value; }
        }

        [ConfigurationProperty("UseCompatibleTextRendering", IsRequired = true)]
        public bool UseCompatibleTextRendering {
            get { return (bool)this["UseCompatibleTextRendering"]; }
            set { this["UseCompatibleTextRendering"] = value; }
        }

        [ConfigurationProperty("BaseUrl", IsRequired = true)]
        public string BaseUrl {
            get { return (string)this["BaseUrl"]; }
            set { this["BaseUrl"] = value; }
        }

        [ConfigurationProperty("ParallelMissingThumbnailCreation", IsRequired = true)]
        public bool ParallelMissingThumbnailCreation {
            get { return (bool)this["ParallelMissingThumbnailCreation"]; }
            set { this["ParallelMissingThumbnailCreation"] = value; }
        }
    }
}
