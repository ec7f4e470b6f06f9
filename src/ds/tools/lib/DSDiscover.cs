/*
 * Describe a three-level selection tree exchanged as JSON: an entity holds datasources, each
 * datasource holds objects, and every level carries its own checked flag. Newtonsoft attributes
 * map the snake_case JSON keys onto these properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DsEtlPlus.DSC;

namespace ds.tools.lib
{
    public class EntityStructure
    {
        [JsonProperty(PropertyName = "entity_key")]
        public int entity_key { get; set; }
        [JsonProperty(PropertyName = "entity_id")]
        public string entity_id { get; set; }
        [JsonProperty(PropertyName = "user_name")]
        public string user_name { get; set; }
        [JsonProperty(PropertyName = "user_key")]
        public int user_key { get; set; }
        /// <summary>
        /// The JSON key checked is a C# keyword, so the property takes another name and the
        /// attribute restores the key.
        /// </summary>
        [JsonProperty(PropertyName = "checked")]
        public bool ischecked { get; set; }

        /// <summary>
        /// Starts as an empty list, so adding to it or looping over it does not meet null when the
        /// JSON lacks this member. Without an attribute, its JSON key is the property name itself.
        /// </summary>
        public List<DatasourceStructure> DatasourceStructures { get; set; } = new List<DatasourceStructure>();


    }

    public class DatasourceStructure
    {
        [JsonProperty(PropertyName = "datasource_key")]
        public int datasource_key { get; set; }
        [JsonProperty(PropertyName = "checked")]
        public bool ischecked { get; set; }

        /// <summary>
        /// Same empty-list start as the entity's datasource list.
        /// </summary>
        public List<ObjectStructure> ObjectStructures { get; set; } = new List<ObjectStructure>();

    }

    public class ObjectStructure
    {
        [JsonProperty(PropertyName = "object_id")]
        public int object_id { get; set; }
        [JsonProperty(PropertyName = "object_type")]
        public DSObjectType object_type { get; set; }
        [JsonProperty(PropertyName = "checked")]
        public bool ischecked { get; set; }


    }
}
