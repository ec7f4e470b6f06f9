using Newtonsoft.Json;
using System.Collections.Generic;

namespace ds.tools.lib
{
    /// <summary>
    /// Represents the primary key of a table in the metadata model.
    /// </summary>
    public sealed class MdKey
    {
        /// <summary>
        /// Maps column name to its ordinal position within the key.
        /// Uses <see cref="SortedDictionary{TKey,TValue}"/> to guarantee alphabetical
        /// serialisation order, matching DMM's output format.
        /// </summary>
        [JsonProperty("PropertyRef")]
        public SortedDictionary<string, string> PropertyRef { get; set; } = new();
    }
}
