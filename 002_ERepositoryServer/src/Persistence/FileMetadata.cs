/*
 * Holds one stored file's metadata on the server side. The internal constructor builds it from the
 * wire DTO. Clone makes a shallow copy that can drop the thumbnail. ToQueryString flattens the
 * remaining values into name=value pairs keyed by property name. Nullable members are values a
 * file may lack, while Modified, Created and Length always have a value.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;

namespace ERepositoryServer.Persistence
{
    /// <summary>
    /// Persisted metadata of a file. Property names are used by name for sorting.
    /// </summary>
    public class FileMetadata
    {
        /// <summary>
        /// Leaves every member at its default: null references, DateTime.MinValue for the dates,
        /// and Length 0, not the -1 that marks a file without content.
        /// </summary>
        public FileMetadata()
        {
        }

        internal FileMetadata(FileMetadataDto dto)
        {
            if (dto == null) throw new ArgumentNullException("dto");

            Repository = dto.Repository;
            FileID = dto.FileID;
            FilePath = dto.FilePath;
            FileDate = dto.FileDate;
            PatientID = dto.PatientID;
            VisitID = dto.VisitID;
            Modified = dto.Modified;
            Created = dto.Created;
            Creator = dto.Creator;
            Sha256 = dto.Sha256;
            SignatureCertificateThumbprint = dto.SignatureCertificateThumbprint;
            SignatureExpiration = dto.SignatureExpiration;
            // The state crosses by its integer value, so the DTO enum and FileSignatureState must
            // give each state the same number; a missing state stays null.
            SignatureState = dto.SignatureState.HasValue ? (FileSignatureState)(int)dto.SignatureState.Value : (FileSignatureState?)null;
            Length = dto.Length;
            // A FileThumbnail is built only when the DTO carries a thumbnail; otherwise the
            // property stays null.
            Thumbnail = dto.Thumbnail == null ? null : new FileThumbnail(dto.Thumbnail);
            Tag = dto.Tag;
        }

        public String Repository { get; set; }
        public String FileID { get; set; }
        /// <summary>Path relative to the repository folder.</summary>
        public String FilePath { get; set; }
        public DateTime? FileDate { get; set; }
        public String PatientID { get; set; }
        public String VisitID { get; set; }
        public DateTime Modified { get; set; }
        public DateTime Created { get; set; }
        public String Creator { get; set; }
        /// <summary>Upper-case hex SHA-256 of the content.</summary>
        public String Sha256 { get; set; }
        public String SignatureCertificateThumbprint { get; set; }
        public DateTime? SignatureExpiration { get; set; }
        public FileSignatureState? SignatureState { get; set; }
        /// <summary>Content length; -1 means the file has no content.</summary>
        public long Length { get; set; }
        public FileThumbnail Thumbnail { get; set; }
        public String Tag { get; set; }

        /// <summary>
        /// Field-by-field copy; the thumbnail is kept only when <paramref name="withThumbnail"/> is true.
        /// </summary>
        public FileMetadata Clone(bool withThumbnail)
        {
            // MemberwiseClone is shallow. Strings are immutable, but when withThumbnail is true
            // the copy shares the same FileThumbnail object, so a change to it shows in both.
            var copy = (FileMetadata)MemberwiseClone();
            if (!withThumbnail)
            {
                copy.Thumbnail = null;
            }
            return copy;
        }

        /// <summary>
        /// Query string of the non-empty properties (without thumbnail), keyed by property name,
        /// readable by <see cref="Helpers.ParseQueryString"/>.
        /// </summary>
        public string ToQueryString()
        {
            var nvc = new NameValueCollection();
            // Skips null, empty and whitespace values, so such properties are absent from the
            // result and read back as unset rather than empty.
            Action<string, string> add = (K, V) => { if (!string.IsNullOrWhiteSpace(V)) nvc.Add(K, V); };
            // Uses the invariant round-trip "o" format, which keeps every tick and the kind
            // marker, so parsing it back gives the same value.
            Func<DateTime?, string> date = D => D.HasValue ? D.Value.ToString("o", CultureInfo.InvariantCulture) : null;

            add(nameof(Repository), Repository);
            add(nameof(FileID), FileID);
            add(nameof(FilePath), FilePath);
            add(nameof(FileDate), date(FileDate));
            add(nameof(PatientID), PatientID);
            add(nameof(VisitID), VisitID);
            // Modified and Created are not nullable, so date() always returns text for them and
            // they are always written.
            add(nameof(Modified), date(Modified));
            add(nameof(Created), date(Created));
            add(nameof(Creator), Creator);
            add(nameof(Sha256), Sha256);
            add(nameof(SignatureCertificateThumbprint), SignatureCertificateThumbprint);
            add(nameof(SignatureExpiration), date(SignatureExpiration));
            // The state is written by its enum member name, not by its number.
            add(nameof(SignatureState), SignatureState.HasValue ? SignatureState.Value.ToString() : null);
            // Length is always present, including -1 for a file without content.
            add(nameof(Length), Length.ToString(CultureInfo.InvariantCulture));
            add(nameof(Tag), Tag);
            return nvc.ToQueryString();
        }
    }
}
