using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using Jil;
using ValtaRia;
using TWebApi;
using System.Data.Common;

namespace ValtaRia.Controllers
    {
    public partial class TableController : ApiController
      {
      private async Task<IHttpActionResult> ResetTechSupAsync()
        {
        try
          {
          RequestResetTechSup request=await TWebUtil.RequestJson<RequestResetTechSup>(Request);
          MySqlParameter      ulevel=TConnection.Parameter("@ulevel",  MySqlDbType.UInt32,  0),
                              uname=TConnection.Parameter("@uname",  MySqlDbType.VarChar,  "TECH_SUP"),
                              unames=TConnection.Parameter("@unames",  MySqlDbType.VarChar,  string.Empty);
          byte                techSupLevel=0;
          string              oldMenu=string.Empty;
          using(PooledReader rdr=new(Connection,out MySqlDataReader mdr,"select ulevel,menu from user_level where uname=@uname",uname))
            {
            if(mdr.Read())
              {
              techSupLevel=mdr.GetByte(0);
              oldMenu=mdr.GetString(1).TrimEnd();
              }
            }
          if(techSupLevel==0)
            return new InfoResult("Can not find user level TECH_SUP");
          if(!oldMenu.Contains("0940"))
            oldMenu+="0940";
          uname.Value=request.Menu;
          unames.Value=oldMenu;
          ulevel.Value=techSupLevel;
          Connection.ExecNonQuery("update user_level set uname=@uname, unames=@unames where ulevel=@ulevel", uname, unames, ulevel);
          TLookup.DeleteRow(Lookup.Table_UserLevel, techSupLevel);
          
          uname.Value="USER";
          unames.Value="USER";
          ushort Id=TConvert.ToUShort(Connection.ExecScalar("select ulevel from user_level where uname=@uname AND unames=@unames", uname, unames));
          if(Id!=0)
            {
            Connection.ExecNonQuery("update users set ulevel=@ulevel where user_id=@user_id", ulevel, TConnection.Parameter("@user_id",  MySqlDbType.UInt16, Id));
            TLookup.DeleteRow(Lookup.Table_Users, Id);
            }
          return TWebUtil.OkNull();
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      private async Task<IHttpActionResult> InsertRecordAsync()
        {
        try
          {
          RequestNewRecord request=await TWebUtil.RequestJson<RequestNewRecord>(Request);
          if(request.ExecBefore!=0)
            {
            int rslt=Program.ExecBefore[request.ExecBefore](Connection, request.Pars, SqlTranType.Insert, 0);
            if(rslt!=0)
              return Ok(JSON.Serialize<int>(rslt));
            }

          if(request.UniqIndex!=-1)
            {
            int u=request.UniqIndex;
            do
              {
              int i=u%10;
              u/=10;
              int paramType=request.Pars[i].Type;
              string paramValue=request.Pars[i].Value;

              if(!TWebUtil.ParamEmpty[paramType](paramValue) && 
                  Connection.ExecScalar(
                  $"select 1 from {SafeIdent(request.TableName)} where {SafeIdent(request.Pars[i].Name)}={request.UniqCond}",
                  TConnection.Parameter("@value", TWebUtil.SqlDataTypes[paramType], TWebUtil.ParamValue[paramType](paramValue)))!=null
                  ) return new InfoResult($"There is already a {TString.Proper(request.Pars[i].Name, true)}={paramValue}");

              }while(u!=0);
            }

          int par=request.ExecPar==-1 ? request.Pars.Length : request.ExecPar;
          TWebUtil.InsertSql(request.Pars, 0, par, 0, out MySqlParameter[] pars, out StringBuilder sbFld, out StringBuilder sbVal);
          sbFld.Insert(0, "(");
          sbFld.Insert(0, SafeIdent(request.TableName));
          sbFld.Insert(0, "insert into ");
          sbFld.Append(") values (");
          sbFld.Append(sbVal.ToString());
          sbFld.Append(')');
          Connection.ExecNonQuery(sbFld.ToString(), out long lastId, out int affected, pars);
          if(request.ExecAfter!=0)
            Program.ExecAfter[request.ExecAfter](Connection, request.Pars, request.ExecPar, SqlTranType.Insert, (uint)lastId);

          TSql.UserActInfo(request.ActInfo, (uint) lastId, out uint row, out string info);
          TSql.UserAct(Connection, request.UserId, request.UserType, request.ActForm, (byte)SqlTranType.Insert, row, info);
          return Ok(JSON.Serialize<long>(lastId));
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      private async Task<IHttpActionResult> UpdateRecordAsync()
        {
        try
          {
          RequestUpdateRecord request=await TWebUtil.RequestJson<RequestUpdateRecord>(Request);
          if(request.ExecBefore!=0)
            {
            int rslt=Program.ExecBefore[request.ExecBefore](Connection, request.Pars, SqlTranType.Update, request.Id);
            if(rslt!=0)
              return Ok(JSON.Serialize<int>(rslt));
            }

          if(request.UniqIndex!=-1)
            {
            int u=request.UniqIndex;
            do
              {
              int i=u%10;
              u/=10;
              int paramType=request.Pars[i].Type;
              string paramValue=request.Pars[i].Value;

              if(!TWebUtil.ParamEmpty[paramType](paramValue) && 
                  Connection.ExecScalar(
                  $"select 1 from {SafeIdent(request.TableName)} where {SafeIdent(request.Pars[i].Name)}={request.UniqCond}",
                  TConnection.Parameter("@value", TWebUtil.SqlDataTypes[paramType], TWebUtil.ParamValue[paramType](paramValue)),
                  TConnection.Parameter("Id", MySqlDbType.UInt32, request.Id))!=null
                  ) return new InfoResult($"There is already a {TString.Proper(request.Pars[i].Name, true)}={paramValue}");

              }while(u!=0);
            }

          int par=request.ExecPar==-1 ? request.Pars.Length : request.ExecPar;
          TWebUtil.UpdateSql(request.Pars, 0, par, 0, out MySqlParameter[] pars, out StringBuilder sb);
          sb.Insert(0, " set ");
          sb.Insert(0, SafeIdent(request.TableName));
          sb.Insert(0, "update ");
          sb.Append(" where ");
          if(request.Field==null)
            request.Field="Id";
          sb.Append(SafeIdent(request.Field));
          sb.Append("=");
          sb.Append(request.Id);
          if(request.Cond!=null)
            sb.Append(request.Cond);
          Connection.ExecNonQuery(sb.ToString(), out long lastId, out int affected, pars);
          
          if(request.ExecAfter!=0)
            Program.ExecAfter[request.ExecAfter](Connection, request.Pars, request.ExecPar, SqlTranType.Update, request.Id);

          if(request.TableIndex!=-1)
            TLookup.DeleteRow((TableIndex)request.TableIndex, request.Id);

          TSql.UserActInfo(request.ActInfo, request.Id, out uint row, out string info);
          TSql.UserAct(Connection, request.UserId, request.UserType, request.ActForm, (byte)SqlTranType.Update, row, info);

          return Ok(JSON.Serialize<int>(affected));
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      private async Task<IHttpActionResult> UpdateFieldAsync()
        {
        try
          {
          RequestUpdateField request=await TWebUtil.RequestJson<RequestUpdateField>(Request);
          int paramType=request.Par.Type;
          Connection.ExecNonQuery(
            "update "+SafeIdent(request.TableName)+" set "+SafeIdent(request.Par.Name)+"=@value where Id="+request.Id.ToString(),
            TConnection.Parameter("@value",  TWebUtil.SqlDataTypes[paramType],  TWebUtil.ParamValue[paramType](request.Par.Value))
            );
          if(request.ExecAfter!=0)
            Program.ExecAfter[request.ExecAfter](Connection, new RequestParam[] {request.Par}, -1, SqlTranType.UpdateFields, request.Id);

          if(request.TableIndex!=-1)
            TLookup.DeleteRow((TableIndex)request.TableIndex, request.Id);
          
          return Ok<object>(null);
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      private async Task<IHttpActionResult> UpdateFieldsAsync()
        {
        try
          {
          RequestUpdateFields request=await TWebUtil.RequestJson<RequestUpdateFields>(Request);
          TWebUtil.UpdateSql(request.Pars, 0, request.Pars.Length, 0, out MySqlParameter[] pars, out StringBuilder sb);
          TWebUtil.UpdateSql(request.TableName, sb, " where Id="+request.Id.ToString());
          Connection.ExecNonQuery(sb.ToString(),pars);
          if(request.ExecAfter!=0)
            Program.ExecAfter[request.ExecAfter](Connection, request.Pars, -1, SqlTranType.UpdateFields, request.Id);

          if(request.TableIndex!=-1)
            TLookup.DeleteRow((TableIndex)request.TableIndex, request.Id);

          return Ok<object>(null);
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      private async Task<IHttpActionResult> DeleteRecordAsync()
        {
        try
          {
          RequestDeleteRecord request=await TWebUtil.RequestJson<RequestDeleteRecord>(Request);
          if(request.ExecBefore!=0)
            {
            int rslt=Program.ExecBefore[request.ExecBefore](Connection, request.ExecPars, SqlTranType.Delete, request.Id);
            if(rslt!=0)
              return Ok(JSON.Serialize<int>(rslt));
            }

          if(request.TranTables.Length>0)
            {
            MySqlParameter target=TConnection.Parameter("@tran_id",  MySqlDbType.UInt32,  request.Id);

            foreach(string s in request.TranTables.Split(','))
              {
              string[] ss=s.Split('.');
              string field=ss.Length==1 ? request.TableName : ss[1];
              if(Connection.ExecScalar($"select 1 from {SafeIdent(ss[0])} where {SafeIdent(field)}=@tran_id{request.TranCond} limit 1",target)!=null)
                return Ok(JSON.Serialize<string>($"This transaction is already in {ss[0]}"));
              }
            }

          Connection.ExecNonQuery("delete from "+SafeIdent(request.TableName)+" where Id="+request.Id.ToString()+request.Cond, out long lastId, out int affected);
          if(request.ExecAfter!=0)
            Program.ExecAfter[request.ExecAfter](Connection, request.ExecPars, 0, SqlTranType.Delete, request.Id);

          if(request.TableIndex!=-1)
            TLookup.DeleteRow((TableIndex)request.TableIndex, request.Id);

          TSql.UserActInfo(request.ActInfo, request.Id, out uint row, out string info);
          TSql.UserAct(Connection, request.UserId, request.UserType, request.ActForm, (byte)SqlTranType.Delete, row, info);
          return Ok(JSON.Serialize<int>(affected));
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }


      private async Task<IHttpActionResult> NewTranIdAsync()
        {
        try
          {
          RequestNewTranId request=await TWebUtil.RequestJson<RequestNewTranId>(Request);
          
          MySqlParameter
            tranNo=TConnection.Parameter("@tran_no",  MySqlDbType.UInt32,  request.TranNo),
            stationId=TConnection.Parameter("@station_id",  MySqlDbType.UInt16,  request.StationId),
            user=TConnection.Parameter("@account_no",  MySqlDbType.UInt16,  request.User);
            
          uint lastId=TUtil.LockStr.UpgradeableReadLock<uint>(
            "TRAN_OPENING_AR"+request.DocType.ToString().PadLeft(2, '0')+request.StationId.ToString().PadLeft(5, '0'),
            delegate(TLock lck)
              {
              bool stFldEmpty=request.StationField.Length==0;
              string stFld=stFldEmpty ? string.Empty : $" and {SafeIdent(request.StationField)}=@station_id";
              if(Connection.ExecScalar($"select 1 from {SafeIdent(request.TranTable)} where account_no=@account_no and tran_no=@tran_no{stFld}", stationId, tranNo, user)!=null)
                return 0;

              using(lck.WriteLock())
                {
                string stationCond=stFldEmpty ? string.Empty : $", "+SafeIdent(request.StationField);
                string stationValue=stFldEmpty ? string.Empty : $", @station_id";
                Connection.ExecNonQuery($"insert into {SafeIdent(request.TranTable)} (account_no, tran_no{stationCond}) values(@account_no, @tran_no{stationValue})" , out long newId, out int affected, 
                  stationId, tranNo, user);
                return (uint)newId;
                }
              }
            );
          
          if(lastId==0)
            return new InfoResult(string.Format("Tran No is duplicated {0:0000 0000}", request.TranNo));
          else
            return TWebUtil.OkJson<uint>(lastId);
          }
        catch(Exception ex)
          {
          return new ErrorResult(ex);
          }
        }

      }
    }
