/*
 * Static helpers for a Web API over MySQL, plus a small import-column record. Typed request
 * parameters become MySQL parameters by using each parameter's Type as an index into the parallel
 * SqlDataTypes and ParamValue tables. The InsertSql and UpdateSql overloads taking RequestParam
 * arrays build column fragments, and their string overloads then wrap those fragments into full
 * statements. Initialize reads settings, opens the connection, and checks the license and upgrade
 * rows before publishing connection details to TApp. Other helpers decode request bodies (base64,
 * XAR decryption, JSON), shape responses and errors, track progress by id, resolve client IPs,
 * parse query strings and locate backups.
 */
namespace TWebApi
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Hosting;
    using System.Web.Http;
    using System.Web.Http.Controllers;
    using global::Jil;
    using MySqlConnector;
    using ValtaRia;

    public static partial class TWebUtil
    {
        /// <summary>
        /// Default value is an empty string.
        /// Assigned from the appSetting 'CustomVersion', or a random number when that setting is empty.
        /// </summary>
        public static string CustomVersion = string.Empty;

        #region SQL & Parameters

        /// <summary>
        /// Converts every request parameter through the SqlDataTypes and ParamValue tables at its
        /// Type index. The array gets add extra trailing slots, left null for the caller to fill.
        /// An empty input returns null rather than an empty array.
        /// </summary>
        public static MySqlParameter[] GetPars(RequestParam[] reqPars, int add = 0)
        {
            if (reqPars.Length != 0)
            {
                var len = reqPars.Length;
                var pars = new MySqlParameter[len + add];

                for (var i = 0; i < len; i++)
                {
                    var idx = reqPars[i].Type;
                    pars[i] = TConnection.Parameter(reqPars[i].Name, SqlDataTypes[idx], ParamValue[idx](reqPars[i].Value));
                }

                return pars;
            }

            return null;
        }

        public static void InsertSql(RequestParam[] reqPars, int start, int len, int plus,
            out MySqlParameter[] pars, out StringBuilder fields, out StringBuilder values)
        {
            // Slots 0..len-1 hold the converted parameters; the trailing plus slots stay null for
            // the caller.
            pars = new MySqlParameter[len + plus];
            fields = new StringBuilder();
            values = new StringBuilder();

            // Reads the window reqPars[start..start+len-1]. FieldName rejects any unsafe column
            // name with ArgumentException before it reaches the SQL text.
            for (var i = 0; i < len; i++)
            {
                var j = start + i;
                var name = FieldName(reqPars[j].Name);

                fields.Append(", " + name);
                values.Append(", :" + name);

                var idx = reqPars[j].Type;
                pars[i] = TConnection.Parameter(reqPars[j].Name, SqlDataTypes[idx], ParamValue[idx](reqPars[j].Value));
            }

            // Only the leading comma is removed, so a leading space remains. For names a and b,
            // fields becomes " a, b" and values " :a, :b". len must be at least 1, otherwise
            // Remove throws on the empty builder.
            fields.Remove(0, 1);
            values.Remove(0, 1);
        }

        /// <summary>
        /// Wraps the fragments in place. Table t with fields " a, b" and values " :a, :b" yields
        /// "INSERT INTO t ( a, b) VALUES ( :a, :b)".
        /// </summary>
        public static void InsertSql(string tableName, StringBuilder fields, StringBuilder values)
        {
            fields.Insert(0, " ( ");
            fields.Insert(0, tableName);
            fields.Insert(0, "INSERT INTO ");
            fields.Append(") VALUES (");
            fields.Append(values.ToString());
            fields.Append(')');
        }

        /// <summary>
        /// Same parameter handling as InsertSql, but it emits "name = :name" pairs. For a and b,
        /// sql ends as "a = :a,b = :b". len must be at least 1 so that the final Remove has a comma
        /// to drop.
        /// </summary>
        public static void UpdateSql(RequestParam[] reqPars, int start, int len, int plus,
            out MySqlParameter[] pars, out StringBuilder sql)
        {
            pars = new MySqlParameter[len + plus];
            sql = new StringBuilder();

            for (var i = 0; i < len; i++)
            {
                var j = start + i;
                var name = FieldName(reqPars[j].Name);

                sql.Append(',');
                sql.Append(name);
                sql.Append(" = :");
                sql.Append(name);

                var idx = reqPars[j].Type;
                pars[i] = TConnection.Parameter(reqPars[j].Name, SqlDataTypes[idx], ParamValue[idx](reqPars[j].Value));
            }
            sql.Remove(0, 1);
        }

        /// <summary>
        /// Accepts only non-empty names made of letters, digits, '_', '$' and '.', so dotted names
        /// like schema.column pass. Anything else throws ArgumentException.
        /// </summary>
        internal static string FieldName(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '.'))
                throw new ArgumentException("Invalid field name.");
            return name;
        }

        /// <summary>
        /// where is appended with no separator, so it must begin with a space. For example, " WHERE
        /// id = :id" turns "a = :a" into "UPDATE t SET a = :a WHERE id = :id".
        /// </summary>
        public static void UpdateSql(string tableName, StringBuilder fields, string where)
        {
            fields.Insert(0, " SET ");
            fields.Insert(0, tableName);
            fields.Insert(0, "UPDATE ");
            fields.Append(where);
        }

        /// <summary>
        /// A missing form field gives an empty string. A present one is percent-decoded.
        /// </summary>
        public static string UploadPar(NameValueCollection formData, string name)
        {
            var s = formData.Get(name);
            return s != null ? Uri.UnescapeDataString(s) : string.Empty;
        }

        /// <summary>
        /// Indexed by RequestParam.Type and kept parallel to ParamValue, 19 entries each. A Type
        /// outside 0..18 throws IndexOutOfRangeException in the builders.
        /// </summary>
        public static MySqlDbType[] SqlDataTypes = new[]
        {
            MySqlDbType.UByte,
            MySqlDbType.Byte,
            MySqlDbType.UInt16,
            MySqlDbType.Int16,
            MySqlDbType.UInt32,
            MySqlDbType.Int32,
            MySqlDbType.Int64,
            MySqlDbType.UInt64,
            MySqlDbType.NewDecimal,
            MySqlDbType.String,
            MySqlDbType.VarChar,
            MySqlDbType.LongBlob,
            MySqlDbType.LongText,
            MySqlDbType.Date,
            MySqlDbType.DateTime,
            MySqlDbType.Timestamp,
            MySqlDbType.Int32,
            MySqlDbType.Int32,
            MySqlDbType.LongText,
        };

        /// <summary>
        /// Converts raw text for each Type slot. Numeric and date parses use the current culture
        /// and throw on bad input. Slot 11 decodes base64 into bytes. Slots 16 and 17 ignore the
        /// input and take their value from DateTime.Now. Slot 18 percent-decodes.
        /// </summary>
        public static Func<string, object>[] ParamValue = new Func<string, object>[]
        {
            s => byte.Parse(s),
            s => sbyte.Parse(s),
            s => ushort.Parse(s),
            s => short.Parse(s),
            s => uint.Parse(s),
            s => int.Parse(s),
            s => long.Parse(s),
            s => ulong.Parse(s),
            s => decimal.Parse(s),
            s => s,
            s => s,
            s => Convert.FromBase64String(s),
            s => s,
            s => DateTime.Parse(s),
            s => DateTime.Parse(s),
            s => DateTime.Parse(s),
            s => TConvert.ToDateInt(DateTime.Now),
            s => TConvert.ToDateMin(DateTime.Now),
            s => Uri.UnescapeDataString(s),
        };

        /// <summary>
        /// One emptiness test per slot, 19 like the tables above. Slots 0–8 compare against BaseApi
        /// marker values. Slots 9–15 and 18 treat the empty string as empty. Slots 16 and 17 never
        /// report empty, matching their clock-derived values.
        /// </summary>
        public static Func<string, bool>[] ParamEmpty = new Func<string, bool>[]
        {
            s => s == BaseApi.TBlob,
            s => s == BaseApi.NumberNull,
            s => s == BaseApi.MoneyNull,
            s => s == BaseApi.NumberOff,
            s => s == BaseApi.NumberOn,
            s => s == BaseApi.MoneyOff,
            s => s == BaseApi.MoneyOn,
            s => s == BaseApi.DateNull,
            s => s == BaseApi.TimeNull,
            s => s.Length == 0,
            s => s.Length == 0,
            s => s.Length == 0,
            s => s.Length == 0,
            s => s.Length == 0,
            s => s.Length == 0,
            s => s.Length == 0,
            s => false,
            s => false,
            s => s.Length == 0,
        };

        /// <summary>
        /// Progress counters for one job. GetProgress hands out this same instance, so a caller
        /// holding it sees later SetProgress updates.
        /// </summary>
        public class ProgressRec
        {
            public uint Index, MaxIndex;
        }

        /// <summary>
        /// Shared across all requests and keyed by caller-chosen id, so concurrent jobs need
        /// distinct ids.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ProgressRec> Progresses =
            new ConcurrentDictionary<int, ProgressRec>();

        /// <summary>
        /// Replaces any existing record under the same id.
        /// </summary>
        public static void InitProgress(int progressId, uint index, uint maxIndex)
        {
            Progresses[progressId] = new ProgressRec { Index = index, MaxIndex = maxIndex };
        }

        /// <summary>
        /// Requires a prior InitProgress. An unknown or already closed id throws
        /// KeyNotFoundException from the indexer.
        /// </summary>
        public static void SetProgress(int progressId, uint index)
        {
            Progresses[progressId].Index = index;
        }

        /// <summary>
        /// Removing an id that is not present is silently ignored.
        /// </summary>
        public static void CloseProgress(int progressId)
        {
            ProgressRec x;
            Progresses.TryRemove(progressId, out x);
        }

        /// <summary>
        /// Returns null for an unknown or closed id, so callers can tell a finished job from a
        /// running one.
        /// </summary>
        public static ProgressRec GetProgress(int progressId)
        {
            ProgressRec x;
            return Progresses.TryGetValue(progressId, out x) ? x : null;
        }

        #endregion

        #region Framework

        /// <summary>
        /// Resolves a path relative to the application root; the default empty path maps the root
        /// itself.
        /// </summary>
        public static string AppPath(string path = "")
        {
            return HostingEnvironment.MapPath("~/" + path);
        }

        #endregion

        #region Error
        /// <summary>
        /// Throwing an error as HttpResponseException
        /// </summary>
        /// <param name="message"></param>
        /// <param name="statusCode"></param>
        public static void ThrowError(string message, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        {
            // The message serves as both the response body and the HTTP reason phrase.
            throw new HttpResponseException(new HttpResponseMessage(statusCode) { Content = new StringContent(message), ReasonPhrase = message });
        }

        /// <summary>
        /// Throwing an error with Client Request System as HttpResponseException
        /// </summary>
        /// <param name="request"></param>
        /// <param name="message"></param>
        /// <param name="statusCode"></param>
        public static void ThrowError(HttpRequestMessage request, string message, HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        {
            // CreateErrorResponse builds the body through the request's content negotiation
            // instead of plain text.
            throw new HttpResponseException(request.CreateErrorResponse(statusCode, message));
        }
        #endregion

        #region Application Settings

        public static string AppSettings(string name, string defaultValue = "")
        {
            // Falls back to defaultValue through TString.Default when the setting is absent.
            return TString.Default(WebConfigurationManager.AppSettings[name], defaultValue);
        }

        /// <summary>
       /// Combine database setting with optional prefix
        /// </summary>
        /// <param name="name"></param>
        /// <param name="defaultValue"></param>
        /// <param name="avpDb"></param>
        /// <returns></returns>
        public static string AppSettings(string name, string defaultValue, string avpDb)
        {
            // Appends "." + avpDb only when both parts are non-empty; setting "main" with avpDb
            // "x" yields "main.x".
            var x = AppSettings(name, defaultValue);
            return x.Length != 0 && avpDb.Length != 0 ? x + "." + avpDb : x;
        }
        #endregion

        #region Initialize
        public static void Initialize(string uid, string pwd, string licenseField = "", string altName = "")
        {
            TApp.AppDir = AppSettings("AppDir");
            TApp.TempDir = AppSettings("TempDir");

            // Set before the try block, so CustomVersion holds a value even when the rest of
            // initialization fails.
            var v = AppSettings("CustomVersion", "");
            if (string.IsNullOrWhiteSpace(v))
                v = TRandom.GetUInt().ToString();

            CustomVersion = v;

            TFile.WriteLog("Initializing application...");

            try
            {
                TApp.CpuInfo = Base64Encoder.ToBase64(TUtil.CPUInfo());

                var server = AppSettings("DBServer");
                var database = AppSettings("Database");

                TApp.Conn = new TConnection(server, database, uid, pwd, false);

                string error;
                // The license text is read from the primary companies row, in the column
                // licenseField or "license" by default. A missing row makes ExecScalar's result
                // null, so ToString throws; the catch below logs that like any other failure.
                if (!TSecurity.LicenseKey(TApp.Conn.ExecScalar(
                        $"SELECT {(licenseField.Length == 0 ? "license" : licenseField)} FROM companies WHERE is_primary = 1").ToString().TrimEnd(),
                    altName, database, TApp.CpuInfo, false, out error))
                    throw new Exception(error);

                // Derives the parent of the application's virtual path. "/apps/web/" trims to
                // "apps/web", the last slash is at index 4, and the result is "~/apps/". A
                // single-segment path such as "/web" has no slash and gives "~/".
                var baseURL = HostingEnvironment.ApplicationVirtualPath.Trim('/');
                var baseParentURLIndex = baseURL.LastIndexOf('/');
                TApp.LocalParentUrl = "~/" +
                    (baseParentURLIndex == -1 ? string.Empty : baseURL.Substring(0, baseParentURLIndex) + "/");

                // Startup refuses to continue unless some software_upgrades row flagged
                // is_connection has a version above TApp.UpgradeVersion.
                if (TApp.Conn.ExecScalar(
                        "SELECT url FROM software_upgrades WHERE version > @version AND is_connection = TRUE ORDER BY version DESC",
                        TConnection.Parameter("@version", MySqlDbType.VarChar, TApp.UpgradeVersion)) == null)
                    throw new Exception($"No valid upgrade exists in version {TApp.UpgradeVersion}! Please hit database server and run the following SQL CMD: INSERT INTO {database}.software_upgrades (version, is_connection) VALUES ({TApp.UpgradeVersion}, 1)");

                // Connection details are published only after the license and upgrade checks pass.
                TApp.Server = server;
                TApp.Database = database;
                TApp.Uid = uid;
                TApp.Pwd = pwd;
            }
            catch (Exception ex)
            {
                TFile.WriteLog(TString.Message(ex));
                // A bare throw rethrows the logged exception with its original stack trace.
                throw;
            }
        }
        #endregion

        #region Backup
        public static string LatestBackup(string baseURL)
        {
            string dir = AppSettings("BackupDir"), latest;
            var now = DateTime.Now;
            // Formats year and month as "yyyy-MM" with a zero-padded month, which is the backup
            // folder name.
            Func<int, int, string> month = (year, mon) => $"{year}-{mon.ToString().PadLeft(2, '0')}";
            var folder = month(now.Year, now.Month);

            if (!Directory.Exists(Path.Combine(dir, folder)))
            {
                // Falls back to the previous month's folder; January rolls back to month 12 of the
                // previous year.
                folder = now.Month == 1 ? month(now.Year - 1, 12) :
                    month(now.Year, now.Month - 1);
                if (!Directory.Exists(Path.Combine(dir, folder)))
                    return string.Empty;
            }

            // Takes the greatest file name matching "<Database>.*.sql.zip" in that folder.
            latest = Directory.GetFiles(Path.Combine(dir, folder), TApp.Database + ".*.sql.zip", SearchOption.TopDirectoryOnly)
                .OrderByDescending(s => s).FirstOrDefault();

            // baseURL must end with '/', as BaseURL guarantees. Returns an empty string when no
            // matching file exists.
            return latest != null ? $"{baseURL}api/Backup/{folder}/{Path.GetFileName(latest)}" : string.Empty;
        }
        #endregion

        #region Miscellaneous

        public static void SetImage(string specialName, string fileName)
        {
        }
        #endregion

        #region Request URI

        public static async Task<T> RequestJson<T>(HttpRequestMessage request)
        {
            var data = await request.Content.ReadAsStringAsync();
            // The body is base64 text. It is decoded, passed through DecryptXar, and the resulting
            // string is deserialized with Jil.
            return Jil.JSON.Deserialize<T>(TSecurity.DecryptXar(Base64Encoder.Default.FromBase(data), 64));
        }
        #endregion

        #region Request Plain JSON
        /// <summary>
        /// Unlike RequestJson, the body is read as JSON directly, with no base64 decoding or
        /// decryption.
        /// </summary>
        public static async Task<T> RequestPlainJson<T>(HttpRequestMessage request)
        {
            return Jil.JSON.Deserialize<T>(await request.Content.ReadAsStringAsync());
        }

        public static T GetJsonXar<T>(string data)
        {
            // Same decoding chain as RequestJson, applied to a string the caller already holds.
            return Jil.JSON.Deserialize<T>(TSecurity.DecryptXar(Base64Encoder.Default.FromBase(data), 64));
        }
        #endregion

        #region Request String
        public static async Task<string> RequestString(HttpRequestMessage request)
        {
            var data = await request.Content.ReadAsStringAsync();
            // Same decoding chain as RequestJson, but it stops at the decrypted string.
            return TSecurity.DecryptXar(Base64Encoder.Default.FromBase(data), 64);
        }
        #endregion

        #region Request Bytes
        public static async Task<byte[]> RequestBytes(HttpRequestMessage request)
        {
            var data = await request.Content.ReadAsStringAsync();
            // Only base64-decodes the body; no decryption is applied.
            return Base64Encoder.Default.FromBase(data);
        }
        #endregion

        #region OK Json

        public static IHttpActionResult OkJson<T>(T data)
        {
            return new JsonResult<T>(data);
        }

        public static IHttpActionResult OkNull()
        {
            // The type argument object lets a null payload be returned without a concrete type.
            return new JsonResult<object>(null);
        }
        #endregion

        #region Request Base URL
        public static string BaseURL(HttpRequestMessage request, HttpRequestContext context)
        {
            // Combines the request's scheme and host with the application's virtual root, so a
            // root of "/app" yields the host followed by "/app". A '/' is appended when missing,
            // so callers can concatenate relative paths.
            var baseURL = new Uri(request.RequestUri, context.VirtualPathRoot).ToString();
            return baseURL[baseURL.Length - 1] != '/' ? baseURL + "/" : baseURL;
        }
        #endregion

        #region Get Client IP Address

        /// <summary>
        /// Tries X-Forwarded-For first, then X-Original-Host, then the socket's REMOTE_ADDR. This
        /// requires a live HttpContext.Current.
        /// </summary>
        public static string GetClientIPAddress()
        {
            var c = HttpContext.Current;
            var ip = FirstIP(c.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]);
            if (ip.Length != 0)
                return ip;

            ip = FirstIP(c.Request.ServerVariables["HTTP_X_ORIGINAL_HOST"]);
            if (ip.Length != 0)
                return ip;

            return c.Request.ServerVariables["REMOTE_ADDR"];
        }

        private static string FirstIP(string i)
        {
            // Keeps the text before the first comma, untrimmed; "a, b" gives "a". A null or empty
            // header yields an empty string.
            return string.IsNullOrEmpty(i) ? string.Empty : i.Split(',')[0];
        }
        #endregion

        #region Html Response
        public static HttpResponseMessage HttpResponseHtml(string title, string body)
        {
            var response = new HttpResponseMessage();
            response.Content = new StringContent("<html><body><h1>" + title + "</h1>" + body + "</body></html>");
            // Marks the content as HTML so browsers render the generated page.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
            return response;
        }

        public static HttpResponseMessage HttpResponseHtml(Exception ex)
        {
            // The stack trace is added only when debugging is enabled for the current HttpContext.
            return HttpResponseHtml("Error Found in Framework", ex.Message +
                (ex.InnerException == null ? string.Empty : "<br/>Inner Error = " + ex.InnerException.Message) +
                (HttpContext.Current.IsDebuggingEnabled ? "<br/><br/>Stack Trace = " + ex.StackTrace : string.Empty));
        }
        #endregion

        #region Query Parameters

        public static Dictionary<string, string> ParseQueryParameters(string uri)
        {
            if (uri == null)
                throw new ArgumentNullException("uri");

            if (uri.Length == 0)
                return new Dictionary<string, string>();

            // Splits pairs on '&' or ';' with no URL decoding. Because empty pieces are dropped,
            // "a=b=c" gives "b=c" and a bare "a" gives "". Repeated keys are joined with commas,
            // so "a=1&a=2" gives "1,2". A leading '?' stays part of the first key.
            return uri.Split(new[] { '&', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries))
                .GroupBy(parts => parts[0], parts => parts.Length > 2 ? string.Join("=", parts, 1, parts.Length - 1) : (parts.Length > 1 ? parts[1] : ""))
                .ToDictionary(group => group.Key, group => string.Join(",", group));
        }
        #endregion

        public enum AuthActionTypes : byte
        {
            None,
            Pending,
            Approve,
            Disapprove,
            Reject
        }

        public enum AuthStatusTypes : byte
        {
            None,
            Pending,
            Approved,
            Disapproved,
            Rejected
        }
        /// <summary>
        /// Maps a status byte to its name, with index 0 (None) mapped to an empty string;
        /// (byte)AuthStatusTypes.Approved is 2, giving "Approved".
        /// </summary>
        public static string[] RequestStatusTypesArray = new[]
        {
            string.Empty,
            nameof(AuthStatusTypes.Pending),
            nameof(AuthStatusTypes.Approved),
            nameof(AuthStatusTypes.Disapproved),
            nameof(AuthStatusTypes.Rejected)
        };

        /// <summary>
        /// Same layout as RequestStatusTypesArray, but holds the verb names of AuthActionTypes.
        /// </summary>
        public static string[] RequestActionTypesArray = new[]
        {
            string.Empty,
            nameof(AuthActionTypes.Pending),
            nameof(AuthActionTypes.Approve),
            nameof(AuthActionTypes.Disapprove),
            nameof(AuthActionTypes.Reject)
        };
    }

    /// <summary>
    /// Describes one column of an import: its target Field, source Header and Index, MySQL Type,
    /// raw StrValue and converted Value. ValueFunc has the same shape as the ParamValue converters.
    /// </summary>
    public class ImportData
    {
        public string Field;
        public string Header;
        public int Index;
        public MySqlDbType Type;
        public string StrValue;
        public object Value;
        public Func<string, object> ValueFunc;
    }
}
