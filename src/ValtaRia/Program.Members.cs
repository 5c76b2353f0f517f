using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using MySqlConnector;
using TWebApi;
using ValtaRia.Controllers;

namespace ValtaRia {
	public partial class Program {
		// start-up settings, assigned by Global.asax.cs and LoadSetup
		static byte ReservedCode;
		static string ReservedNote = string.Empty, ReservedLabel = string.Empty, ReservedTag = string.Empty, ReservedPrefix = string.Empty;
		public static bool DpEnable;
		public static string DpMerchantId = string.Empty, DpPassword = string.Empty, DpSubDomain = string.Empty, DpBaseUrl = string.Empty;
		public static ushort DpFeeComp, DpFeeDstc;
		public static string PosDb = string.Empty, SmsSenderUrl = string.Empty, EmsUrl = string.Empty;
		// the SMS and EMS calls post through the one HttpClient the program holds
		static readonly System.Net.Http.HttpClient client = THttpClient.Instance;
		public static double PromoteYearPercent;
		public static byte LicLms;
		public static bool ZeroFailedUnits, DecimalUnits;
		public static byte AssRoundTenth;
		public static string[][] GradeCodes;
		public static string PassedGradeRemarks;
		/// <summary>
		/// Indexed by (int)GradeRemark. A true slot marks a remark counted as passed, and every
		/// remark not listed stays false.
		/// </summary>
		public static readonly bool[] GradeRemarkPassed = RemarkSet(GradeRemark.Passed, GradeRemark.Satisfactory, GradeRemark.Substituted,
			GradeRemark.Transferred, GradeRemark.Exempted, GradeRemark.Credited, GradeRemark.Excellent, GradeRemark.HighlySatisfactory,
			GradeRemark.Fair, GradeRemark.VeryGood, GradeRemark.Good, GradeRemark.Competent, GradeRemark.Consistent);
		// the user levels of the non-admin user types are the rows numbered by their UserType
		const uint UserLevelStudentId = (uint)UserType.Student, UserLevelInstId = (uint)UserType.Instructor;
		/// <summary>
		/// Enum.GetNames sorts by value, so AbsentTypes[i] names value i only while the members run
		/// 0, 1, 2 and so on without gaps.
		/// </summary>
		static readonly string[] AbsentTypes = Enum.GetNames(typeof(AbsentType));
		/// <summary>
		/// Each name N becomes "(N) " in the same value order, so prefix i belongs to
		/// EnrollCancelType value i under the same condition.
		/// </summary>
		public static readonly string[] CancelTypePrefix = Array.ConvertAll(Enum.GetNames(typeof(EnrollCancelType)), n => "(" + n + ") ");
		static bool bar;

		/// <summary>
		/// The array length is GradeRemark.EnumCount, so every remark below it has a slot. A listed
		/// value at or above EnumCount throws IndexOutOfRangeException, and a duplicate only sets
		/// the same slot twice.
		/// </summary>
		static bool[] RemarkSet(params GradeRemark[] remarks) {
			var set = new bool[(int)GradeRemark.EnumCount];
			foreach (GradeRemark r in remarks) set[(int)r] = true;
			return set;
		}

