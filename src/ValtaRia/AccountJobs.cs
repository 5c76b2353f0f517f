using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MySqlConnector;
using TCommon;
using ValtaRia;
using Database;
using Ctl = ValtaRia.Controllers.AccountController;

// The account jobs the account controller runs ("using TCtrl;"). Each reads and writes the account tables named in Database.
namespace TCtrl
{
    public interface IDataConnection { List<object[]> GetArray(string sql, params MySqlParameter[] pars); }

    public class FieldInfo
    {
        public enum ChangeType { String, ToShortDate, Money }
        public const string AutoAdd = "+";
        public string FieldName;
        // Key of a cell that spans the columns first..last.
        public static string Underscore(int first, int last, bool span) => span ? $"_{first}-{last}" : $"_{first}";
    }

    public static class SchemaInfo
    {
        /// <summary>
        /// One FieldInfo per column in table order; only the name, the first column of SHOW
        /// COLUMNS, is kept.
        /// </summary>
        public static List<FieldInfo> GetFieldList(IDataConnection db, TableName table) =>
            db.GetArray($"show columns from `{table}`").Select(r => new FieldInfo { FieldName = Convert.ToString(r[0]) }).ToList();
    }

    public class TrackSeq { public int AsInt; }

    // A named audit trail: each AddLine writes one dated line under the trail's sequence number.
    public class Track
    {
        public string Name;
        public TrackSeq TrackSeq;
        /// <summary>
        /// The number is max + 1 of the lines already written when the trail is made; making it
        /// reserves nothing.
        /// </summary>
        public static Track New(TConnection conn, string name) =>
            new Track { Name = name, TrackSeq = new TrackSeq { AsInt = conn.GetInteger($"select ifnull(max(`{TrackLine.Seq}`), 0) + 1 from `{TableName.Track}`") } };
        /// <summary>
        /// Every line of one Track shares its number; the date is the ?ndate parameter from
        /// TConnection.ParNowInt.
        /// </summary>
        public TrackSeq AddLine(TConnection conn)
        {
            conn.ExecNonQuery($"insert into `{TableName.Track}` (`{TrackLine.Seq}`, `{TrackLine.Name}`, `{TrackLine.Date}`) values (?Seq, ?Name, ?ndate)",
                TConnection.Parameter("Seq", MySqlDbType.Int32, TrackSeq.AsInt), TConnection.Parameter("Name", MySqlDbType.VarChar, Name), TConnection.ParNowInt());
            return TrackSeq;
        }
    }

    public class TField<T>
    {
        T value;
        public bool Changed;
        /// <summary>
        /// Changed turns true at the first set that differs from the held value and is never
        /// cleared here; the value starts at default(T), so setting 0 on a new TField&lt;uint&gt;
        /// leaves Changed false.
        /// </summary>
        public T Value { get => value; set { Changed |= !Equals(this.value, value); this.value = value; } }
    }

    public class TFailedSubjPayment
    {
        public class Rec
        {
            public TEdit Mode;
            public TField<uint> Sub = new TField<uint>(), ReceiptNo = new TField<uint>(), ReceiptPic = new TField<uint>();
            public TField<ushort> Period = new TField<ushort>();
            public TField<decimal> Amount = new TField<decimal>();
            public TField<DateTime> UploadedOn = new TField<DateTime>();
            public void Editing(TEdit mode) => Mode = mode;
        }
        readonly TConnection conn;
        public Rec Record = new Rec();
        public Func<TrackSeq> AddTrack;
        public Func<TReplyCode> ExtValidate;
        public TrackSeq TrackSeq = new TrackSeq();
        public TFailedSubjPayment(TConnection conn) { this.conn = conn; }

        /// <summary>
        /// Any ExtValidate reply but Ok stops before the insert and before AddTrack. Every value is
        /// inserted whether or not it is marked Changed, and TrackSeq keeps its old value when
        /// AddTrack is null.
        /// </summary>
        public void Execute()
        {
            if (ExtValidate != null && ExtValidate() != TReplyCode.Ok)
                return;
            var r = Record;
            conn.ExecNonQuery($"insert into `{TableName.FailedSubjPay}` (`{FailedSubjPay.Sub}`, `{FailedSubjPay.Period}`, `{FailedSubjPay.ReceiptNo}`, `{FailedSubjPay.Amount}`, `{FailedSubjPay.ReceiptPic}`, `{FailedSubjPay.UploadedOn}`) " +
                "values (?Sub, ?Period, ?ReceiptNo, ?Amount, ?ReceiptPic, ?UploadedOn)",
                TConnection.Parameter("Sub", MySqlDbType.UInt32, r.Sub.Value), TConnection.Parameter("Period", MySqlDbType.UInt16, r.Period.Value),
                TConnection.Parameter("ReceiptNo", MySqlDbType.UInt32, r.ReceiptNo.Value), TConnection.Parameter("Amount", MySqlDbType.NewDecimal, r.Amount.Value),
                TConnection.Parameter("ReceiptPic", MySqlDbType.UInt32, r.ReceiptPic.Value), TConnection.Parameter("UploadedOn", MySqlDbType.DateTime, r.UploadedOn.Value));
            if (AddTrack != null)
                TrackSeq = AddTrack();
        }
    }

