using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using Jil;
namespace ValtaRia.Controllers
{
    public partial class TableController : ApiController
    {
        public async Task<IHttpActionResult> RequestDatabaseBackup()
        {
            try
            {
                RequestDatabaseBackupUrl url = await TWebUtil.RequestJson<RequestDatabaseBackupUrl>(Request);
                if (cachedBranch == null)
                {
                    cachedBranch = TWebUtil.AppSettings("DatabaseBackupUrl", "");
                    if (string.IsNullOrWhiteSpace(cachedBranch)) 
                    {
                        cachedBranch = null;
                        return new InfoResult("backup url is unavailable");
                    }
                }
                string s = await HttpApi.PostStringAsync(cachedBranch, "application/json", JSON.Serialize(url));
                if (s.Length > 3 && s.Substring(0, 4) == "[!#]")
                    return new InfoResult(s.Substring(4));
                return Ok(s);
            }
            catch (Exception e)
            {
                return new InfoResult(e.Message);
            }
        }
        public async Task<IHttpActionResult> SearchIdAsync()
        {
            try
            {
                RequestSearchId c = await TWebUtil.RequestJson<RequestSearchId>(Request);
                string s = TSecurity.DecryptXpr(c.Sql);
                switch (s.Length)
                {
                    case 0:
                        s = "SELECT " + c.OtherFields + " FROM " + SafeIdent(c.TableName) + " T WHERE T.Id = @id " + c.Cond;
                        break;

                    case 1:
                        s = "SELECT * FROM " + SafeIdent(c.TableName) + " T WHERE T.Id = @id " + c.Cond;
                        break;

                    default:
                        string pfx = s[8] == '.' ? s[7].ToString() + '.' : string.Empty;
                        s = s + " WHERE " + pfx + "Id = @id " + c.Cond;
                        break;
                }
                MySqlParameter[] pp;
                if (c.Pars == null)
                {
                    pp = new MySqlParameter[1] { new MySqlParameter("@id", c.Id) };
                } else
                {
                    pp = TWebUtil.GetPars(c.Pars, 1);
                    pp[c.Pars.Length] = new MySqlParameter("@id", c.Id);
                }
                using (PooledReader p = new PooledReader(Connection, out MySqlDataReader dr, s, pp))
                {
                    if (dr.Read()) return Ok<string>(JSON.Serialize(TSql.ReadRow(dr, dr.FieldCount)));
                    return Ok<object>(null);
                }
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> SearchCodeAsync()
        {
            try
            {
                RequestSearchCode c = await TWebUtil.RequestJson<RequestSearchCode>(Request);
                string sql = TSecurity.DecryptXpr(c.Sql);
                switch (sql.Length)
                {
                    case 0:
                        sql = "SELECT " + c.OtherFields + " FROM " + SafeIdent(c.TableName) + " T WHERE T.Code = @code " + c.Cond;
                        break;

                    case 1:
                        sql = "SELECT * FROM " + SafeIdent(c.TableName) + " T WHERE T.Code = @code " + c.Cond;
                        break;

                    default:
                        string pfx = sql[8] == '.' ? sql[7].ToString() + '.' : string.Empty;
                        sql = sql + " WHERE " + pfx + "Code = @code " + c.Cond;
                        break;
                }
                MySqlParameter[] pp;
                if (c.Pars == null)
                {
                    pp = new MySqlParameter[1] { new MySqlParameter("@code", c.Code) };
                }
                else
                {
                    pp = TWebUtil.GetPars(c.Pars, 1);
                    pp[c.Pars.Length] = new MySqlParameter("@code", c.Code);
                }
                using (PooledReader p = new PooledReader(Connection, out MySqlDataReader dr, sql, pp))
                {
                    if (dr.Read()) return Ok<string>(JSON.Serialize(TSql.ReadRow(dr, dr.FieldCount)));
                    return new BadResult();
                }
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> SearchNextAsync()
        {
            try
            {
                RequestSearchNext c = await TWebUtil.RequestJson<RequestSearchNext>(Request);
                string sql = TSecurity.DecryptXpr(c.Sql);
                string op = c.Operator == "=" ? "":" LIMIT 1";
                switch (sql.Length)
                {
                    case 0:
                        sql = "SELECT " + c.OtherFields + " FROM " + SafeIdent(c.TableName) + " T WHERE T.Code " + c.Operator + " @code " + c.Cond + " ORDER BY T.Code" + op + ResourceStrings.LookupString(141763);
                        break;

                    case 1:
                        sql = "SELECT * FROM " + SafeIdent(c.TableName) + " T WHERE T.Code " + c.Operator + " @code " + c.Cond + " ORDER BY T.Code" + op + ResourceStrings.LookupString(141763);
                        break;

                    default:
                        string pfx = sql[8] == '.' ? sql[7].ToString() + '.' : string.Empty;
                        sql = sql + " WHERE " + pfx + "Code " + c.Operator + " @code " + c.Cond + " ORDER BY " + pfx + "Code" + op + ResourceStrings.LookupString(141763);
                        break;
                }
                MySqlParameter[] pp;
                if (c.Pars == null)
                {
                    pp = new MySqlParameter[1] { new MySqlParameter("@code", c.Code) };
                }
                else
                {
                    pp = TWebUtil.GetPars(c.Pars, 1);
                    pp[c.Pars.Length] = new MySqlParameter("@code", c.Code);
                }
                using (PooledReader p = new PooledReader(Connection, out MySqlDataReader dr, sql, pp))
                {
                    if (dr.Read()) return Ok<string>(JSON.Serialize(TSql.ReadRow(dr, dr.FieldCount)));
                    return new BadResult();
                }
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> SearchLikeAsync()
        {
            try
            {
                RequestSearchLike c = await TWebUtil.RequestJson<RequestSearchLike>(Request);
                string sql = TSecurity.DecryptXpr(c.Sql);
                switch (sql.Length)
                {
                    case 0:
                        sql = "SELECT " + c.OtherFields + " FROM " + SafeIdent(c.TableName);
                        break;

                    case 1:
                        sql = "SELECT * FROM " + SafeIdent(c.TableName);
                        break;
                }
                bool full = c.FullText == 1;
                string lt = full ? "*" : "%";
                string[] ss = c.Value.Split(' ');
                string pt;
                if (ss.Length == 1)
                {
                    pt = (full ? "+" : c.IsName == 0 ? "" : "%") + ss[0] + lt;
                } else
                {
                    string pt1 = full ? "+" : "";
                    pt = full ? "" : (c.IsName == 0 ? "+(%" : "+");
                    for (int i = 0; i < ss.Length; i++) pt += pt1 + ss[i] + lt;
                    pt = pt.Substring(1);
                }
                string wh = full ? "MATCH(" + c.Field + ") AGAINST (@text IN BOOLEAN MODE)" : c.Field + " LIKE @text";
                MySqlParameter[] pp;
                if (c.Pars == null)
                {
                    pp = new MySqlParameter[1] { new MySqlParameter("@text", pt) };
                }
                else
                {
                    pp = TWebUtil.GetPars(c.Pars, 1);
                    pp[c.Pars.Length] = new MySqlParameter("@text", pt);
                }
                List<string[]> li = new List<string[]>();
                using (PooledReader pr = new PooledReader(Connection, out MySqlDataReader dr, sql 
                    + (c.IsWhere == 0 ? " WHERE " + wh + c.Cond : c.Cond + " AND " + c.Field + " LIKE @text")
                    + " ORDER BY " + c.Field + (c.Limit == 0 ? string.Empty : " LIMIT " + c.Limit.ToString()), pp))
                    TSql.ReadAll(dr, li);
                return TWebUtil.OkJson(li);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> IdFieldArrAsync()
        {
            try
            {
                RequestIdFieldArr c = await TWebUtil.RequestJson<RequestIdFieldArr>(Request);
                List<string[]> li = new List<string[]>();
                MySqlParameter[] pp = TWebUtil.GetPars(c.Pars, 0);
                using (PooledReader pr = new PooledReader(Connection, out MySqlDataReader dr, "SELECT " + SafeIdents(c.Field) + " FROM " + SafeIdent(c.TableName) 
                    + (c.Cond.Length == 0 ? string.Empty : " WHERE " + c.Cond), pp))
                    TSql.ReadAll(dr, li);
                return TWebUtil.OkJson(li);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> ChangePasswordAsync()
        {
            try
            {
                RequestChangePassword c = await TWebUtil.RequestJson<RequestChangePassword>(Request);
                Program.LoginTables((UserType)c.UserType, out TableIndex ti, out TableIndex tx);
                ValtaRia.ChangePasswordRec r = Program.ChangePassword(c);
                string t, p, np;
                switch (r.Result)
                {
                    case ValtaRia.ChangePasswordResult.Mismatch:
                        return new BadResult();
                    case ValtaRia.ChangePasswordResult.Unhandled:
                        t = TLookup.Tables[(int)ti].Item2.TableName;
                        p = TLookup.Fields[(int)Lookup.Field_Passwordh].Item2;
                        if (c.Retype == "" && TSecurity.Hash256(c.OldPp) != TLookup.GetStringX(ti, Lookup.Field_Passwordh, c.UserId))
                            return new BadResult();
                        np = TSecurity.Hash256(c.NewPp);
                        string id = TLookup.GetStringX(ti, Lookup.Field_Code, c.UserId);
                        TLookup.DeleteRow(ti, c.UserId);
                        TLookup.DeleteCode(ti, id);
                        break;
                    case ValtaRia.ChangePasswordResult.Handled:
                        t = r.TableName;
                        p = r.PasswordField;
                        np = r.NewPassword;
                        break;
                    default:
                        return new BadResult();
                }
                Connection.ExecNonQuery("UPDATE " + t + " SET " + p + " = @password WHERE Id = @id", out long ai, out int ri,
                    new MySqlParameter[2]
                    {
                        TConnection.Parameter("@id", MySqlDbType.UInt32, c.UserId),
                        TConnection.Parameter("@password", MySqlDbType.String, np),
                    });
                bool uact = c.RActInfo.Length > 0 && c.RActInfo[0] == '*';
                TSql.UserAct(Connection, c.RUserId, c.RUserType, c.RActForm, (byte)SqlTranType.Update,
                    (uint)(uact ? c.UserId : 0), uact ? c.RActInfo.Substring(1) : "id=" + c.UserId.ToString() + c.RActInfo);
                return TWebUtil.OkNull();
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        public async Task<IHttpActionResult> InitPasswordAsync()
        {
            try
            {
                RequestInitPassword c = await TWebUtil.RequestJson<RequestInitPassword>(Request);
                int n = 0;
                using (PooledReaderCommand q = new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cm, 
                    "SELECT Id, Person, Initial FROM " + SafeIdent(c.TableName) + ResourceStrings.LookupString(141324)))
                    while(dr.Read())
                    {
                        uint id = dr.GetUInt32(0);
                        string s = dr.GetString(1);
                        string p = (TString.Acronym(dr.GetString(2)) + s.Trim()).ToUpper();
                        TConnection.NewNonQuery(cm, "UPDATE " + SafeIdent(c.TableName) + " SET Passwordh = @passwordh WHERE Id = @id",
                            new MySqlParameter[]
                            {
                                TConnection.Parameter("@id", MySqlDbType.UInt32, id),
                                TConnection.Parameter("@passwordh", MySqlDbType.VarChar, TSecurity.Hash256(p)),
                            });
                        n++;
                    }
                return Ok(n);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
    }
}