		// the jobs run after a table save (TableController), by the index the client sends
		public static readonly Func<TConnection, RequestParam[], SqlTranType, uint, int>[] ExecBefore =
			new Func<TConnection, RequestParam[], SqlTranType, uint, int>[0];
		/// <summary>
		/// A handler's position is the index the client sends. New handlers go at the end, because
		/// inserting or removing one shifts every later index.
		/// </summary>
		public static readonly Action<TConnection, RequestParam[], short, SqlTranType, uint>[] ExecAfter = {
			ActionHandlers.Instance.SaveAssessmentRows, ActionHandlers.Instance.UpdateEnrollmentStatus, ActionHandlers.Instance.ComputeStudentAssessment,
			ActionHandlers.Instance.ApplyPairRecord, ActionHandlers.Instance.UpdateTestAnswerSummary, ActionHandlers.Instance.GenerateSectionRows,
			ActionHandlers.Instance.RecalculateYearTerms, ActionHandlers.Instance.DeleteSubjectStudentCache, ActionHandlers.Instance.NoOpHandlerOne,
			ActionHandlers.Instance.DeleteUploadedFile, ActionHandlers.Instance.NoOpHandlerTwo, ActionHandlers.Instance.NoOpHandlerThree,
			ActionHandlers.Instance.NoOpHandlerFour, ActionHandlers.Instance.SendAbsentSms, ActionHandlers.Instance.RefreshSmsGates,
			ActionHandlers.Instance.SaveAssessmentScores, ActionHandlers.Instance.SaveSubjectDetails, ActionHandlers.Instance.SaveTestDetailRecord,
			ActionHandlers.Instance.UpdateMeetScheduleSelection, ActionHandlers.Instance.NoOpHandlerFive, ActionHandlers.Instance.UpdateDiscountCount,
			ActionHandlers.Instance.InvalidateDiscountCache, ActionHandlers.Instance.InvalidateAdmissionRequest, ActionHandlers.Instance.NoOpHandlerSix,
			ActionHandlers.Instance.ApplySubjectStudentChanges, ActionHandlers.Instance.SyncSubCache, ActionHandlers.Instance.ClearTestItemCache,
			ActionHandlers.Instance.ClearEnlistSchedule, ActionHandlers.Instance.ClearEnrollSchedule, ActionHandlers.Instance.ClearLearnSchedule,
			ActionHandlers.Instance.ClearBillSchedule, ActionHandlers.Instance.ClearInstEvalSchedule, ActionHandlers.Instance.SaveClassChanges,
			ActionHandlers.Instance.ClearSubjectParentCache, ActionHandlers.Instance.DeleteMeetSchedule, ActionHandlers.Instance.ClearShowGrades,
			ActionHandlers.Instance.ClearExamDetail, ActionHandlers.Instance.ClearMasteryLevel, ActionHandlers.Instance.UpdateSetupFlag,
			ActionHandlers.Instance.ClearRubricCriteria, ActionHandlers.Instance.ClearRubricLevels, ActionHandlers.Instance.ClearEntExamSchedule,
			ActionHandlers.Instance.ClearGradeConversion, ActionHandlers.Instance.ClearAdmissionRequirements, ActionHandlers.Instance.ClearBankExpPay,
			ActionHandlers.Instance.AuthorizeGradeInput, ActionHandlers.Instance.ClearAssignmentCache, ActionHandlers.Instance.ClearNotifySchedule,
			ActionHandlers.Instance.ClearClassCaches, ActionHandlers.Instance.DeleteUploadedFile2 };
		/// <summary>
		/// Indexed the same way as ExecAfter, so the order of these upload handlers is fixed.
		/// </summary>
		public static readonly Func<TConnection, string, NameValueCollection, string>[] ExecAfterUpload = {
			ActionHandlers.Instance.UploadFileGetId, ActionHandlers.Instance.UploadImageWithSize, ActionHandlers.Instance.GetUploadHeaders,
			ActionHandlers.Instance.UploadBauFile, ActionHandlers.Instance.UploadEnrollmentFile, ActionHandlers.Instance.UploadBawFile,
			ActionHandlers.Instance.UploadBayFile, ActionHandlers.Instance.UploadBbbFile, ActionHandlers.Instance.UploadBbcFile,
			ActionHandlers.Instance.UploadBbdFile, ActionHandlers.Instance.UploadBavFile, ActionHandlers.Instance.UploadBazFile,
			ActionHandlers.Instance.UploadEPayPic, ActionHandlers.Instance.UploadBaxFile, ActionHandlers.Instance.UploadSubPhoto,
			ActionHandlers.Instance.UploadBbaFile };
		/// <summary>
		/// Slot 0 is null, so the only handler sits at index 1.
		/// </summary>
		public static readonly Action<TConnection, uint, uint>[] MergeUnique = { null, ActionHandlers.Instance.RefreshStudentAssessments };
		/// <summary>
		/// Also picked by index, so entries keep their positions.
		/// </summary>
		public static readonly Func<string[], string>[] SqlQuery = {
			ActionHandlers.Instance.GetDatabaseStatus, ActionHandlers.Instance.GetPrefixedArgMessage, ActionHandlers.Instance.GetStatusMessage1,
			ActionHandlers.Instance.GetStatusMessage2, ActionHandlers.Instance.GetStatusMessage3, ActionHandlers.Instance.GetStatusMessage4,
			ActionHandlers.Instance.GetStatusMessage5, ActionHandlers.Instance.GetStatusMessage6, ActionHandlers.Instance.GetStatusMessage7,
			ActionHandlers.Instance.GetStatusMessage8, ActionHandlers.Instance.GetStatusMessage9, ActionHandlers.Instance.GetStatusMessage10,
			ActionHandlers.Instance.GetStatusMessage11, ActionHandlers.Instance.GetStatusMessage12 };