    public class TFailedSubjPaymentVerify
    {
        readonly TConnection conn; readonly uint id; readonly ushort verifier;
        public TFailedSubjPaymentVerify(TConnection conn, uint id, ushort verifier) { this.conn = conn; this.id = id; this.verifier = verifier; }
        /// <summary>
        /// VerifiedOn takes the database's clock through now(), not this server's.
        /// </summary>
        public void Execute() =>
            conn.ExecNonQuery($"update `{TableName.FailedSubjPay}` set `{FailedSubjPay.Verifier}` = ?Verifier, `{FailedSubjPay.VerifiedOn}` = now() where `{FailedSubjPay.Id}` = ?Id",
                TConnection.Parameter("Verifier", MySqlDbType.UInt16, verifier), TConnection.Parameter("Id", MySqlDbType.UInt32, id));
    }

    public class TAssByFee
    {
        public List<uint> Subs = new List<uint>();
        /// <summary>
        /// start and end are inclusive; level, dept or validated 0 drops that filter, and any
        /// nonzero validated keeps validated rows only. Subs grows across calls; one call adds each
        /// student once, in order.
        /// </summary>
        public void Execute(TConnection conn, int start, int end, ushort period, byte level, ushort fee, byte dept, byte validated)
        {
            using (new PooledReader(conn, out var dr, $"select distinct a.`{Ass.Sub}` from `{TableName.Ass}` a join `{TableName.Sub}` s on s.`{Sub.No}` = a.`{Ass.Sub}` " +
                $"where a.`{Ass.Period}` = ?Period and a.`{Ass.Fee}` = ?Fee and a.`{Ass.Date}` between ?Start and ?End and (?Level = 0 or s.`{Sub.Level}` = ?Level) " +
                $"and (?Dept = 0 or s.`{Sub.Department}` = ?Dept) and (?Validated = 0 or a.`{Ass.Validated}` = 1) order by a.`{Ass.Sub}`",
                TConnection.Parameter("Period", MySqlDbType.UInt16, period), TConnection.Parameter("Fee", MySqlDbType.UInt16, fee),
                TConnection.Parameter("Start", MySqlDbType.Int32, start), TConnection.Parameter("End", MySqlDbType.Int32, end),
                TConnection.Parameter("Level", MySqlDbType.UByte, level), TConnection.Parameter("Dept", MySqlDbType.UByte, dept), TConnection.Parameter("Validated", MySqlDbType.UByte, validated)))
                while (dr.Read())
                    Subs.Add(dr.GetUInt32(0));
        }
    }

    // Receipt lines of a date range; the joins and filters every collection report shares.
    static class Receipts
    {
        /// <summary>
        /// Ends in an open WHERE with a trailing space, so callers append "and ..."; it uses ?Start
        /// and ?End, which Pars binds, and joins receipt lines on both receipt and student.
        /// </summary>
        public static string From => $"`{TableName.Rcp}` a join `{TableName.RcpDet}` d on d.`{RcpDet.Receipt}` = a.`{Rcp.Receipt}` and d.`{RcpDet.Sub}` = a.`{Rcp.Sub}` " +
            $"join `{TableName.Sub}` s on s.`{Sub.No}` = a.`{Rcp.Sub}` where a.`{Rcp.Date}` between ?Start and ?End ";
        /// <summary>
        /// Start and End come first, then the extra parameters in the order given.
        /// </summary>
        public static MySqlParameter[] Pars(int start, int end, params MySqlParameter[] more) =>
            new[] { TConnection.Parameter("Start", MySqlDbType.Int32, start), TConnection.Parameter("End", MySqlDbType.Int32, end) }.Concat(more).ToArray();
    }

