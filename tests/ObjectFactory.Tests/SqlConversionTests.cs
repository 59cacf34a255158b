/*
 * Tests for DataFactory: compressed packages must round-trip, report their forward destination,
 * and turn into T-SQL for the server side (true) or the store side (false). Most tests build a
 * serialization factory, pack it with GetCompressed, and then match literal fragments of the
 * generated SQL. Many expected strings depend on exact spacing and line endings, so either the
 * "\r" characters are removed or Environment.NewLine is built into the expected text. The last
 * test runs under a non-invariant culture to check how values are formatted.
 */
using System;
using System.Linq;
using MELDADEX.Central.ObjectFactory;
using MELDADEX.Central.ObjectFactory.Helpers;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization;
using Xunit;
using SerializationJob = MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.Job;
using SerializationFactory = MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.SerializationFactory;
using Record = MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization.Record;
using SerializationGlobalCatalog = MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.GlobalCatalog;
using SerializationOtherStores = MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.OtherStoresGlobalCatalog;

namespace ObjectFactory.Tests
{
    public class SqlConversionTests
    {
        [Fact]
        public void CompressedTextComesBackWhole()
        {
            // The 35,000-character text is made of 7-character hex pieces from new GUIDs, so each
            // run uses different input; "plain text" then checks that uncompressed input is not
            // reported as compressed.
            var text = string.Concat(Enumerable.Range(0, 5000).Select(i => Guid.NewGuid().ToString("N")[..7]));
            var compressed = DataFactory.CompressString(text);
            Assert.True(DataFactory.IsCompressed(compressed));
            Assert.Equal(text, DataFactory.DecompressString(compressed));
            Assert.False(DataFactory.IsCompressed("plain text"));
        }

        [Fact]
        public void PackageGivesItsDestinationWrappedOrBare()
        {
            var bof = Make.Product(out _);
            var guid = Guid.NewGuid();
            // The destination "*" must be found both in the packed factory and in the factory's
            // JSON compressed directly. A factory with no jobs gives an empty destination.
            Assert.Equal("*", DataFactory.GetDestination(DataFactory.GetCompressed(bof, guid)));
            Assert.Equal("*", DataFactory.GetDestination(DataFactory.CompressString(bof.GenerateJson(guid))));
            Assert.Equal("", DataFactory.GetDestination(DataFactory.GetCompressed(new SerializationFactory(Make.Rules), guid)));
            // A product built with a null name fails while packing, before any SQL is made.
            Assert.Throws<MELDADEX.Central.ObjectFactory.Exceptions.MissingJobFieldException>(() => DataFactory.GetCompressed(Make.Product(out _, name: null), guid));
        }

        [Fact]
        public void InsertBecomesTSqlForStoreAndServer()
        {
            // The apostrophe in the name checks quote doubling, which is expected later as
            // N'O''Hara'.
            var bof = Make.Product(out var job, "O'Hara");
            var category = Guid.NewGuid();
            job.AddField("CategoryID", category);
            // A primary-key ID goes on the parent job and on its first collection job, so the ID
            // column is emitted for both tables.
            foreach (var j in new[] { job, job.Collections[0] }) j.Fields.Add(new MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.Field { Name = "ID", Value = 9L, IsPK = true });
            var package = DataFactory.GetCompressed(bof, Guid.NewGuid());

            var server = DataFactory.GetSqlQuery(package, true);
            Assert.Contains("--# JOB:Product", server);
            Assert.Contains("--# FORWARD DESTINATION:*", server);
            Assert.Contains($"IF NOT EXISTS(SELECT 1 FROM [dbo].[Product] WITH (UPDLOCK) WHERE [SyncGuid]=N'{job.SyncGuid}')", server);
            Assert.Contains("INSERT INTO [dbo].[Product](", server);
            Assert.Contains("N'O''Hara'", server);
            // The same foreign key becomes a lookup subquery: MAX(AutoID) on the server side, and
            // MAX(ID) on the store side further down.
            Assert.Contains($"(SELECT ISNULL(MAX(AutoID),0) FROM [dbo].[Category] WHERE [SyncGuid]=N'{category}')", server);
            // The server output keeps [ID] inside the server-only marker. The check after it
            // requires the parent row to be inserted before its ProductPrice child.
            Assert.Contains("--# BEGIN SERVER JOBS ONLY-\n\t[ID]", server.Replace("\r", ""));
            Assert.True(server.IndexOf("[Product](") < server.IndexOf("[ProductPrice]("));

            var store = DataFactory.GetSqlQuery(package, false);
            Assert.Contains($"(SELECT ISNULL(MAX(ID),0) FROM [dbo].[Category] WHERE [SyncGuid]=N'{category}')", store);
            // The store side drops the ID column completely, not just its marker.
            Assert.DoesNotContain("[ID]", store);
        }

