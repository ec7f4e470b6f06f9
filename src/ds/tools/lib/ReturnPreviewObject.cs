/*
 * Wraps a DataTable and a status code for JSON output. CreateReturnJson replaces any given code
 * with "204" when the table is null or has no rows, so the caller's code only survives for
 * non-empty results.
 */
using Newtonsoft.Json;
using System.Data;

namespace ds.tools.lib
{

    public class ReturnPreviewObject
    {
        [JsonProperty("JsonReturn")]
        public DataTable JsonReturn { get; set; }

        [JsonProperty("Code")]
        public string Code { get; set; }
        public static string CreateReturnJson(DataTable dt, string code)
        {
            if (dt == null || dt.Rows.Count <= 0)
            {
                code = "204";
            }

            return JsonConvert.SerializeObject(new ReturnPreviewObject
            {
                JsonReturn = dt,
                Code = code
            });
        }
    }
}
