/*
 * Serves the grade controller's attendance endpoints over MySQL: a per-student absence summary for
 * a subject's classes, copying a curriculum with its grading options, building or updating a
 * class's monthly attendance row, and clearing one day of that row. PostClassAtt fills a
 * ClassAttendanceBuilder with sheet statuses and the weekly schedule. WriteAttendance then merges
 * them with the stored atts row under a lock and collects present days that can become class
 * attendance log rows. Each endpoint parses the JSON body, returns JSON or an info code, and turns
 * any exception into an ErrorResult.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
    public partial class GradeController : ApiController {
        /// <summary>
        /// Returns either academic interval month tables or per-student absence totals for the
        /// subject's classes in the year window, plus the number of months those classes span.
        /// </summary>
        public async Task<IHttpActionResult> PostClassAttSum() {
            try {
                RequestClassAttSum req = await TWebUtil.RequestJson<RequestClassAttSum>(Request);
                MySqlParameter sub = TConnection.Parameter("@sub", MySqlDbType.UInt32, req.Sub);
                MySqlParameter year = TConnection.Parameter("@year", MySqlDbType.UInt16, req.Year);

                List<uint> clsIds = new List<uint>();
                string clsIdsStr = string.Empty;
                // minDate starts one year ahead of now and maxDate at zero, so class rows replace
                // both; they end as the earliest start and the latest end.
                int minDate = TConvert.ToDateInt(DateTime.Now.AddDays(365));
                int maxDate = 0;

                // Matches classes that start or end between @year and @year + 30000 in the stored
                // date integers; the ordering fixes which acadints row is read last below.
                using (new PooledReader(Connection, out MySqlDataReader r, "SELECT `Id`, `YrLvl`, `St`, `End` FROM `clss` WHERE `Sub`=@sub AND (`St` >= @year AND `St` <= @year + 30000 OR `End` >= @year AND `End` <= @year + 30000) AND `Del`=0 ORDER BY `St`, `YrLvl`, `Id`", sub, year)) {
                    while (r.Read()) {
                        clsIds.Add(r.GetUInt32(0));
                        // Collects YrLvl values, not class ids, each with a leading comma that
                        // Substring(1) strips later.
                        clsIdsStr += "," + r.GetUInt16(1);

                        int rst = r.GetInt32(2);
                        int ern = r.GetInt32(3);
                        if (rst < minDate) minDate = rst;
                        if (ern > maxDate) maxDate = ern;
                    }
                }

                DateTime mnDt = TDateTime.BegOfMonth(TConvert.ToDateTime(minDate));
                DateTime mxDt = TDateTime.BegOfMonth(TConvert.ToDateTime(maxDate));
                // Months are counted from first-of-month to first-of-month, adding one month and
                // dividing by 30 days; e.g., January 1 to March 1 is 59 days, (59 + 30) / 30 =
                // 2.97, rounded to 3.
                double reqMonths = Math.Round(((mxDt.Subtract(mnDt).TotalDays) + 30) / 30, 0);

                // With no matching classes the reply is an info code carrying the requested year.
                if (clsIds.Count == 0) {
                    return new InfoResult("NO_CLASS_RECORDS_IN_YEAR" + req.Year.ToString());
                }

                // The result is spliced straight after a column name in two later queries, so it
                // must form the whole comparison against the collected year levels.
                string yrLvl = TString.EqualIn("exceptStrand", clsIdsStr.Substring(1));
                byte[] quarts = null;
                byte[] sems = null;
                int[] ints = null;

                // One parameter and one pooled command serve every class; only the parameter value
                // changes per iteration.
                MySqlParameter clsId = TConnection.Parameter("@clsId", MySqlDbType.UInt32, 0);
                bool hasAcadInts = false;
                using (new PooledCommand(Connection, out MySqlCommand cmd)) {
                    foreach (uint id in clsIds) {
                        clsId.Value = id;
                        // The class id is compared to the YrLvl column here. Each row fills a
                        // 12-month table; Type 1 goes to quarts and any other type to sems, and a
                        // later row of the same kind replaces an earlier one.
                        using (MySqlDataReader sdr = TConnection.NewReader(cmd, "SELECT `Type`, `Month1`, `Month2`, `Month3`, `Month4`, `Month5`, `Month6`, `Month7`, `Month8`, `Month9`, `Month10`, `Month11`, `Month12` FROM `acadints` WHERE `YrLvl`=@clsId", clsId)) {
                            while (sdr.Read()) {
                                byte[] month = new byte[12];
                                hasAcadInts = true;
                                for (int i = 0; i < 12; i++) month[i] = sdr.GetByte(i + 1);
                                if (sdr.GetByte(0) == 1) quarts = month;
                                else sems = month;
                            }
                        }
                    }
                }

                // Any acadints row for any class skips the absence summary and returns the month
                // tables instead.
                if (hasAcadInts) {
                    MySqlParameter yrLvl2 = TConnection.Parameter("@yrLvl", MySqlDbType.UByte, req.YrLvl);
                    using (new PooledReader(Connection, out MySqlDataReader ar, "SELECT `Month1`, `Month2`, `Month3`, `Month4`, `Month5`, `Month6`, `Month7`, `Month8`, `Month9`, `Month10`, `Month11`, `Month12` FROM `acadints` WHERE `YrLvl`" + yrLvl + " AND `Type`=0 LIMIT 1", yrLvl2)) {
                        // Allocated before reading, so ints is twelve zeros when no Type 0 row
                        // matches.
                        ints = new int[12];
                        while (ar.Read()) {
                            for (int i = 0; i < 12; i++) ints[i] = ar.GetByte(i);
                        }
                    }

                    return TWebUtil.OkJson(new { Ints = ints, Quarts = quarts, Sems = sems, ClassMonths = reqMonths });
                }

                // The 31 day-sum column list is the same for every call, so it is built once and
                // reused while CachedText stays non-null.
                if (CachedText == null) {
                    StringBuilder cols = new StringBuilder(25 * 31);
                    // Produces CAST(SUM(`Day1`) AS SIGNED) through `Day31`, comma-separated; the
                    // cast lets each sum be read with GetInt32.
                    for (int i = 1; i < 32; i++) cols.Append((i > 1 ? "," : "") + "CAST(SUM(`Day" + i + "`) AS SIGNED)");
                    CachedText = cols.ToString();
                }

                Dictionary<int, DaysTotalAbsentRec> res = new Dictionary<int, DaysTotalAbsentRec>();

                string clsIdsStrMin = "`ClsId`" + yrLvl;
                // One row per UId, with column i+1 holding that user's summed flags for day i+1
                // across the matched classes; the trailing `Day31` column after the sums is not
                // read.
                using (new PooledReader(Connection, out MySqlDataReader r, $"SELECT `UId`, {CachedText}, `Day31` FROM `absents` WHERE `Sub`=@sub AND `Del`=0 AND {clsIdsStrMin} GROUP BY `UId`;", sub)) {
                    while (r.Read()) {
                        int id = r.GetInt32(0);
                        byte[] ds = new byte[31];
                        byte totAbs = 0;
                        // totAbs counts days whose sum is positive, so a day counts once however
                        // many classes recorded it; Present starts equal to that count.
                        for (int i = 0; i < 31; i++) {
                            int n = r.GetInt32(i + 1);
                            ds[i] = (byte)n;
                            if (n > 0) totAbs++;
                        }

                        res.Add(id, new DaysTotalAbsentRec() { Days = ds, Total = totAbs, Present = totAbs, Late = 0 });
                    }
                }

                // Reads each individual absence row of the same classes to split each day's total
                // between absence types.
                using (new PooledReader(Connection, out MySqlDataReader ddr, $"SELECT `UId`, `Date`, `AbsType` FROM `absents` WHERE `Del`=0 AND {clsIdsStrMin}", sub)) {
                    while (ddr.Read()) {
                        int id = ddr.GetInt32(0);
                        // Rows for users missing from the grouped result are ignored.
                        if (res.TryGetValue(id, out DaysTotalAbsentRec rec)) {
                            byte d = ddr.GetByte(1);
                            AbsentType ab = (AbsentType)ddr.GetByte(2);
                            if (ab == AbsentType.Absent) {
                                // Date is read as a day-of-month byte and used as index d - 1 into
                                // the summed Days array.
                                byte denom = rec.Days[d - 1];
                                // Each Absent row removes 1/denom, where denom is that day's
                                // summed count; e.g., a day summed to 2 with two Absent rows
                                // lowers Present by 0.5 twice, one full day. Late rows leave
                                // Present unchanged and raise Late.
                                if (denom > 0) rec.Present -= 1f / denom;
                            } else if (ab == AbsentType.Late) {
                                rec.Late++;
                            }
                        }
                    }
                }

                // Days is only needed for the division above, so it is cleared before the records
                // are serialized.
                foreach (var kvp in res) kvp.Value.Days = null;
                return TWebUtil.OkJson(new { Absents = res, ClassMonths = reqMonths });
            } catch (Exception ee) { return new ErrorResult(ee); }
        }

        /// <summary>
        /// Copies a curriculum under a new id. It returns an info code if the source id has no row
        /// or the target id already has one; otherwise it inserts the copies and returns an empty
        /// Ok.
        /// </summary>
        public async Task<IHttpActionResult> PostCopyCurr() {
            try {
                RequestCopyCurr req = await TWebUtil.RequestJson<RequestCopyCurr>(Request);
                MySqlParameter currFrom = TConnection.Parameter("@currFrom", MySqlDbType.UInt16, req.CurrFrom);
                MySqlParameter currTo = TConnection.Parameter("@currTo", MySqlDbType.UInt16, req.CurrTo);

                object currFromDesc = Connection.ExecScalar("SELECT `Desc` FROM `currs` WHERE `Id`=@currFrom", currFrom);
                if (currFromDesc == null) {
                    return new InfoResult("SELECTED_CURRICULUM_TO_COPY_NOT_EXIST");
                }

                object currToDesc = Connection.ExecScalar("SELECT `Desc` FROM `currs` WHERE `Id`=@currTo", currTo);
                if (currToDesc != null) {
                    return new InfoResult("CURRICULUM_ALREADY_EXIST");
                }

                // The target curriculum is created with the source's description plus " - Copy". This
                // copies every grading option row of the source in a single statement, adding
                // " - Copy" to each description.
                Connection.ExecNonQuery("INSERT INTO `currs`(`Id`, `Desc`) SELECT @currTo, CONCAT(`Desc`, ' - Copy') FROM `currs` WHERE `Id`=@currFrom", currTo, currFrom);
                Connection.ExecNonQuery("INSERT INTO `grsopts`(`CurrId`, `Desc`, `Period`, `Deportment`, `General`, `Behavior`, `DispBLevel`, `PassingGrade`, `MinAttendance`, `Exam`, `InitCred`, `RoundUp`, `CredCare`, `FailTntve`, `QuarterInCred`) SELECT @currTo, CONCAT(`Desc`, ' - Copy'), `Period`, `Deportment`, `General`, `Behavior`, `DispBLevel`, `PassingGrade`, `MinAttendance`, `Exam`, `InitCred`, `RoundUp`, `CredCare`, `FailTntve`, `QuarterInCred` FROM `grsopts` WHERE `CurrId`=@currFrom", currTo, currFrom);

                return Ok<object>(null);
            } catch (Exception ee) { return new ErrorResult(ee); }
        }

        /// <summary>
        /// Carries the request, parameters and accumulated state for one PostClassAtt call;
        /// WriteAttendance reads and fills these fields, and the caller reads ReportId, DayCodes,
        /// PresentCount and OutOfRangeDays afterwards.
        /// </summary>
        private sealed class ClassAttendanceBuilder {
            public MySqlParameter ClassIdParam;
            public MySqlParameter StartParam;

            public uint ReportId;
            public RequestClassAtt Request;
            /// <summary>
            /// Sheet status per day of month (1 to 31); an entry here overrides whatever is stored
            /// for that day.
            /// </summary>
            public Dictionary<int, byte> DayStatuses;
            public List<int> OutOfRangeDays;
            public byte PresentStatus;
            public int PresentCount;
            public DateTime MonthStart;
            /// <summary>
            /// Per weekday, as a DayOfWeek number, the start and end values that are logged for a
            /// present day.
            /// </summary>
            public List<Tuple<byte, byte, byte>> ScheduleConfigs;
            /// <summary>
            /// Date, start and end of each day that ended as present on a scheduled weekday, used
            /// for the class attendance log.
            /// </summary>
            public List<Tuple<int, byte, byte>> AttendanceSlots;
            public byte[] DayCodes;
            public int DaysInMonth;

            /// <summary>
            /// Merges sheet statuses and the schedule into the class's atts row for the month. It
            /// updates only the changed columns of an existing row or inserts a full row, counting
            /// present days into missingClassVal.
            /// </summary>
            internal void WriteAttendance(TLock tlock) {
                StringBuilder fields = new StringBuilder();
                StringBuilder values = new StringBuilder();

                // Only the first row for the class and month is read.
                using (new PooledReader(Connection, out MySqlDataReader r, "SELECT `id`, `d1`, `d2`, `d3`, `d4`, `d5`, `d6`, `d7`, `d8`, `d9`, `d10`, `d11`, `d12`, `d13`, `d14`, `d15`, `d16`, `d17`, `d18`, `d19`, `d20`, `d21`, `d22`, `d23`, `d24`, `d25`, `d26`, `d27`, `d28`, `d29`, `d30`, `d31` FROM `atts` WHERE `clsid`=@current AND `m`=@minDt", ClassIdParam, StartParam)) {
                    if (r.Read()) {
                        ReportId = r.GetUInt32(0);
                        for (int i = 1; i <= 31; i++) {
                            byte b = r.GetByte(i), stat;
                            // Date integer for column i, computed by adding the column offset to
                            // Request.Start.
                            int day = Request.Start + i - 1;
                            // A sheet status wins and is written only when it differs from the
                            // stored value.
                            if (DayStatuses.TryGetValue(i, out stat)) {
                                if (stat != b) {
                                    b = stat;
                                    fields.Append(",d" + i.ToString() + "=" + stat.ToString());
                                }
                            } else if (b != 0) {
                                // A stored nonzero value without a sheet status is reset to 0 when
                                // its date falls outside AttStart..AttEnd, and that date is
                                // reported back.
                                if (day < Request.AttStart || day > Request.AttEnd) {
                                    b = 0;
                                    fields.Append(",d" + i.ToString() + "=0");
                                    if (OutOfRangeDays == null) OutOfRangeDays = new List<int>();
                                    OutOfRangeDays.Add(day);
                                }
                            }
                            // Counting uses the final value after overrides, and a slot is
                            // recorded only when the weekday has a schedule entry.
                            if (b == PresentStatus) {
                                PresentCount++;
                                DayOfWeek dow = MonthStart.AddDays(i - 1).DayOfWeek;
                                int j = ScheduleConfigs.FindIndex(x => x.Item1 == (byte)dow);
                                if (j != -1) {
                                    AttendanceSlots.Add(new Tuple<int, byte, byte>(day, ScheduleConfigs[j].Item2, ScheduleConfigs[j].Item3));
                                }
                            }
                            DayCodes[i - 1] = b;
                        }
                    }
                }

                // With no stored row, every day of the month is computed fresh: the sheet status
                // if any, else present for a scheduled day in range, else 0.
                if (ReportId == 0) {
                    // Only DaysInMonth columns are written; DayCodes entries past the month's end
                    // stay 0.
                    for (int i = 0; i < DaysInMonth; i++) {
                        DateTime date = MonthStart.AddDays(i);
                        DayOfWeek dow = date.DayOfWeek;
                        byte b;
                        byte stat;
                        if (DayStatuses.TryGetValue(i + 1, out b)) {
                            stat = b;
                        } else {
                            int j = ScheduleConfigs.FindIndex(x => x.Item1 == (byte)dow);
                            if (j != -1) {
                                int day = TConvert.ToDateInt(date);
                                // Scheduled days outside AttStart..AttEnd are stored as 0 and not
                                // counted as present.
                                if (day < Request.AttStart || day > Request.AttEnd) {
                                    stat = 0;
                                } else {
                                    stat = PresentStatus;
                                    PresentCount++;
                                    AttendanceSlots.Add(new Tuple<int, byte, byte>(day, ScheduleConfigs[j].Item2, ScheduleConfigs[j].Item3));
                                }
                            } else {
                                stat = 0;
                            }
                        }
                        DayCodes[i] = stat;
                        // fields and values both keep leading commas so they can follow
                        // `clsid`,`m` and @current,@minDt directly.
                        fields.Append(",d" + (i + 1).ToString());
                        values.Append("," + stat.ToString());
                    }
                    fields.Append(",`missingClassVal`");
                    values.Append("," + PresentCount.ToString());
                    // Only the insert runs under the write lock of the lock passed in; the read
                    // above and the update branch do not take it.
                    using (tlock.WriteLock()) {
                        long newId;
                        int rowsAffected;
                        Connection.ExecNonQuery(string.Format("INSERT INTO `atts`(`clsid`,`m`{0}) VALUES(@current,@minDt{1})", fields, values), out newId, out rowsAffected, new MySqlParameter[] { ClassIdParam, StartParam });
                        // The generated id becomes ReportId, which is returned to the caller.
                        ReportId = (uint)newId;
                    }
                } else if (fields.Length > 0) {
                    // The update runs only when at least one day column changed; missingClassVal
                    // is refreshed with it, and Remove(0, 1) drops the leading comma.
                    fields.Append(",missingClassVal=" + PresentCount.ToString());
                    // A separate @current parameter carries the report id for this update only.
                    MySqlParameter reportIdParam = TConnection.Parameter("@current", MySqlDbType.UInt32, ReportId);
                    Connection.ExecNonQuery(string.Format("UPDATE `atts` SET {0} WHERE `id`=@current", fields.Remove(0, 1).ToString()), reportIdParam);
                }
            }
        }

        /// <summary>
        /// Builds or updates a class's month attendance from the sheet and schedule, optionally
        /// logs the present sessions, and returns the day codes with the class cache title and url.
        /// </summary>
        public async Task<IHttpActionResult> PostClassAtt() {
            try {
                RequestClassAtt req = await TWebUtil.RequestJson<RequestClassAtt>(Request);
                ClassAttendanceBuilder builder = new ClassAttendanceBuilder() {
                    Request = req,
                    ClassIdParam = TConnection.Parameter("@current", MySqlDbType.UInt32, req.ClassId),
                    StartParam = TConnection.Parameter("@minDt", MySqlDbType.Int32, req.Start)
                };
                MySqlParameter maxDt = TConnection.Parameter("@maxDt", MySqlDbType.Int32, req.End);

                // The cache record supplies curTitle and curUrl in the reply.
                ClassCacheRec curRec = Lookup.ClassCache.GetOrAddX(req.ClassId);

                builder.ReportId = 0;
                builder.DayCodes = new byte[31];
                builder.DayStatuses = new Dictionary<int, byte>();
                // Sheet rows in the Start..End date range are keyed by day of month; a later row
                // for the same day overwrites an earlier one.
                using (new PooledReader(Connection, out MySqlDataReader r, "SELECT `date`, `stat` FROM `attsheet` WHERE `date` BETWEEN @minDt AND @maxDt", builder.StartParam, maxDt)) {
                    while (r.Read()) builder.DayStatuses[TConvert.ToDateTime(r.GetInt32(0)).Day] = r.GetByte(1);
                }

                builder.ScheduleConfigs = new List<Tuple<byte, byte, byte>>();
                builder.OutOfRangeDays = null;
                using (new PooledReader(Connection, out MySqlDataReader r, "SELECT `time_offset`, `start_time`, `period_diff` FROM `sched` WHERE `clsid`=@current", builder.ClassIdParam)) {
                    while (r.Read()) {
                        // Offsets are shifted down by one and 7 is folded to 0 to match DayOfWeek
                        // numbering with Sunday as 0; e.g., offset 2 becomes 1 (Monday) and offset
                        // 8 becomes 0 (Sunday).
                        byte offset = (byte)(r.GetByte(0) - 1);
                        byte st = r.GetByte(1);
                        byte end = r.GetByte(2);
                        builder.ScheduleConfigs.Add(new Tuple<byte, byte, byte>(offset == 7 ? (byte)0 : offset, st, end));
                    }
                }
                builder.MonthStart = TConvert.ToDateTime(req.Start);
                builder.DaysInMonth = TDateTime.EndOfMonth(builder.MonthStart).Day;
                builder.PresentStatus = 1;
                builder.PresentCount = 0;

                builder.AttendanceSlots = new List<Tuple<int, byte, byte>>();
                // WriteAttendance runs as the callback of an upgradeable read lock and fills the
                // builder before anything below reads it.
                TUtil.LockInt.UpgradeableReadLock(6, builder.WriteAttendance);

                // Logging applies only to online requests that produced at least one present
                // scheduled day.
                if (req.Online == 1 && builder.AttendanceSlots.Count > 0) {
                    // Sessions are logged only once per class and month. Any existing log
                    // row of type 1 in the month skips the whole batch.
                    if (Connection.ExecScalar("SELECT `UId` FROM `log_classattendance` WHERE `ClsId`=@current AND `Date` BETWEEN @minDt AND @maxDt AND `LogType`=1 LIMIT 1", builder.ClassIdParam, builder.StartParam, maxDt) == null) {
                        MySqlParameter webInst = TConnection.Parameter("@webInst", MySqlDbType.UInt16, req.Inst);
                        MySqlParameter schedDate = TConnection.Parameter("@schedDate", MySqlDbType.Int32, 0); // Will be set in loop
                        MySqlParameter status = TConnection.Parameter("@status", MySqlDbType.UByte, (byte)1);

                        // The existence check no longer needs them as dates, so the @minDt and
                        // @maxDt parameters are retyped and reused to carry each slot's start and
                        // end values.
                        builder.StartParam.MySqlDbType = maxDt.MySqlDbType = MySqlDbType.UByte;
                        // One pooled command is reused for every slot insert, with only the
                        // parameter values changed per row.
                        using (new PooledCommand(Connection, out MySqlCommand cmd)) {
                            foreach (Tuple<int, byte, byte> log in builder.AttendanceSlots) {
                                schedDate.Value = log.Item1;
                                builder.StartParam.Value = log.Item2;
                                maxDt.Value = log.Item3;
                                TConnection.NewNonQuery(cmd, "INSERT INTO `log_classattendance` (`ClsId`, `UId`, `Date`, `StartTime`, `EndTime`, `LogType`) VALUES (@current, @webInst, @schedDate, @minDt, @maxDt, @status)", builder.ClassIdParam, webInst, schedDate, builder.StartParam, maxDt, status);
                            }
                        }
                    }
                }

                // errAtt is null when no day was reset, and attstatuses lists the days that had
                // sheet statuses.
                return TWebUtil.OkJson(new { id = builder.ReportId, att = builder.DayCodes, attstatuses = builder.DayStatuses.Keys, missingClassVal = builder.PresentCount, errAtt = builder.OutOfRangeDays, curTitle = curRec.Base, curUrl = curRec.Url });
            } catch (Exception ee) {
                return new ErrorResult(ee);
            }
        }

        /// <summary>
        /// Clears one day column of an atts row and sets its missingClassVal and total from the
        /// request.
        /// </summary>
        public async Task<IHttpActionResult> PostClassAttStatus() {
            try {
                RequestClassAttStatus req = await TWebUtil.RequestJson<RequestClassAttStatus>(Request);
                MySqlParameter attId = TConnection.Parameter("@attId", MySqlDbType.UInt32, req.Id);
                MySqlParameter missingClassVal = TConnection.Parameter("@missingClassVal", MySqlDbType.UByte, req.Status);
                MySqlParameter total = TConnection.Parameter("@total", MySqlDbType.UByte, req.Total);
                int day;
                // Day is accepted only as an integer 1..31 after converting to string, which keeps
                // the interpolated column name within d1..d31.
                if (!int.TryParse(Convert.ToString(req.Day), out day) || day < 1 || day > 31) {
                    throw new ArgumentOutOfRangeException("Day");
                }
                Connection.ExecNonQuery($"UPDATE `atts` SET `missingClassVal`=@missingClassVal, `total`=@total,`d{day}`=0 WHERE `id`=@attId", missingClassVal, total, attId);
                return Ok<object>(null);
            } catch (Exception ee) {
                return new ErrorResult(ee);
            }
        }
    }
}
