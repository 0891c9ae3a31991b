/*
 * Declares the client's copies of the service's data contracts. They are property bags that
 * DataContractSerializer reads and writes by the contract Name and Namespace on each class, so
 * those strings must match what the server sends. Every class keeps incoming elements it does not
 * declare in ExtensionData and writes them back out. Members marked IsRequired must appear in any
 * message that is read; the rest fall back to null or their type's default. Only ExceptionDetailEx
 * has behaviour of its own: it renders its nested chain as text.
 */
namespace ERepository.ERepositoryServiceReference {
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="ContractVersionDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class ContractVersionDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        /// <summary>
        /// NonSerialized keeps this store of unknown elements out of [Serializable] binary copies;
        /// only DataContractSerializer fills and writes it.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Through IExtensibleDataObject the serializer puts here every incoming element this class
        /// does not declare, and writes them back when the same object is sent again. A value this
        /// client does not know therefore survives a read-modify-write round trip. Browsable(false)
        /// hides the property from property grids.
        /// </summary>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                // Assigning null drops the kept unknown elements, so they are not sent back.
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// IsRequired makes reading fail with a SerializationException when the element is missing,
        /// instead of silently leaving 0.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal int VersionNumber { get; set; }
        
        /// <summary>
        /// No Order is given, so members go on the wire alphabetically: ServerBuildTimeUtc is
        /// written before VersionNumber whatever their order in this class.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal System.DateTime ServerBuildTimeUtc { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="CallContextDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class CallContextDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// Each contract has its own store, so unknown elements read into one object never move to
        /// another.
        /// </summary>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Required, so a context without a ClientMachineName element is rejected on read.
        /// IsRequired checks only that the element is present, so a nil value still passes.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string ClientMachineName { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileIdentifierDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class FileIdentifierDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        /// <summary>
        /// The store belongs to this identifier instance, so copying just Repository and FileID
        /// into a new object loses any extra elements.
        /// </summary>
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Repository and FileID together name one file, the same pair the server-side FileMetadata
        /// carries, and both elements must be present.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string Repository { get; set; }
        
        /// <summary>
        /// An empty string counts as present; only a missing element fails the read.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string FileID { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileThumbnailDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class FileThumbnailDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Width, Height, Format and AlgorithmVersion are required value types, so a thumbnail
        /// message missing any of them fails to read rather than defaulting to zero.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal int Width { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal int Height { get; set; }
        
        /// <summary>
        /// The enum travels by member name, so a name this client's ThumbnailFormatDto lacks makes
        /// deserialization fail.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal ThumbnailFormatDto Format { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal int AlgorithmVersion { get; set; }
        
        /// <summary>
        /// Optional. The bytes travel as one base64 string, and a missing element leaves Data null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal byte[] Data { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileNewMetadataDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class FileNewMetadataDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Every member of a new-file description is optional. An unset one is still written, as a
        /// nil element, because EmitDefaultValue keeps its default of true.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string DirectoryName { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string FileName { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string FileExtension { get; set; }
        
        /// <summary>
        /// Nullable date: an absent or nil element both read back as null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> FileDate { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string SignatureCertificateThumbprint { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> SignatureExpiration { get; set; }
        
        /// <summary>
        /// Nullable enum, so "no state given" is null and stays distinct from every real state
        /// value.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<FileSignatureStateDto> SignatureState { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Tag { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileUpdateMetadataDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class FileUpdateMetadataDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// The same seven members the server's FileUpdateMetadata copies from its DTO, each
        /// optional.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> FileDate { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string SignatureCertificateThumbprint { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> SignatureExpiration { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<FileSignatureStateDto> SignatureState { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Tag { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="MetadataFilterDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class MetadataFilterDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Every criterion is optional. Value-type criteria are wrapped in Nullable so an unset one
        /// reads back as null, not zero or DateTime.MinValue.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Repository { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string FileID { get; set; }
        
        /// <summary>
        /// From and To members come in pairs over one value: FileDate, Modified, Created,
        /// SignatureExpiration and Length each have a From and a To member.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> FileDateFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> FileDateTo { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> ModifiedFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> ModifiedTo { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> CreatedFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> CreatedTo { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Creator { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string SignatureCertificateThumbprint { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> SignatureExpirationFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> SignatureExpirationTo { get; set; }
        
