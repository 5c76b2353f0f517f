using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MySqlConnector;
using TCommon;
using ValtaRia;
using Database;

// Assessment, statement and period helpers the account controller takes from "using TSiaControllers;".
namespace TSiaControllers
{
    public enum ChargeOpt { EntireAmount, DueAmount }

    public static class CheckPeriod
    {
        // Row of the numbers table holding the first period with monthly charges.
        public const uint NumMonthlyChargesFrom = 126;
    }

    public static class ClientParam
    {
        /// <summary>
        /// Reads the appSettings key "Monthly Charges.LastYear", 0 when it is missing or not a
        /// number; the value must fit in a ushort.
        /// </summary>
        public static ushort GetLastYearMonthlyCharge() => (ushort)new TCtrl.TLocalConfig("Monthly Charges").ReadNumber("LastYear", 0);
    }

    public static class hTrans<T>
    {
        /// <summary>
        /// Every call returns a new connection for the caller to own; T does not change it.
        /// </summary>
        public static TConnection GetConnection() => new TConnection();
    }

    // Reads an account report's condition ("@Name=value&...") and the table that holds the enrollment.
    public class hDaoAccount
    {
        public static NameValueCollection GetCf(string cond, out TableName tbEnroll, out string fEnroll)
        {
            var cf = new NameValueCollection();
            foreach (var l in (cond ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Empty parts are dropped, so "a=b=c" gives value "b", and a piece with no value
                // makes items[1] throw IndexOutOfRangeException.
                var items = l.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                cf.Set(items[0], items[1]);
            }
            tbEnroll = TableName.Ses;
            fEnroll = Ses.Period;
            return cf;
        }
    }

    public static class PeriodHelper
    {
        public static string PeriodName(TConnection conn, ushort period) => TWebApi.TLookup.GetStringX(Lookup.Table_Period, Lookup.Field_Name, period);

        // Students enrolled in the condition's @Period (and billed for it when billed is set), with the condition's other filters.
        public static uint[] SubBill(TConnection conn, bool billed, TableName sub, TableName subCt, TableName tbEnroll, string fEnroll, NameValueCollection cf) =>
            conn.GetArray($"select distinct \"{sub}\".\"{Sub.No}\" from \"{sub}\" join \"{tbEnroll}\" on \"{tbEnroll}\".\"{Ses.Sub}\" = \"{sub}\".\"{Sub.No}\" and \"{tbEnroll}\".\"{fEnroll}\" = @Period " +
                (billed ? $"join \"{TableName.SubBill}\" on \"{TableName.SubBill}\".\"{Database.SubBill.Sub}\" = \"{sub}\".\"{Sub.No}\" and \"{TableName.SubBill}\".\"{Database.SubBill.Period}\" = @Period " : string.Empty) +
                $"left join \"{subCt}\" on \"{subCt}\".\"{SubCt.Sub}\" = \"{sub}\".\"{Sub.No}\" where {TCondition.BuildStatement(cf, false)} order by \"{sub}\".\"{Sub.No}\"",
                TConnection.Parameters(cf)).Select(r => Convert.ToUInt32(r[0])).ToArray();
    }

    public static class AeCtabAcc
    {
        // Each student's name, balance up to the period and, when asked, address.
        public static List<object[]> ListData(TConnection conn, ushort period, bool address, uint[] subs) =>
            subs.Select(s =>
            {
                var row = conn.GetRow($"select s.`{Sub.Name}`, c.`{SubCt.Street}`, c.`{SubCt.Address}` from `{TableName.Sub}` s left join `{TableName.SubCt}` c on c.`{SubCt.Sub}` = s.`{Sub.No}` where s.`{Sub.No}` = ?Sub",
                    TConnection.Parameter("Sub", MySqlDbType.UInt32, s));
                // A student with no contact row gets empty street and address, since
                // Convert.ToString turns a NULL into an empty string.
                return new object[] { s, row.Get(Sub.Name), Account.StudPrevBal(conn, s, period, true), address ? row.Get(SubCt.Street) : null, address ? row.Get(SubCt.Address) : null };
            }).ToList();
    }

