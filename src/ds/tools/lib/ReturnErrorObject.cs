using Newtonsoft.Json;

namespace ds.tools.lib
{
    /// <summary>
    /// Error envelope with the same property names as ReturnPreviewObject, but JsonReturn holds a
    /// plain string instead of a table.
    /// </summary>
    public class ReturnErrorObject
    {
        [JsonProperty("JsonReturn")]
        public string JsonReturn { get; set; }

        [JsonProperty("Code")]
        public string Code { get; set; }

        /// <summary>
        /// Return a Json content , with code and Json data converted to a string
        /// </summary>
        /// <param name="json">Data in string format</param>
        /// <param name="code">Code status</param>
        /// <returns></returns>
        public static string CreateReturnJson(string json, string code)
        {
            return JsonConvert.SerializeObject(new ReturnErrorObject
            {
                JsonReturn = json,
                Code = code
            });
        }
    }
}
