/*
 * Represents a file's identity as a repository name plus a file ID. Both are validated on
 * construction and fixed afterwards, and equality ignores case, so instances can act as dictionary
 * or set keys.
 */
using System;
using System.ServiceModel;
using System.Web;
using VALVIVEX.Tools;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Activation;
using System.Diagnostics;

namespace ERepositoryServer
{
    [DebuggerDisplay("Repository={Repository}; FileID={FileID}")]
    public class FileIdentifier
    {
        public FileIdentifier(string repository, string fileID)
        {
            // Whitespace-only values are rejected as well, with ArgumentNullException in both
            // cases.
            if (string.IsNullOrWhiteSpace(repository))
                throw new ArgumentNullException("repository");

            if (string.IsNullOrWhiteSpace(fileID))
                throw new ArgumentNullException("fileID");

            this.Repository = repository;
            this.FileID = fileID;
        }
        public string Repository { get; private set; }
        public string FileID { get; private set; }

        public override bool Equals(Object obj)
        {
            FileIdentifier other = obj as FileIdentifier;
            if (other == null)
                return false;

            return StringComparer.OrdinalIgnoreCase.Equals(this.Repository, other.Repository) &&
                   StringComparer.OrdinalIgnoreCase.Equals(this.FileID, other.FileID);
        }
        public override int GetHashCode()
        {
            // XOR of case-insensitive hashes agrees with Equals; swapped pairs such as ("a","b")
            // and ("b","a") share a hash but are not equal.
            return (StringComparer.OrdinalIgnoreCase.GetHashCode(this.Repository) ^
                   StringComparer.OrdinalIgnoreCase.GetHashCode(this.FileID));
        }
    }
}
