/*
 * Turns a LogFilter into a SQL WHERE clause over erepository.log and a matching set of Npgsql
 * parameters. The constructor stores a non-null filter. CreateWhereClause writes one placeholder
 * condition for each populated filter field, and CreateSqlParameters binds a value for each
 * placeholder under the same tests. Both must therefore run against the same filter state and the
 * same command, or a placeholder is left unbound. The patient and visit conditions name
 * erepository.metadata columns, so the query using the clause needs that table in its FROM list.
 */
using System;
using System.Text;
using ERepositoryServer.Persistence;
using Npgsql;

namespace ERepositoryPgPersistor
{
    internal class LogFilterHelper
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        private LogFilterHelper()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="filter">Filter for premisues to return.</param>
        /// <exception cref="ArgumentNullException"><paramref name="filter"/> is <b>null</b>.</exception>
        public LogFilterHelper(LogFilter filter) : this()
        {
            // The other methods read Filter without checking it, so a null filter is rejected here
            // rather than failing later.
            if (filter == null)
            {
                throw new ArgumentNullException("filter");
            }
            Filter = filter;
        }

        /// <summary>
        /// Filter.
        /// </summary>
        public LogFilter Filter { get; private set; }

        /// <summary>
        /// Creates where clast to be used in select.
        /// </summary>
        /// <returns>Where clause prefixed by <b>WHERE</b>, or <b>null</b> when there are no conditions.</returns>
        public string CreateWhereClause()
        {
            StringBuilder sb = new StringBuilder();

            // log.datetime >= @timefrom
            if (Filter.TimeFrom.HasValue)
            {
                // AND is written only when a condition already precedes it, so the first condition
                // never starts with AND. Each condition ends with AppendLine, so the next AND
                // starts on a new line.
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.datetime>=@timefrom");
            }

            // log.datetime < @timeto
            if (Filter.TimeTo.HasValue)
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.datetime<@timeto");
            }

            // log.clientmachinename = @clientmachinename
            if (!string.IsNullOrEmpty(Filter.ClientMachineName))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.clientmachinename=@clientmachinename");
            }

            // log.authusername = @authusername
            if (!string.IsNullOrEmpty(Filter.AuthUserName))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.authusername=@authusername");
            }

            // log.repository = @repository
            if (!string.IsNullOrEmpty(Filter.Repository))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.repository=@repository");
            }

            // log.fileid = @fileid
            if (!string.IsNullOrEmpty(Filter.FileID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine("erepository.log.fileid=@fileid");
            }

            // metadata.patientid = @patientid
            if (!string.IsNullOrEmpty(Filter.PatientID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                // Produces "erepository.metadata.patientid=@patientid", a column from the metadata
                // table rather than the log table.
                sb.AppendLine(string.Format("{0}=@patientid", "erepository.metadata.patientid"));
            }

            // metadata.visitid = @visitid
            if (!string.IsNullOrEmpty(Filter.VisitID))
            {
                if (sb.Length > 0) sb.Append("AND ");
                sb.AppendLine(string.Format("{0}=@visitid", "erepository.metadata.visitid"));
            }

            // (operation = @operation0 OR operation = @operation1 OR operation = @operation2 OR ...)
            if (Filter.Operations != null && Filter.Operations.Length > 0)
            {
                // The operations are joined with OR inside parentheses so that they stay one term
                // of the AND chain. With three operations this writes
                // "(erepository.log.operation=@operation0 OR erepository.log.operation=@operation1
                // OR erepository.log.operation=@operation2)". With one operation it writes
                // "(erepository.log.operation=@operation0)".
                if (sb.Length > 0) sb.Append("AND ");

                // operation = @operation<i>
                for (int i = 0; i < Filter.Operations.Length; i++)
                {
                    if (i == 0) sb.Append("(");
                    sb.Append("erepository.log.operation=@operation");
                    sb.Append(i);
                    if (i < Filter.Operations.Length - 1)
                    {
                        sb.Append(" OR ");
                    }
                    else
                    {
                        // closing parenthesis
                        sb.Append(")");
                    }
                }
            }

            // The leading space lets the result be appended straight after the rest of the query.
            // When no filter field is set, null is returned, so callers must handle a query
            // without a WHERE clause.
            if (sb.Length > 0)
            {
                return " WHERE " + sb;
            }
            return null;
        }

        /// <summary>
        /// Creates sql parameters to be used in select.
        /// </summary>
        /// <param name="cmd">Select command.</param>
        public void CreateSqlParameters(NpgsqlCommand cmd)
        {
            // Each test here mirrors the one in CreateWhereClause, and the names must match its
            // placeholders exactly, or the command fails for an unbound or unused parameter.
            if (Filter.TimeFrom.HasValue)
            {
                cmd.Parameters.AddWithValue("@timefrom", Filter.TimeFrom.Value);
            }

            if (Filter.TimeTo.HasValue)
            {
                cmd.Parameters.AddWithValue("@timeto", Filter.TimeTo.Value);
            }

            if (!string.IsNullOrEmpty(Filter.ClientMachineName))
            {
                cmd.Parameters.AddWithValue("@clientmachinename", Filter.ClientMachineName);
            }

            if (!string.IsNullOrEmpty(Filter.AuthUserName))
            {
                cmd.Parameters.AddWithValue("@authusername", Filter.AuthUserName);
            }

            if (!string.IsNullOrEmpty(Filter.Repository))
            {
                cmd.Parameters.AddWithValue("@repository", Filter.Repository);
            }

            if (!string.IsNullOrEmpty(Filter.FileID))
            {
                // The log's file id is bound as a Guid, so a FileID that is not a GUID string
                // makes the Guid constructor throw FormatException here.
                cmd.Parameters.AddWithValue("@fileid", new Guid(Filter.FileID));
            }

            if (!string.IsNullOrEmpty(Filter.PatientID))
            {
                cmd.Parameters.AddWithValue("@patientid", Filter.PatientID);
            }

            if (!string.IsNullOrEmpty(Filter.VisitID))
            {
                cmd.Parameters.AddWithValue("@visitid", Filter.VisitID);
            }

            if (Filter.Operations != null && Filter.Operations.Length > 0)
            {
                // Index i gives the same @operation0, @operation1 names that CreateWhereClause
                // wrote, and each operation is bound as its integer value.
                for (int i = 0; i < Filter.Operations.Length; i++)
                {
                    // named for all ops: @operation0, @operation1, ...
                    cmd.Parameters.AddWithValue(string.Format("@operation{0}", i), (int)Filter.Operations[i]);
                }
            }
        }
    }

}
