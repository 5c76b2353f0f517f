using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using MySqlConnector;
using System.Net.Http;
using Flurl.Http;

namespace ValtaRia.Controllers {
  [RoutePrefix("seq/dp")]
  public class DragonPayController : ApiController {

    /// <summary>
    /// One static connection is shared by every request to this controller.
    /// </summary>
    private static readonly TConnection Conn = new TConnection();
    private static readonly object PostBackLock = new object();

    public struct DpPayOptionRec {
      public string Code;
      public string Name;
    }

    [Route("dpgetsetup")]
    [HttpPost]
    public async Task<IHttpActionResult> DpGetSetup() {
      try {
        await Task.CompletedTask;
        return TWebUtil.OkJson(new { Enable = Program.DpEnable, MerchantId = Program.DpMerchantId, SubDomain = Program.DpSubDomain, FeeComp = Program.DpFeeComp, FeeDstc = Program.DpFeeDstc });
      } catch(Exception exc) {
        return new ErrorResult(exc);
      }
    }

    [Route("dppostback")]
    [HttpPost]
    public async Task<IHttpActionResult> DpPostBack() {
      try {
        Dictionary<string, string> query = TWebUtil.ParseQueryParameters(await Request.Content.ReadAsStringAsync());
        uint txnId = uint.Parse(query[ResourceStrings.LookupString(56281)]);
        string refNo = query[ResourceStrings.LookupString(56275)];
        string status = query[ResourceStrings.LookupString(56269)];
        string message = WebUtility.UrlDecode(query[ResourceStrings.LookupString(56260)]);
        string digest = query[ResourceStrings.LookupString(56124)];
        // The decrypted pass-through value holds six comma-separated fields in a fixed order:
        // payment id, sub, period, level, dept, campus. The order must match the string built in
        // DpPayAmount. A missing or non-numeric field throws and ends in the catch block.
        string[] param1 = TSecurity.DecryptXar(Base64Encoder.UrlEncoding.FromBase(query[ResourceStrings.LookupString(56119)]), 64).Split(',');
        uint pymntId = uint.Parse(param1[0]);
        uint sub = uint.Parse(param1[1]);
        ushort period = ushort.Parse(param1[2]);
        byte level = byte.Parse(param1[3]);
        byte dept = byte.Parse(param1[4]);
        byte campus = byte.Parse(param1[5]);
        // The payment id inside the encrypted value must equal the txn id the gateway reports. On
        // a mismatch the request is rejected before anything is written.
        if(pymntId != txnId) {
          TFile.WriteLog(ResourceStrings.LookupString(56110) + txnId.ToString());
          return new BadResult(ResourceStrings.LookupString(56093));
        }
        // The digest is recomputed from txn id, reference number, status, message and the merchant
        // password. It is compared as an exact string, so any difference in the posted fields
        // rejects the postback.
        string expected = DragonPay.GetSHA1Digest(string.Format(ResourceStrings.LookupString(56079), txnId, refNo, status, message, Program.DpPassword));
        if(digest != expected) {
          TFile.WriteLog(ResourceStrings.LookupString(56187));
          return new BadResult(ResourceStrings.LookupString(56166));
        }
        MySqlParameter pymntParam = TConnection.Parameter(ResourceStrings.LookupString(56153), MySqlDbType.UInt32, txnId);
        MySqlParameter subParam = TConnection.Parameter(ResourceStrings.LookupString(56148), MySqlDbType.UInt32, sub);
        MySqlParameter periodParam = TConnection.Parameter(ResourceStrings.LookupString(56144), MySqlDbType.UInt16, period);
        MySqlParameter refNoParam = TConnection.Parameter(ResourceStrings.LookupString(56275), MySqlDbType.VarChar, refNo);
        MySqlParameter statusParam = TConnection.Parameter(ResourceStrings.LookupString(56269), MySqlDbType.UByte, 0);
        string updateSql = ResourceStrings.LookupString(56139);
        // Only the first character of the status is used. An empty status throws and ends in the
        // catch block.
        switch(status[0]) {
          case 'F':
            statusParam.Value = (byte)2;
            // On failure the message is expected to be a numeric error code. A non-numeric message
            // throws before any row is written.
            MySqlParameter errorParam = TConnection.Parameter(ResourceStrings.LookupString(57294), MySqlDbType.UByte, byte.Parse(message));
            Conn.ExecNonQuery(ResourceStrings.LookupString(57288), pymntParam, subParam, refNoParam, statusParam, errorParam);
            break;
          case 'P':
            statusParam.Value = (byte)3;
            Conn.ExecNonQuery(updateSql, pymntParam, subParam, refNoParam, statusParam);
            break;
          case 'S':
            // The static lock serializes check-then-mark for success postbacks within this
            // process. Because of it, two concurrent success notices for one payment cannot both
            // pass the processed check.
            lock(PostBackLock) {
              object processed = Conn.ExecScalar(ResourceStrings.LookupString(55939), pymntParam, subParam);
              // Null means no row matched this payment id and sub.
              if(processed == null) {
                TFile.WriteLog(ResourceStrings.LookupString(56015));
                return new BadResult(ResourceStrings.LookupString(55860));
              }
              // 1 is the value written just below for a success. A repeated success postback is
              // therefore rejected, and the distribution is not booked twice.
              if(Convert.ToByte(processed) == 1) {
                TFile.WriteLog(ResourceStrings.LookupString(55841));
                return new BadResult(ResourceStrings.LookupString(55819));
              }
              statusParam.Value = (byte)1;
              Conn.ExecNonQuery(updateSql, out long insertId, out int rowsAffected, pymntParam, subParam, refNoParam, statusParam);
            }
            // Only the status check and update run under the lock. The distribution below runs
            // outside it.
            var distList = new List<DistAmountRec>();
            int periodStart = TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
            decimal prevBal = Account.StudPrevBal(Conn, sub, periodStart, false);
            using(new PooledReader(Conn, out MySqlDataReader reader, ResourceStrings.LookupString(55929), subParam, periodParam)) {
              while(reader.Read()) {
                ushort fee = reader.GetUInt16(1);
                byte rowDept = reader.GetByte(2);
                byte rowCampus = reader.GetByte(3);
                decimal balance = reader.GetDecimal(4);
                uint rowSub = reader.GetUInt32(5);
                ushort coa = reader.GetUInt16(6);
                // Rows are merged by fee and dept and their balances are summed. Campus, sub and
                // coa come from the first row seen for each pair.
                int index = distList.FindIndex(rec => rec.Fee == fee && rec.Dept == rowDept);
                if(index == -1) {
                  distList.Add(new DistAmountRec() { Fee = fee, Dept = rowDept, Campus = rowCampus, Sub = rowSub, Coa = coa, Balance = balance, DistAmt = decimal.Zero });
                } else {
                  distList[index].Balance += balance;
                }
              }
            }
            // A negative previous balance is a credit. It is passed on as a positive amount, for
            // example -500 becomes 500.
            if(prevBal < decimal.Zero) {
              DragonPay.DistAdvancedPayment(distList, -prevBal);
            }
            decimal amount = decimal.Parse(query[ResourceStrings.LookupString(56653)]);
            DragonPay.DistAmount(distList, amount, out decimal remaining);
            // A negative remainder is passed on as a positive amount, for example -25 becomes 25.
            if(remaining < decimal.Zero) {
              DragonPay.AdjustNeg(distList, -remaining);
            }
            MySqlParameter feeParam = TConnection.Parameter(ResourceStrings.LookupString(56644), MySqlDbType.UInt16, 0);
            // Dept, campus and sub parameters first carry the request's values for the header
            // insert. The loop then overwrites them per row, so the header insert must stay before
            // the loop.
            MySqlParameter deptParam = TConnection.Parameter(ResourceStrings.LookupString(56640), MySqlDbType.UByte, dept);
            MySqlParameter campusParam = TConnection.Parameter(ResourceStrings.LookupString(56509), MySqlDbType.UByte, campus);
            // The header row stores the paid amount negated, for example 1000 is stored as -1000.
            MySqlParameter amountParam = TConnection.Parameter(ResourceStrings.LookupString(56653), MySqlDbType.NewDecimal, -amount);
            MySqlParameter typeParam = TConnection.Parameter(ResourceStrings.LookupString(56500), MySqlDbType.UByte, (byte)23);
            MySqlParameter levelParam = TConnection.Parameter(ResourceStrings.LookupString(56492), MySqlDbType.UByte, level);
            MySqlParameter dateParam = TConnection.Parameter(ResourceStrings.LookupString(56486), MySqlDbType.Int32, TConvert.ToDateInt(DateTime.Now));
            Conn.ExecNonQuery(ResourceStrings.LookupString(56483), pymntParam, typeParam, subParam, levelParam, deptParam, campusParam, periodParam, dateParam, amountParam);
            using(new PooledCommand(Conn, out MySqlCommand cmd)) {
              foreach(DistAmountRec distRec in distList) {
                // Zero distributions are skipped. Each nonzero one writes two rows: the amount,
                // then the same amount negated.
                if(distRec.DistAmt != decimal.Zero) {
                  feeParam.Value = distRec.Fee;
                  deptParam.Value = distRec.Dept;
                  campusParam.Value = distRec.Campus;
                  subParam.Value = distRec.Sub;
                  amountParam.Value = distRec.DistAmt;
                  TConnection.NewNonQuery(cmd, ResourceStrings.LookupString(56331), pymntParam, feeParam, deptParam, subParam, amountParam);
                  // The same parameter object is reused, so its value is flipped between the two
                  // inserts.
                  amountParam.Value = -distRec.DistAmt;
                  TConnection.NewNonQuery(cmd, ResourceStrings.LookupString(57267), pymntParam, typeParam, feeParam, deptParam, amountParam);
                }
              }
            }
            break;
          default:
            statusParam.Value = (byte)DragonPay.DpStatusToEnum(status[0]);
            Conn.ExecNonQuery(updateSql, pymntParam, subParam, refNoParam, statusParam);
            break;
        }
        // Every handled status returns the same acknowledgement body.
        return Ok(ResourceStrings.LookupString(57205));
      } catch(Exception exc) {
        // Full exception details are logged before the error result is returned.
        TFile.WriteLog(ResourceStrings.LookupString(57195) + TUtil.ExceptionDetails(exc));
        return new ErrorResult(exc);
      }
    }

