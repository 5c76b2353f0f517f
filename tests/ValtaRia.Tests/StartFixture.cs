using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Text;
using TWebApi;
using ValtaRia;
using Xunit;

namespace ValtaRia.Tests
{
    /// <summary>
    /// Begins behind the licence check: sets the values TWebUtil.Initialize sets once its checks
    /// pass, then makes the calls of Application_Start that follow it, in the same order, against
    /// the tests' MariaDB (scripts/db.sh). WebApiConfig.Register is left out: it stops at a hidden
    /// string, so the tests call the actions as Web API calls them.
    /// </summary>
    public sealed class StartFixture
    {
        public readonly Exception Stopped;

        public StartFixture()
        {
            TApp.Name = "sias";
            TApp.Version = "2022.12.11";
            TApp.UpgradeVersion = "2022.12.10";
            TApp.AppDir = TWebUtil.AppSettings("AppDir");
            TApp.TempDir = TWebUtil.AppSettings("TempDir");
            TApp.Server = TWebUtil.AppSettings("DBServer");
            TApp.Database = TWebUtil.AppSettings("Database");
            TApp.Uid = "sias_db";
            TApp.Pwd = "";
            TApp.Conn = new TConnection(TApp.Server, TApp.Database, TApp.Uid, TApp.Pwd, false);
            var conn = new TConnection();

            Program.BranchId = (byte)TConvert.ToByte(TWebUtil.AppSettings("BranchId", "0"));
            try
            {
                AsyncHelper.RunSync(() => Lookup.Initialize(Program.BranchId, TWebUtil.AppSettings("DbSetupName", "")));
                Program.ExecOnceAtStartup(conn);
            }
            catch (Exception e)
            {
                // This is as far as the start goes: the store behind the lookup caches
                // (TFasterKV) names its folder with a hidden string.
                Stopped = e;
            }
        }

        /// <summary>A POST with the body encoded as TWebUtil.RequestJson decodes it.</summary>
        public static HttpRequestMessage Post(string route, string json) =>
            new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/" + route)
            {
                Content = new StringContent(Base64Encoder.Default.ToBase(TSecurity.EncryptXar(json, 64)), Encoding.UTF8, "text/plain")
            };

        public static void Sql(string sql) => TApp.Conn.ExecNonQuery(sql);

        public static string Scalar(string sql) => Convert.ToString(TApp.Conn.ExecScalar(sql));

        /// <summary>Runs an action's result as Web API does and gives the body of a success.</summary>
        public static async Task<string> Body(IHttpActionResult result)
        {
            var response = await result.ExecuteAsync(CancellationToken.None);
            var body = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        /// <summary>
        /// Calls an action inside a request, as the web host does (ErrorResult reads
        /// HttpContext.Current.IsDebuggingEnabled, which Mono reads from the application's paths),
        /// and gives the body of its error answer.
        /// </summary>
        public static async Task<string> Error(Func<Task<IHttpActionResult>> action)
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(System.IO.TextWriter.Null));
            try
            {
                var response = await (await action()).ExecuteAsync(CancellationToken.None);
                Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
                return await response.Content.ReadAsStringAsync();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }

    [CollectionDefinition("start")]
    public sealed class StartCollection : ICollectionFixture<StartFixture> { }
}