    public static class TAssessment
    {
        /// <summary>
        /// True only when the level and course currently enroll in exactly this period.
        /// </summary>
        public static bool CanEnroll(TConnection conn, ushort period, byte level, ushort course)
        {
            Enroll.GetEnrollPeriod(conn, level, course, out ushort enlPeriod, out byte _);
            return enlPeriod == period;
        }
    }

    public static class TAssessmentHelper
    {
        /// <summary>
        /// Rows are period, fee and amount, ordered by period and then fee.
        /// </summary>
        public static List<object[]> GetSubjectCharges(TConnection conn, uint sub) =>
            conn.GetArray($"select `{Ass.Period}`, `{Ass.Fee}`, `{Ass.Amount}` from `{TableName.Ass}` where `{Ass.Sub}` = ?Sub order by `{Ass.Period}`, `{Ass.Fee}`",
                TConnection.Parameter("Sub", MySqlDbType.UInt32, sub));
    }

    public static class AssessHelper
    {
        public class Data
        {
            public uint Sub, AdjNo;
            public ushort Period, EnlPeriod, Fee, AssFee, OptFee, Code;
            public byte Type, Adjust;
        }
        /// <summary>
        /// TwReassess lists its members in the same order, and StudentReassessment casts one enum
        /// to the other by value; keep the two in step.
        /// </summary>
        public enum TwAssessOption { AddMissingFeesAndCollsAndFees, AddMissingFeesAndCollsOnly, RemoveAllFeesAndCollsAndRecreate }
        public enum TwReassess { AddMissingFeesAndCollsAndFees, AddMissingFeesAndCollsOnly, RemoveAllFeesAndCollsAndRecreate }

        // Assesses the student; an assessed student is assessed again only when the option removes the old assessment.
        public static TReplyCode StudentAssessment(TConnection conn, uint sub, ushort period, TwAssessOption option)
        {
            var fees = new List<FeeRec>();
            // Only the number of fees read is used here.
            Account.RetrieveAssess(conn, sub, period, fees, false, new Dictionary<ushort, string>(), out _, out _);
            // Both Add options return Cancel for an assessed student; only the Remove option
            // deletes the old fees before computing new ones.
            if (fees.Count > 0 && option != TwAssessOption.RemoveAllFeesAndCollsAndRecreate)
                return TReplyCode.Cancel;
            if (fees.Count > 0)
                Account.DeleteAssess(conn, sub, period);
            Account.ComputeAssess(conn, sub, period, out var error);
            return error == AssessError.None ? TReplyCode.Ok : TReplyCode.Error;
        }

        // Reassesses each student from the first to the second number of each filter, for the condition's @Period.
        public static void StudentReassessment(TConnection conn, string cond, NameValueCollection list, TwReassess option, bool stopOnError,
            hDaoAccount hdao = null, (string, string[])[] filters = null)
        {
            // Each range is inclusive: {"100", "102"} assesses 100, 101 and 102. list must hold
            // @Period, which is parsed again for every student.
            foreach (var (_, range) in filters ?? new (string, string[])[0])
                for (var sub = uint.Parse(range[0]); sub <= uint.Parse(range[1]); sub++)
                    if (StudentAssessment(conn, sub, ushort.Parse(list["@Period"]), (TwAssessOption)option) == TReplyCode.Error && stopOnError)
                        return;
        }
    }

    public static class SOA
    {
        public static Account.AmountDueRec AmountDue(TConnection conn, uint sub, ushort period, int date) => Account.GetAmountDue(conn, sub, period, date);
        public static Account.AmountDueRec[] AmountDues(TConnection conn, uint[] subs, ushort period, int date) => subs.Select(s => Account.GetAmountDue(conn, s, period, date)).ToArray();