        [Fact]
        public void UpdateAndDeleteBecomeTSql()
        {
            var bof = Make.Update(out var job);
            // The find on Code resolves through a Category subquery matched on SyncGUID; the value
            // A'1 is expected with its quote doubled.
            job.AddFind("Code", "AutoID", "Category", "A'1");
            job.AddFields(new System.Collections.Generic.Dictionary<string, object> { { "Price", 2m }, { "Note", null }, { "SupplierID", "O'Neil" } });
            var update = DataFactory.GetSqlQuery(DataFactory.GetCompressed(bof, Guid.NewGuid()), true);
            // Contains matches text exactly, so the two spaces before and after WHERE are part of
            // what is expected.
            Assert.Contains("IF EXISTS(SELECT 1 FROM [dbo].[Product] WITH (UPDLOCK)  WHERE  [Code]=(SELECT TOP 1(AutoID) FROM [dbo].[Category] WHERE [SyncGUID]=N'A''1'))", update);
            Assert.Contains("UPDATE [dbo].[Product] WITH (UPDLOCK) SET ", update);
            // The Price value becomes an additive +=, the null Note becomes a bare NULL, and
            // SupplierID becomes a lookup on Supplier by Code.
            Assert.Contains("[Price]+='2'", update);
            Assert.Contains("[Note]=NULL", update);
            Assert.Contains("[SupplierID]=(SELECT ISNULL(MAX(AutoID), 0) FROM [dbo].[Supplier] WHERE [Code]=N'O''Neil')", update);

            bof = new SerializationFactory(Make.Rules);
            var delete = new SerializationJob("Product", MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.JobOperation.delete, Guid.NewGuid());
            // Two finds on the delete are joined by a newline, a tab and AND. The SyncGuid value
            // gets an N prefix and the Code value does not.
            delete.AddFind(delete.SyncGuid);
            delete.AddFind("Code", "it's");
            bof.Jobs.Add(delete);
            var sql = DataFactory.GetSqlQuery(DataFactory.GetCompressed(bof, Guid.NewGuid()), false);
            Assert.Contains($"IF EXISTS(SELECT * FROM [dbo].[Product] WITH (UPDLOCK)  WHERE  [SyncGuid]=N'{delete.SyncGuid}'{Environment.NewLine}\tAND [Code]='it''s')", sql);
            Assert.Contains($"DELETE [dbo].[Product] WHERE  [SyncGuid]=N'{delete.SyncGuid}'{Environment.NewLine}\tAND [Code]='it''s'", sql);
        }

        [Fact]
        public void CollectionUpdateFindsItsRow()
        {
            var bof = Make.Update(out var job);
            job.AddFind(job.SyncGuid);
            var row = new SerializationJob("ProductPrice", MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.JobOperation.update, Guid.NewGuid());
            row.AddFind(row.SyncGuid);
            row.AddFields(new System.Collections.Generic.Dictionary<string, object> { { "ID", 5L }, { "Amount", 2m } });
            job.Collections.Add(row);
            var insert = new SerializationJob("ProductPrice", MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization.JobOperation.insert, Guid.NewGuid());
            insert.AddField("ID", 6L);
            job.Collections.Add(insert);
            // Validation must succeed and must leave the ID field on the inserted collection row.
            Assert.True(bof.ValidateAndImplement());
            Assert.Contains(insert.Fields, f => f.Name == "ID");
            var sql = DataFactory.GetSqlQuery(DataFactory.GetCompressed(bof, Guid.NewGuid()), true);
            // The update row carries an ID field as well, but only [Amount] appears in SET, and
            // the row is located by its own SyncGuid.
            Assert.Contains($"UPDATE [dbo].[ProductPrice] WITH (UPDLOCK) SET \n\t[Amount]+='2'\nWHERE [SyncGuid]=N'{row.SyncGuid}'", sql.Replace("\r", ""));
        }

