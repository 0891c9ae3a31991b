/*
 * Describes the criteria for selecting stored file metadata. A filter is built empty, from a
 * repository and file ID, or by copying a MetadataFilterDto. Paired From/To properties bound file
 * date, modification and creation time, signature expiration and length. Every property is
 * nullable or a reference, so any criterion can be left unset.
 */
using System;

namespace ERepositoryServer.Persistence
{
    public class MetadataFilter
    {
        public MetadataFilter()
        {
        }

        /// <summary>
        /// Only the two identifying fields are set; every range and other criterion stays null.
        /// </summary>
        public MetadataFilter(string repository, string fileID)
        {
            Repository = repository;
            FileID = fileID;
        }

        /// <summary>
        /// Every field is copied as is, except SignatureStateInclude, which is cast into the
        /// persistence enum with null kept as null.
        /// </summary>
        internal MetadataFilter(MetadataFilterDto filter)
        {
            if (filter == null) throw new ArgumentNullException("filter");
            Repository = filter.Repository;
            FileID = filter.FileID;
            FileDateFrom = filter.FileDateFrom;
            FileDateTo = filter.FileDateTo;
            PatientID = filter.PatientID;
            VisitID = filter.VisitID;
            ModifiedFrom = filter.ModifiedFrom;
            ModifiedTo = filter.ModifiedTo;
            CreatedFrom = filter.CreatedFrom;
            CreatedTo = filter.CreatedTo;
            Creator = filter.Creator;
            SignatureCertificateThumbprint = filter.SignatureCertificateThumbprint;
            SignatureExpirationFrom = filter.SignatureExpirationFrom;
            SignatureExpirationTo = filter.SignatureExpirationTo;
            SignatureStateInclude = filter.SignatureStateInclude.HasValue ? (FileSignatureStateInclude) filter.SignatureStateInclude.Value : (FileSignatureStateInclude?) null;
            LengthFrom = filter.LengthFrom;
            LengthTo = filter.LengthTo;
        }

        /// <summary>
        /// Returns the same result as the two-argument constructor, and likewise checks neither
        /// argument for null.
        /// </summary>
        public static MetadataFilter OnID(string repository, string fileID)
        {
            return new MetadataFilter(repository, fileID);
        }
        
        public string Repository { get; set; }
        public string FileID { get; set; }
        public DateTime? FileDateFrom { get; set; }
        public DateTime? FileDateTo { get; set; }
        public string PatientID { get; set; }
        public string VisitID { get; set; }
        public DateTime? ModifiedFrom { get; set; }
        public DateTime? ModifiedTo { get; set; }
        public DateTime? CreatedFrom { get; set; }
        public DateTime? CreatedTo { get; set; }
        public string Creator { get; set; }
        public string SignatureCertificateThumbprint { get; set; }
        public DateTime? SignatureExpirationFrom { get; set; }
        public DateTime? SignatureExpirationTo { get; set; }
        public FileSignatureStateInclude? SignatureStateInclude { get; set; }
        public long? LengthFrom { get; set; }
        public long? LengthTo { get; set; }
    }
}
