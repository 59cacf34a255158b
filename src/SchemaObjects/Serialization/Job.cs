/*
 * Builds a serializable unit of work for one table: a JobOperation, a SyncGuid, Field values, Find
 * criteria and nested child Jobs in Collections. The constructor adds a SyncGUID field unless the
 * operation is update. Callers then add values with AddField, AddFields or AddFieldsFromObject and
 * add criteria with the AddFind overloads. A null Find is omitted from JSON.
 */
using Newtonsoft.Json;
using MELDADEX.Central.ObjectFactory.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class Job
    {
        public int EnforceQueryOrder { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<RecordFind> Find { get; set; }

        public JobOperation JobOperation { get; set; }

        public Guid SyncGuid { get; set; }
        public string Table { get; set; }

        /// <summary>
        /// Should the Job Operation be bypassed if the desired element does not yet exist?
        /// </summary>
        public bool BypassOperationIfNotExists { get; set; }
        public List<Job> Collections { get; set; } = new List<Job>();

        public List<Field> Fields { get; set; } = new List<Field>();


        /// <summary>
        /// For an update, the guid is kept only in the SyncGuid property and is not sent as a
        /// field.
        /// </summary>
        public Job(string tableName, JobOperation operation, Guid syncGuid )
        {
            JobOperation = operation;
            Table = tableName;
            SyncGuid = syncGuid;
            
            if(operation != JobOperation.update)
                AddField("SyncGUID", syncGuid);
            Find = new List<RecordFind>();
        }

        /// <summary>
        /// No duplicate check is made, so adding the same name twice keeps both fields.
        /// </summary>
        public void AddField(string fieldName, object value)
        {
            Fields.Add(new Field()
            {
                Name = fieldName,
                Value = value,
                Type = value?.GetType().Name
            });
        }

        /// <summary>
        /// A null or empty dictionary does nothing. An existing name is removed and re-added at the
        /// end: Fields [A, B] plus {A} becomes [B, A]. When removePreviousDuplicates is false, a
        /// duplicate throws DuplicateNameException, and fields already added by this call stay.
        /// </summary>
        public void AddFields(Dictionary<string, object> fields, bool removePreviousDuplicates = true)
        {
            if (fields == null || !fields.Any())
                return;

            foreach (var field in fields)
            {
                if (Fields.Any(x => x.Name == field.Key))
                {
                    if (removePreviousDuplicates)
                        Fields.RemoveAll(x => x.Name == field.Key);
                    else
                        throw new DuplicateNameException($"Field '{field.Key}' already present in the list");
                }

                Fields.Add(new Field()
                {
                    Name = field.Key,
                    Value = field.Value,
                    Type = field.Value?.GetType().Name
                });
            }
        }

        /// <summary>
        /// Type is left null and duplicates are not checked. A name that matches no property gives
        /// a null Value, and a null source throws.
        /// </summary>
        public void AddFieldsFromObject(object source, List<string> properties)
        {
            foreach (var p in properties)
                Fields.Add(new Field()
                {
                    Name = p,
                    Value = GetPropValue(source, p)
                });
        }

        public void AddFind(Guid syncGuid)
        {
            Find.Add(new RecordFind()
            {
                SyncGuid = syncGuid
            });
        }

        public void AddFind(string localFieldName, string fieldToReturn, string tableToReturnFrom, string value)
        {
            // Find has a public setter and may have been set to null, so it is recreated before
            // adding.
            if (Find == null)
                Find = new List<RecordFind>();

            Find.Add(new RecordFind()
            {
                Lookup = new RecordFindLookup()
                {
                    FieldName = localFieldName,
                    Return = fieldToReturn,
                    TableName = tableToReturnFrom,
                    Value = value
                }
            });
        }

        public void AddFind(string localFieldName, string value)
        {
            if (Find == null)
                Find = new List<RecordFind>();

            Find.Add(new RecordFind()
            {
                Lookup = new RecordFindLookup()
                {
                    FieldName = localFieldName,
                    Value = value
                }
            });
        }

        /// <summary>
        /// First looks for a property whose DataFactoryMeldadexDbMapping DbName equals propName,
        /// including inherited attributes. Otherwise it looks for a property named propName, and
        /// returns null when neither exists.
        /// </summary>
        private static object GetPropValue(object src, string propName)
        {
            // When several properties map to the same DbName, the first one returned wins. For
            // example, a property Qty mapped to DbName "Quantity" answers a request for
            // "Quantity".
            var findProp = src.GetType().GetProperties().FirstOrDefault(p => p.GetCustomAttributes(typeof(DataFactoryMeldadexDbMapping), true)
                            .Any(ca => ((DataFactoryMeldadexDbMapping)ca).DbName == propName));
            return findProp != null ? src.GetType().GetProperty(findProp.Name)?.GetValue(src, null) : src.GetType().GetProperty(propName)?.GetValue(src, null);
        }

    }
}
