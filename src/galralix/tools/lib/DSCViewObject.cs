/*
 * Runs a caller-supplied query against SQL Server, turns each row into a DSCViewObject and returns
 * the whole list as a JSON array string. GetView reads the columns viewname, schemaname,
 * viewdefinition and updateat by name, and errors or an empty result come back as a JSON error
 * object built by GetJsonError. CreateReturnJson serializes a single record from separate values,
 * using the same JSON keys as the array elements.
 */
using DsEtlPlus.DSC;
using ds.tools.lib;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace galralix.tools.lib
{
    public class DSCViewObject
    {
        /// <summary>
        /// The JsonProperty names fix the JSON keys, so renaming a C# property does not change the
        /// serialized output.
        /// </summary>
        [JsonProperty("ViewName")]
        public string ViewName { get; set; }

        [JsonProperty("SchemaName")]
        public string SchemaName { get; set; }

        [JsonProperty("ViewDefinition")]
        public string ViewDefinition { get; set; }

        [JsonProperty("UpdateAt")]
        public DateTime UpdateAt { get; set; }

        /// <summary>
        /// TTimeout goes straight to SqlCommand.CommandTimeout, where the default 0 lets the
        /// command wait without a time limit.
        /// </summary>
        public static string GetView(string connectionString, string query, int TTimeout = 0)
        {
            List<DSCViewObject> viewObjects = new List<DSCViewObject>();

            try
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(connectionString))
                    {
                        connection.Open();

                        using (SqlCommand command = new SqlCommand(query, connection))
                        {
                            command.CommandTimeout = TTimeout;
                            using (SqlDataReader datareader = command.ExecuteReader())
                            {
                                while (datareader.Read())
                                {
                                    // Each column is read through ToString, so a DBNull becomes an
                                    // empty string; updateat then goes through DateTime.Parse with
                                    // the current culture, and a value it cannot parse throws,
                                    // which the catch turns into an error JSON for the whole call.
                                    DSCViewObject viewObject = new DSCViewObject
                                    {
                                        ViewName = datareader["viewname"].ToString(),
                                        SchemaName = datareader["schemaname"].ToString(),
                                        ViewDefinition = datareader["viewdefinition"].ToString(),
                                        UpdateAt = DateTime.Parse(datareader["updateat"].ToString()),
                                    };

                                    viewObjects.Add(viewObject);
                                }

                                // An empty result is reported as a "No records found" error
                                // instead of an empty JSON array.
                                if (viewObjects.Count == 0)
                                {
                                    return GetJsonError(new Exception("No records found"));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    return GetJsonError(ex);
                }

                return JsonConvert.SerializeObject(viewObjects);
            }
            catch (Exception ex)
            {
                return GetJsonError(ex);
            }
        }


        /// <summary>
        /// Wraps the exception message in a ReturnErrorObject with Code "-1", prefixed by a fixed
        /// tag and the value of DSToolkitBase.LineNumber().
        /// </summary>
        public static string GetJsonError(Exception ex)
        {
            return JsonConvert.SerializeObject(new ReturnErrorObject
            {
                JsonReturn = string.Format("[DS ERROR: DW View 404,{0}] {1}", DSToolkitBase.LineNumber(), ex.Message),
                Code = "-1"
            });
        }

        public static string CreateReturnJson(string viewname, string schemaname, string viewdefinition, DateTime updateat)
        {
            return JsonConvert.SerializeObject(new DSCViewObject
            {
                ViewName = viewname,
                SchemaName = schemaname,
                ViewDefinition = viewdefinition,
                UpdateAt = updateat
            });
        }

    }
}
