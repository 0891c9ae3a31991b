/*
 * A data record describing one stored file (identifiers, path, timestamps, hash, optional
 * signature details, tag and thumbnail) as exchanged with a remote service via data-contract
 * serialization. Each private field backs one property, and each setter raises PropertyChanged
 * only when the new value differs from the stored one, so bound views refresh only on real
 * changes. Unknown elements from incoming messages are kept in ExtensionData, so they can
 * round-trip when the same object is sent back.
 */
namespace ERepository.ERepositoryServiceReference {

    /// <summary>
    /// The debugger steps over these members instead of into them, so stepping through calling code
    /// does not stop inside each trivial getter and setter.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [global::System.Runtime.Serialization.DataContractAttribute(Name="FileMetadataDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    [global::System.SerializableAttribute()]
    internal class FileMetadataDto : object, global::System.Runtime.Serialization.IExtensibleDataObject, global::System.ComponentModel.INotifyPropertyChanged {
        
        /// <summary>
        /// Marked NonSerialized so binary serialization skips the extension bag; only the
        /// data-contract serializer fills and writes it.
        /// </summary>
        [global::System.NonSerializedAttribute()]
        private global::System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private System.DateTime CreatedField;
        
        private string CreatorField;

        /// <summary>
        /// OptionalField lets binary deserialization accept older streams that lack this field,
        /// leaving it null rather than failing; the other optional fields below follow the same
        /// rule.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> FileDateField;

        private string FileIDField;
        
        private string FilePathField;

        /// <summary>
        /// Absent in an older stream, this stays 0, which cannot be told apart from a real empty
        /// file.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private long LengthField;

        private System.DateTime ModifiedField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PatientIDField;
        
        private string RepositoryField;
        
        private string Sha256Field;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SignatureCertificateThumbprintField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<System.DateTime> SignatureExpirationField;

        /// <summary>
        /// Nullable, so "no signature state reported" (null) is distinct from every defined state
        /// value.
        /// </summary>
        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Nullable<FileSignatureStateDto> SignatureStateField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TagField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private FileThumbnailDto ThumbnailField;

        [global::System.Runtime.Serialization.OptionalFieldAttribute()]
        private string VisitIDField;
        
