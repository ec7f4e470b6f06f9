using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ds.tools.lib
{
    /// <summary>
    /// Root class for model designer JSON documents.
    /// </summary>
    public sealed class MdGenericRoot
    {
        /// <summary>Unique identifier for the model.</summary>
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        /// <summary>Alias used internally.</summary>
        [JsonProperty("alias")]
        public string Alias { get; set; } = string.Empty;

        /// <summary>Connection type.</summary>
        [JsonProperty("type")]
        public string Type { get; set; } = "API";

        /// <summary>Target database name (Qualifier).</summary>
        [JsonProperty("database")]
        public string Database { get; set; } = string.Empty;

        /// <summary>DB username (Owner).</summary>
        [JsonProperty("user")]
        public string User { get; set; } = string.Empty;

        /// <summary>DB password.</summary>
        [JsonProperty("password")]
        public string? Password { get; set; }

        /// <summary>Connection string.</summary>
        [JsonProperty("ConnString")]
        public string ConnString { get; set; } = string.Empty;

        /// <summary>All tables discovered from the database, keyed by table name.</summary>
        [JsonProperty("tables")]
        public Dictionary<string, MdTable> Tables { get; set; } = new();

        /// <summary>Serialises the model to a compact JSON string.</summary>
        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.None);

        /// <summary>
        /// Parses a JSON string (possibly containing an error message) into a model instance.
        /// Normalises the known DMM empty-dictionary quirk before deserialising.
        /// Returns <see langword="null"/> when the input is empty or an error message.
        /// </summary>
        public static MdGenericRoot? FromJson(string json)
        {
            // Any input containing "DS ERROR" anywhere, even inside a field value, is treated as
            // an error reply and yields null rather than a model.
            if (string.IsNullOrWhiteSpace(json) || json.Contains("DS ERROR"))
                return null;

            // DMM sometimes serialises an empty sorted-dictionary as [] instead of {}.
            json = json.Replace("\"PropertyRef\":[]", "\"PropertyRef\":{}");
            // May still return null for a literal "null" document.
            return JsonConvert.DeserializeObject<MdGenericRoot>(json);
        }

        /// <summary>
        /// Removes tables that have no fields (e.g. stored procedures with no result set).
        /// </summary>
        public void PruneEmptyTables()
        {
            // Keys are copied into a list first because removing entries while enumerating the
            // dictionary would throw.
            var empty = Tables.Where(kv => kv.Value.Fields.Count == 0)
                              .Select(kv => kv.Key)
                              .ToList();
            foreach (var key in empty)
                Tables.Remove(key);
        }
    }
}
