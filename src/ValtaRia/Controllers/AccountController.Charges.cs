using System;
using MySqlConnector;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
  public partial class AccountController : ApiController {
    /// <summary>
    /// Looks up any existing payment for this Sub and ReceiptNo, then either returns early, runs
    /// the first statement, or runs the second statement with the found payment. If no row is
    /// found, both XPayment and XValidated stay 0, so it takes the first statement.
    /// </summary>
    public async Task<IHttpActionResult> PostRequestFailedSubjPayment() {
      try {
        var Request =  await TWebUtil.RequestJson<RequestFailedSubjPayment>(this.Request);
        var Parameter_Sub = TConnection.Parameter(ResourceStrings.LookupString(92515), MySqlDbType.UInt32, Request.Sub);
        var Parameter_ReceiptNo = TConnection.Parameter(ResourceStrings.LookupString(92511), MySqlDbType.UInt32, Request.ReceiptNo);
        uint XPayment = 0;
        ushort XValidated = 0;
        MySqlDataReader Rdr;
        // The using block closes the reader before ExecNonQuery runs, because MySqlConnector does
        // not allow another command on the connection while a reader is open.
        using (PooledReader rentedIO = new PooledReader(connection, out Rdr, ResourceStrings.LookupString(92501), Parameter_Sub, Parameter_ReceiptNo)) {
          if (Rdr.Read()) {
            XPayment = Rdr.GetUInt32(0);
            XValidated = Rdr.GetUInt16(1);
          }
        }
        // A validated payment is never rewritten. The request returns success with a message and
        // changes nothing.
        if(XValidated != 0) return TWebUtil.OkJson(ResourceStrings.LookupString(92291));
        var Parameter_Period = TConnection.Parameter(ResourceStrings.LookupString(92380), MySqlDbType.UInt16, Request.Period);
        var Parameter_Now = TConnection.ParNowInt();
        var Parameter_Amount = TConnection.Parameter(ResourceStrings.LookupString(92375), MySqlDbType.NewDecimal, Request.Amount);
        var Parameter_ReceiptPic = TConnection.Parameter(ResourceStrings.LookupString(92366), MySqlDbType.UInt32, Request.ReceiptPic);
        if (XPayment == 0) {
          connection.ExecNonQuery(ResourceStrings.LookupString(92357),
            Parameter_Sub, Parameter_Period, Parameter_ReceiptNo, Parameter_Amount, Parameter_Now, Parameter_ReceiptPic);
          return TWebUtil.OkJson(ResourceStrings.LookupString(93117));
        } else {
          // XPayment comes from the existing row and is passed as an extra parameter to the second
          // statement.
          connection.ExecNonQuery(ResourceStrings.LookupString(93086), Parameter_Sub, Parameter_Period, Parameter_ReceiptNo, Parameter_Amount, Parameter_Now, Parameter_ReceiptPic, TConnection.Parameter(ResourceStrings.LookupString(92951), MySqlDbType.UInt32, XPayment));
          return TWebUtil.OkJson(ResourceStrings.LookupString(92946));
        }
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    /// <summary>
    /// Verifies a payment request only once. A request that is already validated gets an InfoResult
    /// and nothing is written.
    /// </summary>
    public async Task<IHttpActionResult> PostRequestFailedSubjPaymentVerify() {
      try {
        var Request =  await TWebUtil.RequestJson<RequestFailedSubjPaymentVerify>(this.Request);
        var Parameter_Id = TConnection.Parameter(ResourceStrings.LookupString(93044), MySqlDbType.UInt32, Request.Id);
        var Parameter_Verifier = TConnection.Parameter(ResourceStrings.LookupString(93043), MySqlDbType.UInt16, Request.Verifier);
        ushort XValidated = 0;
        MySqlDataReader Rdr;
        using (PooledReader rentedIO = new PooledReader(connection, out Rdr, ResourceStrings.LookupString(93032), Parameter_Id)) {
          if (Rdr.Read()) {
            XValidated = Rdr.GetUInt16(0);
          }
        }
        if (XValidated != 0) return new InfoResult(ResourceStrings.LookupString(92852));
        connection.ExecNonQuery(ResourceStrings.LookupString(92826), Parameter_Id, Parameter_Verifier);
        return TWebUtil.OkNull();
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    /// <summary>
    /// Rqst == 0 only reports Last and Count. Any other value also writes charges for the collected
    /// subs.
    /// </summary>
    public async Task<IHttpActionResult> PostRequestUnsetSubCharges() {
      try {
        var Rqst=await TWebUtil.RequestJson<byte>(this.Request);
        var List = new List<int>();
        int Last = 0;
        MySqlDataReader Rdr;
        using (PooledReader rentedRdr = new PooledReader(connection, out Rdr, ResourceStrings.LookupString(93548))) {
          int XLast = 0;
          // The rows are expected to come in descending order, with each value one less than the
          // one before. The first row that breaks this sets Last and is not added to List. For
          // example, 10, 9, 8, 5 gives List {10, 9, 8} and Last 5. If there is no break, Last
          // stays 0 and nothing is written.
          while (Rdr.Read()) {
            int X = Rdr.GetInt32(0);
            if (X + 1 != XLast && XLast != 0) {
              Last = X;
              break;
            }
            XLast = X;
            List.Add(X);
          }
        }
        if (Rqst == 0) {
          return TWebUtil.OkJson(new { Last, Count = List.Count });
        } else {
          // Last == 0 means no break was found, so the write step is skipped but the counts are
          // still returned.
          if (Last != 0) {
            connection.ExecAction(delegate (MySqlCommand Cmd) {
              var Parameter_Sub = TConnection.Parameter(ResourceStrings.LookupString(92895), MySqlDbType.Int32, 0);
              var Parameter_ChargeNo = TConnection.Parameter(ResourceStrings.LookupString(92889), MySqlDbType.Int32, 0);
              var Parameter_ValType = TConnection.Parameter(ResourceStrings.LookupString(92883), MySqlDbType.UByte, (byte)7);
              // Walks List from its smallest value upward and numbers the charges from Last + 1.
              // With Last 5 and List {10, 9, 8}, sub 8 gets 6, sub 9 gets 7 and sub 10 gets 8.
              int XChargeNo = Last;
              for (int I = List.Count - 1; I >= 0; --I) {
                // The same parameter objects are reused on every pass by changing Value. All five
                // statements for a sub run with the same Sub and ChargeNo.
                Parameter_Sub.Value = List[I];
                Parameter_ChargeNo.Value = ++XChargeNo;
                TConnection.NewNonQuery(Cmd, ResourceStrings.LookupString(92875), Parameter_Sub, Parameter_ChargeNo);
                TConnection.NewNonQuery(Cmd, ResourceStrings.LookupString(92688),
                  Parameter_Sub, Parameter_ChargeNo, Parameter_ValType);
                TConnection.NewNonQuery(Cmd, ResourceStrings.LookupString(92743),
                  Parameter_Sub, Parameter_ChargeNo, Parameter_ValType);
                TConnection.NewNonQuery(Cmd, ResourceStrings.LookupString(93689),
                  Parameter_Sub, Parameter_ChargeNo, Parameter_ValType);
                TConnection.NewNonQuery(Cmd, ResourceStrings.LookupString(93492),
                  Parameter_Sub, Parameter_ChargeNo, Parameter_ValType);
              }
            });
          }
          return TWebUtil.OkJson(new { Last, Count = List.Count });
        }
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public async Task<IHttpActionResult> PostRequestAssByFee() {
      try {
        var Rqst = await TWebUtil.RequestJson<RequestAssByFee>(this.Request);
        var peri = new Dictionary<ushort, string>();
        var dept = new Dictionary<byte, string>();
        var cache = Lookup.SubCache;
        var Rslt = new List<AssByFeeRec>();
        var Cond = string.Empty;
        // Each filter is added only when its request value is nonzero, so 0 means "any". All six
        // parameters are bound anyway.
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93368), Rqst.Period != 0, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93353), Rqst.Level != 0, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93337), Rqst.Start != 0, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93320), Rqst.End != 0, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93437), Rqst.Fee != 0, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93424), Rqst.Dept != 0, false);
        Cond += Enroll.ValidatedCond(Rqst.Validated, ResourceStrings.LookupString(93413));
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(93408), true, false);
        MySqlDataReader Rdr;
        MySqlCommand Cmd;
        using (PooledReaderCommand rentedRdrCmd = new PooledReaderCommand(connection, out Rdr, out Cmd, string.Concat(ResourceStrings.LookupString(93394), Cond),
          TConnection.Parameter(ResourceStrings.LookupString(94121), MySqlDbType.UInt16, Rqst.Period),
          TConnection.Parameter(ResourceStrings.LookupString(94112), MySqlDbType.UByte, Rqst.Level),
          TConnection.Parameter(ResourceStrings.LookupString(94106), MySqlDbType.Int32, Rqst.Start),
          TConnection.Parameter(ResourceStrings.LookupString(94100), MySqlDbType.Int32, Rqst.End),
          TConnection.Parameter(ResourceStrings.LookupString(94096), MySqlDbType.UInt16, Rqst.Fee),
          TConnection.Parameter(ResourceStrings.LookupString(94092), MySqlDbType.UByte, Rqst.Dept))) {
          while (Rdr.Read()) {
            int XAssessNo = Rdr.GetInt32(0);
            uint XStudent = Rdr.GetUInt32(1);
            ushort XPeriod = Rdr.GetUInt16(2);
            int XDate = Rdr.GetInt32(3);
            byte XDept = Rdr.GetByte(4);
            decimal XAmount = Rdr.GetDecimal(5);
            // Each period and dept code is looked up once through Cmd while Rdr is still reading.
            // The results are cached in peri and dept, which are returned to the caller with the
            // rows.
            if (!peri.ContainsKey(XPeriod)) {
              peri.Add(XPeriod, TLookup.GetString(Cmd, Lookup.Table_Period, Lookup.Field_Code, XPeriod));
            }
            if (!dept.ContainsKey(XDept)) {
              dept.Add(XDept, TLookup.GetString(Cmd, Lookup.Table_Dept, Lookup.Field_Code, XDept));
            }
            Rslt.Add(new AssByFeeRec { AssessNo = XAssessNo, Name = cache.GetOrAdd(Cmd, XStudent).Name, Period = XPeriod, Date = XDate, Dept = XDept, Amount = XAmount });
          }
        }
        return TWebUtil.OkJson(new { Rslt, peri, dept });
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }

    public async Task<IHttpActionResult> PostRequestSubjectCharges() {
      try {
        var Rqst = await TWebUtil.RequestJson<RequestSubjectCharges>(this.Request);
        var Parameter_Period = TConnection.Parameter(ResourceStrings.LookupString(94089), MySqlDbType.UInt16, Rqst.Period);
        // Collects the subjects offered in the period. This set is used both to filter rows when
        // Offered is set and to choose the offered marker in each row.
        var offered = new HashSet<ushort>();
        MySqlDataReader Rdr;
        using (PooledReader rentedIO = new PooledReader(connection, out Rdr, ResourceStrings.LookupString(94080), Parameter_Period)) {
          while (Rdr.Read()) {
            offered.Add(Rdr.GetUInt16(0));
          }
        }
        var codename = new Dictionary<ushort, string>();
        // Groups the (fee, type, amount) entries by subject code. codename is keyed by fee, not by
        // subject code.
        var codefees = new Dictionary<ushort, List<(ushort, byte, decimal)>>();
        MySqlCommand Cmd;
        using (PooledReaderCommand rentedIOCmd = new PooledReaderCommand(connection, out Rdr, out Cmd, ResourceStrings.LookupString(94152), Parameter_Period)) {
          while (Rdr.Read()) {
            ushort XCode = Rdr.GetUInt16(0);
            ushort XFee = Rdr.GetUInt16(1);
            byte XType = Rdr.GetByte(2);
            decimal XAmount = Rdr.GetDecimal(3);
            if (!codename.ContainsKey(XFee)) {
              codename.Add(XFee, TLookup.GetString(Cmd, Lookup.Table_Fee, Lookup.Field_Name, XFee));
            }
            if (codefees.TryGetValue(XCode, out List<(ushort, byte, decimal)> val)) {
              val.Add((XFee, XType, XAmount));
            } else {
              codefees.Add(XCode, new List<(ushort, byte, decimal)> { (XFee, XType, XAmount) });
            }
          }
        }
        var cache = Lookup.SubjectCache;
        var Rslt = new List<string[]>();
        bool XOffered = Rqst.Offered;
        string Cond = string.Empty;
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(94076), Rqst.WithLabUnits, false);
        TString.AddAnd(ref Cond, ResourceStrings.LookupString(94064), Rqst.Professional, false);
        using (PooledReaderCommand rentedIOCmd = new PooledReaderCommand(connection, out Rdr, out Cmd, string.Concat(ResourceStrings.LookupString(94051), TString.AddWhere(Cond), ResourceStrings.LookupString(94026), Rqst.OrderBy))) {
          while (Rdr.Read()) {
            ushort XSubCode = Rdr.GetUInt16(0);
            if (XOffered && !offered.Contains(XSubCode)) continue;
            SubjectCacheRec rec = cache.GetOrAdd(Cmd, XSubCode);
            // The columns are positional: code, course no, name, units, lec units, lab units,
            // professional, offered marker, sub code.
            Rslt.Add(new string[] { rec.Code, rec.CourseNo, rec.Name, rec.Units.ToString(), rec.LecUnits.ToString(), rec.LabUnits.ToString(), rec.Professional.ToString(), offered.Contains(XSubCode) ? ResourceStrings.LookupString(93887) : ResourceStrings.LookupString(94017), XSubCode.ToString() });
          }
        }
        return TWebUtil.OkJson(new { Rslt, codename, codefees });
      } catch (Exception x) {
        return new ErrorResult(x);
      }
    }
  }
}
