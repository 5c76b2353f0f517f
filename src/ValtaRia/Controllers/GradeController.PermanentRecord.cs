using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class GradeController: ApiController
    {
        /// <summary>
        /// Builds a permanent record. It holds one level-specific admission row, the list of
        /// enrolled year/period entries, and the school records keyed by id.
        /// </summary>
        async Task<IHttpActionResult> IHttpActionResult_RequestPermanentRecord() {
            try {
                RequestPermanentRecord Json = await this.Request.RequestJson<RequestPermanentRecord>();

                MySqlParameter param1 = TConnection.Parameter("@id01", MySqlDbType.UInt32, Json.Sub);
                MySqlParameter param2 = TConnection.Parameter("@id02", MySqlDbType.UByte, Json.Level);

                PermanentRecElem recElem = null;
                PermanentRecJhs recJhs = null;
                PermanentRecShs recShs = null;
                // At most one of recElem, recJhs and recShs is set, chosen by the level. Any level
                // outside the three cases leaves all three null.
                EducLevel educLevel = (EducLevel)Json.Level;

                switch (educLevel)
                {
                    case EducLevel.GradeSchool:
                        using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader subReader, out MySqlCommand sCommand, SqlString_Permanent_Elem, param1))
                        {
                            // Only the first row is read. With no row, the record for that level
                            // stays null in the response.
                            if (subReader.Read())
                            {
                                // Grade school rows hold the school id in column 3 and the test
                                // center id in column 9.
                                TLookup.TableRow rw1 = TLookup.GetTableRow(sCommand, Lookup.Table_School, subReader.GetUInt32(3));
                                TLookup.TableRow rw2 = TLookup.GetTableRow(sCommand, Lookup.Table_TestCenter, subReader.GetUInt16(9));
                                recElem = new PermanentRecElem
                                {
                                    KinderProgRep = subReader.GetByte(0),
                                    EccdCheckList = subReader.GetByte(1),
                                    KinderCert = subReader.GetByte(2),
                                    KinderSchool = rw1.GetString(Lookup.Field_Name),
                                    KinderSchoolId = rw1.GetString(Lookup.Field_SchoolId),
                                    KinderSchoolAddr = rw1.GetString(Lookup.Field_Address),
                                    PeptPasser = subReader.GetByte(4),
                                    PeptRating = subReader.GetByte(5),
                                    Date = subReader.GetInt32(6),
                                    Others = subReader.GetByte(7),
                                    Specify = subReader.GetString(8),
                                    TestCenter = rw2.GetString(Lookup.Field_Name),
                                    TestCenterAddr = rw2.GetString(Lookup.Field_Address),
                                    Remark = subReader.GetString(10),
                                    AdmToGrade = subReader.GetByte(11),
                                    LastSchYr = subReader.GetUInt16(12)
                                };
                            }
                        }
                        break;
                    case EducLevel.HighSchool:
                        using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader subReader, out MySqlCommand sCommand, SqlString_Permanent_Jhs, param1))
                        {
                            if (subReader.Read())
                            {
                                // The junior high layout puts the test center at column 11,
                                // because the ALS columns 6–7 come before it.
                                TLookup.TableRow rw1 = TLookup.GetTableRow(sCommand, Lookup.Table_School, subReader.GetUInt32(3));
                                TLookup.TableRow rw2 = TLookup.GetTableRow(sCommand, Lookup.Table_TestCenter, subReader.GetUInt16(11));
                                recJhs = new PermanentRecJhs
                                {
                                    ElemCompleter = subReader.GetByte(0),
                                    ElemGenAvg = subReader.GetByte(1),
                                    ElemCitation = subReader.GetString(2),
                                    ElemSchool = rw1.GetString(Lookup.Field_Name),
                                    ElemSchoolId = rw1.GetString(Lookup.Field_SchoolId),
                                    ElemSchoolAddr = rw1.GetString(Lookup.Field_Address),
                                    PeptPasser = subReader.GetByte(4),
                                    PeptRating = subReader.GetByte(5),
                                    AlsPasser = subReader.GetByte(6),
                                    AlsRating = subReader.GetByte(7),
                                    Date = subReader.GetInt32(8),
                                    Others = subReader.GetByte(9),
                                    Specify = subReader.GetString(10),
                                    TestCenter = rw2.GetString(Lookup.Field_Name),
                                    TestCenterAddr = rw2.GetString(Lookup.Field_Address),
                                    Remark = subReader.GetString(12),
                                    AdmToGrade = subReader.GetByte(13),
                                    LastSchYr = subReader.GetUInt16(14)
                                };
                            }
                        }
                        break;
                    case EducLevel.SeniorHS:
                        using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader subReader, out MySqlCommand sCommand, SqlString_Permanent_Shs, param1))
                        {
                            if (subReader.Read())
                            {
                                // Senior high rows shift further: school at column 5, test center
                                // at 13. No school id field is filled for this level.
                                TLookup.TableRow rw1 = TLookup.GetTableRow(sCommand, Lookup.Table_School, subReader.GetUInt32(5));
                                TLookup.TableRow rw2 = TLookup.GetTableRow(sCommand, Lookup.Table_TestCenter, subReader.GetUInt16(13));
                                recShs = new PermanentRecShs
                                {
                                    HsCompleter = subReader.GetByte(0),
                                    HsGenAvg = subReader.GetByte(1),
                                    JhsCompleter = subReader.GetByte(2),
                                    JhsGenAvg = subReader.GetByte(3),
                                    GradDate = subReader.GetInt32(4),
                                    School = rw1.GetString(Lookup.Field_Name),
                                    SchoolAddr = rw1.GetString(Lookup.Field_Address),
                                    PeptPasser = subReader.GetByte(6),
                                    PeptRating = subReader.GetByte(7),
                                    AlsPasser = subReader.GetByte(8),
                                    AlsRating = subReader.GetByte(9),
                                    Date = subReader.GetInt32(10),
                                    Others = subReader.GetByte(11),
                                    Specify = subReader.GetString(12),
                                    TestCenter = rw2.GetString(Lookup.Field_Name),
                                    TestCenterAddr = rw2.GetString(Lookup.Field_Address),
                                    AdmToGrade = subReader.GetByte(14),
                                    LastSchYr = subReader.GetUInt16(15)
                                };
                            }
                        }
                        break;
                }

                List<PermScholasticRec> enrollRecs = new List<PermScholasticRec>();
                HashSet<uint> hashClassRedo = new HashSet<uint>();
                using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader schoolReader, out MySqlCommand sCommand, SqlString_Permanent1, param1, param2))
                {
                    MyReader mSchoolReader = new MyReader(schoolReader);
                    while (schoolReader.Read())
                    {
                        byte year = schoolReader.GetByte(0);
                        ushort period = schoolReader.GetUInt16(1);
                        ushort section = schoolReader.GetUInt16(2);
                        ushort subjTeacher = mSchoolReader.GetUInt16(3);
                        // Year and period are folded into one key so that redo rows can be matched
                        // against regular ones. For example, year 2 and period 10 give 2 × 65535 +
                        // 10 = 131080.
                        uint uniqueKey = (uint)year * 65535u + period;
                        hashClassRedo.Add(uniqueKey);
                        enrollRecs.Add(new PermScholasticRec
                        {
                            Year = year,
                            Period = period,
                            PeriodYear = TLookup.GetUShort(sCommand, Lookup.Table_Period, Lookup.Field_Year, period),
                            PeriodTerm = TLookup.GetByte(sCommand, Lookup.Table_Period, Lookup.Field_Term, period),
                            Section = TLookup.GetString(sCommand, Lookup.Table_Section, Lookup.Field_Name, section),
                            Adviser = TLookup.GetString(sCommand, Lookup.Table_Inst, Lookup.Field_Name, subjTeacher)
                        });
                    }
                }
                // Rows from the second query are added only for year/period keys not seen in the
                // first. The set is not extended here, so keys repeated within this query are all
                // added.
                using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader redoReader, out MySqlCommand redoCommand, SqlString_Permanent2, param1, param2))
                {
                    while (redoReader.Read())
                    {
                        byte year = redoReader.GetByte(0);
                        ushort period = redoReader.GetUInt16(1);
                        ushort section = redoReader.GetUInt16(2);
                        ushort subjTeacher = redoReader.GetUInt16(3);
                        uint uniqueKey = (uint)year * 65535u + period;
                        if (!hashClassRedo.Contains(uniqueKey))
                        {
                            enrollRecs.Add(new PermScholasticRec
                            {
                                Year = year,
                                Period = period,
                                PeriodYear = TLookup.GetUShort(redoCommand, Lookup.Table_Period, Lookup.Field_Year, period),
                                PeriodTerm = TLookup.GetByte(redoCommand, Lookup.Table_Period, Lookup.Field_Term, period),
                                Section = TLookup.GetString(redoCommand, Lookup.Table_Section, Lookup.Field_Name, section),
                                Adviser = TLookup.GetString(redoCommand, Lookup.Table_Inst, Lookup.Field_Name, subjTeacher)
                            });
                        }
                    }
                }


                Dictionary<uint, SchoolRec> schoolRec = new Dictionary<uint, SchoolRec>();
                using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader genericReader, out MySqlCommand gCommand, SqlString_Permanent3, param1))
                {   
                    // Key 0 holds the school configured in setup row 1. Dictionary.Add throws if
                    // the query returns id 0 or the same id twice, and the catch turns that into
                    // an ErrorResult.
                    uint schoolId = TLookup.GetUInt(gCommand, Lookup.Table_Setup, Lookup.Field_School, 1);
                    schoolRec.Add(0, Grade.GetSchool(gCommand, schoolId));
                    while (genericReader.Read())
                    {
                        schoolId = genericReader.GetUInt32(0);
                        schoolRec.Add(schoolId, Grade.GetSchool(gCommand, schoolId));
                    }
                }

                return TWebUtil.OkJson(new PermanentRecordBundle<PermanentRecElem, PermanentRecJhs, PermanentRecShs, List<PermScholasticRec>, Dictionary<uint, SchoolRec>>(recElem, recJhs, recShs, enrollRecs, schoolRec));
            }
            catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_RequestLockClass() {
            try {
                RequestLockClass Json = await this.Request.RequestJson<RequestLockClass>();

                // The class is looked up in the cache, so MergeIn reflects the cached state.
                ClassCacheRec rec = Lookup.ClassCache.GetOrAddX(Json.ClassId);
                uint mergeIn = rec.MergeIn;
                // When MergeIn equals the class's own id, every classstat row whose at or id
                // matches is locked or unlocked together. Otherwise only the requested class
                // changes.
                if (mergeIn == Json.ClassId) {
                    MySqlParameter param1 = TConnection.Parameter("@id01", MySqlDbType.UInt32, Json.ClassId);
                    using (PooledReaderCommand p = new PooledReaderCommand(Connection, out MySqlDataReader reader, out MySqlCommand command, "select id from classstat where (at={@id01}) or (id={@id01});", param1)) {
                        while (reader.Read()) {
                            uint classId = reader.GetUInt32(0);
                            Grade.LockUnlockClass(command, classId, Json.Lock);
                        }
                    }
                } else {
                    void action01(MySqlCommand command) {
                        Grade.LockUnlockClass(command, Json.ClassId, Json.Lock);
                    }
                    Connection.ExecAction(action01);
                }
                // The activity is logged after the lock change and records the period, class code
                // and lock flag.
                TSql.UserAct(Connection, Json.UserId, 2, 150, 2, 0, $"fr={Json.Period},code={Json.ClassCode},lo={Json.Lock}");

                return TWebUtil.OkNull();
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_RequestGradeReqIn() {
            try {
                RequestGradeReqIn Json = await this.Request.RequestJson<RequestGradeReqIn>();

                Grade.AuthorizeInputGrade(Connection, Json.Id, Json.Status, Json.UserId);

                // Success is signalled by the JSON value 1; failures come back as an ErrorResult.
                return TWebUtil.OkJson(1);
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_RequestGsSysLevel() {
            try {
                RequestGsSysLevel Json = await this.Request.RequestJson<RequestGsSysLevel>();

                byte system = Json.System;
                // Each Internal row starts with the grading system id. Rows for the requested
                // system are returned as their next four values, so a shorter row throws and ends
                // in an ErrorResult.
                List<ushort[]> system2 = Grade.GetGradeConversion(Json.Level).Internal;
                List<ushort[]> results = new List<ushort[]>();
                foreach (ushort[] rw in system2) {
                    if (rw[0] == system) {
                        results.Add(new ushort[] { rw[1], rw[2], rw[3], rw[4] });
                    }
                }

                return TWebUtil.OkJson(results);
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_Grade_System_Filler() {
            try {
                // The request body is a bare byte level, not a JSON object.
                byte level = await this.Request.RequestJson<byte>();

                // The query yields the highest grad for the level, or 0 through ifnull when
                // gsystem has no row for it.
                byte result = TConvert.ToByte(Connection.ExecScalar("select ifnull((select grad from gsystem where level={@id01} order by grad desc limit 1), 0);",
                    TConnection.Parameter("@id01", MySqlDbType.UByte, level)));

                // A result of 0 is reported as an uninitialised system rather than returned as a
                // value.
                if (result == 0)
                    return new InfoResult($"System not yet initialized for {(EducLevel)level}");

                return TWebUtil.OkJson(result);
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_RequestCheckPrereq() {
            try {
                RequestCheckPrereq Json = await this.Request.RequestJson<RequestCheckPrereq>();

                MySqlParameter param1 = TConnection.Parameter("@id01", MySqlDbType.UInt32, Json.Sub);
                MySqlParameter param2 = TConnection.Parameter("@id02", MySqlDbType.UInt16, Json.Subject);
                // The curriculum passed to Prereq comes from the cached student record, not from
                // the request.
                SubCacheRec rec = Lookup.SubCache.GetOrAddX(Json.Sub);
                MySqlParameter param3 = TConnection.Parameter("@id03", MySqlDbType.UInt16, rec.Curr);
                string result = Enroll.Prereq(Connection, param1, param2, param3);

                return TWebUtil.OkJson(result);
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }

        async Task<IHttpActionResult> IHttpActionResult_RequestCreditSubject() {
            try {
                RequestCreditSubject Json = await this.Request.RequestJson<RequestCreditSubject>();

                MySqlParameter param1 = TConnection.Parameter("@id01", MySqlDbType.UInt32, Json.ControlNo);
                MySqlParameter param2 = TConnection.Parameter("@id02", MySqlDbType.UInt24, Json.Subject);
                // The credmerge row is always inserted. The enrollsub row follows only when Sub is
                // nonzero.
                Connection.ExecNonQuery("insert into credmerge values({@id01},{@id02});", param1, param2);

                if (Json.Sub == 0)
                    return TWebUtil.OkNull();

                MySqlParameter param3 = TConnection.Parameter("@id03", MySqlDbType.UInt32, Json.Sub);
                MySqlParameter param4 = TConnection.Parameter("@id04", MySqlDbType.UInt16, Json.Credited);
                MySqlParameter param5 = TConnection.Parameter("@id05", MySqlDbType.UInt16, Json.User);
                // stat is left to its column default, and the credited subject goes into the auto
                // column.
                Connection.ExecNonQuery("insert into enrollsub (id,no,subj,auto,user,stat) values ({@id03},{@id01},{@id02},{@id04},{@id05},default(stat));", param3, param1, param2, param4, param5);

                return TWebUtil.OkNull();
            } catch (Exception ex) {
                return new ErrorResult(ex);
            }
        }
    }
}
