/*
 * Three request handlers on GradeController each read a JSON request, query MySQL through pooled
 * readers and commands, and return JSON, or an ErrorResult on any exception. One lists exam score
 * rows for a class and term. Another recomputes a merged or averaged parent subject's scores from
 * its component subjects, after deleting selected enrolment rows and renumbering subject units and
 * order. The last counts scores per test item under filters chosen by the request. Subject data
 * goes through Lookup.SubjectCache and TLookup.ObjectCache, and each subject is evicted after its
 * update so later reads fetch it again.
 */
using Jil;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using static ValtaRia.TConnection;

namespace ValtaRia.Controllers
{
    public partial class GradeController : ApiController
    {
        /// <summary>
        /// Reads ClassId and TermNo from the body and returns each matching row as a string array,
        /// one entry per selected column in select order. The term filter applies to both the exam
        /// definition (c.acdmc_term_no) and the attendance row (b.term_no). The class filter
        /// applies to both the exam and the student's class, so a student appears only for exams of
        /// the class they are in.
        /// </summary>
        async Task<IHttpActionResult> PgRetrieveStudScore()
        {
            try
            {
                var rq = await TWebUtil.RequestJson<RequestClassScores>(Request);
                var rs = new List<string[]>();
                using (var a = new PooledReader(Connection, out var dr, "SELECT a.stud_id,d.nick_name,d.given_name,d.middle_name,d.family_name,e.class_type,a.remark,c.profile_type,a.dlvry_admis,a.dlvry_stat,a.percentile,percent FROM scores_exam_def_clob a JOIN exam_attendance b USING (exam_id) JOIN exam_info c USING (inst_cd,acdmc_year,acdmc_level_no,acdmc_term_no,exam_no)JOIN (student_info d JOIN student_class e USING (year_no)) USING (stud_id) WHERE c.class_id=?class_id AND c.class_id=e.class_id AND c.acdmc_term_no=?term_no AND b.term_no=?term_no",
                                        Parameter("?class_id", MySqlDbType.UInt32, rq.ClassId),
                                        Parameter("?term_no", MySqlDbType.UByte, rq.TermNo)))
                    dr.ReadAll(rs);
                return TWebUtil.OkJson(rs);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        /// <summary>
        /// Recomputes a parent subject's scores for one period from its component subjects. The
        /// steps run in this order: check that the parent is merged or averaged, delete the
        /// enrolment rows collected below, load the child list, renumber units and order, then walk
        /// the child scores of each exam record and write the averages. The method returns how many
        /// enrolment rows were collected, which is zero when none were.
        /// </summary>
        async Task<IHttpActionResult> PgQuerySubjectGrade()
        {
            try
            {
                var rq = await TWebUtil.RequestJson<RequestInsertParentSubject>(Request);
                var pr = Parameter("?period", MySqlDbType.UInt16, rq.Period);
                var sj = Parameter("?subject", MySqlDbType.UInt16, rq.Subject);
                // Parent subject
                var subject = rq.Subject;
                var sbCache = Lookup.SubjectCache;
                var subRec = sbCache.GetOrAddX(subject);
                var prlId = subRec.Form9;
                var prlType = (Form9Type)TLookup.GetByteX(Lookup.Table_Form9, Lookup.Field_Type, prlId);
                // Any other Form9 type stops here with an info message, before anything is
                // changed.
                if (prlType != Form9Type.MergedSubjects && prlType != Form9Type.AveragedSubjects)
                    return new InfoResult("Merged/Average subject only!");
                // Existing enrolment
                var nxSt = new List<uint>();
                var nxCl = new List<uint>();
                var nxSj = new List<ushort>();
                // Each row is an enrolment a in some other subject, in a class where a different
                // student b is enrolled in the parent subject for the same class period. A row
                // repeats once for each such b. Ordering by class_id then stud_id lets the loop
                // detect runs of one class.
                using (var a = new PooledReader(Connection, out var dr,
                                    "SELECT a.class_id,a.stud_id,a.subject FROM class_enrolment a JOIN class_enrolment b JOIN class_period c ON c.class_period_id=a.class_period_id AND c.class_period_id=b.class_period_id AND c.period=?period AND c.period=b.period AND a.class_id=b.class_id AND a.stud_id<>b.stud_id AND b.subject=?subject AND a.subject<>b.subject ORDER BY a.class_id,a.stud_id",
                                    pr, sj))
                {
                    // prv holds the class_id of the previous row. The first row of each class run
                    // only updates prv and is not collected, while later rows of that class go
                    // into the three parallel lists, which stay equal in length. Example: class
                    // ids 4,4,4,9 collect only the second and third rows.
                    var prv = 0u;
                    while (dr.Read())
                    {
                        var rr = dr.GetUInt32(0);
                        if (rr == prv)
                        {
                            nxSt.Add(dr.GetUInt32(1));
                            nxCl.Add(rr);
                            nxSj.Add(dr.GetUInt16(2));
                        }
                        else
                            prv = rr;
                    }
                }
                // Deletions run only when something was collected, using the command that
                // ExecAction supplies.
                if (nxSt.Count > 0)
                    Connection.ExecAction(InsertChildSubjects);
                // Deletes one class_enrolment row per collected index, matching student, class and
                // subject together.
                void InsertChildSubjects(MySqlCommand b)
                {
                    var dl = Parameter("?stud_id", MySqlDbType.UInt32, 0u);
                    var dc = Parameter("?class_id", MySqlDbType.UInt32, 0u);
                    var ds = Parameter("?subject", MySqlDbType.UInt16, (ushort)0);
                    for (var n = 0; n < nxSt.Count; n++)
                    {
                        // The same parameter objects are reused for every delete, with only their
                        // values changed each time.
                        dl.Value = nxSt[n];
                        dc.Value = nxCl[n];
                        ds.Value = nxSj[n];
                        TConnection.NewNonQuery(b, "DELETE FROM class_enrolment WHERE stud_id=?stud_id AND class_id=?class_id AND subject=?subject", dl, dc, ds);
                    }
                }
                // Child subject ids come back as one comma-separated string, cached per subject
                // under Object_SubjectChildren. An empty string means the subject has no
                // components and ends the request.
                var chId = TLookup.ObjectCache
                    .GetOrAddX(new LookupObject { Id = subject, ObjectIndex = Lookup.Object_SubjectChildren }, (c, o) => Grade.GetSubjectChildren(c, (ushort)o.Id));
                if (chId.Length == 0)
                    return new InfoResult("Merge/Average subject has no components!");
                // The parent id goes first, so children '8,9' of subject 5 become '5,8,9'.
                chId = $"{subject},{chId}";
                // Create sorted order number for each children
                if (subRec.Units != 100 || subRec.OrderNo == 0)
                {
                    // Renumbering runs when the parent lacks 100 units or has no order number.
                    // Walking the list, the parent gets units 100 and order 11, and each child
                    // gets units 0 and the next order number: '5,8,9' gives 5→100/11, 8→0/12,
                    // 9→0/13. row_no is written only for subjects whose cached OrderNo is 0, but
                    // the counter advances for every subject, so the numbers follow list order.
                    var p1 = Parameter("?units", MySqlDbType.UInt16, 0);
                    var p2 = Parameter("?order_no", MySqlDbType.UByte, 0);
                    byte orderNo = 11;
                    ushort units = 100;
                    using (new PooledCommand(Connection, out var cm))
                    {
                        foreach (var u in chId.Split(','))
                        {
                            var uInt = ushort.Parse(u);
                            p1.Value = units;
                            p2.Value = orderNo++;
                            var s = sbCache.GetOrAdd(cm, uInt);
                            var s2 = s.OrderNo == 0 ? ",row_no=?order_no" : string.Empty;
                            TConnection.NewNonQuery(cm, $"UPDATE subject_info SET units=?units{s2} WHERE subject=?subject", p1, p2, Parameter("?subject", MySqlDbType.UInt16, uInt));
                            units = 0;
                            // Evicts the updated subject so later reads see its new units and
                            // row_no.
                            Lookup.SubjectCache.Delete(uInt, true);
                        }
                    }
                }
                // One parameter array is reused for every score write. Slots 0–3 are ?d0..?d3, 4
                // is the score, 5 the exam record id, 6 the parent subject, 7 the class, 8 the
                // grade, and 9 the grading system, fixed to Percentile. The same array is also
                // passed to Grade.ComputeAverage along with the sums and counts.
                var dh = new MySqlParameter[10];
                for (var i = 0; i < 4; i++)
                    dh[i] = Parameter("?d" + i, MySqlDbType.UInt16, 0);
                dh[4] = Parameter("?p_score", MySqlDbType.UInt16, 0);
                dh[5] = Parameter("?scores_exam_id", MySqlDbType.UInt32, 0);
                dh[6] = Parameter("?subject", MySqlDbType.UInt16, subject);
                dh[7] = Parameter("?class_id", MySqlDbType.UInt32, 0);
                dh[8] = Parameter("?p_grade", MySqlDbType.UByte, 0);
                dh[9] = Parameter("?show_grade", MySqlDbType.UByte, GradingSystem.Percentile);
                var k = new List<uint>();
                // Rows come sorted by scores_exam_id then subject. They are limited to available
                // periods (avail>=2), non-dummy records, top-level tests, and the parent plus its
                // children, with chId spliced into the IN list. Columns 2–5 are the four values
                // averaged per record, and column 6 is the class.
                using (var a = new PooledReaderCommand(Connection, out var dr2, out var comm,
                                    $"SELECT d.scores_exam_id,e.subject,a.e_st,c.e_end,b.e_st,d.rel_grp_id,d.class_id FROM period_info a JOIN quiz_info b USING (period) JOIN test_info_clob c USING (test_id) JOIN (scores_exam_def_clob d JOIN exam_info e USING (exam_id)) ON d.test_id=c.test_id WHERE a.period=?period AND e.subject IN ({chId}) AND a.avail>=2 AND d.is_dummy=0 AND c.parent_test=0 AND e.exam_no<>{subject} ORDER BY d.scores_exam_id,e.subject", pr))
                {
                    // groupId is the scores_exam_id being accumulated, with 0 meaning none. For
                    // each value column, sums holds the running total and counts holds how many
                    // nonzero values went into it.
                    var groupId = 0u;
                    var sums = new int[4];
                    var counts = new int[4];

                    // Writes the pending group's average to its parent-subject row, and does
                    // nothing when groupId is 0. The grade is 0 for an average of 0, 1 for 7500 or
                    // more, and 2 otherwise, so 8000 gives 1 and 5000 gives 2.
                    void SaveAverage()
                    {
                        if (groupId != 0)
                        {
                            var _ = Grade.ComputeAverage(dh, sums, counts);
                            dh[5].Value = groupId;
                            dh[4].Value = _;
                            dh[8].Value = _ == 0 ? 0 : _ >= 7500 ? 1 : 2;
                            Connection.ExecNonQuery("UPDATE scores_exam_def_clob SET p_score=?p_score,p_grade=?p_grade WHERE scores_exam_id=?scores_exam_id AND subject=?subject", dh);
                        }
                    }
                    while (dr2.Read())
                    {
                        var exist = dr2.GetUInt32(0);
                        var s = dr2.GetUInt16(1);
                        // A new record id flushes the previous group first. A child row then seeds
                        // sums with its values and counts with 1 per nonzero value, and records
                        // its class for the state update. A parent row starts the group empty.
                        if (exist != groupId)
                        {
                            SaveAverage();
                            groupId = exist;
                            if (s != subject)
                            {
                                k.Add(dr2.GetUInt32(6));
                                for (int i = 0; i < 4; i++)
                                {
                                    var v = dr2.GetUInt16(i + 2);
                                    sums[i] = v;
                                    counts[i] = v == 0 ? 0 : 1;
                                }
                            }
                            else
                            {
                                for (int i = 0; i < 4; i++)
                                {
                                    sums[i] = 0;
                                    counts[i] = 0;
                                }
                            }
                        }
                        else if (s != subject)
                        {
                            // Further child rows of the same record add on. Values (80,0,60,0)
                            // then (90,0,0,0) give sums (170,0,60,0) and counts (2,0,1,0).
                            k.Add(dr2.GetUInt32(6));
                            for (int i = 0; i < 4; i++)
                            {
                                var v = dr2.GetUInt16(i + 2);
                                sums[i] += v;
                                counts[i] += (v == 0 ? 0 : 1);
                            }
                        }
                        else
                        {
                            // A parent row met inside a group writes the average at once through
                            // the reader's command, with that row's class. It then resets groupId
                            // to 0, so the next flush skips this group and the next row starts a
                            // new one.
                            var compute = Grade.ComputeAverage(dh, sums, counts);
                            dh[5].Value = exist;
                            dh[6].Value = s;
                            dh[4].Value = compute;
                            dh[8].Value = (compute == 0 ? 0 : compute >= 7500 ? 1 : 2);
                            dh[7].Value = dr2.GetUInt32(6);
                            TConnection.NewNonQuery(comm, Grade.SqlScoreUpdateRancGrd, out long _, out int _, dh);
                            groupId = 0;
                        }
                    }
                    // Flushes the last group, which the loop leaves pending.
                    SaveAverage();
                    // Each class that contributed a child row gets SqlClassUpdateState. A class
                    // listed several times in k is updated once per listing.
                    var uniq = Parameter("?class_id", MySqlDbType.UInt32, 0);
                    foreach (var u in k)
                    {
                        uniq.Value = u;
                        TConnection.NewNonQuery(comm, Grade.SqlClassUpdateState, uniq);
                    }
                }
                return TWebUtil.OkJson(nxSt.Count);
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
        /// <summary>
        /// Returns score counts per test item for one period, with filters added only for nonzero
        /// request fields. It also returns lookup maps for the tests and items seen and for the
        /// requested mastery level.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> PgRetrieveTestItemAnalysis()
        {
            try
            {
                var rq = await TWebUtil.RequestJson<RequestTestItemAnalysis>(Request);
                var prm = new List<MySqlParameter>
                {
                    Parameter("?period", MySqlDbType.UInt16, rq.Period),
                    Parameter("?mastery_level", MySqlDbType.UByte, rq.Level),
                };
                // sb becomes the tail of the WHERE clause, and pref holds extra select columns.
                // Example: with Inst 0, Subject 7 and the other fields 0, sb holds 'class_id>='
                // plus DummyClass, ' AND exam_no<>' plus DummyExam, and ' AND subject=?subject',
                // and pref is ',subject'.
                var sb = new StringBuilder();
                string pref = string.Empty;
                if (rq.Inst != 0)
                {
                    // With an institution given, the class filter is that institution's classes in
                    // the period, built by TString.EqualIn.
                    var cl = Enroll.InstClasses(Connection, rq.Period, rq.Inst);
                    sb.Append(TString.EqualIn("class_id", cl));
                }
                else
                    sb.Append("class_id>=" + Grade.DummyClass);
                sb.Append(" AND exam_no<>" + Grade.DummyExam);
                if (rq.Compet != 0)
                {
                    sb.Append(" AND compet_type=?compet_type");
                    prm.Add(Parameter("?compet_type", MySqlDbType.UInt24, rq.Compet));
                }
                if (rq.Subject != 0)
                {
                    sb.Append(" AND subject=?subject");
                    prm.Add(Parameter("?subject", MySqlDbType.UInt16, rq.Subject));
                }
                // A competency or subject filter adds subject as a fifth select column, after the
                // count.
                if (rq.Compet != 0 || rq.Subject != 0)
                    pref += ",subject";
                if (rq.Test != 0)
                {
                    sb.Append(" AND test_id=?test_id");
                    prm.Add(Parameter("?test_id", MySqlDbType.UInt24, rq.Test));
                }
                if (rq.Sub != 0)
                {
                    sb.Append(" AND sub_id=?sub_id");
                    prm.Add(Parameter("?sub_id", MySqlDbType.UInt32, rq.Sub));
                }
                if (rq.Dept != 0)
                {
                    sb.Append(" AND dept=?dept");
                    prm.Add(Parameter("?dept", MySqlDbType.UByte, rq.Dept));
                }
                if (rq.Section != 0)
                {
                    sb.Append(" AND section=?section");
                    prm.Add(Parameter("?section", MySqlDbType.UInt16, rq.Section));
                }
                if (rq.Year != 0)
                {
                    sb.Append(" AND acdmc_year=?acdmc_year");
                    prm.Add(Parameter("?acdmc_year", MySqlDbType.UByte, rq.Year));
                }
                // vAnalysis gets one record per result row, and dTestId collects the distinct
                // tests seen. diTestItem gets one name and competency code per test item, looked
                // up only on the item's first row.
                var vAnalysis = new List<TestItemAnalysisRec>();
                var dTestId = new HashSet<uint>();
                var cesCache = Lookup.TestItemCache;
                var diTestItem = new Dictionary<uint, TestItemRec>();
                // Rows are grouped per exam record and test item and ordered by test item. Only
                // rows with a test, not flagged no_exam or exempt, and with test_portion and
                // main_exam both 0 are counted.
                using (new PooledReaderCommand(Connection, out var dr, out var cm,
                        $"SELECT testitem,test_id,score,COUNT(score){pref} FROM scores_exam_info_clob WHERE test_id<>0 AND no_exam=0 AND exempt=0 AND test_portion=0 AND main_exam=0 AND period=?period AND {sb} GROUP BY scores_exam_id,testitem ORDER BY testitem",
                        prm.ToArray()))
                {
                    while (dr.Read())
                    {
                        var testItem = dr.GetUInt32(0);
                        var cs = dr.GetUInt32(1);
                        dTestId.Add(cs);
                        if (!diTestItem.ContainsKey(testItem))
                        {
                            // Lookups go through cm, the command paired with the reader.
                            var ces = cesCache.GetOrAdd(cm, testItem);
                            var str = TLookup.GetString(cm, Lookup.Table_Compet, Lookup.Field_Code, ces.Compet);
                            diTestItem.Add(testItem, new TestItemRec { Name = ces.Name, Compet = str });
                        }
                        vAnalysis.Add(new TestItemAnalysisRec { TestItem = testItem, TestId = cs, Score = dr.GetByte(2), Count = dr.GetInt32(3) });
                    }
                }
                var diTestDet = new Dictionary<uint, List<TestDetailRec>>();
                using (new PooledCommand(Connection, out var cm))
                {
                    // Test details are fetched once per distinct test id and cached under
                    // Object_TestDet. Because dTestId is a HashSet, Add on diTestDet never meets a
                    // duplicate key.
                    foreach (var u in dTestId)
                    {
                        var a = TLookup.ObjectCache.GetOrAdd(cm, new LookupObject { Id = u , ObjectIndex = Lookup.Object_TestDet }, (c, o) => Lms.GetTestDetail(c, o.Id));
                        diTestDet.Add(u, a);
                    }
                }
                // The mastery levels for rq.Level come from the object cache, built by
                // Grade.GetMasteryLevel when not yet cached.
                var mstyLvl = TLookup.ObjectCache.GetOrAddX(new LookupObject { Id = rq.Level,
                        ObjectIndex = Lookup.Object_MasteryLevel }, (c, o) => Grade.GetMasteryLevel(c, o.Id));
                // The response bundles the rows, the details per test, the item names keyed by
                // test item id, and the mastery levels under MaskLevels.
                return TWebUtil.OkJson(new
                {
                    Analysis = vAnalysis,
                    TestItemsMap = diTestDet,
                    TestItems = diTestItem,
                    MaskLevels = mstyLvl,
                });
            }
            catch (Exception e)
            {
                return new ErrorResult(e);
            }
        }
    }
}
