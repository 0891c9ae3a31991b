/*
 * Identifies one file by a repository name and a file ID, both of which must be non-blank whether
 * they come from plain strings or from a service FileIdentifierDto. Two identifiers are equal when
 * both parts match ordinally ignoring case, and the hash code uses the same comparer, so instances
 * behave consistently as dictionary keys.
 */
using System;
using System.Diagnostics;

namespace ERepository
{
#pragma warning disable CA1062
	[DebuggerDisplay("Repository={Repository}; FileID={FileID}")]
	public class FileIdentifier
	{
		public FileIdentifier(string repository, string fileID)
		{
			// Blank or whitespace-only values are rejected with ArgumentNullException, not just
			// null.
			if (string.IsNullOrWhiteSpace(repository))
			{
				throw new ArgumentNullException( nameof( repository ) );
			}

			if (string.IsNullOrWhiteSpace(fileID))
			{
				throw new ArgumentNullException( nameof( fileID ) );
			}

			Repository = repository;
			FileID = fileID;
		}

		public string Repository
		{
			get;
			private set;
		}

		public string FileID
		{
			get;
			private set;
		}

		public override bool Equals(object obj)
		{
			var other = obj as FileIdentifier;
			if (other == null)
			{
				return false;
			}

			return string.Equals( Repository, other.Repository, StringComparison.OrdinalIgnoreCase ) && string.Equals( FileID, other.FileID, StringComparison.OrdinalIgnoreCase );
		}

		public override int GetHashCode()
		{
			// Both hashes come from OrdinalIgnoreCase, so "Repo"/"A1" and "REPO"/"a1", which
			// Equals treats as equal, also hash alike.
			return StringComparer.OrdinalIgnoreCase.GetHashCode( Repository ) ^ StringComparer.OrdinalIgnoreCase.GetHashCode( FileID );
		}

		#region [internal members]
		/// <summary>
		/// Applies the same checks as the public constructor to the DTO's fields, and the exception
		/// names the field, such as file.FileID.
		/// </summary>
		internal FileIdentifier(ERepositoryServiceReference.FileIdentifierDto file)
		{
			if (file == null)
			{
				throw new ArgumentNullException( nameof( file ) );
			}

			if (string.IsNullOrWhiteSpace(file.Repository))
			{
				throw new ArgumentNullException( $"{nameof( file )}.{nameof( file.Repository )}" );
			}

			if (string.IsNullOrWhiteSpace(file.FileID))
			{
				throw new ArgumentNullException( $"{nameof( file )}.{nameof( file.FileID )}" );
			}

			Repository = file.Repository;
			FileID = file.FileID;
		}
		#endregion
	}
}
