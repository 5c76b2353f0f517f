using System;
using System.Collections.Generic;
using System.Linq;
using MySqlConnector;
using TCommon;
using ValtaRia;

// Account records and their readers, in namespace Database where the account controller looks for them.
namespace Database
{
    public static class Period
    {
        /// <summary>
        /// Column names of the period table; No sets the order periods are listed in.
        /// </summary>
        public const string No = "No", Description = "Description";

        public class Billing
        {
            public string Desc;
            public byte BillPrefix;
            public ushort Course;
            public int BillStart, AssessStart, AssessEnd, AddtlAssessStart, AddtlAssessEnd;
        }

        public static class BillingPeriods
        {
            /// <summary>
            /// One Billing per period row, in No order; columns are read by position, so the select
            /// list and the indexes below must change together.
            /// </summary>
            public static List<Billing> Get(TConnection conn) =>
                conn.GetArray($"select `{Description}`, `BillPrefix`, `Course`, `BillStart`, `AssessStart`, `AssessEnd`, `AddtlAssessStart`, `AddtlAssessEnd` from `{TableName.Period}` order by `{No}`")
                    .Select(r => new Billing { Desc = Convert.ToString(r[0]), BillPrefix = Convert.ToByte(r[1]), Course = Convert.ToUInt16(r[2]), BillStart = Convert.ToInt32(r[3]),
                        AssessStart = Convert.ToInt32(r[4]), AssessEnd = Convert.ToInt32(r[5]), AddtlAssessStart = Convert.ToInt32(r[6]), AddtlAssessEnd = Convert.ToInt32(r[7]) }).ToList();
        }

        // The billing schedule (Lms.BillSched) as of a MM/dd/yyyy date.
        public static class BillSched
        {
            /// <summary>
            /// Throws FormatException unless the text is exactly two-digit month, two-digit day and
            /// four-digit year, separated by slashes.
            /// </summary>
            static int Day(string date) => DateTime.ParseExact(date, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture).ToDateInt();
            /// <summary>
            /// Flattens the schedule's nested maps into one sequence; Lms.BillSched runs again on
            /// each call.
            /// </summary>
            static IEnumerable<Lms.LearnEnlistBillSchedRec> All(TConnection conn) => conn.ExecFunc(cm => Lms.BillSched(cm)).Values.SelectMany(c => c.Values).SelectMany(l => l);
            /// <summary>
            /// Start and End are both inclusive, and the date is parsed again for each record; no
            /// covering schedule gives period 0, and when several cover it the first in flattened
            /// order wins.
            /// </summary>
            public static ushort GetPeriod(TConnection conn, string date) => All(conn).Where(s => s.Start <= Day(date) && s.End >= Day(date)).Select(s => s.Period).FirstOrDefault();
            /// <summary>
            /// Includes a schedule already running on the date, not only the ones that start later.
            /// </summary>
            public static Lms.LearnEnlistBillSchedRec[] GetSchedsFromNow(TConnection conn, string date) => All(conn).Where(s => s.End >= Day(date)).ToArray();
        }

        public class AssessmentPeriod
        {
            public ushort Period, EnlPeriod;
            public int AssessStartDate, AssessEndDate;
            public string[] Prefixes;
        }

        public static class EnrollTypes
        {
            /// <summary>
            /// "order by 1, 2" sorts by the two selected columns, period then option; distinct
            /// drops repeated pairs.
            /// </summary>
            public static List<object[]> Get(TConnection conn) => conn.GetArray($"select distinct `{AeeOpt.Period}`, `{AeeOpt.Option}` from `{TableName.AeeOpt}` order by 1, 2");
        }
    }

    public static class StudentDiscLog
    {
        /// <summary>
        /// Column names spelled like Data's members, so TRecordList fills them by name.
        /// </summary>
        public const string Sub = "Sub", Period = "Period", DiscId = "DiscId", ActedDate = "ActedDate", ActDate = "ActDate";
        public class Data
        {
            public uint Sub;
            public ushort Period, DiscId;
            public DateTime ActedDate, ActDate;
        }
        public static void GetData(TConnection conn, TRecordList<Data> rec, string sql, params object[] args) => rec.Add(conn, sql, args);
    }