        // The date the balance forward is taken at (the period's start), or null when there is none.
        public static DateTime? AccBalerance(TConnection conn, uint sub, ushort period, int pStart, int campus, bool multiCampus, ref DateTime balanceTo)
        {
            // With no balance before pStart, null is returned and balanceTo keeps the caller's
            // value.
            if (Account.StudPrevBal(conn, sub, pStart) == 0)
                return null;
            balanceTo = TConvert.ToDateTime(pStart);
            return balanceTo;
        }

        /// <summary>
        /// Kind 4 marks a monthly charge; true when any is dated on or after balanceTo.
        /// </summary>
        public static bool HasMonthlyCharges(TConnection conn, uint sub, ref DateTime balanceTo) =>
            conn.GetInteger($"select count(*) from `{TableName.Pac}` where `{Pac.Sub}` = ?Sub and `{Pac.Kind}` = 4 and `{Pac.Date}` >= ?Date",
                TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), TConnection.Parameter("Date", MySqlDbType.Int32, balanceTo.ToDateInt())) > 0;
    }
}

// Assessment numbers, payment prefixes and monthly charges (called as global::Assessment).
public static class Assessment
{
    /// <summary>
    /// One connection shared by every GetAllPrefixes call; the other methods use the caller's
    /// connection.
    /// </summary>
    static readonly TConnection connection = new TConnection();

    /// <summary>
    /// Sets the number on every assessment row of each student for the period, one update per
    /// student.
    /// </summary>
    public static void MergeAssessNo(TConnection conn, HashSet<uint> subs, ushort period, byte assessNo)
    {
        foreach (var sub in subs)
            conn.ExecNonQuery($"update `{TableName.Ass}` set `{Ass.AdjNo}` = ?No where `{Ass.Sub}` = ?Sub and `{Ass.Period}` = ?Period",
                TConnection.Parameter("No", MySqlDbType.UByte, assessNo), TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), TConnection.Parameter("Period", MySqlDbType.UInt16, period));
    }

    /// <summary>
    /// Prefixes are stored in one column separated by '^': "A^B^^C" gives A, B and C, and no row
    /// gives an empty array.
    /// </summary>
    public static string[] GetAllPrefixes(ushort period) =>
        Convert.ToString(connection.ExecScalar($"select `{AeePeriod.Prefix}` from `{TableName.AeePeriod}` where `{AeePeriod.Period}` = ?Period", TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            .Split(new[] { '^' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// 0 when the account has no detail rows.
    /// </summary>
    public static int LastInstCoaDetNo(TConnection conn, ushort coa) =>
        conn.GetInteger($"select ifnull(max(`{CoaDet.No}`), 0) from `{TableName.CoaDet}` where `{CoaDet.Coa}` = ?Coa", TConnection.Parameter("Coa", MySqlDbType.UInt16, coa));

    // The monthly charges up to balanceTo as statement lines of the given kind (charges of periods before lastYear left out).
    public static string QueryMonthlyCharges(TConnection conn, uint sub, ref DateTime balanceTo, bool dueOnly, ushort lastYear, TSiaControllers.ChargeOpt opt, bool shortDesc, string kind) =>
        $"select '', `{Pac.SOANo}`, `{Pac.Date}`, `{Pac.DocNo}`, {(shortDesc ? "''" : $"`{Pac.Description}`")}, " +
        $"{(opt == TSiaControllers.ChargeOpt.EntireAmount ? $"`{Pac.Debit}`" : $"`{Pac.Debit}` - `{Pac.Credit}`")}, 0, '', `{Pac.StatementID}`, `{Pac.CampusCode}`, `{Pac.Time}`, `{Pac.Time}`, {kind} " +
        $"from `{TableName.Pac}` where `{Pac.Sub}` = {sub} and `{Pac.Kind}` = 4 and `{Pac.Period}` >= {lastYear} and `{Pac.Date}` <= {balanceTo.ToDateInt()}" +
        (dueOnly ? $" and `{Pac.Date}` <= {TDateTime.NowInt()}" : string.Empty);
}
