/*
 * Turns a MetadataFilter into a SQL WHERE clause with unqualified metadata column names, plus the
 * Npgsql parameters it refers to. Text and id fields become equality conditions. Each date pair
 * goes through CreateWhereClauseForDatOdDatDo, which makes the lower bound inclusive (>=) and the
 * upper bound exclusive (<). The signature-state filter is written as literal values inside an OR
 * group and needs no parameters. CreateSqlParameters binds the rest under the same presence tests,
 * so both methods must be used together on one command.
 */
using System;
using System.ComponentModel;
using System.Text;
using ERepositoryServer.Persistence;
using Npgsql;

namespace ERepositoryPgPersistor
{
    internal class MetadataFilterHelper
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        private MetadataFilterHelper()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="filter">Filter for premisues to return.</param>
        /// <exception cref="ArgumentNullException"><paramref name="filter"/> is <b>null</b>.</exception>
        public MetadataFilterHelper(MetadataFilter filter) : this()
        {
            // Filter has a private setter and is set only here, so once the object exists Filter
            // is never null.
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }
            Filter = filter;
        }

        /// <summary>
        /// Filter.
        /// </summary>
        public MetadataFilter Filter { get; private set; }

        /// <summary>
        /// Creates where clast to be used in select.
        /// </summary>
        /// <returns>Where clause prefixed by <b>WHERE</b>, or <b>null</b> when there are no conditions.</returns>
        public string CreateWhereClause()
        {
            if (Filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            StringBuilder sb = new StringBuilder();

            // repository = @repository
            if (!string.IsNullOrEmpty(Filter.Repository))
            {
                if (sb.Length > 0) sb.Append("AND ");
                // Columns are unqualified, so they resolve against whatever table the caller's
                // query selects from.
                sb.AppendLine("repository=@repository");
            }

            // fileid = @fileid
            if (!string.IsNullOrEmpty(Filter.FileID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("fileid=@fileid");
            }

            // filedatefrom/to
            if (Filter.FileDateFrom.HasValue || Filter.FileDateTo.HasValue)
            {
                // The date condition is added when either bound is set. With only FileDateFrom set
                // it writes "filedate>=@filedatefrom".
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine(CreateWhereClauseForDatOdDatDo("filedate", Filter.FileDateFrom, Filter.FileDateTo));
            }

            // patientid = @patientid
            if (!string.IsNullOrEmpty(Filter.PatientID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("patientid=@patientid");
            }

            // visitid = @visitid
            if (!string.IsNullOrEmpty(Filter.VisitID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("visitid=@visitid");
            }

            // modifiedfrom/to
            if (Filter.ModifiedFrom.HasValue || Filter.ModifiedTo.HasValue)
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine(CreateWhereClauseForDatOdDatDo("modified", Filter.ModifiedFrom, Filter.ModifiedTo));
            }

            // createdfrom/to
            if (Filter.CreatedFrom.HasValue || Filter.CreatedTo.HasValue)
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine(CreateWhereClauseForDatOdDatDo("created", Filter.CreatedFrom, Filter.CreatedTo));
            }

            // creator = @creator
            if (!string.IsNullOrEmpty(Filter.Creator))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("creator=@creator");
            }

            // signaturecertificatethumbnail = @signaturecertificatethumbprint
            if (!string.IsNullOrEmpty(Filter.SignatureCertificateThumbprint))
            {
                if (sb.Length > 0) sb.Append("AND ");
                // The column name and the parameter name differ here. The parameter name is the
                // one CreateSqlParameters binds.
                sb.AppendLine("signaturecertificatethumbnail=@signaturecertificatethumbprint");
            }

            // signatureexpirationfrom/to
            if (Filter.SignatureExpirationFrom.HasValue || Filter.SignatureExpirationTo.HasValue)
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine(CreateWhereClauseForDatOdDatDo("signatureexpiration", Filter.SignatureExpirationFrom, Filter.SignatureExpirationTo));
            }

            // signaturestate = ...
            if (Filter.SignatureStateInclude.HasValue)
            {
                // HasValue was checked just above, so this yields the actual flags and never the
                // default.
                FileSignatureStateInclude includeSafe = Filter.SignatureStateInclude.GetValueOrDefault();

                // Masking out the five known flags leaves any unknown bits, and these raise
                // InvalidEnumArgumentException. A value of zero passes the check but matches no
                // flag below, so nothing is written for it.
                if (((includeSafe
                    & ~(FileSignatureStateInclude.Unknown
                    | FileSignatureStateInclude.NotSigned
                    | FileSignatureStateInclude.SignedWithoutTimestamp
                    | FileSignatureStateInclude.SignedWithTimestamp
                    | FileSignatureStateInclude.Unrecognized))) != 0)
                {
                    throw new InvalidEnumArgumentException
                    (
                        "SignatureStateInclude",
                        (int)Filter.SignatureStateInclude.Value,
                        typeof(FileSignatureStateInclude)
                    );
                }

                // For Unknown | SignedWithTimestamp with earlier conditions present, this
                // yields "AND (signaturestate IS NULL OR signaturestate = 2)".
                string orsep = sb.Length > 0 ? "AND (" : "(";

                // NULL (Unknown)
                if ((includeSafe & FileSignatureStateInclude.Unknown) != 0)
                {
                    // The first set flag writes orsep, which opens the group with "(" or "AND (".
                    // orsep then becomes " OR " for the following flags.
                    sb.Append(orsep);
                    sb.AppendLine("signaturestate IS NULL");
                    orsep = " OR ";
                }

                // NotSigned
                if ((includeSafe & FileSignatureStateInclude.NotSigned) != 0)
                {
                    sb.Append(orsep);
                    // State values go into the SQL as literals. Unknown becomes IS NULL, NotSigned
                    // 0, SignedWithoutTimestamp 1, SignedWithTimestamp 2 and Unrecognized 3. That
                    // is why CreateSqlParameters adds nothing for them.
                    sb.AppendLine(string.Format("signaturestate = {0}", 0));
                    orsep = " OR ";
                }

                // SignedWithoutTimestamp
                if ((includeSafe & FileSignatureStateInclude.SignedWithoutTimestamp) != 0)
                {
                    sb.Append(orsep);
                    sb.AppendLine(string.Format("signaturestate = {0}", 1));
                    orsep = " OR ";
                }

                // SignedWithTimestamp
                if ((includeSafe & FileSignatureStateInclude.SignedWithTimestamp) != 0)
                {
                    sb.Append(orsep);
                    sb.AppendLine(string.Format("signaturestate = {0}", 2));
                    orsep = " OR ";
                }

                // Unrecognized
                if ((includeSafe & FileSignatureStateInclude.Unrecognized) != 0)
                {
                    sb.Append(orsep);
                    sb.AppendLine(string.Format("signaturestate = {0}", 3));
                    orsep = " OR ";
                }

                // close the parenthesis only when a condition was written
                if (orsep == " OR ") sb.Append(")");
            }

            // The leading space lets the result be appended directly to the query. When no
            // condition was written, null is returned.
            if (sb.Length > 0)
            {
                return " WHERE " + sb;
            }
            return null;
        }

        private string CreateWhereClauseForDatOdDatDo(string dateColumnName, DateTime? datOd, DateTime? datDo)
        {
            string str = string.Empty;

            // Both bounds are joined by AND inside the fragment, which fits the surrounding AND
            // chain without parentheses.
            if (datOd.HasValue && datDo.HasValue)// datum od, datum do
            {
                //  created >= @createdfrom AND created < @createdto
                str = string.Format("{0}>=@{0}from AND {0}<@{0}to", dateColumnName);
            }
            else if (datOd.HasValue)// datum od
            {
                //  created >= @createdfrom
                str = string.Format("{0}>=@{0}from", dateColumnName);
            }
            else if (datDo.HasValue)// datum do
            {
                //  created < @createdto
                str = string.Format("{0}<@{0}to", dateColumnName);
            }

            return str;
        }

        /// <summary>
        /// Creates sql parameters to be used in select.
        /// </summary>
        /// <param name="cmd">Select command.</param>
        public void CreateSqlParameters(NpgsqlCommand cmd)
        {
            // The same tests as CreateWhereClause are used, so parameters are added only for
            // placeholders that the clause contains.
            if (Filter == null)
            {
                throw new ArgumentNullException("filter");
            }

            if (!string.IsNullOrEmpty(Filter.Repository))
            {
                cmd.Parameters.AddWithValue("@repository", Filter.Repository);
            }

            if (!string.IsNullOrEmpty(Filter.FileID))
            {
                // FileID is bound as a Guid, so a string that is not a GUID makes the Guid
                // constructor throw FormatException.
                cmd.Parameters.AddWithValue("@fileid", new Guid(Filter.FileID));
            }

            // From and To bounds are bound separately, matching the helper, which writes each
            // placeholder only when its own value is present.
            if (Filter.FileDateFrom.HasValue)
            {
                cmd.Parameters.AddWithValue("@filedatefrom", Filter.FileDateFrom.Value);
            }

            if (Filter.FileDateTo.HasValue)
            {
                cmd.Parameters.AddWithValue("@filedateto", Filter.FileDateTo.Value);
            }

            if (!string.IsNullOrEmpty(Filter.PatientID))
            {
                cmd.Parameters.AddWithValue("@patientid", Filter.PatientID);
            }

            if (!string.IsNullOrEmpty(Filter.VisitID))
            {
                cmd.Parameters.AddWithValue("@visitid", Filter.VisitID);
            }

            if (Filter.ModifiedFrom.HasValue)
            {
                cmd.Parameters.AddWithValue("@modifiedfrom", Filter.ModifiedFrom.Value);
            }

            if (Filter.ModifiedTo.HasValue)
            {
                cmd.Parameters.AddWithValue("@modifiedto", Filter.ModifiedTo.Value);
            }

            if (Filter.CreatedFrom.HasValue)
            {
                cmd.Parameters.AddWithValue("@createdfrom", Filter.CreatedFrom.Value);
            }

            if (Filter.CreatedTo.HasValue)
            {
                cmd.Parameters.AddWithValue("@createdto", Filter.CreatedTo.Value);
            }

            if (!string.IsNullOrEmpty(Filter.Creator))
            {
                cmd.Parameters.AddWithValue("@creator", Filter.Creator);
            }

            if (!string.IsNullOrEmpty(Filter.SignatureCertificateThumbprint))
            {
                cmd.Parameters.AddWithValue("@signaturecertificatethumbprint", Filter.SignatureCertificateThumbprint);
            }

            if (Filter.SignatureExpirationFrom.HasValue)
            {
                cmd.Parameters.AddWithValue("@signatureexpirationfrom", Filter.SignatureExpirationFrom.Value);
            }

            if (Filter.SignatureExpirationTo.HasValue)
            {
                cmd.Parameters.AddWithValue("@signatureexpirationto", Filter.SignatureExpirationTo.Value);
            }

            // signature state is hardcoded
            // no parameters
        }
    }
}
