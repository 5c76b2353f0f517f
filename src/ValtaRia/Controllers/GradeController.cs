using System;
using MySqlConnector;
using System.Web.Http;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using ValtaRia;
using TWebApi;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;
using static ValtaRia.Lookup;
using static ResourceStrings;
using ExcelDataReader;
using Jil;

namespace ValtaRia.Controllers
{
    public partial class GradeController : ApiController
    {
        /// <summary>
        /// One connection object is shared by every request this controller serves.
        /// </summary>
        private static readonly TConnection Connection = new TConnection();

        #region CLASSES AND GRADES

        public class ClassesGrRec
        {
            public uint classId;
            public ushort subjectId;
            public string classCode;
            public string sectionCode;
            public string subjectCode;
            public string subjectName;
            public byte subjectLevel;
            public ushort units;
            public string mergeIn;
            public string gradeTo;
            public uint pClassId;
            public ushort pUnits;
            public byte locked;
        }

        public class RequestClassesGr
        {
            public ushort Inst;
            public ushort Period;
            public byte Dept;
        }

        #endregion

        #region ATTENDANCE

        public class ClassAbsRec
        {
            public uint Class;
            public byte[] Days;
            public byte Total;
            public List<SubDayRec> Absent;
        }

        public class RequestClassAbs
        {
            public string ClassIds;
            public string MergeIds;
            public int Start;
        }

        public class DaysTotalAbsentRec
        {
            public byte[] Days;
            public byte Total;
            public float Present;
            public byte Late;
        }

        public class RequestClassAttSum
        {
            public uint Sub;
            public ushort Year;
            public byte YrLvl;
        }

        public class RequestCopyCurr
        {
            public ushort CurrFrom;
            public ushort CurrTo;
        }

        public class RequestClassAtt
        {
            public uint ClassId;
            public ushort Inst;
            public int Start;
            public int End;
            public int AttStart;
            public int AttEnd;
            public byte Online;
        }

        public class RequestClassAttStatus
        {
            public uint Id;
            public byte Day;
            public byte Status;
            public byte Total;
        }

        #endregion

        #region GRADING

        public class RequestAddGrOpt
        {
            public uint ClassId;
            public byte TermNo;
            public byte Reset;
        }

        public class RequestInsertScore
        {
            public uint GrOpt;
            public uint Sub;
            public byte Score;
            public ushort Grade;
            public byte TermNo;
            public ushort Period;
            public ushort Course;
            public ushort Curr;
            public uint ClassId;
            public uint PClassId;
            public uint PDetId;
            public string GradeTo;
            public ushort Subject;
            public ushort PUnits;
            public ushort Inst;
            public ushort Units;
            public byte GrSys;
            public uint UserId;
            public byte UserType;
        }

        public class RequestUpdateScore
        {
            public uint DetId;
            public uint PDetId;
            public string GradeTo;
            public uint GrOpt;
            public uint Sub;
            public ushort Period;
            public ushort Subject;
            public byte Score;
            public ushort Grade;
            public byte TermNo;
            public uint UserId;
            public byte UserType;
        }

        public class RequestInsertGrade
        {
            public uint Sub;
            public ushort Period;
            public ushort Course;
            public ushort Curr;
            public uint School;
            public uint ClassId;
            public uint PClassId;
            public uint PDetId;
            public ushort PUnits;
            public string GradeTo;
            public uint Subject;
            public uint SubjCode;
            public ushort Inst;
            public byte TermNo;
            public ushort Grade;
            public ushort PreGrade;
            public ushort[] CGrades;
            public byte Remark;
            public byte PreRem;
            public ushort FPercent;
            public ushort FGrade;
            public byte FRemark;
            public ushort Units;
            public byte GrSys;
            public uint UserId;
            public byte UserType;
        }

        public class RequestUpdateGrade
        {
            public uint DetId;
            public uint PDetId;
            public uint ClassId;
            public string GradeTo;
            public uint Sub;
            public ushort Period;
            public uint Subject;
            public uint School;
            public byte TermNo;
            public ushort Grade;
            public ushort PreGrade;
            public ushort[] CGrades;
            public byte Remark;
            public byte PreRem;
            public ushort FPercent;
            public ushort FGrade;
            public byte FRemark;
            public ushort Units;
            public uint UserId;
            public byte UserType;
        }

