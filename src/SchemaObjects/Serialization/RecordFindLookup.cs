/*
 * Lookup details for a RecordFind. The two-string AddFind overload fills only FieldName and Value.
 */
using System.Data.SqlClient;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class RecordFindLookup
    {
        public string FieldName { get; set; }
        public string Return { get; set; }
        public string TableName { get; set; }
        public string Value { get; set; }
    }
}
