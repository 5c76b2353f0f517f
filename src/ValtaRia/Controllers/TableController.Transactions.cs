using Jil;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using static ValtaRia.TConnection;
using static ValtaRia.TSql;

namespace ValtaRia.Controllers
{
    public partial class TableController : ApiController
    {
        //RequestNewTranNo
        public async Task<IHttpActionResult> PostNewTranNo()
        {
            try {
                RequestNewTranNo R = await TWebUtil.RequestJson<RequestNewTranNo>(base.Request);
                MySqlParameter Date = Parameter("@Date", MySqlDbType.UByte, R.DocType);
                MySqlParameter Id = Parameter("@Id", MySqlDbType.UInt16, R.StationId);
                MySqlParameter User = Parameter("@User", MySqlDbType.UInt16, R.User);
                MySqlParameter Seq = Parameter("@Seq", MySqlDbType.UInt32, 0);
                string lk = "NewDocTranNo" + R.DocType.ToString().PadLeft(2, '0') + R.StationId.ToString().PadLeft(5, '0');
                return TWebUtil.OkJson(TUtil.LockStr.UpgradeableReadLock(lk, delegate (TLock l) {
                    bool noStation = R.StationField.Length == 0;
                    string Wh = noStation ? string.Empty : string.Format(" AND {0}=@Id", SafeIdent(R.StationField));
                    object v = Connection.ExecScalar(string.Format("SELECT MAX(DocNo) FROM DocTran WHERE DocType=@Date AND User=@User{0}", Wh), new MySqlParameter[] { Date, Id, User });
                    uint n;
                    if (v != null && v != DBNull.Value) {
                        n = v.ToUInt();
                        Seq.Value = n;
                        if (Connection.ExecScalar("SELECT 1 FROM " + SafeIdent(R.TranTable) + " WHERE TranNo=@Seq" + Wh, new MySqlParameter[] { Seq, Id }) == null) return n;
                    }
                    using (l.WriteLock())
                    {
                        n = Connection.ExecScalar("SELECT MAX(DocNo) FROM DocTran WHERE DocType=@Date" + Wh, new MySqlParameter[] { Date, Id }).ToUInt() + 1;
                        string docStaId = noStation ? string.Empty : ", " + R.StationField;
                        string docId = noStation ? string.Empty : ", @Id";
                        Seq.Value = n;
                        Connection.ExecNonQuery(string.Format("INSERT IGNORE INTO DocTran(DocType{0}, User, DocNo) VALUES (@Date{1}, @User, @Seq)", docStaId, docId), new MySqlParameter[] { Date, Id, User, Seq });
                        return n;
                    }
                })); 
            } catch (Exception x) { return new ErrorResult(x); } 
        }

        public async Task<IHttpActionResult> PostDeleteItems()
        {
            try
            {
                RequestTranDeleteItems R = await TWebUtil.RequestJson<RequestTranDeleteItems>(Request);
                MySqlParameter Key = Parameter("@Key", MySqlDbType.UInt32, R.Id);
                Connection.ExecNonQuery(string.Format("DELETE FROM {0} WHERE {1}=@Key", SafeIdent(R.TranDet), SafeIdent(R.TranTable)), new MySqlParameter[] { Key });
                ResetSaved(Connection, R.TranTable, R.Id);
                UserAct(Connection, R.UserId, R.UserType, R.ActForm, 3, 0, string.Format("Deleted{0}/DocNo:{1}/{2}", R.Id, R.TranNo, R.DocType));
                return TWebUtil.OkNull();
            }
            catch (Exception x) { return new ErrorResult(x); }
        }

        public async Task<IHttpActionResult> PostTranExist()  // check existence before Clone
        {
            try
            {
                RequestTranExist R = await TWebUtil.RequestJson<RequestTranExist>(base.Request);
                MySqlParameter Key = Parameter("@Key", MySqlDbType.UInt32, R.Id);
                foreach (string table in R.TranTables.Split(','))
                {
                    string[] ss = table.Split('.');
                    string field = ss.Length == 1 ? R.Field : ss[1];
                    object o = Connection.ExecScalar("SELECT 1 FROM " + SafeIdent(ss[0]) + " WHERE " + SafeIdent(field) + "=@Key" + R.Cond + " LIMIT 1",
                        new MySqlParameter[] { Key });
                    if (o != null)
                        return Ok(JSON.Serialize(ss[0]));
                }
                return Ok((object)null);
            }
            catch (Exception x) { return new ErrorResult(x); }
        }

