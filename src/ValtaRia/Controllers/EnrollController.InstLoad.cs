using MessagePack;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers
{
    public partial class EnrollController : ApiController
    {
        // ~/api/enroll/pre
        public async Task<IHttpActionResult> PostPre()
        {
            // Any exception, including a malformed request body or a failed lookup, is returned as
            // an ErrorResult instead of propagating.
            try
            {
                RequestPreEnlistmentList N = await TWebUtil.RequestJson<RequestPreEnlistmentList>(Request);
                string cond = string.Empty;
                List<MySqlParameter> pars = [];
                // The period filter is always applied and opens the WHERE clause. Every later
                // filter starts with AND and is added only when its request field is nonzero, so 0
                // means "no filter".
                TString.AddAnd(ref cond, @" WHERE (t0.Period=@Per)", true, pars, MySqlDbType.UInt16, N.Period);
                TString.AddAnd(ref cond, @" AND (t0.Sub=@Sub)", N.Sub != 0, pars, MySqlDbType.UInt32, N.Sub);
                TString.AddAnd(ref cond, @" AND (t0.SubjCode=@SubCode)", N.Subject != 0, pars, MySqlDbType.UInt32, N.Subject);
                TString.AddAnd(ref cond, @" AND (t0.Year=@Year)", N.Year != 0, pars, MySqlDbType.UByte, N.Year);
                // Level is compared with the first character of SubjCode, not with a separate
                // column.
                TString.AddAnd(ref cond, @" AND (SUBSTRING(t0.SubjCode,1,1)=@Level)", N.Level != 0, pars, MySqlDbType.UByte, N.Level);
                TString.AddAnd(ref cond, @" AND (t0.Dept=@Dept)", N.Dept != 0, pars, MySqlDbType.UByte, N.Dept);
                TString.AddAnd(ref cond, @" AND (t0.Program=@Program)", N.Course != 0, pars, MySqlDbType.UInt16, N.Course);
                CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
                CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
                List<PreEnlistmentListRec> cache = [];
                Dictionary<uint, CodeNameRec> subKeyContainer = [];
                Dictionary<ushort, CodeNameRec> subjKeyContainer = [];
                Dictionary<ushort, string> progKeyContainer = [];
                // Ordering by Sub first keeps each Sub's rows adjacent. The change check below
                // relies on that, because a Sub appearing again later would make Dictionary.Add
                // throw.
                using (new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cmd, 
                    @" SELECT t0.Sub, t0.Program, t0.Year, t0.Subject 
                        FROM " + Lookup.Table_PreEnl + " t0" + cond + @" ORDER BY t0.Sub, t0.Sect, t0.SubP1 ", [.. pars]))
                {
                    // 0 serves as "no Sub seen yet", so the first row triggers a lookup.
                    uint subCurrRec = 0;
                    while (dr.Read())
                    {
                        uint k0 = dr.GetUInt32(0);
                        ushort k1 = dr.GetUInt16(1);
                        byte k2 = dr.GetByte(2);
                        ushort k3 = dr.GetUInt16(3);
                        if (k0 != subCurrRec)
                        {
                            SubCacheRec sub = subCache.GetOrAdd(cmd, k0);
                            subKeyContainer.Add(k0, new CodeNameRec { Code = sub.Code, Name = sub.Name });
                            subCurrRec = k0;
                        }
                        if (!subjKeyContainer.ContainsKey(k3))
                        {
                            SubjectCacheRec subj = subjectCache.GetOrAdd(cmd, k3);
                            subjKeyContainer.Add(k3, new CodeNameRec { Code = subj.Code, Name = subj.Name });
                        }
                        // Program codes are fetched once per distinct Program and not once per
                        // row.
                        if (!progKeyContainer.ContainsKey(k1)) progKeyContainer.Add(k1, TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, k1));
                        cache.Add(new PreEnlistmentListRec { Sub = k0, Course = k1, Year = k2, Subject = k3 });
                    }
                }
                // Rows carry only ids. The three maps send each label once, keyed by the same ids.
                return TWebUtil.OkJson(new { A1 = cache, A2 = subKeyContainer, A3 = subjKeyContainer, A4 = progKeyContainer });
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        // ~/api/enroll/tally
        public async Task<IHttpActionResult> PostTally()
        {
            try
            {
                RequestEnrollSumNewOld N = await TWebUtil.RequestJson<RequestEnrollSumNewOld>(Request);
                bool dept = N.Departmental;
                List<int[]> cache = [];
                Dictionary<byte, string> deptKeyContainer = [];
                Dictionary<ushort, string> progKeyContainer = [];
                byte maxYear = 0;
                // The departmental view labels programs by code and the other view by name. The
                // sort order below follows the same choice.
                FieldIndex k3 = dept ? Lookup.Field_Code : Lookup.Field_Name;
                string subIdField = dept ? @"Code Asc, YearLvl ASC" : @"Name Asc, YearLvl ASC";
                using (new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cmd, 
                    @" SELECT t0.Dept,t0.Program,t0.YearLvl,t0.SubType,SUM(t1.Qty) AS Total 
                        FROM (" + Lookup.Table_EnlSub + N.Field + @"_sub.* FROM " + Lookup.Table_EnlSub + (N.JoinStud ? @" LEFT JOIN " + Lookup.Table_Stud + @" ON t0.Stud=" + Lookup.Table_Stud + @".ID" : "") + N.Cond + @") AS t0 
                        LEFT JOIN (SELECT Sub,SubType,SUM(Qty) AS Qty FROM " + Lookup.Table_EnlSub + N.Field + @"_subcount GROUP BY Sub)t1
                        ON t0.Sub=t1.Sub 
                        GROUP BY t0.Program,t0.YearLvl,t0.SubType,t0.Dept ORDER BY SubType DESC," + subIdField))
                {
                    while (dr.Read())
                    {
                        byte k0 = dr.GetByte(0);
                        ushort k1 = dr.GetUInt16(1);
                        byte k2 = dr.GetByte(2);
                        byte k3b = dr.GetByte(3);
                        int k4 = dr.GetInt32(4);
                        if (!deptKeyContainer.ContainsKey(k0)) deptKeyContainer.Add(k0, TLookup.GetString(cmd, Lookup.Table_Dept, Lookup.Field_Name, k0));
                        if (!progKeyContainer.ContainsKey(k1)) progKeyContainer.Add(k1, TLookup.GetString(cmd, Lookup.Table_Course, k3, k1));
                        // This is the highest YearLvl in the result. It stays 0 when no rows come
                        // back.
                        if (k2 > maxYear) maxYear = k2;
                        // Each row is a plain int array in fixed order: dept, program, year level,
                        // sub type, total.
                        cache.Add([k0, k1, k2, k3b, k4]);
                    }
                }
                return TWebUtil.OkJson(new { A1 = cache, A2 = deptKeyContainer, A3 = progKeyContainer, A4 = maxYear });
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        // ~/api/enroll/instload
        public async Task<IHttpActionResult> PostInstLoad()
        {
            try
            {
                RequestInstLoad N = await TWebUtil.RequestJson<RequestInstLoad>(Request);
                CacheUIntKey<ClassCacheRec> classCache = Lookup.ClassCache;
                CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
                List<string[]> cache = [];
                string cond = string.Empty;
                // Unlike the builder in PostPre, the parameters are not collected here. All four
                // are bound below whether or not their clause is added.
                TString.AddAnd(ref cond, @" AND (t0.Level=@Level)", N.Level != 0, true);
                TString.AddAnd(ref cond, @" AND (t0.Dept=@Dept)", N.Dept != 0, true);
                // This collects ",id" for each distinct class and becomes the IN list of the count
                // query.
                System.Text.StringBuilder assUnits = new();
                // Maps a class id to the index of its first row in cache, which is where column 15
                // is written.
                Dictionary<uint, int> assUnitsReference = [];
                int assUnitsContainerIdx = 0;
                // Rows are ordered by Class, so a row repeating the previous Class is a
                // continuation of the same class.
                uint prevAssUnitsRec = 0;
                using (new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cmd, 
                    @"SELECT t0.ID, t0.Class, t0.Subject, t0.Section, t0.Units, t0.Year, t0.Sched, t0.Room, t0.Program 
                        FROM " + Lookup.Table_Class + cond + @" ORDER BY t0.Class",
                        [ TConnection.Parameter("Per", MySqlDbType.UInt16, N.Period),
                          TConnection.Parameter("Inst", MySqlDbType.UInt16, N.Inst),
                          TConnection.Parameter("Level", MySqlDbType.UByte, N.Level),
                          TConnection.Parameter("Dept", MySqlDbType.UByte, N.Dept)]))
                {
                    while (dr.Read())
                    {
                        dr.GetUInt32(0);
                        uint k0 = dr.GetUInt32(1);
                        ushort k1 = dr.GetUInt16(2);
                        ushort k2 = dr.GetUInt16(3);
                        ushort k3 = dr.GetUInt16(6);
                        ushort k4 = dr.GetUInt16(7);
                        dr.GetByte(6);
                        string k6 = TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, k3);
                        string k7 = TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, k4);
                        // A continuation row fills only subject, section, schedule and room. The
                        // unit columns show "0.0" and the rest are empty. Index 15 stays null
                        // because the loop stops at 14.
                        if (k0 == prevAssUnitsRec)
                        {
                            string[] addAssUnits = new string[16];
                            for (int i = 0; i < 15; i++) addAssUnits[i] = string.Empty;
                            addAssUnits[4] = addAssUnits[6] = addAssUnits[7] = "0.0";
                            addAssUnits[5] = k1.ToString();
                            addAssUnits[8] = k2.ToString();
                            addAssUnits[9] = k6;
                            addAssUnits[10] = k7;
                            // This counter is incremented for every row added to cache, so it
                            // always equals the index the next row will get.
                            assUnitsContainerIdx++;
                            cache.Add(addAssUnits);
                            continue;
                        }
                        prevAssUnitsRec = k0;
                        assUnits.Append("," + k0.ToString());
                        if (!assUnitsReference.ContainsKey(k0)) assUnitsReference.Add(k0, assUnitsContainerIdx++);
                        ClassCacheRec class1 = classCache.GetOrAdd(cmd, k0);
                        SubjectCacheRec subj1 = subjectCache.GetOrAdd(cmd, class1.Subject);
                        string typeLabel = string.Empty;
                        // A class merged into another shows "target section - target subject code
                        // (merged)".
                        if (class1.MergeIn != 0)
                        {
                            ClassCacheRec class2 = classCache.GetOrAdd(cmd, class1.MergeIn);
                            // If the merge target no longer resolves, MergeIn is reset to 0 in the
                            // database and the cached class is dropped. This row keeps an empty
                            // label.
                            if (class2 == null)
                            {
                                TConnection.NewNonQuery(cmd, @" UPDATE " + Lookup.Table_Class + @" SET MergeIn=0 WHERE ID=@ID", [TConnection.Parameter("@ID", MySqlDbType.UInt32, k0)]);
                                classCache.Delete(k0, true);
                            }
                            else
                            {
                                typeLabel = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, class2.Section) + " - " + subjectCache.GetOrAdd(cmd, class2.Subject).Code+" (merged)";
                            }
                        }
                        // Row layout: 0 code, 1 section code, 2 subject code, 3 subject name, 4
                        // units, 5 subject id, 6 lec, 7 lab, 8 section id, 9 schedule, 10 room, 11
                        // merge label, 12-14 flags, 15 count (set later).
                        string[] addAssUnits1 = new string[16];
                        addAssUnits1[0] = class1.Code;
                        addAssUnits1[1] = TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, class1.Section);
                        addAssUnits1[2] = subj1.Code;
                        addAssUnits1[3] = subj1.Name;
                        addAssUnits1[4] = class1.Units.ToString();
                        addAssUnits1[5] = k1.ToString();
                        addAssUnits1[6] = class1.LecUnits.ToString();
                        addAssUnits1[7] = class1.LabUnits.ToString();
                        addAssUnits1[8] = k2.ToString();
                        addAssUnits1[9] = k6;
                        addAssUnits1[10] = k7;
                        addAssUnits1[11] = typeLabel;
                        addAssUnits1[12] = class1.Special.ToString();
                        addAssUnits1[13] = class1.Petitioned.ToString();
                        addAssUnits1[14] = class1.Dissolved.ToString();
                        cache.Add(addAssUnits1);
                    }
                }
                // Nothing is appended when no class rows were read, so the count query is skipped
                // rather than run with an empty IN list.
                if (assUnits.Length > 0)
                {
                    // Remove(0, 1) drops the leading comma. The list holds only uint values
                    // formatted by ToString.
                    using (new PooledReader(Connection, out MySqlDataReader dr2, @" SELECT Class,SUM(Qty) AS Units 
                    FROM " + Lookup.Table_CurrEnl + @"_subcount WHERE Class IN (" + assUnits.Remove(0, 1).ToString() + @") GROUP BY Class "))
                    {
                        while (dr2.Read())
                        {
                            uint k7 = dr2.GetUInt32(0);
                            int k8 = dr2.GetInt32(1);
                            // The sum goes into column 15 of the class's first row. Classes with
                            // no count rows keep null there.
                            cache[assUnitsReference[k7]][15] = k8.ToString();
                        }
                    }
                }
                return TWebUtil.OkJson(cache);
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        // ~/api/enroll/instload2
        public async Task<IHttpActionResult> PostInstLoadUnits()
        {
            try
            {
                RequestInstLoadUnits N = await TWebUtil.RequestJson<RequestInstLoadUnits>(Request);
                ushort instMaxUnits = TLookup.GetUShortX(Lookup.Table_Inst, Lookup.Field_MaxUnits, N.Inst);
                ushort unitLoad; 
                // When MaxUnits is 1000 or more, the cached load is not consulted and 0 is
                // reported.
                if (instMaxUnits < 1000)
                    unitLoad = Lookup.InstLoadUnitsCache.GetOrAddX(new InstPeriodRec { Inst = N.Inst, Period = N.Period });
                else unitLoad = 0;
                return TWebUtil.OkJson(new { MaxUnits = instMaxUnits, Units = unitLoad });
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        // ~/api/enroll/stubysubj
        public async Task<IHttpActionResult> PostStubySubj()
        {
            try
            {
                RequestCourseYear N = await TWebUtil.RequestJson<RequestCourseYear>(Request);
                MySqlParameter subparam = TConnection.Parameter("@Subj", MySqlDbType.UInt32, N.Sub);
                MySqlParameter perparm = TConnection.Parameter("@Per", MySqlDbType.UInt16, N.Period);
                string cache = string.Empty;
                // Period 0 matches any period. In both branches only the first matching row is
                // used. The result is "<program code>_<year>", e.g. code ABC with year 3 gives
                // "ABC_3". It is an empty string when no row matches.
                if (N.Period == 0)
                {
                    using (new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cmd,
                        @" SELECT t1.Program,t1.Year FROM " + Lookup.Table_EnlSub + @"_sub AS t1
                        WHERE t1.Sub=@Subj LIMIT 1",
                        [ subparam ]))
                    {
                        if (dr.Read())
                        {
                            ushort k0 = dr.GetUInt16(0);
                            byte k1 = dr.GetByte(1);
                            cache = TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, k0) + "_" + k1.ToString();
                        }
                    }
                }
                else
                {
                    using (new PooledReaderCommand(Connection, out MySqlDataReader dr, out MySqlCommand cmd,
                         @"SELECT t1.Program,t1.Year FROM " + Lookup.Table_EnlSub + @"_sub AS t1
                        WHERE t1.Sub=@Subj AND t1.Period=@Per LIMIT 1",
                        [ subparam, perparm ]))
                    {
                        if (dr.Read())
                        {
                            ushort k0 = dr.GetUInt16(0);
                            byte k1 = dr.GetByte(1);
                            cache = TLookup.GetString(cmd, Lookup.Table_Course, Lookup.Field_Code, k0) + "_" + k1.ToString();
                        }
                    }
                }
                return TWebUtil.OkJson(cache);
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        /// <summary>
        /// The Key names are the serialized field names. Changing a key changes the wire format,
        /// while renaming a field does not.
        /// </summary>
        [MessagePackObject]
        public class PreEnlistmentListRec
        {
            [Key("A1")] public uint Sub;
            [Key("A2")] public ushort Course;
            [Key("A3")] public byte Year;
            [Key("A4")] public ushort Subject;
        }

        // ~/api/enroll/genclasscodes
        public async Task<IHttpActionResult> PostGenClassCodes()
        {
            try
            {
                RequestGenClassCodes N = await TWebUtil.RequestJson<RequestGenClassCodes>(Request);
                MySqlParameter courseParam = TConnection.Parameter("@Course", MySqlDbType.UInt16, N.Course);
                MySqlParameter perParam = TConnection.Parameter("@Per", MySqlDbType.UInt16, N.Period);
                List<uint> list = N.List;
                // The parameters are created once and reused for every update by changing Value.
                MySqlParameter idParam = TConnection.Parameter("@ID", MySqlDbType.UInt32, 0);
                MySqlParameter codeParam = TConnection.Parameter("@Code", MySqlDbType.String, "Z");
                string codePrefix = "Z";
                int generated = 0;
                List<(uint, string)> listLong = N.ListLong;
                // First pass: every id in List gets the next consecutive code after the current
                // highest code for this program and period.
                TConnection.Transaction(Connection, cmd =>
                {
                    string curr = TConvert.ToString(TConnection.NewScalar(cmd, 
                        @"SELECT MAX(Code) FROM " + Lookup.Table_Class + @" WHERE Program=@Course AND Period=@Per",
                        courseParam, perParam));
                    // The code is one prefix character followed by a number, so MAX "Z0042" gives
                    // counter 42 and the next code is "Z0043". With no existing code, numbering
                    // starts at "Z0001". PadLeft only pads, so numbers above 9999 produce five
                    // digits.
                    int counter = string.IsNullOrWhiteSpace(curr) ? 0 : int.Parse(curr.Substring(1));
                    foreach (uint k in list)
                    {
                        idParam.Value = k;
                        codeParam.Value = codePrefix + (++counter).ToString().PadLeft(4, '0');
                        TConnection.NewNonQuery(cmd, @"UPDATE " + Lookup.Table_Class + @" SET Code=@Code WHERE ID=@ID", codeParam, idParam);
                        // Both cached entries for the class are dropped so later reads see the new
                        // code.
                        Lookup.ClassCache.Delete(k, true);
                        Lookup.ClassCountCache.Delete(k, true);
                        generated++;
                    }
                });
                // Second pass: an entry is renumbered only when its string equals the previous
                // entry's. The first entry of each run keeps its code. Duplicates must be adjacent
                // to be detected.
                TConnection.Transaction(Connection, cmd =>
                {
                    string prevCode = string.Empty;
                    foreach ((uint, string) k in listLong)
                    {
                        if (k.Item2 == prevCode)
                        {
                            // MAX is re-read for each entry so it includes codes already written
                            // in this transaction.
                            string curr = TConvert.ToString(TConnection.NewScalar(cmd,
                                @"SELECT MAX(Code) FROM " + Lookup.Table_Class + @" WHERE Program=@Course AND Period=@Per",
                                courseParam, perParam));
                            int counter = string.IsNullOrWhiteSpace(curr) ? 0 : int.Parse(curr.Substring(1));
                            idParam.Value = k.Item1;
                            codeParam.Value = codePrefix + (++counter).ToString().PadLeft(4, '0');
                            TConnection.NewNonQuery(cmd, @"UPDATE " + Lookup.Table_Class + @" SET Code=@Code WHERE ID=@ID", codeParam, idParam);
                            Lookup.ClassCache.Delete(k.Item1, true);
                            Lookup.ClassCountCache.Delete(k.Item1, true);
                            generated++;
                        }
                        prevCode = k.Item2;
                    }
                });
                // The count covers both passes.
                return TWebUtil.OkJson(generated);
            }
            catch (Exception ex) { return new ErrorResult(ex); }
        }

        [MessagePackObject]
        private class RequestGenClassCodes
        {
            [Key("A1")] public readonly List<uint> List;
            [Key("A2")] public readonly ushort Period;
            [Key("A3")] public readonly ushort Course;
            [Key("A4")] public readonly List<(uint,string)> ListLong;
        }
    }
}
