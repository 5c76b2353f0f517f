using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
    public partial class EnrollController: ApiController {
        /// <summary>
        /// One row of 16 strings per class returned by the query. Param.Cond is appended to the
        /// base query text.
        /// </summary>
        public async Task<IHttpActionResult> AdviseToStartClasses() {
            try {
                RequestAdviseToStartClasses Param = await Request.RequestJson<RequestAdviseToStartClasses>();
                CacheUIntKey<ClassCacheRec> ClassCache = Lookup.ClassCache;
                CacheUIntKey<ushort> ClassCountCache = Lookup.ClassCountCache;
                CacheUIntKey<SubjectCacheRec> SubjectCache = Lookup.SubjectCache;
                int[] LIndex = TLookup.Indexes[Lookup.Table_Section];
                var vals = new List<string[]>();
                using (var reader = new PooledReaderCommand(Connection, out MySqlDataReader r, out MySqlCommand cmd,
                                                ResourceStrings.LookupString(110877) + Param.Cond,
                                                new MySqlParameter[] {
                                                    TConnection.Parameter(ResourceStrings.LookupString(110768), MySqlDbType.UInt16, Param.Period) })) {
                    while(r.Read()) {
                        uint ClassId = r.GetUInt32(0);
                        ClassCacheRec Class = ClassCache.GetOrAdd(cmd, ClassId);
                        SubjectCacheRec Subject = SubjectCache.GetOrAdd(cmd, Class.Subject);
                        // A schedule, room or instructor id of 0 means none. It yields an empty
                        // string without a lookup.
                        ushort Sched = TConvert.ToUShort(r[1]);
                        string SchedName = Sched == 0 ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, Sched);
                        string DeptCode = TLookup.GetString(cmd, Lookup.Table_Dept, Lookup.Field_Code, Class.Dept);
                        string SectionCode = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, Class.Section);
                        string YearStr, SectionStr;
                        // Year and section come from the last space-separated token of the section
                        // code. Its leading digit is the year and the rest is the section, so "ABC
                        // 2B" gives "2" and "B". With no space, or a token not starting with a
                        // digit, both are empty.
                        int Space = SectionCode.LastIndexOf(' ');
                        if(Space == -1) {
                            YearStr = SectionStr = string.Empty;
                        } else {
                            string Last = SectionCode.Substring(Space + 1);
                            bool HasYear = Last.Length > 0 && char.IsDigit(Last[0]);
                            YearStr = HasYear ? Last[0].ToString() : string.Empty;
                            SectionStr = HasYear && Last.Length > 1 ? Last.Substring(1) : string.Empty;
                        }
                        ushort Room = TConvert.ToUShort(r[2]);
                        string RoomCode = Room == 0 ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, Room);
                        ushort Inst = TConvert.ToUShort(r[3]);
                        string InstName = Inst == 0 ? string.Empty : TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_CallName, Inst);
                        string MergeIn = Class.MergeIn == 0 ? string.Empty : Enroll.MergeInStr(cmd, ClassId, Class.MergeIn);
                        ushort ClassCount = ClassCountCache.GetOrAdd(cmd, ClassId);
                        // The client reads these by position, so the order must not change.
                        vals.Add(new string[] { Class.Code, Subject.Code, Subject.Name, Class.Units.ToString(), DeptCode,
                                                YearStr, SectionStr, SchedName, RoomCode, InstName, SectionCode, MergeIn,
                                                Class.Minimum.ToString(), Class.Maximum.ToString(), ClassCount.ToString(),
                                                Class.Dissolved.ToString() });
                    }
                }
                return TWebUtil.OkJson(vals);
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> StudClear() {
            try {
                uint StudNo = await Request.RequestJson<uint>();
                // A student number of 0 returns null instead of an OK result.
                if(StudNo == 0) return null;
                SubCacheRec r = Lookup.SubCache.GetOrAddX(StudNo);
                string CrsCode = TLookup.GetStringX(Lookup.Table_Course, Lookup.Field_Code, r.Course);
                string CampusSn = TLookup.GetStringX(Lookup.Table_Campus, Lookup.Field_ShortName, r.Campus);
                decimal StudBal = Account.StudBal(Connection, StudNo);
                int DateToday = TConvert.ToDateMin(DateTime.Now);
                // The response fields, in order: sex, course code, campus short name, balance,
                // today.
                return TWebUtil.OkJson(new EnrolmentRecord<byte, string, string, decimal, int>
                                                    (r.Sex, CrsCode, CampusSn, StudBal, DateToday));
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> UpdateCourseDept() {
            try {
                RequestUpdateCourseDept Param = await Request.RequestJson<RequestUpdateCourseDept>();
                Connection.ExecNonQuery(ResourceStrings.LookupString(110763), new MySqlParameter[] {
                    TConnection.Parameter(ResourceStrings.LookupString(111518), MySqlDbType.UInt16, Param.Period),
                    TConnection.Parameter(ResourceStrings.LookupString(111513), MySqlDbType.UInt16, Param.Course),
                    TConnection.Parameter(ResourceStrings.LookupString(111504), MySqlDbType.UByte, Param.Dept) });
                // The update is keyed by period, course and dept rather than by one record, so
                // both caches are cleared whole instead of per key.
                Lookup.EnrollNoCache.Clear(true);
                Lookup.SubCache.Clear(true);
                TSql.UserAct(Connection, (uint)Param.UserId, Param.UserType, Param.ActForm, 2, 0,
                             string.Format(ResourceStrings.LookupString(111501), Param.Course, Param.Period, Param.Dept));
                return Ok<object>(null);
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> ChangeEnrollData() {
            try {
                RequestChangeEnrollData Param = await Request.RequestJson<RequestChangeEnrollData>();
                // The enrollment number is resolved first. It is the key of the first update and
                // of the cache invalidation below.
                uint EnrollNo = Enroll.GetEnrollNo(Connection, Param.Sub, Param.Period);
                // The Date column is set only when Param.Date is nonzero, but the Date parameter
                // is bound either way. The log text gets " - <short date>" under the same
                // condition.
                string XDate = Param.Date == 0 ? string.Empty : ", Date=@Date";
                string Date = Param.Date == 0 ? string.Empty : (" - " + TDateTime.toShortDate(Param.Date));
                Connection.ExecNonQuery(ResourceStrings.LookupString(113845) + XDate + ResourceStrings.LookupString(113874), new MySqlParameter[] {
                    TConnection.Parameter(ResourceStrings.LookupString(113720), MySqlDbType.UByte, Param.Level),
                    TConnection.Parameter(ResourceStrings.LookupString(113714), MySqlDbType.UByte, Param.Dept),
                    TConnection.Parameter(ResourceStrings.LookupString(113711), MySqlDbType.UInt16, Param.Course),
                    TConnection.Parameter(ResourceStrings.LookupString(113702), MySqlDbType.UByte, Param.Year),
                    TConnection.Parameter(ResourceStrings.LookupString(113699), MySqlDbType.UInt16, Param.Section),
                    TConnection.Parameter(ResourceStrings.LookupString(113691), MySqlDbType.UInt16, Param.Curr),
                    TConnection.Parameter(ResourceStrings.LookupString(113684), MySqlDbType.Int32, Param.Date),
                    TConnection.Parameter(ResourceStrings.LookupString(113681), MySqlDbType.UInt32, EnrollNo) });
                // The second statement writes the same values except section, keyed by Sub rather
                // than by enrollment number.
                Connection.ExecNonQuery(ResourceStrings.LookupString(113670), new MySqlParameter[] {
                    TConnection.Parameter(ResourceStrings.LookupString(113720), MySqlDbType.UByte, Param.Level),
                    TConnection.Parameter(ResourceStrings.LookupString(113714), MySqlDbType.UByte, Param.Dept),
                    TConnection.Parameter(ResourceStrings.LookupString(113711), MySqlDbType.UInt16, Param.Course),
                    TConnection.Parameter(ResourceStrings.LookupString(113702), MySqlDbType.UByte, Param.Year),
                    TConnection.Parameter(ResourceStrings.LookupString(113691), MySqlDbType.UInt16, Param.Curr),
                    TConnection.Parameter(ResourceStrings.LookupString(114598), MySqlDbType.UInt32, Param.Sub) });
                Lookup.EnrollNoCache.Delete(EnrollNo, true);
                Lookup.SubCache.Delete(Param.Sub, true);
                TSql.UserAct(Connection, (uint)Param.UserId, Param.UserType, Param.ActForm, 2, Param.Sub,
                             string.Format(ResourceStrings.LookupString(114594), Param.Period, Param.Course, Param.Year,
                                           Param.Section, Param.Curr, Date));
                return TWebUtil.OkNull();
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> CopySection() {
            try {
                RequestCopySection Param = await Request.RequestJson<RequestCopySection>();
                MySqlParameter PPeriod = TConnection.Parameter(ResourceStrings.LookupString(114570), MySqlDbType.UInt16, Param.Period);
                MySqlParameter PToSection = TConnection.Parameter(ResourceStrings.LookupString(114565), MySqlDbType.UInt16, Param.ToSection);
                // The copy is refused with an InfoResult when the scalar for the target section
                // and period is non-null.
                if(Connection.ExecScalar(ResourceStrings.LookupString(114685), new MySqlParameter[] { PPeriod, PToSection }) != null)
                    return new InfoResult(ResourceStrings.LookupString(114484));
                var CookedData = new List<CopySectionRec>();
                // The same parameter is pointed at the source section for reading and restored to
                // the target before inserting.
                PToSection.Value = Param.FromSection;
                using(var reader = new PooledReader(Connection, out MySqlDataReader r, ResourceStrings.LookupString(114438),
                                                    new MySqlParameter[] { PPeriod, PToSection })) {
                    while(r.Read()) {
                        CookedData.Add(new CopySectionRec {
                            Dept = r.GetByte(0), Subject = r.GetUInt16(1), Units = r.GetUInt16(2),
                            TfUnits = r.GetUInt16(3), LecUnits = r.GetUInt16(4), LabUnits = r.GetUInt16(5),
                            Minimum = r.GetUInt16(6), Maximum = r.GetUInt16(7), No = r.GetUInt16(8) });
                    }
                }
                using(var cmd = new PooledCommand(Connection, out MySqlCommand cmd0)) {
                    MySqlParameter PCodeNum = TConnection.Parameter(ResourceStrings.LookupString(114314), MySqlDbType.UByte, 0);
                    MySqlParameter PCode = TConnection.Parameter(ResourceStrings.LookupString(114311), MySqlDbType.VarChar, string.Empty);
                    MySqlParameter PSubject = TConnection.Parameter(ResourceStrings.LookupString(114304), MySqlDbType.UInt16, 0);
                    MySqlParameter PUnits = TConnection.Parameter(ResourceStrings.LookupString(114424), MySqlDbType.UInt16, 0);
                    MySqlParameter PTfUnits = TConnection.Parameter(ResourceStrings.LookupString(114418), MySqlDbType.UInt16, 0);
                    MySqlParameter PLecUnits = TConnection.Parameter(ResourceStrings.LookupString(114410), MySqlDbType.UInt16, 0);
                    MySqlParameter PLabUnits = TConnection.Parameter(ResourceStrings.LookupString(114403), MySqlDbType.UInt16, 0);
                    MySqlParameter PMinimum = TConnection.Parameter(ResourceStrings.LookupString(114392), MySqlDbType.UInt16, 0);
                    MySqlParameter PMaximum = TConnection.Parameter(ResourceStrings.LookupString(114384), MySqlDbType.UInt16, 0);
                    MySqlParameter PLimit = TConnection.Parameter(ResourceStrings.LookupString(114376), MySqlDbType.UInt16, 0);

                    PToSection.Value = Param.ToSection;
                    int Count = 0;
                    foreach(CopySectionRec R in CookedData) {
                        PCodeNum.Value = R.Dept;
                        // The scalar is the current highest code for this dept and period. Its
                        // first character is kept as the prefix and the rest is incremented.
                        // "A0012" becomes "A0013", and a lone "A" becomes "A0001".
                        string NumS = cmd0.NewScalar(ResourceStrings.LookupString(114375),
                                                     new MySqlParameter[] { PPeriod, PCodeNum }).ToString().TrimEnd();
                        // Rows whose dept yields an empty value, or one starting with a space, are
                        // skipped and not counted.
                        if(NumS.Length != 0) {
                            char C = NumS[0];
                            if(C != ' ') {
                                NumS = NumS.Length == 1 ? "1" : (int.Parse(NumS.Substring(1)) + 1).ToString();
                                PCode.Value = C.ToString() + NumS.PadLeft(4, '0');
                                PSubject.Value = R.Subject;
                                PUnits.Value = R.Units;
                                PTfUnits.Value = R.TfUnits;
                                PLecUnits.Value = R.LecUnits;
                                PLabUnits.Value = R.LabUnits;
                                PMinimum.Value = R.Minimum;
                                PMaximum.Value = R.Maximum;
                                PLimit.Value = R.No;
                                cmd0.NewNonQuery(ResourceStrings.LookupString(114287), new MySqlParameter[] {
                                    PCode, PPeriod, PToSection, PCodeNum, PSubject, PUnits, PTfUnits,
                                    PLecUnits, PLabUnits, PMinimum, PMaximum, PLimit });
                                Count++;
                            }
                        }
                    }
                    // Only inserted rows are counted, so the result can be less than the number of
                    // source rows.
                    return TWebUtil.OkJson(Count);
                }
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> EnrollNo() {
            try {
                RequestEnrollNo Param = await Request.RequestJson<RequestEnrollNo>();
                return TWebUtil.OkJson(Enroll.GetEnrollNo(Connection, Param.Sub, Param.Period));
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
        public async Task<IHttpActionResult> MaxUnits() {
            try {
                RequestMaxUnits Param = await Request.RequestJson<RequestMaxUnits>();
                return TWebUtil.OkJson(Enroll.MaxUnits(Connection, Param.Curr, Param.Year, Param.Term));
            } catch(Exception E) {
                return new ErrorResult(E);
            }
        }
    }
}
