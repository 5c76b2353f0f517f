using System;
using System.Collections.Generic;
using System.Data;
using Jil;
using MySqlConnector;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using static ValtaRia.TString;

namespace ValtaRia.Controllers
{
    public partial class EnrollController: ApiController {
        /// <summary>
        /// Looks up a class by code within a period. No match is returned as 0.
        /// </summary>
        public async Task<IHttpActionResult> PostClassId() {
            try {
                RequestClassId req = await TWebUtil.RequestJson<RequestClassId>(Request);
                object classId = Connection.ExecScalar(ResourceStrings.LookupString(102012),
                    TConnection.Parameter(ResourceStrings.LookupString(101957), MySqlDbType.String, req.Code),
                    TConnection.Parameter(ResourceStrings.LookupString(98750), MySqlDbType.UInt16, req.Period));
                return Ok(JSON.Serialize(classId == null ? 0u : Convert.ToUInt32(classId)));
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }

        public async Task<IHttpActionResult> PostEnlistPeriod() {
            try {
                RequestEnlistPeriod req = await TWebUtil.RequestJson<RequestEnlistPeriod>(Request);
                Lms.LearnEnlistBillSchedRec enlistPer = Enroll.EnlistPeriod(Connection, req.Level, req.Course);
                // With no enlistment period for the level and course, the response is null.
                if(enlistPer == null) return TWebUtil.OkNull();
                int[] index = TLookup.Indexes[(int)Lookup.Table_Period];
                string[] period = TLookup.GetRowX(Lookup.Table_Period, enlistPer.Period);
                return TWebUtil.OkJson(new { Period= enlistPer.Period, PeriodName = TLookup.GetString(period, index, Lookup.Field_Name), 
                    PeriodTerm = TLookup.GetByte(period, index, Lookup.Field_Term), PeriodStart = TLookup.GetInt(period, index, Lookup.Field_NStart),
                    Start = enlistPer.Start, End = enlistPer.End, DisableStud = enlistPer.DisableStud });
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }

        public class EnlistSchedRec {
            public uint Level { get; set; }
            public uint Course { get; set; }
            public ushort Period { get; set; }
            public string PeriodName { get; set; }
            public byte PeriodTerm { get; set; }
            public int PeriodStart { get; set; }
        }

        public async Task<IHttpActionResult> PostEnlistSched() {
            try {
                // This awaits a completed task only to keep the method async while the body is
                // synchronous.
                await Task.CompletedTask;
                List<EnlistSchedRec> res = new List<EnlistSchedRec>();
                int date = ValtaRia.TConvert.ToDateInt(DateTime.Now);
                // Schedules are cached as one object under Id 1 and filtered by today's date on
                // each request.
                List<Lms.LearnEnlistBillSchedRec> sched = TWebApi.TLookup.ObjectCache.GetOrAddX(new LookupObject() {
                    Id = 1,
                    ObjectIndex = Lookup.Object_EnlistSched
                }, (command, lookup) => Lms.GetLearnEnlistBillSched(command, ResourceStrings.LookupString(99227)));
                int[] indexPer = TLookup.Indexes[(int)Lookup.Table_Period];
                using(PooledCommand cmd = new PooledCommand(Connection, out MySqlCommand c)) {
                    foreach(Lms.LearnEnlistBillSchedRec x in sched) {
                        // Start and End are compared as ToDateInt values, so today counts when it
                        // equals either bound.
                        if(x.Start <= date && x.End >= date) {
                            string[] per = TWebApi.TLookup.GetRow(c, Lookup.Table_Period, x.Period);
                            res.Add(new EnlistSchedRec() { Level = x.Level, Course = x.Course, Period = x.Period,
                                PeriodName = TWebApi.TLookup.GetString(per, indexPer, Lookup.Field_Name),
                                PeriodTerm = TWebApi.TLookup.GetByte(per, indexPer, Lookup.Field_Term),
                                PeriodStart = TWebApi.TLookup.GetInt(per, indexPer, Lookup.Field_NStart),
                            });
                        }
                    }
                }
                return Ok(JSON.Serialize(res));
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }

        public class EnrollSchedRec {
            public uint Level { get; set; }
            public uint Course { get; set; }
            public byte Year { get; set; }
            public byte Type { get; set; }
            public ushort Period { get; set; }
            public string PeriodCode { get; set; }
            public string PeriodName { get; set; }
            public byte PeriodTerm { get; set; }
            public int PeriodStart { get; set; }
            public int DateAge { get; set; }
        }

        public async Task<IHttpActionResult> PostEnrollSched() {
            try {
                // The body is a single byte. Only the value 1 hides schedules with DisableStud set
                // to 1, and any other value includes them.
                byte premier = await TWebUtil.RequestJson<byte>(Request);
                return TWebUtil.OkJson(Connection.ExecFunc((c) => {
                    List<Enroll.EnrollSchedRec> sched = TWebApi.TLookup.ObjectCache.GetOrAdd(c, new LookupObject() {
                        Id = 1,
                        ObjectIndex = Lookup.Object_EnrollSched
                    }, (command, lookup) => Enroll.GetEnrollSched(command));
                    int date = ValtaRia.TConvert.ToDateInt(DateTime.Now);
                    List<EnrollSchedRec> res = new List<EnrollSchedRec>();
                    int[] indexPer = TLookup.Indexes[(int)Lookup.Table_Period];
                    bool isDisStud = premier == 1;
                    foreach(Enroll.EnrollSchedRec x in sched) {
                        // The DisableStud filter runs before the date filter, so a hidden schedule
                        // is skipped even when it is current.
                        if(isDisStud && x.DisableStud == 1) continue;
                        if(x.Start <= date && x.End >= date) {
                            string[] per = TWebApi.TLookup.GetRow(c, Lookup.Table_Period, x.Period);
                            res.Add(new EnrollSchedRec() { Level = x.Level, Course = x.Course, Year = x.Year, Type = x.Type, 
                                Period = x.Period,
                                PeriodCode = TWebApi.TLookup.GetString(per, indexPer, Lookup.Field_Code),
                                PeriodName = TWebApi.TLookup.GetString(per, indexPer, Lookup.Field_Name),
                                PeriodTerm = TWebApi.TLookup.GetByte(per, indexPer, Lookup.Field_Term),
                                PeriodStart = TWebApi.TLookup.GetInt(per, indexPer, Lookup.Field_NStart),
                                DateAge = TWebApi.TLookup.GetInt(per, indexPer, Lookup.Field_DateAge),
                            });
                        }
                    }
                    return res;
                }));
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }

        public class RequestDeleteOldSched {
            public int ObjectIndex { get; set; }
        }

        public async Task<IHttpActionResult> PostDeleteOldSched() {
            try {
                RequestDeleteOldSched req = await TWebUtil.RequestJson<RequestDeleteOldSched>(Request);
                int objectIndex = req.ObjectIndex;
                // The cutoff is 185 days before now. Only rows with Code 0 that started before it
                // are deleted.
                int date = TConvert.ToDateInt(DateTime.Now.AddDays(-(185)));
                MySqlParameter param = TConnection.Parameter("@date", MySqlDbType.Int32, date);
                string table = string.Empty;
                // The table name comes only from this fixed list. An unknown ObjectIndex returns
                // without deleting.
                if(objectIndex == (int)Lookup.Object_EnlistSched) table = "sias_lms_learn_enlist_bill_sched";
                else if(objectIndex == (int)Lookup.Object_EnrollSched) table = "sias_enroll_sched";
                else if(objectIndex == (int)Lookup.Object_LearnSched) table = "sias_lms_learn_sched";
                else if(objectIndex == (int)Lookup.Object_BillSched) table = "sias_account_sched";
                else return TWebUtil.OkNull();
                Connection.ExecNonQuery("DELETE FROM " + table + " WHERE Code=0 AND Start < @date", out long rowAffected, out int warning, param);
                if(warning > 0) {
                    TLookup.DeleteObject((TableIndex)objectIndex, 1);
                }
                return TWebUtil.OkNull();
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }

        public async Task<IHttpActionResult> PostNotEnrolledGrades() {
            try {
                RequestNotEnrolledGrades req = await TWebUtil.RequestJson<RequestNotEnrolledGrades>(Request);
                ushort period = req.Period;
                int progRef = req.ProgressId;
                MySqlParameter pSub = TConnection.Parameter("@Sub", MySqlDbType.UInt32, req.Sub);
                MySqlParameter pPeriod = TConnection.Parameter("@Period", MySqlDbType.UInt16, period);
                string cond = AddCond("t1.Sub=@Sub", req.Sub != 0);
                AddAnd(ref cond, "t1.Period=@Period", true);
                uint total = TConvert.ToUInt(Connection.ExecScalar("SELECT COUNT(*) FROM sias_grade AS t1 WHERE " + cond, pSub, pPeriod)); // update count total.
                // The total is one more than the grade count, which covers the step reported after
                // the enrolled pairs are loaded.
                TWebUtil.InitProgress(progRef, 0, total + 1);
                HashSet<ulong> subjs = new HashSet<ulong>();
                using (PooledReader dr = new PooledReader(Connection, out MySqlDataReader r, "SELECT Sub, SubjectProg FROM sias_enroll_sched_sub AS t1 WHERE " + 
                    cond + " GROUP BY Sub, SubjectProg", pSub, pPeriod)) {
                    while(r.Read()) {
                        // Sub and subject are packed into one key: sub 42 and subject 7 give
                        // 4200007. The lookup below must use the same packing.
                        subjs.Add((ulong)(r.GetUInt32(0) * 100000 + r.GetUInt16(1)));
                    }
                }
                TWebUtil.SetProgress(progRef, 1);
                CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                List<string[]> res = new List<string[]>();
                using(PooledReaderCommand dr = new PooledReaderCommand(Connection, out MySqlDataReader r, out MySqlCommand c, "SELECT Sub, SubjectProg, SubjectAt, SubjectRemark, Student, ControlNo FROM sias_grade AS t1 WHERE " + cond, pSub, pPeriod)) {
                    uint count = 1;
                    while(r.Read()) {
                        // The count starts at 1 for the step already reported, and progress is
                        // sent every 50 rows.
                        if(((++count) % 50) == 0) TWebUtil.SetProgress(progRef, count);
                        uint sub = r.GetUInt32(0);
                        ushort subjProg = r.GetUInt16(1);
                        // Only grades whose sub and subject pair has no row in
                        // sias_enroll_sched_sub are reported.
                        if(!subjs.Contains(sub * 100000 + subjProg)) {
                            SubCacheRec dStudSub = subCache.GetOrAdd(c, sub);
                            SubjectCacheRec cSubj = subjectCache.GetOrAdd(c, subjProg);
                            // Clients read these columns by position: sub code, sub name, subject
                            // code, grade text, student, control number, sub id, subject id.
                            res.Add(new string[] {
                                dStudSub.Code,
                                dStudSub.Name,
                                cSubj == null ? string.Empty : cSubj.Code,
                                Grade.GradeStr(r.GetUInt16(2), (GradeRemark)r.GetByte(3), GradeRemark.None, ""),
                                r.GetUInt32(4).ToString(),
                                r.GetUInt32(5).ToString(),
                                sub.ToString(),
                                subjProg.ToString(),
                            });
                        }
                    }
                }
                TWebUtil.CloseProgress(progRef);
                return Ok(JSON.Serialize(res));
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }


        public async Task<IHttpActionResult> PostDeleteGradeDet() {
            try {
                RequestDeleteGradeDet req = await TWebUtil.RequestJson<RequestDeleteGradeDet>(Request);
                MySqlParameter pControlNo = TConnection.Parameter("@ControlNo", MySqlDbType.UInt32, req.ControlNo);
                MySqlParameter pDetId = TConnection.Parameter("@DetId", MySqlDbType.UInt32, req.DetId);
                Connection.ExecNonQuery("DELETE FROM sias_grade_det WHERE DetId=@DetId", pDetId);
                // A null count is treated as zero. The grade header is removed once its last
                // detail is gone.
                object cntDet = Connection.ExecScalar("SELECT COUNT(*) FROM sias_grade_det WHERE ControlNo=@ControlNo", pControlNo);
                if(cntDet == null || TConvert.ToUInt(cntDet) == 0) {
                    Connection.ExecNonQuery("DELETE FROM sias_grade WHERE ControlNo=@ControlNo", pControlNo);
                }
                // The delete is logged even when no detail row matched DetId.
                ValtaRia.TSql.UserAct(Connection, (uint)req.UserId, req.UserType, req.ActForm, (byte)UserActType.Delete, req.Sub, "Học kỳ ID:" + req.Period + " - Môn học ID:" + req.Subject);
                return TWebUtil.OkNull();
            } catch(Exception e) {
                return new ErrorResult(e);
            }
        }
    }
}
