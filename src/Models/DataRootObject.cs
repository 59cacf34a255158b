/*
 * Carries a string payload, a Guid and a version number that starts at 1 unless a caller or
 * deserializer sets it.
 */
using System;

namespace MELDADEX.Central.ObjectFactory.Models
{
    public class DataRootObject
    {
        public string Data { get; set; }
        public Guid OriginalSyncGuid { get; set; }
        public int Version { get; set; } = 1;
    }
}
