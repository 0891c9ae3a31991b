/*
 * Defines the data contracts exchanged by the service. They cover version and call context, file
 * identifiers, file metadata and thumbnails, request shapes for creating, updating and filtering
 * files, sort descriptors, and audit log filters and records. Every contract uses the namespace
 * from Config.NAMESPACE, so all of them serialize under one XML namespace. Outbound data comes
 * from persistence objects (FileMetadata, FileThumbnail, LogRecord) through internal copy
 * constructors, which fill each member and convert enums by explicit cast; FileMetadataDto nests a
 * FileThumbnailDto built the same way. Members marked IsRequired make the data contract serializer
 * reject a message that omits them, while the others keep their type's default when absent.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using ERepositoryServer.Persistence;
using System.Web;
using VALVIVEX.Tools;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Activation;

namespace ERepositoryServer
{
    [DataContract(Namespace = Config.NAMESPACE)]
    public class ContractVersionDto
    {
        /// <summary>
        /// Both members are required, so a reply without them fails deserialization instead of
        /// quietly yielding 0 or DateTime.MinValue.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int VersionNumber { get; set; }

        /// <summary>
        /// Date and time when the binary (build) was compiled
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime ServerBuildTimeUtc { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class CallContextDto
    {
        /// <summary>
        /// The element must be present in every incoming call context, or the serializer rejects
        /// the message before any operation code runs.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ClientMachineName { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class FileIdentifierDto
    {
        /// <summary>
        /// Only required presence is enforced here; unlike the FileIdentifier constructor, nothing
        /// in this contract rejects blank or whitespace values.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Repository { get; set; }

        [DataMember(IsRequired = true)]
        public string FileID { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class FileMetadataDto
    {
        /// <summary>
        /// Declaring the internal copy constructor removes the compiler's implicit parameterless
        /// one, so this empty public constructor is what lets code outside the assembly create an
        /// instance.
        /// </summary>
        public FileMetadataDto()
        {   }

        /// <summary>
        /// Copies the persistence object member by member; metadata must not be null, because its
        /// members are read without a check.
        /// </summary>
        internal FileMetadataDto(FileMetadata metadata)
        {
            this.Repository = metadata.Repository;
            this.FileID = metadata.FileID;
            this.FilePath = metadata.FilePath;
            this.FileDate = metadata.FileDate;
            this.PatientID = metadata.PatientID;
            this.VisitID = metadata.VisitID;
            this.Modified = metadata.Modified;
            this.Created = metadata.Created;
            this.Creator = metadata.Creator;
            this.Sha256 = metadata.Sha256;
            this.SignatureCertificateThumbprint = metadata.SignatureCertificateThumbprint;
            this.SignatureExpiration = metadata.SignatureExpiration;
            // A missing signature state stays null; a present one is unwrapped with Value and cast
            // to the contract enum.
            this.SignatureState = metadata.SignatureState == null ? null : (FileSignatureStateDto?)metadata.SignatureState.Value;
            this.Length = metadata.Length;
            // A thumbnail is wrapped in its own contract only when present; otherwise Thumbnail
            // stays null.
            this.Thumbnail = metadata.Thumbnail == null ? null : new FileThumbnailDto(metadata.Thumbnail);
            this.Tag = metadata.Tag;
        }

        [DataMember(IsRequired = true)]
        public string Repository { get; set; }

        [DataMember(IsRequired = true)]
        public string FileID { get; set; }

        [DataMember(IsRequired = true)]
        public string FilePath { get; set; }

        /// <summary>
        /// Optional members such as this one may be absent from an incoming message and then remain
        /// null.
        /// </summary>
        [DataMember()]
        public DateTime? FileDate { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime Modified { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime Created { get; set; }

        [DataMember(IsRequired = true)]
        public string Creator { get; set; }

        [DataMember(IsRequired = true)]
        public string Sha256 { get; set; }

        [DataMember()]
        public string SignatureCertificateThumbprint { get; set; }

        [DataMember()]
        public DateTime? SignatureExpiration { get; set; }

        [DataMember()]
        public FileSignatureStateDto? SignatureState { get; set; }

        /// <summary>
        /// Length is optional but not nullable, so a message without it produces 0 rather than
        /// null.
        /// </summary>
        [DataMember()]
        public long Length { get; set; }

        [DataMember()]
        public FileThumbnailDto Thumbnail { get; set; }

        [DataMember()]
        public string Tag { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class FileThumbnailDto
    {
        public FileThumbnailDto()
        {   }

        /// <summary>
        /// Copies dimensions, algorithm version and data, and converts Format with an explicit cast
        /// to the contract enum; thumbnail must not be null.
        /// </summary>
        internal FileThumbnailDto(FileThumbnail thumbnail)
        {
            this.Width = thumbnail.Width;
            this.Height = thumbnail.Height;
            this.Format = (ThumbnailFormatDto)thumbnail.Format;
            this.AlgorithmVersion = thumbnail.AlgorithmVersion;
            this.Data = thumbnail.Data;
        }

        [DataMember(IsRequired = true)]
        public int Width { get; set; }

        [DataMember(IsRequired = true)]
        public int Height { get; set; }

        [DataMember(IsRequired = true)]
        public ThumbnailFormatDto Format { get; set; }

        [DataMember(IsRequired = true)]
        public int AlgorithmVersion { get; set; }

        /// <summary>
        /// Data is the only optional member, so a thumbnail can describe size and format without
        /// carrying image bytes.
        /// </summary>
        [DataMember(IsRequired = false)]
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Carries what a caller supplies for a new file. The path arrives as directory, name and
    /// extension parts, and there are no repository, FileID, hash, length, creator or timestamp
    /// members as in FileMetadataDto. Every member is optional.
    /// </summary>
    [DataContract(Namespace = Config.NAMESPACE)]
    public class FileNewMetadataDto
    {
        [DataMember()]
        public string DirectoryName { get; set; }

        [DataMember()]
        public string FileName { get; set; }

        [DataMember()]
        public string FileExtension { get; set; }

        [DataMember()]
        public DateTime? FileDate { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }

        [DataMember()]
        public string SignatureCertificateThumbprint { get; set; }

        [DataMember()]
        public DateTime? SignatureExpiration { get; set; }

        [DataMember()]
        public FileSignatureStateDto? SignatureState { get; set; }

        [DataMember()]
        public string Tag { get; set; }
    }

    /// <summary>
    /// Holds only the editable subset of metadata; every member is a reference or nullable type, so
    /// each one can be left out of a message.
    /// </summary>
    [DataContract(Namespace = Config.NAMESPACE)]
    public class FileUpdateMetadataDto
    {
        [DataMember()]
        public DateTime? FileDate { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }

        [DataMember()]
        public string SignatureCertificateThumbprint { get; set; }

        [DataMember()]
        public DateTime? SignatureExpiration { get; set; }

        [DataMember()]
        public FileSignatureStateDto? SignatureState { get; set; }

        [DataMember()]
        public string Tag { get; set; }
    }

    /// <summary>
    /// Every criterion is optional. Ranges come as From/To pairs for file date, modification,
    /// creation, signature expiration and length, and signature state uses its own include enum
    /// instead of FileSignatureStateDto.
    /// </summary>
    [DataContract(Namespace = Config.NAMESPACE)]
    public class MetadataFilterDto
    {
        [DataMember()]
        public string Repository { get; set; }

        [DataMember()]
        public string FileID { get; set; }

        [DataMember()]
        public DateTime? FileDateFrom { get; set; }

        [DataMember()]
        public DateTime? FileDateTo { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }

        [DataMember()]
        public DateTime? ModifiedFrom { get; set; }

        [DataMember()]
        public DateTime? ModifiedTo { get; set; }

        [DataMember()]
        public DateTime? CreatedFrom { get; set; }

        [DataMember()]
        public DateTime? CreatedTo { get; set; }

        [DataMember()]
        public string Creator { get; set; }

        [DataMember()]
        public string SignatureCertificateThumbprint { get; set; }

        [DataMember()]
        public DateTime? SignatureExpirationFrom { get; set; }

        [DataMember()]
        public DateTime? SignatureExpirationTo { get; set; }

        [DataMember()]
        public FileSignatureStateIncludeDto? SignatureStateInclude { get; set; }

        [DataMember()]
        public long? LengthFrom { get; set; }

        [DataMember()]
        public long? LengthTo { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class SortDescriptorDto
    {
        [DataMember()]
        public string PropertyName { get; set; }

        /// <summary>
        /// Direction is not nullable, so an omitted value deserializes as the enum's zero value.
        /// </summary>
        [DataMember()]
        public SortDirectionDto Direction { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class LogFilterDto
    {
        [DataMember()]
        public DateTime? TimeFrom { get; set; }

        [DataMember()]
        public DateTime? TimeTo { get; set; }

        [DataMember()]
        public string ClientMachineName { get; set; }

        [DataMember()]
        public string AuthUserName { get; set; }

        /// <summary>
        /// An array lets one filter match several operation types at once; it is null when the
        /// element is left out.
        /// </summary>
        [DataMember()]
        public OperationTypeDto[] Operations { get; set; }

        [DataMember()]
        public string Repository { get; set; }

        [DataMember()]
        public string FileID { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }
    }

    [DataContract(Namespace = Config.NAMESPACE)]
    public class LogRecordDto
    {
        public LogRecordDto()
        { }

        /// <summary>
        /// Builds a reply record from the persistence record and converts Operation with an
        /// explicit cast; log must not be null.
        /// </summary>
        internal LogRecordDto(LogRecord log)
        {
            this.Time = log.Time;
            this.ClientMachineName = log.ClientMachineName;
            this.AuthUserName = log.AuthUserName;
            this.Operation = (OperationTypeDto)log.Operation;
            this.Repository = log.Repository;
            this.FileID = log.FileID;
            this.PatientID = log.PatientID;
            this.VisitID = log.VisitID;
            this.Parameters = log.Parameters;
            this.Tag = log.Tag;
        }

        /// <summary>
        /// Time, client, user, operation, repository and file ID are all required, so every record
        /// a client reads must carry them.
        /// </summary>
        [DataMember(IsRequired = true)]
        public DateTime Time { get; set; }

        [DataMember(IsRequired = true)]
        public string ClientMachineName { get; set; }

        [DataMember(IsRequired = true)]
        public string AuthUserName { get; set; }

        [DataMember(IsRequired = true)]
        public OperationTypeDto Operation { get; set; }

        [DataMember(IsRequired = true)]
        public string Repository { get; set; }

        [DataMember(IsRequired = true)]
        public string FileID { get; set; }

        [DataMember()]
        public string PatientID { get; set; }

        [DataMember()]
        public string VisitID { get; set; }

        [DataMember()]
        public string Parameters { get; set; }

        [DataMember()]
        public string Tag { get; set; }
    }
}
