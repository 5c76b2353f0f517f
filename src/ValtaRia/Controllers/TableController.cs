using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Formatting;
using System.Web;
using Jil;
using System.Data.SqlClient;
using TWebApi;
using TLib;
using ValtaRia;
using static Lookup;
using ValtaRia.Models;
using System.Configuration;
using ExcelDataReader;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using Flurl;
using Flurl.Http;
using jalsanix.Fx;
using System.Security.AccessControl;
using MySqlConnector;
using ValtaRia.NewModels;
using ValtaRia.DataModels;
using TWebLib;

namespace ValtaRia.Controllers {
public partial class TableController : ApiController { 

   [HttpGet][Route("companynl")] //* client use.
   public async Task<IHttpActionResult> CompanyNoLogo() {
      try {
         List<string> list = new();
         string fno = "";
         MySqlConnection cnn0 = null;
         try {
            cnn0 = await TDbMySql.GetConnection(0); 
            fno = TLookup.GetString(Table_Setup, Field_CompLogo, 1);
            if (fno.NotEmpty()) list.Add(ValtaRia.TLogo.Read(cnn0, fno).ConvertToBase64());
            list.Add(ConfigurationManager.AppSettings[ResourceStrings.LookupString(16145)]);
            list.Add(await TInvoice.InvTempList(cnn0));
            list.Add(await TBank.ChequeTempList(cnn0));
         } catch {              
            return this.Ok(list); // so client can continue using
         } finally {
            if (cnn0 is not null && cnn0.State is ConnectionState.Open) await cnn0.CloseAsync();
         }
         return Ok(list);
      } catch (Exception ex) {
         return new ErrorResult(ex);
      }   
   }