    [Route("dpprocinfo")]
    [HttpPost]
    public async Task<IHttpActionResult> DpProcInfo() {
      try {
        string procId = await Request.RequestString();
        // Same read lock as the pay-option list, so this does not overlap the rebuild in
        // DpRetrieveProc.
        DpProcInfoRec procInfo = TUtil.LockInt.ReadLock(TUtil.LockInt.ReadPayOpt, delegate () {
          using(new PooledReader(Conn, out MySqlDataReader reader, "SELECT currencies, remarks, day_of_week, start_time, end_time, min_amount, max_amount, must_redirect, surcharge FROM payment_processors WHERE proc_id=@pproc", TConnection.Parameter("@pproc", MySqlDbType.String, procId))) {
            if(reader.Read()) {
              return new DpProcInfoRec() {
                Currencies = reader.GetString(0),
                Remarks = reader.GetString(1),
                DayOfWeek = reader.GetString(2),
                StartTime = reader.GetString(3),
                EndTime = reader.GetString(4),
                MinAmount = reader.GetDecimal(5),
                MaxAmount = reader.GetDecimal(6),
                MustRedirect = reader.GetByte(7),
                Surcharge = reader.GetDecimal(8)
              };
            }
          }
          // An unknown processor id yields null, which is serialized as JSON null.
          return null;
        });
        return Ok(Jil.JSON.Serialize(procInfo));
      } catch (Exception exc) {
        return new ErrorResult(exc);
      }
    }

