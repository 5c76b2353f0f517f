using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController
    {
        private struct RequestReassess
        {
            public ushort Period { get; set; }
            public int ProgressId { get; set; }
            public string Cond { get; set; }
            public ushort Discount { get; set; }
        }
        public async Task<IHttpActionResult> ReassessPreview()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestReassess>(Request);
                ushort period = req.Period;
                int progressId = req.ProgressId;
                List<string[]> changes = new List<string[]>();

                MySqlParameter pPeriod = TConnection.Parameter(ResourceStrings.LookupString(83105), MySqlDbType.UInt16, period);
                uint count = TConvert.ToUInt(connection.ExecScalar(ResourceStrings.LookupString(83096) + req.Cond, pPeriod));
                TWebUtil.InitProgress(progressId, 0, count);

                HashSet<uint> concessionSubs = new HashSet<uint>();
                bool concession = req.Discount != 0;
                if (concession)
                {
                    int disMonth = TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
                    using (PooledReader rd = new PooledReader(connection, out MySqlDataReader r, ResourceStrings.LookupString(83150), pPeriod, TConnection.Parameter(ResourceStrings.LookupString(83161), MySqlDbType.UInt16, req.Discount), TConnection.Parameter(ResourceStrings.LookupString(83167), MySqlDbType.Int32, disMonth)))
                        while (r.Read())
                            concessionSubs.Add(r.GetUInt32(0));
                }

                List<string> errors = new List<string>();

                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                using (PooledReaderCommand rd = new PooledReaderCommand(connection, out MySqlDataReader r, out MySqlCommand cmd, ResourceStrings.LookupString(83866) + req.Cond, pPeriod))
                {
                    uint processed = 0;
                    while (r.Read())
                    {
                        if (++processed % 50 == 0)
                            TWebUtil.SetProgress(progressId, processed);

                        uint sub = r.GetUInt32(0);
                        decimal subject = TConvert.ToDecimal(r[1]);
                        if (concession && !concessionSubs.Contains(sub))
                            continue;

                        decimal fee = Account.ComputeAssess(connection, sub, period, out AssessError error);
                        if (error == AssessError.NoError)
                        {
                            if (subject != fee)
                            {
                                SubCacheRec subRec = subCache.GetOrAdd(cmd, sub);
                                changes.Add(new string[] { subRec.Code.TrimEnd(), subRec.Name.TrimEnd(), subject.ToString(), fee.ToString() });
                            }
                        }
                        else
                        {
                            SubCacheRec subRec = subCache.GetOrAdd(cmd, sub);
                            errors.Add(((byte)error).ToString() + subRec.Name.TrimEnd());
                        }
                    }
                }
                TWebUtil.CloseProgress(progressId);

                return TWebUtil.OkJson(new { changes, errors });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        private class PaymentSchedRec
        {
            public string Name { get; set; }
            public int Date { get; set; }
        }
        private struct RequestStmtAcct
        {
            public uint Sub { get; set; }
            public byte MultiCampus { get; set; }
            public ushort Period { get; set; }
            public ushort PStart { get; set; }
            public byte ShortDesc { get; set; }
            public byte OrFeeCodes { get; set; }
            public byte OrderByDate { get; set; }
        }
        public async Task<IHttpActionResult> StmtAcct()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestStmtAcct>(Request);
                bool allPeriods = req.Period == 0;
                List<string[]> records = new List<string[]>();
                bool shortDesc = req.ShortDesc == 1;

                decimal prev = 0;
                if (req.Period != 0)
                {
                    prev = Account.StudPrevBal(connection, req.Sub, req.PStart);
                    if (prev != 0)
                        records.Add(new string[] { string.Empty, string.Empty, ResourceStrings.LookupString(83765), prev > 0 ? TString.FormatNum(prev, 2, false, false) : string.Empty, prev < 0 ? TString.FormatNum(-prev, 2, false, false) : string.Empty, TString.FormatNum(prev, 2, false, false), string.Empty, string.Empty, string.Empty });
                }

                MySqlParameter pReceipt = TConnection.Parameter(ResourceStrings.LookupString(83747), MySqlDbType.UInt32, 0);
                MySqlParameter pSub = TConnection.Parameter(ResourceStrings.LookupString(83741), MySqlDbType.UInt32, req.Sub);
                MySqlParameter pPeriod = TConnection.Parameter(ResourceStrings.LookupString(83737), MySqlDbType.UInt16, req.Period);
                CacheUIntKey<EnrollNoCacheRec> enrollCache = Lookup.EnrollNoCache;
                using (PooledReaderCommand rd = new PooledReaderCommand(connection, out MySqlDataReader r, out MySqlCommand cmd, ResourceStrings.LookupString(83728) + (allPeriods ? string.Empty : ResourceStrings.LookupString(83587)) + ResourceStrings.LookupString(83693) + (req.OrderByDate == 0 ? ResourceStrings.LookupString(83675) : ResourceStrings.LookupString(83680)), pSub, pPeriod))
                {
                    ushort lastPeriod = 0;
                    decimal bal = prev;
                    string course = string.Empty;
                    while (r.Read())
                    {
                        if (allPeriods)
                        {
                            ushort period = r.GetUInt16(0);
                            if (period != lastPeriod)
                            {
                                records.Add(new string[] { null, null, TLookup.GetString(cmd, Lookup.Table_Period, Lookup.Field_Name, period), null, null, null });
                                uint enrollNo = Lookup.GetEnrollNoCache.GetOrAdd(cmd, new SubPeriodRec { Sub = req.Sub, Period = period });
                                EnrollNoCacheRec enrollCacheRec = enrollCache.GetOrAdd(cmd, enrollNo);
                                course = enrollCacheRec == null ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, enrollCacheRec.Course);
                                lastPeriod = period;
                            }
                        }
                        uint receipt = r.GetUInt32(1);
                        byte docType = r.GetByte(2);
                        string desc;
                        if (docType == 3)
                        {
                            pReceipt.Value = receipt;
                            ushort paidBy = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(83659), pReceipt));
                            if (paidBy == 0)
                                desc = Account.ReceiptDesc(receipt);
                            else
                                desc = TLookup.GetString(cmd, Lookup.Table_RecRemark, Lookup.Field_Name, paidBy);

                            if (req.OrFeeCodes == 1)
                            {
                                StringBuilder feeCodeSb = new StringBuilder();
                                using (PooledReader rd1 = new PooledReader(connection, out MySqlDataReader r1, ResourceStrings.LookupString(83476), pReceipt))
                                    while (r1.Read())
                                    {
                                        feeCodeSb.Append(ResourceStrings.LookupString(83558));
                                        feeCodeSb.Append(TLookup.GetString(cmd, Lookup.Table_Fee, Lookup.Field_Code, r1.GetUInt16(0)).TrimEnd());
                                    }
                                desc += ResourceStrings.LookupString(83557) + (feeCodeSb.Length == 0 ? Account.ReceiptDesc(receipt) : feeCodeSb.Remove(0, 2).ToString());
                            }
                        }
                        else if (docType == 7)
                        {
                            pReceipt.Value = receipt;
                            ushort particular = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(83552), pReceipt));
                            desc = TLookup.GetString(cmd, Lookup.Table_Particular, Lookup.Field_Name, particular);
                        }
                        else if (docType == 6)
                        {
                            pReceipt.Value = receipt;
                            ushort discount = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(88493), pReceipt));
                            desc = TLookup.GetString(cmd, Lookup.Table_Discount, Lookup.Field_Name, discount);
                        }
                        else
                            desc = Account.DocTypeDesc[docType];

                        bool reversed = r.GetByte(5) == 1;
                        decimal amount = reversed ? 0 : r.GetDecimal(4);
                        bal += amount;

                        records.Add(new string[] { TConvert.DateIntStr(r.GetInt32(3)), Account.DocDesc(receipt, docType), shortDesc ? (reversed ? ResourceStrings.LookupString(88556) : string.Empty) : desc + (reversed ? ResourceStrings.LookupString(88571) : string.Empty), amount > 0 ? TString.FormatNum(amount, 2, false, false) : string.Empty, amount < 0 ? TString.FormatNum(-amount, 2, false, false) : string.Empty, TString.FormatNum(bal, 2, false, false), course, receipt.ToString(), docType.ToString() });
                    }

                    string code = string.Empty;
                    List<PaymentSchedRec> paySched = new List<PaymentSchedRec>();
                    byte level = 0;
                    string year = string.Empty;
                    if (req.Period != 0)
                    {
                        uint enrollNo = Enroll.GetEnrollNo(cmd, req.Sub, req.Period);
                        if (enrollNo != 0)
                        {
                            EnrollNoCacheRec record = Lookup.EnrollNoCache.GetOrAdd(cmd, enrollNo);
                            ushort assDownId = record.AssDown;
                            level = record.Level;
                            year = TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, record.Course) + ResourceStrings.LookupString(88552) + record.Year.ToString();

                            DownDictRec downs = Account.RetrieveDown(connection, req.Period);

                            int id2 = downs.Down.FindIndex(downRec => downRec.Id == assDownId);
                            code = id2 == -1 ? string.Empty : downs.Down[id2].Code;
                            if (downs.DownDet.TryGetValue(assDownId, out List<DownDetRec> recs))
                            {
                                foreach (DownDetRec rec in recs)
                                    paySched.Add(new PaymentSchedRec() { Name = rec.Name, Date = rec.End });
                            }
                        }
                    }

                    return TWebUtil.OkJson(new { records, code, paySched, level, year });
                }
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        private struct RequestAmountDue
        {
            public uint Sub { get; set; }
            public ushort Period { get; set; }
            public int Date { get; set; }
            public bool GetPeriodName { get; set; }
        }
        public async Task<IHttpActionResult> AmountDue()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAmountDue>(Request);
                return TWebUtil.OkJson(new { amtDue = Account.GetAmountDue(connection, req.Sub, req.Period, req.Date), nowDate = TConvert.ToDateMin(DateTime.Now), periodName = req.GetPeriodName ? TLookup.GetStringX(Lookup.Table_Period, Lookup.Field_Name, req.Period) : string.Empty });
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        private struct RequestAmountDues
        {
            public ushort Period { get; set; }
            public int Date { get; set; }
            public uint[] Subs { get; set; }
        }

        private class AmountDuesRec
        {
            public uint Sub { get; set; }
            public Account.AmountDueRec DueRec { get; set; }
            public decimal PrevBal { get; set; }
            public List<Account.StudLedgerRec> Ledger { get; set; }
        }

        public async Task<IHttpActionResult> AmountDues()
        {
            try
            {
                var req = await TWebUtil.RequestJson<RequestAmountDues>(Request);
                List<AmountDuesRec> amtDues = new List<AmountDuesRec>();
                foreach (uint sub in req.Subs)
                    amtDues.Add(new AmountDuesRec
                    {
                        Sub = sub,
                        DueRec = Account.GetAmountDue(connection, sub, req.Period, req.Date),
                        PrevBal = Account.StudPrevBal(connection, sub, req.Period),
                        Ledger = Account.GetStudLedger(connection, sub, req.Period)
                    });

                return TWebUtil.OkJson(amtDues);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        private class BankExpPayRec
        {
            public uint Receipt;
            public decimal Amount;
            public ushort Remark;
            public string StudName;
        }
        public async Task<IHttpActionResult> BankExpPay()
        {
            try
            {
                await Task.CompletedTask;
                return TWebUtil.OkJson(connection.ExecFunc(cmd =>
                {
                    MySqlParameter odd = TConnection.Parameter(ResourceStrings.LookupString(21280225));
                    MySqlParameter cod = TConnection.Parameter(ResourceStrings.LookupString(20983324), MySqlDbType.UInt16, 0);
                    MySqlParameter itemProject = TConnection.Parameter(ResourceStrings.LookupString(20984043), MySqlDbType.UInt32, Lookup.GetItemCodeProject(cmd, ResourceStrings.LookupString(20984062)));
                    MySqlParameter swift = TConnection.Parameter(ResourceStrings.LookupString(21280233));
                    List<BankExpPayRec> records = new List<BankExpPayRec>();
                    using (PooledReader rd = new PooledReader(connection, out MySqlDataReader r, ResourceStrings.LookupString(21280245)))
                        while (r.Read())
                            switch ((ExpPayType)r.GetByte(2))
                            {
                                case ExpPayType.Receipt:
                                    odd.Value = r.GetUInt32(1);
                                    cod.Value = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(21280259), odd));
                                    records.Add(new BankExpPayRec { Receipt = r.GetUInt32(1), Amount = r.GetDecimal(3), Remark = cod.Value.As<ushort>(), StudName = Regex.Replace(r.GetString(5).TrimEnd(), ResourceStrings.LookupString(21280287), ResourceStrings.LookupString(21280281)) });
                                    break;
                                case ExpPayType.SwiftBankIn:
                                    string refer = r.GetString(5);
                                    swift.Value = refer;
                                    ushort studNameNo = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(21280766), swift));
                                    records.Add(new BankExpPayRec { Remark = TConvert.ToUShort(TConnection.NewScalar(cmd, ResourceStrings.LookupString(21280680), odd)), Amount = r.GetDecimal(3), StudName = studNameNo == 0 ? refer : TLookup.GetString(cmd, Lookup.Table_Sub, Lookup.Field_StudName, studNameNo) });
                                    break;
                            }

                    return records;
                }));
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }
    }
}