    [HttpGet][Route("company")] //* for use without password.
    public async Task<IHttpActionResult> Company() {
	 try {
      string s, fno;
      List<string> list = new();
      MySqlConnection cnn0 = null;
      try {
        cnn0 = await TDbMySql.GetConnection(0);
      
        fno =  TLookup.GetString(Table_Setup,Field_CompLogo,1);
        if (fno.NotEmpty()) 
           list.Add(ValtaRia.TLogo.Read(cnn0, fno).ConvertToBase64());
      
        s = await MySqlHelper.ExecuteScalarAsync(cnn0, ResourceStrings.LookupString(16146).Fmt(Lookup.Field_CompName));
        list.Add(s);
        if (s.NotEmpty()) {
            s = await MySqlHelper.ExecuteScalarAsync(cnn0, ResourceStrings.LookupString(16147).Fmt(Lookup.Field_CompAddr1, s.S()));
            list.Add(s);
        }
        s = await MySqlHelper.ExecuteScalarAsync(cnn0, ResourceStrings.LookupString(16148).Fmt(Field_SoftName)); 
        list.Add(s);  
        list.Add(ConfigurationManager.AppSettings[ResourceStrings.LookupString(16149)]);
        list.Add(await TInvoice.InvTempList(cnn0));
        list.Add(await TBank.ChequeTempList(cnn0));
	  } catch (Exception ex) {
		  string msg = Gcs.IsLocalhost ? TObject.DefaultExceptionStr + ex.Msg() : TObject.DefaultExceptionStr;
          return new ErrorResult(msg); // so client can continue using   
	  } finally {
          if (cnn0 is not null && cnn0.State is ConnectionState.Open) await cnn0.CloseAsync();
      }
      return Ok(list);
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
   }
   [HttpPost][Route("login")] //* for api login without token
   public async Task<IHttpActionResult> Login() {
   try{
    string slogin;
    if (XNUsr.IsEmpty()) 
       slogin = await ReadJsonStr();
    else 
       slogin = XNUsr; // in web.config
    XDict newPara = TWebUtil.LoginParaX(slogin); 
    var uinfX = await TWebLib.XParseUserQueryStringAsync(this.Request, "","", existOnly: false, setName:false, newPara);
    if (uinfX is null || uinfX.RoleId is 0) 
       return new ErrorResult(new BadLogin(newPara[Para_Table])); // BadLogin for client to check and reload web.
    if (uinfX.RecStatus != (short)TRecStatus.Active) 
       return new ErrorResult(new InvalidUser(uinfX.UAlias));
    System.Collections.ArrayList list = [];

    list.Add(uinfX.Token); //#0
    list.Add(uinfX.RoleId); //#1
    list.Add(uinfX.GroupId); //#2
 
    XDataSet ds = await TWebLib.XQueryDataSetAsync("", ResourceStrings.LookupString(16150));
    list.Add(ds.ToRows()); // #3          
 
    ds = await TWebLib.XQueryDataSetAsync("", ResourceStrings.LookupString(16151));
    list.Add(ds.ToRows()); // #4

    ds = await TWebLib.XQueryDataSetAsync("", ResourceStrings.LookupString(16152));
    list.Add(ds.ToRows()); // #5
 
    ds = await TWebLib.XQueryDataSetAsync("", ResourceStrings.LookupString(16153), Info_RepDecimals, Cst_YN, Field_KeyRem, Cst_StockUnit, Field_SetupRem, Field_SysAlert);
    list.Add(ds.ToRows()); // #6

    ds = (await TWebLib.XQueryDataSetAsync(Table_ItemType)).Tables.FirstOrDefault();  // return ItemType entries  
    list.Add(DataSetToTables.ToJson(ds));  // #7

    list.Add(ValtaRia.TApp.Version + TLookup.GetStringX(Table_Setup, Field_LetterVersion, 1) + TWebUtil.CustomVersion); // #8, version check

    var stmt =  Table_User.Stmt().AddSelect(Field_Name, Field_LastName, Field_PhoneNo, Field_Address, Field_Image).AddWhere(Cst_LoginId+":rsid:").Add(STop_1);
    string[] pageFieldNames = [Field_Name, Field_LastName, Field_PhoneNo, Field_Address, Field_Image];
    int rsid;
    try{
      TDecFld.Assert(uinfX.Rsid, Table_User);
      rsid = (int)uinfX.Rsid;
    }
    catch {
         return new ErrorResult(new BadLogin(newPara[Para_Table])); // BadLogin
    }
    var usrX = await TDbMySqlHelper.QueryFlatX(stmt, dbparsx: new(ResourceStrings.LookupString(16154), rsid));

    list.Add(ResourceStrings.LookupString(16155));
    for(int k=0; k<5; k++){
        if (usrX!=null) 
            list.Add(usrX[pageFieldNames[k]]);
        else 
            list.Add(String.Empty);
    } 
    list.Add(Field_Image);
    return Ok(list); 
   }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    
    } // end of login

    [HttpPost][Route("cachedeleterow")]
    public async Task<IHttpActionResult> CacheDeleteRow() {
    try{
	  string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson); 
      await TWebLib.XUpdateAsync(TUpdate.CacheDeleteRow, "", "", rowpara);
      return Ok();
    }  
    catch (Exception x) {
       return new ErrorResult(x);
    }
    } 
    [HttpPost][Route("cachedeletecode")]
    public async Task<IHttpActionResult> CacheDeleteCode() {
    try{
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        await TWebLib.XUpdateAsync(TUpdate.CacheDeleteCode, "", "", rowpara);
        return Ok();
    }
    catch (Exception x) {
       return new ErrorResult(x);
    }
    }
    [HttpPost][Route("cachedeletesetup")]
    public async Task<IHttpActionResult> CacheDeleteSetup() {
    try{
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
      	await TWebLib.XUpdateAsync(TUpdate.CacheDeleteSetup, "", "", rowpara);
        return Ok();
    }
    catch (Exception x) {
       return new ErrorResult(x);
    }
    }
    
