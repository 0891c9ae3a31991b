/*
 * Holds the metadata for a new file, filled from a FileNewMetadataDto plus a creator name supplied
 * separately. The internal constructor copies each DTO field across and converts the DTO's
 * nullable signature state into FileSignatureState. The public parameterless constructor leaves
 * every property at its default.
 */
using System;

namespace ERepositoryServer.Persistence
{
    public class FileNewMetadata
    {
        public FileNewMetadata()
        {
        }

        internal FileNewMetadata(FileNewMetadataDto mtd, string creator)
        {
            if (mtd == null) throw new ArgumentNullException("mtd");
            // An empty creator string throws ArgumentNullException too, not ArgumentException.
            if (String.IsNullOrEmpty(creator)) throw new ArgumentNullException("creator");

            DirectoryName = mtd.DirectoryName;
            FileName = mtd.FileName;
            FileExtension = mtd.FileExtension;
            FileDate = mtd.FileDate;
            PatientID = mtd.PatientID;
            VisitID = mtd.VisitID;
            Creator = creator;
            SignatureCertificateThumbprint = mtd.SignatureCertificateThumbprint;
            SignatureExpiration = mtd.SignatureExpiration;
            // The cast keeps the DTO's numeric value; a missing state stays null instead of
            // becoming the enum's zero member.
            SignatureState = mtd.SignatureState.HasValue ? (FileSignatureState)mtd.SignatureState.Value : (FileSignatureState?) null;
            Tag = mtd.Tag;
        }

        public String DirectoryName { get; set; }
        public String FileName { get; set; }
        public String FileExtension { get; set; }
        public DateTime? FileDate { get; set; }
        public String PatientID { get; set; }
        public String VisitID { get; set; }
        public String Creator { get; set; }
        public String SignatureCertificateThumbprint { get; set; }
        public DateTime? SignatureExpiration { get; set; }
        public FileSignatureState? SignatureState { get; set; }
        public String Tag { get; set; }       
    }
}
