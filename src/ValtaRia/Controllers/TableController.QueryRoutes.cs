using Jil;
using MySqlConnector;
using ValtaRia;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using static ValtaRia.Program;

namespace ValtaRia.Controllers
{
	public partial class TableController : ApiController
	{
		[HttpPost, Route("")] public async Task<IHttpActionResult> Action() {
			try {
				RequestSqlQuery req = await Request.RequestJson<RequestSqlQuery>();
				string[] sqls = Program.SqlQuery[req.Index](req.Format).Split(';');
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				List<List<string[]>> data = new List<List<string[]>>();
				for (int i = 0; i < sqls.Length; i++) {
					using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, sqls[i], pars)) {
						int fcount = reader.FieldCount;
						List<string[]> dato = new List<string[]>();
						TSql.ReadAll(reader, dato);
						data.Add(dato);
					}
				}
				return data.OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Q1")] public async Task<IHttpActionResult> Q1() {
			try {
				RequestQuery req = await Request.RequestJson<RequestQuery>();
				string q = TSecurity.DecryptXpr(req.Sql);
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, q, pars)) {
					int fc = reader.FieldCount;
					string[] data = reader.Read() ? reader.ReadRow(fc) : null;
					return Ok(JSON.Serialize(data));
				}
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Q")] public async Task<IHttpActionResult> Q() {
			try {
				RequestSqlQuery req = await Request.RequestJson<RequestSqlQuery>();
				string sql = Program.SqlQuery[req.Index](req.Format);
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, sql, pars)) {
					string[] data = reader.Read() ? reader.ReadRow(reader.FieldCount) : null;
					return data.OkJson();
				}
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Q0")] public async Task<IHttpActionResult> Q0() {
			try {
				RequestQuery req = await Request.RequestJson<RequestQuery>();
				string q = TSecurity.DecryptXpr(req.Sql);
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, q, pars)) {
					List<string> data = new List<string>();
					while (reader.Read()) data.Add(reader[0].ToString());
					return Ok(JSON.Serialize(data));
				}
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("SC")] public async Task<IHttpActionResult> V() {
			try {
				RequestQuery req = await Request.RequestJson<RequestQuery>();
				string sql = TSecurity.DecryptXpr(req.Sql, 0, -1);
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				object res = Connection.ExecScalar(sql, pars);
				return (res == DBNull.Value ? null : res).OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("QS")] public async Task<IHttpActionResult> QS() {
			try {
				RequestSqlQuery req = await Request.RequestJson<RequestSqlQuery>();
				string fsqls = Program.SqlQuery[req.Index](req.Format);
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				List<string[]> data = new List<string[]>();
				using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, fsqls, pars)) TSql.ReadAll(reader, data);
				return data.OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Sequence/Idf")] public async Task<IHttpActionResult> Sqif() {
			try {
				RequestIdFromField req = await Request.RequestJson<RequestIdFromField>();
				object x = Connection.ExecScalar(ResourceStrings.LookupString(143062)+TWebUtil.FieldName(req.TableName)+ResourceStrings.LookupString(143046)+TWebUtil.FieldName(req.Field)+ResourceStrings.LookupString(142910), TConnection.Parameter(ResourceStrings.LookupString(142902), MySqlDbType.VarString, req.Value));
				return (x==null?0:Convert.ToUInt32(x)).OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Sequence/IdCond")] public async Task<IHttpActionResult> Sqic() {
			try {
				RequestIdFromCond req = await Request.RequestJson<RequestIdFromCond>();
				MySqlParameter[] pars = TWebUtil.GetPars(req.Pars);
				object x = Connection.ExecScalar(ResourceStrings.LookupString(142896)+TWebUtil.FieldName(req.TableName)+ResourceStrings.LookupString(142880)+req.Cond, pars);
				return (x==null?0:Convert.ToUInt32(x)).OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Sequence/FieldFromId")] public async Task<IHttpActionResult> Sqffi() {
			try {
				RequestFieldFromId req = await Request.RequestJson<RequestFieldFromId>();
				object x = Connection.ExecScalar(ResourceStrings.LookupString(142872)+TWebUtil.FieldName(req.Field)+ResourceStrings.LookupString(142864)+TWebUtil.FieldName(req.TableName)+ResourceStrings.LookupString(142859), TConnection.Parameter(ResourceStrings.LookupString(142973), MySqlDbType.UInt32, req.Id));
				return (x==null?string.Empty:x.ToString()).OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Sequence/FieldsFromId")] public async Task<IHttpActionResult> Sqffsi() {
			try {
				RequestFieldsFromId req = await Request.RequestJson<RequestFieldsFromId>();
				MySqlParameter par = TConnection.Parameter(ResourceStrings.LookupString(142968), MySqlDbType.UInt32, req.Id);
				using (PooledReader r = new PooledReader(Connection, out MySqlDataReader reader, ResourceStrings.LookupString(142967)+SafeIdents(req.Fields)+ResourceStrings.LookupString(142959)+TWebUtil.FieldName(req.TableName)+ResourceStrings.LookupString(142950), par)) {
					return (reader.Read() ? reader.ReadRow(reader.FieldCount) : null).OkJson();
				}
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
		[HttpPost, Route("Sequence/IdCheckExist")] public async Task<IHttpActionResult> Sqice() {
			try {
				RequestIdCheckExist req = await Request.RequestJson<RequestIdCheckExist>();
				object x = Connection.ExecScalar(ResourceStrings.LookupString(142936)+TWebUtil.FieldName(req.Table)+ResourceStrings.LookupString(142920)+req.Cond+ResourceStrings.LookupString(142912));
				return (x==null?0:1).OkJson();
			} catch (Exception ex) { return new ErrorResult(ex); }
		}
	}
}