    public class DpProcInfoRec {
      public string Currencies;
      public string Remarks;
      public string DayOfWeek;
      public string StartTime;
      public string EndTime;
      public decimal MinAmount;
      public decimal MaxAmount;
      public byte MustRedirect;
      public decimal Surcharge;
    }

    [Route("dppayopt")]
    [HttpPost]
    public async Task<IHttpActionResult> DpPayOption() {
      try {
        ushort subDomain = await Request.RequestJson<ushort>();
        // The read lock keeps this from reading payment_options while DpRetrieveProc deletes and
        // refills it.
        List<DpPayOptionRec> dpPayOpt = TUtil.LockInt.ReadLock(TUtil.LockInt.ReadPayOpt, delegate () {
          var optList = new List<DpPayOptionRec>();
          using(new PooledReader(Conn, out MySqlDataReader reader, "SELECT proc_id,proc_name FROM payment_options WHERE sub_domain=" + subDomain)) {
            while(reader.Read()) {
              optList.Add(new DpPayOptionRec() {
                Code = reader.GetString(0),
                Name = reader.GetString(1).TrimEnd()
              });
            }
          }
          return optList;
        });
        return Ok(Jil.JSON.Serialize(dpPayOpt));
      } catch(Exception exc) {
        return new ErrorResult(exc);
      }
    }