		private sealed partial class ActionHandlers {
			/// <summary>
			/// The handler arrays above bind their delegates to this one instance when Program's
			/// static fields initialize.
			/// </summary>
			internal static readonly ActionHandlers Instance = new ActionHandlers();
			internal static Func<string, object> ToCentsTextConverter, ToByteConverter, ToDateIntConverter, ToDecimalConverter, ToUIntConverter,
				ToDateTextConverter, ToDecimalTextConverter, ToUIntTextConverter, ToByteTextConverter, ToCentsTextConverterAlt;
			internal object ToCentsUInt16(string text) => ParseRate(text);
			internal object ToCentsUInt16Alt(string text) => ParseRate(text);
			internal object ToCentsUInt16Second(string text) => ParseRate(text);
			internal object ToByteText(string text) => TConvert.ToByte(text);
			internal object ToCustomText(string text) => TConvert.ToUShort(text);
			internal object ToUIntText(string text) => TConvert.ToUInt(text);
			internal object ToDateIntText(string text) => TConvert.ToDateInt(text);
			internal object ToDateIntTextAlt(string text) => TConvert.ToDateInt(text);
			internal object ToDecimalText(string text) => TConvert.ToDecimal(text);
			internal object ToDecimalTextAlt(string text) => TConvert.ToDecimal(text);
		}

		// grade helpers
		public static ConcurrentDictionary<ushort, List<ushort>> GetEquiv(TConnection conn) => conn.ExecFunc(GetEquiv);

		/// <summary>
		/// Builds one list per subject, appended in the order rows are read. A subject with no rows
		/// has no key, and an empty table yields an empty dictionary.
		/// </summary>
		public static ConcurrentDictionary<ushort, List<ushort>> GetEquiv(MySqlCommand cm) {
			var equiv = new ConcurrentDictionary<ushort, List<ushort>>();
			using (MySqlDataReader dr = TConnection.NewReader(cm, "SELECT `Subject`, `Equiv` FROM `SUBJ_EQUIV`"))
				while (dr.Read()) equiv.GetOrAdd(dr.GetUInt16(0), s => new List<ushort>()).Add(dr.GetUInt16(1));
			return equiv;
		}

		public static List<ushort> GetSchools(TConnection conn, MySqlParameter sub, MySqlParameter level) {
			var schools = new List<ushort>();
			// DISTINCT returns each school once. Table and field names are concatenated from
			// Lookup constants, while the values bind through @sub and @level, so the passed
			// parameters must carry those names.
			using (new PooledReader(conn, out MySqlDataReader dr, "select distinct intern.school from " + Lookup.Table_Enroll + " as intern join " + Lookup.Table_Students +
				" as students on intern.student=students.pk where students." + Lookup.Field_Grade + "=@level and intern.subject=@sub", sub, level))
				while (dr.Read()) schools.Add(dr.GetUInt16(0));
			return schools;
		}

