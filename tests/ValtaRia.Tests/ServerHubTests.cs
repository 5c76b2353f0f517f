using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class ServerHubTests
    {
        const string Counters = "tbSch_HubTestCounter";

        public ServerHubTests()
        {
            StartFixture.Sql("DELETE FROM tbSch_RECEIPTCOUNTERS; DELETE FROM tbSch_RECEIPTS; DELETE FROM tbSch_Sub");
            StartFixture.Sql("CREATE TABLE IF NOT EXISTS " + Counters + " (ID INT NOT NULL, USERID SMALLINT NOT NULL, COUNTER INT NOT NULL); DELETE FROM " + Counters);
        }

        /// <summary>One request to the hub dispatcher at /signalr/op, as the SignalR client sends it.</summary>
        static async Task<JObject> Signalr(string op, string token, string query = "", string data = null)
        {
            var body = new MemoryStream();
            var env = new Dictionary<string, object>
            {
                ["owin.RequestPath"] = "/signalr/" + op,
                ["owin.RequestQueryString"] = "transport=longPolling&connectionToken=" + token + query,
                ["owin.RequestBody"] = new MemoryStream(Encoding.UTF8.GetBytes(data == null ? "" : "data=" + HttpUtility.UrlEncode(data))),
                ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(),
                ["owin.ResponseBody"] = body,
            };
            await HubDispatcher.ProcessRequest(env);
            return JObject.Parse(Encoding.UTF8.GetString(body.ToArray()));
        }

        static async Task<string> Connect()
        {
            string token = Guid.NewGuid().ToString();
            await Signalr("connect", token, "&connectionData=" + HttpUtility.UrlEncode("[{\"name\":\"serverhub\"}]"));
            return token;
        }

        /// <summary>Calls a hub method on a new connection and gives its result.</summary>
        static async Task<JToken> Call(string method, params object[] args)
        {
            var answer = await Signalr("send", await Connect(), "",
                new JObject { ["H"] = "serverhub", ["M"] = method, ["A"] = JArray.FromObject(args), ["I"] = "0" }.ToString());
            Assert.Null(answer["E"]);
            return answer["R"];
        }

        /// <summary>The table's rows, each as CONCAT_WS('/', fields), in order.</summary>
        static string Rows(string table, string fields, string order) =>
            TApp.Conn.ExecScalar($"SELECT GROUP_CONCAT(CONCAT_WS('/', {fields}) ORDER BY {order} SEPARATOR ' ') FROM {table}")?.ToString();

        [Fact]
        public async Task OnConnectedTellsTheCallerTheDatabaseThatDatabaseNames()
        {
            var messages = (await Signalr("poll", await Connect()))["M"];
            Assert.Equal("onCommandResult", (string)messages[0]["M"]);
            Assert.Equal("onConnect to " + TApp.Database, (string)messages[0]["A"][1]);
            Assert.Equal(TApp.Database, (string)await Call("Database"));
        }

        [Fact]
        public async Task NonQueryRunsTheClientsSqlAndGivesTheRowsAffected()
        {
            StartFixture.Sql("INSERT INTO tbSch_RECEIPTS (DOCTYPE, RECEIPTNO) VALUES (91, 1), (91, 2), (92, 1)");
            string req = "{\"Sql\":\"" + Base64Encoder.ToBase64String(TSecurity.EncryptXar("DELETE FROM tbSch_RECEIPTS WHERE DOCTYPE=@D", 0x5B)) +
                "\",\"Pars\":\"N@D\",\"Values\":\"" + Base64Encoder.ToBase64("91") + "\"}";
            Assert.Equal("2", (string)await Call("NonQuery", req));
            Assert.Equal("92", Rows("tbSch_RECEIPTS", "DOCTYPE", "DOCTYPE"));
        }

        [Fact]
        public async Task IncGetNoSetsAndCountsOnTheCounterRowOfAnId()
        {
            StartFixture.Sql("INSERT INTO " + Counters + " VALUES (7, 1, 3), (8, 1, 5)");
            Assert.Equal(40, (int)await Call("IncGetNo", Counters, 7, 12, "S", 40));
            Assert.Equal("41", (string)await Call("Command", Base64Encoder.ToBase64("S," + Counters + ",8,13,41")));
            Assert.Equal("7/12/40 8/13/41", Rows(Counters, "ID, USERID, COUNTER", "ID"));
            // 'I' counts on in the id's own row, and starts a new id at 1.
            Assert.Equal(42, (int)await Call("IncGetNo", Counters, 8, 14, "I", 0));
            Assert.Equal(1, (int)await Call("IncGetNo", Counters, 9, 14, "I", 0));
            Assert.Equal("7/12/40 8/14/42 9/14/1", Rows(Counters, "ID, USERID, COUNTER", "ID"));
        }

        [Fact]
        public async Task NewReceiptNoGivesTheCounterUntilAReceiptUsesItThenTheNext()
        {
            Assert.Equal(1, (int)await Call("NewReceiptNo", 1, 2, 9));
            Assert.Equal(1, (int)await Call("NewReceiptNo", 1, 2, 9));
            StartFixture.Sql("INSERT INTO tbSch_RECEIPTS (DOCTYPE, CAMPUSID, RECEIPTNO) VALUES (1, 2, 1)");
            Assert.Equal(2, (int)await Call("NewReceiptNo", 1, 2, 9));
            Assert.Equal("3", (string)await Call("Command", Base64Encoder.ToBase64("R,1,0,4")));
            Assert.Equal("1/2/1/9 1/2/2/9 1/-/3/4",
                Rows("tbSch_RECEIPTCOUNTERS", "DOCTYPE, IFNULL(CAMPUSID, '-'), COUNTER, USERID", "COUNTER"));
        }

        [Fact]
        public async Task CommandPWritesTheSubCacheUnderTheStudentsLatestStamp()
        {
            StartFixture.Sql("INSERT INTO tbSch_Sub VALUES (1, 5, '2026-01-02 03:04:05'), (2, 5, '2026-01-01 00:00:00'), (3, 6, '2026-02-01 00:00:00')");
            Assert.Equal("1", (string)await Call("Command", Base64Encoder.ToBase64("P,5")));
            var lines = File.ReadAllLines(Path.Combine(TApp.AppDir, "Cache.dic"));
            Assert.Equal(TApp.Conn.ExecScalar("SELECT UNIX_TIMESTAMP('2026-01-02 03:04:05')").ToString(), lines[0]);
            Assert.Equal(new[] { "1", "2", "3" }, lines.Skip(1).Select(l => l.Split('\t')[0]));
        }

        [Fact]
        public async Task IncGetNoRefusesAnUnsafeTableName()
        {
            StartFixture.Sql("INSERT INTO " + Counters + " VALUES (7, 1, 3)");
            Assert.Equal(0, (int)await Call("IncGetNo", Counters + " where 1;--", 7, 12, "S", 40));
            Assert.Equal("7/1/3", Rows(Counters, "ID, USERID, COUNTER", "ID"));
        }
    }
}
