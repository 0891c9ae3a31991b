/*
 * Holds file-level metadata for a repository entry (location parts, a file date, patient and visit
 * identifiers, signature details and a free tag) and converts it to and from XML. ToXml and
 * FillFromXml both go through an XmlPersistor built over this instance. The IXmlSerializable
 * methods below define the XML form. WriteXml leaves out every null, empty or default value.
 * ReadXml first resets every property, so an absent element reads back as null, or as Unknown for
 * the signature state. The two dates also have non-nullable interface views that map null to the
 * OLE Automation zero date.
 */
using VALVIVEX.Tools;
using VALVIVEX.Tools.Helpers;
using VALVIVEX.Tools.XML;
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ERepository
{
    /// <summary>
    /// Instances of this class represent externally-controlled data associated with CHR source files in the repository.
    /// </summary>
    [Serializable]
    [XmlRoot("FileNewMetadata", Namespace = "", IsNullable = false)]
    public sealed class FileNewMetadata : IFileNewMetadata, IXmlSerializable
    {
        #region IFileNewMetadata Members

        public string DirectoryName { get; set; }

        public string FileName { get; set; }

        public string FileExtension { get; set; }

        /// <summary>
        /// Null means no date. The XML writer and reader use only this nullable form, while the
        /// interface view below maps it to a plain DateTime.
        /// </summary>
        public DateTime? FileDate { get; set; }

        /// <summary>
        /// Interface view of FileDate. Reads return DateTime.FromOADate(0) when no date is set, and
        /// writing either that value or default(DateTime) clears the date. For example, assigning
        /// DateTime.MinValue stores null, and reading back through the interface then yields the
        /// OLE Automation zero date, not MinValue.
        /// </summary>
        DateTime IFileNewMetadata.FileDate
        {
            get { return FileDate == null ? DateTime.FromOADate(0) : (DateTime)FileDate; }
            set { FileDate = value == DateTime.FromOADate(0) || value == default(DateTime) ? (DateTime?)null : value; }
        }

        public string PatientID { get; set; }

        public string VisitID { get; set; }

        public string SignatureCertificateThumbprint { get; set; }

        public DateTime? SignatureExpiration { get; set; }

        /// <summary>
        /// Same mapping as the FileDate interface view: null is exposed as DateTime.FromOADate(0),
        /// and writing that value or default(DateTime) here stores null.
        /// </summary>
        DateTime IFileNewMetadata.SignatureExpiration
        {
            get { return SignatureExpiration == null ? DateTime.FromOADate(0) : (DateTime)SignatureExpiration; }
            set { SignatureExpiration = value == DateTime.FromOADate(0) || value == default(DateTime) ? (DateTime?)null : value; }
        }

        /// <summary>
        /// Starts as Unknown. WriteXml omits Unknown and ReadXml resets to it, so Unknown is what a
        /// missing SignatureState element means.
        /// </summary>
        public FileSignatureState SignatureState { get; set; } = FileSignatureState.Unknown;

        public string Tag { get; set; }

        /// <summary>
        /// Returns the XML without an XML declaration, since GetXmlPersistor sets
        /// OmitXmlDeclaration.
        /// </summary>
        public string ToXml()
        {
            return GetXmlPersistor().ToXml();
        }

        #endregion IFileNewMetadata Members

        /// <summary>
        /// Overwrites this instance from xml. Null, empty or white-space input throws
        /// ArgumentNullException before any property is touched.
        /// </summary>
        public void FillFromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                throw new ArgumentNullException(nameof(xml));
            GetXmlPersistor().FromXml(xml);
        }

        /// <summary>
        /// Returns a new persistor bound to this instance on each call, set to omit the XML
        /// declaration.
        /// </summary>
        public IXmlPersist GetXmlPersistor()
        {
            return new XmlPersistor<FileNewMetadata>(this) { OmitXmlDeclaration = true };
        }

        /// <summary>
        /// No schema is supplied; the element layout is defined only by ReadXml and WriteXml.
        /// </summary>
        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the reader on or before the FileNewMetadata element and leaves it after that
        /// element's end tag. Child elements may come in any order. An unknown one is skipped, and
        /// a repeated one overwrites the earlier value.
        /// </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            #region Parameter Check

            if (reader == null)
                throw new ArgumentNullException(nameof(reader));

            #endregion Parameter Check

            // MoveToContent steps over whitespace, comments and processing instructions; anything
            // other than an element here is rejected.
            var srcDepth = reader.MoveToContent();
            if (srcDepth != XmlNodeType.Element)
                throw new InvalidDataException($"Invalid start node type '{srcDepth}', name '{reader.LocalName}'.");
            // Captured before ReadStartElement, which consumes a self-closing element whole, so
            // the child loop must not run in that case.
            bool ret = reader.IsEmptyElement;
            int initDepth = reader.Depth;

            // Reset everything first because WriteXml omits empty values. Any element missing from
            // the input must leave its property at the default rather than at a value left from
            // before.
            DirectoryName = null;
            FileName = null;
            FileExtension = null;
            FileDate = null;
            PatientID = null;
            VisitID = null;
            SignatureCertificateThumbprint = null;
            SignatureExpiration = null;
            SignatureState = FileSignatureState.Unknown;
            Tag = null;

            reader.ReadStartElement();

            if (!ret)
            {
                // Runs until the reader climbs back to the root's depth, that is, reaches its end
                // tag. When already on an element it does not call Read, because each
                // ReadElementContentAs call below leaves the reader on the following node, and
                // reading again would skip a sibling. Text, whitespace and other nodes are stepped
                // over with Read.
                while (reader.Depth > initDepth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Each matched case reads the element's content and continues the loop
                        // from the node after it. Only an unmatched name falls through to Skip,
                        // which discards that element with all its children.
                        switch (reader.LocalName)
                        {
                            case "DirectoryName":
                                DirectoryName = reader.ReadElementContentAsString();
                                continue;
                            case "FileName":
                                FileName = reader.ReadElementContentAsString();
                                continue;
                            case "FileExtension":
                                FileExtension = reader.ReadElementContentAsString();
                                continue;
                            case "FileDate":
                                // Parsed as xs:dateTime; text that is not a valid date throws and
                                // stops the whole read.
                                FileDate = reader.ReadElementContentAsDateTime();
                                continue;
                            case "PatientID":
                                PatientID = reader.ReadElementContentAsString();
                                continue;
                            case "VisitID":
                                VisitID = reader.ReadElementContentAsString();
                                continue;
                            case "SignatureCertificateThumbprint":
                                SignatureCertificateThumbprint = reader.ReadElementContentAsString();
                                continue;
                            case "SignatureExpiration":
                                SignatureExpiration = reader.ReadElementContentAsDateTime();
                                continue;
                            case "SignatureState":
                                // The stored integer is cast straight to the enum, matching the
                                // integer that WriteXml writes.
                                SignatureState = (FileSignatureState)reader.ReadElementContentAsInt();
                                continue;
                            case "Tag":
                                Tag = reader.ReadElementContentAsString();
                                continue;
                        }
                        reader.Skip();
                    }
                }

                // After the loop the reader sits on the root's end tag; reading it leaves the
                // reader positioned after this element.
                srcDepth = reader.MoveToContent();
                if (srcDepth == XmlNodeType.EndElement)
                    reader.ReadEndElement();
            }
        }

        /// <summary>
        /// Writes only child elements; the enclosing FileNewMetadata element is written by the
        /// caller. A null or empty string and an Unknown state produce no element, so an empty
        /// string reads back as null.
        /// </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            #region Parameter Check

            if (writer == null)
                throw new ArgumentNullException(nameof(writer));

            #endregion Parameter Check

            #region DirectoryName

            if (!string.IsNullOrEmpty(DirectoryName))
                writer.WriteElementString("DirectoryName", DirectoryName);

            #endregion DirectoryName

            #region FileName

            if (!string.IsNullOrEmpty(FileName))
                writer.WriteElementString("FileName", FileName);

            #endregion FileName

            #region FileExtension

            if (!string.IsNullOrEmpty(FileExtension))
                writer.WriteElementString("FileExtension", FileExtension);

            #endregion FileExtension

            #region FileDate

            // Dates are written via XmlConvert in Local mode, that is, as local time with the
            // local offset.
            if (FileDate != null)
                writer.WriteElementString("FileDate", System.Xml.XmlConvert.ToString((DateTime)FileDate, XmlDateTimeSerializationMode.Local));

            #endregion FileDate

            #region PatientID

            if (!string.IsNullOrEmpty(PatientID))
                writer.WriteElementString("PatientID", PatientID);

            #endregion PatientID

            #region VisitID

            if (!string.IsNullOrEmpty(VisitID))
                writer.WriteElementString("VisitID", VisitID);

            #endregion VisitID

            #region SignatureCertificateThumbprint

            if (!string.IsNullOrEmpty(SignatureCertificateThumbprint))
                writer.WriteElementString("SignatureCertificateThumbprint", SignatureCertificateThumbprint);

            #endregion SignatureCertificateThumbprint

            #region SignatureExpiration

            if (SignatureExpiration != null)
                writer.WriteElementString("SignatureExpiration", System.Xml.XmlConvert.ToString((DateTime)SignatureExpiration, XmlDateTimeSerializationMode.Local));

            #endregion SignatureExpiration

            #region SignatureState

            // The state goes out as its integer value, matching the integer read in ReadXml.
            if (SignatureState != FileSignatureState.Unknown)
                writer.WriteElementString("SignatureState", System.Xml.XmlConvert.ToString((int)SignatureState));

            #endregion SignatureState

            #region Tag

            if (!string.IsNullOrEmpty(Tag))
                writer.WriteElementString("Tag", Tag);

            #endregion Tag
        }
    }
}