    [HttpPost][Route("dbbackupurl")]
    public async Task<IHttpActionResult> DatabaseBackupUrl() {
    try{
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        await TWebLib.XUpdateAsync(TUpdate.DatabaseBackupUrl, "", "", rowpara);
        return Ok();
    }  
    catch (Exception x) {
        return new ErrorResult(x);
    }
    } 
    [HttpPost][Route("searchid")]
    public async Task<IHttpActionResult> SearchId() {
    try{
	  string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson); 
      string sret = await TWebLib.XPageValueAsync(Stmt.SearchId, "", "", rowpara);
      return Ok(sret);
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchid.sc
    [HttpPost][Route("searchcode")]
    public async Task<IHttpActionResult> SearchCode() { 
    try{
	  string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson); 
      string sret = await TWebLib.XPageValueAsync(Stmt.SearchCode, "", "", rowpara);
      return Ok(sret);
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchcode.sc
    [HttpPost][Route("searchnext")]
    public async Task<IHttpActionResult> SearchNext() { 
    try {
      string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson);
      string sret = await TWebLib.XPageValueAsync(Stmt.SearchNext, "" ,"", rowpara);
      return Ok(sret);
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchnext.sc
    [HttpPost][Route("searchlike")] // for like name search in client app
    public async Task<IHttpActionResult> SearchLike() {
    try {
      string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson);    
      XDataSet ds = await TWebLib.XQueryDataSetAsync("", SLookup_SearchLike, rowpara, Stmt_CId_SL, Stmt_UrlCode_SL);
      string sret = DataSetToTables.ToJson(ds); 
      return Ok(sret);
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [HttpPost][Route("idfieldarr")] // array for autocomplete
    public async Task<IHttpActionResult> IdFieldArr() {
    try{
	  string sjson = await ReadJsonStr();
      XDict rowpara = JS.Parse(sjson); 
      XDataSet ds = await TWebLib.XQueryDataSetAsync("", Stmt.IdFieldArr, rowpara);
      return Ok(DataSetToTables.ToJson(ds));
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // idfieldarr

    [BasicAuthenticationFilter][HttpPost][Route("changepassword")]
    public async Task<IHttpActionResult> ChangePassword() {
	try {
        string sjson = await ReadJsonStr();
        XDict para = JS.Parse(sjson);
        int uid = Uid;
        await TWebLib.XProcessAsync(Proc.ChangePassword, uid, "", para);
        return Ok();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("initpassword")]
     public async Task<IHttpActionResult> InitPassword() { // called with userid
    try {
        string sjson = await ReadJsonStr();
        XDict para = JS.Parse(sjson);
        await TWebLib.XProcessAsync(Proc.InitPassword, Uid, "", para);
        return Ok();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("resettechsup")]
    public async Task<IHttpActionResult> ResetTechSup() {
    try {
        string sjson = await ReadJsonStr();
        XDict para = JS.Parse(sjson);
        await TWebLib.XProcessAsync(Proc.ResetTechSup, 0, "", para);
        return Ok();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("newrecord")]
    public async Task<IHttpActionResult> NewRecord() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            JsRecord recX = new JsRecord();
            recX.read(rec);
            int retid = await TWebLib.XProcessAsync(Proc.NewRecord, Uid, "", rec);
            return Ok(retid);
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
	
    [BasicAuthenticationFilter][HttpPost][Route("updaterecord")]
    public async Task<IHttpActionResult> UpdateRecord() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            await TWebLib.XProcessAsync(Proc.UpdateRecord, Uid, "", rec);
            return Ok();
        }
        catch(Exception x) {
             return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("updatefield")]
    public async Task<IHttpActionResult> UpdateField() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            await TWebLib.XProcessAsync(Proc.UpdateField, Uid, "", rec);
            return Ok();
        }
        catch(Exception x) {
             return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("updatefields")]
    public async Task<IHttpActionResult> UpdateFields() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            await TWebLib.XProcessAsync(Proc.UpdateFields, Uid, "", rec);
            return Ok();
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("deleterecord")]
    public async Task<IHttpActionResult> DeleteRecord() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            await TWebLib.XProcessAsync(Proc.DeleteRecord, Uid, "", rec);
			return Ok();
        }
        catch(Exception x) {
			return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("newtranid")]
    public async Task<IHttpActionResult> NewTranId() {
    try {
            string sjson = await ReadJsonStr();
            XDict rec = JS.Parse(sjson);
            int tid1 = await TWebLib.XProcessAsync(Proc.SaveTran, Uid, "", rec);
            return Ok(tid1); 
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("newtranno")]
    public async Task<IHttpActionResult> NewTranNo() {
    try {
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);
        await TWebLib.XCheckTranDate(rec, setMessage:false);

        string retstr = "";
        string reppath = TCreds.ReportPath;
        var(Filename, NameWoExt, FullPath, HostPath) = TPath.NameParts(reppath);
        var zipViewList = new List<string>();
        if (await TWebLib.XProcessAsync(Proc.Auth_Security_Reminder, Uid).ConfigureAwait(false)){
            _ = TWebLib.XValueAsync(Proc.Rep_SQL_CustomSQLClick, Uid);
            zipViewList.Add("OverDueNotPaid|OverDueNotPaid.zip|" + Filename + "|0");
        }
        if (TWebLib.XQueryResult(Stmt.SqlSecBackupRemind, Uid).NuRows > 0)
            zipViewList.Add("SecurityDataBackup|SecurityDataBackup.zip|" + Filename + "|1");

        if (zipViewList.Count > 0) {
            FileStream output = File.Create(FullPath);
            try {
                var cnt = zipViewList.Count;
                string[] zipPrepare = new string[cnt];

                for (int i=0; i<cnt; i++) {
                    zipPrepare[i] = zipViewList[i];
                }
                TWebLib.XSaveReportPageAsZipFolder(output, zipPrepare);				
            } catch (Exception) {
                return Conflict("unknown error");
            }
		    output.Close();
            if (File.Exists(FullPath)) {
                retstr = "1|1";
            } else {
                return Conflict("unknown error");
            }
        }
		
        if (!retstr.Any())
            retstr = "0|0"; // no message box popup
		
        int newno = 0;
        string ctable = TLookup.GetString(Table_TranType, Field_Table, TableNo);
 	    var nnos =  await TWebLib.XProcessAsync(Proc.NewTranNo, Uid, "", rec);
		if (nnos.NotEmpty()) {
			JsArray ja = new JsArray(nnos);
            newno = ja[0].ToInt();
			if (Info_DataSelectLock.IsIn(ctable) || (ctable is Table_CreditNote or Table_DebitNote or Table_Receipt))
			   retstr = ja[1] as string; //*pass back warning message with the returned result. 
        }
        return Ok(newno.ToString() + "|" + retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
     
    } // newtranno

    [BasicAuthenticationFilter][HttpPost][Route("trandeleteitems")]
    public async Task<IHttpActionResult> TranDeleteItems() {
    try{
        string sjson = await ReadJsonStr();
        XDict rpara = JS.Parse(sjson);
        await TWebLib.XProcessAsync(Proc.TranDeleteItems, Uid, "", rpara);
        return Ok();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    }

    [HttpPost][Route("tranexist")]
    public async Task<IHttpActionResult> TranExist() {
    try {
        string sjson = await ReadJsonStr().ConfigureAwait(false);
        XDict rpara = JS.Parse(sjson);
        string retstr = await TWebLib.XPageValueAsync(Stmt.TranExist, "", "", rpara);
        return Ok(retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    }

    [BasicAuthenticationFilter][HttpPost][Route("mergetoid")]
    public async Task<IHttpActionResult> MergeToId() {
    try{
        string sjson = await ReadJsonStr();
        XDict rpara = JS.Parse(sjson); 
        await TWebLib.XProcessAsync(Proc.MergeToId, Uid, "", rpara);            
        return Ok();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // end of merge


	[HttpPost][Route("query")]
	public async Task<IHttpActionResult> Query() {
	try {
		string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);
        string retstr = await TWebLib.XPageValueAsync("", "", "", rec);
		return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}

	[HttpPost][Route("queryprogress")]
	public async Task<IHttpActionResult> QueryProgress() {
	try {
		string sjson = await ReadJsonStr(ResourceStrings.LookupString(120500));
		XDict rec = JS.Parse(sjson);
        string pid = rec[ResourceStrings.LookupString(41957)];
        JsArray jap = new(ResourceStrings.LookupString(120266), pid);
        Action<JsArray> callback = ProgressCallbackMethod;
		string retstr = await TWebLib.XPageValueAsync("", "", "", rec, callback, jap, progFreq:60);
		return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}



    [HttpPost][Route("sqlqueryprogress")] // returns progress messages of sql query.
    public async Task<IHttpActionResult> SqlQueryProgress() {
    try {
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);	
        string pid = rec[ResourceStrings.LookupString(41957)];
        JsArray jap = new(Lookup.Stmt_TToken, pid);
        var setprog = new Action<JsArray>(v => {
                       try {
                           InternalSetValue(v[0] as string);   
                       } catch (Exception x) {
                            _ = TWebLib.XAppLogAsync("stmturlcode callback error ", x);
                       }
                    });
        string retstr = await TWebLib.XPageValueAsync("", "", "", rec, setprog, jap, progFreq:60);
        return Ok(retstr);	
    } 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
    }
    }
    [HttpPost][Route("queries")]
	public async Task<IHttpActionResult> Queries() {
	try {
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson); 	
		
        XmlDataSet xdss = await TWebLib.XQueryXmlDataSetAsync("", rec);   
        string retval = null;
        if (xdss.ExistTables) {
            XmlTable xtb = xdss.Tables[0];
            if (xtb.ExistRows) {
                XmlRow xrb = xtb.Rows[0];
				if (xrb.ExistFields) {
				   if (rec.HasName(Para_LookupXml)) 
				      rec[Para_LookupXml] = xdss.XDoc();
				   else 
				      rec.Add(Para_LookupXml, xdss.XDoc());
				   retval = TWebLib.XValueAsync(xrb.Field, "", "", rec).ResultStr();
				}
            }
        }
        return Ok(retval);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}
    
	[HttpPost][Route("sqlqueries")] //* like queries(), also support ? parameter passing
	public async Task<IHttpActionResult> SqlQueries() {
	try {
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);
        SqlCommand cmd = await TWebLib.XSqlCommandAsync(rec);
        XmlDataSet xdss = await TWebLib.XQueryXmlDataSetAsync(rec.XValue(Para_Where), cmd);
        
		string retval = null;
        if (xdss.ExistTables) {
            XmlTable xtb = xdss.Tables[0];
            if (xtb.ExistRows) {
                XmlRow xrb = xtb.Rows[0];
				if (xrb.ExistFields) {
				   if (rec.HasName(Para_LookupXml)) 
				      rec[Para_LookupXml] = xdss.XDoc();
				   else 
				      rec.Add(Para_LookupXml, xdss.XDoc());
                    
				    retval = TWebLib.XValueAsync(xrb.Field, "", "", rec).ResultStr();
				}
            }
        }
        return Ok(retval);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}
    [HttpPost][Route("queryrow")]
	public async Task<IHttpActionResult> QueryRow() {
	try {
       string sjson = await ReadJsonStr();
       XDict rec = JS.Parse(sjson);
       string retstr = await TWebLib.XPageRowAsync("", "", "", rec);
		return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}
	[HttpPost][Route("sqlqueryrow")] //* like query row, also support ? parameter passing
	public async Task<IHttpActionResult> SqlQueryRow() {
	try {
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);
        DbCommand cmd = await TWebLib.XDbCommandAsync(rec);
        string retstr = await TWebLib.ConSqlQueryRowAsync(rec, cmd);
		return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}
	[HttpPost][Route("querycol")]
	public async Task<IHttpActionResult> QueryCol() {
	try {
         string sjson = await ReadJsonStr();
         XDict rec = JS.Parse(sjson);
         string retstr = await TWebLib.XPageColAsync("", "", "", rec);
		return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}
	[HttpPost][Route("queryscalar")]
	public async Task<IHttpActionResult> QueryScalar() {
	try {
         string sjson = await ReadJsonStr();
         XDict rec = JS.Parse(sjson);
         string retstr = await TWebLib.XPageValueAsync("", "", "", rec);
		return Ok(retstr);	
	} 
    catch (Exception x) {
       string msg = TWebUtil.DefaultExceptionStr("") + x.Msg();
       return  Ok(msg);
	}
	}
    
    [HttpPost][Route("sqlquery")]
    public async Task<IHttpActionResult> SqlQuery() {
    try{
         string sjson = await ReadJsonStr(ResourceStrings.LookupString(16215));
	     XDict rec = JS.Parse(sjson);

		 SqlCommand cmd = await TWebLib.XSqlCommandAsync(rec);

         string retstr = await TWebLib.XPageValueAsync("", "", "", rec, null, null, 0, cmd);
         
         TJSDisplayDate.FormatAllDates(ref retstr);

		 return Ok(retstr);
    }
    catch(Exception x) { 
		 var queryException = TWebLib.ParseQueryExMessage(x);
         return this.Ok(queryException);
    }
    }
    
    [HttpPost][Route("idfromfld")] //* lookup field, return Row
    public async Task<IHttpActionResult> IdFromField() {
    try {
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        string retstr = await TWebLib.XPageValueAsync(Stmt.IdFromField, "", "", rowpara);
        return Ok(retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* lookup field, return Row
    
    [HttpPost][Route("idfromcond")] //* compound field, return a list of Row
    public async Task<IHttpActionResult> IdFromCond() {
    try {
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        XDataSet ds = await TWebLib.XQueryDataSetAsync("", Stmt.IdFromCond, rowpara);
        return Ok(DataSetToTables.ToJson(ds));
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* compound field, return a list of Row

    [HttpPost][Route("fldfromid")] //* for sales and purchase return 
    public async Task<IHttpActionResult> FieldFromId() {
    try {
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson);
        string retstr = await TWebLib.XPageValueAsync(Stmt.FieldFromId, "", "", rowpara);
        return Ok(retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* lookup field, return Row

    
    [HttpPost][Route("fldsfromid")] //* multiple values
    public async Task<IHttpActionResult> FieldsFromId() {
    try {
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        string retstr = await TWebLib.XPageValueAsync(Stmt.FieldsFromId, "", "", rowpara);
        return Ok(retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* multiple value	


    [HttpPost][Route("checkexist")]
    public async Task<IHttpActionResult> CheckExist() {
    try{
        string sjson = await ReadJsonStr();
        XDict rowpara = JS.Parse(sjson); 
        string retstr = await TWebLib.XPageValueAsync(Stmt.CheckExist, "", "", rowpara);
        return Ok(retstr);
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }

    }

	[BasicAuthenticationFilter][HttpPost][Route("idname")] //* Write back device name in web
	public async Task<IHttpActionResult> IdName() {
	try {
        string sjson = await ReadJsonStr(ResourceStrings.LookupString(120004));
        XDict rec = JS.Parse(sjson);
        
        string retstr = await TWebLib.XPageValueAsync(TStmt.Put(Stmt.IdName, 161_743), "", "", rec);
        return Ok(retstr);	
	} 
    catch (Exception x) {
        var queryException = TWebLib.ParseQueryExMessage(x);
        return this.Ok(queryException);
	}
	}


    [BasicAuthenticationFilter][HttpPost][Route("nonquery")]
    public async Task<IHttpActionResult> NonQuery() {
    try{
        string sjson = await ReadJsonStr();
        XDict rec = JS.Parse(sjson);
        string retstr = await TWebLib.XPageValueAsync("", "", "", rec);
        return Ok(retstr);
    }
    catch (Exception x) {
       var queryException = TWebLib.ParseQueryExMessage(x);
       return this.Ok(queryException);
    }
    }

  [BasicAuthenticationFilter][HttpPost][Route("uploadfile")]
        public async Task<IHttpActionResult> UploadFile() {
            try {
                XDict rowpara = await JWebFormData(); // returns XDict with 'ttablesetup', 'tfilename' and 'tsourcedir'
               await TWebLib.XNonQueryAsync($"{Stmt.UploadFile} select $result;#S ", $"{Stmt.UploadFile}", DataAccess.SetDpx(rowpara, Para.use_transact, 1)); 
               if (rowpara[Para.locresult] is "") 
                  return Ok("");
               return Ok(rowpara[Para.locresult]);
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        
        [HttpPost][Route("uploadresult")]
        public async Task<IHttpActionResult> uploadResult() {
        try {            
            XDict rowpara = await JWebFormData(); // returns XDict with 'ttablesetup', 'tfilename' and 'tsourcedir'
             await TWebLib.XProcessAsync(Proc.UploadResult, Uid, "", rowpara);
             return Ok(TWebLib.XValue(TXml.FileResult, Uid, "", rowpara));
        } catch (Exception x) {
            return new ErrorResult(x);
        }
        }
        
        [HttpPost][Route("retrievefile")]
        public async Task<IHttpActionResult> RetrieveFile() {
            try {
                XDict rowpara = await JWebFormData(); // returns XDict with 'ttablesetup', 'tfilename' and 'tsourcedir'
                byte[] loccontent = await TWebLib.XProcessByteAsync(Proc.RetrieveFile, Uid, "", rowpara);
                return Ok(loccontent);
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }

        [HttpPost][Route("downloadfile")]
        public async Task<IHttpActionResult> DownloadFile() {
            try {
                XDict rowpara = await JWebFormData(); // returns XDict with 'ttablesetup', 'tfilename' and 'tsourcedir'
                byte[] loccontent = await TWebLib.XProcessByteAsync(Proc.DownloadFile, Uid, "", rowpara);
                return Ok(loccontent);
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        [HttpPost][Route("downloadtemp")]
        public async Task<IHttpActionResult> DownloadTemp() {
            try {
                string result = "";
                XDict rowpara = XDict.Nou;
                SetSlot(rowpara, ResourceStrings.LookupString(45287));
                using var cnn3 = await TDbMySql.ConAsync();
                await TWebLib.XNonQueryAsync(cnn3, ResourceStrings.LookupString(45288), DataAccess.SetDpx(rowpara, Para.use_transact, 1));
                await TWebLib.XNonQueryAsync(cnn3, ResourceStrings.LookupString(45289), DataAccess.SetDpx(rowpara, Para.use_transact, 1));
                await TWebLib.XNonQueryAsync(cnn3, ResourceStrings.LookupString(45290), DataAccess.SetDpx(rowpara, Para.use_transact, 1));
                await TNoReturnAsync.XReturnMethodAsync(cnn3, Proc.DownloadTemp, result, Uid, "", rowpara, true);
                rowpara[ResourceStrings.LookupString(45207)] = ResourceStrings.LookupString(45208);
                await TWebLib.XNonQueryAsync(cnn3, ResourceStrings.LookupString(45207), rowpara);
                return Ok(ResourceStrings.LookupString(45291));
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        [HttpGet][Route("version")]
        public IHttpActionResult Version() {
        try {
            return Ok(ValtaRia.TApp.Version + TLookup.GetStringX(Table_Setup, Field_LetterVersion, 1) + ResourceStrings.LookupString(120470) + TWebUtil.CustomVersion);
        }
        catch (Exception x){
          return new ErrorResult(x);
        }        
    } //*  
	[HttpPost][Route("setletterversion")]
	public async Task<IHttpActionResult> SetLetterVersion() { // set Setup.LetterVersion by the number in DaybookManager.Remark
	try{
	    string result = "";
        await TWebLib.XNonQueryAsync(DaybookManager.SetversToCounter_t1, result, null);
        await TWebLib.XNonQueryAsync(DaybookManager.SetversToCounter_t2, result, null);
        string sqlUpdate = Table_Setup.Stmt().AddRTrim(Field_LetterVersion, Field_Remark).AddWhere(Cst_SetId1).ToString();
        await TWebLib.XNonQueryAsync(sqlUpdate, result, null);
		return Ok(); 
	} catch (Exception x) {
		return new ErrorResult(x);
	}
    }
	[HttpGet][Route("date")]
	public IHttpActionResult Date() {
        try {
            int retint = TConvert.ToDateInt(DateTime.Now);
            return Ok(retint);
        }
        catch (Exception x) {
            return new ErrorResult(x);
        }
    } //* 
	[HttpGet][Route("datemin")]
	public IHttpActionResult DateMin() {
	  try {
            int retint = TConvert.ToDateMin(DateTime.Now);
            return Ok(retint);
        }
        catch (Exception x) {
            return new ErrorResult(x);
        }
   }
}

} // end of name space
