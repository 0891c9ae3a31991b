/*
 * SeededTenantDb gets a PCDOKTOR tenant database from the server manager, subscribing first if the
 * lookup fails, and initializes the erepository module there. It empties the metadata and log
 * tables and inserts five metadata rows and four log rows with known values. Each test builds a
 * filter helper, lets it fill an empty NpgsqlCommand's parameters and produce its WHERE text, and
 * checks that every value is passed as a parameter. It then runs the persistor's query against the
 * database and compares the rows it gets back by their index in Ids.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ERepositoryPgPersistor;
using ERepositoryServer;
using ERepositoryServer.Persistence;
using Npgsql;
using Xunit;

namespace ERepositoryTests.PgPersistor
{
	/// <summary>
	/// A PCDOKTOR tenant database made by the server manager stand-in, filled with known metadata and log rows.
	/// </summary>
	public class SeededTenantDb
	{
		/// <summary>
		/// Metadata row i uses Ids[i]. DeletedId appears only in the log.
		/// </summary>
		public readonly Guid[] Ids = Enumerable.Range(0, 5).Select(i => Guid.NewGuid()).ToArray();
		public readonly Guid DeletedId = Guid.NewGuid();
		internal readonly Persistor.RepInfo RepInfo;

		/// <summary>
		/// Date(i) is 10 January 2024 plus 2i months: January, March, May, July and September for
		/// rows 0 to 4.
		/// </summary>
		public static DateTime Date(int i) => new DateTime(2024, 1, 10).AddMonths(2 * i);

		public SeededTenantDb()
		{
			var client = new valvivex.servermanager.ValvivexServerClient();
			// If the lookup fails, the tenant is subscribed and looked up again, so the out values
			// come from the second lookup.
			if (!client.AisGetInfoByUrl(out var doc, out var path, out var dbName, out var dbid, "PCDOKTOR", "pcdr://localhost/sqlhelpers"))
			{
				client.AisSubscribe(out doc, "PCDOKTOR", "pcdr://localhost/sqlhelpers", string.Empty);
				client.AisGetInfoByUrl(out doc, out path, out dbName, out dbid, "PCDOKTOR", "pcdr://localhost/sqlhelpers");
			}
			client.AisInitModule(dbid, "erepository", 1);
			string cn = new cgmserverlib.ValvivexServerConfig().AdminConnectionString(dbName);
			// The persistor's calls below receive this RepInfo, which holds the admin connection
			// string, a temp directory and the database name.
			RepInfo = new Persistor.RepInfo(cn, Path.Combine(Path.GetTempPath(), "erep-sqlhelpers"), dbName);

			using (var c = new NpgsqlConnection(cn))
			{
				c.Open();
				// Emptying both tables first leaves only the rows seeded here, whatever earlier
				// runs left behind.
				new NpgsqlCommand("TRUNCATE erepository.metadata, erepository.log", c).ExecuteNonQuery();
				for (int i = 0; i < 5; i++)
				{
					var cmd = new NpgsqlCommand("INSERT INTO erepository.metadata(fileid, repository, filepath, filedate, patientid, visitid, modified, created, creator, signaturecertificatethumbnail, signatureexpiration, signaturestate) " +
						"VALUES (@id, @repo, @path, @d, @p, @v, @m, @d, @c, @t, @e, @s)", c);
					cmd.Parameters.AddWithValue("@id", Ids[i]);
					// Rows 1 and 4 go to r2 and the rest to r1.
					cmd.Parameters.AddWithValue("@repo", i == 1 || i == 4 ? "r2" : "r1");
					cmd.Parameters.AddWithValue("@path", "f" + i + ".txt");
					cmd.Parameters.AddWithValue("@d", Date(i));
					cmd.Parameters.AddWithValue("@p", "P" + i);
					cmd.Parameters.AddWithValue("@v", "V" + i);
					// Each row's modified date is one month after its file date. created reuses
					// @d, so it equals the file date, and the expiration is one year later.
					cmd.Parameters.AddWithValue("@m", Date(i).AddMonths(1));
					cmd.Parameters.AddWithValue("@c", "c" + i);
					cmd.Parameters.AddWithValue("@t", "T" + i);
					cmd.Parameters.AddWithValue("@e", Date(i).AddYears(1));
					cmd.Parameters.AddWithValue("@s", i == 0 ? (object)DBNull.Value : i - 1); // null, 0, 1, 2, 3
					cmd.ExecuteNonQuery();
				}
				// log: 0 = add of file 0, 1 = read of file 1, 2 = update of file 2, 3 = delete of a file no longer in metadata
				var log = new[] { (Ids[0], "r1", "m1", "u1", OperationType.Create, (string)null), (Ids[1], "r2", "m2", "u2", OperationType.Read, null),
					(Ids[2], "r1", "m1", "u2", OperationType.Update, null), (DeletedId, "r1", "m2", "u1", OperationType.Delete, "PatientID=PX&VisitID=VX") };
				// Log row i is stamped 1 + i January 2024, so the four rows fall on 1 to 4
				// January.
				for (int i = 0; i < log.Length; i++)
				{
					var cmd = new NpgsqlCommand("INSERT INTO erepository.log(fileid, repository, datetime, clientmachinename, authusername, operation, parameters) VALUES (@id, @repo, @time, @m, @u, @op, @par)", c);
					cmd.Parameters.AddWithValue("@id", log[i].Item1);
					cmd.Parameters.AddWithValue("@repo", log[i].Item2);
					cmd.Parameters.AddWithValue("@time", new DateTime(2024, 1, 1 + i));
					cmd.Parameters.AddWithValue("@m", log[i].Item3);
					cmd.Parameters.AddWithValue("@u", log[i].Item4);
					cmd.Parameters.AddWithValue("@op", (int)log[i].Item5);
					// Only the delete row has parameters; the others store DB null.
					cmd.Parameters.AddWithValue("@par", (object)log[i].Item6 ?? DBNull.Value);
					cmd.ExecuteNonQuery();
				}
			}
		}
	}

	/// <summary>
	/// The rules the persistor's SQL helpers rest on: each filter field becomes a condition whose value travels as a
	/// parameter (never in the SQL text), and the condition selects the right rows of a real PostgreSQL database.
	/// </summary>
	public class SqlHelperTests : IClassFixture<SeededTenantDb>
	{
		private readonly SeededTenantDb _db;

		public SqlHelperTests(SeededTenantDb db)
		{
			_db = db;
		}

		/// <summary>Every @name in the WHERE text has its parameter, and no filter value is spelled out in the text.</summary>
		private static void AssertParameterized(string where, NpgsqlCommand cmd, params object[] values)
		{
			// Collects the distinct @names in the WHERE text; a null clause counts as empty and so
			// expects no parameters.
			var names = Regex.Matches(where ?? "", @"@\w+").Cast<Match>().Select(m => m.Value).Distinct().ToArray();
			// The names must match the command's parameters exactly, so an unused parameter or an
			// unbound name both fail.
			Assert.Equal(names.OrderBy(n => n), cmd.Parameters.Select(p => p.ParameterName).OrderBy(n => n));
			foreach (var v in values)
			{
				// Each value must appear as some parameter's value. Strings must also be absent
				// from the text, while dates and GUIDs are only checked as parameters.
				Assert.Contains(cmd.Parameters, p => Equals(p.Value, v));
				if (v is string s)
					Assert.DoesNotContain(s, where);
			}
		}

		private int[] Select(MetadataFilter filter, params object[] values)
		{
			var helper = new MetadataFilterHelper(filter);
			var cmd = new NpgsqlCommand();
			helper.CreateSqlParameters(cmd);
			AssertParameterized(helper.CreateWhereClause(), cmd, values);
			// Each returned FileID maps back to its seed index; an id that is not seeded would
			// show up as -1.
			return Persistor.ListFiles(_db.RepInfo, filter, null).Select(m => Array.IndexOf(_db.Ids, new Guid(m.FileID))).OrderBy(i => i).ToArray();
		}

		[Fact]
		public void MetadataFilter_EachFieldIsAParameterAndSelectsItsRows()
		{
			DateTime d(int i) => SeededTenantDb.Date(i);
			// An empty filter selects all five rows and adds no parameters.
			Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Select(new MetadataFilter()));
			Assert.Equal(new[] { 1, 4 }, Select(new MetadataFilter { Repository = "r2" }, "r2"));
			// The uppercase FileID string reaches the command as a Guid value.
			Assert.Equal(new[] { 2 }, Select(new MetadataFilter { FileID = _db.Ids[2].ToString().ToUpperInvariant() }, _db.Ids[2]));
			// FileDateFrom is inclusive: d(1) keeps rows 1 to 4.
			Assert.Equal(new[] { 1, 2, 3, 4 }, Select(new MetadataFilter { FileDateFrom = d(1) }, d(1)));
			// FileDateTo is exclusive: d(2) keeps rows 0 and 1 but not row 2, whose date is
			// exactly d(2).
			Assert.Equal(new[] { 0, 1 }, Select(new MetadataFilter { FileDateTo = d(2) }, d(2)));
			// From d(1) up to d(3) gives rows 1 and 2.
			Assert.Equal(new[] { 1, 2 }, Select(new MetadataFilter { FileDateFrom = d(1), FileDateTo = d(3) }, d(1), d(3)));
			Assert.Equal(new[] { 3 }, Select(new MetadataFilter { PatientID = "P3" }, "P3"));
			Assert.Equal(new[] { 4 }, Select(new MetadataFilter { VisitID = "V4" }, "V4"));
			// Modified is d(i) plus a month, so the bounds shifted by a month select rows 1 and 2,
			// as for file dates.
			Assert.Equal(new[] { 1, 2 }, Select(new MetadataFilter { ModifiedFrom = d(1).AddMonths(1), ModifiedTo = d(3).AddMonths(1) }, d(1).AddMonths(1), d(3).AddMonths(1)));
			// Created equals d(i), so CreatedTo d(2) keeps rows 0 and 1, and CreatedFrom d(4)
			// keeps only row 4.
			Assert.Equal(new[] { 0, 1 }, Select(new MetadataFilter { CreatedTo = d(2) }, d(2)));
			Assert.Equal(new[] { 4 }, Select(new MetadataFilter { CreatedFrom = d(4) }, d(4)));
			Assert.Equal(new[] { 2 }, Select(new MetadataFilter { Creator = "c2" }, "c2"));
			// The thumbprint filter matches the value stored in signaturecertificatethumbnail.
			Assert.Equal(new[] { 1 }, Select(new MetadataFilter { SignatureCertificateThumbprint = "T1" }, "T1"));
			// Expiration is d(i) plus a year, so this range selects rows 2 and 3.
			Assert.Equal(new[] { 2, 3 }, Select(new MetadataFilter { SignatureExpirationFrom = d(2).AddYears(1), SignatureExpirationTo = d(4).AddYears(1) }, d(2).AddYears(1), d(4).AddYears(1)));
			// Two fields are combined with AND: only row 0 is both in r1 and P0.
			Assert.Equal(new[] { 0 }, Select(new MetadataFilter { Repository = "r1", PatientID = "P0" }, "r1", "P0"));
		}

		[Fact]
		public void MetadataFilter_SignatureStatesMapToTheStoredCodes()
		{
			// Unknown matches the null state of row 0, and NotSigned matches code 0 on row 1.
			// These calls pass no values, yet the names must still match.
			Assert.Equal(new[] { 0 }, Select(new MetadataFilter { SignatureStateInclude = FileSignatureStateInclude.Unknown }));
			Assert.Equal(new[] { 1 }, Select(new MetadataFilter { SignatureStateInclude = FileSignatureStateInclude.NotSigned }));
			// Row i stores code i - 1, so these two states pick codes 1 and 3, rows 2 and 4.
			Assert.Equal(new[] { 2, 4 }, Select(new MetadataFilter { SignatureStateInclude = FileSignatureStateInclude.SignedWithoutTimestamp | FileSignatureStateInclude.Unrecognized }));
			// the OR group stays inside its parentheses after an earlier condition
			Assert.Equal(new[] { 0, 3 }, Select(new MetadataFilter { Repository = "r1", SignatureStateInclude = FileSignatureStateInclude.Unknown | FileSignatureStateInclude.SignedWithTimestamp }, "r1"));
			// An undefined value cast from 32 is rejected while the clause is built.
			Assert.Throws<InvalidEnumArgumentException>(() => new MetadataFilterHelper(new MetadataFilter { SignatureStateInclude = (FileSignatureStateInclude)32 }).CreateWhereClause());
		}

		private string[] Log(LogFilter filter, params object[] values)
		{
			var helper = new LogFilterHelper(filter);
			var cmd = new NpgsqlCommand();
			helper.CreateSqlParameters(cmd);
			AssertParameterized(helper.CreateWhereClause(), cmd, values);
			// Log records are compared by operation name in alphabetical order.
			return Persistor.GetLogRecords(_db.RepInfo.ConnectionString, filter, null).Select(r => r.Operation.ToString()).OrderBy(o => o).ToArray();
		}

		[Fact]
		public void LogFilter_EachFieldIsAParameterAndSelectsItsRows()
		{
			// From 2 January keeps log rows 1 to 3; the bound is inclusive.
			Assert.Equal(new[] { "Delete", "Read", "Update" }, Log(new LogFilter { TimeFrom = new DateTime(2024, 1, 2) }, new DateTime(2024, 1, 2)));
			// Up to 3 January keeps only rows 0 and 1, so this bound is exclusive.
			Assert.Equal(new[] { "Create", "Read" }, Log(new LogFilter { TimeTo = new DateTime(2024, 1, 3) }, new DateTime(2024, 1, 3)));
			Assert.Equal(new[] { "Delete", "Read" }, Log(new LogFilter { ClientMachineName = "m2" }, "m2"));
			Assert.Equal(new[] { "Read", "Update" }, Log(new LogFilter { AuthUserName = "u2" }, "u2"));
			Assert.Equal(new[] { "Read" }, Log(new LogFilter { Repository = "r2" }, "r2"));
			// The FileID string reaches the command as a Guid value.
			Assert.Equal(new[] { "Delete" }, Log(new LogFilter { FileID = _db.DeletedId.ToString() }, _db.DeletedId));
			// Log row 0 has no parameters, so its match on P0 comes from file 0's metadata row.
			Assert.Equal(new[] { "Create" }, Log(new LogFilter { PatientID = "P0" }, "P0"));
			Assert.Equal(new[] { "Read" }, Log(new LogFilter { VisitID = "V1" }, "V1"));
			// The operation travels as its integer code.
			Assert.Equal(new[] { "Update" }, Log(new LogFilter { Operations = new[] { OperationType.Update } }, (int)OperationType.Update));
			// the OR group of operations stays inside its parentheses after an earlier condition
			Assert.Equal(new[] { "Create", "Delete" }, Log(new LogFilter { Repository = "r1", Operations = new[] { OperationType.Create, OperationType.Delete } }, "r1"));
			// The deleted file has no metadata row, so its patient and visit come from the stored
			// parameters text.
			var deleted = Persistor.GetLogRecords(_db.RepInfo.ConnectionString, new LogFilter { FileID = _db.DeletedId.ToString() }, null).Single();
			Assert.Equal(("PX", "VX"), (deleted.PatientID, deleted.VisitID));
		}

		[Fact]
		public void IdentifiersFilter_SelectsOnlyTheAskedRepositoryAndIdPairs()
		{
			// File 1 is asked for in r1 but lives in r2, and file 4's id is given in upper case.
			var ids = new[] { new FileIdentifier("r1", _db.Ids[0].ToString()), new FileIdentifier("r1", _db.Ids[1].ToString()), new FileIdentifier("r2", _db.Ids[4].ToString().ToUpperInvariant()) };
			var helper = new MetadataIdentifiersFilterHelper(ids);
			var cmd = new NpgsqlCommand();
			helper.CreateSqlParameters(cmd);
			// All three ids must reach the command as Guid parameter values.
			AssertParameterized(helper.CreateWhereClause(), cmd, _db.Ids[0], _db.Ids[1], _db.Ids[4]);
			// file 1 lives in r2, not r1
			var found = Persistor.ListFiles(_db.RepInfo, ids, null).Select(m => Array.IndexOf(_db.Ids, new Guid(m.FileID))).OrderBy(i => i);
			Assert.Equal(new[] { 0, 4 }, found);
		}
	}
}
