/*
 * Carries start-up settings for a service (server name, AIS type and URL, credentials, form
 * scaling, a help link, an exception resolver, and employee, licence and product details) and
 * converts them to and from XML. The constructor sets the two defaulted values: server name
 * "localhost" and scaling factor 100. WriteXml leaves those defaults out, along with every null or
 * empty value and a false UseDefaultCredentials. ReadXml restores each default before reading, so
 * omitted elements come back as defaults. The password is held only as a read-only SecureString
 * set through SetPassword, and WriteXml never emits it, so it does not survive a round trip.
 */
using VALVIVEX.Tools;
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.XML;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ERepository
{
    /// <summary>
    /// Contains dibran service init parameter.
    /// Use GetXmlPersistor() method for XML serialization/deservlization.
    /// </summary>
    [Serializable]
    [XmlRoot("InitParams", Namespace = "", IsNullable = false)]
    public sealed class InitParams : IInitParams, IXmlSerializable
    {
        #region Constructors

        /// <summary>
        /// WriteXml omits FormScalingFactor when it equals this value, and ReadXml restores it when
        /// the element is absent.
        /// </summary>
        private const int DEFAULT_FORM_SCALING_FACTOR = 100;
        /// <summary>
        /// Compared case-insensitively by WriteXml, so any casing of this name is left out of the
        /// XML and reads back as this exact lower-case value.
        /// </summary>
        private const string DEFAULT_SERVER_NAME = "localhost";

        public InitParams()
        {
            ServerName = DEFAULT_SERVER_NAME;
            FormScalingFactor = DEFAULT_FORM_SCALING_FACTOR;
        }

        #endregion Constructors

        #region IInitParams Members

        public string ServerName { get; set; }

        public string AisType { get; set; }

        public string AisUrl { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// A null or empty value clears the password. Otherwise each character is copied into a new
        /// SecureString, which is then made read-only, so further AppendChar calls on it throw.
        /// Each call replaces the stored instance with a fresh one.
        /// </summary>
        public void SetPassword(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                SecurePassword = null;
                return;
            }
            var tmp = new SecureString();
            Array.ForEach(value.ToCharArray(), C => tmp.AppendChar(C));
            tmp.MakeReadOnly();
            SecurePassword = tmp;
        }

        /// <summary>
        /// Only SetPassword assigns this. It is internal, has no string form here and is not
        /// written by WriteXml.
        /// </summary>
        internal SecureString SecurePassword { get; private set; }

        public bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// Plain integer with no range check here. Only the value 100 is treated specially, as the
        /// default left out of the XML.
        /// </summary>
        public int FormScalingFactor { get; set; }

        public string DefaultHelpUrl { get; set; }

        /// <summary>
        /// Serialized only as the implementation's assembly-qualified type name. Reading re-creates
        /// it with its parameterless constructor, so any state the instance holds is not carried
        /// through XML.
        /// </summary>
        public ICriticalExceptionResolver CriticalExceptionResolver { get; set; }

        public string EmployeeName { get; set; }

        public string EmployeeEmail { get; set; }

        public string HcpCode { get; set; }

        public string LicenceSerial { get; set; }

        public string ProductName { get; set; }

        public string ProductVersion { get; set; }

        #endregion IInitParams Members

        /// <summary>
        /// Null, empty or white-space xml throws ArgumentNullException. Otherwise all settings are
        /// replaced from the XML through the persistor.
        /// </summary>
        public void FillFromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentNullException(nameof(xml));
            GetXmlPersistor().FromXml(xml);
        }

        public string ToXml()
        {
            return GetXmlPersistor().ToXml();
        }

        /// <summary>
        /// Each call builds a new persistor over this instance with the XML declaration omitted.
        /// </summary>
        public IXmlPersist GetXmlPersistor()
        {
            return new XmlPersistor<InitParams>(this) { OmitXmlDeclaration = true };
        }

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Writes only the child elements under the caller's InitParams element, in a fixed order.
        /// It skips every value that ReadXml would restore on its own.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            #region Parameter Check

            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            #endregion Parameter Check

            #region ServerName

            // Example: ServerName "Localhost" writes nothing and reads back as "localhost", while
            // "db01" writes a ServerName element.
            if (!string.IsNullOrEmpty(ServerName) && !DEFAULT_SERVER_NAME.Equals(ServerName, StringComparison.OrdinalIgnoreCase))
                writer.WriteElementString("ServerName", ServerName);

            #endregion ServerName

            #region AisType

            if (!string.IsNullOrEmpty(AisType))
                writer.WriteElementString("AisType", AisType);

            #endregion AisType

            #region AisUrl

            if (!string.IsNullOrEmpty(AisUrl))
                writer.WriteElementString("AisUrl", AisUrl);

            #endregion AisUrl

            #region Username

            if (!string.IsNullOrEmpty(Username))
                writer.WriteElementString("Username", Username);

            #endregion Username

            #region UseDefaultCredentials

            // Only true is written, since false is the value ReadXml resets to.
            if (UseDefaultCredentials)
                writer.WriteElementString("UseDefaultCredentials", XmlConvert.ToString(UseDefaultCredentials));

            #endregion UseDefaultCredentials

            #region FormScalingFactor

            if (FormScalingFactor != DEFAULT_FORM_SCALING_FACTOR)
                writer.WriteElementString("FormScalingFactor", System.Xml.XmlConvert.ToString(FormScalingFactor));

            #endregion FormScalingFactor

            #region DefaultHelpUrl

            if (!string.IsNullOrEmpty(DefaultHelpUrl))
                writer.WriteElementString("DefaultHelpUrl", DefaultHelpUrl);

            #endregion DefaultHelpUrl

            #region CriticalExceptionResolver

            // The resolver instance itself is not written, only GetType().AssemblyQualifiedName.
            if (CriticalExceptionResolver != null)
                writer.WriteElementString("CriticalExceptionResolver", CriticalExceptionResolver.GetType().AssemblyQualifiedName);

            #endregion CriticalExceptionResolver

            #region EmployeeName

            if (!string.IsNullOrEmpty(EmployeeName))
                writer.WriteElementString("EmployeeName", EmployeeName);

            #endregion EmployeeName

            #region EmployeeEmail

            if (!string.IsNullOrEmpty(EmployeeEmail))
                writer.WriteElementString("EmployeeEmail", EmployeeEmail);

            #endregion EmployeeEmail

            #region HcpCode

            if (!string.IsNullOrEmpty(HcpCode))
                writer.WriteElementString("HcpCode", HcpCode);

            #endregion HcpCode

            #region LicenceSerial

            if (!string.IsNullOrEmpty(LicenceSerial))
                writer.WriteElementString("LicenceSerial", LicenceSerial);

            #endregion LicenceSerial

            #region ProductName

            if (!string.IsNullOrEmpty(ProductName))
                writer.WriteElementString("ProductName", ProductName);

            #endregion ProductName

            #region ProductVersion

            if (!string.IsNullOrEmpty(ProductVersion))
                writer.WriteElementString("ProductVersion", ProductVersion);

            #endregion ProductVersion
        }

        /// <summary>
        /// Child elements may come in any order. Unknown names are skipped, and a repeated name
        /// overwrites the earlier value. A Password element is accepted here even though WriteXml
        /// does not produce one.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            #region Parameter Check

            if (reader == null)
                throw new ArgumentNullException("reader");

            #endregion Parameter Check

            var srcDepth = reader.MoveToContent();
            if (srcDepth != XmlNodeType.Element)
                throw new InvalidDataException($"Invalid start node type '{srcDepth}', name '{reader.LocalName}'.");
            // Read before ReadStartElement, which consumes a self-closing element entirely and
            // leaves no children to loop over.
            bool srcEmpty = reader.IsEmptyElement;
            int srcInitDepth = reader.Depth;

            // Restore constructor defaults and clear the rest, so settings missing from the XML do
            // not keep values from before this read.
            ServerName = DEFAULT_SERVER_NAME;
            AisType = null;
            AisUrl = null;
            Username = null;
            SetPassword(null);
            UseDefaultCredentials = false;
            FormScalingFactor = DEFAULT_FORM_SCALING_FACTOR;
            DefaultHelpUrl = null;
            CriticalExceptionResolver = null;
            EmployeeName = null;
            EmployeeEmail = null;
            HcpCode = null;
            LicenceSerial = null;
            ProductName = null;
            ProductVersion = null;

            reader.ReadStartElement();
            if (!srcEmpty)
            {
                // Stops when the reader is back at the root's depth. The reader is not advanced
                // while it is on an element, because every ReadElementContentAs call below already
                // moves past the element it reads.
                while (reader.Depth > srcInitDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            case "ServerName":
                                ServerName = reader.ReadElementContentAsString();
                                continue;
                            case "AisType":
                                AisType = reader.ReadElementContentAsString();
                                continue;
                            case "AisUrl":
                                AisUrl = reader.ReadElementContentAsString();
                                continue;
                            case "Username":
                                Username = reader.ReadElementContentAsString();
                                continue;
                            case "Password":
                                SetPassword(reader.ReadElementContentAsString());
                                continue;
                            case "UseDefaultCredentials":
                                // ReadElementContentAsBoolean accepts the xs:boolean forms true,
                                // false, 1 and 0; other text throws.
                                UseDefaultCredentials = reader.ReadElementContentAsBoolean();
                                continue;
                            case "FormScalingFactor":
                                FormScalingFactor = reader.ReadElementContentAsInt();
                                continue;
                            case "DefaultHelpUrl":
                                DefaultHelpUrl = reader.ReadElementContentAsString();
                                continue;
                            case "CriticalExceptionResolver":
                                // Type.GetType with throwOnError set throws when the name cannot
                                // be resolved. CreateInstance then needs a public parameterless
                                // constructor, and the cast throws if the type does not implement
                                // ICriticalExceptionResolver.
                                var resolverType = Type.GetType(reader.ReadElementContentAsString(), true);
                                CriticalExceptionResolver = (ICriticalExceptionResolver)Activator.CreateInstance(resolverType);
                                continue;
                            case "EmployeeName":
                                EmployeeName = reader.ReadElementContentAsString();
                                continue;
                            case "EmployeeEmail":
                                EmployeeEmail = reader.ReadElementContentAsString();
                                continue;
                            case "HcpCode":
                                HcpCode = reader.ReadElementContentAsString();
                                continue;
                            case "LicenceSerial":
                                LicenceSerial = reader.ReadElementContentAsString();
                                continue;
                            case "ProductName":
                                ProductName = reader.ReadElementContentAsString();
                                continue;
                            case "ProductVersion":
                                ProductVersion = reader.ReadElementContentAsString();
                                continue;
                        }
                        // Reached only for names that no case handles; Skip moves past that
                        // element and its children.
                        reader.Skip();
                    }
                }

                // Consume the root's end tag so the reader ends after this element.
                srcDepth = reader.MoveToContent();
                if (srcDepth == XmlNodeType.EndElement)
                    reader.ReadEndElement();
            }
        }
    }
}