    public class RequestDueAmount {
      public uint Sub;
      public byte Level;
      public ushort Course;
    }

    [Route("dpamtdue")]
    [HttpPost]
    public async Task<IHttpActionResult> DpAmountDue() {
      try {
        RequestDueAmount reqDue = await Request.RequestJson<RequestDueAmount>();
        BillPeriodRec billPeriod = Account.BillPeriod(Conn, reqDue.Level, reqDue.Course);
        // When there is no billing period, the response keeps the normal shape: DueDate -1, zero
        // amounts, period 0, and an empty name and email.
        if(billPeriod == null) {
          var emptyDue = new Account.AmountDueRec() { DueDate = -1 , Amount = decimal.Zero , Balance = decimal.Zero };
          return TWebUtil.OkJson(new { Amount = emptyDue , DefPeriod = 0 , PeriodName = string.Empty , Email = string.Empty });
        }
        Account.AmountDueRec amtDue = Account.GetAmountDue(Conn, reqDue.Sub, billPeriod.Period, 0);
        SubCacheRec subCache = Lookup.SubCache.GetOrAddX(reqDue.Sub);
        return TWebUtil.OkJson(new { Amount = amtDue, DefPeriod = billPeriod.Period, PeriodName = billPeriod.PeriodName , Email = subCache.Email });
      } catch(Exception exc) {
        return new ErrorResult(exc);
      }
    }

    public struct RequestDpPayAmt {
      public uint Sub;
      public ushort Period;
      public byte Level;
      public byte Dept;
      public byte Campus;
      public ushort Fee;
      public string Term;
      public decimal Amount;
      public byte Currency;
      public string Description;
      public string Email;
      public string ProcId;
    }

    public struct RequestPsPayAmt {
      public decimal Amount;
      public string Currency;
      public string Description;
      public string Email;
      public string ProcId;
      public string Param1;
    }

    public struct ResponseDpPayAmt {
      public string RefNo;
      public char Status;
      public string Message;
      public string Url;
    }

