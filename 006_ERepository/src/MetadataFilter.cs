/*
 * Holds a set of optional criteria for selecting repository files and carries them in three forms:
 * nullable properties for callers, the IMetadataFilter view, and XML. In the IMetadataFilter view
 * an unset date becomes DateTime.FromOADate(0) and an unset length becomes null text. ToXml and
 * FillFromXml hand the instance to XmlPersistor, while the IXmlSerializable members define the
 * element layout. WriteXml emits only the criteria that are set, and ReadXml first clears every
 * criterion, so missing elements read back as unset. DebuggerDisplay renders the set criteria as a
 * condition-like string for the debugger.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using VALVIVEX.Tools.Helpers;

namespace ERepository
{
    /// <summary>
    /// XML persistible metadata filter based on ERepository.FileService.DataContracts.
    /// </summary>  
    [Serializable]
    [XmlRoot("MetadataFilter", Namespace = "", IsNullable = false)]
    [DebuggerDisplay("{DebuggerDisplay}")]
    public sealed class MetadataFilter : IMetadataFilter, IXmlSerializable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataFilter">MetadataFilter</see> class.
        /// </summary>
        public MetadataFilter() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataFilter">MetadataFilter</see> class.
        /// </summary>
        public MetadataFilter(string repository, string fileID)
        {
            // No validation is done: null or empty values are stored as given, and WriteXml later
            // omits both.
            Repository = repository;
            FileID = fileID;
        }

        /// <summary>
        /// Returns new <see cref="MetadataFilter">MetadataFilter</see> instance with <see cref="Repository">Repository</see> 
        /// and <see cref="FileID">FileID</see> properties initialized by passed values.
        /// </summary>
        public static MetadataFilter OnID(string repository, string fileID)
        {
            // Shorthand for the two-argument constructor; every other criterion stays unset.
            return new MetadataFilter(repository, fileID);
        }

        #region Public properties

        public string Repository { get; set; }

        public string FileID { get; set; }

        public DateTime? FileDateFrom { get; set; }

        /// <summary>
        /// The interface has no nullable date, so DateTime.FromOADate(0) is used as its unset value
        /// in both directions. Reading null yields that date, and writing that exact date stores
        /// null, so a real bound equal to it cannot be kept. Every date pair below uses the same
        /// mapping.
        /// </summary>
        DateTime IMetadataFilter.FileDateFrom
        {
            get { return FileDateFrom ?? DateTime.FromOADate(0); }
            set { FileDateFrom = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public DateTime? FileDateTo { get; set; }

        /// <summary>
        /// Upper bound of the file-date range; DebuggerDisplay shows it as an exclusive limit
        /// (&lt;).
        /// </summary>
        DateTime IMetadataFilter.FileDateTo
        {
            get { return FileDateTo ?? DateTime.FromOADate(0); }
            set { FileDateTo = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public string PatientID { get; set; }

        public string VisitID { get; set; }

        public DateTime? ModifiedFrom { get; set; }

        DateTime IMetadataFilter.ModifiedFrom
        {
            get { return ModifiedFrom ?? DateTime.FromOADate(0); }
            set { ModifiedFrom = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public DateTime? ModifiedTo { get; set; }

        DateTime IMetadataFilter.ModifiedTo
        {
            get { return ModifiedTo ?? DateTime.FromOADate(0); }
            set { ModifiedTo = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public DateTime? CreatedFrom { get; set; }

        DateTime IMetadataFilter.CreatedFrom
        {
            get { return CreatedFrom ?? DateTime.FromOADate(0); }
            set { CreatedFrom = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public DateTime? CreatedTo { get; set; }

        DateTime IMetadataFilter.CreatedTo
        {
            get { return CreatedTo ?? DateTime.FromOADate(0); }
            set { CreatedTo = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public string Creator { get; set; }

        public string SignatureCertificateThumbprint { get; set; }

        public DateTime? SignatureExpirationFrom { get; set; }

        DateTime IMetadataFilter.SignatureExpirationFrom
        {
            get { return SignatureExpirationFrom ?? DateTime.FromOADate(0); }
            set { SignatureExpirationFrom = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        public DateTime? SignatureExpirationTo { get; set; }

        DateTime IMetadataFilter.SignatureExpirationTo
        {
            get { return SignatureExpirationTo ?? DateTime.FromOADate(0); }
            set { SignatureExpirationTo = value == DateTime.FromOADate(0) ? (DateTime?)null : value; }
        }

        /// <summary>
        /// Bit flags selecting which signature states match. DebuggerDisplay tests five individual
        /// flags, and ReadXml resets the value to Any when the element is absent.
        /// </summary>
        public FileSignatureStateInclude SignatureStateInclude { get; set; }

        public long? LengthFrom { get; set; }

        /// <summary>
        /// The interface carries lengths as text. The getter formats with the invariant culture, so
        /// 1048576 becomes "1048576" with no group separators. The setter treats null, empty or
        /// whitespace as unset and otherwise uses long.Parse, which throws FormatException for
        /// non-numeric text and OverflowException beyond the range of long.
        /// </summary>
        string IMetadataFilter.LengthFrom
        {
            get { return LengthFrom != null ? LengthFrom.Value.ToString(NumberFormatInfo.InvariantInfo) : null; }
            set{ LengthFrom = !string.IsNullOrWhiteSpace(value) ? long.Parse(value, NumberFormatInfo.InvariantInfo) : (long?) null; }
        }

        public long? LengthTo { get; set; }

        /// <summary>
        /// Same text mapping as LengthFrom; DebuggerDisplay shows this upper bound as inclusive
        /// (&lt;=).
        /// </summary>
        string IMetadataFilter.LengthTo
        {
            get { return LengthTo != null ? LengthTo.Value.ToString(NumberFormatInfo.InvariantInfo) : null; }
            set{ LengthTo = !string.IsNullOrWhiteSpace(value) ? long.Parse(value, NumberFormatInfo.InvariantInfo) : (long?)null; }
        }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Returns an XML representation of this instance.
        /// </summary>
        public string ToXml()
        {
            // The persistor wraps this instance, with OmitXmlDeclaration set to true before ToXml
            // is called.
            return new XmlPersistor<MetadataFilter>(this) {OmitXmlDeclaration = true}.ToXml();
        }

        /// <summary>
        /// Fills this instance by values described by given XML representation.
        /// </summary>
        public void FillFromXml(string xml)
        {
            // Null, empty and whitespace-only input are all rejected with ArgumentNullException
            // before any property changes, so blank input leaves the instance untouched.
            if (string.IsNullOrWhiteSpace(xml)) 
                throw new ArgumentNullException("xml");

            // The persistor is built around this instance and the result of FromXml is not used,
            // so the call works on the existing object rather than producing a new filter.
            var persistor = new XmlPersistor<MetadataFilter>(this);
            persistor.FromXml(xml);
        }

        #endregion

        #region IXmlSerializable implementation

        /// <summary>
        /// Returning null is the usual IXmlSerializable answer when no schema is supplied.
        /// </summary>
        XmlSchema IXmlSerializable.GetSchema() => null;

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            if (reader == null) 
                throw new ArgumentNullException("reader");

            // Move to the current element node.
            var nodeType = reader.MoveToContent();
            // Anything other than an element at this point, such as the end of input, is rejected
            // with InvalidDataException naming the node type and local name.
            if (nodeType != XmlNodeType.Element) 
                throw new InvalidDataException($"Invalid start node type '{nodeType}', name '{reader.LocalName}'.");

            // Both values must be captured before ReadStartElement moves the reader off the start
            // tag. The depth later tells the loop when it has come back to this element's end tag.
            bool isEmpty = reader.IsEmptyElement;
            var depth = reader.Depth;

            // Every criterion is cleared first, so elements absent from the XML read back as unset
            // rather than keeping earlier values; this matches WriteXml, which omits unset
            // criteria. If a later read throws, the instance is left partly filled.
            Repository = null;
            FileID = null;
            FileDateFrom = null;
            FileDateTo = null;
            PatientID = null;
            VisitID = null;
            ModifiedFrom = null;
            ModifiedTo = null;
            CreatedFrom = null;
            CreatedTo = null;
            Creator = null;
            SignatureCertificateThumbprint = null;
            SignatureExpirationFrom = null;
            SignatureExpirationTo = null;
            SignatureStateInclude = FileSignatureStateInclude.Any;
            LengthFrom = null;
            LengthTo = null;

            // MoveToContent() does not move from the start element node. 
            // Read the start element node and move to the child element.
            reader.ReadStartElement();
            // Handle the "empty" state of the element, that is, <MetadataFilter />.

            if (!isEmpty)
            {
                // Loops while the reader is inside this element. The NodeType test comes first
                // because each ReadElementContentAs call already leaves the reader on the node
                // after the consumed end tag; if that node is the next sibling element, calling
                // Read would step past it and lose it. Non-element nodes such as whitespace or
                // comments are passed over by Read. The loop ends back at the start depth on this
                // element's end tag, or when Read returns false at end of input.
                while (reader.Depth > depth && (reader.NodeType == XmlNodeType.Element || reader.Read()))
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Elements are matched by local name only and in any order; a repeated
                        // element overwrites the earlier value.
                        switch (reader.LocalName)
                        {
                            case "Repository":
                                Repository = reader.ReadElementContentAsString();
                                break;
                            case "FileID":
                                FileID = reader.ReadElementContentAsString();
                                break;
                            case "FileDateFrom":
                                // Malformed date text makes this read throw, which aborts ReadXml
                                // with the criteria read so far already set.
                                FileDateFrom = reader.ReadElementContentAsDateTime();
                                break;
                            case "FileDateTo":
                                FileDateTo = reader.ReadElementContentAsDateTime();
                                break;
                            case "PatientID":
                                PatientID = reader.ReadElementContentAsString();
                                break;
                            case "VisitID":
                                VisitID = reader.ReadElementContentAsString();
                                break;
                            case "ModifiedFrom":
                                ModifiedFrom = reader.ReadElementContentAsDateTime();
                                break;
                            case "ModifiedTo":
                                ModifiedTo = reader.ReadElementContentAsDateTime();
                                break;
                            case "CreatedFrom":
                                CreatedFrom = reader.ReadElementContentAsDateTime();
                                break;
                            case "CreatedTo":
                                CreatedTo = reader.ReadElementContentAsDateTime();
                                break;
                            case "Creator":
                                Creator = reader.ReadElementContentAsString();
                                break;
                            case "SignatureCertificateThumbprint":
                                SignatureCertificateThumbprint = reader.ReadElementContentAsString();
                                break;
                            case "SignatureExpirationFrom":
                                SignatureExpirationFrom = reader.ReadElementContentAsDateTime();
                                break;
                            case "SignatureExpirationTo":
                                SignatureExpirationTo = reader.ReadElementContentAsDateTime();
                                break;
                            case "SignatureStateInclude":
                                // The integer is cast without a range check, so any value,
                                // including undefined flag combinations, is accepted.
                                SignatureStateInclude = (FileSignatureStateInclude) reader.ReadElementContentAsInt();
                                break;
                            case "LengthFrom":
                                LengthFrom = reader.ReadElementContentAsLong();
                                break;
                            case "LengthTo":
                                LengthTo = reader.ReadElementContentAsLong();
                                break;
                            default:
                                // An unknown element is skipped together with its whole subtree,
                                // leaving the reader on the following node as the loop condition
                                // expects.
                                reader.Skip();
                                break;
                        }
                    }
                }
                // Move to the end element node.
                nodeType = reader.MoveToContent();
                // Only an end tag is consumed here; if the loop stopped at end of input there is
                // nothing left to read.
                if (nodeType == XmlNodeType.EndElement)
                {
                    // Read the end element node.
                    reader.ReadEndElement();
                }
            }
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            if (writer == null) 
                throw new ArgumentNullException("writer");

            // Strings are omitted when null or empty, so an empty string set before writing reads
            // back as null.
            if (!string.IsNullOrEmpty(Repository))
                writer.WriteElementString("Repository", Repository);

            if (!string.IsNullOrEmpty(FileID))
                writer.WriteElementString("FileID", FileID);

            // Dates are written in Local mode, so the text carries the writing machine's UTC
            // offset (on a UTC+01:00 machine it ends in +01:00), and values of kind Utc are
            // converted to local time first.
            if (FileDateFrom != null)
                writer.WriteElementString("FileDateFrom", XmlConvert.ToString(FileDateFrom.Value, XmlDateTimeSerializationMode.Local));

            if (FileDateTo != null)
                writer.WriteElementString("FileDateTo", XmlConvert.ToString(FileDateTo.Value, XmlDateTimeSerializationMode.Local));

            if (!string.IsNullOrEmpty(PatientID))
                writer.WriteElementString("PatientID", PatientID);

            if (!string.IsNullOrEmpty(VisitID))
                writer.WriteElementString("VisitID", VisitID);

            if (ModifiedFrom != null)
                writer.WriteElementString("ModifiedFrom", XmlConvert.ToString(ModifiedFrom.Value, XmlDateTimeSerializationMode.Local));

            if (ModifiedTo != null)
                writer.WriteElementString("ModifiedTo", XmlConvert.ToString(ModifiedTo.Value, XmlDateTimeSerializationMode.Local));

            if (CreatedFrom != null)
                writer.WriteElementString("CreatedFrom", XmlConvert.ToString(CreatedFrom.Value, XmlDateTimeSerializationMode.Local));

            if (CreatedTo != null)
                writer.WriteElementString("CreatedTo", XmlConvert.ToString(CreatedTo.Value, XmlDateTimeSerializationMode.Local));

            if (!string.IsNullOrEmpty(Creator))
                writer.WriteElementString("Creator", Creator);

            if (!string.IsNullOrEmpty(SignatureCertificateThumbprint))
                writer.WriteElementString("SignatureCertificateThumbprint", SignatureCertificateThumbprint);

            if (SignatureExpirationFrom != null)
                writer.WriteElementString("SignatureExpirationFrom", XmlConvert.ToString(SignatureExpirationFrom.Value, XmlDateTimeSerializationMode.Local));

            if (SignatureExpirationTo != null)
                writer.WriteElementString("SignatureExpirationTo", XmlConvert.ToString(SignatureExpirationTo.Value, XmlDateTimeSerializationMode.Local));

            // The flags are written as their integer value and only when nonzero; when the element
            // is omitted, ReadXml sets Any.
            if (SignatureStateInclude != 0)
                writer.WriteElementString("SignatureStateInclude", XmlConvert.ToString((int)SignatureStateInclude));


            // XmlConvert gives culture-independent digits that ReadElementContentAsLong parses
            // back.
            if (LengthFrom.HasValue)
                writer.WriteElementString("LengthFrom", XmlConvert.ToString(LengthFrom.Value));

            if (LengthTo.HasValue)
                writer.WriteElementString("LengthTo", XmlConvert.ToString(LengthTo.Value));
        }

        #endregion

        #region Private properties

        internal string DebuggerDisplay
        {
            get
            {
                // Each set criterion is appended with " AND " between terms. Text criteria use =,
                // lower bounds use >=, date upper bounds use < and length upper bounds use <=.
                // Whitespace-only strings are left out here, although WriteXml still writes them.
                var text = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(Repository))
                {
                    text.AppendFormat("Repository = '{0}'", Repository);
                }
                if (!string.IsNullOrWhiteSpace(FileID))
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("FileID = '{0}'", FileID);
                }
                if (FileDateFrom != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    // Dates appear in the current culture's default DateTime format.
                    text.AppendFormat("FileDate >= '{0}'", FileDateFrom);
                }
                if (FileDateTo != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("FileDate < '{0}'", FileDateTo);
                }
                if (!string.IsNullOrWhiteSpace(PatientID))
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("PatientID = '{0}'", PatientID);
                }
                if (!string.IsNullOrWhiteSpace(VisitID))
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("VisitID = '{0}'", VisitID);
                }
                if (ModifiedFrom != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Modified >= '{0}'", ModifiedFrom);
                }
                if (ModifiedTo != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Modified < '{0}'", ModifiedTo);
                }
                if (CreatedFrom != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Created >= '{0}'", CreatedFrom);
                }
                if (CreatedTo != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Created < '{0}'", CreatedTo);
                }
                if (!string.IsNullOrWhiteSpace(Creator))
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Creator = '{0}'", Creator);
                }

                if (!string.IsNullOrWhiteSpace(SignatureCertificateThumbprint))
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("SignatureCertificateThumbprint = '{0}'", SignatureCertificateThumbprint);
                }

                if (SignatureExpirationFrom != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("SignatureExpiration >= '{0}'", SignatureExpirationFrom);
                }

                if (SignatureExpirationTo != null)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("SignatureExpiration < '{0}'", SignatureExpirationTo);
                }

                var flags = SignatureStateInclude;

                // The signature flags form one parenthesized OR group. Each matching flag adds a
                // term ended by AppendLine, and orStr switches to " OR " once a term is written,
                // which also tells the closing test that at least one term exists. With no earlier
                // terms and flags NotSigned|SignedWithTimestamp, the output is "(SignatureState =
                // 0", a newline, " OR SignatureState = 2", a newline, then ")". Nonzero flags that
                // match none of the five tested bits add nothing.
                if (flags != 0)
                {
                    string orStr = text.Length > 0 ? "AND (" : "(";

                    if ((flags & FileSignatureStateInclude.Unknown) != 0)
                    {
                        text.Append(orStr);
                        text.AppendLine("SignatureState IS NULL");
                        orStr = " OR ";
                    }

                    if ((flags & FileSignatureStateInclude.NotSigned) != 0)
                    {
                        text.Append(orStr);
                        text.AppendLine("SignatureState = 0");
                        orStr = " OR ";
                    }

                    if ((flags & FileSignatureStateInclude.SignedWithoutTimestamp) != 0)
                    {
                        text.Append(orStr);
                        text.AppendLine("SignatureState = 1");
                        orStr = " OR ";
                    }

                    if ((flags & FileSignatureStateInclude.SignedWithTimestamp) != 0)
                    {
                        text.Append(orStr);
                        text.AppendLine("SignatureState = 2");
                        orStr = " OR ";
                    }

                    if ((flags & FileSignatureStateInclude.Unrecognized) != 0)
                    {
                        text.Append(orStr);
                        text.AppendLine("SignatureState = 3");
                        orStr = " OR ";
                    }

                    if (orStr == " OR ")
                        text.Append(")");
                }

                if (LengthFrom.HasValue)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    // Lengths are appended as bare numbers, without the quotes used for the other
                    // criteria.
                    text.AppendFormat("Length >= {0}", LengthFrom.Value);
                }

                if (LengthTo.HasValue)
                {
                    if (text.Length > 0)
                        text.Append(" AND ");
                    text.AppendFormat("Length <= {0}", LengthTo.Value);
                }

                return text.ToString();
            }
        }

        #endregion 
    }
}