        public async Task<IHttpActionResult> GradeEntryMonitor()
        {
            try
            {
                RequestGradeEntryMonitor pars = await TWebUtil.RequestJson<RequestGradeEntryMonitor>(Request);

                //get counts
                MySqlParameter pPeriod = TConnection.Parameter(LookupString(125671), MySqlDbType.UInt16, pars.Period),
                               pLevel = TConnection.Parameter(LookupString(125662), MySqlDbType.UByte, pars.Level),
                               pDepts = TConnection.Parameter(LookupString(125656), MySqlDbType.UByte, pars.Dept),
                               pInst = TConnection.Parameter(LookupString(125653), MySqlDbType.UInt16, pars.Inst),
                               pPassed = TConnection.Parameter(LookupString(125646), MySqlDbType.UByte, (byte)1),
                               pFailed = TConnection.Parameter(LookupString(125641), MySqlDbType.UByte, (byte)2),
                               pInc = TConnection.Parameter(LookupString(125632), MySqlDbType.UByte, (byte)3),
                               pDrp = TConnection.Parameter(LookupString(125500), MySqlDbType.UByte, (byte)5);

                // A term number of 0 leaves the suffix empty; otherwise the number is appended, so
                // TermNo 2 adds "2" to each column name built from term.
                string term = LookupString(125496) + (pars.TermNo == 0 ? "" : pars.TermNo.ToString()),
                       wh = LookupString(125491);

                // A Level or Dept of 0 adds no filter, but the matching parameters are still
                // passed to the query.
                TString.AddAnd(ref wh, LookupString(125467), pars.Level != 0);
                TString.AddAnd(ref wh, LookupString(125451), pars.Dept != 0);

                Dictionary<uint, MonitorCountRec> mcr = new Dictionary<uint, MonitorCountRec>();

                // The count query does not take pInst, so the counts are per class whatever
                // institution filter is set. Add throws on a repeated class id, and the catch
                // below turns that into an ErrorResult.
                using (PooledReader countReader = new PooledReader(Connection, out MySqlDataReader countRdr, LookupString(125564) + term + LookupString(125541) + term + LookupString(125512) + term + LookupString(126376) + term + LookupString(126344) + term + LookupString(126446) + wh + LookupString(126294), new MySqlParameter[] { pPeriod, pLevel, pDepts, pPassed, pFailed, pInc, pDrp }))
                {
                    while (countRdr.Read())
                        mcr.Add(countRdr.GetUInt32(0), new MonitorCountRec() { Encoded = countRdr.GetUInt16(1), Passed = countRdr.GetUInt16(2), Failed = countRdr.GetUInt16(3), Inc = countRdr.GetUInt16(4), Drp = countRdr.GetUInt16(5) });
                }

                //fetch all info
                Dictionary<ushort, string> insts = new Dictionary<ushort, string>(),
                                           subjs = new Dictionary<ushort, string>();

                // The where clause is rebuilt from scratch for the list query, which does filter
                // on Inst when it is non-zero.
                wh = LookupString(126276);

                TString.AddAnd(ref wh, LookupString(126124), pars.Level != 0);
                TString.AddAnd(ref wh, LookupString(126108), pars.Dept != 0);
                TString.AddAnd(ref wh, LookupString(126097), true);
                TString.AddAnd(ref wh, LookupString(126193), pars.Inst != 0);

                List<MonitorListRec> rs = new List<MonitorListRec>();

                using (PooledReaderCommand listReader = new PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd, LookupString(126178) + wh + LookupString(126869), new MySqlParameter[] { pPeriod, pLevel, pDepts, pInst }))
                {
                    // Rows are grouped by runs of the same class and institution, so the query
                    // must return each pair together. A pair seen again after a different one adds
                    // a second entry. A first row with class 0 and institution 0 matches these
                    // starting values and is skipped.
                    uint lastClass = 0;
                    ushort lastInst = 0;

                    while (rdr.Read())
                    {
                        uint cls = rdr.GetUInt32(0);
                        ushort instId = rdr.GetUInt16(1), curSub = rdr.GetUInt16(2);

                        // Only the first row of each run is used, so its subject, code and total
                        // stand for the whole run.
                        if (cls != lastClass || instId != lastInst)
                        {
                            lastClass = cls;
                            lastInst = instId;

                            // Each institution name and subject is looked up once per request,
                            // through the command that belongs to the open reader.
                            if (!insts.ContainsKey(instId)) insts.Add(instId, TLookup.GetString(cmd, Table_Inst, Field_Name, (uint)instId)); //insts
                            if (!subjs.ContainsKey(curSub)) subjs.Add(curSub, SubjectCache.GetOrAdd(cmd, curSub).Name); //subjs
                            // A class with no count row still gets an entry, with every count at
                            // zero.
                            if (mcr.TryGetValue(cls, out MonitorCountRec cr) == false) cr = new MonitorCountRec() { Encoded = 0, Passed = 0, Failed = 0, Inc = 0, Drp = 0 };
                            rs.Add(new MonitorListRec() { Inst = instId, Subject = curSub, CCode = rdr.GetString(3), Total = rdr.GetUInt16(4), Encoded = cr.Encoded, Passed = cr.Passed, Failed = cr.Failed, Inc = cr.Inc, Drp = cr.Drp });
                        }
                    }
                }

                // Rows carry only institution and subject ids; the two dictionaries give their
                // names.
                return TWebUtil.OkJson(new { Rows = rs, Insts = insts, Subjs = subjs });
            }
            catch (Exception ex)
            {
                // Any failure, including bad JSON or a database error, is returned as an
                // ErrorResult instead of being thrown.
                return new ErrorResult(ex);
            }
        }