        public async Task<IHttpActionResult> PostMergeToId()
        {
            try
            {
                RequestMergeToId R = await TWebUtil.RequestJson<RequestMergeToId>(Request);
                string s = Connection.ExecFunc((MySqlCommand q) =>
                {
                    if (TString.Left(GetCodeFromId(q, R.TableName, R.OldId), 4) != "temp")
                        return "The document has already been linked and cannot be linked.";
                    if (GetNameFromId(q, R.TableName, R.NewId) != GetNameFromId(q, R.TableName, R.OldId)) return "The name fields are different";
                    if (R.MergeUnique != 0)
                        Program.MergeUnique[R.MergeUnique](Connection, R.OldId, R.NewId);
                    MySqlParameter par1 = Parameter("@NewId", MySqlDbType.UInt32, R.NewId);
                    MySqlParameter par2 = Parameter("@OldId", MySqlDbType.UInt32, R.OldId);
                    string[] ss1 = R.Tables.Split(',');
                    string table = R.TableName;
                    string noTables1 = string.Empty;
                    foreach (string table1 in ss1)
                    {
                        int k = table1.IndexOf(':');
                        if (k == -1)
                        {
                            try
                            {
                                NewNonQuery(q, "UPDATE " + SafeIdent(table1) + " SET " + SafeIdent(table) + "=@NewId WHERE " + table + "=@OldId",
                                    new MySqlParameter[] { par1, par2 });
                            }
                            catch { noTables1 += ", " + table1; }
                        }
                        else
                        {
                            string tb1 = table1.Substring(0, k);
                            string fn1 = table1.Substring(k + 1);
                            try
                            {
                                NewNonQuery(q, "UPDATE " + SafeIdent(tb1) + " SET " + SafeIdent(fn1) + "=@NewId WHERE " + fn1 + "=@OldId",
                                    new MySqlParameter[] { par1, par2 });
                            }
                            catch { noTables1 += ", " + table1; }
                        }
                    }
                    if (noTables1.Length > 0)
                        return "Tables not linked: " + noTables1.Substring(2);
                    return string.Empty;
                });
                UserActInfo(R.ActInfo, R.NewId, out uint n, out string formNo);
                UserAct(Connection, R.UserId, R.UserType, R.ActForm, 2, n, formNo);
                return TWebUtil.OkJson(s);
            }
            catch (Exception x) { return new ErrorResult(x); }
        }

        public async Task<IHttpActionResult> PostQuery()
        {
            try
            {
                RequestQuery R = await TWebUtil.RequestJson<RequestQuery>(Request);
                string Sql = TSecurity.DecryptXpr(R.Sql);
                MySqlParameter[] Pars = TWebUtil.GetPars(R.Pars);
                List<string[]> ss = new List<string[]>();
                using (PooledReader rdr = new PooledReader(Connection, out MySqlDataReader d, Sql, Pars))
                {
                    ReadAll(d, ss);
                }
                return TWebUtil.OkJson(ss);
            }
            catch (Exception x) { return new ErrorResult(x); }
        }
        
        public async Task<IHttpActionResult> PostQueryMulti()
        {
            try {
                RequestQuery R = await TWebUtil.RequestJson<RequestQuery>(base.Request);
                string[] Sql = TSecurity.DecryptXpr(R.Sql).Split(';');
                MySqlParameter[] Pars = TWebUtil.GetPars(R.Pars);
                List<List<string[]>> ss = new List<List<string[]>>();
                for (int i = 0; i < Sql.Length; i++) {
                    using (PooledReader rdr = new PooledReader(Connection, out MySqlDataReader d, Sql[i], Pars)) {
                        int flds = d.FieldCount;
                        List<string[]> dd = new List<string[]>();
                        ReadAll(d, dd);
                        ss.Add(dd);
                    }
                }                
                return Ok(JSON.Serialize(ss));
            } catch (Exception x) { return new ErrorResult(x); }
        }

        public async Task<IHttpActionResult> PostQueryProgress()
        {
            try {
                RequestQueryProgress R = await TWebUtil.RequestJson<RequestQueryProgress>(base.Request);                
                string Sql = TSecurity.DecryptXpr(R.Sql);
                MySqlParameter[] Pars = TWebUtil.GetPars(R.Pars);
                TWebUtil.InitProgress(R.ProgressId, 0, 0);
                using (PooledReader rdr = new PooledReader(Connection, out MySqlDataReader d, Sql, Pars)) {
                    int flds = d.FieldCount;
                    List<string[]> ss = new List<string[]>();
                    uint i = 0; while (d.Read()) { if (++i % 1000 == 0) TWebUtil.SetProgress(R.ProgressId, i); ss.Add(ReadRow(d, flds)); }
                    TWebUtil.CloseProgress(R.ProgressId); 
                    return TWebUtil.OkJson(ss);
                }
            } catch (Exception x) { return new ErrorResult(x); }
        }
        
        public async Task<IHttpActionResult> PostSqlQueryProgress()
        {
            try
            {
                RequestSqlQueryProgress R = await TWebUtil.RequestJson<RequestSqlQueryProgress>(Request);
                string Sql = Program.SqlQuery[R.Index](R.Format);
                MySqlParameter[] Pars = TWebUtil.GetPars(R.Pars);
                TWebUtil.InitProgress(R.ProgressId, 0, 0);
                using (PooledReader rdr = new PooledReader(Connection, out MySqlDataReader d, Sql, Pars))
                {
                    int flds = d.FieldCount;
                    List<string[]> ss = new List<string[]>();
                    uint i = 0; while (d.Read()) { if (++i % 1000 == 0) TWebUtil.SetProgress(R.ProgressId, i); ss.Add(ReadRow(d, flds)); }
                    TWebUtil.CloseProgress(R.ProgressId);
                    return TWebUtil.OkJson(ss);
                }
            }
            catch (Exception x) { return new ErrorResult(x); }
        }

        // A name from the request, as in "a, b" table lists, with the spaces around it.
        private static string SafeIdent(string s) => TWebUtil.FieldName(s?.Trim());

        // A comma-separated list of names, each checked as SafeIdent checks one.
        private static string SafeIdents(string list) => string.Join(",", Array.ConvertAll(list.Split(','), SafeIdent));

    }
}