    public class ExpPay
    {
        public const string Id = "Id", Date = "Date", Receipt = "Receipt", Sub = "Sub", Province = "Province", PayTo = "PayTo", Amount = "Amount", Bank = "Bank", EPayPic = "EPayPic",
            Payment = "Payment", ControlNo = "ControlNo", Sender = "Sender";
        /// <summary>
        /// Numbers go straight into the text and the dates are inclusive; payment or payTo 0 drops
        /// that filter. (false, 0, 2, 0, 100, 200) gives "... between 100 and 200 and `Payment` =
        /// 2".
        /// </summary>
        public string ParseString(bool student, uint sub, byte payment, byte payTo, int start, int end) =>
            $"select * from `{TableName.ExpPay}` where `{Date}` between {start} and {end}" + (student ? $" and `{Sub}` = {sub}" : string.Empty) +
            (payment == 0 ? string.Empty : $" and `{Payment}` = {payment}") + (payTo == 0 ? string.Empty : $" and `{PayTo}` = {payTo}");
    }

    public static class Receipt
    {
        public class CollectionByFee
        {
            public uint ReceiptNo, Sub;
            public string Name, FeeCode;
            public int Date;
            public byte Cancelled, Fund;
            public ushort Fee;
            public decimal Amount;
        }
    }

    public static partial class Ass
    {
        public enum StudentStatus : byte { All }
        public enum StudentAssOptionCondition { None, NoParentAccount }

        public class ListOfGranteesArgs
        {
            public uint Sub;
            public ushort Year, Disc, Course, Type;
            public DateTime Start, End;
            public byte Level, SortOrder;
            public StudentStatus Status;
        }

        /// <summary>
        /// Year holds the tag's period.
        /// </summary>
        public class GranteeRec
        {
            public uint Sub;
            public string Name;
            public byte Level, Status;
            public ushort Course, Year, Grantee, DiscCode;
            public int AssOpt, Info;
        }

        // Tagged grantees; 255 (level), 65535 (course) and 0 (the others) mean any.
        public static class ListOfGrantees
        {
            /// <summary>
            /// Grantee &gt; 0 keeps tagged rows only, so Type 0 still leaves out untagged students;
            /// SortOrder 1 sorts by name, any other value by student number, then by period.
            /// </summary>
            public static List<GranteeRec> Get(TConnection conn, ListOfGranteesArgs a) =>
                conn.GetArray($"select t.`{StdTag.Sub}`, s.`{Database.Sub.Name}`, s.`{Database.Sub.Level}`, s.`{Database.Sub.Status}`, s.`{Database.Sub.Course}`, t.`{StdTag.Period}`, t.`{StdTag.Grantee}`, t.`{StdTag.DiscCode}`, t.`{StdTag.AssOpt}`, t.`{StdTag.Info}` " +
                    $"from `{TableName.StdTag}` t join `{TableName.Sub}` s on s.`{Database.Sub.No}` = t.`{StdTag.Sub}` where t.`{StdTag.Grantee}` > 0 and (?Sub = 0 or t.`{StdTag.Sub}` = ?Sub) " +
                    $"and (?Year = 0 or t.`{StdTag.Period}` = ?Year) and (?Disc = 0 or t.`{StdTag.DiscCode}` = ?Disc) and (?Type = 0 or t.`{StdTag.Grantee}` = ?Type) " +
                    $"and (?Level = 255 or s.`{Database.Sub.Level}` = ?Level) and (?Course = 65535 or s.`{Database.Sub.Course}` = ?Course) and (?Status = 0 or s.`{Database.Sub.Status}` = ?Status) " +
                    $"order by {(a.SortOrder == 1 ? $"s.`{Database.Sub.Name}`" : $"t.`{StdTag.Sub}`")}, t.`{StdTag.Period}`",
                    TConnection.Parameter("Sub", MySqlDbType.UInt32, a.Sub), TConnection.Parameter("Year", MySqlDbType.UInt16, a.Year), TConnection.Parameter("Disc", MySqlDbType.UInt16, a.Disc),
                    TConnection.Parameter("Type", MySqlDbType.UInt16, a.Type), TConnection.Parameter("Level", MySqlDbType.UByte, a.Level), TConnection.Parameter("Course", MySqlDbType.UInt16, a.Course),
                    TConnection.Parameter("Status", MySqlDbType.UByte, (byte)a.Status))
                .Select(r => new GranteeRec { Sub = Convert.ToUInt32(r[0]), Name = Convert.ToString(r[1]), Level = Convert.ToByte(r[2]), Status = Convert.ToByte(r[3]), Course = Convert.ToUInt16(r[4]),
                    Year = Convert.ToUInt16(r[5]), Grantee = Convert.ToUInt16(r[6]), DiscCode = Convert.ToUInt16(r[7]), AssOpt = Convert.ToInt32(r[8]), Info = Convert.ToInt32(r[9]) }).ToList();
        }
    }
}
