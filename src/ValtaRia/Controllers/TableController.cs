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
using ValtaRia;
using static ValtaRia.Lookup;
using System.Configuration;
using ExcelDataReader;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;
using Flurl;
using Flurl.Http;
using System.Security.AccessControl;
using MySqlConnector;

namespace ValtaRia.Controllers {
public partial class TableController : ApiController { 

   /// <summary>
   /// Every action in this controller has one shape: it delegates to a handler and turns any
   /// exception into an ErrorResult, so a failure reaches the client as that result instead of Web
   /// API's default error response. New routes should keep the try/catch.
   /// </summary>
   [HttpGet][Route("companynl")] //* client use.
   public async Task<IHttpActionResult> CompanyNoLogo() {
      try {
         return await BranchConfigGet();
      } catch (Exception ex) {
         return new ErrorResult(ex);
      }   
   }

    [HttpGet][Route("company")] //* for use without password.
    public async Task<IHttpActionResult> Company() {
	 try {
      return await BranchConfigExGet();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
   }
   [HttpPost][Route("login")] //* for api login without token
   public async Task<IHttpActionResult> Login() {
   try{
    // The request body is read and parsed inside the try, so a malformed JSON body also ends as an
    // ErrorResult. Only the body read is awaited; Program.Login itself runs synchronously.
    return Program.Login(await TWebUtil.RequestJson<RequestLoginData>(Request));
   }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    
    } // end of login

    [HttpPost][Route("cachedeleterow")]
    public async Task<IHttpActionResult> CacheDeleteRow() {
    try{
	  return await RequestDeleteRow();
    }  
    catch (Exception x) {
       return new ErrorResult(x);
    }
    } 
    [HttpPost][Route("cachedeletecode")]
    public async Task<IHttpActionResult> CacheDeleteCode() {
    try{
        return await RequestDeleteCode();
    }
    catch (Exception x) {
       return new ErrorResult(x);
    }
    }
    [HttpPost][Route("cachedeletesetup")]
    public async Task<IHttpActionResult> CacheDeleteSetup() {
    try{
        return await RequestDeleteSetup();
    }
    catch (Exception x) {
       return new ErrorResult(x);
    }
    }
    
    [HttpPost][Route("dbbackupurl")]
    public async Task<IHttpActionResult> DatabaseBackupUrl() {
    try{
        return await RequestDatabaseBackup();
    }  
    catch (Exception x) {
        return new ErrorResult(x);
    }
    } 
    [HttpPost][Route("searchid")]
    public async Task<IHttpActionResult> SearchId() {
    try{
	  return await SearchIdAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchid.sc
    [HttpPost][Route("searchcode")]
    public async Task<IHttpActionResult> SearchCode() { 
    try{
	  return await SearchCodeAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchcode.sc
    [HttpPost][Route("searchnext")]
    public async Task<IHttpActionResult> SearchNext() { 
    try {
      return await SearchNextAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // searchnext.sc
    [HttpPost][Route("searchlike")] // for like name search in client app
    public async Task<IHttpActionResult> SearchLike() {
    try {
      return await SearchLikeAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [HttpPost][Route("idfieldarr")] // array for autocomplete
    public async Task<IHttpActionResult> IdFieldArr() {
    try{
	  return await IdFieldArrAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // idfieldarr

    /// <summary>
    /// Only actions marked with BasicAuthenticationFilter run that filter. The routes above this
    /// one, including the query, search, cache and backup routes, are served without it.
    /// </summary>
    [BasicAuthenticationFilter][HttpPost][Route("changepassword")]
    public async Task<IHttpActionResult> ChangePassword() {
	try {
        return await ChangePasswordAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("initpassword")]
     public async Task<IHttpActionResult> InitPassword() { // called with userid
    try {
        return await InitPasswordAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("resettechsup")]
    public async Task<IHttpActionResult> ResetTechSup() {
    try {
        return await ResetTechSupAsync();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    }
    [BasicAuthenticationFilter][HttpPost][Route("newrecord")]
    public async Task<IHttpActionResult> NewRecord() {
    try {
            return await InsertRecordAsync();
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
	
    [BasicAuthenticationFilter][HttpPost][Route("updaterecord")]
    public async Task<IHttpActionResult> UpdateRecord() {
    try {
            return await UpdateRecordAsync();
        }
        catch(Exception x) {
             return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("updatefield")]
    public async Task<IHttpActionResult> UpdateField() {
    try {
            return await UpdateFieldAsync();
        }
        catch(Exception x) {
             return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("updatefields")]
    public async Task<IHttpActionResult> UpdateFields() {
    try {
            return await UpdateFieldsAsync();
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("deleterecord")]
    public async Task<IHttpActionResult> DeleteRecord() {
    try {
            return await DeleteRecordAsync();
        }
        catch(Exception x) {
			return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("newtranid")]
    public async Task<IHttpActionResult> NewTranId() {
    try {
            return await NewTranIdAsync();
        }
        catch(Exception x) {
            return new ErrorResult(x);
        }
    }
    
    [BasicAuthenticationFilter][HttpPost][Route("newtranno")]
    public async Task<IHttpActionResult> NewTranNo() {
    try {
        return await PostNewTranNo();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
     
    } // newtranno

    [BasicAuthenticationFilter][HttpPost][Route("trandeleteitems")]
    public async Task<IHttpActionResult> TranDeleteItems() {
    try{
        return await PostDeleteItems();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    }

    /// <summary>
    /// Sits among the filtered transaction routes but carries no BasicAuthenticationFilter itself,
    /// unlike newtranno and trandeleteitems.
    /// </summary>
    [HttpPost][Route("tranexist")]
    public async Task<IHttpActionResult> TranExist() {
    try {
        return await PostTranExist();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    }

    [BasicAuthenticationFilter][HttpPost][Route("mergetoid")]
    public async Task<IHttpActionResult> MergeToId() {
    try{
        return await PostMergeToId();
    }
    catch (Exception x) {
      return new ErrorResult(x);
    }
    } // end of merge


	[HttpPost][Route("query")]
	public async Task<IHttpActionResult> Query() {
	try {
		return await PostQuery();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}

	[HttpPost][Route("queryprogress")]
	public async Task<IHttpActionResult> QueryProgress() {
	try {
		return await PostQueryProgress();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}



    [HttpPost][Route("sqlqueryprogress")] // returns progress messages of sql query.
    public async Task<IHttpActionResult> SqlQueryProgress() {
    try {
        return await PostSqlQueryProgress();
    } 
    catch (Exception x) {
        return new ErrorResult(x);
    }
    }
    [HttpPost][Route("queries")]
	public async Task<IHttpActionResult> Queries() {
	try {
        return await PostQueryMulti();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}
    
	[HttpPost][Route("sqlqueries")] //* like queries(), also support ? parameter passing
	public async Task<IHttpActionResult> SqlQueries() {
	try {
        return await Action();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}
    [HttpPost][Route("queryrow")]
	public async Task<IHttpActionResult> QueryRow() {
	try {
       return await Q1();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}
	[HttpPost][Route("sqlqueryrow")] //* like query row, also support ? parameter passing
	public async Task<IHttpActionResult> SqlQueryRow() {
	try {
        return await Q();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}
	[HttpPost][Route("querycol")]
	public async Task<IHttpActionResult> QueryCol() {
	try {
         return await Q0();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}
	[HttpPost][Route("queryscalar")]
	public async Task<IHttpActionResult> QueryScalar() {
	try {
         return await V();
	} 
    catch (Exception x) {
       return new ErrorResult(x);
	}
	}
    
    [HttpPost][Route("sqlquery")]
    public async Task<IHttpActionResult> SqlQuery() {
    try{
         return await QS();
    }
    catch(Exception x) { 
		 return new ErrorResult(x);
    }
    }
    
    [HttpPost][Route("idfromfld")] //* lookup field, return Row
    public async Task<IHttpActionResult> IdFromField() {
    try {
        return await Sqif();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* lookup field, return Row
    
    [HttpPost][Route("idfromcond")] //* compound field, return a list of Row
    public async Task<IHttpActionResult> IdFromCond() {
    try {
        return await Sqic();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* compound field, return a list of Row

    [HttpPost][Route("fldfromid")] //* for sales and purchase return 
    public async Task<IHttpActionResult> FieldFromId() {
    try {
        return await Sqffi();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* lookup field, return Row

    
    [HttpPost][Route("fldsfromid")] //* multiple values
    public async Task<IHttpActionResult> FieldsFromId() {
    try {
        return await Sqffsi();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }
    } //* multiple value	


    [HttpPost][Route("checkexist")]
    public async Task<IHttpActionResult> CheckExist() {
    try{
        return await Sqice();
    }
    catch(Exception x) {
        return new ErrorResult(x);
    }

    }

	[BasicAuthenticationFilter][HttpPost][Route("idname")] //* Write back device name in web
	public async Task<IHttpActionResult> IdName() {
	try {
        return await IdNameAsync();
	} 
    catch (Exception x) {
        return new ErrorResult(x);
	}
	}


    [BasicAuthenticationFilter][HttpPost][Route("nonquery")]
    public async Task<IHttpActionResult> NonQuery() {
    try{
        return await NonQueryAsync();
    }
    catch (Exception x) {
       return new ErrorResult(x);
    }
    }

  [BasicAuthenticationFilter][HttpPost][Route("uploadfile")]
        public async Task<IHttpActionResult> UploadFile() {
            try {
                return await DoUploadData();
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        
        [HttpPost][Route("uploadresult")]
        public async Task<IHttpActionResult> uploadResult() {
        try {            
            return await UploadStatus();
        } catch (Exception x) {
            return new ErrorResult(x);
        }
        }
        
        [HttpPost][Route("retrievefile")]
        public async Task<IHttpActionResult> RetrieveFile() {
            try {
                return await RetrieveFileAsync();
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }

        [HttpPost][Route("downloadfile")]
        public async Task<IHttpActionResult> DownloadFile() {
            try {
                return await RetrieveImage();
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        [HttpPost][Route("downloadtemp")]
        public async Task<IHttpActionResult> DownloadTemp() {
            try {
                return await PhotoLoad();
            } catch (Exception x) {
                return new ErrorResult(x);
            }
        }
        [HttpGet][Route("version")]
        public IHttpActionResult Version() {
        try {
            // Plain concatenation with no separator added here: the app version, the letter
            // version read from the setup row keyed 1, resource string 120470, then the custom
            // version. Any spacing between the parts has to come from the parts themselves.
            return Ok(ValtaRia.TApp.Version + TLookup.GetStringX(Table_Setup, Field_LetterVersion, 1) + ResourceStrings.LookupString(120470) + TWebUtil.CustomVersion);
        }
        catch (Exception x){
          return new ErrorResult(x);
        }        
    } //*  
	[HttpPost][Route("setletterversion")]
	public async Task<IHttpActionResult> SetLetterVersion() { // set Setup.LetterVersion by the number in DaybookManager.Remark
	try{
	    // Passed to every call but never read afterwards, so the action returns an empty Ok
	    // whatever the statements produce.
	    string result = "";
        // These two statements run first and in this order, each finishing before the next starts,
        // because the UPDATE below reads Remark after them. No transaction is opened here, so if a
        // later statement throws, the earlier ones stay applied and the caller gets an
        // ErrorResult.
        await TWebLib.XNonQueryAsync(DaybookManager.SetversToCounter_t1, result, null);
        await TWebLib.XNonQueryAsync(DaybookManager.SetversToCounter_t2, result, null);
        // Copies Remark into LetterVersion on the SETUP row with Id 1 only, with trailing spaces
        // removed; if no row has Id 1, nothing is updated.
        string sqlUpdate = "UPDATE SETUP SET LetterVersion=RTRIM(Remark) WHERE Id=1";
        await TWebLib.XNonQueryAsync(sqlUpdate, result, null);
		return Ok(); 
	} catch (Exception x) {
		return new ErrorResult(x);
	}
    }
	[HttpGet][Route("date")]
	public IHttpActionResult Date() {
        try {
            // Uses the server's local clock, not UTC, so the value follows the server's time zone.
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
            // Same local-clock basis as the date route.
            int retint = TConvert.ToDateMin(DateTime.Now);
            return Ok(retint);
        }
        catch (Exception x) {
            return new ErrorResult(x);
        }
   }
}

} // end of name space