        /// <summary>
        /// Filled by the serializer with any elements this type does not declare; keeping the
        /// object and sending it back writes them out again.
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
        /// IsRequired makes deserialization throw if the element is missing, instead of leaving
        /// DateTime.MinValue; the other required members behave the same. Without an explicit
        /// Order, members go on the wire in alphabetical order, Created first.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal System.DateTime Created {
            get {
                return this.CreatedField;
            }
            set {
                // DateTime.Equals compares ticks, so reassigning the same moment raises no event.
                if ((this.CreatedField.Equals(value) != true)) {
                    this.CreatedField = value;
                    this.RaisePropertyChanged("Created");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string Creator {
            get {
                return this.CreatorField;
            }
            set {
                // Strings are compared by reference, not text: assigning the same instance is
                // ignored, but a separate string with identical characters still counts as a
                // change and raises the event.
                if ((object.ReferenceEquals(this.CreatorField, value) != true)) {
                    this.CreatorField = value;
                    this.RaisePropertyChanged("Creator");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> FileDate {
            get {
                return this.FileDateField;
            }
            set {
                // Nullable Equals treats two nulls as equal, so null to null raises nothing, while
                // null to a date, or one date to another, does.
                if ((this.FileDateField.Equals(value) != true)) {
                    this.FileDateField = value;
                    this.RaisePropertyChanged("FileDate");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string FileID {
            get {
                return this.FileIDField;
            }
            set {
                if ((object.ReferenceEquals(this.FileIDField, value) != true)) {
                    this.FileIDField = value;
                    this.RaisePropertyChanged("FileID");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string FilePath {
            get {
                return this.FilePathField;
            }
            set {
                if ((object.ReferenceEquals(this.FilePathField, value) != true)) {
                    this.FilePathField = value;
                    this.RaisePropertyChanged("FilePath");
                }
            }
        }
        
        /// <summary>
        /// Not required, so a reply without this element leaves Length at 0.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal long Length {
            get {
                return this.LengthField;
            }
            set {
                // For example, with Length at 1024, setting 1024 again raises nothing, while
                // setting 2048 stores it and raises PropertyChanged with "Length".
                if ((this.LengthField.Equals(value) != true)) {
                    this.LengthField = value;
                    this.RaisePropertyChanged("Length");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal System.DateTime Modified {
            get {
                return this.ModifiedField;
            }
            set {
                if ((this.ModifiedField.Equals(value) != true)) {
                    this.ModifiedField = value;
                    this.RaisePropertyChanged("Modified");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string PatientID {
            get {
                return this.PatientIDField;
            }
            set {
                if ((object.ReferenceEquals(this.PatientIDField, value) != true)) {
                    this.PatientIDField = value;
                    this.RaisePropertyChanged("PatientID");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string Repository {
            get {
                return this.RepositoryField;
            }
            set {
                if ((object.ReferenceEquals(this.RepositoryField, value) != true)) {
                    this.RepositoryField = value;
                    this.RaisePropertyChanged("Repository");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        internal string Sha256 {
            get {
                return this.Sha256Field;
            }
            set {
                if ((object.ReferenceEquals(this.Sha256Field, value) != true)) {
                    this.Sha256Field = value;
                    this.RaisePropertyChanged("Sha256");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string SignatureCertificateThumbprint {
            get {
                return this.SignatureCertificateThumbprintField;
            }
            set {
                if ((object.ReferenceEquals(this.SignatureCertificateThumbprintField, value) != true)) {
                    this.SignatureCertificateThumbprintField = value;
                    this.RaisePropertyChanged("SignatureCertificateThumbprint");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<System.DateTime> SignatureExpiration {
            get {
                return this.SignatureExpirationField;
            }
            set {
                if ((this.SignatureExpirationField.Equals(value) != true)) {
                    this.SignatureExpirationField = value;
                    this.RaisePropertyChanged("SignatureExpiration");
                }
            }
        }
        
        /// <summary>
        /// State, certificate thumbprint and expiration are separate optional members, so any
        /// combination of them may be present or null in a given message.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal System.Nullable<FileSignatureStateDto> SignatureState {
            get {
                return this.SignatureStateField;
            }
            set {
                // Two nulls, or the same enum value, compare equal here, so only a real state
                // change is reported.
                if ((this.SignatureStateField.Equals(value) != true)) {
                    this.SignatureStateField = value;
                    this.RaisePropertyChanged("SignatureState");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string Tag {
            get {
                return this.TagField;
            }
            set {
                if ((object.ReferenceEquals(this.TagField, value) != true)) {
                    this.TagField = value;
                    this.RaisePropertyChanged("Tag");
                }
            }
        }
        
        /// <summary>
        /// Reference comparison only: changing members inside the existing thumbnail object raises
        /// no event on this record.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal FileThumbnailDto Thumbnail {
            get {
                return this.ThumbnailField;
            }
            set {
                if ((object.ReferenceEquals(this.ThumbnailField, value) != true)) {
                    this.ThumbnailField = value;
                    this.RaisePropertyChanged("Thumbnail");
                }
            }
        }
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        internal string VisitID {
            get {
                return this.VisitIDField;
            }
            set {
                if ((object.ReferenceEquals(this.VisitIDField, value) != true)) {
                    this.VisitIDField = value;
                    this.RaisePropertyChanged("VisitID");
                }
            }
        }
        
        /// <summary>
        /// Any setter below may invoke this; handlers run synchronously on the thread that assigned
        /// the property.
        /// </summary>
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Takes the property name as written in each setter, so renaming a property without its
        /// string leaves listeners watching the wrong name.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName) {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            global::System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                // Each call allocates new event arguments carrying only the name; listeners read
                // the new value back from the property itself.
                propertyChanged(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