    [TWebApi.BasicAuthenticationFilter]
    [Route("dppayamt")]
    [HttpPost]
    public async Task<IHttpActionResult> DpPayAmount() {
      try {
        RequestDpPayAmt reqPayAmt = await Request.RequestJson<RequestDpPayAmt>();
        byte due_id = Program.AssDownTermCache(Conn, reqPayAmt.Term);
        // The currency byte indexes the code table. An out-of-range value throws before the
        // payment row is inserted.
        string currenCode = DragonPay.DpCurrencyCode[reqPayAmt.Currency];
        // The new row's id is the txn id sent to the gateway, both in the URL and as the first
        // field of the pass-through value. The postback compares the two.
        Conn.ExecNonQuery("INSERT INTO payments(sub,period,level,dept,campus,date_applied,due_id,paid_amount,currency,source_of_fund) VALUES(@sub,@period,@level,@dept,@campus,@dateapp,@dueid,@amount,@curr,@proc);SELECT LAST_INSERT_ID()", out long pymntId, out int rowsAffected, TConnection.Parameter("@sub", MySqlDbType.UInt32, reqPayAmt.Sub) , TConnection.Parameter("@period", MySqlDbType.UInt16, reqPayAmt.Period) , TConnection.Parameter("@level", MySqlDbType.UByte, reqPayAmt.Level), TConnection.Parameter("@dept", MySqlDbType.UByte, reqPayAmt.Dept), TConnection.Parameter("@campus", MySqlDbType.UByte, reqPayAmt.Campus), TConnection.Parameter("@dateapp", MySqlDbType.Int32, TConvert.ToDateInt(DateTime.Now)), TConnection.Parameter("@dueid", MySqlDbType.UByte, due_id), TConnection.Parameter("@amount", MySqlDbType.NewDecimal, reqPayAmt.Amount), TConnection.Parameter("@curr", MySqlDbType.UByte, reqPayAmt.Currency), TConnection.Parameter("@proc", MySqlDbType.String, reqPayAmt.ProcId));
        // Fee 0 means no specific fee. Otherwise the whole amount is recorded against that fee.
        if(reqPayAmt.Fee != 0) {
          Conn.ExecNonQuery("INSERT INTO payment_fees VALUES (@paymid , @feeid , @amount)", TConnection.Parameter("@paymid", MySqlDbType.UInt32, pymntId), TConnection.Parameter("@feeid", MySqlDbType.UInt16, reqPayAmt.Fee), TConnection.Parameter("@amount", MySqlDbType.NewDecimal, reqPayAmt.Amount));
        }
        // Field order must match the split in DpPostBack.
        string param1 = Base64Encoder.UrlEncoding.ToBase(TSecurity.EncryptXar(pymntId + "," + reqPayAmt.Sub + "," + reqPayAmt.Period + "," + reqPayAmt.Level + "," + reqPayAmt.Dept + "," + reqPayAmt.Campus, 64));
        IFlurlRequest fr = (Program.DpBaseUrl + "/" + pymntId + "/post").WithBasicAuth(Program.DpMerchantId, Program.DpPassword);
        ResponseDpPayAmt respPayAmt = await fr.PostJsonAsync(new RequestPsPayAmt { ProcId = reqPayAmt.ProcId, Email = reqPayAmt.Email, Amount = reqPayAmt.Amount, Currency = currenCode, Description=reqPayAmt.Description , Param1 = param1 }).ReceiveJson<ResponseDpPayAmt>();
        // On status 'S' the caller gets the redirect URL; otherwise it gets the gateway's message.
        return Ok(Jil.JSON.Serialize(respPayAmt.Status == 'S' ? respPayAmt.Url : respPayAmt.Message));
      } catch(Exception exc) {
        return new ErrorResult(exc);
      }
    }

