/*
 * Builds Product jobs against the rule file Rules/Product.xml and checks what ValidateAndImplement
 * accepts, refuses or fills in, and what GenerateJson emits. Validation reports problems two ways.
 * It throws for missing mandatory parts and for read-only or too-long values. It returns false for
 * a wrong-typed value, a missing required child row or a blank clone. Each test asserts the
 * outcome its case produces. The assembly attribute turns off test parallelization, which the
 * static settings set by DataFactory.Initialize in the other test classes rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MELDADEX.Central.ObjectFactory;
using MELDADEX.Central.ObjectFactory.Attributes;
using MELDADEX.Central.ObjectFactory.Exceptions;
using MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObjectFactory.Tests
{
    public static class Make
    {
        /// <summary>
        /// The relative path is also the TemplateFile that CloneToBlank keeps.
        /// </summary>
        public const string Rules = "Rules/Product.xml";

        /// <summary>A Product insert that the rules accept, with one ProductPrice row.</summary>
        public static SerializationFactory Product(out Job job, string name = "Tea")
        {
            var bof = new SerializationFactory(Rules);
            job = new Job("Product", JobOperation.insert, Guid.NewGuid());
            // Passing name: null leaves Name out, which gives the tests a Product missing its
            // mandatory field.
            if (name != null) job.AddField("Name", name);
            var price = new Job("ProductPrice", JobOperation.insert, Guid.NewGuid());
            price.AddField("Amount", 2.5m);
            // The ProductPrice insert goes into the parent's Collections, not into bof.Jobs.
            job.Collections.Add(price);
            bof.Jobs.Add(job);
            return bof;
        }

        /// <summary>
        /// No Find is added, so validation throws until the caller calls AddFind.
        /// </summary>
        public static SerializationFactory Update(out Job job)
        {
            var bof = new SerializationFactory(Rules);
            job = new Job("Product", JobOperation.update, Guid.NewGuid());
            bof.Jobs.Add(job);
            return bof;
        }
    }

    public class PackageTests
    {
        [Fact]
        public void PackagesAnInsertWithItsRules()
        {
            var bof = Make.Product(out var job);
            var category = Guid.NewGuid();
            job.AddField("CategoryID", category);
            var jobId = Guid.NewGuid();

            // ValidateAndImplement must run before GenerateJson, because it fills in the rule
            // defaults checked below.
            Assert.True(bof.ValidateAndImplement());
            var bo = JObject.Parse(bof.GenerateJson(jobId))["BusinessObject"];

            Assert.Equal("Product", (string)bo["BoName"]);
            // The test never sets Destination, so "*" comes from the rules.
            Assert.Equal("*", (string)bo["Destination"]);
            Assert.Equal(jobId, (Guid)bo["SyncJob"]["JobId"]);
            var jobs = bo["SyncJob"]["Jobs"]["JobList"];
            var fields = jobs[0]["Record"]["Fields"].ToDictionary(f => (string)f["Name"]);
            Assert.Equal("Tea", (string)fields["Name"]["Value"]);
            // Price, Origin and the child row's Store are never set by the test, so these values
            // are the rule file's defaults.
            Assert.Equal("1.5", (string)fields["Price"]["Value"]);
            Assert.Equal("HQ", (string)fields["Origin"]["Value"]);
            // The CategoryID guid is not sent as a value. It becomes a lookup that matches
            // SyncGuid and returns AutoID.
            Assert.Equal(category.ToString(), (string)fields["CategoryID"]["ForeignKey"]["FieldValue"]);
            Assert.Equal("SyncGuid", (string)fields["CategoryID"]["ForeignKey"]["FieldName"]);
            Assert.Equal("AutoID", (string)fields["CategoryID"]["ForeignKey"]["Return"]);

            // The child row follows its parent in JobList. Its ProductID is a foreign key that
            // points at the parent's SyncGuid, and its CurrencyID is left out.
            var row = jobs[1];
            Assert.Equal("ProductPrice", (string)row["Table"]);
            Assert.Equal(2, (int)row["EnforceQueryOrder"]);
            var rowFields = row["Record"]["Fields"].ToDictionary(f => (string)f["Name"]);
            Assert.Equal("3", (string)rowFields["Store"]["Value"]);
            Assert.Equal(job.SyncGuid.ToString(), (string)rowFields["ProductID"]["ForeignKey"]["FieldValue"]);
            Assert.Equal("Product", (string)rowFields["ProductID"]["ForeignKey"]["TableName"]);
            Assert.False(rowFields.ContainsKey("CurrencyID"));
        }

        [Fact]
        public void MissingMandatoryPartsThrowUnlessBypassed()
        {
            var bof = new SerializationFactory(Make.Rules);
            bof.Jobs.Add(new Job("Other", JobOperation.insert, Guid.NewGuid()));
            // The rules expect a Product job, so a factory holding only an Other job throws
            // MissingJobException unless bypassMandatory is set.
            Assert.Throws<MissingJobException>(() => bof.ValidateAndImplement());

            bof = new SerializationFactory(Make.Rules);
            bof.Jobs.Add(new Job("Other", JobOperation.insert, Guid.NewGuid()));
            Assert.True(bof.ValidateAndImplement(bypassMandatory: true));

            Assert.Throws<MissingJobFieldException>(() => Make.Product(out _, name: null).ValidateAndImplement());
            Assert.True(Make.Product(out _, name: null).ValidateAndImplement(bypassMandatory: true));

            var row = Make.Product(out var job);
            job.Collections[0].Fields.RemoveAll(f => f.Name == "Amount");
            var ex = Assert.Throws<MissingJobFieldException>(() => row.ValidateAndImplement());
            // A missing field in a child row is reported with the child table's name in the
            // message.
            Assert.Contains("in ProductPrice", ex.Message);

            var noRow = Make.Product(out job);
            job.Collections.Clear();
            // A Product with no ProductPrice row does not throw; validation returns false.
            Assert.False(noRow.ValidateAndImplement());
        }

        [Fact]
        public void ReadOnlyFieldCannotBeSupplied()
        {
            var bof = Make.Product(out var job);
            job.AddField("Origin", "Elsewhere");
            // Origin is read-only, so supplying it throws UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => bof.ValidateAndImplement());
        }

        [Fact]
        public void UpdateAndDeleteNeedAFind()
        {
            // An update or delete without a Find throws MissingJobFieldException.
            Assert.Throws<MissingJobFieldException>(() => Make.Update(out _).ValidateAndImplement());
            var bof = new SerializationFactory(Make.Rules);
            bof.Jobs.Add(new Job("Product", JobOperation.delete, Guid.NewGuid()));
            Assert.Throws<MissingJobFieldException>(() => bof.ValidateAndImplement());
        }

        [Fact]
        public void UpdateDropsPrimaryKeyAndTakesDeltaOperation()
        {
            var bof = Make.Update(out var job);
            job.AddFind(job.SyncGuid);
            job.AddFields(new Dictionary<string, object> { { "ID", 5L }, { "Price", 1m } });
            // On an update, ID is dropped, and Price is sent as a "+=" delta.
            Assert.True(bof.ValidateAndImplement());
            Assert.DoesNotContain(job.Fields, f => f.Name == "ID");
            Assert.Equal("+=", job.Fields.Single(f => f.Name == "Price").DeltaOperation);
        }

        [Theory]
        [InlineData("Price", "not a number")]
        [InlineData("Name", "Far too long a name")]
        public void ValueOfTheWrongTypeOrLengthIsRefused(string field, string value)
        {
            var bof = Make.Product(out var job);
            job.AddFields(new Dictionary<string, object> { { field, value } });
            // A wrong-typed Price makes validation return false, while a too-long Name throws
            // ArgumentOutOfRangeException.
            if (field == "Price")
                Assert.False(bof.ValidateAndImplement());
            else
                Assert.Throws<ArgumentOutOfRangeException>(() => bof.ValidateAndImplement());
        }

        [Fact]
        public void EmptyForeignKeyTakesDefaultOrThrows()
        {
            var bof = Make.Product(out var job);
            job.AddField("CategoryID", Guid.Empty);
            // On an insert, an empty CategoryID guid drops the lookup and takes the rule default
            // "7".
            Assert.True(bof.ValidateAndImplement());
            var field = job.Fields.Single(f => f.Name == "CategoryID");
            Assert.Null(field.ForeignValue);
            Assert.Equal("7", field.Value);

            bof = Make.Update(out job);
            job.AddFind(job.SyncGuid);
            job.AddField("CategoryID", Guid.Empty);
            // On an update, the same empty guid throws instead.
            Assert.Throws<MissingJobFieldException>(() => bof.ValidateAndImplement());
        }

        [Fact]
        public void MissingRuleFileFailsAtConstruction()
        {
            // The rule file is loaded in the constructor, so a missing file fails there and not at
            // validation.
            Assert.Throws<FileLoadException>(() => new SerializationFactory("Rules/None.xml"));
        }

        private class Item
        {
            /// <summary>
            /// The attribute maps Name to "PRODUCT_NAME". Price has no attribute and is matched by
            /// its own name.
            /// </summary>
            [DataFactoryMeldadexDbMapping("PRODUCT_NAME")]
            public string Name { get; set; } = "Tea";
            public decimal Price { get; set; } = 4m;
        }

        [Fact]
        public void JobCollectsFieldsFindsAndParents()
        {
            var job = new Job("Product", JobOperation.insert, Guid.NewGuid());
            job.AddFieldsFromObject(new Item(), new List<string> { "PRODUCT_NAME", "Price" });
            // A new job already holds its SyncGuid as its first field, ahead of the fields taken
            // from the object.
            Assert.Equal(new object[] { job.SyncGuid, "Tea", 4m }, job.Fields.Select(f => f.Value));

            job.AddFields(new Dictionary<string, object> { { "Price", 5m } });
            Assert.Equal(5m, job.Fields.Single(f => f.Name == "Price").Value);
            // By default, AddFields replaces an existing field; with false, a duplicate throws
            // DuplicateNameException.
            Assert.Throws<DuplicateNameException>(() => job.AddFields(new Dictionary<string, object> { { "Price", 6m } }, false));

            job.AddFind("Code", "AutoID", "Category", "A1");
            Assert.Equal("Category", job.Find.Single().Lookup.TableName);

            var bof = new SerializationFactory(Make.Rules);
            var g1 = Guid.NewGuid();
            var g2 = Guid.NewGuid();
            bof.AddParentJob(g1);
            // Guid.Empty is skipped. Each kept guid is followed by ';', as the expected "g1;g2;"
            // shows.
            bof.AddParentJob(Guid.Empty);
            bof.AddParentJob(g2);
            Assert.Equal($"{g1};{g2};", bof.ParentJobsSyncGuids);
        }

        [Fact]
        public void CloneToBlankKeepsOnlyTheRules()
        {
            var bof = Make.Product(out _);
            bof.AddParentJob(Guid.NewGuid());
            Assert.True(bof.ValidateAndImplement());

            // The clone drops the jobs and parent guids but keeps the rule file and parsed rules.
            // Its validation returns false because it has no jobs.
            var blank = bof.CloneToBlank();
            Assert.Empty(blank.Jobs);
            Assert.Null(blank.ParentJobsSyncGuids);
            Assert.Equal(Make.Rules, blank.TemplateFile);
            Assert.Equal("Product", blank.BusinessObjectRules.Name);
            Assert.False(blank.ValidateAndImplement());
        }

        [Fact]
        public void ConvertToUtcReadsTextOrGivesNull()
        {
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), SerializationFactory.ConvertToUtc("2020-01-02T03:04:05Z"));
            // Blank or unparseable text gives null instead of throwing; a trailing Z is read as
            // UTC.
            Assert.Null(SerializationFactory.ConvertToUtc(" "));
            Assert.Null(SerializationFactory.ConvertToUtc("no date"));
        }
    }
}
