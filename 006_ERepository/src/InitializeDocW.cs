using System;
using System.Xml;

namespace ERepository
{
    /// <summary>
    /// Read access to the AIS client "initialize" document (ais-client-initialize-1.1.xsd) that a
    /// host passes to ComStarter.Initialize. Each value is taken from the first element with the
    /// property's name anywhere in the document, or from an attribute of that name on the root;
    /// names are compared without regard to case. A missing value, or a null document, gives null.
    /// </summary>
    internal class InitializeDocW
    {
        private readonly XmlElement _doc;

        public InitializeDocW(XmlElement initializeDoc)
        {
            _doc = initializeDoc;
        }

        public string AisType { get { return GetValue(nameof(AisType)); } }

        public string AisUrl { get { return GetValue(nameof(AisUrl)); } }

        public string ServerName { get { return GetValue(nameof(ServerName)); } }

        public string Serial { get { return GetValue(nameof(Serial)); } }

        private string GetValue(string name)
        {
            if (_doc == null)
                return null;
            foreach (XmlAttribute attribute in _doc.Attributes)
            {
                if (string.Equals(attribute.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return attribute.Value.Trim();
            }
            foreach (XmlNode node in _doc.SelectNodes("descendant::*"))
            {
                if (string.Equals(node.LocalName, name, StringComparison.OrdinalIgnoreCase))
                    return node.InnerText.Trim();
            }
            return null;
        }
    }
}
