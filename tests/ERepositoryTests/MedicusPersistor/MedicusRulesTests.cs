/*
 * Seeds three documents for one new patient through the MEDICUS persistor, then checks which of
 * them the listing returns for each filter field and AisUrl form. MedicusSeed is an xunit class
 * fixture, so one seeded set is shared by every test in MedicusRulesTests. List always pins
 * PatientID to the seeded patient so other rows in the database stay out. It then applies the
 * test's narrowing, builds a tenant from the given or default AisUrl, and returns the file ids in
 * numeric order.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ERepositoryServer;
using ERepositoryServer.Persistence;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace ERepositoryTests.MedicusPersistor
{
	/// <summary>Three documents of one new patient, in two visits, for the listing rules.</summary>
	public class MedicusSeed
	{
		internal readonly IWarehouse Persistor = ServerContext.GetPersistor("MEDICUS");
		internal readonly string Patient = MedicusDb.NewPatient();
		internal readonly string Visit = MedicusDb.NewVisit();
		internal readonly FileIdentifier A, B, C;

		public MedicusSeed()
		{
			// C goes into this second visit so that the VisitID filter can tell it apart from A
			// and B.
			string report = MedicusDb.NewVisit("LZ", "LEKZPRAVY");
			// The texts have 1, 4 and 8 characters and the states are timestamped, null and not
			// signed, so the length and state filters each split the three files differently.
			A = Add(Visit, "ADM", "a", FileSignatureState.SignedWithTimestamp);
			B = Add(Visit, "nobody", "bbbb", null);
			C = Add(report, "USR", "cccccccc", FileSignatureState.NotSigned);
		}

		private FileIdentifier Add(string visit, string creator, string text, FileSignatureState? state)
		{
			var meta = new FileNewMetadata { FileExtension = "txt", PatientID = Patient, VisitID = visit, Creator = creator, SignatureState = state };
			return Persistor.AddFile(MedicusDb.Tenant, "eParafa", meta, MedicusDb.Stream(text), null, null);
		}
	}

	/// <summary>
	/// The rules the MEDICUS persistor's listing rests on: its WHERE-clause builder and its AisUrl parser, against the
	/// Firebird stand-in database.
	/// </summary>
	public class MedicusRulesTests : IClassFixture<MedicusSeed>
	{
		private readonly MedicusSeed _seed;

		public MedicusRulesTests(MedicusSeed seed)
		{
			_seed = seed;
		}

		private string[] List(Action<MetadataFilter> narrow, string aisUrl = null)
		{
			var filter = new MetadataFilter { PatientID = _seed.Patient };
			narrow(filter);
			var tenant = new Tenant("MEDICUS", aisUrl ?? MedicusDb.AisUrl);
			// int.Parse orders the ids numerically. Ids keeps A, B, C order, so the comparisons
			// rely on the ids rising in insertion order.
			return _seed.Persistor.ListFileMetadata(tenant, filter, 0, null).Select(M => M.FileID).OrderBy(I => int.Parse(I)).ToArray();
		}

		private string[] Ids(params FileIdentifier[] files) => files.Select(F => F.FileID).ToArray();

		[Fact]
		public void WhereClauseNarrowsByEachFilterField()
		{
			Assert.Equal(Ids(_seed.A, _seed.B, _seed.C), List(F => F.Repository = "eParafa"));
			Assert.Equal(Ids(_seed.A, _seed.B), List(F => F.VisitID = _seed.Visit));
			Assert.Equal(Ids(_seed.B), List(F => F.FileID = _seed.B.FileID));
			Assert.Empty(List(F => F.FileID = "x"));
			// A patient id that is not a number gives an empty list rather than an error.
			Assert.Empty(List(F => F.PatientID = "not a number"));
			Assert.Equal(Ids(_seed.A), List(F => F.Creator = "ADM"));
			// The range 2..4 holds only B's 4-character text; A has 1 and C has 8.
			Assert.Equal(Ids(_seed.B), List(F => { F.LengthFrom = 2; F.LengthTo = 4; }));
			// Unknown picks B, whose state was stored as null.
			Assert.Equal(Ids(_seed.A, _seed.B), List(F => F.SignatureStateInclude = FileSignatureStateInclude.Unknown | FileSignatureStateInclude.SignedWithTimestamp));
			Assert.Equal(Ids(_seed.C), List(F => F.SignatureStateInclude = FileSignatureStateInclude.NotSigned));
			// All three files were made today, so they fall inside a window from yesterday to two
			// days ahead.
			Assert.Equal(Ids(_seed.A, _seed.B, _seed.C), List(F => { F.CreatedFrom = DateTime.Today.AddDays(-1); F.ModifiedTo = DateTime.Today.AddDays(2); }));
			Assert.Empty(List(F => F.FileDateFrom = DateTime.Today.AddDays(2)));
		}

		[Fact]
		public void WhereClauseRejectsMalformedVisitAndUnknownStates()
		{
			// A malformed VisitID throws ArgumentException, unlike the malformed PatientID above,
			// which only empties the list.
			Assert.Throws<ArgumentException>(() => List(F => F.VisitID = "DEK"));
			Assert.Throws<InvalidEnumArgumentException>(() => List(F => F.SignatureStateInclude = FileSignatureStateInclude.Unrecognized));
		}

		[Theory]
		[InlineData("firebird://127.0.0.1:")]
		[InlineData("FIREBIRD://localhost/3050:")]
		[InlineData("127.0.0.1:")]
		public void AisUrlNamesHostPortAndDatabase(string prefix)
		{
			// Each prefix (scheme in either case, host with or without a slash and port, or a bare
			// host) must lead to the same database and find A.
			Assert.Equal(Ids(_seed.A), List(F => F.FileID = _seed.A.FileID, prefix + MedicusDb.DatabasePath));
		}

		[Fact]
		public void AisUrlWithoutDatabaseOrWithAnotherPortFails()
		{
			// Without the colon and database path, the URL is refused before any connection is
			// attempted.
			var e = Assert.Throws<ArgumentException>(() => List(F => { }, "127.0.0.1/3050"));
			Assert.Contains("Invalid AIS URL", e.Message);
			// Port 1 parses but the connection fails, so the error comes from the Firebird client
			// instead.
			Assert.Throws<FbException>(() => List(F => { }, "firebird://127.0.0.1/1:" + MedicusDb.DatabasePath));
		}
	}
}
