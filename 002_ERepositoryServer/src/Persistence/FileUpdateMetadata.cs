/*
 * Carries the seven metadata fields a client may change on an existing file. The internal
 * constructor copies them from the wire DTO and rejects a null DTO; the public constructor leaves
 * all seven null.
 */
using System;

namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// The changeable part of a file's metadata, built on the server from the client's DTO.
    /// </summary>
    public class FileUpdateMetadata
    {
        public FileUpdateMetadata()
        {
        }

        internal FileUpdateMetadata(FileUpdateMetadataDto mtd)
        {
            if (mtd == null) throw new ArgumentNullException("mtd");

            FileDate = mtd.FileDate;
            PatientID = mtd.PatientID;
            VisitID = mtd.VisitID;
            SignatureCertificateThumbprint = mtd.SignatureCertificateThumbprint;
            SignatureExpiration = mtd.SignatureExpiration;
            // Casts the DTO enum straight to FileSignatureState, which maps by underlying number,
            // so both enums must number their states alike.
            SignatureState = mtd.SignatureState.HasValue ? (FileSignatureState)mtd.SignatureState.Value : (FileSignatureState?) null;
            Tag = mtd.Tag;
        }

        public DateTime? FileDate { get; set; }
        public String PatientID { get; set; }
        public String VisitID { get; set; }
        public String SignatureCertificateThumbprint { get; set; }
        public DateTime? SignatureExpiration { get; set; }
        public FileSignatureState? SignatureState { get; set; }
        public String Tag { get; set; }
    }
}
