/*
 * Runs a preview query against one of several kinds of data source and returns a limited number of
 * rows as a JSON string. GetData picks a provider by DataSource_Type. It rewrites the row limit
 * into that dialect through AdjustQueryForDbType, MoveTopToLimit or AdjustQueryToTop100, fills a
 * DataTable and wraps it with ReturnPreviewObject.CreateReturnJson. Exceptions are not propagated;
 * GetJsonError turns them into error JSON. ConvertJsonToDataTable reads the success JSON back into
 * a DataTable, and DataTableToJson serializes a bare table. The class keeps no state; the only
 * thing shared is the TopParenthesized pattern.
 */
using DsEtlPlus.DSC;
using Microsoft.Data.SqlClient;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace ds.tools.lib
{
    public class DSCPreviewShow
    {
        /// <summary>
        /// TOP(n) as the metadata queries write it; group 1 is n.
        /// </summary>
        private const string TopParenthesized = @"\bTOP\s*\(\s*(\d+)\s*\)";

        /// <summary>
        /// Json.NET writes a DataTable as an array with one object per row, keyed by column name.
        /// Formatting.None keeps it on one line, and no Code wrapper is added, unlike GetData's
        /// output.
        /// </summary>
        public static string DataTableToJson(DataTable dataTable)
        {

            return JsonConvert.SerializeObject(dataTable, Formatting.None);
        }
        /// <summary>
        /// Irá converter um string json para System.Data.DataTable
        /// </summary>
        /// <param name="json">string({"JsonReturn":{"a":0,"b":1,"c":2,"d":3},"Code":"200"})</param>
        /// <returns></returns>
        public static DataTable ConvertJsonToDataTable(string json)
        {
            // Expects the wrapper written by ReturnPreviewObject.CreateReturnJson. Malformed JSON
            // leaves returnObject null, and the method then returns an empty table instead of
            // throwing.
            ReturnPreviewObject returnObject = null;
            try
            {
                returnObject = JsonConvert.DeserializeObject<ReturnPreviewObject>(json);
            }
            catch (Exception) { }

            var dtbl = new DataTable();

            try
            {
                // A wrapper without JsonReturn throws a NullReferenceException here, which the
                // catch below absorbs, so that case also yields an empty table. A table with zero
                // rows is swapped for a new one without its columns.
                if (returnObject == null || returnObject.JsonReturn.Rows.Count == 0) { return dtbl; }
                dtbl = returnObject.JsonReturn;
            }
            catch (Exception) { }

            return dtbl;
        }
        /// <summary>
        /// Every path returns JSON. Success gives code "1", or "204" when no rows came back, and
        /// failure gives "-1" with the exception message. An empty connection string skips the
        /// query and ends in the "204" form. So do types with no case here, such as ODATA, GSHEET
        /// and Extract_API.
        /// </summary>
        public static string GetData(DataSource_Type dbType,  string connectionString, string query, string sStatementTableName = "")
        {
            DataTable dataTable = new DataTable();
            // The success code. CreateReturnJson changes it to "204" when the table is null or
            // empty.
            string code = "1";

            try
            {
                switch (dbType)
                {
                    #region MSSQL
                    case DataSource_Type.MSSQL:

                        if (!string.IsNullOrWhiteSpace(connectionString))
                        {
                            try
                            {
                                using (SqlConnection connection = new SqlConnection(connectionString))
                                {
                                    connection.Open();
                                    // MSSQL reads every row the reader returns, so the TOP written
                                    // here is its only row cap. For example, "SELECT a FROM t"
                                    // runs as "SELECT TOP(100) a FROM t".
                                    query = AdjustQueryToTop100(query);
                                    using (SqlCommand command = new SqlCommand(query, connection))
                                    {
                                        // In seconds, replacing SqlCommand's default of 30.
                                        command.CommandTimeout = 60;
                                        using (SqlDataReader reader = command.ExecuteReader())
                                        {
                                            dataTable.Load(reader);
                                        }                                       
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region ODBC
                    case DataSource_Type.ODBC:
                        // The ODBC rewrite takes TOP(n) out; n, or else 100, is the limit of the
                        // TOP prefix added below, which the retry loop then adjusts.
                        Match odbcTop = Regex.Match(query, TopParenthesized, RegexOptions.IgnoreCase);
                        // For example, "SELECT TOP(5) a FROM [t]" gives limit "5". "SELECT TOP 5 a
                        // FROM [t]" does not match the parenthesized pattern, so limit becomes
                        // "100" and the query keeps its own TOP.
                        string limit = odbcTop.Success ? odbcTop.Groups[1].Value : "100";
                        // For ODBC this only removes the TOP(n) text, so the example becomes
                        // "SELECT  a FROM [t]".
                        query = AdjustQueryForDbType(query, dbType);

                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (OdbcConnection connection = new OdbcConnection(connectionString))
                                {
                                    // A non-empty MetadataSystemBase.SourceError after this call
                                    // is treated as failure to open.
                                    MetadataSystemBase.OpenWithTimeout(connection, 20);

                                    if (!string.IsNullOrEmpty(MetadataSystemBase.SourceError))
                                    {
                                        throw new Exception($"Connection timeout or failed to open the connection. {MetadataSystemBase.SourceError}");
                                    }

                                    // Drops the first six characters on the assumption that the
                                    // query starts with SELECT; a shorter query makes Substring
                                    // throw, which the catch below returns as error JSON.
                                    // Continuing the example, "a FROM [t]" becomes "SELECT TOP(5)
                                    // a FROM [t]".
                                    string originalQuery = query.TrimStart().Substring(6).Trim();
                                    if (!originalQuery.StartsWith("TOP ", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        query = $"SELECT TOP({limit}) {originalQuery}";
                                    }

                                    // Starts with empty text that the loop fills in. The adapter
                                    // below reuses this command, so it runs whichever form passed
                                    // the schema probe.
                                    using (OdbcCommand command = new OdbcCommand("", connection))
                                    {
                                        int tryTime = 0;
                                        while (true)
                                        {
                                            try
                                            {
                                                // Runs on every pass, so each fallback form below
                                                // gets the driver's quoting as well. Once the
                                                // brackets are gone, later passes leave the text as
                                                // it is. ServerVersion is checked before Driver, so
                                                // a mongo or simba match wins.
                                                if (connection.ServerVersion.ToLower().Contains("mongo") || connection.ServerVersion.ToLower().Contains("simba"))
                                                {
                                                    query = query.Replace("[", "`").Replace("]", "`");
                                                }
                                                else if (connection.Driver.ToLower().Contains("odbcci") || connection.Driver.ToLower().Contains("nqoa"))
                                                {
                                                    query = query.Replace("[", "\"").Replace("]", "\"");
                                                }
                                                else if (connection.Driver.ToLower().Contains("pvx"))
                                                {
                                                    query = DSToolkitBase.DSUnBracket(query, false);
                                                }

                                                command.CommandText = query;

                                                // SchemaOnly executes the command only far enough to
                                                // return column metadata, without reading rows. That
                                                // makes it a cheap test of whether the driver
                                                // accepts this dialect.
                                                using (OdbcDataReader dtReader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                                                {
                                                    dtReader.GetSchemaTable();
                                                }
                                                break;
                                            }
                                            catch
                                            {
                                                
                                                // Each failure applies the next rewrite in order:
                                                // TOP(limit), then TOP limit, then LIMIT limit, then no
                                                // limit, then brackets removed. After the fifth
                                                // failure the last error is rethrown and returned as
                                                // JSON.
                                                tryTime++;
                                                // With limit 5 and no driver quoting, "SELECT TOP(5)
                                                // a FROM [t]" becomes "SELECT TOP 5  a FROM [t]",
                                                // then "SELECT   a FROM [t] LIMIT 5", then "SELECT
                                                // a FROM [t] ", and finally the brackets turn into
                                                // spaces. A case whose pattern is missing leaves the
                                                // text unchanged, and the probe just runs again.
                                                switch (tryTime)
                                                {
                                                    case 1:
                                                        // Change TOP(limit) to TOP limit
                                                        if (query.Contains($"TOP({limit})"))
                                                        {
                                                            query = query.Replace($"TOP({limit})", $"TOP {limit} ");
                                                        }
                                                        break;
                                                    case 2:
                                                        // Change TOP limit  to  LIMIT limit
                                                        if (query.Contains($"TOP {limit} "))
                                                        {
                                                            query = query.Replace($"TOP {limit} ", " ") + $" LIMIT {limit}";
                                                        }
                                                        break;
                                                    case 3:
                                                        // Change LIMIT limit to Remove LIMIT limit
                                                        if (query.Contains($" LIMIT {limit}"))
                                                        {
                                                            query = query.Replace($" LIMIT {limit}", " ");
                                                        }
                                                        break;
                                                    case 4:
                                                        // Remove
                                                        if (!query.Contains(" LIMIT ") && !query.Contains(" TOP") && query.Contains("["))
                                                        {
                                                            query = query.Replace("[", " ").Replace("]", " ");
                                                        }
                                                        break;
                                                    default:
                                                        throw;
                                                }
                                            }
                                        }
                                        try
                                        {
                                            using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                                            {
                                                // Fill has no row cap of its own. Once the loop has
                                                // reached the forms without a limit, every row the
                                                // source returns is loaded.
                                                adapter.Fill(dataTable);
                                            }
                                        }
                                        catch (Exception ex)
                                        {

                                            // If filling fails, it retries once with brackets
                                            // blanked out, except for errors mentioning ACCESS;
                                            // any other fill error is returned as an error.
                                            if (query.Contains("[") && !ex.Message.ToUpper().Contains("ACCESS"))
                                            {
                                                command.CommandText = query.Replace("[", " ").Replace("]", " ");
                                                using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                                                {
                                                    adapter.Fill(dataTable);
                                                }
                                            }
                                            else
                                            {
                                                throw;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region CSV
                    case DataSource_Type.CSV:
                        // CSV gets no dialect rewrite. The SELECT-dropping step below needs the
                        // same six-character SELECT prefix as ODBC.
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {

                                using (OleDbConnection connection = new OleDbConnection(connectionString))
                                {
                                    connection.Open();
                                    // Drops the leading SELECT so TOP 100 can be inserted; a query that
                                    // already has TOP keeps its own value.
                                    query = query.TrimStart().Substring(6).Trim();
                                    if (query.StartsWith("TOP ", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        query = "SELECT " + query;
                                    }
                                    else
                                    {
                                        query = "SELECT TOP 100 " + query;
                                    }
                                    using (OleDbCommand command = new OleDbCommand(query, connection))
                                    {
                                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                                        {
                                            adapter.Fill(dataTable);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region ACCESS || EXCEL
                    case DataSource_Type.EXCEL:
                    case DataSource_Type.ACCESS:
                        // ACCESS turns TOP(n) into "TOP n", so the check below finds "TOP " and
                        // keeps the caller's limit: "SELECT TOP(5) a FROM t" ends as "SELECT TOP 5
                        // a FROM t". EXCEL queries pass through unchanged.
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (OleDbConnection connection = new OleDbConnection(connectionString))
                                {
                                    connection.Open();
                                    // Text after SELECT that does not start with "TOP " gets TOP
                                    // 100. The match ignores case, so "top 20" is also kept.
                                    query = query.TrimStart().Substring(6).Trim();
                                    if (query.StartsWith("TOP ", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        query = "SELECT " + query;
                                    }
                                    else
                                    {
                                        query = "SELECT TOP 100 " + query;
                                    }
                                    using (OleDbCommand command = new OleDbCommand(query, connection))
                                    {
                                        using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                                        {
                                            adapter.Fill(dataTable);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region POSTGRES
                    case DataSource_Type.POSTGRES:
                        // For example, "SELECT TOP(5) a FROM [t]" becomes "SELECT  a FROM "t"
                        // LIMIT 5".
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
                                {
                                    connection.Open();
                                    using (NpgsqlCommand command = new NpgsqlCommand(DSToolkitBase.DSUnBracket(query, false), connection))
                                    {
                                        using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(command))
                                        {
                                            // Starts at the first record and stores at most 100
                                            // rows whatever the query returns. A query without
                                            // TOP(n) is still capped, and a smaller LIMIT n yields
                                            // fewer rows.
                                            adapter.Fill(0, 100, new DataTable[] { dataTable });
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region MySQL || MariaDB
                    case DataSource_Type.MYSQL:
                    case DataSource_Type.MARIADB:
                        // Brackets become backticks and TOP(5) becomes a trailing LIMIT 5. The
                        // Fill call below still caps the result at 100 rows.
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (MySqlConnection connection = new MySqlConnection(connectionString))
                                {
                                    connection.Open();
                                    using (MySqlCommand command = new MySqlCommand(query, connection))
                                    {
                                        using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
                                        {
                                            adapter.Fill(0, 100, new DataTable[] { dataTable });
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region ORACLE
                    case DataSource_Type.ORACLE:
                        // Without TOP(n) the query is left unchanged, and only the 100-row cap in
                        // Fill limits the result.
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                // There is no explicit Open: DataAdapter.Fill opens a closed
                                // connection itself and closes it again afterwards.
                                using (OracleConnection connection = new OracleConnection(connectionString))
                                {
                                    using (OracleCommand command = new OracleCommand(DSToolkitBase.DSUnBracket(query, false), connection))
                                    {
                                        using (OracleDataAdapter adapter = new OracleDataAdapter(command))
                                        {
                                            adapter.Fill(0, 100, new DataTable[] { dataTable });
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region ClickUp
                    // CLICKUP queries come back from AdjustQueryForDbType unchanged and run over
                    // SqlConnection with the default command timeout. TOP(100) is inserted unless
                    // the text after SELECT begins with "TOP ".
                    case DataSource_Type.CLICKUP:
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (SqlConnection connection = new SqlConnection(connectionString))
                                {
                                    connection.Open();
                                    string originalQuery = query.TrimStart().Substring(6).Trim();
                                    if (!originalQuery.StartsWith("TOP ", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        query = $"SELECT TOP(100) {originalQuery}";
                                    }
                                    using (SqlCommand command = new SqlCommand(query, connection))
                                    {
                                        using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                                        {
                                            adapter.Fill(dataTable);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                    #region SQLITE
                    case DataSource_Type.SQLITE:
                        // For example, "SELECT TOP(5) a FROM t" becomes "SELECT  a FROM t LIMIT
                        // 5", and the step below rebuilds it as "SELECT a FROM t LIMIT 5".
                        query = AdjustQueryForDbType(query, dbType);
                        if (!string.IsNullOrEmpty(connectionString))
                        {
                            try
                            {
                                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                                {
                                    connection.Open();
                                    query = query.TrimStart().Substring(6).Trim();
                                    // The check is case-sensitive and matches the uppercase LIMIT
                                    // that MoveTopToLimit writes. Without a LIMIT, 100 is
                                    // appended.
                                    if (query.Contains("LIMIT"))
                                    {
                                        query = "SELECT " + query;
                                    }
                                    else
                                    {
                                        query = "SELECT " + query + " LIMIT 100";
                                    }
                                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                                    {
                                        using (SQLiteDataAdapter adapter = new SQLiteDataAdapter(command))
                                        {
                                            adapter.Fill(dataTable);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                return GetJsonError(ex);
                            }
                        }
                        break;
                    #endregion
                }

                return ReturnPreviewObject.CreateReturnJson(dataTable, code);
            }
            catch (Exception ex)
            {
                // Catches failures that happen outside each case's own try, such as the ODBC regex
                // step or the dialect rewrites done before a connection opens.
                return GetJsonError(ex);
            }
        }
        /// <summary>
        /// Sends only the exception message, with code "-1". Here JsonReturn is a string rather
        /// than a table, so callers must check Code before reading it as rows.
        /// </summary>
        public static string GetJsonError(Exception ex) 
        {
            return JsonConvert.SerializeObject(new ReturnErrorObject { JsonReturn = ex.Message, Code = "-1" });
        }
        /// <summary>
        /// Adjust the query syntax to work in different DBMS dialects.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="dbType"></param>
        /// <returns></returns>
        private static string AdjustQueryForDbType(string query, DataSource_Type dbType)
        {
            // Only ODBC, ACCESS, POSTGRES, MYSQL, MARIADB, ORACLE and SQLITE change the text.
            // Every other type, including any not listed, gets the query back unchanged.
            switch (dbType)
            {
                case DataSource_Type.ODBC:
                    // TOP(number) is taken out; GetData puts number in each form it tries
                    return MoveTopToLimit(query, "{0}");

                case DataSource_Type.ODATA:
                    return query;

                case DataSource_Type.ACCESS:
                    // Regex.Replace rewrites every match, so a TOP(n) inside a subquery also
                    // becomes "TOP n". MoveTopToLimit, by contrast, touches only the first.
                    return Regex.Replace(query, TopParenthesized, match => $"TOP {match.Groups[1].Value}", RegexOptions.IgnoreCase);


                case DataSource_Type.EXCEL:
                    return query;

                case DataSource_Type.POSTGRES:
                    // Double quotes are PostgreSQL's identifier quotes. The swap runs after the
                    // TOP move, over the whole text.
                    return MoveTopToLimit(query).Replace("[", "\"").Replace("]", "\"");

                case DataSource_Type.GSHEET:
                    return query;

                case DataSource_Type.MYSQL:
                case DataSource_Type.MARIADB:

                    // Backticks are the identifier quotes that MySQL and MariaDB use.
                    return MoveTopToLimit(query).Replace("[", "`").Replace("]", "`");

                case DataSource_Type.ORACLE:
                    // TOP(2) =>  SELECT * FROM (query without TOP) WHERE ROWNUM <= 2
                    return MoveTopToLimit(query, "SELECT * FROM ({0}) WHERE ROWNUM <= {1}");
                case DataSource_Type.CLICKUP:
                    return query;
                case DataSource_Type.SQLITE:
                    // TOP(2) =>  LIMIT 2 at the end
                    return MoveTopToLimit(query);

                case DataSource_Type.Extract_API:
                    return query;

                default:
                    return query;
            }
        }

        /// <summary>
        /// Removes the first TOP(n) and appends " LIMIT n", the form of PostgreSQL, MySQL/MariaDB
        /// and SQLite; e.g. "SELECT TOP(5) a FROM t" becomes "SELECT  a FROM t LIMIT 5". Oracle
        /// and ODBC pass their own form, where {0} is the query without TOP(n) and {1} is n.
        /// </summary>
        private static string MoveTopToLimit(string query, string form = "{0} LIMIT {1}")
        {
            // Only the first match, by position, is used. In an outer query with a subquery, that
            // is the outer TOP.
            Match top = Regex.Match(query, TopParenthesized, RegexOptions.IgnoreCase);
            // Remove cuts out just the matched span and keeps the spaces on either side, which is
            // why the rewritten examples show a double space. Without a match the query is
            // returned untouched.
            return top.Success ? string.Format(form, query.Remove(top.Index, top.Length), top.Groups[1].Value) : query;
        }

        private static string AdjustQueryToTop100(string query)
        {
            // Parentheses are optional here, so both "TOP 500" and "TOP(500)" match.
            string pattern = @"\bTOP\s*\(*\s*(\d+)\s*\)*";
            if (Regex.IsMatch(query, pattern, RegexOptions.IgnoreCase))
            {
                // Values above 100 become "TOP(100)" and others stay as written. "SELECT TOP 500
                // a" becomes "SELECT TOP(100) a", while "SELECT TOP(20) a" is unchanged. A number
                // too large for int makes int.Parse throw, and the MSSQL catch returns that as
                // error JSON.
                return Regex.Replace(query, pattern, match =>
                    int.Parse(match.Groups[1].Value) > 100 ? "TOP(100)" : match.Value, RegexOptions.IgnoreCase);
            }
            else if (query.TrimStart().StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                // For example, "select a from t" becomes "SELECT TOP(100) a from t".
                return $"SELECT TOP(100) {query.TrimStart().Substring(6).Trim()}";
            }
            // Text that does not start with SELECT is returned as it is.
            return query;
        }
    }

}
