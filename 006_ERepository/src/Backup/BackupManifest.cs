/*
 * Holds one backup's metadata (AIS type and URL, server, repository, optional DiffFrom time,
 * Created and Modified stamps, and the per-file FileMetadata list) and converts it to and from XML
 * by hand through IXmlSerializable. WriteXml emits the Version attribute, then only the non-empty
 * text fields and set dates, then each list item through FileMetadata.SaveToWriter. ReadXml clears
 * every field, rejects any other version, fills fields from child elements in any order and hands
 * each list item to FileMetadata.ReadFromXml. GetXmlPersistor wraps the instance in the shared XML
 * persistor.
 */
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.XML;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ERepository.Backup
{
    /// <summary>
    /// Metadáta zálohy
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "BackupManifest", Namespace = "", IsNullable = false)] // Neuvádzam verzie, nakoľko tá nemusí dávať zmysel pri diff. a repo backupe, skôr len formát!
    public class BackupManifest : IXmlSerializable
    {
        /// <summary>
        /// The list is created here because its setter is private and both WriteXml and ReadXml use
        /// it without a null check.
        /// </summary>
        public BackupManifest()
        {
            FileMetadataList = new List<FileMetadata>();
        }

        /// <summary>
        /// Version is a fixed format marker with no setter: WriteXml writes it as an attribute, and
        /// ReadXml refuses any manifest whose Version attribute differs, using an ordinal
        /// case-insensitive comparison.
        /// </summary>
        [XmlAttribute]
        public string Version => "1";
        public string AisType { get; set; }
        public string AisUrl { get; set; }
        public string Server { get; set; }
        public string Repository { get; set; }
        /// <summary>
        /// Null means WriteXml leaves the DiffFrom element out; a value is written as local time
        /// with its offset.
        /// </summary>
        public DateTime? DiffFrom { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public List<FileMetadata> FileMetadataList { get; private set; }

        #region IXmlPersist

        public IXmlPersist GetXmlPersistor()
        {
            return new XmlPersistor<BackupManifest>(this);
        }

        #endregion

        #region IXmlSerializable

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (writer == null) { throw new ArgumentNullException("writer"); }
            // The attribute is written first because an XmlWriter accepts attributes only before
            // any child content.
            writer.WriteAttributeString("Version", Version);
            // Null and empty strings are both left out, so either one reads back as null.
            if (!string.IsNullOrEmpty(AisType)) { writer.WriteElementString("AisType", AisType); }
            if (!string.IsNullOrEmpty(AisUrl)) { writer.WriteElementString("AisUrl", AisUrl); }
            if (!string.IsNullOrEmpty(Server)) { writer.WriteElementString("Server", Server); }
            if (!string.IsNullOrEmpty(Repository)) { writer.WriteElementString("Repository", Repository); }
            if (DiffFrom.HasValue) { writer.WriteElementString("DiffFrom", XmlConvert.ToString(DiffFrom.Value, XmlDateTimeSerializationMode.Local)); }
            // Created and Modified are always written, even when they still hold the default
            // DateTime.
            writer.WriteElementString("Created", XmlConvert.ToString(Created, XmlDateTimeSerializationMode.Local));
            writer.WriteElementString("Modified", XmlConvert.ToString(Modified, XmlDateTimeSerializationMode.Local));
            // The wrapper element is written only when there are items; ReadXml treats a missing
            // element as an empty list.
            if (FileMetadataList.Count > 0)
            {
                writer.WriteStartElement("FileMetadataList");
                foreach (var fm in FileMetadataList)
                {
                    fm.SaveToWriter(writer);
                }
                writer.WriteEndElement();
            }
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            if (reader == null) { throw new ArgumentNullException("reader"); }

            // MoveToContent skips whitespace, comments and the XML declaration, so the check sees
            // the manifest's own start element.
            var nType = reader.MoveToContent();
            if (nType != XmlNodeType.Element)
            {
                throw new InvalidDataException(string.Format("Invalid start node type '{0}', name '{1}'.", nType, reader.LocalName));
            }
            // Both values are taken before ReadStartElement moves the reader: isEmpty says whether
            // any children exist, and initialDepth marks where the loop must stop.
            bool isEmpty = reader.IsEmptyElement;
            int initialDepth = reader.Depth;

            // Every field is reset first, so an element missing from the input leaves a default
            // and not a value from an earlier read into the same instance.
            AisType = null;
            AisUrl = null;
            Server = null;
            Repository = null;
            DiffFrom = null;
            Created = default;
            Modified = default;
            FileMetadataList.Clear();

            string readVersion = reader.GetAttribute("Version");
            // A missing attribute gives null, which never equals "1", so that case throws as well.
            if (!string.Equals(readVersion, Version, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Format("Invalid manifest version '{0}', expected '{1}'.", readVersion, Version));
            }

            // Puts the reader back on the element node rather than an attribute before
            // ReadStartElement.
            reader.MoveToElement();
            reader.ReadStartElement();

            if (!isEmpty)
            {
                // ReadElementContentAs* calls already leave the reader on the next node, so Read
                // is called only when the current node is not an element; calling it there too
                // would skip the next element. Children sit at initialDepth + 1; at the root's end
                // tag the depth falls back to initialDepth and the loop exits.
                while (reader.Depth > initialDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        switch (reader.LocalName)
                        {
                            case nameof(AisType):
                                AisType = reader.ReadElementContentAsString();
                                break;
                            case nameof(AisUrl):
                                AisUrl = reader.ReadElementContentAsString();
                                break;
                            case nameof(Server):
                                Server = reader.ReadElementContentAsString();
                                break;
                            case nameof(Repository):
                                Repository = reader.ReadElementContentAsString();
                                break;
                            case nameof(DiffFrom):
                                // Parsed with the xs:dateTime rules, the same format
                                // XmlConvert.ToString writes in WriteXml.
                                DiffFrom = reader.ReadElementContentAsDateTime();
                                break;
                            case nameof(Created):
                                Created = reader.ReadElementContentAsDateTime();
                                break;
                            case nameof(Modified):
                                Modified = reader.ReadElementContentAsDateTime();
                                break;
                            case nameof(FileMetadataList):
                                // Each FileMetadata child is consumed by FileMetadata.ReadFromXml;
                                // ReadToNextSibling then moves to the next one until the list
                                // element ends. An empty <FileMetadataList/> is only stepped over.
                                if (reader.IsEmptyElement)
                                {
                                    reader.Read();
                                }
                                else if (reader.ReadToDescendant("FileMetadata"))
                                {
                                    do
                                    {
                                        var fm = FileMetadata.ReadFromXml(reader);
                                        FileMetadataList.Add(fm);
                                    } while (reader.ReadToNextSibling("FileMetadata"));
                                }
                                break;
                            // An unknown element is skipped together with its subtree, so extra
                            // elements don't stop the read.
                            default:
                                reader.Skip();
                                break;
                        }
                    }
                }
                // Consumes the manifest's closing tag, so the caller's reader ends up after this
                // element.
                nType = reader.MoveToContent();
                if (nType == XmlNodeType.EndElement)
                {
                    reader.ReadEndElement();
                }
            }
        }

        #endregion
    }
}