    [TWebApi.BasicAuthenticationFilter]
    [Route("dpretproc")]
    [HttpPost]
    public async Task<IHttpActionResult> DpRetrieveProc() {
      try {
        RequestDpRetrieveProc reqProc = await Request.RequestJson<RequestDpRetrieveProc>();
        // The sub domain becomes the host prefix of the gateway URL.
        string baseUrl = "https://" + reqProc.SubDomain + ".dragonpay.ph";
        string tests = await (baseUrl + "/api/collect/v1/merchant/PayoutAccounts").WithBasicAuth(reqProc.MerchantId, reqProc.Password).GetStringAsync();
        List<DpProcessorInfo> retList = Jil.JSON.Deserialize<List<DpProcessorInfo>>(tests);
        // Settings are only saved after the gateway returns a non-empty processor list. A failed
        // call throws earlier, so the stored setup stays unchanged in both cases.
        if(retList == null || retList.Count == 0) {
          return new InfoResult("pi-dp-parse-nodata");
        }
        // The password is stored encrypted, while the in-memory copy below stays as sent.
        string encPassword = TSecurity.Encrypt256Ex(reqProc.Password);
        Conn.ExecNonQuery("UPDATE payment_setup SET enable_dp=@enb, merchant_id=@merid, password=@pass, sub_domain=@subdm, comp_fee=@compf WHERE mngt=1", TConnection.Parameter("@enb", MySqlDbType.UByte, reqProc.Enable), TConnection.Parameter("@merid", MySqlDbType.VarChar, reqProc.MerchantId), TConnection.Parameter("@pass", MySqlDbType.VarChar, encPassword), TConnection.Parameter("@subdm", MySqlDbType.VarChar, reqProc.SubDomain), TConnection.Parameter("@compf", MySqlDbType.UInt16, reqProc.FeeComp));
        // The cached setup row is dropped so that later lookups do not use the old values.
        TLookup.DeleteRow(Lookup.Table_Setup, 1);
        Program.DpEnable = reqProc.Enable == 1;
        Program.DpMerchantId = reqProc.MerchantId;
        Program.DpPassword = reqProc.Password;
        // The API path is appended here. DpPayAmount adds "/{id}/post" to it.
        Program.DpBaseUrl = baseUrl + "/api/collect/v1";
        Program.DpFeeComp = reqProc.FeeComp;
        // Delete and refill run under the write lock, so readers never see a partly rebuilt list.
        TUtil.LockInt.WriteLock(TUtil.LockInt.WritePayOpt, delegate() {
          Conn.ExecNonQuery("DELETE FROM payment_options");
          // Parameters are created once and their values are reset for each processor row.
          MySqlParameter propId = TConnection.Parameter("@propId", MySqlDbType.VarChar, string.Empty);
          MySqlParameter longName = TConnection.Parameter("@longName", MySqlDbType.VarChar, string.Empty);
          MySqlParameter currency = TConnection.Parameter("@currency", MySqlDbType.VarChar, string.Empty);
          MySqlParameter realTime = TConnection.Parameter("@realTime", MySqlDbType.UByte, 0);
          MySqlParameter hasManual = TConnection.Parameter("@hasManual", MySqlDbType.UByte, 0);
          MySqlParameter ptype = TConnection.Parameter("@ptype", MySqlDbType.UByte, 0);
          MySqlParameter status = TConnection.Parameter("@status", MySqlDbType.String, string.Empty);
          MySqlParameter remarks = TConnection.Parameter("@remarks", MySqlDbType.VarChar, string.Empty);
          MySqlParameter day_of_week = TConnection.Parameter("@day_of_week", MySqlDbType.String, string.Empty);
          MySqlParameter start_time = TConnection.Parameter("@start_time", MySqlDbType.String, string.Empty);
          MySqlParameter end_time = TConnection.Parameter("@end_time", MySqlDbType.String, string.Empty);
          MySqlParameter min_amount = TConnection.Parameter("@min_amount", MySqlDbType.NewDecimal, 0);
          MySqlParameter max_amount = TConnection.Parameter("@max_amount", MySqlDbType.NewDecimal, 0);
          MySqlParameter mustRedirect = TConnection.Parameter("@mustRedirect", MySqlDbType.UByte, 0);
          MySqlParameter surcharge = TConnection.Parameter("@surcharge", MySqlDbType.NewDecimal, 0);
          MySqlParameter altRefNo = TConnection.Parameter("@altRefNo", MySqlDbType.UByte, 0);
          using(new PooledCommand(Conn, out MySqlCommand cmd)) {
            foreach(DpProcessorInfo dpProc in retList) {
              propId.Value = dpProc.procId;
              longName.Value = dpProc.longName;
              currency.Value = dpProc.currencies;
              realTime.Value = dpProc.realTime;
              hasManual.Value = dpProc.hasManualEnrollment;
              ptype.Value = dpProc.type;
              status.Value = dpProc.status;
              remarks.Value = dpProc.remarks;
              day_of_week.Value = dpProc.dayOfWeek;
              start_time.Value = dpProc.startTime;
              end_time.Value = dpProc.endTime;
              min_amount.Value = dpProc.minAmount;
              max_amount.Value = dpProc.maxAmount;
              mustRedirect.Value = dpProc.mustRedirect;
              surcharge.Value = dpProc.surcharge;
              altRefNo.Value = dpProc.hasAltRefNo;
              TConnection.NewNonQuery(cmd, "INSERT INTO payment_options VALUES(@propId, @longName, @currency, @realTime, @hasManual, @ptype, @status, @remarks,@day_of_week,@start_time,@end_time,@min_amount,@max_amount,@mustRedirect,@surcharge,@altRefNo)", propId, longName, currency, realTime, hasManual, ptype, status, remarks, day_of_week, start_time, end_time, min_amount, max_amount, mustRedirect, surcharge, altRefNo);
            }
          }
        });
        return Ok(Jil.JSON.Serialize(retList.Count));
      } catch(Exception exc) {
        return new ErrorResult(exc);
      }
    }

    public class RequestDpRetrieveProc {
      public byte Enable;
      public string MerchantId;
      public string Password;
      public string SubDomain;
      public ushort FeeComp;
    }

    public class DpProcessorInfo {         // For deserialization only
      public string procId;
      public string longName;
      public string currencies;
      public bool realTime;
      public bool hasManualEnrollment;
      public byte type;
      public char status;
      public string remarks;
      public string dayOfWeek;
      public string startTime;
      public string endTime;
      public decimal minAmount;
      public decimal maxAmount;
      public bool mustRedirect;
      public decimal surcharge;
      public bool hasAltRefNo;
    }
  }
}