    public class TSummaryCol
    {
        readonly List<Ctl.SummaryColRec> data = new List<Ctl.SummaryColRec>();
        public void Execute(TConnection conn, int start, int end, ushort period, byte level, byte dept)
        {
            // Cancelled receipts are left out; period, level or dept 0 means all. Sums are per
            // course, level and fee.
            using (new PooledReader(conn, out var dr, $"select s.`{Sub.Course}`, s.`{Sub.Level}`, d.`{RcpDet.Fee}`, sum(d.`{RcpDet.Amount}`) from {Receipts.From}" +
                $"and a.`{Rcp.Cancelled}` = 0 and (?Period = 0 or a.`{Rcp.Period}` = ?Period) and (?Level = 0 or s.`{Sub.Level}` = ?Level) and (?Dept = 0 or s.`{Sub.Department}` = ?Dept) " +
                $"group by s.`{Sub.Course}`, s.`{Sub.Level}`, d.`{RcpDet.Fee}`",
                Receipts.Pars(start, end, TConnection.Parameter("Period", MySqlDbType.UInt16, period), TConnection.Parameter("Level", MySqlDbType.UByte, level), TConnection.Parameter("Dept", MySqlDbType.UByte, dept))))
                while (dr.Read())
                    data.Add(new Ctl.SummaryColRec { Course = dr.GetUInt16(0), Year = dr.GetByte(1), Fee = dr.GetUInt16(2), Amount = dr.GetDecimal(3) });
        }
        /// <summary>
        /// Returns a copy; data keeps growing across Execute calls.
        /// </summary>
        public Ctl.SummaryColRec[] GetCollections() => data.ToArray();
    }

    public class TCollectionByFee
    {
        /// <summary>
        /// Returns false with err "receipt: sub", for example "1200: 57", when the student is not
        /// in the cache; detail is still filled, with Name null.
        /// </summary>
        public bool AddReceipt(uint receiptNo, uint sub, int date, byte cancelled, out Receipt.CollectionByFee detail, out string err)
        {
            var student = Lookup.SubCache.GetOrAddX(sub);
            detail = new Receipt.CollectionByFee { ReceiptNo = receiptNo, Sub = sub, Name = student?.Name, Date = date, Cancelled = cancelled };
            err = student == null ? $"{receiptNo}: {sub}" : null;
            return student != null;
        }
        public bool AddReceiptDet(Receipt.CollectionByFee detail, ushort fee, byte fund, decimal amount, out string err)
        {
            // A cancelled receipt counts 0 whatever its amount, but its fee and fund are still
            // recorded.
            detail.Fee = fee; detail.Fund = fund; detail.Amount = detail.Cancelled == 1 ? 0 : amount;
            detail.FeeCode = TWebApi.TLookup.GetStringX(Lookup.Table_Fee, Lookup.Field_Code, fee);
            // An empty fee code counts as an unknown fee; err is "receipt: fee".
            err = string.IsNullOrEmpty(detail.FeeCode) ? $"{detail.ReceiptNo}: {fee}" : null;
            return err == null;
        }
    }

