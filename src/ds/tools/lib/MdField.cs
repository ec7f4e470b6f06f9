using Newtonsoft.Json;

namespace ds.tools.lib
{
    /// <summary>
    /// Represents a column / attribute of a table in the metadata model.
    /// </summary>
    public sealed class MdField
    {
        /// <summary>Column name.</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>Display name of the column.</summary>
        [JsonProperty("showName")]
        public string ShowName { get; set; } = string.Empty;

        /// <summary>Base type name of the column in the database.</summary>
        [JsonProperty("baseTypeName")]
        public string? BaseTypeName { get; set; }
    }
}