        [Fact]
        public void CatalogsPrerequisitesAndServerJobsFollowTheSide()
        {
            var bof = Make.Product(out var job);
            var jobId = Guid.NewGuid();
            var category = Guid.NewGuid();
            bof.Prerequisites.Add(new PrerequisiteTable(category, "Category", jobId));
            bof.GlobalCatalogs.Add(new SerializationGlobalCatalog { SyncGuid = job.SyncGuid, TableName = "Product", StoreId = 4 });
            bof.OtherStoresGlobalCatalogs.Add(new SerializationOtherStores { ParentSyncGuid = category, ParentTableName = "Category", TargetSyncGuid = job.SyncGuid, TargetTableName = "Product" });
            var package = DataFactory.GetCompressed(bof, jobId);

            var server = DataFactory.GetSqlQuery(package, true);
            var store = DataFactory.GetSqlQuery(package, false);
            foreach (var sql in new[] { server, store })
            {
                // The prerequisite check returns the job id when no Category row with that
                // SyncGuid exists, and an empty string when one does. The data then runs in a
                // transaction that requires that row.
                Assert.Contains($"SELECT CASE WHEN COUNT(1) > 0 THEN '' ELSE '{jobId}' END from [dbo].[Category] WITH (NOLOCK) where [SyncGuid]=N'{category}';", sql);
                Assert.Contains($"BEGIN TRANSACTION IF EXISTS(SELECT 1 from [dbo].[Category] WITH (UPDLOCK) WHERE [SyncGuid] = N'{category}')", sql);
                // GetGcSyncGuid reads the global-catalog entries back out of the SQL as
                // "SyncGuid;Table" strings on both sides.
                Assert.Equal(new[] { $"{job.SyncGuid};Product" }, DataFactory.GetGcSyncGuid(sql));
            }
            // Only the server side writes the catalog's StoreId and table filter, with the quotes
            // doubled, and the other-stores link to the parent Category.
            Assert.Contains("[StoreId]=4 AND [TableName]=''Product''", server);
            Assert.Contains($"AND tes.SyncGuid = N'{category}'", server);
            Assert.DoesNotContain("--# BEGIN SERVER JOBS ONLY", store);

            // The package is deserialized so that server-only jobs can be set directly on the root
            // object. The same delete job is used as both the pre job and the post job.
            var root = DataFactory.DeserializeFromCompressed(package);
            var pre = new Job { Table = "Log", Operation = JobOperation.delete, Record = new Record { Fields = new() { new Field() }, Find = new() { new RecordFind { SyncGuid = jobId } } } };
            root.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPre = new() { pre };
            root.BusinessObject.SyncJob.Jobs.ServerOnlyJobsPost = new() { pre };
            Assert.Contains($"--# BEGIN SERVER JOBS ONLY PRE:{Environment.NewLine}", DataFactory.GetSqlQueryFromRootOb(root, true));
            Assert.Contains("--# END SERVER JOBS ONLY POST:", DataFactory.GetSqlQueryFromRootOb(root, true));
            // The store side leaves out server-only pre and post jobs entirely, so their table
            // name never appears.
            Assert.DoesNotContain("[Log]", DataFactory.GetSqlQueryFromRootOb(root, false));
        }

        [Fact]
        public void ServerOnlyIdOfARecordsInsertStaysInItsMarkers()
        {
            // Here the business object is built by hand and goes through Jsonify and GetBOJson
            // instead of a serialization factory.
            var json = DataFactory.Jsonify(new BusinessObject
            {
                BoName = "Product",
                SyncJob = new SyncJob { Jobs = new Jobs { JobList = new() { new Job { Table = "Product", Operation = JobOperation.insert, Records = new() {
                    new Record { Fields = new() { new Field { Name = "ID", Value = 3 }, new Field { Name = "SyncGuid", Value = Guid.Empty } } } } } } } }
            });
            // Even on the store side, a record's ID column and its value must stay inside the
            // server-only markers.
            var sql = DataFactory.GetSqlQueryFromJson(DataFactory.GetBOJson(json), false).Replace("\r", "");
            Assert.Contains("[Product](\n--# BEGIN SERVER JOBS ONLY-\n\t[ID],\n--# END SERVER JOBS ONLY-\n", sql);
            Assert.Contains("VALUES(\n--# BEGIN SERVER JOBS ONLY-\n\t\tN'3',\n--# END SERVER JOBS ONLY-\n", sql);
        }

        /// <summary>
        /// Each case gives the field type, the raw value and the exact text expected: the decimal
        /// loses its trailing zeros, the date comes out space-separated, and null becomes an
        /// unquoted NULL.
        /// </summary>
        [Theory]
        [InlineData("Double", 3.14159, "3.14159")]
        [InlineData("Decimal", "1234.5000", "1234.5")]
        [InlineData("DateTime", "2021-03-04T05:06:07", "2021-03-04 05:06:07")]
        [InlineData("String", "it's", "it''s")]
        [InlineData("String", null, "NULL")]
        public void ValuesAreWrittenForSql(string type, object value, string expected)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar and its own culture settings, so the expected
            // strings only match if formatting does not follow the current culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                Assert.Equal(expected, DataFactory.GetStringValue(new Field { Type = type, Value = value }));
            }
            finally
            {
                // Restoring the culture in finally keeps the change from leaking into other tests
                // that run on this thread.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
