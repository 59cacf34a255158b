/*
 * Wraps a single BusinessObject as the top-level JSON property.
 */
using Newtonsoft.Json;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class RootOb
    {
        [JsonProperty(Order = 0)]
        public BusinessObject BusinessObject { get; set; }
    }
}