        public async Task<IHttpActionResult> WtTerms()
        {
            try
            {
                RequestGradeEntryTerms pars = await TWebUtil.RequestJson<RequestGradeEntryTerms>(Request);

                // Only the Terms part of the grade dates is returned.
                return TWebUtil.OkJson(Grade.ShowGradeDates(pars.Period, pars.Level).Terms);
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        public async Task<IHttpActionResult> SavePermEligibility()
        {
            try
            {
                RequestSavePermEligibility pars = await TWebUtil.RequestJson<RequestSavePermEligibility>(Request);

                string table = pars.TableName;

                // The table name goes into the SQL text, not into a parameter, so a non-empty name
                // must pass the character check first.
                if (!string.IsNullOrEmpty(table) && !IsSafeTableName(table))
                    throw new ArgumentException("Invalid table name.");

                MySqlParameter pSub = TConnection.Parameter(LookupString(126955), MySqlDbType.UInt32, pars.Sub);
                MySqlParameter[] ps;

                // A null scalar means no row exists yet for this Sub, so one is inserted;
                // otherwise the existing row is updated. This is an upsert keyed on Sub.
                if (Connection.ExecScalar(LookupString(126951) + table + LookupString(126935), new MySqlParameter[] { pSub }) == null)
                {
                    StringBuilder sb, sbv;
                    TWebUtil.InsertSql(pars.Pars, 0, pars.Pars.Length, 1, out ps, out sb, out sbv);
                    // The last parameter slot holds the Sub value, to match the key column and
                    // value appended to sb and sbv just below.
                    ps[ps.Length - 1] = pSub;
                    sb.Append(LookupString(126919));
                    sbv.Append(LookupString(126912));
                    TWebUtil.InsertSql(table, sb, sbv);
                    Connection.ExecNonQuery(sb.ToString(), ps);
                }
                else
                {
                    StringBuilder sb;
                    TWebUtil.UpdateSql(pars.Pars, 0, pars.Pars.Length, 1, out ps, out sb);
                    // As in the insert branch, the last slot holds the Sub value, which is used by
                    // the where clause added next.
                    ps[ps.Length - 1] = pSub;
                    TWebUtil.UpdateSql(table, sb, LookupString(126935));
                    Connection.ExecNonQuery(sb.ToString(), ps);
                }

                return TWebUtil.OkNull();
            }
            catch (Exception ex)
            {
                return new ErrorResult(ex);
            }
        }

        /// <summary>
        /// Letters, digits, underscore and dot are accepted, the dot so that a schema-qualified
        /// name passes. IsLetterOrDigit also accepts non-ASCII letters and digits, and an empty
        /// name returns true.
        /// </summary>
        private static bool IsSafeTableName(string name)
        {
            foreach (char c in name)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.'))
                    return false;
            }

            return true;
        }

        #endregion

        public class IndexRec
        {
            public int Index;
            public List<GradeStart> Data;
        }

        #region EVALUATION

        public class EvalRec
        {
            public string SubjCode;
            public string SubjName;
            public ushort Units;
            public byte Year;
            public byte Term;

            public ushort Period;
            public ushort Subject;
            public ushort OrigGrade;
            public ushort Grade;
            public byte Remark;
            public byte PreRem;

            public byte GrSys;
            public byte EvalResult;
            public ushort School;
            public List<GradeRemarkRec> Previous;
            public string PreReqs;
        }

        public class RequestCurrEval
        {
            public uint Sub;
            public ushort Curr;
            public ushort Course;
            public byte Dept;
            public byte Level;
            public byte PrevGrades;
            public byte Student;
            public byte Unfinished;
        }

        #endregion

        #region FGRADES

        public class RequestFinalAverageGrades
        {
            public ushort Period;
            public byte Level;
            public ushort Course;
            public ushort Section;
            public byte Year;
            public string TermNo;
            public byte IgnoreCurr;
            public byte GWA;
            public byte ShowMatch;
        }

        #endregion
    }
}
