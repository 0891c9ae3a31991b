using System;
using System.Text;
using ERepositoryServer;
using Npgsql;

namespace ERepositoryPgPersistor
{
    /// <summary>
    /// Limits a metadata select to a given set of file ids, with one parameter per id.
    /// </summary>
    internal class MetadataIdentifiersFilterHelper
    {
        /// <summary>
        /// Ctor.
        /// </summary>
        private MetadataIdentifiersFilterHelper()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="identifiers">Identifiers.</param>
        /// <exception cref="ArgumentNullException"><paramref name="identifiers"/> is <b>null</b>.</exception>
        /// <exception cref="ArgumentException"><paramref name="identifiers"/> length is 0.</exception>
        public MetadataIdentifiersFilterHelper(FileIdentifier[] identifiers) : this()
        {
            if (identifiers == null)
            {
                throw new ArgumentNullException("identifiers");
            }
            // An empty list is rejected because it would produce "fileid IN ()", which PostgreSQL
            // does not accept.
            if (identifiers.Length == 0)
            {
                throw new ArgumentException("identifiers");
            }
            Identifiers = identifiers;
        }

        /// <summary>
        /// Filter.
        /// </summary>
        public FileIdentifier[] Identifiers { get; private set; }

        /// <summary>
        /// Creates where clast to be used in select.
        /// </summary>
        /// <returns>Where clause prefixed by <b>WHERE</b>.</returns>
        public string CreateWhereClause()
        {
            StringBuilder sb = new StringBuilder();

            // fileid IN (@fileid0, @fileid1, @fileid2, ...)
            for (int i = 0; i < Identifiers.Length; i++)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(string.Format("@fileid{0}", i));
            }

            // Three ids give " WHERE fileid IN (@fileid0, @fileid1, @fileid2)". Duplicate ids are
            // not an error; they only repeat a value in the list.
            return " WHERE fileid IN (" + sb + ")";
        }

        /// <summary>
        /// Creates sql parameters to be used in select.
        /// </summary>
        /// <param name="cmd">Select command.</param>
        public void CreateSqlParameters(NpgsqlCommand cmd)
        {
            // The parameter names and their order by index must match those made in
            // CreateWhereClause.
            for (int i = 0; i < Identifiers.Length; i++)
            {
                cmd.Parameters.AddWithValue("@fileid" + i, new Guid(Identifiers[i].FileID));
            }
        }
    }
}
