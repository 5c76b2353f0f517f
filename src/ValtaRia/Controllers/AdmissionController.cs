using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using System.Net.Http;

using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using Jil;

namespace ValtaRia.Controllers {
	/// <summary>
	/// Admission endpoints. Every action catches all exceptions and returns them as an ErrorResult,
	/// so a failure never escapes as an unhandled HTTP error.
	/// </summary>
	public class AdmissionController : ApiController {
		/// <summary>
		/// One shared connection helper serves every request to this controller.
		/// </summary>
		static readonly TConnection		Con = new TConnection();

		public class RequestResetPassed {
			public uint				UserId;
		}
		
		public class RequestMoveCourse2 {
			public uint[]			IdArr;
			public uint				UserId;
			public byte				UserType;
			public byte				ActForm;
		}
		
		public class RequestAdmCheckName {
			public string			LastName;
			public string			FirstName;
			public string			MiddleName;
			public int				BirthDate;
		}
		
		public class RequestFailEntExamScore {
			public uint				Id;
			public ushort			ExamScore;
			public byte				ExamRemark;
			public ushort			User;
		}
		
		public class RequestEntExamResult {
			public byte				ExamResult;
			public string			Cond;
			public string			OrderBy;
			public int				Start;
			public int				End;
			public byte				Status;
		}
		
		public class RequestEntExam {
			public string			ControlNo;
		}
		
		public class RequestCreateStudAcct {
			public string			LastName;
			public string			FirstName;
			public string			MiddleName;
			public byte				Sex;
			public int				BirthDate;
			public uint				HomeStreet;
			public uint				HomeAddress;
			public byte				Campus;
			public ushort			Course;
			public byte				Level;
			public byte				Dept;
			public string			IdNoFormat;
			public ushort			Period;
			public ushort			Curr;
			public byte				Transferee;
		}
		
