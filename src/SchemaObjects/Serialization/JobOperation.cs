/*
 * The same three job operations, insert, update and delete, valued 0 to 2, in the serialization
 * namespace.
 */
using MELDADEX.Central.ObjectFactory.Attributes;
using MELDADEX.Central.ObjectFactory.Helpers;
using MELDADEX.Central.ObjectFactory.Rules.Validator;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Serialization
{
    public enum JobOperation { insert, update, delete }
}
