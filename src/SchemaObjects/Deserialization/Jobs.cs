/*
 * Groups a payload's jobs for Json.NET, which writes the prerequisites first, then the server-only
 * pre jobs, the main job list, the server-only post jobs and the two catalog lists. Every list
 * except JobList carries NullValueHandling.Ignore, so those lists are omitted when null.
 */
using Newtonsoft.Json;

using System.Collections.Generic;

namespace MELDADEX.Central.ObjectFactory.SchemaObjects.Deserialization
{
    public class Jobs
    {
        [JsonProperty(Order = 2)]
        public List<Job> JobList { get; set; }

        [JsonProperty(Order = 0, NullValueHandling = NullValueHandling.Ignore)]
        public List<PrerequisiteTable> Prerequisites { get; set; }

        [JsonProperty(Order = 1, NullValueHandling = NullValueHandling.Ignore)]
        public List<Job> ServerOnlyJobsPre { get; set; }

        [JsonProperty(Order = 3, NullValueHandling = NullValueHandling.Ignore)]
        public List<Job> ServerOnlyJobsPost { get; set; }

        [JsonProperty(Order = 4, NullValueHandling = NullValueHandling.Ignore)]
        public List<GlobalCatalog> GlobalCatalog { get; set; }

        [JsonProperty(Order = 5, NullValueHandling = NullValueHandling.Ignore)] 
        public List<OtherStoresGlobalCatalog> OtherStoresGlobalCatalog { get; set; }
    }
}