    public class TAssessLockUnlock
    {
        public void Execute(TConnection conn, uint sub, ushort period, bool assessLock, string trackName, ushort userId, byte userType, byte actType, byte actForm)
        {
            // The lock is set by enrollment number, and the cached enrollment is dropped after the
            // update. The action is logged as "period:0" or "period:1", then one track line is
            // added.
            var enrollNo = Enroll.GetEnrollNo(conn, sub, period);
            conn.ExecNonQuery("UPDATE assessment SET assess_lock = @Lock WHERE assess_no = @EnrollNo",
                TConnection.Parameter("Lock", MySqlDbType.UByte, assessLock ? 1 : 0), TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo));
            Lookup.EnrollNoCache.Delete(enrollNo, true);
            TSql.UserAct(conn, userId, userType, actForm, actType, sub, $"{period}:{(assessLock ? 1 : 0)}");
            Track.New(conn, trackName).AddLine(conn);
        }
    }

    public class TGeneralLedger
    {
        public List<object[]> Data;
        /// <summary>
        /// Covers one account only; fund, service or dept 0 drops that filter. Rows are ordered by
        /// date and then receipt.
        /// </summary>
        public void Execute(TConnection conn, ushort coa, int start, int end, byte fund, byte service, byte dept) =>
            Data = conn.GetArray($"select a.`{Rcp.Date}`, a.`{Rcp.Receipt}`, a.`{Rcp.Sub}`, d.`{RcpDet.Fee}`, d.`{RcpDet.Fund}`, d.`{RcpDet.Service}`, s.`{Sub.Department}`, d.`{RcpDet.Amount}` from {Receipts.From}" +
                $"and a.`{Rcp.Cancelled}` = 0 and d.`{RcpDet.Coa}` = ?Coa and (?Fund = 0 or d.`{RcpDet.Fund}` = ?Fund) and (?Service = 0 or d.`{RcpDet.Service}` = ?Service) " +
                $"and (?Dept = 0 or s.`{Sub.Department}` = ?Dept) order by a.`{Rcp.Date}`, a.`{Rcp.Receipt}`",
                Receipts.Pars(start, end, TConnection.Parameter("Coa", MySqlDbType.UInt16, coa), TConnection.Parameter("Fund", MySqlDbType.UByte, fund),
                    TConnection.Parameter("Service", MySqlDbType.UByte, service), TConnection.Parameter("Dept", MySqlDbType.UByte, dept)));
    }

    public class TJournalSum
    {
        readonly TConnection conn;
        public TJournalSum(TConnection conn) { this.conn = conn; }
        // Collections by fee and fund; with doVoid the cancelled receipts are summed too.
        public List<object[]> Execute(int start, int end, ushort period, bool doVoid, Track track)
        {
            // ?Void 1 removes the cancelled test, so every receipt is summed. The track line is
            // written after the sums are read, even when no row matches.
            var sum = conn.GetArray($"select d.`{RcpDet.Fee}`, d.`{RcpDet.Fund}`, sum(d.`{RcpDet.Amount}`) from {Receipts.From}" +
                $"and (?Period = 0 or a.`{Rcp.Period}` = ?Period) and (?Void = 1 or a.`{Rcp.Cancelled}` = 0) group by d.`{RcpDet.Fee}`, d.`{RcpDet.Fund}`",
                Receipts.Pars(start, end, TConnection.Parameter("Period", MySqlDbType.UInt16, period), TConnection.Parameter("Void", MySqlDbType.UByte, doVoid ? 1 : 0)));
            track.AddLine(conn);
            return sum;
        }
    }

    public class TRepostRecDet
    {
        public List<uint> Data = new List<uint>();
        // Posts each receipt of the range (or the one receipt, or those with the fee) to the ledger again.
        public void Execute(TConnection conn, int start, int end, uint receiptNo, ushort fee)
        {
            // distinct gives one entry per receipt even when several of its lines match the fee;
            // receipt or fee 0 means any. Data grows across calls.
            foreach (var r in conn.GetArray($"select distinct a.`{Rcp.Receipt}`, a.`{Rcp.Sub}`, a.`{Rcp.Period}`, a.`{Rcp.Date}`, a.`{Rcp.Cancelled}` from {Receipts.From}" +
                $"and (?Receipt = 0 or a.`{Rcp.Receipt}` = ?Receipt) and (?Fee = 0 or d.`{RcpDet.Fee}` = ?Fee)",
                Receipts.Pars(start, end, TConnection.Parameter("Receipt", MySqlDbType.UInt32, receiptNo), TConnection.Parameter("Fee", MySqlDbType.UInt16, fee))))
            {
                Account.PostReceipt(conn, Convert.ToUInt32(r[0]), Convert.ToUInt32(r[1]), Convert.ToUInt16(r[2]), date: Convert.ToInt32(r[3]), cancelled: Convert.ToByte(r[4]));
                Data.Add(Convert.ToUInt32(r[0]));
            }
        }
    }

    public class TRepColDep
    {
        /// <summary>
        /// Keyed by (fee, fund), filled from Item2 and Item3 of each record.
        /// </summary>
        readonly ConcurrentDictionary<(ushort, byte), decimal> sums = new ConcurrentDictionary<(ushort, byte), decimal>();
        List<object[]> cancelled, res;
        public void Execute(TConnection conn, int start, int end, NameValueCollection list) =>
            cancelled = conn.GetArray($"select `{Rcp.Receipt}`, `{Rcp.Sub}`, `{Rcp.Date}` from `{TableName.Rcp}` where `{Rcp.Date}` between @From and @To and `{Rcp.Cancelled}` = 1 order by `{Rcp.Date}`",
                TConnection.Parameters(list).Where(p => p.ParameterName == "@From" || p.ParameterName == "@To").ToArray());
        // Sums each receipt line by fee and fund.
        public void CsPerRec(ConcurrentQueue<(uint, ushort, byte, decimal)> recs)
        {
            // Enumerating a ConcurrentQueue reads a snapshot and removes nothing, so passing the
            // same queue twice counts it twice; Item1 takes no part in the sums.
            foreach (var r in recs)
                sums.AddOrUpdate((r.Item2, r.Item3), r.Item4, (k, v) => v + r.Item4);
        }
        /// <summary>
        /// Must follow CsPerRec, and GetRes returns null until it runs. (3,1,50), (3,1,20) and
        /// (2,1,10) give [2,1,10] and [3,1,70].
        /// </summary>
        public void ReportCs() => res = sums.OrderBy(k => k.Key.Item1).ThenBy(k => k.Key.Item2).Select(k => new object[] { k.Key.Item1, k.Key.Item2, k.Value }).ToList();
        public List<object[]> GetRes() => res;
        public List<object[]> GetCancel() => cancelled;
    }

    public static class TAgingRec
    {
        public class Rec
        {
            public List<Ctl.AgingData> Data = new List<Ctl.AgingData>();
            public Dictionary<ushort, string> Dues = new Dictionary<ushort, string>();
            public Dictionary<byte, string> Deps = new Dictionary<byte, string>();
            public List<Lookup.AgingDue> Aging;
            public byte Max;
            public decimal Total;
        }

        static void Read(TConnection conn, byte aging, string subCond, NameValueCollection list, ref string table, string cols, bool byDept, Action<Rec> done)
        {
            // aging 0 takes every band, any other value the first aging bands, or fewer when there
            // are not that many; Max is the count taken.
            var rec = new Rec { Aging = Lookup.AgingDues.Take(aging == 0 ? Lookup.AgingDues.Count : aging).ToList() };
            rec.Max = (byte)rec.Aging.Count;
            // cols must be exactly two columns, period then department, because due date and
            // balance are read at 2 and 3; without byDept column 1 is still selected but ignored.
            // subCond follows the balance test, so it must start with "and".
            var rs = conn.QueryResult($"select {cols}, \"{TableName.SubBill}\".\"{SubBill.DueDate}\", \"{TableName.SubBill}\".\"{SubBill.Balance}\" from {table} " +
                $"where \"{TableName.SubBill}\".\"{SubBill.Balance}\" <> 0 {subCond}", list);
            while (rs.Reader.Read())
            {
                var d = new Ctl.AgingData { Period = rs.Reader.GetUInt16(0), Dept = byDept ? rs.Reader.GetByte(1) : (byte)0, Date = rs.Reader.GetInt32(2), Amount = rs.Reader.GetDecimal(3) };
                // Rows with the same period, department and due date merge into one with the
                // summed balance; Total adds every row.
                var same = rec.Data.FindIndex(x => x.Period == d.Period && x.Dept == d.Dept && x.Date == d.Date);
                if (same < 0) rec.Data.Add(d); else rec.Data[same].Amount += d.Amount;
                rec.Total += d.Amount;
                if (!rec.Dues.ContainsKey(d.Period))
                    rec.Dues[d.Period] = TWebApi.TLookup.GetStringX(Lookup.Table_Period, Lookup.Field_Name, d.Period);
                if (byDept && !rec.Deps.ContainsKey(d.Dept))
                    rec.Deps[d.Dept] = TWebApi.TLookup.GetStringX(Lookup.Table_Dept, Lookup.Field_Code, d.Dept);
            }
            // done gets the record only after the reader is finished.
            rs.Finish();
            done(rec);
        }
        public static void ByDept(TConnection conn, byte aging, string subCond, NameValueCollection list, ref string table, string cols, Action<Rec> done) =>
            Read(conn, aging, subCond, list, ref table, cols, true, done);
        public static void BySummary(TConnection conn, byte aging, string subCond, NameValueCollection list, ref string table, string cols, Action<Rec> done) =>
            Read(conn, aging, subCond, list, ref table, cols, false, done);
    }

    public static class TGrantEnrolled
    {
        public enum ValidateBy { None, Date, User }
        /// <summary>
        /// Grantee &gt; 0 keeps tagged students only; discount, level or year 0 means any. The date
        /// or user test applies only for its ValidateBy, though both parameters are always bound.
        /// rowOrder 1 sorts by name, any other value by number.
        /// </summary>
        public static List<object[]> Get(TConnection conn, ushort period, ushort discount, byte level, byte year, byte rowOrder, ValidateBy validate, int date, ushort user = 0) =>
            conn.GetArray($"select t.`{StdTag.Sub}`, s.`{Sub.Name}`, s.`{Sub.Level}`, s.`{Sub.Course}`, s.`{Sub.Year}`, t.`{StdTag.DiscCode}`, t.`{StdTag.Grantee}`, t.`{StdTag.ValidDate}`, t.`{StdTag.ValidUser}` " +
                $"from `{TableName.StdTag}` t join `{TableName.Sub}` s on s.`{Sub.No}` = t.`{StdTag.Sub}` where t.`{StdTag.Period}` = ?Period and t.`{StdTag.Grantee}` > 0 " +
                $"and (?Disc = 0 or t.`{StdTag.DiscCode}` = ?Disc) and (?Level = 0 or s.`{Sub.Level}` = ?Level) and (?Year = 0 or s.`{Sub.Year}` = ?Year) " +
                (validate == ValidateBy.Date ? $"and t.`{StdTag.ValidDate}` = ?Date " : validate == ValidateBy.User ? $"and t.`{StdTag.ValidUser}` = ?User " : string.Empty) +
                $"order by {(rowOrder == 1 ? $"s.`{Sub.Name}`" : $"t.`{StdTag.Sub}`")}",
                TConnection.Parameter("Period", MySqlDbType.UInt16, period), TConnection.Parameter("Disc", MySqlDbType.UInt16, discount), TConnection.Parameter("Level", MySqlDbType.UByte, level),
                TConnection.Parameter("Year", MySqlDbType.UByte, year), TConnection.Parameter("Date", MySqlDbType.Int32, date), TConnection.Parameter("User", MySqlDbType.UInt16, user));
    }

    public class TCopyAssessDet
    {
        // Replaces the assessment details of toPeriod with a copy of those of fromPeriod.
        public void Execute(TConnection conn, ushort fromPeriod, ushort toPeriod)
        {
            // Columns are read from the table itself, so new columns are copied too; Period is
            // left out so the copy can take ?To.
            var cols = string.Join(", ", SchemaInfo.GetFieldList(conn, TableName.AssDet).Select(f => f.FieldName).Where(f => f != AssDet.Period).Select(f => $"`{f}`"));
            var pars = new[] { TConnection.Parameter("From", MySqlDbType.UInt16, fromPeriod), TConnection.Parameter("To", MySqlDbType.UInt16, toPeriod) };
            // The delete runs before the copy, so with fromPeriod equal to toPeriod nothing is
            // left to copy and the period ends empty.
            conn.ExecNonQuery($"delete from `{TableName.AssDet}` where `{AssDet.Period}` = ?To", pars);
            conn.ExecNonQuery($"insert into `{TableName.AssDet}` (`{AssDet.Period}`, {cols}) select ?To, {cols} from `{TableName.AssDet}` where `{AssDet.Period}` = ?From", pars);
        }
    }

    public class TReassess
    {
        // Reads the students of sql (all numbers from @Sub1 to @Sub2) and hands them on in pages of pageSize.
        public int Run(TConnection conn, string sql, NameValueCollection list, TableName table, string keyField, uint pageSize,
            Func<TConnection, uint[], TableName, string, int, int, int> each)
        {
            // Any @Sub1 and @Sub2 in list are overwritten to cover every number, and the change
            // stays in the caller's list.
            list.Set("@Sub1", "0");
            list.Set("@Sub2", uint.MaxValue.ToString());
            var subs = conn.GetArray(sql, TConnection.Parameters(list)).Select(r => Convert.ToUInt32(r[0])).ToArray();
            // Pages are consecutive and the last may be short: 250 students with pageSize 100 give
            // pages of 100, 100 and 50 at done 0, 100 and 200.
            for (var done = 0; done < subs.Length; done += (int)pageSize)
                each(conn, subs.Skip(done).Take((int)pageSize).ToArray(), table, keyField, subs.Length, done);
            return subs.Length;
        }
    }

    public class TStmtOfAccount
    {
        ushort campus;
        /// <summary>
        /// 13 columns in a fixed order that QueryMonthlyCharges and AdjustmentSQL repeat; Time
        /// appears twice, the second copy as the order key.
        /// </summary>
        string Select(string table) => $"select '' as `{Journal.Blank}`, `{Pac.SOANo}`, `{Pac.Date}`, `{Pac.DocNo}`, `{Pac.Description}`, `{Pac.Debit}`, `{Pac.Credit}`, '' as `{Journal.Balance}`, " +
            $"`{Pac.StatementID}`, `{Pac.CampusCode}`, `{Pac.Time}`, `{Pac.Time}` as `{Journal.TimeOrder}`, `{Pac.Kind}` from `{table}` ";
        /// <summary>
        /// Both SQL builders read campus, so set it before building them.
        /// </summary>
        public void ResetStatement(ushort campusCode) => campus = campusCode;
        /// <summary>
        /// Numbers go straight into the text; the campus test is added only when multiCampus is
        /// set.
        /// </summary>
        public string StatementSQL(TConnection conn, uint sub, ushort period, bool orderByDate, bool multiCampus) =>
            Select(TableName.Pac.ToString()) + $"where `{Pac.Sub}` = {sub} and `{Pac.Period}` = {period}" + (multiCampus ? $" and `{Pac.CampusCode}` = {campus}" : string.Empty);
        /// <summary>
        /// Only rows with Adjust &gt; 0. Same 13 columns, with the adjustment number as DocNo, the
        /// amount as debit, kind 2 and the current campus.
        /// </summary>
        public string AdjustmentSQL(TConnection conn, uint sub, ushort period, bool orderByDate) =>
            $"select '', '', `{Ass.Date}`, `{Ass.AdjNo}`, '{Journal.Description}', `{Ass.Amount}`, 0, '', 0, {campus}, '', '', 2 from `{TableName.Ass}` where `{Ass.Sub}` = {sub} and `{Ass.Period}` = {period} and `{Ass.Adjust}` > 0";
    }

    public static class TJournal
    {
        public class Print
        {
            public string SOANo, TimeOrder, Time, Balance, Date, DocNo, Description, CampusCode;
            public int StatementID;
            public decimal Debit, Credit;
            public ushort Kind;
            /// <summary>
            /// The field name is case-sensitive; an unknown name or a null value gives an empty
            /// string.
            /// </summary>
            public object Get(string field) => typeof(Print).GetField(field)?.GetValue(this) ?? string.Empty;
        }
    }

    public class TEPayVerify
    {
        readonly uint id; readonly ushort verifier;
        public TEPayVerify(uint id, ushort verifier) { this.id = id; this.verifier = verifier; }
        /// <summary>
        /// Status = 0 limits the update to unverified payments, so a second run changes nothing;
        /// VerifiedTo takes the database's clock.
        /// </summary>
        public void Execute(TConnection conn) =>
            conn.ExecNonQuery("UPDATE EPay SET Verifier=@Verifier,VerifiedTo=NOW(),Status=1 WHERE ReceiptNo=@Id AND Status=0",
                TConnection.Parameter("Id", MySqlDbType.UInt32, id), TConnection.Parameter("Verifier", MySqlDbType.UInt16, verifier));
    }

    public class TExpPay
    {
        readonly uint sub, ePayPic; readonly byte payment, bank, payTo; readonly string controlNo, sender; readonly decimal amount;
        public long Id, EWalletId;
        public TExpPay(uint sub, byte payment, string controlNo, string sender, byte bank, byte payTo, decimal amount, uint ePayPic)
        { this.sub = sub; this.payment = payment; this.controlNo = controlNo; this.sender = sender; this.bank = bank; this.payTo = payTo; this.amount = amount; this.ePayPic = ePayPic; }

        // Records the payment; a payment into a bank's e-wallet also goes to the student's e-wallet ledger.
        public void Execute(TConnection conn)
        {
            var pars = new[] { TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), TConnection.Parameter("Payment", MySqlDbType.UByte, payment),
                TConnection.Parameter("ControlNo", MySqlDbType.VarChar, controlNo), TConnection.Parameter("Sender", MySqlDbType.VarChar, sender),
                TConnection.Parameter("Bank", MySqlDbType.UByte, bank), TConnection.Parameter("PayTo", MySqlDbType.UByte, payTo),
                TConnection.Parameter("Amount", MySqlDbType.NewDecimal, amount), TConnection.Parameter("EPayPic", MySqlDbType.UInt32, ePayPic), TConnection.ParNowInt() };
            // Id receives the new payment row's id from this call.
            conn.ExecNonQuery($"insert into `{TableName.ExpPay}` (`{ExpPay.Date}`, `{ExpPay.Sub}`, `{ExpPay.Payment}`, `{ExpPay.ControlNo}`, `{ExpPay.Sender}`, `{ExpPay.Bank}`, `{ExpPay.PayTo}`, `{ExpPay.Amount}`, `{ExpPay.EPayPic}`) " +
                "values (?ndate, ?Sub, ?Payment, ?ControlNo, ?Sender, ?Bank, ?PayTo, ?Amount, ?EPayPic)", out Id, out _, pars);
            // The same parameter array serves all three statements, and only ?Bank is used here; a
            // bank with no e-wallet account, null or empty, ends the job after the payment row.
            if (string.IsNullOrEmpty(Convert.ToString(conn.ExecScalar($"select `{Bank.EWalletAcctNo}` from `{TableName.Bank}` where `{Bank.No}` = ?Bank", pars))))
                return;
            // The e-wallet row points back to the payment through Trans = Id; EWalletId stays 0
            // when no e-wallet row is written.
            conn.ExecNonQuery($"insert into `{TableName.EWallet}` (`{EWallet.Trans}`, `{EWallet.Date}`, `{EWallet.Sub}`, `{EWallet.Payment}`, `{EWallet.Amount}`) values (?Trans, ?ndate, ?Sub, ?Payment, ?Amount)",
                out EWalletId, out _, pars.Concat(new[] { TConnection.Parameter("Trans", MySqlDbType.Int64, Id) }).ToArray());
        }
    }

    // Rows of a table for a search grid: the listed columns, ordered by the key columns.
    public class TSearchGrid
    {
        /// <summary>
        /// Add returns the grid, so columns chain as Items.Add("a").Add("b").
        /// </summary>
        public class ItemList { readonly TSearchGrid grid; internal ItemList(TSearchGrid g) { grid = g; } public TSearchGrid Add(string field) { grid.columns.Add(field); return grid; } }
        readonly TConnection conn; readonly TableName table; readonly string[] keys; readonly string sql;
        readonly List<string> columns = new List<string>();
        public ItemList Items => new ItemList(this);

        /// <summary>
        /// setup runs last, after every field it may read has been set.
        /// </summary>
        public TSearchGrid(TConnection conn, TableName table, string[] keys, string sql, Action<TSearchGrid> setup)
        { this.conn = conn; this.table = table; this.keys = keys; this.sql = sql; setup(this); }
        public TSearchGrid(TConnection conn, TableName table, string key, string sql, Action<TSearchGrid> setup) : this(conn, table, new[] { key }, sql, setup) { }
        public TSearchGrid(TConnection conn, TableName table, string[] keys, Action<TSearchGrid> setup) : this(conn, table, keys, null, setup) { }
        public TSearchGrid(TConnection conn, TableName table, Action<TSearchGrid> setup) : this(conn, table, new string[0], null, setup) { }

        public TSearchGrid Includes(params string[] fields) { columns.AddRange(fields); return this; }
        public object Execute() => Execute(sql);
        public object ExecuteSQL(string query) => Execute(query);
        /// <summary>
        /// Columns come out in the order added; a null query reads the whole table, and every
        /// column and key must exist in what the query returns. Fields is the live column list, not
        /// a copy.
        /// </summary>
        public object Execute(string query) => new
        {
            Fields = columns,
            Rows = conn.GetArray($"select {string.Join(", ", columns.Select(c => $"g.`{c}`"))} from ({query ?? $"select * from `{table}`"}) g" +
                (keys.Length == 0 ? string.Empty : $" order by {string.Join(", ", keys.Select(k => $"g.`{k}`"))}"))
        };
    }

    // Named rows of cells; row 0 is there from the start.
    public class TDataSet
    {
        readonly List<string> fields = new List<string>();
        /// <summary>
        /// Row 0 exists before any AddRow, so the first AddRow returns 1.
        /// </summary>
        readonly List<Dictionary<string, object>> rows = new List<Dictionary<string, object>> { new Dictionary<string, object>() };
        public void AddField(string name) => fields.Add(name);
        public int AddRow() { rows.Add(new Dictionary<string, object>()); return rows.Count - 1; }
        /// <summary>
        /// Rows at and after index move down by one, so indexes AddRow returned earlier may no
        /// longer point at the same row.
        /// </summary>
        public void InsertRow(int index) => rows.Insert(index, new Dictionary<string, object>());
        public Dictionary<string, object> this[int index] => rows[index];
        /// <summary>
        /// The row dictionaries are shared with the set, not copied.
        /// </summary>
        public List<Dictionary<string, object>> AsJson(int maxRows) => rows.Take(maxRows).ToList();
    }

    public static class TGrid
    {
        // The rows as display text: each field through its change type, the money columns formatted, the short description in place of the long one when asked.
        public static List<string[]> BuildDisplayData(string blankField, List<FieldInfo> tableFields, List<Dictionary<string, object>> rows, string descField, string descCaption, string longDescCaption,
            string[] fields, FieldInfo.ChangeType[] changers, string timeField, string timeCaption, string autoAdd, string separator, byte shortDesc, string orderField, string[] moneyFields, string soaField)
        {
            // Null and empty text show as empty. Money uses N2 in the current culture, for example
            // "1,234.50" for 1234.5 in an English culture.
            string Show(object v, FieldInfo.ChangeType t) =>
                v == null || v is string s && s.Length == 0 ? string.Empty :
                t == FieldInfo.ChangeType.Money ? Convert.ToDecimal(v).ToString("N2") :
                t == FieldInfo.ChangeType.ToShortDate ? TDateTime.toShortDate(Convert.ToInt32(v)) : Convert.ToString(v);
            return rows.Select(r => fields.Select((f, i) =>
            {
                r.TryGetValue(f, out var v);
                // Keeps only the part before the first separator: "Tuition|Full term" with
                // separator "|" shows "Tuition".
                if (f == descField && shortDesc == 1 && v is string d)
                    v = d.Split(new[] { separator }, StringSplitOptions.None)[0];
                // A money field overrides its change type, a field past the end of changers shows
                // as plain text, and a missing key shows as empty.
                return Show(v, moneyFields.Contains(f) ? FieldInfo.ChangeType.Money : i < changers.Length ? changers[i] : FieldInfo.ChangeType.String);
            }).ToArray()).ToList();
        }
    }

    public class Progress
    {
        int id;
        public string Message;
        /// <summary>
        /// The bar runs from 0 to 100; returns the id it was given.
        /// </summary>
        public int Init(string title, int progressId) { id = progressId; Message = title; TWebApi.TWebUtil.InitProgress(id, 0, 100); return id; }
    }

    public class TProgressUpdate
    {
        readonly int id;
        public string Message;
        public TProgressUpdate(int progressId) { id = progressId; }
        /// <summary>
        /// percent is cast to uint, so keep it within the 0–100 range Init set up.
        /// </summary>
        public void Update(int percent, string message) { Message = message; TWebApi.TWebUtil.SetProgress(id, (uint)percent); }
    }

    // A message for the user; the server writes it to the trace instead of showing a window.
    public class PopupException : Exception
    {
        public void ShowMessage(string message, int width, int height, int milliseconds) => System.Diagnostics.Trace.TraceInformation(message);
    }

    // A number of a named setting group, from Web.config appSettings ("group.key").
    public class TLocalConfig
    {
        readonly string group;
        public TLocalConfig(string group) { this.group = group; }
        /// <summary>
        /// The key is "group.key", for example "Monthly Charges.LastYear"; a missing or non-numeric
        /// value gives defaultValue.
        /// </summary>
        public long ReadNumber(string key, long defaultValue) =>
            long.TryParse(System.Configuration.ConfigurationManager.AppSettings[$"{group}.{key}"], out var n) ? n : defaultValue;
    }
}
