/*
 * Plain string data holder with no logic, used as Field.ForeignValue in serialized jobs.
 */
using System.Data.SqlClient;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public class ForeignValue
    {
        public string Return { get; set; }
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public string FieldValue { get; set; }
    }
}
