// Table and column names of the account tables, as the account controller names them
// (namespace Database, from its "using Database;"). Each name is the column's own name.
namespace Database
{
    /// <summary>
    /// Members take the values 0, 1, 2 and onward in declaration order, so inserting or reordering
    /// a name changes the number of every name after it.
    /// </summary>
    public enum TableName { AeeOpt, AeePeriod, Ass, AssDet, Bank, Cds, CoaDet, Cpu, DocInfo, EWallet, ExpPay, FailedSubjPay, Pac, Period, Rcp, RcpDet, Ses, StdDiscLog, StdTag, Sub, SubBill, SubCt, Temp, Track }

    public static class AeeOpt { public const string Period = "Period", Option = "Option"; }
    public static class AeePeriod { public const string Period = "Period", Prefix = "Prefix", EnlPeriod = "EnlPeriod", AssessStartDate = "AssessStartDate", AssessEndDate = "AssessEndDate"; }
    public static partial class Ass { public const string Sub = "Sub", Period = "Period", EnlPeriod = "EnlPeriod", Type = "Type", Fee = "Fee", AssFee = "AssFee", OptFee = "OptFee", Code = "Code", Adjust = "Adjust", AdjNo = "AdjNo", AdjustNo = AdjNo, Index_Key = Sub, Date = "Date", Amount = "Amount", Validated = "Validated"; }
    public static class Bank { public const string No = "No", Name = "Name", Payment = "Payment", PayTo = "PayTo", EWalletPrefix = "EWalletPrefix", EWalletAcctNo = "EWalletAcctNo"; }
    public static class Cds { public const string Form = "Form", CashAdvance = "CashAdvance", Type = "Type"; }
    public static class Cpu { public const string No = "No", Abbrevation = "Abbrevation"; }
    public static class DocInfo { public const string Div = "Div", DocFund = "DocFund", DocSvc = "DocSvc", DocInfo1 = "DocInfo1", DocInfo2 = "DocInfo2", DocInfo3 = "DocInfo3"; }
    public static class EWallet { public const string Id = "Id", Trans = "Trans", Date = "Date", Sub = "Sub", Payment = "Payment", Amount = "Amount"; }
    /// <summary>
    /// Journal and TrackLine have no TableName member of the same name, unlike most classes here.
    /// </summary>
    public static class Journal
    {
        public const string Blank = "Blank", SOANo = "SOANo", Date = "Date", DocNo = "DocNo", Description = "Description", Debit = "Debit", Credit = "Credit",
            Balance = "Balance", StatementID = "StatementID", CampusCode = "CampusCode", Time = "Time", TimeOrder = "TimeOrder";
        /// <summary>
        /// Lists every Journal column in declaration order. A column added above is absent from
        /// Fields until it is added here too.
        /// </summary>
        public static readonly string[] Fields = { Blank, SOANo, Date, DocNo, Description, Debit, Credit, Balance, StatementID, CampusCode, Time, TimeOrder };
    }
    public static class Rcp { public const string Receipt = "Receipt", Sub = "Sub", Date = "Date", PrintDate = "PrintDate", Period = "Period", Cancelled = "Cancelled"; }
    public static class RcpDet { public const string Receipt = "Receipt", Sub = "Sub", Fee = "Fee", Fund = "Fund", Amount = "Amount", Coa = "Coa", Service = "Service"; }
    public static class Ses { public const string Sub = "Sub", Period = "Period", CampusCode = "CampusCode"; }
    public static class StdTag { public const string Sub = "Sub", Period = "Period", Grantee = "Grantee", DiscCode = "DiscCode", AssOpt = "AssOpt", Info = "Info", ValidDate = "ValidDate", ValidUser = "ValidUser"; }
    public static class Sub { public const string No = "No", Name = "Name", Status = "Status", Level = "Level", Course = "Course", Department = "Department", Year = "Year"; }
    public static class SubBill { public const string Sub = "Sub", Period = "Period", CompTag = "CompTag", DueDate = "DueDate", Balance = "Balance"; }
    public static class Temp { public const string Sub = "Sub"; }
    public static class AssDet { public const string Period = "Period"; }
    public static class CoaDet { public const string Coa = "Coa", No = "No"; }
    public static class FailedSubjPay { public const string Id = "Id", Sub = "Sub", Period = "Period", ReceiptNo = "ReceiptNo", Amount = "Amount", ReceiptPic = "ReceiptPic", UploadedOn = "UploadedOn", Verifier = "Verifier", VerifiedOn = "VerifiedOn"; }
    public static class Pac
    {
        /// <summary>
        /// Shares Journal's names for the common columns and adds Sub, Period and Kind. Blank,
        /// Balance and TimeOrder have no counterpart here.
        /// </summary>
        public const string Sub = "Sub", Period = "Period", SOANo = "SOANo", Date = "Date", DocNo = "DocNo", Description = "Description", Debit = "Debit", Credit = "Credit",
            StatementID = "StatementID", CampusCode = "CampusCode", Time = "Time", Kind = "Kind";
    }
    public static class SubCt { public const string Sub = "Sub", Street = "Street", Address = "Address"; }
    public static class TrackLine { public const string Seq = "Seq", Name = "Name", Date = "Date"; }
}
