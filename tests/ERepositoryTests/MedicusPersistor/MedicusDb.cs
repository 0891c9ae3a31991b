using System;
using System.IO;
using System.Text;
using ERepositoryServer;
using FirebirdSql.Data.FirebirdClient;

namespace ERepositoryTests.MedicusPersistor
{
	/// <summary>
	/// The MEDICUS AIS database made by stubs/MedicusDatabase/setup.sh (MEDICUS_DB, as there) and the AIS's own rows a
	/// test needs: new patients and visits (random IDs), so each test sees only its own documents.
	/// </summary>
	internal static class MedicusDb
	{
		internal static readonly string DatabasePath = Environment.GetEnvironmentVariable("MEDICUS_DB") is string db && db.Length > 0
			? db : "/var/lib/firebird/3.0/data/erepository-medicus/medicus.fdb";

		internal static readonly string AisUrl = "firebird://127.0.0.1:" + DatabasePath;

		internal static Tenant Tenant => new Tenant("MEDICUS", AisUrl);

		private static readonly object _lock = new object();

		private static readonly Random _random = new Random();

		// Not enlisted: under Mono, opening the server's ServiceHost leaves an ambient System.Transactions transaction
		// on the test thread that would take these inserts and never commit them.
		private static FbConnection Open()
		{
			var b = new FbConnectionStringBuilder { DataSource = "127.0.0.1", Database = DatabasePath, UserID = ERepositoryMedicusPersistor.Persistor.FB_USERNAME, Password = ERepositoryMedicusPersistor.Persistor.FB_PASSWORD, Pooling = false, Enlist = false };
			var cn = new FbConnection(b.ConnectionString);
			cn.Open();
			return cn;
		}

		/// <summary>The rows of the document's read log (EDOKUMENT_LOG).</summary>
		internal static int ReadLogCount(string fileId)
		{
			using (var cn = Open())
			using (var t = cn.BeginTransaction())
			using (var cmd = new FbCommand("SELECT COUNT(*) FROM EDOKUMENT_LOG WHERE DOCID = @ID", cn, t))
			{
				cmd.Parameters.AddWithValue("@ID", int.Parse(fileId));
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}

		private static int Insert(string table, string key, string columns = "", params object[] values)
		{
			lock (_lock)
			{
				using (var cn = Open())
				using (var t = cn.BeginTransaction())
				{
					int id = _random.Next(1000000, int.MaxValue - 1);
					string marks = "@P0";
					using (var cmd = new FbCommand("", cn, t))
					{
						cmd.Parameters.AddWithValue("@P0", id);
						for (int i = 0; i < values.Length; i++)
						{
							marks += ", @P" + (i + 1);
							cmd.Parameters.AddWithValue("@P" + (i + 1), values[i]);
						}
						cmd.CommandText = $"INSERT INTO {table} ({key}{columns}) VALUES ({marks})";
						cmd.ExecuteNonQuery();
					}
					t.Commit();
					return id;
				}
			}
		}

		/// <summary>A new patient (KAR row).</summary>
		internal static string NewPatient(string surname = "Nováková", string name = "Jana", string birthNumber = "7551011234") =>
			Insert("KAR", "IDPAC", ", PRIJMENI, JMENO, RODCIS", surname, name, birthNumber).ToString();

		/// <summary>A new visit of the type (DEK, LZ, ...) in the type's table; returns the VisitID "TYPE-ID".</summary>
		internal static string NewVisit(string type = "DEK", string table = "DEKURS") => type + "-" + Insert(table, "ID");

		internal static MemoryStream Stream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));
	}
}
