using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DsEtlPlus.DSC;
using ds.tools.lib;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace Tools.Tests
{
    /// <summary>
    /// Previews through DSCPreviewShow.GetData on the sources that run here, each holding a table
    /// "t" with column a = 1..150. Connection strings come from TOOLS_PG and TOOLS_MARIADB, with
    /// defaults for the services tests/run.sh starts on localhost.
    /// </summary>
    public class PreviewTests
    {
        static readonly string Postgres = Environment.GetEnvironmentVariable("TOOLS_PG")
            ?? "Host=localhost;Username=tools;Password=tools;Database=tools";
        static readonly string MariaDb = Environment.GetEnvironmentVariable("TOOLS_MARIADB")
            ?? "Server=localhost;User ID=tools;Password=tools;Database=tools";
        static readonly string SqliteFile = Path.Combine(Path.GetTempPath(), $"tools-preview-{Guid.NewGuid():N}.db");
        static readonly string Sqlite = $"Data Source={SqliteFile}";
        static readonly string Odbc = $"Driver=SQLite3;Database={SqliteFile}";

        const string Create = "DROP TABLE IF EXISTS t; CREATE TABLE t (a int);";
        const string Fill = "INSERT INTO t (a) VALUES ";

        static PreviewTests()
        {
            string values = string.Join(",", Enumerable.Range(1, 150).Select(i => $"({i})"));
            using (var pg = new NpgsqlConnection(Postgres))
            {
                pg.Open();
                new NpgsqlCommand(Create + Fill + values, pg).ExecuteNonQuery();
            }
            using (var my = new MySqlConnection(MariaDb))
            {
                my.Open();
                new MySqlCommand(Create + Fill + values, my).ExecuteNonQuery();
            }
            using (var lite = new SQLiteConnection(Sqlite))
            {
                lite.Open();
                new SQLiteCommand(Create + Fill + values, lite).ExecuteNonQuery();
            }
        }

        static DataTable Rows(string json, string code)
        {
            Assert.Equal(code, (string?)JObject.Parse(json)["Code"]);
            return DSCPreviewShow.ConvertJsonToDataTable(json);
        }

        [Fact]
        public void Postgres_ReturnsRowsCappedAtHundred()
        {
            DataTable rows = Rows(DSCPreviewShow.GetData(DataSource_Type.POSTGRES, Postgres, "SELECT a FROM t ORDER BY a"), "1");
            Assert.Equal(100, rows.Rows.Count);
            Assert.Equal(1L, Convert.ToInt64(rows.Rows[0]["a"]));
        }

        [Fact]
        public void MariaDb_BracketedQueryRuns()
        {
            DataTable rows = Rows(DSCPreviewShow.GetData(DataSource_Type.MARIADB, MariaDb, "SELECT [a] FROM [t] WHERE [a] < 4"), "1");
            Assert.Equal(3, rows.Rows.Count);
        }

        [Fact]
        public void Sqlite_AddsLimitHundredUnlessTheQueryHasOne()
        {
            Assert.Equal(100, Rows(DSCPreviewShow.GetData(DataSource_Type.SQLITE, Sqlite, "SELECT a FROM t"), "1").Rows.Count);
            Assert.Equal(5, Rows(DSCPreviewShow.GetData(DataSource_Type.SQLITE, Sqlite, " \nSELECT a FROM t LIMIT 5"), "1").Rows.Count);
        }

        [Fact]
        public void Odbc_FallsBackFromTopToLimit()
        {
            DataTable rows = Rows(DSCPreviewShow.GetData(DataSource_Type.ODBC, Odbc, "SELECT a FROM [t]"), "1");
            Assert.Equal(100, rows.Rows.Count);
            Assert.Equal(100, Rows(DSCPreviewShow.GetData(DataSource_Type.ODBC, Odbc, "SELECT TOP(100) a FROM t"), "1").Rows.Count);
        }

        [Theory]
        [InlineData(DataSource_Type.POSTGRES)]
        [InlineData(DataSource_Type.MARIADB)]
        [InlineData(DataSource_Type.SQLITE)]
        [InlineData(DataSource_Type.ODBC)]
        public void TopBecomesTrailingLimit(DataSource_Type type)
        {
            string connectionString = type switch
            {
                DataSource_Type.POSTGRES => Postgres,
                DataSource_Type.MARIADB => MariaDb,
                DataSource_Type.SQLITE => Sqlite,
                _ => Odbc
            };
            Assert.Equal(5, Rows(DSCPreviewShow.GetData(type, connectionString, "SELECT TOP(5) a FROM t"), "1").Rows.Count);
        }

        [Fact]
        public void Errors_AnswerCodeAndMessage()
        {
            string missing = DSCPreviewShow.GetData(DataSource_Type.POSTGRES, Postgres, "SELECT a FROM no_such_table");
            Assert.Contains("no_such_table", (string?)JObject.Parse(missing)["JsonReturn"]);
            Assert.Empty(Rows(missing, "-1").Rows);

            Assert.Empty(Rows(DSCPreviewShow.GetData(DataSource_Type.SQLITE, "", "SELECT a FROM t"), "204").Rows);

            Rows(DSCPreviewShow.GetData(DataSource_Type.MSSQL, "Server=tcp:localhost,1;Connect Timeout=2;Encrypt=false", "SELECT 1"), "-1");
        }
    }
}
