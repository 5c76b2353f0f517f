/*
 * Saves student grade rows and recomputes parent-subject averages in MySQL through the TConnection
 * helpers, and includes small parsers for civil-status, sex and class-code strings. Each grade
 * save first gets a grade control number from GradeCtrlNo, which finds or creates that row per
 * sub, period and school. It then looks up the detail row for the subject under that number and
 * inserts it or updates it. When a request carries a GradeTo list, the parent row is created by
 * InsertAverageGradeTo or refreshed by UpdateAverageGradeTo. Both sum units-weighted child grades,
 * round to hundreds, and set remark 1 at 7500 or more, else 2. School 0 selects the grd_detail_t
 * layout keyed by subject; other schools use school-subject columns.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Web.Http;
using ValtaRia;
using MySqlConnector;
using System.Dynamic;
using System.Security.Cryptography;
using System.Windows.Forms;
using ExcelDataReader;
using System.Linq;
using ValtaRia.Controllers;

namespace ValtaRia
{
	public partial class Program
	{
		/// <summary>
		/// Maps a civil-status code, given as a two-digit number or a single letter, to
		/// CivilStatus; "05" and "L" both give Separated. Anything unmatched, including null or a
		/// lowercase letter, stays None.
		/// </summary>
		private static CivilStatus ParseCivilStatus(string s)
		{
			var civ = CivilStatus.None;
			switch (s)
			{
				case "01":
				case "S":
					civ = CivilStatus.Single;
					break;
				case "02":
				case "M":
					civ = CivilStatus.Married;
					break;
				case "03":
				case "A":
					civ = CivilStatus.Annulled;
					break;
				case "04":
				case "D":
					civ = CivilStatus.Divorced;
					break;
				case "05":
				case "L":
					civ = CivilStatus.Separated;
					break;
				case "06":
				case "W":
					civ = CivilStatus.Widow;
					break;
				case "07":
				case "R":
					civ = CivilStatus.Religious;
					break;
			}
			return civ;
		}

		/// <summary>
		/// Same scheme as ParseCivilStatus: "01" or "M" gives Male, "02" or "F" gives Female, and
		/// anything else stays None.
		/// </summary>
		private static Sex ParseSex(string s)
		{
			var sex = Sex.None;
			switch (s)
			{
				case "01":
				case "M":
					sex = Sex.Male;
					break;
				case "02":
				case "F":
					sex = Sex.Female;
					break;
			}
			return sex;
		}

		/// <summary>
		/// Reads the class code from sys_caption_t by id, shortens it with ClassCode, and puts
		/// entity and code into the fixed conflict text. A missing row gives an empty code, because
		/// Convert.ToString of null is empty and ClassCode returns empty for short input. classId
		/// must convert to uint or Convert.ToUInt32 throws.
		/// </summary>
		public static string ConflictMsg(MySqlCommand cm, object classId, string entity)
		{
			var claCode = ClassCode(Convert.ToString(TConnection.NewScalar(cm, "SELECT code FROM sys_caption_t WHERE id = ?classId;", TConnection.Parameter("?classId", MySqlDbType.UInt32, Convert.ToUInt32(classId)))));
			return string.Format("數據衝突，此{0}{1}已有修改紀錄。", entity, claCode);
		}

		/// <summary>
		/// Returns the id of the schedule with this name and inserts it with dayTime when none
		/// exists. An id of 0 means not found, because Convert.ToUInt16 turns a null scalar into 0.
		/// The new insert id is narrowed to ushort without a check.
		/// </summary>
		public static ushort AddSched(MySqlCommand cm, string name, ushort dayTime)
		{
			var p1 = TConnection.Parameter("?name", MySqlDbType.VarChar, name);
			ushort schedId = Convert.ToUInt16(TConnection.NewScalar(cm, "SELECT id FROM crs_schedule_t WHERE name = ?name LIMIT 1;", p1));
			if (schedId == 0)
			{
				long schedNo;
				int rows;
				TConnection.NewNonQuery(cm, "INSERT INTO crs_schedule_t (name, `time`) VALUES (?name, ?time);", out schedNo, out rows, p1, TConnection.Parameter("?time", MySqlDbType.UInt16, dayTime));
				schedId = (ushort)schedNo;
			}
			return schedId;
		}

		/// <summary>
		/// Strips zero padding after the first character: "A0012" gives "A12" and "A0000" gives
		/// "A". Input shorter than two characters gives an empty string. ClassCodeEx reverses this.
		/// </summary>
		public static string ClassCode(string s)
		{
			if (s.Length < 2)
				return string.Empty;
			return s[0].ToString() + s.Substring(1).TrimStart(new char[] { '0' });
		}

		/// <summary>
		/// Pads the part after the first character to four digits: "A12" gives "A0012". A longer
		/// part is kept whole, so "A12345" is unchanged.
		/// </summary>
		public static string ClassCodeEx(string s)
		{
			if (s.Length < 2)
				return string.Empty;
			return s[0].ToString() + s.Substring(1).PadLeft(4, '0');
		}

		/// <summary>
		/// Returns the sys_grade_ctrl_t id for sub and period, matched on sch when school is
		/// nonzero and on nyp = 0 when it is 0, and creates the row if missing. The select and any
		/// insert both run inside the delegate handed to LockInt.UpgradeableReadLock for the
		/// GradeCtrlNo key, and the delegate's result is returned. course and curr are stored only
		/// on a new row when updateCourse is true, and every call in this file leaves it false.
		/// </summary>
		public static uint GradeCtrlNo(MySqlCommand cm, uint sub, ushort period, ushort course, ushort curr, uint school, bool updateCourse = false)
		{
			return ValtaRia.TUtil.LockInt.UpgradeableReadLock((int)TLockInt.GradeCtrlNo, delegate (TLock tlock)
			{
				uint gcNo = 0;
				var p1 = TConnection.Parameter("?sub", MySqlDbType.UInt32, sub);
				var p2 = TConnection.Parameter("?period", MySqlDbType.UInt16, period);
				var p3 = TConnection.Parameter("?school", MySqlDbType.UInt24, school);
				string selectCmd = school == 0 ? "SELECT id FROM sys_grade_ctrl_t WHERE sub = ?sub AND period = ?period AND nyp = 0;" :
					"SELECT id FROM sys_grade_ctrl_t WHERE sub = ?sub AND period = ?period AND sch = ?school;";
				// p3 is passed to both queries; the school-0 text simply does not use ?school.
				object o = TConnection.NewScalar(cm, selectCmd, p1, p2, p3);
				if (o == null)
				{
					string insCol = school == 0 ? "nyp" : "sch";
					string insPara = school == 0 ? "0" : "?school";
					long s;
					int r;
					// Column and value are chosen together: school 0 stores a literal 0 in nyp,
					// otherwise ?school goes into sch.
					TConnection.NewNonQuery(cm, "INSERT INTO sys_grade_ctrl_t (sub, " + insCol + ", period) VALUES (?sub, " + insPara + ", ?period);", out s, out r, p1, p2, p3);
					gcNo = (uint)s;
					MySqlParameter p4 = TConnection.Parameter("?course", MySqlDbType.UInt16, course);
					MySqlParameter p5 = TConnection.Parameter("?curr", MySqlDbType.UInt16, curr);
					string setCosTime = updateCourse ? ", cos_time = ?course, curricula = ?curr" : "";
					// Runs right after the insert on the same command, so LAST_INSERT_ID() still
					// names the new row, whose version is set to that same insert id.
					TConnection.NewNonQuery(cm, "UPDATE sys_grade_ctrl_t SET version = @@SESSION.last_insert_id" + setCosTime + " WHERE id = LAST_INSERT_ID();", p4, p5);
				}
				else
					gcNo = (uint)o;
				return gcNo;
			});
		}

		/// <summary>
		/// Saves one grade detail under the request's control number and returns its id in gDetId.
		/// When GradeTo is set, it also creates or refreshes the parent average row and returns
		/// that id in pDetId, else 0.
		/// </summary>
		public static void InsertGrade(MySqlCommand cm, GradeController.RequestInsertGrade data, int date, bool saveUnits, out uint gDetId, out uint pDetId)
		{
			uint gcNo = GradeCtrlNo(cm, data.Sub, data.Period, data.Course, data.Curr, data.School);
			bool natSch = data.School == 0;
			string noSchCol = natSch ? "subject" : "sch_subject";
			// This expression is what the lookup compares. For other schools ?noSchSub is matched
			// against subj_no and seq joined as text, so subj_no 12 with seq 3 matches 123.
			string noSchSQL = natSch ? "g.subject" : "CONCAT(g.subj_no, g.seq)";

			MySqlParameter p4 = TConnection.Parameter("?ctrlNo", MySqlDbType.UInt32, gcNo);
			MySqlParameter p5 = TConnection.Parameter("?class", MySqlDbType.UInt32, data.ClassId);
			MySqlParameter p6 = TConnection.Parameter("?noSchSub", MySqlDbType.UInt24, data.Subject);
			MySqlParameter p7 = TConnection.Parameter("?grade", MySqlDbType.UInt16, data.Grade);
			MySqlParameter p8 = TConnection.Parameter("?preG", MySqlDbType.UInt16, data.PreGrade);
			MySqlParameter p9 = TConnection.Parameter("?remark", MySqlDbType.UInt16, data.Remark);
			MySqlParameter p10 = TConnection.Parameter("?preRem", MySqlDbType.UInt16, data.PreRem);
			MySqlParameter p11 = TConnection.Parameter("?fPer", MySqlDbType.UInt16, data.FPercent);
			MySqlParameter p12 = TConnection.Parameter("?fGrade", MySqlDbType.UInt16, data.FGrade);
			MySqlParameter p13 = TConnection.Parameter("?fRem", MySqlDbType.UInt16, data.FRemark);
			MySqlParameter p14 = TConnection.Parameter("?date", MySqlDbType.UInt32, date);

			object o = TConnection.NewScalar(cm, string.Format("SELECT id FROM grd_detail_t g WHERE ctrl_no = ?ctrlNo AND {1} = ?noSchSub;", noSchCol, noSchSQL), p4, p6);
			gDetId = o == null ? 0 : (uint)o;

			// Parameter set for the insert. ?subject carries Inst for school 0 and SubjCode
			// otherwise, and fills the inst column.
			var p = new MySqlParameter[] { p4, p6, p5,
				TConnection.Parameter("?subject", MySqlDbType.UInt32, natSch ? data.Inst : data.SubjCode),
				p7, p8, p9, p10, p11, p12, p13,
				TConnection.Parameter("?units", MySqlDbType.UInt16, data.Units),
				TConnection.Parameter("?grSys", MySqlDbType.UByte, data.GrSys),
				p14 };

			// Term entries use numbered columns: TermNo 2 gives grade2 and remark2, while 0 keeps
			// the plain names.
			string grade = data.TermNo == 0 ? "grade" : "grade" + data.TermNo.ToString();
			string remark = data.TermNo == 0 ? "remark" : "remark" + data.TermNo.ToString();
			if (gDetId == 0)
			{
				string cgField = string.Empty;
				string cgValue = string.Empty;
				// For school 0, copies CGrades into cg columns from index max(TermNo-1, 1) up. cg1
				// is never written; with TermNo 3 and four entries, cg3 and cg4 get CGrades[2] and
				// CGrades[3]. The values are put into the SQL text with ToString, not as
				// parameters.
				if (natSch) {
					for (int i = Math.Max(data.TermNo - 1, 1); i < data.CGrades.Length; i++) {
						cgField += ", cg" + (i + 1).ToString();
						cgValue += ", " + data.CGrades[i].ToString();
					}
				}
				
				long s;
				int r;
				// The grade goes to orgin_grade for school 0 and to grade otherwise, and the pre_
				// and f_ columns follow the same choice. The remark column is orgin_remark for
				// TermNo 0 and remark otherwise.
				TConnection.NewNonQuery(cm, string.Format("INSERT INTO grd_detail_t (ctrl_no, {0}, inst, {1}, pre_{1}, {5}, pre_remark, f_percent, f_{1}, f_remark, units, gr_sys, class, date{7}{9}) VALUES (?ctrlNo, ?noSchSub, ?subject, ?grade, ?preG, ?remark, ?preRem, ?fPer, ?fGrade, ?fRem, ?units, ?grSys, ?class, ?date{8}{10});",
					noSchCol, natSch ? "orgin_grade" : "grade" , natSch ? "f_orgin_grade" : "f_grade", grade, remark, data.TermNo == 0 ? "orgin_remark" : "remark", data.TermNo == 0 ? "grade2" : "pre_grade2",
					saveUnits ? ", avg_units1, avg_units2" : string.Empty, saveUnits ? ", v_units1, v_units2" : string.Empty, cgField, cgValue),
					out s, out r, p);
				gDetId = (uint)s;
			}
			else
			{
				// Uses the same cg index range as the insert, but written as column assignments.
				string cgValue = string.Empty;
				if (natSch) {
					for (int i = Math.Max(data.TermNo - 1, 1); i < data.CGrades.Length; i++) {
						cgValue += ", cg" + (i + 1).ToString() + " = " + data.CGrades[i].ToString();
					}
				}

				TConnection.NewNonQuery(cm, string.Format("UPDATE grd_detail_t SET inst = ?subject, {1}, pre_{1}, {3}, pre_remark, f_percent, f_{1}, f_remark, date, v_units1, v_units2, class = ?class, credits = ?units {4} WHERE id = ?detId;",
					noSchCol, grade, remark, data.TermNo == 0 ? "orgin_remark" : "remark", cgValue),
					p7, p9, p10, p11, p12, p13, p14, p5, TConnection.Parameter("?detId", MySqlDbType.UInt32, gDetId));
			}

			// GradeTo reads "parent,child,child..."; an empty string means there is no parent row
			// to maintain.
			if (data.GradeTo.Length == 0)
			{
				pDetId = 0;
				return;
			}
			// With no known parent row id, InsertAverageGradeTo finds or creates one; otherwise
			// the given row is recomputed.
			if (data.PDetId == 0)
			{
				pDetId = InsertAverageGradeTo(cm, gcNo, data.TermNo, data.GradeTo, data.PClassId, data.Inst, data.PUnits);
				return;
			}

			pDetId = data.PDetId;
			UpdateAverageGradeTo(cm, data.GradeTo, data.TermNo, data.PDetId);
		}

		/// <summary>
		/// Updates an existing detail row by DetId without resolving a control row. TermNo 0 writes
		/// orgin_grade, pre_grade, remark and f_grade. TermNo 2 writes grade, pre_grade2, remark2
		/// and f_grade2, so a term save puts ?grade into the plain grade column.
		/// </summary>
		public static void UpdateGrade(MySqlCommand cm, GradeController.RequestUpdateGrade data, int date)
		{
			MySqlParameter[] p = new MySqlParameter[] {
				TConnection.Parameter("?detId", MySqlDbType.UInt32, data.DetId),
				TConnection.Parameter("?subject", MySqlDbType.UInt16, data.Subject),
				TConnection.Parameter("?grade", MySqlDbType.UInt16, data.Grade),
				TConnection.Parameter("?preG", MySqlDbType.UInt16, data.PreGrade),
				TConnection.Parameter("?remark", MySqlDbType.UByte, data.Remark),
				TConnection.Parameter("?preRem", MySqlDbType.UByte, data.PreRem),
				TConnection.Parameter("?fPer", MySqlDbType.UInt16, data.FPercent),
				TConnection.Parameter("?fGrade", MySqlDbType.UInt16, data.FGrade),
				TConnection.Parameter("?fRem", MySqlDbType.UInt16, data.FRemark),
				TConnection.Parameter("?units", MySqlDbType.UInt16, data.Units),
				TConnection.Parameter("?date", MySqlDbType.UInt32, date)
			};
			// ?subject goes to inst for school 0 and to subject otherwise.
			string noSchCol = data.School == 0 ? "inst" : "subject";
			bool normal = data.TermNo == 0;
			string grade = normal ? "grade" : "grade" + data.TermNo.ToString();
			string remark = normal ? "remark" : "remark" + data.TermNo.ToString();
			string cgValue = string.Empty;
			// CGrades may be null here, and then the cg columns are left as they are.
			if (data.School == 0 && data.CGrades != null) {
				for (int i = Math.Max(data.TermNo - 1, 1); i < data.CGrades.Length; i++) {
					cgValue += ", cg" + (i + 1).ToString() + " = " + data.CGrades[i].ToString();
				}
			}
			// Units of 0 leaves the stored credits unchanged.
			if (data.Units != 0)
				cgValue += ", credits = ?units";
			
			TConnection.NewNonQuery(cm, string.Format("UPDATE grd_detail_t SET {0} = ?subject, {3} = ?grade, pre_{1} = ?preG, {2} = ?remark, pre_remark = ?preRem, f_percent = ?fPer, f_{1} = ?fGrade, f_remark = ?fRem, date = ?date{4} WHERE id = ?detId;",
				noSchCol, grade, remark, normal ? "orgin_grade" : "grade", cgValue), p);

			// No control number is passed, so UpdateAverageGradeTo reads it from the PDetId row.
			if (data.GradeTo != null && data.GradeTo.Length != 0)
				UpdateAverageGradeTo(cm, data.GradeTo, data.TermNo, data.PDetId);
		}

		/// <summary>
		/// Stores one term grade for school 0. It resolves the control row with school 0 and looks
		/// up the detail by subject. A new row is inserted with only that term column set; an
		/// existing row gets its term column and date updated. Parent handling then matches
		/// InsertGrade.
		/// </summary>
		public static void InsertTermGrade(MySqlCommand cm, GradeController.RequestInsertScore data, int date,
			out uint gDetId, out uint pDetId)
		{
			uint gcNo = GradeCtrlNo(cm, data.Sub, data.Period, data.Course, data.Curr, 0);
			MySqlParameter p1 = TConnection.Parameter("?ctrlNo", MySqlDbType.UInt32, gcNo);
			MySqlParameter p2 = TConnection.Parameter("?subject", MySqlDbType.UInt16, data.Subject);
			
			object o = TConnection.NewScalar(cm, "SELECT id FROM grd_detail_t WHERE ctrl_no = ?ctrlNo AND subject = ?subject;", p1, p2);
			gDetId = o == null ? 0 : (uint)o;
			if (gDetId == 0)
			{
				long s;
				int r;
				// The column name comes from TermNo, so TermNo 3 inserts into grade3; no other
				// grade column is set here.
				TConnection.NewNonQuery(cm, string.Format("INSERT INTO grd_detail_t (ctrl_no, class, subject, inst, grade{0}, units, gr_sys, date) VALUES (?ctrlNo, ?class, ?subject, ?inst, ?grade, ?units, ?grSys, ?date);", data.TermNo),
					out s, out r, p1, TConnection.Parameter("?class", MySqlDbType.UInt32, data.ClassId),
					p2,
					TConnection.Parameter("?inst", MySqlDbType.UInt16, data.Inst), TConnection.Parameter("?grade", MySqlDbType.UInt16, data.Grade),
					TConnection.Parameter("?units", MySqlDbType.UInt16, data.Units),
					TConnection.Parameter("?grSys", MySqlDbType.UByte, data.GrSys),
					TConnection.Parameter("?date", MySqlDbType.Int32, date));
				gDetId = (uint)s;
			}
			else
				UpdateTermGrade(cm, gDetId, data.Grade, data.TermNo, date);

			if (data.GradeTo.Length == 0)
			{
				pDetId = 0;
				return;
			}
			if (data.PDetId == 0)
			{
				pDetId = InsertAverageGradeTo(cm, gcNo, data.TermNo, data.GradeTo, data.PClassId, data.Inst, data.PUnits);
				return;
			}
			pDetId = data.PDetId;
			UpdateAverageGradeTo(cm, data.GradeTo, data.TermNo, data.PDetId);
		}

		/// <summary>
		/// Writes grade into the column for termNo, such as grade2, stamps date, and returns the
		/// date it was given.
		/// </summary>
		public static int UpdateTermGrade(MySqlCommand cm, uint detId, ushort grade, byte termNo, int date)
		{
			TConnection.NewNonQuery(cm, string.Format("UPDATE grd_detail_t SET grade{0} = ?grade, date = ?date WHERE id = ?detId;", termNo),
				TConnection.Parameter("?grade", MySqlDbType.UInt16, grade),
				TConnection.Parameter("?date", MySqlDbType.Int32, date),
				TConnection.Parameter("?detId", MySqlDbType.UInt32, detId));
			return date;
		}

		/// <summary>
		/// Writes all four term grades with final and pre grade, remarks, units, grading system and
		/// user id into one row. School 0 uses grd_detail_t matched on subject; other schools use
		/// grd_detail_v matched on sch_subject.
		/// </summary>
		public static void SaveTermGrades(MySqlCommand cm, uint sub, ushort period, ushort course, ushort curr, uint school, uint subject, uint subjCode, ushort grade1, ushort grade2, ushort grade3, ushort grade4,
			ushort grade, ushort preGrade, byte remark, byte preRem, ushort units, byte grSys, int date, ushort userId)
		{
			uint gcNo = GradeCtrlNo(cm, sub, period, course, curr, school);
			
			bool natSch = school == 0;
			string noSchTable = natSch ? "grd_detail_t" : "grd_detail_v";
			string noSchCol = natSch ? "subject" : "sch_subject";

			MySqlParameter p1 = TConnection.Parameter("?ctrlNo", MySqlDbType.UInt32, gcNo);
			MySqlParameter p2 = TConnection.Parameter("?subject", MySqlDbType.UInt24, subjCode);
			MySqlParameter p3 = TConnection.Parameter("?noSchSub", MySqlDbType.UInt24, subject);
			MySqlParameter p4 = TConnection.Parameter("?grade1", MySqlDbType.UInt16, grade1);
			MySqlParameter p5 = TConnection.Parameter("?grade2", MySqlDbType.UInt16, grade2);
			MySqlParameter p6 = TConnection.Parameter("?grade3", MySqlDbType.UInt16, grade3);
			MySqlParameter p7 = TConnection.Parameter("?grade4", MySqlDbType.UInt16, grade4);
			MySqlParameter p8 = TConnection.Parameter("?grade", MySqlDbType.UInt16, grade);
			MySqlParameter p9 = TConnection.Parameter("?preGrade", MySqlDbType.UInt16, preGrade);
			MySqlParameter p10 = TConnection.Parameter("?remark", MySqlDbType.UByte, remark);
			MySqlParameter p11 = TConnection.Parameter("?preRem", MySqlDbType.UByte, preRem);
			MySqlParameter p12 = TConnection.Parameter("?units", MySqlDbType.UInt16, units);
			MySqlParameter p13 = TConnection.Parameter("?grSys", MySqlDbType.UByte, grSys);
			MySqlParameter p14 = TConnection.Parameter("?date", MySqlDbType.UInt32, date);
			MySqlParameter p15 = TConnection.Parameter("?userId", MySqlDbType.UInt16, userId);

			object o = TConnection.NewScalar(cm, string.Format("SELECT id FROM {0} WHERE ctrl_no = ?ctrlNo AND {1} = ?noSchSub;", noSchTable, noSchCol), p1, p3);
			uint gDetId = o == null ? 0 : (uint)o;

			// Inserts when no row matched; otherwise every listed field is overwritten, and for
			// other schools ?subject is also written to sch_code. On insert, ?noSchSub fills
			// subject for school 0 and subj_no otherwise.
			if (gDetId == 0)
			{
				TConnection.NewNonQuery(cm, string.Format("INSERT INTO {0} (ctrl_no, {1}, inst, grade1, grade2, grade3, grade4, grade, pre_grade, remark, pre_remark, units, gr_sys, date, user_id) VALUES (?ctrlNo, ?noSchSub, ?subject, ?grade1, ?grade2, ?grade3, ?grade4, ?grade, ?preGrade, ?remark, ?preRem, ?units, ?grSys, ?date, ?userId);",
					noSchTable, natSch ? "subject" : "subj_no", natSch ? "class, orgin_grade" : "sch_code, subj_name"),
					p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13, p14, p15);
			}
			else
				TConnection.NewNonQuery(cm, string.Format("UPDATE {0} SET inst = ?subject, grade1 = ?grade1, grade2 = ?grade2, grade3 = ?grade3, grade4 = ?grade4, grade = ?grade, pre_grade = ?preGrade, remark = ?remark, pre_remark = ?preRem, units = ?units, gr_sys = ?grSys, date = ?date, user_id = ?userId{1} WHERE id = ?detId;",
				noSchTable, natSch ? string.Empty : ", sch_code = ?subject"), p2, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13, p14, p15,
				TConnection.Parameter("?detId", MySqlDbType.UInt32, gDetId));
		}

		/// <summary>
		/// parentSubjects is "parent,child1,child2,...". An existing parent row under controlNo is
		/// recomputed by UpdateAverageGradeTo and its id returned. Otherwise a new row is inserted
		/// with the computed grade and remark, and its insert id is returned. A string without a
		/// comma makes Substring throw ArgumentOutOfRangeException.
		/// </summary>
		public static uint InsertAverageGradeTo(MySqlCommand cm, uint controlNo, byte termNo, string parentSubjects, uint pClassId, ushort inst,
			ushort pUnits)
		{
			int i = parentSubjects.IndexOf(',');
			ushort pSubject = ushort.Parse(parentSubjects.Substring(0, i));
			// The child ids pass through ToIdList, so only parsed integers reach the IN list that
			// is built into the SQL.
			string cSubjects = ToIdList(parentSubjects.Substring(i + 1));
			MySqlParameter p1 = TConnection.Parameter("?controlNo", MySqlDbType.UInt32, controlNo);
			MySqlParameter p2 = TConnection.Parameter("?pSubject", MySqlDbType.UInt16, pSubject);
			MySqlParameter p3 = TConnection.Parameter("?classId", MySqlDbType.UInt32, pClassId);
			MySqlParameter p4 = TConnection.Parameter("?inst", MySqlDbType.UInt16, inst);
			MySqlParameter p5 = TConnection.Parameter("?grade", MySqlDbType.UInt16, 0);
			MySqlParameter p6 = TConnection.Parameter("?remark", MySqlDbType.UByte, 0);
			MySqlParameter p7 = TConnection.Parameter("?units", MySqlDbType.UInt16, pUnits);
			MySqlParameter p8 = TConnection.Parameter("?grSys", MySqlDbType.UByte, (byte)1);
			// Convert.ToUInt32 turns a null scalar into 0, which means no parent row exists yet.
			uint pDetId = Convert.ToUInt32(TConnection.NewScalar(cm, "SELECT id FROM grd_detail_t WHERE ctrl_no = ?controlNo AND subject = ?pSubject;", p1, p2));
			if (pDetId != 0)
			{
				UpdateAverageGradeTo(cm, parentSubjects, termNo, pDetId, controlNo);
				return pDetId;
			}

			if (termNo == 0)
			{
				// Sums units times grade over children whose remark is not 1 and whose grade is
				// positive. It then rounds to whole hundreds with halves away from zero: 12345
				// gives 12300 and 12350 gives 12400.
				ushort g = (ushort)(Math.Round(Convert.ToDouble(TConnection.NewScalar(cm, "SELECT SUM(units * grade) FROM grd_detail_t WHERE ctrl_no = ?controlNo AND subject IN (" + cSubjects + ") AND remark <> 1 AND grade > 0;", p1)) / 100,
					MidpointRounding.AwayFromZero) * 100);
				((DbParameter)p5).Value = g;
				((DbParameter)p6).Value = (byte)(g >= 7500 ? 1 : 2);
				long s;
				int r;
				TConnection.NewNonQuery(cm, "INSERT INTO grd_detail_t (ctrl_no, class, inst, subject, grade, units, remark, gr_sys) VALUES (?controlNo, ?classId, ?inst, ?pSubject, ?grade, ?units, ?remark, ?grSys);",
					out s, out r, p1, p3, p4, p2, p5, p7, p6, p8);
				return (uint)s;
			}
			else
			{
				// For a term, the eval sum fills the gradeN column and the final sum fills grade;
				// the remark follows the final sum.
				ushort p, t;
				ReadAverageGrades(cm, p1, termNo, cSubjects, out p, out t);
				((DbParameter)p5).Value = t;
				((DbParameter)p6).Value = (byte)(t >= 7500 ? 1 : 2);
				long s;
				int r;
				TConnection.NewNonQuery(cm, "INSERT INTO grd_detail_t (ctrl_no, class, inst, subject, grade" + termNo.ToString() + ", grade, units, remark, gr_sys) VALUES (?controlNo, ?classId, ?inst, ?pSubject, ?pGrade, ?grade, ?units, ?remark, ?grSys);",
					out s, out r, p1, p3, p4, p2, TConnection.Parameter("?pGrade", MySqlDbType.UInt16, p), p5, p7, p6, p8);
				return (uint)s;
			}
		}

		/// <summary>
		/// Recomputes parent row pDetId from its children with the same sums, rounding and remark
		/// rule as InsertAverageGradeTo. Only the ids after the first comma are used. A controlNo
		/// of 0 means it is read from the row itself.
		/// </summary>
		public static void UpdateAverageGradeTo(MySqlCommand cm, string parentSubjects, byte termNo, uint pDetId, uint controlNo = 0)
		{
			int i = parentSubjects.IndexOf(',');
			string cSubjects = ToIdList(parentSubjects.Substring(i + 1));
			var p1 = TConnection.Parameter("?detId", MySqlDbType.UInt32, pDetId);
			if (controlNo == 0)
				controlNo = Convert.ToUInt32(TConnection.NewScalar(cm, "SELECT ctrl_no FROM grd_detail_t WHERE id = ?detId;", p1));
			var p3 = TConnection.Parameter("?controlNo", MySqlDbType.UInt32, controlNo);
			MySqlParameter p4 = TConnection.Parameter("?grade", MySqlDbType.UInt16, 0);
			MySqlParameter p5 = TConnection.Parameter("?remark", MySqlDbType.UByte, 0);
			if (termNo == 0)
			{
				ushort g = (ushort)(Math.Round(TConvert.ToDouble(TConnection.NewScalar(cm, "SELECT SUM(units * grade) FROM grd_detail_t WHERE ctrl_no = ?controlNo AND subject IN (" + cSubjects + ") AND remark <> 1 AND grade > 0;",
					p3)) / 100, MidpointRounding.AwayFromZero) * 100);
				((DbParameter)p4).Value = g;
				((DbParameter)p5).Value = (byte)(g >= 7500 ? 1 : 2);
				TConnection.NewNonQuery(cm, "UPDATE grd_detail_t SET grade = ?grade, remark = ?remark WHERE id = ?detId;", p1, p4, p5);
			}
			else
			{
				ushort p, t;
				// p3 is named ?controlNo, which is the name the ReadAverageGrades query expects.
				ReadAverageGrades(cm, p3, termNo, cSubjects, out p, out t);		
				((DbParameter)p4).Value = t;
				((DbParameter)p5).Value = (byte)(t >= 7500 ? 1 : 2);
				// The term column gets the eval sum through ?preGrade, and grade gets the final
				// sum.
				TConnection.NewNonQuery(cm, "UPDATE grd_detail_t SET grade" + termNo.ToString() + " = ?preGrade, grade = ?grade, remark = ?remark WHERE id = ?detId;",
					p1, TConnection.Parameter("?preGrade", MySqlDbType.UInt16, p), p4, p5);
			}
		}

		/// <summary>
		/// Trims each comma-separated id, parses it as long and joins them again, so " 7, 012"
		/// gives "7,12". An empty or non-numeric entry throws FormatException.
		/// </summary>
		private static string ToIdList(string ids)
		{
			return string.Join(",", ids.Split(',').Select(x => long.Parse(x.Trim()).ToString()));
		}

		/// <summary>
		/// Returns two units-weighted child sums rounded to hundreds. eval uses the gradeN column,
		/// falling back to orgin_grade where it is null; final uses grade. Unlike the term-0
		/// average, only remark 1 rows are left out, not zero grades. p1 must be named ?controlNo.
		/// Both are 0 when no row is read.
		/// </summary>
		private static void ReadAverageGrades(MySqlCommand cm, MySqlParameter p1, byte termNo, string cSubjects, out ushort eval, out ushort final)
		{
			using (MySqlDataReader r = TConnection.NewReader(cm, "SELECT SUM(IFNULL(grade" + termNo.ToString() + ", orgin_grade) * units), SUM(grade * units) FROM grd_detail_t WHERE ctrl_no = ?controlNo AND subject IN (" + cSubjects + ") AND remark <> 1;",
					p1))
			{
				if (r.Read())
				{
					eval = (ushort)(Math.Round(TConvert.ToDouble(r[0]) / 100, MidpointRounding.AwayFromZero) * 100);
					final = (ushort)(Math.Round(TConvert.ToDouble(r[1]) / 100, MidpointRounding.AwayFromZero) * 100);
				}
				else
				{
					eval = 0;
					final = 0;
				}
			}
		}

		/// <summary>
		/// Stores a score in grd_detail_v for control number gropt and school subject sub. A
		/// missing row is inserted with subj_no and seq set to 99 and gr_sys 0; an existing row has
		/// only its score updated.
		/// </summary>
		public static void SaveScore(MySqlCommand cm, uint gropt, uint sub, byte score)
		{
			MySqlParameter p = TConnection.Parameter("?score", MySqlDbType.UByte, score);
			MySqlParameter[] p1 = new MySqlParameter[] { TConnection.Parameter("?ctrlNo", MySqlDbType.UInt32, gropt), TConnection.Parameter("?noSchSub", MySqlDbType.UInt32, sub), p };
			object o = TConnection.NewScalar(cm, "SELECT id FROM grd_detail_v WHERE ctrl_no = ?ctrlNo AND sch_subject = ?noSchSub;", p1);
			if (o == null)
				TConnection.NewNonQuery(cm, "INSERT INTO grd_detail_v (ctrl_no, sch_subject, subj_no, seq, score, gr_sys) VALUES (?ctrlNo, ?noSchSub, 99, 99, ?score, 0);",
					p1);
			else
				TConnection.NewNonQuery(cm, "UPDATE grd_detail_v SET score = ?score WHERE id = ?detId;", p,
					TConnection.Parameter("?detId", MySqlDbType.UInt32, (uint)o));
		}
	}
}
