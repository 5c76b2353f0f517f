using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace ValtaRia.Controllers;


public partial class AccountController : ApiController
{
    #region Summary of collection by year

    class RequestSummaryCol
    {
        public ushort Period { get; set; }
        public byte Level { get; set; }
        public byte Dept { get; set; }
        public uint Start { get; set; }
        public uint End { get; set; }
    }

    class SummaryColRec
    {
        public ushort Course { get; set; }
        public byte Year { get; set; }
        public ushort Fee { get; set; }
        public decimal Amount { get; set; }

        internal SummaryColRec()
        {
        }
    }

    /// <summary>
    /// 收費年級統計表
    /// Summary of collection by year
    /// </summary>
    [ResponseType(typeof(TWebApi.ValueString<string>))]
    [HttpPost]
    public async Task<IHttpActionResult> SummaryCol()
    {
        try
        {
            RequestSummaryCol r = await TWebApi.TWebUtil.RequestJson<RequestSummaryCol>(Request);
            Dictionary<ushort, string> c = new();
            Dictionary<ushort, (string, byte)> f = new();
            Dictionary<uint, int> l = new();

            // Enroll
            string sCond = string.Empty;
            List<MySqlParameter> lp = new();
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_EnrollYear, r.Period != 0, lp, MySqlDbType.UInt16, r.Period);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_Level, r.Level != 0, lp, MySqlDbType.UByte, r.Level);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_Dept, r.Dept != 0, lp, MySqlDbType.UByte, r.Dept);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_DelFlag, true, false);
            using (ValtaRia.PooledReader br = new(connection, out MySqlDataReader brd,
                $"SELECT {Constants.Field_Course}, {Constants.Field_Level}," +
                $" COUNT({Constants.Field_EnrollNo}) AS {Constants.Field_Count} FROM {Constants.LmsSchema}.{Constants.Table_Enroll} {sCond}" +
                $" GROUP BY {Constants.Field_Course}, {Constants.Field_Level}", lp.ToArray()))
                while (brd.Read())
                {
                    uint key = brd.GetUInt16(0) * 65535u + brd.GetByte(1);
                    l.Add(key, brd.GetInt32(2));
                }

            sCond = string.Empty;
            lp.Clear();
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Date}>=?Start", r.Start != 0, lp, MySqlDbType.Int32, r.Start);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Date}<=?End", r.End != 0, lp, MySqlDbType.Int32, r.End);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_Period, r.Period != 0, lp, MySqlDbType.UInt16, r.Period);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_Level, r.Level != 0, lp, MySqlDbType.UByte, r.Level);
            ValtaRia.TString.AddAnd(ref sCond, Constants.Field_Dept, r.Dept != 0, lp, MySqlDbType.UByte, r.Dept);

            List<SummaryColRec> c4 = new();
            using (ValtaRia.PooledReaderCommand pc = new(connection, out MySqlDataReader mdr, out MySqlCommand c0,
                $"SELECT {Constants.Field_Course}, {Constants.Field_Level}, {Constants.Field_Fee}, SUM({Constants.Field_ItemAmount}) AS {Constants.Field_Amount}" +
                $" FROM {Constants.LmsSchema}.{Constants.View_Account} {sCond} GROUP BY {Constants.Field_Course}, {Constants.Field_Level}, {Constants.Field_Fee}", lp.ToArray()))
                while (mdr.Read())
                {
                    ushort p0 = mdr.GetUInt16(0);
                    byte p1 = mdr.GetByte(1);
                    ushort p2 = mdr.GetUInt16(2);
                    decimal p3 = mdr.GetDecimal(3);
                    if (!c.ContainsKey(p0))
                        c.Add(p0, TWebApi.TLookup.GetString(c0, Lookup.Table_Course, Lookup.Field_Code, p0));
                    if (!f.ContainsKey(p2))
                        f.Add(p2, (TWebApi.TLookup.GetString(c0, Lookup.Table_Fee, Lookup.Field_Name, p2),
                            TWebApi.TLookup.GetByte(c0, Lookup.Table_Fee, Lookup.Field_TypeOrder, p2)));
                    c4.Add(new SummaryColRec
                    {
                        Course = p0,
                        Year = p1,
                        Fee = p2,
                        Amount = p3
                    });
                }
            return TWebApi.TWebUtil.OkJson(new
            {
                r = c4,
                c,
                f,
                g = l
            });
        }
        catch (Exception bq)
        {
            return new TWebApi.ErrorResult(bq);
        }
    }
    #endregion


    #region Collection by fee

    class RequestColByFee
    {
        public ushort Period { get; set; }
        public ushort Fee { get; set; }
        public byte Dept { get; set; }
        public uint Start { get; set; }
        public uint End { get; set; }
    }

    class ColByFeeRec
    {
        public uint ReceiptNo { get; set; }
        public string Name { get; set; }
        public ushort Period { get; set; }
        public int Date { get; set; }
        public byte Dept { get; set; }
        public ushort Remark { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>
    /// 會計報表 - 新生繳費統計表 (按年度 科目 入讀科別)
    /// </summary>
    [ResponseType(typeof(TWebApi.ValueString<string>))]
    [HttpPost]
    public async Task<IHttpActionResult> ColByFee()
    {
        try
        {
            RequestColByFee r = await TWebApi.TWebUtil.RequestJson<RequestColByFee>(Request);

            Dictionary<ushort, string> c = new();
            Dictionary<ushort, string> p = new();
            Dictionary<byte, string> d = new();
            var lso = Lookup.SubCache;

            List<ColByFeeRec> c4 = new();
            string sCond = Constants.Field_Date + $">={Constants.DefPx}e1 AND {Constants.Field_Date}<={Constants.DefPx}e2 AND {Constants.Field_DelFlag}=0";
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Period}={Constants.DefPx}e3", r.Period != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Fee}={Constants.DefPx}e4", r.Fee != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Dept}={Constants.DefPx}e5", r.Dept != 0);
            using (ValtaRia.PooledReaderCommand pc = new(connection, out MySqlDataReader mdr, out MySqlCommand c0,
                $"SELECT {Constants.Field_ReceiptNo}, {Constants.Field_EnrollDate}, {Constants.Field_EnrollNo}," +
                $" {Constants.Field_Period}, {Constants.Field_Date}, {Constants.Field_Dept}, {Constants.Field_Remark}, {Constants.Field_TotalAmount}" +
                $" FROM {Constants.LmsSchema}.{Constants.View_Account} WHERE {sCond} ORDER BY {Constants.Field_ReceiptNo}",
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e1", MySqlDbType.Int32, r.Start), ValtaRia.TConnection.Parameter($"{Constants.DefPx}e2", MySqlDbType.Int32, r.End),
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e3", MySqlDbType.UInt16, r.Period), ValtaRia.TConnection.Parameter($"{Constants.DefPx}e4", MySqlDbType.UInt16, r.Fee),
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e5", MySqlDbType.UByte, r.Dept)))
            {
                while (mdr.Read())
                {
                    uint a0 = mdr.GetUInt32(0);
                    uint a1 = mdr.GetUInt32(1);
                    ushort a2 = mdr.GetUInt16(3);
                    int a3 = mdr.GetInt32(4);
                    byte a4 = mdr.GetByte(5);
                    ushort a5 = mdr.GetUInt16(6);
                    decimal a6 = mdr.GetDecimal(7);
                    if (!p.ContainsKey(a2))
                        p.Add(a2, TWebApi.TLookup.GetString(c0, Lookup.Table_Period, Lookup.Field_Code, a2));
                    if (!d.ContainsKey(a4))
                        d.Add(a4, TWebApi.TLookup.GetString(c0, Lookup.Table_Dept, Lookup.Field_Code, a4));
                    if (!c.ContainsKey(a5))
                        c.Add(a5, TWebApi.TLookup.GetString(c0, Lookup.Table_RecRemark, Lookup.Field_Name, a5));
                    c4.Add(new ColByFeeRec
                    {
                        ReceiptNo = a0,
                        Name = lso.GetOrAdd(c0, a1).Name,
                        Period = a2,
                        Date = a3,
                        Dept = a4,
                        Remark = a5,
                        Amount = a6
                    });
                }
            }
            return TWebApi.TWebUtil.OkJson(new
            {
                r = c4,
                p,
                c,
                d
            });
        }
        catch (Exception hh)
        {
            return new TWebApi.ErrorResult(hh);
        }
    }
    #endregion


    #region F1.1.2.1 評核鎖定 (批量)

    class RequestAssessLockUnlock
    {
        public uint Sub { get; set; }
        public ushort Period { get; set; }
        public byte AssessLock { get; set; }
        public uint UserId { get; set; }
        public byte UserType { get; set; }
        public byte ActForm { get; set; }
    }

    /// <summary>
    /// F1.1.2.1 評核鎖定 (批量)
    /// </summary>
    [ResponseType(typeof(int))]
    [HttpPost]
    public async Task<IHttpActionResult> AssessLockUnlock()
    {
        try
        {
            RequestAssessLockUnlock r = await TWebApi.TWebUtil.RequestJson<RequestAssessLockUnlock>(Request);
            MySqlParameter o0 = ValtaRia.TConnection.Parameter($"{Constants.DefPx}e1", MySqlDbType.UInt32, r.Sub),
                o1 = ValtaRia.TConnection.Parameter($"{Constants.DefPx}e2", MySqlDbType.UInt16, r.Period),
                o2 = ValtaRia.TConnection.Parameter($"{Constants.DefPx}e3", MySqlDbType.UByte, r.AssessLock);
            uint p = Enroll.GetEnrollNo(connection, r.Sub, r.Period);
            connection.ExecNonQuery($"UPDATE {Constants.LmsSchema}.{Constants.Table_Enroll} SET {Constants.Field_AssessLock}={Constants.DefPx}e3" +
                $" WHERE {Constants.Field_Sub}={Constants.DefPx}e1 AND {Constants.Field_Period}={Constants.DefPx}e2",
                out _, out int r2, o0, o1, o2);
            if (r2 > 0)
            {
                Lookup.EnrollNoCache.Delete(p, true);
                ValtaRia.TSql.UserAct(connection, r.UserId, r.UserType, r.ActForm, 2, r.Sub, $"{r.Period}:{r.AssessLock}");
            }
            return TWebApi.TWebUtil.OkJson(r2);
        }
        catch (Exception dc)
        {
            return new TWebApi.ErrorResult(dc);
        }
    }
    #endregion


    #region F1.1.3.1 統計查詢 - 學雜費財政收支分項表

    class RequestGeneralLedger
    {
        public byte Coa { get; set; }
        public byte Fund { get; set; }
        public byte Service { get; set; }
        public byte Dept { get; set; }
        public uint Start { get; set; }
        public uint End { get; set; }
    }

    /// <summary>
    /// F1.1.3.1 統計查詢 - 學雜費財政收支分項表
    /// </summary>
    [ResponseType(typeof(TWebApi.ValueString<string>))]
    [HttpPost]
    public async Task<IHttpActionResult> GeneralLedger()
    {
        try
        {
            RequestGeneralLedger r = await TWebApi.TWebUtil.RequestJson<RequestGeneralLedger>(Request);
            Dictionary<ushort, string> c0 = new();
            Dictionary<byte, string> c1 = new();
            Dictionary<byte, string> c2 = new();
            Dictionary<byte, string> c3 = new();
            List<string[]> c4 = new();

            string sCond = ValtaRia.TString.AddCond($"{Constants.Field_Coa}={Constants.DefPx}e1", r.Coa != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Fund}={Constants.DefPx}e2", r.Fund != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Service}={Constants.DefPx}e3", r.Service != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Dept}={Constants.DefPx}e4", r.Dept != 0);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Date}>={Constants.DefPx}e5", true);
            ValtaRia.TString.AddAnd(ref sCond, $"{Constants.Field_Date}<={Constants.DefPx}e6", r.End != 0);
            using (ValtaRia.PooledReaderCommand pc = new(connection, out MySqlDataReader mdr, out MySqlCommand c5,
                $"SELECT {Constants.Field_EnrollDate}, {Constants.Field_ReceiptNo}, {Constants.Field_AccountItem}, {Constants.Field_Particular}," +
                $" {Constants.Field_Fund}, {Constants.Field_Service}, {Constants.Field_Dept}, {Constants.Field_BudgetAmount}" +
                $" FROM {Constants.LmsSchema}.{Constants.View_Account} WHERE {sCond} ORDER BY {Constants.Field_Date}, {Constants.Field_ReceiptNo}, {Constants.Field_AccountItem}",
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e1", MySqlDbType.UInt16, r.Coa), ValtaRia.TConnection.Parameter($"{Constants.DefPx}e2", MySqlDbType.UByte, r.Fund),
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e3", MySqlDbType.UByte, r.Service), ValtaRia.TConnection.Parameter($"{Constants.DefPx}e4", MySqlDbType.UByte, r.Dept),
                ValtaRia.TConnection.Parameter($"{Constants.DefPx}e5", MySqlDbType.Int32, r.Start), ValtaRia.TConnection.Parameter($"{Constants.DefPx}e6", MySqlDbType.Int32, r.End)))
                while (mdr.Read())
                {
                    ushort d0 = mdr.GetUInt16(3);
                    byte d1 = mdr.GetByte(4);
                    byte d2 = mdr.GetByte(5);
                    byte d3 = mdr.GetByte(6);
                    decimal d4 = mdr.GetDecimal(7);
                    if (!c0.ContainsKey(d0))
                        c0.Add(d0, TWebApi.TLookup.GetString(c5, Lookup.Table_Particular, Lookup.Field_Name, d0));
                    if (!c1.ContainsKey(d1))
                        c1.Add(d1, TWebApi.TLookup.GetString(c5, Lookup.Table_Fund, Lookup.Field_Code, d1));
                    if (!c2.ContainsKey(d2))
                        c2.Add(d2, TWebApi.TLookup.GetString(c5, Lookup.Table_Service, Lookup.Field_Code, d2));
                    if (!c3.ContainsKey(d3))
                        c3.Add(d3, TWebApi.TLookup.GetString(c5, Lookup.Table_Dept, Lookup.Field_Code, d3));
                    c4.Add(new string[] { mdr.GetInt32(0).ToString(), mdr.GetUInt32(1).ToString(), mdr.GetByte(2).ToString(), d0.ToString(), d1.ToString(), d2.ToString(), d3.ToString(), d4.ToString() });
                }
            return TWebApi.TWebUtil.OkJson(new
            {
                r = c4,
                p = c0,
                f = c1,
                s = c2,
                d = c3
            });
        }
        catch (Exception br)
        {
            return new TWebApi.ErrorResult(br);
        }
    }
    #endregion


    #region F1.2.2.1, 查詢個人教育基金

    partial class RequestListOfGrantees
    {
        public byte Period { get; set; }
        public ushort Fee { get; set; }
        public ushort Dept { get; set; }
        public byte Level { get; set; }
        public byte Discount { get; set; }
        public byte Plan { get; set; }
        public byte Merge { get; set; }
        public uint Start { get; set; }
        public uint End { get; set; }

        internal RequestListOfGrantees()
        {
        }
    }

    /// <summary>
    /// F1.2.2.1, 查詢個人教育基金
    /// </summary>
    [ResponseType(typeof(TWebApi.ValueString<string[][]>))]
    [HttpPost]
    public async Task<IHttpActionResult> ListOfGrantees()
    {
        try
        {
            RequestListOfGrantees r = await TWebApi.TWebUtil.RequestJson<RequestListOfGrantees>(Request);
            bool bm = r.Merge == 1;
            List<string[]> c1 = new();
            uint s0 = 0;
            using (ValtaRia.PooledReaderCommand pc = new(connection, out MySqlDataReader mdr, out MySqlCommand c0,
                $"SELECT {Constants.Field_EnrollNo}, {Constants.Field_Sub}, {Constants.Field_Course}, {Constants.Field_Level}," +
                $" {Constants.Field_Discount}, {Constants.Field_Amount}, {Constants.Field_UserId} FROM {Constants.LmsSchema}.{Constants.View_Grantee} " +
                r.Cond + $" ORDER BY {Constants.Field_Sub}"))
                while (mdr.Read())
                {
                    uint b0 = mdr.GetUInt32(0);
                    uint b1 = mdr.GetUInt32(1);
                    ushort b2 = mdr.GetUInt16(2);
                    byte b3 = mdr.GetByte(3);
                    ushort b4 = mdr.GetUInt16(4);
                    decimal b5 = mdr.GetDecimal(5);
                    ushort b6 = ValtaRia.TConvert.ToUShort(mdr[6]);
                    string s4 = TWebApi.TLookup.GetString(c0, Lookup.Table_Discount, Lookup.Field_Code, b4);
                    if (b1 == s0 && bm)
                    {
                        int i0 = c1.Count - 1;
                        c1[i0][6] += " ⁄ " + s4;
                        c1[i0][7] = (decimal.Parse(c1[i0][7]) + b5).ToString();
                    }
                    else
                    {
                        s0 = b1;
                        ushort i1 = Lookup.EnrolledUnitsCache.GetOrAdd(c0, b0);
                        var so = Lookup.SubCache.GetOrAdd(c0, b1);
                        c1.Add(new string[] { so.Code, so.Name, so.Sex.ToString(), TWebApi.TLookup.GetString(c0, Lookup.Table_Course, Lookup.Field_Code, b2), b3.ToString(), i1.ToString(), s4, b5.ToString(), TWebApi.TLookup.GetString(c0, Lookup.Table_Users, Lookup.Field_Name, b6) });
                    }
                }
            return TWebApi.TWebUtil.OkJson(c1);
        }
        catch (Exception ck)
        {
            return new TWebApi.ErrorResult(ck);
        }
    }
    #endregion


    class BankExpPayRec
    {
        public byte Id { get; set; }
        public string Name { get; set; }
        public byte Payment { get; set; }
        public byte PayTo { get; set; }
        public string Prefix { get; set; }
        public string AcctNo { get; set; }
    }
}
