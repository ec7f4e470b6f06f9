using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DsEtlPlus.DSC;
using ds.tools.lib;
using galralix.tools.lib;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tools.Tests
{
    /// <summary>
    /// The jobs that run without a server, on input the tests make.
    /// </summary>
    public class OfflineJobTests
    {
        [Fact]
        public void Settings_LoadEncryptedFileOrFallBackToDefaults()
        {
            string folder = Directory.CreateTempSubdirectory("tools-settings-").FullName;
            var cad = new DSCCommonApplicationDataBase { ApplicationFolderPath = folder };
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("secret"));
                byte[] iv = RandomNumberGenerator.GetBytes(16);
                byte[] plain = Encoding.UTF8.GetBytes("{\"DSCP_Login_Count\":\"3\",\"DSCP_User_UserName\":\"ana\"}");
                byte[] cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
                File.WriteAllText(Path.Combine(folder, DSCParametersBase.fileConf), Convert.ToBase64String([.. iv, .. cipher]));
            }

            DSCParametersBase loaded = DSCParametersBase.GetProgramDataContent(cad, "/work", "secret");
            Assert.Equal("3", loaded.DSCP_Login_Count);
            Assert.Equal("ana", loaded.DSCP_User_UserName);

            DSCParametersBase wrongKey = DSCParametersBase.GetProgramDataContent(cad, "/work", "other");
            Assert.Equal("0", wrongKey.DSCP_Login_Count);
            Assert.Equal("/work", wrongKey.DSCP_PathDirectoryWork);

            cad.ApplicationFolderPath = Path.Combine(folder, "missing");
            Assert.Equal("0", DSCParametersBase.GetProgramDataContent(cad, "/work", "secret").DSCP_Login_Count);

            var other = new DSCParametersBase("/work") { DSCP_Login_WaitTime = "later" };
            Assert.True(wrongKey.Equals(other));
            other.DSCP_SqlConnString = "Server=x";
            Assert.False(wrongKey.Equals(other));
        }

        [Fact]
        public void JobStatus_ThreeWordsAndLabel()
        {
            Assert.Equal("WTS", DSJobStatus.GetStatusJob3words(new DSJobStatus { AgentDevice_Key = "0" }));
            Assert.Contains("(WTS)", DSJobStatus.GetLabelStatus("WTS"));

            string stopping = DSJobStatus.GetStatusJob3words(new DSJobStatus { AgentDevice_Key = "3", Enabled = "1", End_This_PID = "77", StatusAgentProtocol = "1", IsOnline = "1" });
            Assert.Equal("E S T", stopping);
            string label = DSJobStatus.GetLabelStatus(stopping);
            Assert.Contains("Enabled", label);
            Assert.Contains("Stopping", label);
            Assert.Contains("Online", label);

            Assert.Contains("Executing", DSJobStatus.GetLabelStatus(DSJobStatus.GetStatusJob3words(new DSJobStatus { AgentDevice_Key = "3", StatusAgentProtocol = "1" })));
            Assert.Equal("D R F", DSJobStatus.GetStatusJob3words(new DSJobStatus { AgentDevice_Key = "3", Enabled = "0", StatusAgentProtocol = "0", IsOnline = "0" }));
            string other = DSJobStatus.GetLabelStatus(DSJobStatus.GetStatusJob3words(new DSJobStatus { AgentDevice_Key = "3", StatusAgentProtocol = "9" }));
            Assert.Contains("Ready", other);
            Assert.Contains("Disabled", other);
            Assert.Contains("Offline", other);

            Assert.Equal("Unavailable", DSJobStatus.GetLabelStatus("E"));
        }

        [Fact]
        public void AgentDevice_FillFromReader()
        {
            var table = new DataTable();
            foreach (string column in new[] { "AgentDevice_Key", "User_Key", "ExePath", "NetworkPath", "AgentType", "LastRun", "DeviceFullName", "Alias", "Enabled", "IsDefault", "IsOnline", "Version", "LastAssign" })
                table.Columns.Add(column);
            table.Rows.Add("5", "2", "agent.exe", @"\\host\share", "C", "", "HOST-1", "Main", "True", "0", "1", "V2.1", "");
            table.Rows.Add("x", "2", "agent.exe", "", "C", "2026-01-02 03:04:05", "HOST-2", "", "0", "1", "0", "1", "2026-01-02");

            using (DataTableReader reader = table.CreateDataReader())
            {
                Assert.True(reader.Read());
                DSAgentDevice device = DSAgentDevice.FillAgentDeviceDic(reader, out int key);
                Assert.Equal(5, key);
                Assert.True(device.Enabled);
                Assert.True(device.IsOnLine);
                Assert.False(device.IsDefault);
                Assert.Equal(DateTime.MinValue, device.LastRun);
                Assert.Equal(DateTime.MinValue, device.LastAssign);
                Assert.Equal("v2.1", device.Version);

                Assert.True(reader.Read());
                Assert.Equal(0, DSAgentDevice.FillAgentDeviceDic(reader, out key).AgentDevice_Key);
                Assert.Equal(0, key);
            }
        }

        [Fact]
        public void Views_CompareAndParseColumns()
        {
            Assert.True(DSViewComparer.CompareViews(new ViewObject { SQLETL = "SELECT a FROM t;;", SQLDW = "SELECT a FROM t" }));
            Assert.False(DSViewComparer.CompareViews(new ViewObject { SQLETL = ";SELECT a FROM t", SQLDW = "SELECT a FROM t" }));
            Assert.False(DSViewComparer.CompareViews(new ViewObject { SQLETL = "select a from t", SQLDW = "SELECT a FROM t" }));

            var columns = DSViewComparer.ParseColumns("Price decimal(10), Name varchar");
            Assert.Equal(2, columns.Count);
            Assert.Equal(("price", "decimal", 10, 0), (columns[0].Name, columns[0].DataType, columns[0].Length, columns[0].Position));
            Assert.Equal(("name", "varchar", 0, 1), (columns[1].Name, columns[1].DataType, columns[1].Length, columns[1].Position));
        }

        [Fact]
        public void DataWarehouse_MoveTableSchemaQuotesAndBrackets()
        {
            string check = DSDatawareHouse.MoveTableSchema("stage", "[dbo]", "[O'Hara]");
            Assert.Contains("schema_Name(schema_id) = N'dbo' And", check);
            Assert.Contains("name = N'O''Hara')", check);

            string move = DSDatawareHouse.MoveTableSchema("stage", "dbo", "Sales");
            Assert.Contains("DROP TABLE[stage].[Sales];", move);
            Assert.Contains("ALTER SCHEMA[stage] TRANSFER[dbo].[Sales];", move);
        }

        [Fact]
        public void Columns_AliasElseColumnTextInVisitOrder()
        {
            Assert.Equal("x,b,t.c,f", SqlColumnExtractor.GetColumnsFromQuery("SELECT a AS x, b, t.c FROM t WHERE e IN (SELECT f FROM u)"));
            var error = Assert.Throws<Exception>(() => SqlColumnExtractor.GetColumnsFromQuery("SELEC a FROM"));
            Assert.Contains("Incorrect syntax", error.Message);
        }

        [Fact]
        public void ModelJson_ParsePruneAndWriteBack()
        {
            Assert.Null(MdGenericRoot.FromJson(" "));
            Assert.Null(MdGenericRoot.FromJson("{\"id\":\"[DS ERROR: 500] failed\"}"));

            MdGenericRoot? model = MdGenericRoot.FromJson(
                "{\"id\":\"m1\",\"tables\":{" +
                "\"Orders\":{\"name\":\"Orders\",\"key\":{\"PropertyRef\":[]},\"fields\":[{\"name\":\"Id\",\"showName\":\"Id\",\"baseTypeName\":\"int\"}]}," +
                "\"sp_Run\":{\"name\":\"sp_Run\",\"fields\":[]}}}");
            Assert.NotNull(model);
            Assert.Empty(model!.Tables["Orders"].Key.PropertyRef);

            model.PruneEmptyTables();
            Assert.Equal(new[] { "Orders" }, model.Tables.Keys);

            MdGenericRoot? again = MdGenericRoot.FromJson(model.ToJson());
            MdField field = Assert.Single(again!.Tables["Orders"].Fields);
            Assert.Equal(("Id", "Id", "int"), (field.Name, field.ShowName, field.BaseTypeName));
        }

        [Fact]
        public void DwView_ClosedServerAnswersError()
        {
            JObject answer = JObject.Parse(DSCViewObject.GetView("Server=tcp:localhost,1;Connect Timeout=2;Encrypt=false", "SELECT 1"));
            Assert.Equal("-1", (string?)answer["Code"]);
            Assert.Matches(@"^\[DS ERROR: DW View 404,\d+\] \S", (string?)answer["JsonReturn"]);
        }

        [Fact]
        public void JobProgressNews_ClosedServerThrows()
        {
            Assert.Throws<SqlException>(() => new DSJobProgressNews("", "Server=tcp:localhost,1;Connect Timeout=2;Encrypt=false"));
        }

        [Fact]
        public void Discover_EntityJsonReadsItsKeys()
        {
            EntityStructure? entity = JsonConvert.DeserializeObject<EntityStructure>("{\"entity_key\":7,\"entity_id\":\"ACME\"}");
            Assert.Equal((7, "ACME"), (entity!.entity_key, entity.entity_id));
        }
    }
}
