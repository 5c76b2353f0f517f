using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web.Http;
using MessagePack;
using Database;
using TCommon;
using ValtaRia;
using TCtrl;
using TSiaControllers;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController
    {
        public class RequestFailedSubjPayment
        {
            public uint Sub;
            public ushort Period;
            public uint ReceiptNo;
            public decimal Amount;
            public uint ReceiptPic;
        }

        public class RequestFailedSubjPaymentVerify
        {
            public uint Id;
            public ushort Verifier;
        }

        public class RequestFixAdjNosGap
        {
            public ushort Period;
        }

        public class RequestAssByFee
        {
            public int Start;
            public int End;
            public ushort Period;
            public byte Level;
            public ushort Fee;
            public byte Dept;
            public byte Validated;
        }

        public class RequestSummaryCol
        {
            public int Start;
            public int End;
            public ushort Period;
            public byte Level;
            public byte Dept;
        }

        public class RequestColByFee
        {
            public int Start;
            public int End;
            public ushort Period;
            public ushort Fee;
            public byte Dept;
        }

        public class RequestAssessLockUnlock
        {
            public uint Sub;
            public ushort Period;
            public byte AssessLock;
            public ushort UserId;
            public byte UserType;
            public byte ActForm;
        }

        public class RequestGeneralLedger
        {
            public ushort Coa;
            public int Start;
            public int End;
            public byte Fund;
            public byte Service;
            public byte Dept;
        }

        public class RequestRecDet
        {
            public uint ReceiptNo;
            public int Start;
            public int End;
            public ushort Fee;
        }

        public class RequestRepColDep
        {
            public int Start;
            public int End;
            public string Cond;
        }

        public class RepColDepRec
        {
            public uint ReceiptNo;
            public uint Sub;
            public int Date;
            public byte Cancelled;
            public ushort Fee;
            public byte Fund;
            public decimal Amount;
        }

        public class AgingData
        {
            public int Date;
            public ushort Period;
            public byte Dept;
            public decimal Amount;
        }

        public class RequestAgingRec
        {
            public byte Type;
            public string Cond;
            public byte Aging;
        }

        public class RequestAccRecEnr
        {
            public ushort Period;
            public string Cond;
            public bool Address;
        }

        public class RequestBillPeriod
        {
            public byte Level;
            public ushort Course;
        }

        public class RequestGrantEnrolled
        {
            public ushort Period;
            public ushort Discount;
            public byte Level;
            public byte Year;
            public byte RowOrder;
            public byte Validate;
            public int Date;
            public ushort User;
        }

        public class RequestAssessPeriod
        {
            public byte Level;
            public ushort Course;
        }

        public class RequestCopyAssDet
        {
            public ushort fromPeriod;
            public ushort toPeriod;
        }

        public class RequestAssess
        {
            public uint Sub;
            public ushort Period;
            public byte Option;
            public byte ParentFee;
        }

        public class RequestReassess
        {
            public ushort Period;
            public ushort Discount;
            public string Cond;
            public int ProgressId;
        }

        public class RequestStmtAcct
        {
            public uint Sub;
            public ushort Period;
            public int PStart;
            public byte OrderByDate;
            public byte MultiCampus;
            public byte ShortDesc;
            public byte OrFeeCodes;
        }

        public class RequestAmountDue
        {
            public uint Sub;
            public ushort Period;
            public int Date;
            public bool GetPeriodName;
        }

        public class RequestAmountDues
        {
            public ushort Period;
            public int Date;
            public uint[] Subs;
        }

        [MessagePackObject]
        public class BankExpPayRec
        {
            [Key(0)]
            public byte Id;
            [Key(1)]
            public string Name;
            [Key(2)]
            public byte Payment;
            [Key(3)]
            public byte PayTo;
            [Key(4)]
            public string Prefix;
            [Key(5)]
            public string AcctNo;
        }

        public class RequestViewExpPay
        {
            public bool Student;
            public uint Sub;
            public uint ReceiptNo;
            public int Start;
            public int End;
            public byte Payment;
            public byte PayTo;
        }

        public class RequestEWalletLedger
        {
            public uint Sub;
            public int Start;
            public int End;
        }

        public class RequestEPayVerify
        {
            public uint Id;
            public ushort Verifier;
        }

        public class RequestExpPay
        {
            public uint Sub;
            public byte Payment;
            public string ControlNo;
            public string Sender;
            public byte Bank;
            public byte PayTo;
            public decimal Amount;
            public uint EPayPic;
        }

        private static readonly TConnection connection = new TConnection();

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("failedsubjprevperiodcount")]
        public async Task<IHttpActionResult> FailedSubjPrevPeriodCount()
        {
            try
            {
                var req = await TWebUtil.RequestJson<uint>(this.Request);

                if (Lookup.GetByte(Lookup.GetRowX(Lookup.Table_Setup, 1), Lookup.Table_Setup, Lookup.Field_PayFailedSubj) == 0)
                {
                    return TWebUtil.OkJson(new
                    {
                        Period = 0,
                        PeriodName = string.Empty,
                        SubjCount = 0
                    });
                }

                var sc = Lookup.SubCache.GetOrAddX(req);

                Enroll.GetEnrollPeriod(connection, sc.Level, sc.Course, out ushort enlPeriod, out byte enlPeriodType);
                var res = Grade.FailedSubjCount(connection, req, enlPeriod);

                return TWebUtil.OkJson(new
                {
                    Period = res.Item1,
                    PeriodName = Lookup.GetStringX(Lookup.Table_Period, Lookup.Field_Name, res.Item1),
                    SubjCount = res.Item2
                });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("failedsubjpayment")]
        public async Task<IHttpActionResult> FailedSubjPayment()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestFailedSubjPayment>(this.Request);
                var ctrl = new TFailedSubjPayment(connection);

                ctrl.Record.Editing(TEdit.Insert);

                ctrl.Record.Sub.Value = req.Sub;
                ctrl.Record.Period.Value = req.Period;
                ctrl.Record.ReceiptNo.Value = req.ReceiptNo;
                ctrl.Record.Amount.Value = req.Amount;
                ctrl.Record.ReceiptPic.Value = req.ReceiptPic;
                ctrl.Record.UploadedOn.Value = DateTime.Now;

                Track track = Track.New(connection, "E-Learning Failed Subj Payment");

                ctrl.AddTrack = () => track.AddLine(connection);
                ctrl.ExtValidate = () =>
                {
                    if (!ctrl.Record.ReceiptNo.Changed && !ctrl.Record.ReceiptPic.Changed)
                    {
                        return TReplyCode.NoAction;
                    }
                    return TReplyCode.Ok;
                };
                ctrl.Execute();

                return TWebUtil.OkJson(ctrl.TrackSeq.AsInt);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("failedsubjpaymentverify")]
        public async Task<IHttpActionResult> FailedSubjPaymentVerify()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestFailedSubjPaymentVerify>(this.Request);
                var ctrl = new TFailedSubjPaymentVerify(connection, req.Id, req.Verifier);

                ctrl.Execute();

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("fixadjnosgap")]
        public async Task<IHttpActionResult> FixAdjNosGap()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestFixAdjNosGap>(this.Request);

                List<ushort> EnlPeriods = new List<ushort>();
                List<byte> Types = new List<byte>();
                List<ushort> Fees = new List<ushort>();
                List<ushort> AssFees = new List<ushort>();
                List<ushort> OptFees = new List<ushort>();
                List<ushort> Codes = new List<ushort>();
                List<uint> Count = new List<uint>();

                var num = Lookup.GetString(Lookup.Table_Num, 125, Lookup.Field_DescA);

                if (num.Length > 0)
                {
                    var arr = num.Split(new char[] { '^' });

                    for (var i = 0; i < arr.Length; i += 8)
                    {
                        if (ushort.Parse(arr[i]) < req.Period)
                            continue;

                        EnlPeriods.Add(ushort.Parse(arr[i]));
                        Types.Add(byte.Parse(arr[i + 1]));
                        Fees.Add(ushort.Parse(arr[i + 2]));
                        AssFees.Add(ushort.Parse(arr[i + 3]));
                        Count.Add(uint.Parse(arr[i + 5]));

                        if (connection.GetInteger($"select count(*) from {TableName.AeeOpt} where {AeeOpt.Period} = {arr[i]} and {AeeOpt.Option} = {arr[i + 2]}") == 0)
                        {
                            OptFees.Add(0);
                            Codes.Add(0);
                        }
                        else
                        {
                            OptFees.Add(ushort.Parse(arr[i + 6]));
                            Codes.Add(ushort.Parse(arr[i + 7]));
                        }
                    }
                }

                for (int i = 0; i < EnlPeriods.Count; i++)
                {
                    var rec = new TRecordList<AssessHelper.Data>(connection, TableName.Ass);
                    var counter = 0;

                    rec.Add($"select * from {TableName.Ass} where ({Ass.EnlPeriod} = {EnlPeriods[i]}) and " +
                        $"({Ass.Type} = {Types[i]}) and ({Ass.Fee} = {Fees[i]}) and " +
                        $"({Ass.AssFee} = {AssFees[i]}) and ({Ass.OptFee} = {OptFees[i]}) and " +
                        $"({Ass.Code} = {Codes[i]}) and ({Ass.Adjust} > 0) and ({Ass.AdjNo} = {Count[i]}) order by {Ass.Sub}, {Ass.Period}");

                    if (rec.Count == 0)
                        continue;

                    for (uint j = 1; j < Count[i]; j++)
                    {
                        if ((counter >= rec.Count) || (rec[counter].AdjNo != j))
                        {
                            int t = TCompare.Substring(rec, Ass.Index_Key, false, rec[0].Sub, false);
                            TRecordList<AssessHelper.Data> rec1 = new TRecordList<AssessHelper.Data>(connection, TableName.Ass);

                            for (int s = t; s < rec.Count; s++)
                            {
                                if (rec[s].Sub != rec[0].Sub)
                                    break;

                                rec1.AddReference(rec[s]);
                            }

                            if (rec1.Find(Ass.AdjustNo, j) == 0)
                            {
                                counter = t;
                                break;
                            }

                            rec1.Destroy();
                        }

                        ++counter;
                    }

                    for (int j = (int)Count[i]; j < rec.Count; j++)
                    {
                        rec[j].Adjust = 0;
                        rec.Write(j);
                    }
                }

                Lookup.UpdateLookupList("Billing Setup");

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("assbyfee")]
        public async Task<IHttpActionResult> AssByFee()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAssByFee>(this.Request);
                var ctrl = new TAssByFee();

                ctrl.Execute(connection, req.Start, req.End, req.Period, req.Level, req.Fee, req.Dept, req.Validated);

                return TWebUtil.OkJson(ctrl.Subs.ToArray());
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("subjectcharges")]
        public async Task<IHttpActionResult> SubjectCharges()
        {
            try
            {
                var req = await TWebUtil.RequestJson<uint>(this.Request);
                var table = TAssessmentHelper.GetSubjectCharges(connection, req);

                return TWebUtil.OkCache(table);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("summarycol")]
        public async Task<IHttpActionResult> SummaryCol()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestSummaryCol>(this.Request);
                var ctrl = new TSummaryCol();

                ctrl.Execute(connection, req.Start, req.End, req.Period, req.Level, req.Dept);

                return TWebUtil.OkJson(ctrl.GetCollections());
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("colbyfee")]
        public async Task<IHttpActionResult> ColByFee()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestColByFee>(this.Request);
                var errors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var data = new List<Receipt.CollectionByFee>();
                var ctrl = new TCollectionByFee();
                var table = $"\"{TableName.Rcp}\" a";

                var list = new System.Collections.Specialized.NameValueCollection
                {
                    { "@From", TExpression.FormatDateTime(req.Start) },
                    { "@To", TExpression.FormatDateTime(req.End) }
                };

                if (req.Period > 0)
                {
                    table+= $" join \"{TableName.SubBill}\" sb on sb.\"{SubBill.Sub}\" = a.\"{Rcp.Sub}\" and sb.\"{SubBill.Period}\" = @Period";
                    list["@Period"] = req.Period.ToString();
                }

                if (req.Dept > 0)
                {
                    table += $" join \"{TableName.Sub}\" sd on sd.\"{Sub.No}\" = a.\"{Rcp.Sub}\" and sd.\"{Sub.Department}\" = @Dept";
                    list["@Dept"] = req.Dept.ToString();
                }

                var result = connection.QueryResult($"select a.\"{Rcp.Receipt}\", a.\"{Rcp.Sub}\", a.\"{Rcp.Date}\", a.\"{Rcp.Cancelled}\", " +
                    $"b.\"{RcpDet.Fee}\", b.\"{RcpDet.Fund}\", b.\"{RcpDet.Amount}\" from {table} join \"{TableName.RcpDet}\" b on " +
                    $"b.\"{RcpDet.Receipt}\" = a.\"{Rcp.Receipt}\" and b.\"{RcpDet.Sub}\" = a.\"{Rcp.Sub}\" where a.\"{Rcp.Date}\" between {req.Start} and {req.End} " +
                    $"order by a.\"{Rcp.Date}\"", list);

                while (result.Reader.Read())
                {
                    var obj = new RepColDepRec
                    {
                        ReceiptNo = result.Reader.GetUInt32(0),
                        Sub = result.Reader.GetUInt32(1),
                        Date = result.Reader.GetInt32(2),
                        Cancelled = result.Reader.GetByte(3),
                        Fee = result.Reader.GetUInt16(4),
                        Fund = result.Reader.GetByte(5),
                        Amount = result.Reader.GetDecimal(6)
                    };

                    if (!ctrl.AddReceipt(obj.ReceiptNo, obj.Sub, obj.Date, obj.Cancelled, out Receipt.CollectionByFee detail, out string err))
                    {
                        errors.Add(err);
                        continue;
                    }

                    if (!ctrl.AddReceiptDet(detail, obj.Fee, obj.Fund, obj.Amount, out err))
                    {
                        errors.Add(err);
                        continue;
                    }

                    data.Add(detail);
                }
                result.Finish();

                return TWebUtil.OkJson(new
                {
                    Data = data,
                    Error = errors.Count == 0 ? string.Empty : errors.Aggregate((a, b) => $"{a}, {b}")
                });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("assesslockunlock")]
        public async Task<IHttpActionResult> AssessLockUnlock()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAssessLockUnlock>(this.Request);
                var ctrl = new TAssessLockUnlock();

                ctrl.Execute(connection, req.Sub, req.Period, req.AssessLock == 1,
                    "E-learning Update Assessment Lock", req.UserId, req.UserType, 0, req.ActForm);

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("generalledger")]
        public async Task<IHttpActionResult> GeneralLedger()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestGeneralLedger>(this.Request);
                var ctrl = new TGeneralLedger();

                ctrl.Execute(connection, req.Coa, req.Start, req.End, req.Fund, req.Service, req.Dept);

                return TWebUtil.OkJson(ctrl.Data);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public class RequestListOfGrantees
        {
            public uint Sub;
            public ushort Year;
            public ushort Discount;
            public DateTime StartDate;
            public DateTime EndDate;
            public byte Level;
            public ushort Course;
            public byte Status;
            public ushort Type;
            public byte SortBy;
        }  
            
        [HttpPost]
        [Route("listofgrantees")]
        public async Task<IHttpActionResult> ListOfGrantees()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestListOfGrantees>(this.Request);

                var result = await Task.Run(() =>
                {
                    // Adjust parameters for the call.
                    if (req.Level == 0)
                        req.Level = 255;
                    if (req.Course == 0)
                        req.Course = 65535;
                    if (req.Sub == 0)
                        req.Year = 0;

                    // Get the list of grantees.
                    var rec1 = Ass.ListOfGrantees.Get(connection, new Ass.ListOfGranteesArgs
                    {
                        Sub = req.Sub,
                        Year = req.Year,
                        Disc = req.Discount,
                        Start = req.StartDate,
                        End = req.EndDate,
                        Level = req.Level,
                        Course = req.Course,
                        Status = (Ass.StudentStatus)req.Status,
                        SortOrder = req.SortBy,
                        Type = req.Type
                    });

                    // Retrieve date related data.
                    string DateCond = $"(\"{StudentDiscLog.Sub}\" = @0) and " +
                        $"(\"{StudentDiscLog.Period}\" = @1) and " +
                        $"(\"{StudentDiscLog.DiscId}\" = @2) and " +
                        $"((\"{StudentDiscLog.ActedDate}\" between @3 and @4) or " +
                        $"(\"{StudentDiscLog.ActDate}\" between @3 and @4))";

                    TRecordList<StudentDiscLog.Data> rec2 = new TRecordList<StudentDiscLog.Data>
                    {
                        IsExist = false
                    };

                    for (int i = 0; i < rec1.Count; i++)
                    {
                        if (rec1[i].AssOpt == (int)Ass.StudentAssOptionCondition.NoParentAccount)
                            continue;

                        if (rec1[i].Info == 0)
                            continue;

                        StudentDiscLog.GetData(connection, rec2, $"select * from \"{TableName.StdDiscLog}\" where {DateCond}",
                            rec1[i].Sub, (ushort)rec1[i].Year, (ushort)rec1[i].Grantee, req.StartDate, req.EndDate, Lookup.StartOfTime);
                    }

                    return (rec1.ToArray(), rec2.ToArray(), Lookup.Coas.ToArray());
                });

                return TWebUtil.OkJson(result);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public class RequestJournalSum
        {
            public int Start;
            public int End;
            public ushort Period;
            public byte DoVoid;
            public uint JournalId;
            public byte DocType;
            public bool IsDept;
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("journalsum")]
        public async Task<IHttpActionResult> JournalSum()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestJournalSum>(this.Request);
                var track = Track.New(connection, "JournalEntry");

                return TWebUtil.OkJson(new
                {
                    Sum = new TJournalSum(connection).Execute(req.Start, req.End, req.Period, req.DoVoid == 1, track),
                    TrackSeq = track.TrackSeq
                });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public class RequestMergeAssessNo
        {
            public List<uint> Subs;
            public ushort Period;
            public byte AssessNo;
            public ushort UserId;
            public byte UserType;
            public byte ActForm;
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("mergeassessno")]
        public async Task<IHttpActionResult> MergeAssessNo()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestMergeAssessNo>(this.Request);

                global::Assessment.MergeAssessNo(connection, new HashSet<uint>(req.Subs), req.Period, req.AssessNo);

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("listrecdet")]
        public async Task<IHttpActionResult> ListRecDet()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestRecDet>(this.Request);

                var res = await Task.Run(() => new
                {
                    Rcp = new TSearchGrid(connection, TableName.Rcp, Rcp.Sub,
                        $"select * from {TableName.Rcp} where {TCondition.FromQuickFilter(req.ReceiptNo, Rcp.Receipt)} and {Rcp.Date} between {req.Start} and {req.End}",
                        p => p.Items.Add(Rcp.Receipt).Items.Add(Rcp.Date).Items.Add(Rcp.PrintDate).Items.Add(Rcp.Sub)).Execute(),
                    RcpDet = new TSearchGrid(connection, TableName.RcpDet, new string[] { RcpDet.Receipt, RcpDet.Sub }, req.Fee == 0
                        ? $"select * from {TableName.RcpDet}" : $"select * from {TableName.RcpDet} where {RcpDet.Fee} = {req.Fee}",
                        p => p.Items.Add(RcpDet.Receipt).Items.Add(RcpDet.Sub).Items.Add(RcpDet.Fee).Items.Add(RcpDet.Fund).Items.Add(RcpDet.Amount)).Execute(),
                    Sub = connection.GetTable($"select \"{Sub.No}\", \"{Sub.Name}\" from \"{TableName.Sub}\""),
                    DocInfo = connection.GetTable($"select \"{DocInfo.Div}\", \"{DocInfo.DocFund}\", \"{DocInfo.DocSvc}\", \"{DocInfo.DocInfo1}\", \"{DocInfo.DocInfo2}\", \"{DocInfo.DocInfo3}\" from \"{TableName.DocInfo}\"")
                });

                return TWebUtil.OkJson(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("repostrecdet")]
        public async Task<IHttpActionResult> RepostRecDet()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestRecDet>(this.Request);
                var ctrl = new TRepostRecDet();

                ctrl.Execute(connection, req.Start, req.End, req.ReceiptNo, req.Fee);

                return TWebUtil.OkJson(ctrl.Data);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("repcoldep")]
        public async Task<IHttpActionResult> RepColDep()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestRepColDep>(this.Request);
                var recs = new ConcurrentQueue<(uint, ushort, byte, decimal)>();
                var ctrl = new TRepColDep();
                var table = $"\"{TableName.Rcp}\" a";

                var list = new System.Collections.Specialized.NameValueCollection
                {
                    { "@From", TExpression.FormatDateTime(req.Start) },
                    { "@To", TExpression.FormatDateTime(req.End) }
                };

                if (!string.IsNullOrEmpty(req.Cond))
                {
                    foreach (var l in req.Cond.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var items = l.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        list.Set(items[0], items[1]);
                    }
                }

                if (list.AllKeys.Contains("@Period"))
                {
                    table += $" join \"{TableName.SubBill}\" sb on sb.\"{SubBill.Sub}\" = a.\"{Rcp.Sub}\" and sb.\"{SubBill.Period}\" = @Period";
                }

                else if (list.AllKeys.Contains("@Dept"))
                {
                    table += $" left join \"{TableName.SubBill}\" sb on sb.\"{SubBill.Sub}\" = a.\"{Rcp.Sub}\" and a.\"{Rcp.Period}\" = {Lookup.GetUShortX(Lookup.Table_SubBillControl, Lookup.Field_RegularPeriod)}";
                }

                var data = new List<RepColDepRec>();
                var result = connection.QueryResult($"select a.\"{Rcp.Receipt}\", a.\"{Rcp.Sub}\", a.\"{Rcp.Date}\", a.\"{Rcp.Cancelled}\", " +
                    $"b.\"{RcpDet.Fee}\", b.\"{RcpDet.Fund}\", b.\"{RcpDet.Amount}\" from {table} join \"{TableName.RcpDet}\" b on " +
                    $"b.\"{RcpDet.Receipt}\" = a.\"{Rcp.Receipt}\" and b.\"{RcpDet.Sub}\" = a.\"{Rcp.Sub}\" where a.\"{Rcp.Date}\" between @From and @To " +
                    $"order by a.\"{Rcp.Date}\"", list);

                while (result.Reader.Read())
                {
                    data.Add(new RepColDepRec
                    {
                        ReceiptNo = result.Reader.GetUInt32(0),
                        Sub = result.Reader.GetUInt32(1),
                        Date = result.Reader.GetInt32(2),
                        Cancelled = result.Reader.GetByte(3),
                        Fee = result.Reader.GetUInt16(4),
                        Fund = result.Reader.GetByte(5),
                        Amount = result.Reader.GetDecimal(6)
                    });
                }
                result.Finish();

                Parallel.ForEach(data, (i) =>
                {
                    recs.Enqueue((i.ReceiptNo, i.Fee, i.Fund, i.Amount));
                });
                ctrl.Execute(connection, req.Start, req.End, list);
                ctrl.CsPerRec(recs);
                ctrl.ReportCs();

                return TWebUtil.OkJson(new
                {
                    Data = data,
                    Ctrl = ctrl.GetRes(),
                    Cancel = ctrl.GetCancel()
                });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("agingrec")]
        public async Task<IHttpActionResult> AgingRec1()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAgingRec>(this.Request);
                var table = $"\"{TableName.SubBill}\" join \"{TableName.Sub}\" on \"{TableName.Sub}\".\"{Sub.No}\" = \"{TableName.SubBill}\".\"{SubBill.Sub}\" " +
                    $"join \"{TableName.StdTag}\" on \"{TableName.StdTag}\".\"{StdTag.Sub}\" = \"{TableName.SubBill}\".\"{SubBill.Sub}\" and " +
                    $"\"{TableName.StdTag}\".\"{StdTag.Period}\" = \"{TableName.SubBill}\".\"{SubBill.Period}\"";
                var cols = $"\"{TableName.SubBill}\".\"{SubBill.Period}\", \"{TableName.Sub}\".\"{Sub.Department}\"";
                var subCond = string.Empty;
                var list = new System.Collections.Specialized.NameValueCollection();

                if (!string.IsNullOrEmpty(req.Cond))
                {
                    foreach (var l in req.Cond.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var items = l.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        list.Set(items[0], items[1]);
                    }
                }

                if (list.AllKeys.Contains("@Sub"))
                {
                    subCond = $"and \"{TableName.SubBill}\".\"{SubBill.Sub}\" = @Sub";
                }

                if (list.AllKeys.Contains("@Period"))
                {
                    subCond += $" and \"{TableName.SubBill}\".\"{SubBill.Period}\" = @Period";
                }

                var result = new
                {
                    Data = default(List<AgingData>), Dues = default(Dictionary<ushort, string>),
                    Deps = default(Dictionary<byte, string>), Aging = default(List<Lookup.AgingDue>),
                    Max = default(byte), Total = default(decimal)
                };

                if (req.Type == 0)
                {
                    TAgingRec.ByDept(connection, req.Aging, subCond, list, ref table, cols, (rec) =>
                    {
                        result = new
                        {
                            Data = rec.Data, Dues = rec.Dues, Deps = rec.Deps, Aging = rec.Aging,
                            Max = rec.Max, Total = rec.Total
                        };
                    });
                }
                else
                {
                    TAgingRec.BySummary(connection, req.Aging, subCond, list, ref table, cols, (rec) =>
                    {
                        result = new
                        {
                            Data = rec.Data, Dues = rec.Dues, Deps = rec.Deps, Aging = rec.Aging,
                            Max = rec.Max, Total = rec.Total
                        };
                    });
                }

                return TWebUtil.OkJson(result);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("accrecenr")]
        public async Task<IHttpActionResult> AccRecEnr()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAccRecEnr>(this.Request);

                var cf = hDaoAccount.GetCf(req.Cond, out TableName tbEnroll, out string fEnroll);

                var res = await Task.Run(() => new
                {
                    Data = AeCtabAcc.ListData(connection, req.Period, req.Address,
                        PeriodHelper.SubBill(connection, true, TableName.Sub, TableName.SubCt, tbEnroll, fEnroll, cf)),
                    Subj = new
                    {
                        Sub = Lookup.GetUInt32(Lookup.Table_Subj, 1u, Lookup.Field_SubCode, 0U),
                        Name = Lookup.GetString(Lookup.Table_Subj, 1u, Lookup.Field_SubName),
                        Abbrev = Lookup.GetString(Lookup.Table_Subj, 1u, Lookup.Field_Abbrev),
                        Street = Lookup.GetString(Lookup.Table_Subj, 1u, Lookup.Field_ContactStreet),
                        Contact = Lookup.GetString(Lookup.Table_Subj, 1u, Lookup.Field_ContactNo)
                    },
                    Aging = Lookup.AgingDues,
                    Deps = Lookup.Depts
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("billperiod")]
        public async Task<IHttpActionResult> BillPeriod()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestBillPeriod>(this.Request);

                var res = await Task.Run(() =>
                {
                    var simplified = new List<Period.Billing[]>();
                    var day = TDate.Now;
                    var periods = Period.BillingPeriods.Get(connection).Where(i =>
                        (i.BillPrefix == 0 || i.BillPrefix == req.Level) &&
                        (i.Course == 0 || i.Course == req.Course) &&
                        (i.BillStart <= day && i.AssessEnd >= day)).ToArray();

                    foreach (var p in periods)
                    {
                        simplified.Add(new Period.Billing[] {
                            new Period.Billing {
                                Desc = $"{p.Desc} - ASSESSMENT Date: {TDate.MkTimeDDMMMYYYY(p.AssessStart)} - {TDate.MkTimeDDMMMYYYY(p.AssessEnd)} ",
                                AssessStart = p.AssessStart,
                                AssessEnd = p.AssessEnd
                            },
                            new Period.Billing {
                                Desc = $"{p.Desc} - ADDITIONAL ASSESSMENT Date: {TDate.MkTimeDDMMMYYYY(p.AddtlAssessStart)} - {TDate.MkTimeDDMMMYYYY(p.AddtlAssessEnd)}",
                                AssessStart = p.AddtlAssessStart,
                                AssessEnd = p.AddtlAssessEnd
                            }
                        });
                    }

                    return simplified.ToArray();
                });

                return TWebUtil.OkJson(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("billsched")]
        public async Task<IHttpActionResult> BillSched()
        {
            try
            {
                var now = DateTime.Now.AddDays(-2).ToString("MM/dd/yyyy");

                var res = await Task.Run(() => new
                {
                    Period = Period.BillSched.GetPeriod(connection, now),
                    Data = Period.BillSched.GetSchedsFromNow(connection, now)
                });

                return TWebUtil.OkJson(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("grantenrolled")]
        public async Task<IHttpActionResult> GrantEnrolled()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestGrantEnrolled>(this.Request);

                var result = await Task.Run(() => new
                {
                    Rec1 = TGrantEnrolled.Get(connection, req.Period, req.Discount, req.Level, req.Year, req.RowOrder,
                        (TGrantEnrolled.ValidateBy)req.Validate, req.Date, user: req.User),
                    Coas = Lookup.Coas.ToArray()
                });

                return TWebUtil.OkJson(result);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("assessperiod")]
        public async Task<IHttpActionResult> EnrollPeriod()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAssessPeriod>(this.Request);

                var res = await Task.Run(() =>
                {
                    var enroll = connection.GetArray($"select \"{AeePeriod.Period}\", \"{AeePeriod.Prefix}\" from \"{TableName.AeePeriod}\" where '{TDate.Now}' between \"{AeePeriod.AssessStartDate}\" and \"{AeePeriod.AssessEndDate}\"");
                    var plist = new Dictionary<ushort, List<string>>();
                    var p = Lookup.GetString(Lookup.Table_Setup, 1u, Lookup.Field_PaymentPrefixes).Split(new char[] { '^' }, StringSplitOptions.RemoveEmptyEntries);
                    var periods = new List<Period.AssessmentPeriod>();

                    // Build payment prefixes dictionary.
                    foreach (var e in enroll)
                    {
                        plist[(ushort)e[0]] = new List<string>(p);
                    }

                    var rs = connection.QueryResult($"select * from \"{TableName.AeePeriod}\" where '{TDate.Now}' between \"{AeePeriod.AssessStartDate}\" and \"{AeePeriod.AssessEndDate}\" order by \"{AeePeriod.Period}\" asc");
                    var fields = SchemaInfo.GetFieldList(connection.DataConnection as IDataConnection, TableName.AeePeriod);
                    while (rs.Reader.Read())
                    {
                        var data = new Period.AssessmentPeriod();
                        var prefixes = new List<string>();

                        foreach (var f in fields)
                        {
                            switch (f.FieldName)
                            {
                                case AeePeriod.Period:
                                    data.Period = rs.Reader.GetUInt16(AeePeriod.Period);
                                    break;
                                case AeePeriod.EnlPeriod:
                                    data.EnlPeriod = rs.Reader.GetUInt16(AeePeriod.EnlPeriod);
                                    break;
                                case AeePeriod.AssessStartDate:
                                    data.AssessStartDate = rs.Reader.GetInt32(AeePeriod.AssessStartDate);
                                    break;
                                case AeePeriod.AssessEndDate:
                                    data.AssessEndDate = rs.Reader.GetInt32(AeePeriod.AssessEndDate);
                                    break;
                            }
                        }

                        // merge the payment prefixes.
                        foreach (var k in plist.Keys)
                        {
                            if (global::Assessment.GetAllPrefixes(k).Intersect(plist[k]).Count() == 0)
                            {
                                plist[k].Add(p[0]);
                            }

                            prefixes.AddRange(plist[k]);
                        }
                        data.Prefixes = prefixes.Distinct().ToArray();

                        periods.Add(data);
                    }
                    rs.Finish();

                    periods.RemoveAll(x => !TAssessment.CanEnroll(connection, x.Period, req.Level, req.Course));

                    return new
                    {
                        Data = periods.ToArray(),
                        Types = Period.EnrollTypes.Get(connection)
                    };
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("coamaxno")]
        public async Task<IHttpActionResult> CoaMaxNo()
        {
            try
            {
                var req = await TWebUtil.RequestJson<ushort>(this.Request);

                var res = await Task.Run(() => new
                {
                    MaxNo = global::Assessment.LastInstCoaDetNo(connection, req) + 1
                });

                return TWebUtil.OkJson(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("copyassdet")]
        public async Task<IHttpActionResult> CopyAssDet()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestCopyAssDet>(this.Request);
                var ctrl = new TCopyAssessDet();

                ctrl.Execute(connection, req.fromPeriod, req.toPeriod);

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("assess")]
        public async Task<IHttpActionResult> Assessment()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAssess>(this.Request);

                AssessHelper.TwAssessOption option;

                switch (req.Option)
                {
                    default:
                        option = AssessHelper.TwAssessOption.AddMissingFeesAndCollsAndFees;
                        break;
                    case 1:
                        option = AssessHelper.TwAssessOption.AddMissingFeesAndCollsOnly;
                        break;
                    case 2:
                        option = AssessHelper.TwAssessOption.RemoveAllFeesAndCollsAndRecreate;
                        break;
                }

                var result = AssessHelper.StudentAssessment(connection, req.Sub, req.Period, option);

                if (result == TReplyCode.Cancel)
                {
                    PopupException TShowException = new PopupException();

                    TShowException.ShowMessage("Subject has been assessed for this period before.", 430, 160, 1000);

                    return TWebUtil.OkJson(new
                    {
                        Code = result,
                        Subs = new[] { req.Sub }
                    });
                }

                return TWebUtil.OkJson(new
                {
                    Code = result,
                    Subs = new[] { req.Sub }
                });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("reassess")]
        public async Task<IHttpActionResult> Reassess()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestReassess>(this.Request);

                var result = await Task.Run(() =>
                {
                    var ctrl = new TReassess();
                    var lcg = new TLocalConfig("Graduate Students Assessment");
                    var page = Convert.ToUInt32(lcg.ReadNumber("Limit", 500));
                    var QStudent = $"select \"{TableName.Sub}\".\"{Sub.No}\" from \"{TableName.Sub}\" ";

                    var list = new System.Collections.Specialized.NameValueCollection
                    {
                        { "@Period", req.Period.ToString() },
                        { "@Dis", req.Discount.ToString() }
                    };

                    foreach (var l in req.Cond.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var items = l.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

                        list.Set(items[0], items[1]);
                    }

                    QStudent += $"join \"{TableName.StdTag}\" on \"{TableName.StdTag}\".\"{StdTag.Sub}\" = \"{TableName.Sub}\".\"{Sub.No}\" ";

                    if (list.AllKeys.Contains("@BillPeriod"))
                    {
                        QStudent += $"join \"{TableName.SubBill}\" on \"{TableName.SubBill}\".\"{SubBill.Sub}\" = \"{TableName.Sub}\".\"{Sub.No}\" ";
                    }

                    if (list.AllKeys.Contains("@Excluded"))
                    {
                        foreach (var lx in list["@Excluded"].Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var alias = lx.Replace("\"", "\"\"");

                            QStudent += $"left join \"{TableName.Temp}\" as \"{alias}\" on \"{alias}\".\"{Temp.Sub}\" = \"{TableName.Sub}\".\"{Sub.No}\" ";
                        }
                    }

                    QStudent += $" where ({TCondition.BuildStatement(list, false)}) and " +
                        $"\"{TableName.Sub}\".\"{Sub.Status}\" = 3 and " +
                        $"\"{TableName.StdTag}\".\"{StdTag.Period}\" = @Period and " +
                        $"\"{TableName.StdTag}\".\"{StdTag.Grantee}\" > 0 and " +
                        $"\"{TableName.StdTag}\".\"{StdTag.DiscCode}\" > 0 and " +
                        $"\"{TableName.StdTag}\".\"{StdTag.DiscCode}\" <> @Dis and " +
                        $"\"{TableName.StdTag}\".\"{StdTag.Sub}\" >= @Sub1 and \"{TableName.StdTag}\".\"{StdTag.Sub}\" <= @Sub2 and " +
                        $"\"{TableName.Sub}\".\"{Sub.No}\" >= @Sub1 and \"{TableName.Sub}\".\"{Sub.No}\" <= @Sub2 " +
                        $"order by \"{TableName.Sub}\".\"{Sub.No}\"";

                    int prog = Tools.ObjFromId<Progress>(connection, req.ProgressId).Init("Reassessment Progress", req.ProgressId);
                    TProgressUpdate progress = new TProgressUpdate(prog);
                    Tools.ObjFromId<Progress>(connection, prog).Message = "Counting students to be reassesed";

                    return ctrl.Run(connection, QStudent, list, TableName.Sub, Sub.No, page, (a, b, c, d, e, f) =>
                    {
                        foreach (var s in b)
                        {
                             AssessHelper.TwReassess option;

                            switch (req.Discount)
                            {
                                default:
                                    option = AssessHelper.TwReassess.AddMissingFeesAndCollsAndFees;
                                    break;
                                case 1:
                                    option = AssessHelper.TwReassess.AddMissingFeesAndCollsOnly;
                                    break;
                                case 2:
                                    option = AssessHelper.TwReassess.RemoveAllFeesAndCollsAndRecreate;
                                    break;
                            }

                            progress.Update(9, $"{f}/{e} reassessing {s}");

                            AssessHelper.StudentReassessment(connection, req.Cond, list, option, false,
                                hdao: new hDaoAccount(), filters: new[] { ("@Sub1", new[] { s + "", s + "" }) });
                        }

                        return 0;
                    });
                });
                

                return TWebUtil.OkJson(result);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("stmtacct")]
        public async Task<IHttpActionResult> StmtAcct()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestStmtAcct>(this.Request);

                var res = await Task.Run(() =>
                {
                    var ctrl = new TStmtOfAccount();
                    var sub = connection.GetRow($"select \"{TableName.Sub}\".\"{Sub.No}\", \"{TableName.Sub}\".\"{Sub.Name}\", \"{TableName.Sub}\".\"{Sub.Status}\", \"{TableName.Sub}\".\"{Sub.Level}\", \"{TableName.Sub}\".\"{Sub.Course}\", \"{TableName.Sub}\".\"{Sub.Department}\", " +
                            $"\"{TableName.SubBill}\".\"{SubBill.Sub}\", \"{TableName.SubBill}\".\"{SubBill.CompTag}\" from \"{TableName.SubBill}\" join \"{TableName.Sub}\" on " +
                            $"\"{TableName.Sub}\".\"{Sub.No}\" = \"{TableName.SubBill}\".\"{SubBill.Sub}\" where \"{TableName.SubBill}\".\"{SubBill.Sub}\" = {req.Sub} and " +
                            $"\"{TableName.SubBill}\".\"{SubBill.Period}\" = {req.Period}");

                    if (sub.Count == 0)
                        return null;

                    var query1 = ctrl.StatementSQL(connection, req.Sub, req.Period, req.OrderByDate == 1, req.MultiCampus == 1);
                    var query2 = ctrl.AdjustmentSQL(connection, req.Sub, req.Period, req.OrderByDate == 1);
                    var fields = new[] { Journal.Blank, Journal.SOANo, Journal.Date, Journal.DocNo, Journal.Description, Journal.Debit, Journal.Credit, Journal.Balance,
                        Journal.StatementID, Journal.CampusCode, Journal.Time, Journal.TimeOrder };
                    var changers = new[] { FieldInfo.ChangeType.String, FieldInfo.ChangeType.String, FieldInfo.ChangeType.ToShortDate, FieldInfo.ChangeType.String,
                        FieldInfo.ChangeType.String, FieldInfo.ChangeType.Money, FieldInfo.ChangeType.Money, FieldInfo.ChangeType.Money, FieldInfo.ChangeType.String,
                        FieldInfo.ChangeType.String, FieldInfo.ChangeType.String };
                    var rownum = 0;
                    ushort campusNum = 0;
                    DateTime? balanceFrom = null;
                    DateTime balanceTo = DateTime.Now;
                    var rec = new TDataSet();
                    rec.AddField("#CampusCode");
                    rec.AddField("#ColYear");
                    rec.AddField("#OrderBy");
                    rec.AddField("#Period");
                    rec.AddField("#Program");
                    rec.AddField("#Name");

                    if (req.MultiCampus == 1)
                    {
                        var row = connection.GetRow($"select \"{TableName.Ses}\".\"{Ses.CampusCode}\", \"{TableName.Cpu}\".\"{Cpu.Abbrevation}\", \"{TableName.Period}\".\"{Period.Description}\", \"{TableName.Sub}\".\"{Sub.Status}\" from \"{TableName.Sub}\" join \"{TableName.Ses}\" on " +
                            $"\"{TableName.Ses}\".\"{Ses.Sub}\" = \"{TableName.Sub}\".\"{Sub.No}\" join \"{TableName.Period}\" on \"{TableName.Period}\".\"{Period.No}\" = \"{TableName.Ses}\".\"{Ses.Period}\" join \"{TableName.Cpu}\" on " +
                            $"\"{TableName.Cpu}\".\"{Cpu.No}\" = \"{TableName.Ses}\".\"{Ses.CampusCode}\" where \"{TableName.Sub}\".\"{Sub.No}\" = {req.Sub} order by \"{TableName.Ses}\".\"{Ses.CampusCode}\", " +
                            $"\"{TableName.Ses}\".\"{Ses.Period}\" limit 1");

                        if (row.Count > 0)
                        {
                            campusNum = row.GetUInt16("CampusCode");

                            ctrl.ResetStatement(campusNum);

                            balanceFrom = SOA.AccBalerance(connection, req.Sub, req.Period, req.PStart, 0, req.MultiCampus == 1, ref balanceTo);

                            if (!balanceFrom.HasValue)
                            {
                                rownum = 1;

                                rec.AddRow();
                            }

                            rec[rownum]["#CampusCode"] = row["Abbrevation"];
                            rec[rownum]["#ColYear"] = row["Description"];
                            rec[rownum]["#OrderBy"] = row["Status"];
                            rec[rownum]["#Period"] = req.Period;
                            rec[rownum]["#Program"] = sub.Get("Level") + sub.Get("Course");
                            rec[rownum]["#Name"] = sub.Get("Name");
                        }
                    }
                    else
                    {
                        balanceFrom = SOA.AccBalerance(connection, req.Sub, req.Period, req.PStart, 0, req.MultiCampus == 1, ref balanceTo);

                        if (!balanceFrom.HasValue)
                        {
                            rownum = 1;

                            rec.AddRow();
                        }

                        rec[rownum]["#CampusCode"] = 0;
                        rec[rownum]["#ColYear"] = 0;
                        rec[rownum]["#OrderBy"] = 0;
                        rec[rownum]["#Period"] = req.Period;
                        rec[rownum]["#Program"] = sub.Get("Level") + sub.Get("Course");
                        rec[rownum]["#Name"] = sub.Get("Name");
                    }

                    if (req.Period >= Tools.LookupNumber(Tools.TLookup.NUM, CheckPeriod.NumMonthlyChargesFrom))
                    {
                        if (SOA.HasMonthlyCharges(connection, req.Sub, ref balanceTo))
                        {
                            if (req.OrderByDate == 0)
                            {
                                query1 += $" union all {(global::Assessment.QueryMonthlyCharges(connection, req.Sub, ref balanceTo, false, ClientParam.GetLastYearMonthlyCharge(), ChargeOpt.EntireAmount, req.ShortDesc == 1, "(4)"))}";
                            }
                            else
                            {
                                query1 = $"{(global::Assessment.QueryMonthlyCharges(connection, req.Sub, ref balanceTo, false, ClientParam.GetLastYearMonthlyCharge(), ChargeOpt.EntireAmount, req.ShortDesc == 1, "(1)"))} union all {query1} ";
                            }
                        }
                    }

                    if (req.OrderByDate == 0)
                    {
                        query1 += $" union all {query2}";
                    }
                    else
                    {
                        query1 = $"{query2} union all {query1} ";
                    }

                    if (req.OrFeeCodes == 1)
                    {
                        query1 += " order by \"Date\" asc, \"_______________\" asc, \"______\" desc";
                    }
                    else
                    {
                        query1 += " order by \"Date\" asc, \"Kind\" desc";
                    }

                    var result = connection.QueryResult(query1);

                    var fields2 = SchemaInfo.GetFieldList(connection.DataConnection as IDataConnection, TableName.Pac);
                    var balance = string.Empty;
                    
                    while (result.Reader.Read())
                    {
                        var jrn = new TJournal.Print
                        {
                            SOANo = result.Reader.GetString("SOANo"),
                            StatementID = result.Reader.GetInt32("StatementID"),
                            Debit = result.Reader.GetDecimal("Debit"),
                            Credit = result.Reader.GetDecimal("Credit"),
                            TimeOrder = result.Reader.GetStringOrEmpty("TimeOrder"),
                            Time = result.Reader.GetStringOrEmpty("Time"),
                            Kind = result.Reader.GetUInt16OrDefault("Kind"),
                            Balance = (balance = result.Reader.GetStringOrEmpty("Balance"))
                        };
                        rec.AddRow();
                        rownum++;

                        foreach (var f in fields)
                        {
                            switch (f)
                            {
                                case Journal.Blank:
                                    rec[rownum]["________"] = f == Journal.Blank ? String.Empty : jrn.Get(f);
                                    break;
                                default:
                                    rec[rownum][f] = jrn.Get(f);
                                    break;
                            }
                        }
                    }
                    result.Finish();

                    if (balanceFrom.HasValue)
                    {
                        var temp = new Dictionary<string, string>();

                        foreach (var b in balance.ToString().Split(new[] { ',' }))
                        {
                            if (!temp.ContainsKey("main"))
                            {
                                temp["main"] = b;
                            }
                            else if (!temp.ContainsKey($"last-{b.Length}"))
                            {
                                temp[$"last-{b.Length}"] = b;
                            }
                            else
                            {
                                temp[$"{temp[$"last-{b.Length}"]},{b}"] = $"{temp[$"last-{b.Length}"]},{b}";
                                temp[$"last-{b.Length}"] = $"{temp[$"last-{b.Length}"]},{b}";
                            }
                        }

                        rec.InsertRow(1);
                        rec[1]["#CampusCode"] = campusNum;
                        rec[1][FieldInfo.Underscore(0, Journal.Fields.Length - 1, true)] = "BALANCE FORWARD";
                        rec[1][Journal.Balance] = temp.ContainsKey("main2") ? string.Empty : temp["main"];
                        rec[1]["__________"] = !temp.ContainsKey("main2") ? string.Empty : temp["main"];
                        rec[1]["___________"] = !temp.ContainsKey("last-13") ? string.Empty : temp["last-13"];
                        rec[1]["____________"] = !temp.ContainsKey("last-14") ? string.Empty : temp["last-14"];
                        rec[1][Journal.Time] = "8:85";
                        rec[1][Journal.TimeOrder] = "1";
                    }

                    var fields3 = new[] { Journal.Debit, Journal.Credit, Journal.Balance, "___________", "____________", "__________" };
                    var data = TGrid.BuildDisplayData(Journal.Blank, fields2, rec.AsJson(1000000), Journal.Description, ":::::::::_______________", "::::::::__________________", fields, changers, Journal.Time, "::::::::::::______",
                        FieldInfo.AutoAdd, ";;", req.ShortDesc, req.OrFeeCodes == 1 ? "______" : "_", fields3, Journal.SOANo);

                    return data;
                });
                

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("amountdue")]
        public async Task<IHttpActionResult> AmountDue()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAmountDue>(this.Request);

                var res = await Task.Run(() => new
                {
                    Amount = SOA.AmountDue(connection, req.Sub, req.Period, req.Date),
                    Name = req.GetPeriodName ? PeriodHelper.PeriodName(connection, req.Period) : String.Empty
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("amountdues")]
        public async Task<IHttpActionResult> AmountDues()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAmountDues>(this.Request);

                var res = await Task.Run(() => new
                {
                    Amounts = SOA.AmountDues(connection, req.Subs, req.Period, req.Date)
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("bankexppay")]
        public async Task<IHttpActionResult> BankExpPay()
        {
            try
            {
                var res = await Task.Run(() =>
                {
                    var data = new List<BankExpPayRec>();
                    var rs = connection.QueryResult($"select * from \"{TableName.Bank}\"");
                    var fields = SchemaInfo.GetFieldList(connection.DataConnection as IDataConnection, TableName.Bank);
                    while (rs.Reader.Read())
                    {
                        var rec = new BankExpPayRec();

                        foreach (var f in fields)
                        {
                            switch (f.FieldName)
                            {
                                case Bank.No:
                                    rec.Id = rs.Reader.GetByte(Bank.No);
                                    break;
                                case Bank.Name:
                                    rec.Name = rs.Reader.GetString(Bank.Name);
                                    break;
                                case Bank.Payment:
                                    rec.Payment = rs.Reader.GetByte(Bank.Payment);
                                    break;
                                case Bank.PayTo:
                                    rec.PayTo = rs.Reader.GetByte(Bank.PayTo);
                                    break;
                                case Bank.EWalletPrefix:
                                    rec.Prefix = rs.Reader.GetString(Bank.EWalletPrefix);
                                    break;
                                case Bank.EWalletAcctNo:
                                    rec.AcctNo = rs.Reader.GetString(Bank.EWalletAcctNo);
                                    break;
                            }
                        }

                        data.Add(rec);
                    }
                    rs.Finish();

                    return new
                    {
                        Banks = data.ToArray()
                    };
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("viewexppay")]
        public async Task<IHttpActionResult> ViewExpPay()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestViewExpPay>(this.Request);

                var res = await Task.Run(() => new
                {
                    Forms = connection.GetTable($"select \"{Cds.Form}\", \"{Cds.Form}\", \"{Cds.CashAdvance}\" from \"{TableName.Cds}\" where \"{Cds.Type}\" = 1"),
                    Search = new TSearchGrid(connection, TableName.ExpPay, p => p.Includes(Database.ExpPay.Date, Database.ExpPay.Receipt, Database.ExpPay.Sub, Database.ExpPay.Province, Database.ExpPay.PayTo, Database.ExpPay.Amount, Database.ExpPay.Bank, Database.ExpPay.EPayPic)).ExecuteSQL(
                        new Database.ExpPay().ParseString(req.Student == true, req.Sub, req.Payment, req.PayTo, req.Start, req.End))
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [HttpPost]
        [Route("ewalletledger")]
        public async Task<IHttpActionResult> EWalletLedger()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestEWalletLedger>(this.Request);

                var res = await Task.Run(() => new
                {
                    Search = new TSearchGrid(connection, TableName.EWallet, new string[] { EWallet.Id }, p => p.Includes(EWallet.Id, EWallet.Trans, EWallet.Date, EWallet.Sub, EWallet.Payment, EWallet.Amount))
                        .Execute($"select * from \"{TableName.EWallet}\" where \"{EWallet.Sub}\" = {req.Sub} and \"{EWallet.Date}\" between {req.Start} and {req.End}")
                });

                return TWebUtil.OkCache(res);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("epayverify")]
        public async Task<IHttpActionResult> EPayVerify()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestEPayVerify>(this.Request);
                var ctrl = new TEPayVerify(req.Id, req.Verifier);

                ctrl.Execute(hTrans<dynamic>.GetConnection());

                return TWebUtil.OkJson(new { });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        [TWebApi.BasicAuthenticationFilter]
        [HttpPost]
        [Route("exppay")]
        public async Task<IHttpActionResult> ExpPay()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestExpPay>(this.Request);
                var ctrl = new TExpPay(req.Sub, req.Payment, req.ControlNo, req.Sender, req.Bank, req.PayTo, req.Amount, req.EPayPic);

                ctrl.Execute(connection);

                return TWebUtil.OkJson(new { ctrl.Id, ctrl.EWalletId });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }
    }
}
