using System;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MySqlConnector;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController {
        public struct AgingRec {
            public string Code;
            public string Name;
            public List<AgingData> Data;
        }
        public struct AmountDuesRec {
            public uint Sub;
            public decimal PrevBal;
            public Account.AmountDueRec DueRec;
            public List<Account.StudLedgerRec> Ledger;
        }
        public struct AssByFeeRec {
            public int AssessNo;
            public string Name;
            public ushort Period;
            public int Date;
            public byte Dept;
            public decimal Amount;
        }
        public struct AssessPeriodRec {
            public ushort Period;
            public string PeriodName;
            public byte State;
        }
        public struct AssessRec {
            public List<FeeRec> Fees;
            public Dictionary<ushort, string> ParentFees;
            public string[] DiscNames;
            public decimal PrevBal;
            public PaymentRec[] Payments;
            public byte AssTotMisc;
            public byte AssTotLab;
            public byte AssTotDisc;
            public Account.PaymentDetRec PaymentDet;
            public string Plan;
            public int DateMin;
        }
        public struct BillSchedRec {
            public byte Level;
            public ushort Course;
            public ushort Period;
            public string PeriodCode;
            public string PeriodName;
            public byte PeriodTerm;
            public int PeriodStart;
            public int DateAge;
        }
        public struct ColByFeeRec {
            public uint ReceiptNo;
            public string Name;
            public ushort Period;
            public int Date;
            public byte Dept;
            public ushort Remark;
            public decimal Amount;
        }
        public struct PaymentSchedRec {
            public string Name;
            public int Date;
        }
        public struct RequestJournalSum {
            public uint JournalId;
            public byte DocType;
            public int Start;
            public int End;
            public bool IsDept;
        }
        public struct RequestListOfGrantees {
            public byte Merge;
            public string Cond;
        }
        public struct RequestMergeAssessNo {
            public ushort Period;
            public ushort UserId;
            public byte UserType;
            public byte ActForm;
        }
        public struct RequestSubjectCharges {
            public ushort Period;
            public bool Offered;
            public bool WithLabUnits;
            public bool Professional;
            public string OrderBy;
        }
        public struct SummaryColRec {
            public ushort Course;
            public byte Year;
            public ushort Fee;
            public decimal Amount;
        }

        [HttpPost]
        public async Task<IHttpActionResult> ViewExpPay() {
            try {
                RequestViewExpPay request = await TWebApi.TWebUtil.RequestJson<RequestViewExpPay>(Request);
                uint Sub = request.Sub, ReceiptNo = request.ReceiptNo;
                bool Student = request.Student;
                string Cond;
                if (ReceiptNo == 0)
                    Cond = ValtaRia.TString.AddCond("EPayPics.Payment>0", Sub != 0, string.Empty);
                else {
                    uint Sub1 = ValtaRia.TConvert.ToUInt(connection.ExecScalar("SELECT UnionSub FROM EPay WHERE ReceiptNo=@ReceiptNo", ValtaRia.TConnection.Parameter("ReceiptNo", MySqlDbType.UInt32, ReceiptNo)));
                    if (Sub == 0 || Sub1 == Sub) {
                        Sub = Sub1;
                        Cond = ValtaRia.TString.AddCond("EPayPics.Payment>0", Sub != 0, string.Empty);
                    }
                    else
                        Cond = ValtaRia.TString.AddCond("EPayPics.ReceiptNo=@ReceiptNo", true, string.Empty);
                }
                if (!Student)
                    ValtaRia.TString.AddAnd(ref Cond, "EPayPics.IdNo=@Sender", true, false);
                ValtaRia.TString.AddAnd(ref Cond, "EPayPics.Date>=@Start", request.Payment > 0, false);
                ValtaRia.TString.AddAnd(ref Cond, "EPayPics.Date<=@End", request.PayTo > 0, false);

                Dictionary<uint, string> Subs = new Dictionary<uint, string>();
                Dictionary<uint, string> Pics = new Dictionary<uint, string>();
                Dictionary<ushort, string> Users = new Dictionary<ushort, string>();

                int[] Bank = TWebApi.TLookup.Indexes[(byte)Lookup.Table_Bank];
                List<string[]> List = new List<string[]>();
                using (ValtaRia.PooledReaderCommand br = new ValtaRia.PooledReaderCommand(connection, out MySqlDataReader Rdr, out MySqlCommand Cmd,
                    "SELECT EPayPics.ReceiptNo,EPayPics.Date,EPayPics.PayTo,EPayPics.Payment,EPayPics.Bank,EPayPics.Amount,EPayPics.Info," +
                    "EPayPics.EPayPic,EPayPics.PaymentPic,EPayPics.SubPost,EPayPics.Poster,EPayPics.Dept FROM EPayPics WHERE " + Cond + " LIMIT 511",
                    ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, Sub),
                    ValtaRia.TConnection.Parameter("Start", MySqlDbType.Int32, request.Start),
                    ValtaRia.TConnection.Parameter("End", MySqlDbType.Int32, request.End),
                    ValtaRia.TConnection.Parameter("Pmt", MySqlDbType.UByte, request.Payment),
                    ValtaRia.TConnection.Parameter("PayTo", MySqlDbType.UByte, request.PayTo))) {

                    int FieldCnt = Rdr.FieldCount;
                    while (Rdr.Read()) {
                        byte BankType = Rdr.GetByte(4);
                        string[] BankRow = TWebApi.TLookup.GetRow(Cmd, Lookup.Table_Bank, BankType);
                        uint pic = Rdr.GetUInt32(7);
                        ushort post = Rdr.GetUInt16(8);
                        Users[post] = TWebApi.TLookup.GetString(Cmd, Lookup.Table_Users, Lookup.Field_Name, post);
                        uint pic2 = Rdr.GetUInt32(9);
                        Pics[pic] = TWebApi.TLookup.GetString(Cmd, Lookup.Table_DbFilesEPayPics, Lookup.Field_FileName, pic);
                        Pics[pic2] = TWebApi.TLookup.GetString(Cmd, Lookup.Table_DbFilesEPayPics, Lookup.Field_FileName, pic2);
                        ushort dept = Rdr.GetUInt16(11);
                        Users[dept] = TWebApi.TLookup.GetString(Cmd, Lookup.Table_Users, Lookup.Field_Name, dept);
                        if (!Student) {
                            uint uSub = Rdr.GetUInt32(12);
                            SubCacheRec R = Lookup.SubCache.GetOrAdd(Cmd, uSub);
                            Subs[uSub] = R.Code + " " + R.Name;
                        }
                        string[] Row = ValtaRia.TSql.ReadRow(Rdr, FieldCnt);
                        string Prefix = TWebApi.TLookup.GetString(BankRow, Bank, Lookup.Field_Prefix);
                        Row[4] = (Prefix.Length == 0 ? string.Empty : Prefix + " ") + TWebApi.TLookup.GetString(BankRow, Bank, Lookup.Field_AcctNo);
                        List.Add(Row);
                    }
                }
                return TWebApi.TWebUtil.OkJson(new { List, Subs, Pics, Users });
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> ViewEWalletLedger() {
            try {
                RequestEWalletLedger request = await TWebApi.TWebUtil.RequestJson<RequestEWalletLedger>(Request);
                MySqlParameter PSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, request.Sub);
                MySqlParameter PDtStart = ValtaRia.TConnection.Parameter("Start", MySqlDbType.Int32, request.Start);
                MySqlParameter PDtEnd = ValtaRia.TConnection.Parameter("End", MySqlDbType.Int32, request.End);

                if (Program.PosDb.Length == 0)
                    return new TWebApi.InfoResult("No POS database configured");

                PDtStart.Value = request.Start - 1;
                decimal Bal = ValtaRia.TConvert.ToDecimal(connection.ExecScalar("SELECT SUM(Amount) FROM " + Program.PosDb + ".Transactions WHERE Sub=@Sub AND Date<=@Start", PSub, PDtStart));
                PDtStart.Value = request.Start;

                List<string[]> List = new List<string[]>();
                using (ValtaRia.PooledReader br = new ValtaRia.PooledReader(connection, out MySqlDataReader Rdr, string.Format("SELECT Date,Description,Amount FROM {0}.Transactions WHERE Sub=@Sub AND Date>=@Start AND Date<=@End ORDER BY Date,Doc LIMIT {1}", Program.PosDb, 5), PSub, PDtStart, PDtEnd))
                    ValtaRia.TSql.ReadAll(Rdr, List);

                return TWebApi.TWebUtil.OkJson(new { Bal, List });
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> VerifyEPay() {
            try {
                RequestEPayVerify request = await TWebApi.TWebUtil.RequestJson<RequestEPayVerify>(Request);
                MySqlParameter PId = ValtaRia.TConnection.Parameter("Id", MySqlDbType.UInt32, request.Id);
                MySqlParameter PVerifier = ValtaRia.TConnection.Parameter("Verifier", MySqlDbType.UInt16, request.Verifier);
                uint Sub = 0; byte Type = 0, Bank = 0; decimal Amount = 0; ushort Status = 0;
                using (ValtaRia.PooledReader r = new ValtaRia.PooledReader(connection, out MySqlDataReader Rdr, "SELECT UnionSub,Type,Bank,Amount,Status FROM EPay WHERE ReceiptNo=@Id", PId)) {
                    if (Rdr.Read()) {
                        Sub = Rdr.GetUInt32(0); Type = Rdr.GetByte(1); Bank = Rdr.GetByte(2); Amount = Rdr.GetDecimal(3); Status = Rdr.GetUInt16(4);
                    }
                }
                if (Status != 0)
                    return new TWebApi.InfoResult("Transaction already verified or rejected");

                connection.ExecNonQuery("UPDATE EPay SET Verifier=@Verifier,VerifiedTo=NOW(),Status=1 WHERE ReceiptNo=@Id", PId, PVerifier);

                if (Bank == 2) {
                    if (Program.PosDb.Length == 0)
                        return new TWebApi.InfoResult("No POS database configured");
                    byte PosActForm = (byte)(8 + Type);
                    MySqlParameter PSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, Sub);
                    MySqlParameter PType = ValtaRia.TConnection.Parameter("ActForm", MySqlDbType.UByte, PosActForm);
                    MySqlParameter PAmount = ValtaRia.TConnection.Parameter("Amount", MySqlDbType.NewDecimal, Amount);
                    connection.ExecNonQuery("INSERT INTO " + Program.PosDb + ".Transactions (TermId,ActForm,Sub,Date,Amount,MainDoc,Description) VALUES (@TermId,@ActForm,@Sub,@Today,@Amount,@Id,CONCAT('EPay ', @Verifier))", PId, PType, PSub, ValtaRia.TConnection.ParNowInt(), PAmount, PVerifier);
                    return TWebApi.TWebUtil.OkJson(1);
                }
                return TWebApi.TWebUtil.OkJson(0);
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> ExpPay() {
            try {
                RequestExpPay request = await TWebApi.TWebUtil.RequestJson<RequestExpPay>(Request);
                MySqlParameter PSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, request.Sub);
                MySqlParameter PAmount = ValtaRia.TConnection.Parameter("Amount", MySqlDbType.UByte, request.Payment);
                MySqlParameter PCtrlNo = ValtaRia.TConnection.Parameter("CtrlNo", MySqlDbType.String, request.ControlNo);
                MySqlParameter PSender = ValtaRia.TConnection.Parameter("Sender", MySqlDbType.String, request.Sender);

                uint S = Convert.ToUInt32(connection.ExecScalar("SELECT Id FROM Senders WHERE Name=@S", PSender));
                if (S == 0) {
                    long Id; int AffectedRows;
                    connection.ExecNonQuery("INSERT INTO Senders (Name) VALUE (@S)", out Id, out AffectedRows, PSender);
                    S = (uint)Id;
                }
                uint PrevTransNo = 0; ushort PrevStatus = 0; int PrevReceiptNo = 0;
                using (ValtaRia.PooledReader r = new ValtaRia.PooledReader(connection, out MySqlDataReader Rdr, "SELECT TransNo,Status,ReceiptNo FROM ExpPays WHERE UnionSub=@Sub AND Payment=@Amount AND TransInfo=@Ctrl", PSub, PAmount, PCtrlNo)) {
                    if (Rdr.Read()) {
                        PrevTransNo = Rdr.GetUInt32(0); PrevStatus = Rdr.GetUInt16(1); PrevReceiptNo = Rdr.GetInt32(2);
                    }
                }
                if (PrevStatus != 0 || PrevReceiptNo != 0)
                    return TWebApi.TWebUtil.OkJson(Constants.AssessNoDuplicateMsg + (PrevReceiptNo != 0 ? Constants.AssessNoDupReceiptMsg : Constants.AssessNoDupAssessMsg));

                MySqlParameter PAssessNo = ValtaRia.TConnection.Parameter("AssessNo", MySqlDbType.UInt32, S);
                MySqlParameter PBank = ValtaRia.TConnection.Parameter("Bank", MySqlDbType.UByte, request.Bank);
                MySqlParameter PPaid = ValtaRia.TConnection.Parameter("PaidTo", MySqlDbType.UByte, request.PayTo);
                MySqlParameter PPayAmount = ValtaRia.TConnection.Parameter("PayAmount", MySqlDbType.Decimal, request.Amount);
                MySqlParameter PDate = ValtaRia.TConnection.Parameter("Date", MySqlDbType.Int32, ValtaRia.TConvert.ToDateMin(DateTime.Now));
                MySqlParameter PPic = ValtaRia.TConnection.Parameter("PicNo", MySqlDbType.UInt32, request.EPayPic);
                if (PrevTransNo == 0) {
                    connection.ExecNonQuery(@"
                        INSERT INTO ExpPays (UnionSub,Payment,TransInfo,PayTimestamp,TransNo,Sender,Bank,PaidTo,Amount,PayDate,EPayPic,Status) 
                        VALUES (@Sub,@Amount,@CtrlNo,NOW(),0,@Sender,@Bank,@PaidTo,@Amount,@Date,@PicNo,0)",
                        PSub, PAmount, PCtrlNo, PAssessNo, PBank, PPaid, PPayAmount, PDate, PPic);
                    return TWebApi.TWebUtil.OkJson("Payment saved, will be verified by admin later.");
                }
                else {
                    connection.ExecNonQuery(@"
                        UPDATE ExpPays SET TransNo=@Id,Sender=@Sender,Bank=@Bank,PaidTo=@PaidTo,Amount=@Amount,PayDate=@Date,EPayPic=@PicNo WHERE TransNo=@Id",
                        ValtaRia.TConnection.Parameter("Id", MySqlDbType.UInt32, PrevTransNo), PAssessNo, PBank, PPaid, PPayAmount, PDate, PPic);
                    return TWebApi.TWebUtil.OkJson("Payment updated, will be verified by admin later.");
                }
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }
    }
}