		[BasicAuthenticationFilter]
		[HttpPost, Route("resetpassed")]
		public async Task<IHttpActionResult> ResetPassed() {
			try {
				RequestResetPassed		X = await TWebUtil.RequestJson<RequestResetPassed>(Request);
				MySqlParameter			uidp;
				List<(uint, uint)>		l;
				MySqlParameter			svcfp;
				MySqlParameter			id;
				int						c;

				uidp = TConnection.Parameter(Sql.Field_MappedUserId, MySqlDbType.UInt16, X.UserId);
				l = new List<(uint, uint)>();
				// All pairs are read into a list and the reader is closed before the writes below,
				// so reading finishes before any row is changed.
				using (PooledReader r = new PooledReader(Con, out MySqlDataReader sr, Sql.Select_AdmResetPassed, uidp)) {
					while (sr.Read()) {
						uint	sid = sr.GetUInt32(0);
						uint	svcefile = sr.GetUInt32(1);

						l.Add((sid, svcefile));
					}
				}

				svcfp = TConnection.Parameter(Sql.Field_ServiceFile, MySqlDbType.UInt32, 0);
				id = TConnection.Parameter(Sql.Field_Id, MySqlDbType.UInt32, 0);
				
				c = 0;
				using (PooledCommand cm = new PooledCommand(Con, out MySqlCommand mc)) {
					foreach ((uint, uint) pr in l) {
						uint	sid = pr.Item1;
						uint	svcefile = pr.Item2;

						// Both parameters are reused for every pair. svcfp is overwritten inside
						// the id loop below, so it must be reset here on each pass.
						svcfp.Value = sid;
						id.Value = svcefile;
						// Only pairs for which this lookup finds no row are reset. The rest are
						// skipped and not counted.
						if (mc.NewScalar(Sql.Select_AdmSvcEFileId, id) == null) {
							List<uint>		idarr = new List<uint>();

							// The ids are collected and the reader disposed before the deletes
							// run, because the deletes remove the rows this query reads.
							using (MySqlDataReader idr = mc.NewReader(Sql.Select_AdmSvcEFileIdsFromAccnt, id)) {
								while (idr.Read()) {
									idarr.Add(idr.GetUInt32(0));
								}
							}

							mc.NewNonQuery(Sql.Delete_AdmSvcEFileIdsFromAccnt, id);
							mc.NewNonQuery(Sql.Delete_AdmSvcEFileId, svcfp);
							mc.NewNonQuery(Sql.Update_AdmSvcEFileArrId, id);
							foreach (uint i in idarr) {
								svcfp.Value = i;
								// The database name is spliced between the two halves of this
								// statement text. Each collected id is bound through svcfp.
								mc.NewNonQuery(Tmp.Curr.Update_ControlNoKeyId_1 + TApp.Database + Tmp.Curr.Update_ControlNoKeyId_2, svcfp);
							}
							++c;
							// The cached entry for this file is evicted once its rows have
							// changed.
							Lookup.SubCache.Delete(svcefile, true);
						}
					}
				}

				// The result is the number of pairs that were reset, or zero when none matched.
				return TWebUtil.OkJson(c);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		[HttpPost, Route("movecourse2")]
		public async Task<IHttpActionResult> MoveCourse2() {
			try {
				RequestMoveCourse2		X = await TWebUtil.RequestJson<RequestMoveCourse2>(Request);
				MySqlParameter			idp;
				idp = TConnection.Parameter(Sql.Field_Id, MySqlDbType.UInt32, 0);
				using (PooledCommand r = new PooledCommand(Con, out MySqlCommand mc)) {
					// A null IdArr throws and ends in ErrorResult. An empty one updates nothing
					// and still returns OK. Each id gets its own activity entry, written right
					// after its update.
					foreach (uint id in X.IdArr) {
						idp.Value = id;
						mc.NewNonQuery(Sql.Update_AdmSvcEFileRemark, idp);
						TSql.UserAct(mc, X.UserId, X.UserType, X.ActForm, (byte)UserActType.Edit, 0,
										Susc.TransferToDeptCourse + id.ToString());
					}
				}
				
				return Ok<object>(null);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		[HttpPost, Route("admchknm")]
		public async Task<IHttpActionResult> AdmCheckName() {
			try {
				RequestAdmCheckName	X = await TWebUtil.RequestJson<RequestAdmCheckName>(Request);
				object cnt = Con.ExecScalar(Sql.Select_AdmSvcEFileIdByName,
								TConnection.Parameter(Sql.Field_LastName, MySqlDbType.VarChar, X.LastName),
								TConnection.Parameter(Sql.Field_FirstName, MySqlDbType.VarChar, X.FirstName),
								TConnection.Parameter(Sql.Field_MiddleName, MySqlDbType.VarChar, X.MiddleName),
								TConnection.Parameter(Sql.Field_BirthDate, MySqlDbType.Int32, X.BirthDate));
				
				// Answers 1 when any row matches the full name and birth date, and 0 when none
				// does. No count is returned.
				return Ok(JSON.Serialize<int>(cnt == null ? 0 : 1));
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[HttpPost, Route("passentexamscore")]
		public async Task<IHttpActionResult> PassEntExamScore() {
			try {
				RequestPassEntExamScore	X = await TWebUtil.RequestJson<RequestPassEntExamScore>(Request);
				using (PooledCommand p = new PooledCommand(Con, out MySqlCommand s)) {
					uint	sid = Admission.PassExamScore(Con, s, X);
					return Ok(JSON.Serialize<uint>(sid));
				}
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}

		[HttpPost, Route("failentexamscore")]
		public async Task<IHttpActionResult> FailEntExamScore() {
			try {
				RequestFailEntExamScore	X = await TWebUtil.RequestJson<RequestFailEntExamScore>(Request);
				using (PooledCommand p = new PooledCommand(Con, out MySqlCommand s)) {
					Admission.FailEntExamScore(s, X.Id, X.ExamScore, X.ExamRemark, X.User);
				}
				
				return Ok<object>(null);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[HttpPost, Route("passentexamscores")]
		public async Task<IHttpActionResult> PassEntExamScores() {
			try {
				RequestPassEntExamScore[]	A = await TWebUtil.RequestJson<RequestPassEntExamScore[]>(Request);
				using (PooledCommand p = new PooledCommand(Con, out MySqlCommand s)) {
					foreach (RequestPassEntExamScore X in A) {
						// Remarks 1, 2 and 3 take the pass path. Every other value, including 0,
						// is recorded as a fail. Items are applied in order, and an exception
						// stops the loop at that item.
						if (X.ExamRemark == 1 || X.ExamRemark == 2 || X.ExamRemark == 3)
							Admission.PassExamScore(Con, s, X);
						else
							Admission.FailEntExamScore(s, X.Id, X.ExamScore, X.ExamRemark, X.User);
					}
				}
				
				return Ok<object>(null);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[HttpPost, Route("idnoformatcurr")]
		public async Task<IHttpActionResult> IdNoFormatCurr2() {
			try {
				// Keeps the method async although nothing below awaits.
				await Task.CompletedTask;
				// Both queries use the same current date, converted to an int.
				MySqlParameter	datep = TConnection.Parameter(Sql.Field_Date, MySqlDbType.Int32, TConvert.ToInt(DateTime.Now));
				List<CampusLevelFormatPeriodRec>
								l = new List<CampusLevelFormatPeriodRec>();

				using (PooledReader r = new PooledReader(Con, out MySqlDataReader sr, Sql.Select_AdmIdNoFormatPeriodAndCurr, datep)) {
					while (sr.Read()) {
						// TrimEnd with an empty array trims trailing whitespace from the format
						// text.
						l.Add(new CampusLevelFormatPeriodRec {
							Campus = sr.GetByte(0),
							Level = sr.GetByte(1),
							Format = sr.GetString(2).TrimEnd(Array.Empty<char>()),
							Period = sr.GetUInt16(3)
						});
					}
				}

				Dictionary<ushort, ushort>	dicp = new Dictionary<ushort, ushort>();
				
				using (PooledReader r = new PooledReader(Con, out MySqlDataReader cr, Sql.Select_AdmPeriodCurrsFrom, datep)) {
					while (cr.Read()) {
						ushort	period = cr.GetUInt16(0);

						// Only the first curr seen for a period is kept, and later rows for that
						// period are ignored, so row order decides the result.
						if (!dicp.ContainsKey(period))
							dicp.Add(period, cr.GetUInt16(1));
					}
				}

				return TWebUtil.OkJson(new {
					LCFPA = l,
					PCD = dicp
				});
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[HttpPost, Route("entexamresult")]
		public async Task<IHttpActionResult> EntExamResult() {
			try {
				RequestEntExamResult	X = await TWebUtil.RequestJson<RequestEntExamResult>(Request);
				// Only 1 selects passed rows. Any other value selects failed rows, which have a
				// different column layout.
				bool					ispassed = (X.ExamResult == 1);
				List<string[]>			l = new List<string[]>();
				int[]					ifta = TLookup.Indexes[(int)Lookup.Table_Course];
				string					sel;

				// The query text is the chosen select, then Cond, then the closing count fragment,
				// then OrderBy. Start, End and Status go in as parameters.
				sel = (ispassed ? Sql.Select_AdmSvcSchlPssed : Sql.Select_AdmSvcSchlFlsed) + X.Cond + Sql.Select_AdmSvcSchlCountxEnd + X.OrderBy;
				using (PooledReaderCommand rc = new PooledReaderCommand(Con, out MySqlDataReader sr, out MySqlCommand mc,
							sel,
							TConnection.Parameter(Sql.Field_Start, MySqlDbType.Int32, X.Start),
							TConnection.Parameter(Sql.Field_End, MySqlDbType.Int32, X.End),
							TConnection.Parameter(Sql.Field_Status, MySqlDbType.UByte, X.Status))) {
					int		cnt = sr.FieldCount;

					if (ispassed) {
						while (sr.Read()) {
							string[]	row = sr.ReadRow(cnt, 0);
							// Passed rows hold three course ids in columns 21 to 23 and the campus
							// id in column 34. The course rows fetched here supply the codes, pass
							// scores and depts written into the row below.
							string[]	cr = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[21]));
							string[]	crfi = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[22]));
							string[]	brfi = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[23]));

							// Cells 18 and 9 are read as ids and then overwritten in place with
							// the looked-up name.
							row[2] = TLookup.GetString(mc, Lookup.Table_Campus, Lookup.Field_Code, TConvert.FastByte(row[34]));
							row[18] = TLookup.GetString(mc, Lookup.Table_Users, Lookup.Field_Name, TConvert.FastUShort(row[18]));
							row[9] = TLookup.GetString(mc, Lookup.Table_Country, Lookup.Field_Name, TConvert.FastUShort(row[9]));
							row[3] = TLookup.GetString(cr, ifta, Lookup.Field_Code);
							row[19] = TLookup.GetString(crfi, ifta, Lookup.Field_Code);
							row[20] = TLookup.GetString(brfi, ifta, Lookup.Field_Code);
							row[24] = TLookup.GetNumericString(mc, Lookup.Table_EntExamSched, Lookup.Field_PassScore, TConvert.FastUShort(row[24]));
							row[25] = TLookup.GetNumericString(cr, ifta, Lookup.Field_PassScore);
							row[26] = TLookup.GetNumericString(crfi, ifta, Lookup.Field_PassScore);
							row[27] = TLookup.GetNumericString(brfi, ifta, Lookup.Field_PassScore);
							row[28] = TLookup.GetNumericString(cr, ifta, Lookup.Field_Dept);
							row[29] = TLookup.GetNumericString(crfi, ifta, Lookup.Field_Dept);
							row[30] = TLookup.GetNumericString(brfi, ifta, Lookup.Field_Dept);
							row[31] = TLookup.GetNumericString(cr, ifta, Lookup.Field_CLevel);

							l.Add(row);
						}
					} else {
						while (sr.Read()) {
							string[]	row = sr.ReadRow(cnt, 0);
							// In failed rows the course ids sit in columns 3, 18 and 19. Their
							// course rows must be fetched before those same cells are overwritten
							// with codes below.
							string[]	cr = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[3]));
							string[]	cs2 = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[18]));
							string[]	bs2 = TLookup.GetRow(mc, Lookup.Table_Course, TConvert.FastUShort(row[19]));

							// In failed rows the campus id is in column 21.
							row[2] = TLookup.GetString(mc, Lookup.Table_Campus, Lookup.Field_Code, TConvert.FastByte(row[21]));
							row[17] = TLookup.GetString(mc, Lookup.Table_Users, Lookup.Field_Name, TConvert.FastUShort(row[17]));
							row[9] = TLookup.GetString(mc, Lookup.Table_Country, Lookup.Field_Name, TConvert.FastUShort(row[9]));
							row[3] = TLookup.GetString(cr, ifta, Lookup.Field_Code);
							row[18] = TLookup.GetString(cs2, ifta, Lookup.Field_Code);
							row[19] = TLookup.GetString(bs2, ifta, Lookup.Field_Code);

							l.Add(row);
						}
					}
				}

				return TWebUtil.OkJson(l);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[HttpPost, Route("entexam")]
		public async Task<IHttpActionResult> EntExam() {
			try {
				RequestEntExam	X = await TWebUtil.RequestJson<RequestEntExam>(Request);
				
				using (PooledReader r = new PooledReader(Con, out MySqlDataReader dr, Sql.Select_AdmSvcEFileFromSchedSettingResultNameExamines +
						Status.SvcEFile_Enrolled + Sql.And + Status.SvcEFile_Waitlisted + Sql.And + Status.SvcEFile_Blocked + Sql.And + Status.SvcEFile_Rejected +
						ResourceStrings.LookupString(108889),
						TConnection.Parameter(Sql.Field_ControlNo, MySqlDbType.String, X.ControlNo))) {
					// Only the first matching row is returned. No match yields a null body.
					if (dr.Read()) {
						string[]	s = dr.ReadRow(dr.FieldCount, 0);
						
						// Column 66 is decrypted before the row is sent.
						s[66] = TSecurity.DecryptSimple(s[66]);
						return TWebUtil.OkJson(s);
					}
				}
				return Ok<object>(null);
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
		
		[BasicAuthenticationFilter]
		[HttpPost, Route("createstudacct")]
		public async Task<IHttpActionResult> CreateStudAcct() {
			try {
				RequestCreateStudAcct	X = await TWebUtil.RequestJson<RequestCreateStudAcct>(Request);
				int						dt = TConvert.ToInt(DateTime.Now);
				MySqlParameter			datefp = TConnection.Parameter(Sql.Field_Date, MySqlDbType.Int32, dt);
				string					idnoformat;
				// A non-empty middle name contributes only its first character. A null MiddleName
				// throws here.
				string					studname = X.LastName + ResourceStrings.LookupString(109484) + X.FirstName +
											(X.MiddleName.Length != 0 ? ResourceStrings.LookupString(109483) + X.MiddleName[0] + ResourceStrings.LookupString(109481) : string.Empty);
				
				using (PooledCommand r = new PooledCommand(Con, out MySqlCommand c)) {
					uint	userid = Admission.CreateStudAcct(c, studname, X.MiddleName, X.IdNoFormat, X.Sex, string.Empty, X.Campus, out idnoformat);
					// A zero id means no account was created. The error message names the student
					// with the full middle name.
					if (userid == 0)
						throw new Exception(string.Format(Sql.FmtCategoryExists, TString.AppendMiddleName(studname, X.MiddleName)));
					// IsNotTransferee is 0 only when Transferee is 1, so the two flags are
					// complements only for Transferee values 0 and 1.
					c.NewNonQuery(Tools.InsertStudAcct_Personal_Addr_Ssnp_Scfp_Pref,
							TConnection.Parameter(Sql.Field_Id, MySqlDbType.UInt32, userid),
							TConnection.Parameter(Sql.Field_Sex, MySqlDbType.UByte, X.Sex),
							TConnection.Parameter(Sql.Field_BirthDate, MySqlDbType.Int32, X.BirthDate),
							TConnection.Parameter(Sql.Field_HomeStreet, MySqlDbType.UInt24, X.HomeStreet),
							TConnection.Parameter(Sql.Field_HomeAddress, MySqlDbType.UInt24, X.HomeAddress),
							TConnection.Parameter(Sql.Field_Level, MySqlDbType.UByte, X.Level),
							TConnection.Parameter(Sql.Field_Dept, MySqlDbType.UByte, X.Dept),
							TConnection.Parameter(Sql.Field_FirstCourse, MySqlDbType.UInt16, X.Course),
							TConnection.Parameter(Sql.Field_FirstCurriculum, MySqlDbType.UInt16, X.Curr),
							TConnection.Parameter(Sql.Field_IsTransferee, MySqlDbType.UByte, X.Transferee),
							TConnection.Parameter(Sql.Field_IsNotTransferee, MySqlDbType.UByte, X.Transferee == 1 ? 0 : 1),
							TConnection.Parameter(Sql.Field_PeriodCreated, MySqlDbType.UInt16, X.Period),
							datefp);
					// The cached entry for the new account is evicted after the insert.
					Lookup.SubCache.Delete(userid, true);
				}

				return TWebUtil.OkJson(new {
					IdNoFormat = idnoformat,
					StudName = studname
				});
			} catch (Exception e) {
				return new ErrorResult(e);
			}
		}
	}
}
