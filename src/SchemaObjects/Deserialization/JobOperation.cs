/*
 * Enum of three job operations: insert, update and delete, valued 0 to 2.
 */
namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public enum JobOperation { insert, update, delete }
}
