/*
 * Pairs a table name with a find clause, a mandatory flag kept as the string "true" or "false",
 * and a holder job Guid kept as a string. The parameterless constructor leaves every property
 * null. The other constructors fill the find clause either by SyncGuid or by any named field.
 */
using Newtonsoft.Json;

using System;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class PrerequisiteTable
    {
        [JsonProperty(Order = 2)]
        public PrerequisiteTableFind Find { get; set; }

        [JsonProperty(Order = 1)]
        public string Mandatory { get; set; }

        [JsonProperty(Order = 0)]
        public string TableName { get; set; }

        [JsonProperty(Order = 3)]
        public string HolderJobSyncGuid { get; set; }

        public PrerequisiteTable()
        { }

        /// <summary>
        /// HolderJobSyncGuid stays null with this constructor.
        /// </summary>
        public PrerequisiteTable(PrerequisiteTableFind find, string tableName, bool isMandatory = false)
        {
            Find = find;
            TableName = tableName;
            Mandatory = isMandatory ? "true" : "false";
        }

        public PrerequisiteTable(Guid syncGuid, string tableName, Guid holderJobGuid, bool isMandatory = false)
        {
            // The object initializer runs after PrerequisiteTableFind's parameterless constructor,
            // so Field is "SyncGuid". The Guid becomes Value in its 36-character hyphenated form.
            Find = new PrerequisiteTableFind { Value = syncGuid.ToString() };
            TableName = tableName;
            Mandatory = isMandatory ? "true" : "false";
            HolderJobSyncGuid = holderJobGuid.ToString();
        }

        public PrerequisiteTable(string field, string value, string tableName, Guid holderJobGuid, bool isMandatory = false)
        {
            // Field here overrides the "SyncGuid" default set by the parameterless constructor.
            Find = new PrerequisiteTableFind { Field = field, Value = value };
            TableName = tableName;
            Mandatory = isMandatory ? "true" : "false";
            HolderJobSyncGuid = holderJobGuid.ToString();
        }
    }
}
