using Newtonsoft.Json;
using System.Collections.Generic;

namespace ds.tools.lib
{
    /// <summary>
    /// Represents a table or view in the metadata model.
    /// </summary>
    public sealed class MdTable
    {
        /// <summary>Owner / schema prefix of the table.</summary>
        [JsonProperty("schema")]
        public string? Schema { get; set; }

        /// <summary>Table name.</summary>
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>Display name of the table.</summary>
        [JsonProperty("showName")]
        public string ShowName { get; set; } = string.Empty;

        /// <summary>Base type name of the underlying database object.</summary>
        [JsonProperty("baseTypeName")]
        public string? BaseTypeName { get; set; }

        /// <summary>
        /// Optional embedded SQL statement.
        /// </summary>
        [JsonProperty("statement")]
        public string? Statement { get; set; }

        /// <summary>Primary-key descriptor.</summary>
        [JsonProperty("key")]
        public MdKey Key { get; set; } = new();

        /// <summary>The columns / attributes of the table.</summary>
        [JsonProperty("fields")]
        public List<MdField> Fields { get; set; } = new();

        /// <summary>Table type code.</summary>
        [JsonProperty("Type")]
        public string TableType { get; set; } = "1";
    }
}