        /// <summary>
        /// Signature state is filtered through its own include enum rather than
        /// FileSignatureStateDto.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<FileSignatureStateIncludeDto> SignatureStateInclude { get; set; }
        
        /// <summary>
        /// Lengths are long, like FileMetadata.Length.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<long> LengthFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<long> LengthTo { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="SortDescriptorDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class SortDescriptorDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// Neither member is required. A missing PropertyName reads as null, and a missing
        /// Direction reads as default(SortDirectionDto), the value numbered zero.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PropertyName { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal SortDirectionDto Direction { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="LogFilterDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class LogFilterDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// TimeFrom and TimeTo are the optional pair over LogRecordDto.Time.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> TimeFrom { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> TimeTo { get; set; }
        
        /// <summary>
        /// ClientMachineName and AuthUserName match the same-named members of LogRecordDto.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string ClientMachineName { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string AuthUserName { get; set; }
        
        /// <summary>
        /// Null and an empty array differ on the wire: the first is a nil element, the second an
        /// element with no items.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal OperationTypeDto[] Operations { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Repository { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string FileID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID { get; set; }
    }
    
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="LogRecordDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class LogRecordDto : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// A record requires Time, ClientMachineName, AuthUserName, Operation, Repository and
        /// FileID; PatientID, VisitID, Parameters and Tag may be absent.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal System.DateTime Time { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string ClientMachineName { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string AuthUserName { get; set; }
        
        /// <summary>
        /// A required enum: an operation name that OperationTypeDto lacks fails the read of the
        /// whole record.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal OperationTypeDto Operation { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string Repository { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string FileID { get; set; }
        
        /// <summary>
        /// May be absent, in which case it reads as null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Parameters { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Tag { get; set; }
    }
    
    /// <summary>
    /// Fault detail of every operation (the server's ExceptionDetailEx, shaped as WCF's
    /// ExceptionDetail). The REST endpoint sends it as the whole response body.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="ExceptionDetailEx", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal partial class ExceptionDetailEx : object, global::System.Runtime.Serialization.IExtensibleDataObject {
        
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public global::System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        /// <summary>
        /// All five members are optional, so a partial fault body still reads, with its missing
        /// parts left null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string HelpLink { get; set; }
        
        /// <summary>
        /// Self-referencing: each level holds the next inner exception, and the chain ends where
        /// InnerException is null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal ExceptionDetailEx InnerException { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Message { get; set; }
        
        /// <summary>
        /// Kept as plain text and appended as-is by ToStringHelper.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string StackTrace { get; set; }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Type { get; set; }
        
        /// <summary>
        /// Here the resource string is the format itself, with the helper's text as its {0}, so
        /// where that text appears depends on the resource.
        /// </summary>
        public override string ToString() {
            return string.Format(global::System.Globalization.CultureInfo.InvariantCulture, ERepository.Properties.Resources.SFxExceptionDetailFormat, this.ToStringHelper(false));
        }
        
        /// <summary>
        /// Builds "Type: Message" for each level and chains inner levels after " ----&gt; ".
        /// </summary>
        private string ToStringHelper(bool isInner) {
            global::System.Text.StringBuilder sb = new global::System.Text.StringBuilder();
            sb.AppendFormat(global::System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}", this.Type, this.Message);
            if ((this.InnerException != null)) {
                sb.AppendFormat(global::System.Globalization.CultureInfo.InvariantCulture, " ----> {0}", this.InnerException.ToStringHelper(true));
            }
            else {
                // A level with no inner exception needs this newline, or its message would run
                // straight into its stack trace.
                sb.Append("\n");
            }
            sb.Append(this.StackTrace);
            // Only nested levels get the end-of-inner marker after their stack trace, so in a
            // two-level chain the outer stack follows the marker.
            if (isInner) {
                sb.AppendFormat(global::System.Globalization.CultureInfo.InvariantCulture, "\n   {0}\n", ERepository.Properties.Resources.SFxExceptionDetailEndOfInner);
            }
            return sb.ToString();
        }
    }
}