		// exam answers: the lookups and writes of ExamDetailSaver and AnswerSaver (Program.GradeImports.cs)
		public static uint SaveObsVal(TConnection conn, ExamController.RequestSaveObsVal data) {
			// All request values are copied into the saver before the lock, so the locked callback
			// needs nothing beyond the saver itself.
			var saver = new ExamDetailSaver { Request = data, Connection = conn,
				ExamIdParam = TConnection.Parameter("enrollNo", MySqlDbType.UInt32, data.EnrollNo), ValueParam = TConnection.Parameter("termNo", MySqlDbType.UByte, data.TermNo),
				QuestionParam = TConnection.Parameter("question", MySqlDbType.UInt16, data.Question), ObservationParam = TConnection.Parameter("answer", MySqlDbType.UByte, data.Answer) };
			return ValtaRia.TUtil.LockInt.UpgradeableReadLock((int)TLockInt.SaveObsVal, saver.SaveObservation);
		}

		public static uint SaveAnswerMultipleChoice(TConnection conn, ExamController.RequestSaveAnswerMultipleChoice data) {
			// ExamAnsId runs first under its own lock entry, so the header row exists and its id
			// is fixed before the answer lock is taken.
			var saver = new AnswerSaver { Request = data, Connection = conn, DetailId = ExamAnsId(conn, data.Class, data.Exam, data.Sub, data.Period) };
			return ValtaRia.TUtil.LockInt.UpgradeableReadLock((int)TLockInt.ExamAnsDet, saver.SaveMultipleChoiceAnswer);
		}

		public static uint SaveAnswerComments(TConnection conn, ExamController.RequestSaveAnswerComments data) {
			var saver = new CommentSaver { Request = data, Connection = conn, DetailId = ExamAnsId(conn, data.Class, data.Exam, data.Sub, data.Period) };
			return ValtaRia.TUtil.LockInt.UpgradeableReadLock((int)TLockInt.ExamAnsCom, saver.SaveComment);
		}

		// the answer header of a student's exam in a class and period, added when missing
		static uint ExamAnsId(TConnection conn, uint cls, ushort exam, uint sub, ushort period) {
			var p = new MySqlParameter[] {
				TConnection.Parameter("class", MySqlDbType.UInt32, cls), TConnection.Parameter("exam", MySqlDbType.UInt16, exam),
				TConnection.Parameter("sub", MySqlDbType.UInt32, sub), TConnection.Parameter("period", MySqlDbType.UInt16, period) };
			// When the select finds the header, it returns without the write lock. Only a missing
			// header takes the write lock for the insert.
			return ValtaRia.TUtil.LockInt.UpgradeableReadLock((int)TLockInt.ExamAnsId, delegate (TLock tlock) {
				object id = conn.ExecScalar("SELECT `Id` FROM `EXAM_ANS` WHERE `Class`=?class AND `Exam`=?exam AND `Sub`=?sub AND `Period`=?period", p);
				// Convert.ToUInt32 accepts whichever numeric type the driver returns for Id.
				if (id != null) return Convert.ToUInt32(id);
				using (tlock.WriteLock()) {
					conn.ExecNonQuery("INSERT INTO `EXAM_ANS` (`Class`, `Exam`, `Sub`, `Period`) VALUES (?class, ?exam, ?sub, ?period)", out long newId, out int rows, p);
					// The insert id arrives as a long and is narrowed to uint.
					return (uint)newId;
				}
			});
		}
	}
}
namespace ValtaRia {
	// the one HttpClient the SMS and EMS requests share
	public static class THttpClient {
		/// <summary>
		/// Created once when the type initializes and never disposed, so it lives as long as the
		/// process.
		/// </summary>
		public static readonly System.Net.Http.HttpClient Instance = new System.Net.Http.HttpClient();
	}

	// the program's own port on this machine (Web.config ProgramPort), assigned by Global.asax.cs
	public static class AppInfo {
		public static string ProgramPort = string.Empty;
	}
}
