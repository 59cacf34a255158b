using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MELDADEX.Central.ObjectFactory;
using MELDADEX.Central.ObjectFactory.Helpers;
using MELDADEX.Central.ObjectFactory.SQL;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization;
using Stubs;
using Xunit;

namespace ObjectFactory.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Initialize replaces the library's static connection string and store id, so whichever
        /// test called Start last owns them until it ends.
        /// </summary>
        private static SqlServerStandIn Start(int storeId)
        {
            var sql = new SqlServerStandIn();
            DataFactory.Initialize(sql.ConnectionString, storeId);
            return sql;
        }

        /// <summary>
        /// Takes the first single-quoted run of at least 40 base64 characters, with optional '='
        /// padding, as the compressed job package. Returns an empty string when nothing matches.
        /// </summary>
        private static string PackageIn(string statement) => Regex.Match(statement, "'([A-Za-z0-9+/]{40,}=*)'").Groups[1].Value;

        /// <summary>Every column that the statement inserts into the table stands in the script that creates it.</summary>
        private static void AssertColumnsIn(string script, string statement, string table)
        {
            // Regex.Escape is needed because the table names contain brackets. The group captures
            // everything inside the first parentheses after the name, which is the INSERT column
            // list. NotEmpty fails when the name is not followed by such a list.
            var columns = Regex.Match(statement, Regex.Escape(table) + @"\s*\(([^)]*)\)").Groups[1].Value;
            Assert.NotEmpty(columns);
            // This is a plain substring test of each bracketed name against the script text, not a
            // parse of the script.
            foreach (Match column in Regex.Matches(columns, @"\[\w+\]"))
                Assert.Contains(column.Value, script);
        }

        [Fact]
        public async Task StoreQueuesJobForCentral()
        {
            // Store id 1 makes this the store side, so Destination.Central is allowed here.
            using var sql = Start(1);
            var bof = Make.Product(out _);
            bof.AddParentJob(Guid.Parse("00000000-0000-0000-0000-000000000001"));
            bof.AddParentJob(Guid.Parse("00000000-0000-0000-0000-000000000002"));
            var guid = Guid.NewGuid();
            await DataFactory.AddJobToHolder(bof, guid, Destination.Central);

            // A single AddJobToHolder call sends exactly one statement. It carries the job guid as
            // an N'' literal and the parent guids joined with ';', each followed by one.
            var statement = Assert.Single(sql.Statements);
            Assert.Contains("INSERT INTO [dbo].[CentralHolderClient]", statement);
            Assert.Contains($"N'{guid}'", statement);
            Assert.Contains("'00000000-0000-0000-0000-000000000001;00000000-0000-0000-0000-000000000002;'", statement);
            // The package is decompressed back into T-SQL to show that the queued job is the
            // Product insert.
            Assert.Contains("INSERT INTO [dbo].[Product]", DataFactory.GetSqlQuery(PackageIn(statement), true));
            AssertColumnsIn(SQLScripts.CentralHolderClient, statement, "[dbo].[CentralHolderClient]");

            // A Product without its mandatory Name throws. The count staying at one shows that a
            // refused job sends nothing.
            await Assert.ThrowsAnyAsync<Exception>(() => DataFactory.AddJobToHolder(Make.Product(out _, name: null), guid, Destination.Central));
            Assert.Single(sql.Statements);

            using var other = new SqlServerStandIn();
            using var connection = new SqlConnection(other.ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            await DataFactory.AddJobToHolder(Make.Product(out _), guid, Destination.Central, transaction);
            transaction.Commit();
            Assert.Single(sql.Statements);
            Assert.Contains("INSERT INTO [dbo].[CentralHolderClient]", Assert.Single(other.Statements));
        }

        [Fact]
        public async Task ServerQueuesJobForStores()
        {
            // Store id 0 is the server side: stores, groups, distribution and catalog destinations
            // are accepted, and Central is refused.
            using var sql = Start(0);
            var guid = Guid.NewGuid();
            await DataFactory.AddJobToHolder(Make.Product(out _), guid, new Destination(4));
            // A single store id goes straight into the VALUES of one CentralHolderUpstream insert,
            // with GETDATE() for the date.
            Assert.Matches(@"INSERT INTO \[CentralHolderUpstream\] \(\[StoreID\], \[Date\], \[Job\], \[SyncGuid\]\)\s+VALUES \(4, GETDATE\(\), '", sql.Statements[0]);
            AssertColumnsIn(SQLScripts.CentralHolderUpstream, sql.Statements[0], "[CentralHolderUpstream]");

            // A group of 3 and 5 gives one statement with a VALUES row per store, in the order
            // given.
            await DataFactory.AddJobToHolder(Make.Product(out _), guid, new Destination(new[] { 3, 5 }));
            Assert.Matches(@"VALUES \(3, GETDATE\(\)[\s\S]*VALUES \(5, GETDATE\(\)", sql.Statements[1]);
            AssertColumnsIn(SQLScripts.DependentsHolder, sql.Statements[1], "[dbo].[DependentsHolder]");

            await DataFactory.AddJobToHolder(Make.Product(out _), guid, Destination.GlobalDistribution);
            // GlobalDistribution does not list stores itself. The statement loops over active rows
            // of the Store table.
            Assert.Contains("FOR (SELECT Id FROM Store WHERE Inactive = 0)", sql.Statements[2]);

            var update = Make.Update(out var job);
            job.AddFind(job.SyncGuid);
            // The answer text includes this update's SyncGuid, so only the catalog lookup for this
            // entity matches. It returns store ids 3 and 9.
            sql.Answer($"FROM [GlobalCatalog] WHERE [IsActive] = 1 AND [TableName] = 'Product' AND [SyncGuid] = '{job.SyncGuid}'", new[] { "StoreId" }, new object[] { 3 }, new object[] { 9 });
            await DataFactory.AddJobToHolder(update, guid, Destination.GlobalCatalog);
            // Five statements: the three earlier ones, the catalog lookup the answer matched
            // (index 3), and the insert built from its rows at index 4, which holds two inserts.
            Assert.Equal(5, sql.Statements.Count);
            Assert.Equal(2, Regex.Matches(sql.Statements[4], @"INSERT INTO \[dbo\]\.\[CentralHolderUpstream\]").Count);
            Assert.Matches(@"VALUES \(3, GETDATE\(\)[\s\S]*VALUES \(9, GETDATE\(\)", sql.Statements[4]);

            // On the server side, with store id 0, sending to Central throws
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => DataFactory.AddJobToHolder(Make.Product(out _), guid, Destination.Central));
        }

        [Fact]
        public async Task DependentJobsGoToTheirHolder()
        {
            // Both calls succeed on the server side, so neither is refused by store id 0.
            using var sql = Start(0);
            var package = DataFactory.CompressString("job");
            await DataFactory.AddToServerDependentHolder(package, Guid.NewGuid(), Guid.NewGuid());
            await DataFactory.AddToDependentHolder(package, Guid.NewGuid(), Guid.NewGuid());
            Assert.Equal(2, sql.Statements.Count);
            Assert.All(sql.Statements, s => Assert.Contains($"INSERT INTO [dbo].[DependentsHolder]", s));
            AssertColumnsIn(SQLScripts.DependentsHolder, sql.Statements[0], "[dbo].[DependentsHolder]");
            // The second insert's columns are checked against the CentralHolderClient script, not
            // the DependentsHolder one.
            AssertColumnsIn(SQLScripts.CentralHolderClient, sql.Statements[1], "[dbo].[DependentsHolder]");
        }

        [Fact]
        public async Task CommandsGoToTheServerQueue()
        {
            // Commands are compressed into the same package format as jobs, so PackageIn and
            // DecompressString read them back.
            using var sql = Start(0);
            var guid = Guid.NewGuid();
            await DataFactory.AddCommandToServer("RESEND", guid, 6, null);
            // The command text is wrapped as a comment line, giving "--# COMMAND: RESEND".
            Assert.Equal("--# COMMAND: RESEND", DataFactory.DecompressString(PackageIn(sql.Statements[0])));
            Assert.Contains($"VALUES (6, GETDATE(), '", sql.Statements[0]);

            var package = DataFactory.GetCompressed(Make.Product(out _), guid);
            // FastAddJobToServer inserts the package as it was given and adds the guid. The test
            // builds the package first with GetCompressed.
            await DataFactory.FastAddJobToServer(package, guid, 8, null);
            Assert.Contains($"VALUES (8, GETDATE(), '{package}', '{guid}');", sql.Statements[1]);
        }

        [Fact]
        public async Task StoreGroupsAreKeptInTheGlobalCatalog()
        {
            using var sql = Start(0);
            var bof = Make.Product(out var job);
            var entities = new List<Tuple<Guid, string>> { Tuple.Create(job.SyncGuid, "Product") };

            // With false, one lookup per store is built, each comparing with =, and no
            // deactivation appears.
            var query = DataFactory.GetStoreGroupsQuery(entities, new[] { 3, 5 }, false);
            Assert.Contains($"WHERE [SyncGuid]=N'{job.SyncGuid}' AND [StoreId]=5 AND [TableName]='Product'", query);
            Assert.DoesNotContain("[IsActive] = 0", query);
            // With true, a single clause excludes every listed store with !=. The double spaces
            // are part of the generated text and must match exactly.
            query = DataFactory.GetStoreGroupsQuery(entities, new[] { 3, 5 }, true);
            Assert.Contains($"WHERE [SyncGuid] = N'{job.SyncGuid}'  AND [StoreId] != 3  AND [StoreId] != 5  AND [TableName] = 'Product';", query);
            AssertColumnsIn(SQLScripts.GlobalCatalog, query, "[dbo].[GlobalCatalog]");

            await DataFactory.DeactiveStoreGroupsAsync(bof, new[] { 3, 5 }, null);
            // DeactiveStoreGroupsAsync sends exactly the text that GetStoreGroupsQuery built with
            // true.
            Assert.Equal(query, Assert.Single(sql.Statements));
        }

        [Fact]
        public void StoreDatabaseChecksReadTheirRows()
        {
            foreach (var ready in new[] { true, false })
            {
                using var sql = new SqlServerStandIn();
                sql.Answer("OBJECT_ID('dbo.[CentralHolderClient]')", new[] { "" }, new object[] { ready });
                // CentralMode comes back as the text "1" or "0". The test expects it to read as
                // true or false.
                sql.Answer("FROM CONFIGURATIONEXT", new[] { "ServerURL", "CentralMode" }, new object[] { "http://central.test/", ready ? "1" : "0" });
                Assert.Equal(ready, DataFactory.IsClientDatabaseReady(sql.ConnectionString));
                var model = DataFactory.GetMELDADEXCentralModel(sql.ConnectionString);
                Assert.Equal(ready, model.CentralMode);
                Assert.Equal("http://central.test/", model.ServerURL);
            }
        }

        [Fact]
        public void JobsAreBuiltFromRows()
        {
            // Store id 1 makes this the store side.
            using var sql = Start(1);
            var rules = new SerializationFactory(Make.Rules).BusinessObjectRules.JobsRule.Job;
            // The first job rule's query reads CategoryID through a subselect that returns the
            // Category row's SyncGuid instead of its AutoID.
            Assert.Equal("SELECT TOP (1) A.[Name], A.[Price], A.[Origin], (SELECT [SyncGuid] FROM [Category] WHERE [AutoID] = A.[CategoryID]) AS [CategoryID] FROM [Product] AS A WHERE [SyncGuid] = @entitySyncGuid",
                SqlJobBuilder.Instance.GetSqlQuery(rules[0]));
            // A rules file without these rules makes Build throw.
            Assert.ThrowsAny<Exception>(() => SqlJobBuilder.Instance.Build("Rules/Empty.xml", "Product", Guid.NewGuid(), null));

            var guid = Guid.NewGuid();
            var category = Guid.NewGuid();
            // The answer matches only the statement whose column list starts with ID, Price and
            // CategoryID. The other statements get no rows.
            sql.Answer("SELECT TOP (1) A.[ID], A.[Price], (SELECT [SyncGuid] FROM [Category] WHERE [AutoID] = A.[CategoryID]) AS [CategoryID],",
                new[] { "ID", "Price", "CategoryID" }, new object[] { 5L, 2.50m, category });
            var built = SqlJobBuilder.Instance.Build(Make.Rules, "Product", guid, null);
            // Build returns update, delete and insert in that order. The update carries the
            // answered values and a single Find on the requested guid.
            Assert.Equal(new[] { JobOperation.update, JobOperation.delete, JobOperation.insert }, built.Jobs.Select(j => j.JobOperation));
            Assert.Equal(new object[] { 5L, 2.50m, category }, built.Jobs[0].Fields.Select(f => f.Value));
            Assert.Equal(guid, Assert.Single(built.Jobs[0].Find).SyncGuid);
            Assert.Equal(3, sql.Statements.Count);
            // Build writes the guid into each statement as a literal, and three statements are
            // sent.
            Assert.All(sql.Statements, s => Assert.EndsWith($"FROM [Product] AS A WHERE [SyncGuid] = '{guid}'", s));

            using var connection = new SqlConnection(sql.ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            var factory = new SerializationFactory(Make.Rules);
            // FastBuild fills the factory it is given and returns that same instance. It runs
            // inside the caller's transaction.
            Assert.Same(factory, SqlJobBuilder.Instance.FastBuild(factory, new Dictionary<string, List<Guid>> { { "Product", new List<Guid> { guid, guid } } }, transaction));
            transaction.Commit();
            var update = factory.Jobs.First(j => j.JobOperation == JobOperation.update);
            Assert.Equal(new object[] { 5L, 2.50m, category }, update.Fields.Select(f => f.Value));
            Assert.Equal(guid, Assert.Single(update.Find).SyncGuid);
            // Six more statements arrive, twice Build's three, for a guid listed twice. Unlike
            // Build, they use the @entitySyncGuid parameter.
            Assert.Equal(9, sql.Statements.Count);
            Assert.All(sql.Statements.Skip(3), s => Assert.EndsWith("WHERE [SyncGuid] = @entitySyncGuid", s));
        }

        [Fact]
        public void SyncGuidComesFromItsRow()
        {
            // Store id 1 makes this the store side.
            using var sql = Start(1);
            var guid = Guid.NewGuid();
            sql.Answer("FROM [dbo].[Product] WHERE", new[] { "SyncGUID" }, new object[] { guid });
            Assert.Equal(guid, SyncGuidHelpers.GetSyncGuidFromId(sql.ConnectionString, "Product", "ID", 5));
            // The Store lookup matches no answer, gets no rows, and yields Guid.Empty instead of
            // throwing.
            Assert.Equal(Guid.Empty, SyncGuidHelpers.GetSyncGuidFromId(sql.ConnectionString, "Store", "ID", 5));
            Assert.Equal("SELECT [SyncGUID] FROM [dbo].[Product] WHERE [ID]=@id", sql.Statements[0]);
        }

        /// <summary>
        /// Row is the target type for Map: an 8-byte binary column becomes a ulong, NULL becomes a
        /// nullable property, and an int becomes a DayOfWeek.
        /// </summary>
        private class Row
        {
            public int Id { get; set; }
            public ulong Version { get; set; }
            public int? Group { get; set; }
            public DayOfWeek? Day { get; set; }
        }

        [Fact]
        public async Task DataHelpersRunTheirCommands()
        {
            using var sql = Start(1);
            // "FROM Store" also matches "SELECT Id FROM Store", so every Store query below gets
            // these two rows, with ID as the first column.
            sql.Answer("FROM Store", new[] { "ID", "Version", "Group", "Day" }, new object[] { 4, new byte[] { 0, 0, 0, 0, 0, 0, 0x07, 0xD1 }, null, 3 }, new object[] { 6, new byte[8], 2, null });
            var rows = await DataHelpers.Map<Row>(sql.ConnectionString, "SELECT * FROM Store");
            // Day 3 is DayOfWeek.Wednesday. The all-zero Version becomes 0.
            Assert.Equal(new[] { (4, 2001UL, (int?)null, (DayOfWeek?)DayOfWeek.Wednesday), (6, 0UL, 2, null) }, rows.Select(r => (r.Id, r.Version, r.Group, r.Day)));
            Assert.Empty(await DataHelpers.Map<Row>(sql.ConnectionString, "SELECT * FROM Product"));
            Assert.Equal(4, await DataHelpers.ExecuteScalarAsync(sql.ConnectionString, "SELECT Id FROM Store"));
            // An unanswered statement returns no rows, so the scalar is null.
            Assert.Null(await DataHelpers.ExecuteScalarAsync(sql.ConnectionString, "SELECT 1"));
            Assert.Equal(-1, DataHelpers.ExecuteNonQuery(sql.ConnectionString, new SqlCommand("DELETE Store")));
            Assert.Equal(new[] { 4, 6 }, DataHelpers.ExecuteQuery<int>(sql.ConnectionString, new SqlCommand("SELECT Id FROM Store")));
            Assert.Equal(new[] { 4, 6 }, await DataHelpers.QueryAsync<int>(sql.ConnectionString, "SELECT Id FROM Store"));
            Assert.Throws<ArgumentNullException>(() => DataHelpers.ExecuteNonQuery(sql.ConnectionString, null));
            Assert.Throws<InvalidOperationException>(() => DataHelpers.ExecuteNonQuery(sql.ConnectionString, new SqlCommand()));
            // The first column holds ints, so reading it as Guid throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => DataHelpers.ExecuteQuery<Guid>(sql.ConnectionString, new SqlCommand("SELECT Id FROM Store")));

            // The result is 2001 only when the eight bytes are read most significant first: 0x07D1
            // in the last two bytes is 2001. Null gives 0.
            Assert.Equal(2001UL, DataHelpers.TimeStampToULong(new byte[] { 0, 0, 0, 0, 0, 0, 0x07, 0xD1 }));
            Assert.Equal(0UL, DataHelpers.TimeStampToULong(null));
        }
    }
}
