/*
 * Serves the admin side of a school system over HTTP: each POST action reads a JSON body with
 * TWebUtil.RequestJson, binds its values as MySqlParameters from TConnection.Parameter, and runs
 * SQL through the one static TConnection held in db, either directly or through pooled commands
 * and readers. Write actions change rows first and then delete the matching Lookup cache entries
 * (subject, class, instructor, user and setup), so the next read reloads fresh data. The actions
 * cover resource and gate logs, activity search, password resets, student profiles, SMS,
 * enrollment upkeep, class scheduling and merging, grades and school settings. Any exception is
 * caught per action and returned as TWebApi.ErrorResult.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;
using System.Web.UI;
using System.Windows.Forms;

using ExcelDataReader;
using Jil;

using MySqlConnector;

using ValtaRia;
using TLookup = TWebApi.TLookup;
using TWebUtil = TWebApi.TWebUtil;

namespace ValtaRia.Controllers
{
	/// <summary>
	/// Each action has its own try/catch, so a failure in one request becomes an ErrorResult and
	/// never reaches the host as an unhandled fault. Only the actions marked with
	/// TWebApi.BasicAuthenticationFilter go through that filter; the others run without it.
	/// </summary>
	public class AdminController: ApiController
	{
		/// <summary>
		/// JSON body for SaveResOpened. Sub, Resource and Period together pick the group of reslog
		/// rows that is checked and appended to.
		/// </summary>
		public class RequestSaveResOpened
		{
			public uint Sub;
			public ushort Resource;
			public ushort Period;
			/// <summary>
			/// Sets when a new reslog row is written: 3 always writes one, 2 writes one only if the
			/// last entry falls on an earlier calendar day, and any other value writes one only
			/// when the group has no entry yet.
			/// </summary>
			public byte LogType;
		}

		//
		// POST: Admin/SaveResOpened
		[HttpPost, Route("saveresopened")]
		public async Task<IHttpActionResult> SaveResOpened()
		{
			try
			{
				RequestSaveResOpened req= await TWebApi.TWebUtil.RequestJson<RequestSaveResOpened>(Request);

				MySqlParameter parSub, parRes, parPer;
				parSub= TConnection.Parameter("@Sub", MySqlDbType.UInt32, req.Sub);
				parRes= TConnection.Parameter("@Resource", MySqlDbType.UInt16, req.Resource);
				parPer= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);

				// ExecScalar gives null when the group has no rows, and Convert.ToInt32(null)
				// returns 0, so lastdt is 0 exactly when nothing has been logged before.
				int lastdt= Convert.ToInt32(db.ExecScalar("SELECT `LastDate` FROM `reslog` WHERE (`sub`=@Sub AND `resource`=@Resource AND `period`=@Period) ORDER BY `dt` DESC LIMIT 1;", parSub, parRes, parPer));
				DateTime dt= DateTime.Now;

				// For LogType 2 the stored LastDate is turned back into a DateTime and cut down to
				// a date integer, then compared with today. A last entry from yesterday gives two
				// different date integers and a row is inserted. A last entry from earlier today
				// gives equal integers, so nothing is written.
				if(lastdt==0 || req.LogType==3 || (req.LogType==2 && TConvert.ToDateInt(TConvert.FromDateMin(lastdt))!=TConvert.ToDateInt(dt)))
				{
					// LastDate is stored with TConvert.ToDateMin, the same encoding that
					// FromDateMin reads back in the check above.
					MySqlParameter parDt= TConnection.Parameter("@LastDt", MySqlDbType.Int32, TConvert.ToDateMin(dt));
					db.ExecNonQuery("INSERT INTO `reslog` (`sub`, `resource`, `period`, `LastDate`) VALUES (@Sub, @Resource, @Period, @LastDt);", parSub, parRes, parPer, parDt);
				}

				// Returns the same empty success whether or not a row was inserted.
				return TWebUtil.OkNull();
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Filter for AccountsInOut. A Sub or Gate of 0 means no filter on that column. Start and
		/// End bound login.dt inclusively, because the query uses BETWEEN.
		/// </summary>
		public class RequestAccountsInOut
		{
			public uint Sub;
			public byte Gate;
			public uint Start;
			public uint End;
		}

		//
		// POST: Admin/AccountsInOut
		[HttpPost, Route("accountsinout")]
		public async Task<IHttpActionResult> AccountsInOut()
		{
			try
			{
				RequestAccountsInOut req= await TWebApi.TWebUtil.RequestJson<RequestAccountsInOut>(Request);

				List<string[]> rows= new List<string[]>();
				Dictionary<uint, (string,string)> codes= new Dictionary<uint, (string, string)>();

				// The sub and gate tests are added to the WHERE text only when their values are
				// nonzero. The dt range gets the flag true, so it is always added. @Sub and @Gate
				// are still bound below even when their tests are left out.
				string cond= TString.AddCond("`log`.`sub`=@Sub", req.Sub!=0, string.Empty);
				TString.AddAnd(ref cond, "`log`.`IO`=@Gate", req.Gate!=0, false);
				TString.AddAnd(ref cond, "`log`.`dt` BETWEEN @Start AND @End", true, false);

				// The reader walks the login rows together with the remark text from app_utility.
				// xcmd is the command paired with the reader, and it is handed to the subject
				// cache so lookups can run while the rows are still being read.
				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd, "SELECT `log`.`sub`, `log`.`dt`, `log`.`IO`, `util`.`Remarks` "+
					"FROM `login` AS `log` JOIN `app_utility` AS `util` ON `log`.`remark` = `util`.`id` LEFT JOIN `students` ON `log`.`sub`=`students`.`id` WHERE "+cond+";",
					TConnection.Parameter("@Sub", MySqlDbType.UInt32, req.Sub), TConnection.Parameter("@Gate", MySqlDbType.UByte, req.Gate), TConnection.Parameter("@Start", MySqlDbType.UInt32, req.Start),
					TConnection.Parameter("@End", MySqlDbType.UInt32, req.End)))
				{
					while(rd.Read())
					{
						uint sub= rd.GetUInt32(0);

						// codes holds one (Code, Name) pair per distinct sub, so each sub is
						// resolved through SubCache once per request. A sub the cache cannot
						// resolve is never stored, so every one of its rows tries the lookup again
						// and is dropped.
						if(!codes.ContainsKey(sub))
						{
							SubCacheRec rec= Lookup.SubCache.GetOrAdd(xcmd, sub);

							if(rec==null)
								continue;

							codes.Add(sub, (rec.Code, rec.Name));
						}

						// Each output row is four strings: sub, dt, the IO gate byte and the
						// remark text.
						rows.Add(new string[] { sub.ToString(), rd.GetUInt32(1).ToString(), rd.GetByte(2).ToString(), rd[3].ToString() });
					}
				}

				//
				// 0 - account rows
				// 1 - code, name
				//
				return TWebUtil.OkJson(new { R= rows, C= codes });
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Start and End are compared with school_years.DtNum in every database that UsageSummary
		/// scans.
		/// </summary>
		public class RequestUsageSummary
		{
			public int Start;
			public int End;
		}

		//
		// POST: Admin/UsageSummary
		[HttpPost, Route("usagesummary")]
		public async Task<IHttpActionResult> UsageSummary()
		{
			try
			{
				RequestUsageSummary req= await TWebApi.TWebUtil.RequestJson<RequestUsageSummary>(Request);

				// PrimaryDatabases gets a fixed list of names as its third argument when the
				// configured database name has no underscore. If the name has an underscore it
				// gets null instead.
				string dbname= TApp.Database;
				List<string> dbs= TSql.PrimaryDatabases(db, dbname, dbname.Contains('_') ? null : new string[] {string.Empty, "siaslocal2012", "siaslocal2013", "siasmaol_1213", "siasmaol_1314", "siasmaol_1415" });

				DateTime dt= DateTime.Now;
				int thresholddt=TConvert.ToDateInt(dt.AddMonths(-16));
				List<string[]> rows= new List<string[]>();

				// One pooled command serves every database in turn. Each reader is disposed before
				// the next query starts, because a MySQL connection can have only one open reader
				// at a time.
				using(PooledCommand xcmd= new PooledCommand(db, out MySqlCommand cmd))
				{
					foreach(string s in dbs)
					{
						string acronym= string.Empty;

						// The label is the decrypted Region and Acronym joined by a space. It
						// stays empty when a database has no school_setup row.
						using(MySqlDataReader rd=  TConnection.NewReader(cmd, "SELECT `Region`, `Acronym` FROM `"+s+"`.`school_setup` LIMIT 1;"))
						{
							if(rd.Read())
								acronym= TSecurity.Decrypt256Ex(rd.GetString(0))+" "+TSecurity.Decrypt256Ex(rd.GetString(1));
						}

						using(MySqlDataReader rd= TConnection.NewReader(cmd, String.Format("SELECT `DtNum` FROM `{0}`.`school_years` WHERE `DtNum` BETWEEN @StartDt AND @EndDt;", s),
								TConnection.Parameter("@StartDt", MySqlDbType.Int32, req.Start), TConnection.Parameter("@EndDt", MySqlDbType.Int32, req.End)))
						{
							// Slot 0 holds the label and slots 1 to 4 take the matching DtNum
							// values in read order. A fifth match would index past the array,
							// throw IndexOutOfRangeException, and end the whole request in the
							// catch block.
							string[] row= new string[5];

							int n= 0;

							row[0]= acronym;

							while(rd.Read())
								row[++n]= rd[0].ToString();

							// A database whose first year reads as "1900-01-01" is left out. One
							// with no matching year keeps row[1] null and is still listed. The
							// continue leaves the using block, so the reader is still disposed.
							if(row[1]== "1900-01-01")
								continue;

							rows.Add(row);
						}
					}
				}

				return TWebUtil.OkJson(rows);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Cond is placed as-is at the start of the WHERE clause, so it must be a complete
		/// condition over the joined log tables. Info is a list of words separated by spaces,
		/// matched against the Info column.
		/// </summary>
		public class RequestUserAct
		{
			public string Cond;
			public string Info;
		}

		//
		// POST: Admin/UserAct
		[HttpPost, Route("useract")]
		public async Task<IHttpActionResult> UserAct()
		{
			try
			{
				RequestUserAct req= await TWebApi.TWebUtil.RequestJson<RequestUserAct>(Request);

				var cacheSub= Lookup.SubCache;
				List<string[]> rows= new List<string[]>();

				// Split(' ') turns two spaces in a row into an empty token. That token becomes the
				// pattern "%%", which matches every Info value.
				string[] infotok= req.Info.Split(' ');

				string icond= string.Empty;
				List<MySqlParameter> pars= new List<MySqlParameter>();

				// An empty Info adds no terms. Example: Info "fee late" adds " OR `Info` LIKE @n0
				// OR `Info` LIKE @n1" with the values "%fee%" and "%late%". SQL binds OR looser
				// than AND, so a Cond of "a AND b" becomes (a AND b) OR either word. The words
				// widen the result rather than narrow it.
				if(req.Info.Length>0)
				{
					for(int n=0;n!=infotok.Length;n++)
					{
						string pname= "@n"+n.ToString();
						icond+= " OR `Info` LIKE "+pname;
						pars.Add(TConnection.Parameter(pname, MySqlDbType.VarChar, "%"+infotok[n]+"%"));
					}
				}

				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd,
						"SELECT `HlId`, `HlType`, `LogType`, `LogAct`, `logsys`.`SideId`, `Info`, `Dt` "+
						"FROM (`loghistory` AS `loghist` JOIN `logsys_history` AS `logsys` ON `loghist`.`HlId`=`logsys`.`SecureId`) "+
						"JOIN `app_utility` AS `util` ON `logsys`.`LogAct`=`util`.`Id` WHERE "+req.Cond+icond+";",
					pars.ToArray()))
				{
					while(rd.Read())
					{
						uint id= rd.GetUInt32(0);
						byte type= rd.GetByte(1);
						byte logtype= rd.GetByte(2);
						byte act= rd.GetByte(3);
						uint infoId= rd.GetUInt32(4);
						string info= rd.GetString(5);
						int dt= rd.GetInt32(6);
						string user;
						string userinfo;

						// A SideId of 0 means the entry names no related subject. An id the cache
						// cannot resolve is shown as "subject <id>".
						if(infoId!=0)
						{
							SubCacheRec subinfo= cacheSub.GetOrAdd(xcmd, infoId);
							userinfo= subinfo==null ? "subject "+infoId.ToString() : subinfo.Name;
						}
						else
						{
							userinfo= string.Empty;
						}

						// How the acting user's name is found depends on HlType. Admins come from
						// the users lookup table, instructors from the instructor table, and
						// students and parents from SubCache. Any other type is shown as its raw
						// id and type.
						switch((UserType)type)
						{
						case UserType.Admin:
							user= TLookup.GetString(xcmd, Lookup.Table_Users, Lookup.Field_Name, id);
							break;
						case UserType.Instructor:
							user= TLookup.GetString(xcmd, Lookup.Table_Inst, Lookup.Field_Name, id);
							break;
						case UserType.Student:
						case UserType.Parent:
							user= cacheSub.GetOrAdd(xcmd, id).Name;
							break;
						default:
							user= "id "+id.ToString()+" type "+type.ToString();
							break;
						}

						// Row layout: user name, type, log type, action id, related subject name,
						// info text, and the raw dt integer.
						rows.Add(new string[] { user, type.ToString(), logtype.ToString(), act.ToString(), userinfo, info, dt.ToString() });
					}
				}

				return TWebUtil.OkJson(rows);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Generate 0 does nothing. 1 resets students who still have the empty-password hash to a
		/// password built from their birth date. Any other nonzero value gives every matching
		/// student six random digits. A Dept of 0 means all departments.
		/// </summary>
		public class RequestInitPwdStud
		{
			public byte Level;
			public byte Dept;
			public byte Generate;
		}

		//
		// POST: Admin/InitPwdStud
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("initpwdstud")]
		public async Task<IHttpActionResult> InitPwdStud()
		{
			try
			{
				RequestInitPwdStud req= await TWebApi.TWebUtil.RequestJson<RequestInitPwdStud>(Request);

				byte type= req.Generate;

				if(type==0)
					return TWebUtil.OkNull();

				string depttest= req.Dept==0 ? string.Empty : " AND s.`Dept`=@Dept";
				// In mode 1 only students whose PasswordHash equals SHA2 of an empty string are
				// picked. Students who have already set a password keep it.
				string pwdtest= type==1 ? " AND s.`PasswordHash`=SHA2('',256)" : string.Empty;

				List<string[]> rows= new List<string[]>();

				// Column layout: 0 Id, 1 IdNum, 2 department name, 3 level name, 4 section name, 5
				// a blank slot that later holds the plain password, 6 BirthDate, 7 Sub. The inner
				// JOIN on app_course drops any student without a matching course row.
				using(PooledReader xrd= new PooledReader(db, out MySqlDataReader rd, "SELECT s.`Id`, s.`IdNum`, b.`Name`, l.`Name`, sec.`name`, '', s.`BirthDate`, s.`Sub` "+
						string.Format("FROM `Students` AS s JOIN `app_level` AS l ON s.`Level`=l.`level` JOIN `app_department` AS b ON b.`id`=s.`Dept` JOIN `app_course` AS c ON c.`course`=s.`Course` "+
					"LEFT JOIN `app_section` AS sec ON sec.`id`=s.`Section` WHERE s.`Level`=@Level{0}{1}", depttest, pwdtest)+";",
					TConnection.Parameter("@Level", MySqlDbType.UByte, req.Level), TConnection.Parameter("@Dept", MySqlDbType.UByte, req.Dept)))
				{
					// Every row is loaded before any update runs, because the reader's pooled
					// connection is released at the end of this block. The loop below then has its
					// own command.
					TSql.ReadAll(rd, rows);
				}

				// These two parameters are made once, and only their Value is changed for each
				// student in the loop.
				MySqlParameter parsub= TConnection.Parameter("@Sub", MySqlDbType.UInt32, 0);
				MySqlParameter parpwd= TConnection.Parameter("@Pwd", MySqlDbType.VarChar, string.Empty);

				using(new PooledCommand(db, out MySqlCommand cmd))
				{
					foreach(string[] r in rows)
					{
						string pwd;

						if(type==1)
						{
							// The password is the birth date as MMDDYYYY. Example: a birth date of
							// 5 March 2008 gives "03" + "05" + "2008" = "03052008".
							DateTime dob= TConvert.ToDateTime(int.Parse(r[6]));
							pwd= string.Format("{0}{1}{2}", dob.Month.ToString().PadLeft(2, '0'), dob.Day.ToString().PadLeft(2, '0'), dob.Year);
						}
						else
						{
							pwd= TRandom.GetDigits(6);
						}

						// The plain password is put into the row returned to the caller. Only its
						// TSecurity.Hash256 value is written to the database.
						r[5]= pwd;

						uint sub= uint.Parse(r[7]);

						parsub.Value= sub;
						parpwd.Value= TSecurity.Hash256(pwd);

						// The update matches on Sub, which is column 7, not on the Id in column 0.
						TConnection.NewNonQuery(cmd, "UPDATE `Students` SET `PasswordHash`=@Pwd WHERE `Sub`=@Sub;", parsub, parpwd);

						// The cached subject record and the Table_Sub code entry are both deleted,
						// so later logins read the new hash. The code key is the value in column
						// 0.
						Lookup.SubCache.Delete(sub, true);
						string code= r[0];
						TLookup.DeleteCode(Lookup.Table_Sub, code);
					}
				}

				return TWebUtil.OkJson(rows);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Generate 0 does nothing. Any other value gives every active instructor in the chosen
		/// department six random digits. There is no birth-date mode. A Dept of 0 means all
		/// departments.
		/// </summary>
		public class RequestInitPwdInst
		{
			public byte Dept;
			public byte Generate;
		}

		//
		// POST: Admin/InitPwdInst
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("initpwdinst")]
		public async Task<IHttpActionResult> InitPwdInst()
		{
			try
			{
				RequestInitPwdInst req= await TWebApi.TWebUtil.RequestJson<RequestInitPwdInst>(Request);

				if(req.Generate==0)
					return TWebUtil.OkNull();

				List<string[]> rows= new List<string[]>();

				// Column layout: 0 id, 1 Code, 2 a placeholder that later holds the plain
				// password, 3 Id again, which is parsed for the update. Only instructors with
				// Active=1 are picked, ordered by department code and then by seq.
				using(PooledReader rd= new PooledReader(db, out MySqlDataReader xrd,
					"SELECT i.`id`, i.`Code`, ' ', i.`Id` FROM `instructor` AS i LEFT JOIN `app_department` AS b ON i.`DeptHead`=b.`id` WHERE i.`Active`=1"+
						(req.Dept==0 ? string.Empty : " AND b.`id`=@Dept")+" ORDER BY b.code, i.`seq`;",
					TConnection.Parameter("@Dept", MySqlDbType.UByte, req.Dept)))
				{
					TSql.ReadAll(xrd, rows);
				}

				MySqlParameter parsub= TConnection.Parameter("@Sub", MySqlDbType.UInt32, 0);
				MySqlParameter parpwd= TConnection.Parameter("@Pwd", MySqlDbType.VarChar, string.Empty);

				using(new PooledCommand(db, out MySqlCommand cmd))
				{
					foreach(string[] r in rows)
					{
						string pwd= TRandom.GetDigits(6);

						// The plain password goes back to the caller in column 2, and only its
						// hash is stored.
						r[2]= pwd;

						uint id= uint.Parse(r[3]);

						parsub.Value= id;
						parpwd.Value= TSecurity.Hash256(pwd);

						TConnection.NewNonQuery(cmd, "UPDATE `instructor` SET `PasswordHash` = @Pwd WHERE `id` = @Sub;", parsub, parpwd);

						// Both the row entry and the code entry for the instructor are deleted
						// from the lookup, so the new hash is read on the next access.
						TLookup.DeleteRow(Lookup.Table_Inst, id);
						string code= r[0];
						TLookup.DeleteCode(Lookup.Table_Inst, code);
					}
				}

				return TWebUtil.OkJson(rows);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Pars is one ordered list of column values. Entries 0 to MedInfoIndex-1 are Students
		/// columns. The next 8 are StudentHealthMedicalInfo columns, whose names start with a
		/// period. Name and CpNo are used only for the SMS contact update.
		/// </summary>
		public class RequestSaveStudentProfile
		{
			public uint Sub;
			public string Name;
			public string CpNo;
			public int MedInfoIndex;
			public TWebApi.RequestParam[] Pars;
		}

		/// <summary>
		/// Saves the 8 medical-info entries of req.Pars for one student. It inserts a
		/// StudentHealthMedicalInfo row when none exists for Sub and updates it otherwise. It
		/// renames those entries in place, so calling it twice on the same request would strip a
		/// second character from each name.
		/// </summary>
		void SpecializedSettings(RequestSaveStudentProfile req, MySqlParameter parsub)
		{
			MySqlParameter[] pars;

			object headmedinfo= db.ExecScalar("SELECT `Sub` FROM `StudentHealthMedicalInfo` WHERE `Sub`=@Sub;", parsub);
			int n;
			// Example: with MedInfoIndex 40, entries 40 to 47 lose their first character, so ".X"
			// becomes "X". Pars must hold at least MedInfoIndex+8 entries, or the index throws.
			for(n=0; n!=8; n++)
			{
				int j= req.MedInfoIndex+n;
				req.Pars[j].Name= req.Pars[j].Name.Substring(1);	// strip out the period
			}

			if(headmedinfo==null)
			{
				// The extra slot asked for by the final argument 1 is the last element of pars,
				// and parsub fills it. `Sub` and @Sub are then appended to the column and value
				// lists, so the new row is tied to the student.
				TWebUtil.InsertSql(req.Pars, req.MedInfoIndex, 8/*StudentHealth medical info cols count*/, 1, out pars, out StringBuilder hinto, out StringBuilder hintv);
				pars[pars.Length-1]= parsub;

				hinto.Append(", `Sub`");
				hintv.Append(", @Sub");
				// After this call hinto holds the whole INSERT statement for the table, and that
				// text is executed next.
				TWebUtil.InsertSql("StudentHealthMedicalInfo", hinto, hintv);

				db.ExecNonQuery(hinto.ToString(), pars);
			}
			else
			{
				// The update mirrors the insert path. The last parameter slot carries @Sub for the
				// WHERE `Sub` = @Sub clause.
				TWebUtil.UpdateSql(req.Pars, req.MedInfoIndex, 8/*StudentHealth medical info cols count*/, 1, out pars, out StringBuilder hupd);
				pars[pars.Length-1]= parsub;
				TWebUtil.UpdateSql("StudentHealthMedicalInfo", hupd, "`Sub` = @Sub");

				db.ExecNonQuery(hupd.ToString(), pars);
			}
		}

		//
		// POST: Admin/SaveStudentProfile
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("savestudprofile")]
		public async Task<IHttpActionResult> SaveStudentProfile()
		{
			try
			{
				RequestSaveStudentProfile req= await TWebApi.TWebUtil.RequestJson<RequestSaveStudentProfile>(Request);

				MySqlParameter parsub= TConnection.Parameter("@Sub", MySqlDbType.UInt32, req.Sub);

				// Whether a Students row exists for Sub decides between insert and update. Both
				// use only the Pars entries before MedInfoIndex.
				if(db.ExecScalar("SELECT `Sub` FROM `Students` WHERE `Sub`=@Sub;", parsub)==null)
				{
					TWebUtil.InsertSql(req.Pars, 0, req.MedInfoIndex, 1, out MySqlParameter[] pars, out StringBuilder into, out StringBuilder intv);
					pars[pars.Length-1]= parsub;

					into.Append(", `Sub` ");
					intv.Append(", @Sub ");
					TWebUtil.InsertSql("Students", into, intv);

					db.ExecNonQuery(into.ToString(), pars);
				}
				else
				{
					TWebUtil.UpdateSql(req.Pars, 0, req.MedInfoIndex, 1, out MySqlParameter[] pars, out StringBuilder upd);
					pars[pars.Length-1]= parsub;
					TWebUtil.UpdateSql("Students", upd, "`Sub`=@Sub");

					db.ExecNonQuery(upd.ToString(), pars);
				}

				// The medical-info table is written after the Students row, in its own insert or
				// update.
				SpecializedSettings(req, parsub);	// Add settings not automatically handled by default controller code.

				// The cached subject record is deleted only after both tables are written, so a
				// reload sees the whole profile.
				Lookup.SubCache.Delete(req.Sub, true);

				// Each outside service is called only when its URL is set. An empty URL skips that
				// step without error.
				if(Program.SmsSenderUrl.Length!=0)
					Program.UpdateCpNo(req.Sub, req.Name, req.CpNo);

				if(Program.EmsUrl.Length!=0)
					Program.EmsRemoveSerial(db, req.Sub, 1);

				return Ok<object>(null);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// CpNos is passed to Program.SendMany as one string, without splitting here.
		/// </summary>
		public struct RequestSendMany
		{
			public string CpNos;
			public string Message;
		}

		//
		// POST: Admin/SendMany
		[HttpPost, Route("sendmany")]
		public async Task<IHttpActionResult> SendMany()
		{
			try
			{
				RequestSendMany req= await TWebApi.TWebUtil.RequestJson<RequestSendMany>(Request);

				// With no SMS sender set, the request succeeds and nothing is sent.
				if(Program.SmsSenderUrl.Length==0)
					return Ok<object>(null);

				Program.SendMany(req.CpNos, req.Message);
				return Ok<object>(null);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		public struct EnrollCleanupRec
		{
			public uint EnrollNo;
			public uint Sub;
		}
		public struct RequestEnrollCleanup
		{
			public ushort Period;
		}


		//
		// POST: Admin/EnrollCleanup
		[HttpPost, Route("enrollcleanup")]
		public async Task<IHttpActionResult> EnrollCleanup()
		{
			try
			{
				RequestEnrollCleanup req= await TWebApi.TWebUtil.RequestJson<RequestEnrollCleanup>(Request);

				MySqlParameter parper= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);
				// The procedure gets the period and a literal 0. Of the two out values, only the
				// second is returned, as Del.
				db.ExecNonQuery("CALL proc_enrollno_cleanup(@Period, 0);", out long ins, out int dec, parper);
				return TWebUtil.OkJson(new { Del= dec });
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		public struct RequestAutoAssignSection
		{
			public ushort Period;
		}


		//
		// POST: Admin/AutoAssignSection
		[HttpPost, Route("autoassignsection")]
		public async Task<IHttpActionResult> AutoAssignSection()
		{
			try
			{
				RequestAutoAssignSection req= await TWebApi.TWebUtil.RequestJson<RequestAutoAssignSection>(Request);

				MySqlParameter parperiod= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);
				MySqlParameter parsub= TConnection.Parameter("@Sub", MySqlDbType.UInt32, 0);
				MySqlParameter parsect= TConnection.Parameter("@Section", MySqlDbType.UInt16, 0);
				int cnt= 0;

				// Rows are ordered by Sub, so all rows for one subject come next to each other.
				// Only the first row of each subject is acted on.
				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd,
					"SELECT `Sub`, `Course`, `Section` FROM `EnrollNo` WHERE `period`=@Period AND `Section`=0 ORDER BY `Sub`;",
						parperiod))
				{
					// sub starts at 0, so rows whose Sub is 0 match it and are skipped.
					uint sub= 0;

					while(rd.Read())
					{
						uint rsub= rd.GetUInt32(0);

						if(rsub==sub)
							continue;

						sub= rsub;

						uint course= rd.GetUInt32(1);

						parsub.Value= rsub;
						parsect.Value= rd.GetUInt16(2);

						// The update filters on sub alone, so it covers that subject's EnrollNo
						// rows in every period, not only the one requested.
						TConnection.NewNonQuery(xcmd, "UPDATE `EnrollNo` SET `Section`=@Section WHERE `sub`=@Sub;", parsub, parsect);

						Lookup.EnrollNoCache.Delete(rsub, true);
						// cnt counts distinct subjects updated, not rows. It is returned as the
						// response.
						++cnt;
					}
				}

				return TWebUtil.OkJson(cnt);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}
		/// <summary>
		/// The field is static, so every controller instance, and so every request, shares this one
		/// TConnection.
		/// </summary>
		static readonly TConnection db= new TConnection();

		//
		// POST: Admin/AdmReq
		[HttpPost, Route("admreq")]
		public async Task<IHttpActionResult> AdmReq()
		{
			try
			{
				// Gives this async action an await. The task is already done, so the action runs
				// synchronously.
				await Task.CompletedTask;

				// The delegate is the loader handed to ObjectCache for the key (Id 1,
				// Object_AdmReqCrs). It reads the admission courses for the senior high level
				// only.
				List<AdmReqCrs> crs= TLookup.ObjectCache.GetOrAddX(new TWebApi.LookupObject { Id= 1, ObjectIndex= Lookup.Object_AdmReqCrs },
					delegate(MySqlCommand xcmd, TWebApi.LookupObject key)
					{
						List<AdmReqCrs> list= new List<AdmReqCrs>();
						using(MySqlDataReader xrd= TConnection.NewReader(xcmd, "SELECT `Course`, `Level` FROM `adm_req_crs` WHERE `Level`=@Level;",
										TConnection.Parameter("@Level", MySqlDbType.UByte, EducLevel.SeniorHS)))
						{
							while(xrd.Read())
							{
								list.Add(new AdmReqCrs { Course= xrd.GetUInt16(0), Level= xrd.GetByte(1) });
							}
						}
						return list;
					});
				// Same pattern under Object_AdmReq. The list holds every admission requirement,
				// ordered by Level and then seq, with Code and Name trimmed of trailing spaces.
				List<AdmReqRec> req= TLookup.ObjectCache.GetOrAddX(new TWebApi.LookupObject { Id= 1, ObjectIndex= Lookup.Object_AdmReq },
					delegate(MySqlCommand xcmd, TWebApi.LookupObject key)
					{
						List<AdmReqRec> list= new List<AdmReqRec>();
						using(MySqlDataReader xrd= TConnection.NewReader(xcmd, "SELECT `Level`, `Course`, `DocType`, `Type`, `Foreigner`, `Upload`, `Code`, `Name`, `ExamAdm` "+
										"FROM `adm_req` ORDER BY `Level`, `seq`;"))
						{
							while(xrd.Read())
							{
								list.Add(new AdmReqRec { Level= xrd.GetByte(0), Course= xrd.GetUInt16(1), DocType= xrd.GetByte(2), Type= xrd.GetByte(3), Foreigner= xrd.GetByte(4),
									Upload= xrd.GetByte(5), Code= xrd.GetString(6).TrimEnd(), Name= xrd.GetString(7).TrimEnd(), ExAdmReq= TConvert.ToByte(xrd[8])});
							}
						}
						return list;
					});

				// Row 1 of the setup table supplies the admission switches below. SaveOptionsAdmin
				// deletes this cached row, so new settings show up here.
				TLookup.TableRow r= TLookup.GetTableRowX(Lookup.Table_Setup, 1);

				// Short keys map setup fields to the client. Mun and Cou are parsed with
				// ushort.Parse, which throws if the stored value is not a whole number in range.
				return TWebUtil.OkJson(new { Date= TConvert.ToDateInt(DateTime.Now), Req= req, Crs= crs, SettingsA= new { NS= r.GetBoolean(Lookup.Field_AdmDisNursery), Col= r.GetBoolean(Lookup.Field_AdmDisCollege),
					PBac= r.GetBoolean(Lookup.Field_AdmDisPostBac), PGMs= r.GetBoolean(Lookup.Field_AdmDisMasteral), PGDr= r.GetBoolean(Lookup.Field_AdmDisDoctoral), Law= r.GetBoolean(Lookup.Field_AdmDisLaw),
					TV= r.GetBoolean(Lookup.Field_AdmDisTechVoc), Crs2= r.GetBoolean(Lookup.Field_AdmDis2ndCrs), Crs3= r.GetBoolean(Lookup.Field_AdmDis3rdCrs), Permit= r.GetBoolean(Lookup.Field_AdmDisPermit),
					FTF= r.GetBoolean(Lookup.Field_AdmFaceToFace),
					Mun= ushort.Parse(r.GetNumericString(Lookup.Field_AdmMunicipality)), Cou= ushort.Parse(r.GetNumericString(Lookup.Field_Country)),
					Acr= r.GetString(Lookup.Field_Acronym)} });
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		public class RequestSchedClasses
		{
			public ushort Period;
			public ushort Section;
		}

		/// <summary>
		/// One row per class slot for SchedClasses. The fields starting with M describe the class
		/// it is merged into and are empty or 0 when it is not merged. F9Id and F9Type come from
		/// the subject's Form9 entry, and SchedTBA is 1 when scheddept is 0.
		/// </summary>
		public struct SchedClassesRec
		{
			public uint ClassId;
			public ushort ClassSubj;
			public string ClassCd;
			public string SubjCd;
			public string SubjNm;
			public byte IsParent;
			public ushort LecHrs;
			public ushort LabHrs;
			public ushort LoadUnits;
			public ushort Inst;
			public ushort Room;
			public byte No;
			public byte Dept;
			public uint MergeIn;
			public string MClassCd;
			public string MSectCd;
			public string MSubjCd;
			public byte F9Id;
			public byte F9Type;
			public byte SchedTBA;
		}

		//
		// POST: Admin/SchedClasses
		[HttpPost, Route("schedclasses")]
		public async Task<IHttpActionResult> SchedClasses()
		{
			try
			{
				RequestSchedClasses req= await TWebApi.TWebUtil.RequestJson<RequestSchedClasses>(Request);
				MySqlParameter parper= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);
				MySqlParameter parsect= TConnection.Parameter("@Section", MySqlDbType.UInt16, req.Section);

				TWebApi.CacheUIntKey<SubjectCacheRec> cache= Lookup.SubjectCache;
				List<SchedClassesRec> sched= new List<SchedClassesRec>();

				// Column order: 0 id, 1 Subject, 2 code, 3 Instructor, 4 Room, 5 No, 6
				// MergeParentId, 7 parent code, 8 parent section code, 9 parent subject, 10
				// scheddept, 11 Dept, 12 parent section. The self-join and the section join are
				// LEFT JOINs, so columns 7 to 9 and 12 are NULL when there is no parent.
				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd,
						"SELECT c.`id`, c.`Subject`, c.`code`, c.`Instructor`, c.`Room`, c.`No`, "+
							"c.`MergeParentId`, mc.`Code`, ms.`Code`, mc.`subject`, c.`scheddept`, c.`Dept`, mc.`Section` "+
						"FROM `subj_class` AS c LEFT JOIN `subj_class` AS mc ON mc.`id`=c.`MergeParentId` LEFT JOIN `app_section` AS ms on ms.id=mc.`Section` "+
						"WHERE c.`Period`=@Period AND c.`Section`=@Section;", parper, parsect))
				{
					while(rd.Read())
					{
						uint clid= rd.GetUInt32(0);
						ushort csubj= rd.GetUInt16(1);
						string ccode= rd.GetString(2);

						SubjectCacheRec subret= cache.GetOrAdd(xcmd, csubj);
						byte parent= subret.IsParent;
						byte f9id= subret.Form9;

						// Each class's Form9 type is looked up through the Form9 table, keyed by
						// the subject's Form9 id.
						Form9Type f9type= (Form9Type)TLookup.GetByte(xcmd, Lookup.Table_Form9, Lookup.Field_Type, f9id);

						// These two checks hide one side of a grouped subject. Under
						// MergedSubjects only the parent subject (IsParent 1) is kept. Under
						// AveragedSubjects the parent is dropped and only its component subjects
						// are listed.
						if(f9type==Form9Type.MergedSubjects&& parent==0)
							continue;

						if(f9type==Form9Type.AveragedSubjects && parent==1)
							continue;

						uint merge= rd.GetUInt32(6);
						ushort rootsubj;
						string rootcode;
						string rootsubjcode;
						ushort rootsect;
						string rootsectcode;

						// For a merged class the parent's code, subject and section come from the
						// LEFT JOIN columns. They are read through TConvert and ToString because
						// those columns can be NULL. The section code is looked up by id, and the
						// parent subject code only when that id is nonzero.
						if(merge!=0)
						{
							rootsubj= TConvert.ToUShort(rd[9]);
							rootcode= rd[7].ToString();
							rootsect= TConvert.ToUShort(rd[12]);
							rootsectcode= TLookup.GetString(xcmd, Lookup.Table_Section, Lookup.Field_Code, rootsect);
							rootsubjcode= rootsubj==0 ? string.Empty : cache.GetOrAdd(xcmd, rootsubj).Code;
						}
						else
						{
							rootsubj= rootsect= 0;
							rootsubjcode= rootsectcode= rootcode= string.Empty;
						}

						// A scheddept of 0, read as text, marks the schedule as TBA.
						bool tbasched= rd[10].ToString()=="0";

						byte dept= rd.GetByte(11);

						sched.Add(new SchedClassesRec { ClassId= clid, ClassSubj= csubj, ClassCd= ccode, SubjCd= subret.Code, SubjNm= subret.Name, IsParent= subret.IsParent,
							LecHrs= subret.LecHours, LabHrs= subret.LabHours, LoadUnits= subret.LoadUnits,
							Inst= TConvert.ToUShort(rd[3]), Room= TConvert.ToUShort(rd[4]), No= TConvert.ToByte(rd[5]), Dept= dept,
							MergeIn= merge, MClassCd= rootcode, MSectCd= rootsectcode, MSubjCd= rootsubjcode,
							F9Id= f9id, F9Type= (byte)f9type, SchedTBA= tbasched ? (byte)1 : (byte)0});
					}
				}

				return TWebUtil.OkJson(sched);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Id 0 asks AdvComm to look up the comment by EnrollNo and Term first. Comment is an id
		/// stored as a number.
		/// </summary>
		public class RequestAdvComm
		{
			public uint Id;
			public uint EnrollNo;
			public ushort Comment;
			public byte TermNo;
		}

		//
		// POST: Admin/AdvComm
		[HttpPost, Route("advcomm")]
		public async Task<IHttpActionResult> AdvComm()
		{
			try
			{
				RequestAdvComm req= await TWebApi.TWebUtil.RequestJson<RequestAdvComm>(Request);

				MySqlParameter parenroll= TConnection.Parameter("@EnrollNo", MySqlDbType.UInt32, req.EnrollNo);
				MySqlParameter parcmt= TConnection.Parameter("@Comment", MySqlDbType.UInt16, req.Comment);
				MySqlParameter parterm= TConnection.Parameter("@Term", MySqlDbType.UByte, req.TermNo);

				uint id= req.Id;

				if(id==0)
				{
					object ret= db.ExecScalar("SELECT `id` FROM `advcomm` WHERE `EnrollNo` = @EnrollNo AND `Term` = @Term;", parenroll, parterm);

					// The cast unboxes, so it succeeds only if the driver returns the id column as
					// a UInt32. Any other boxed type throws InvalidCastException.
					if(ret!=null)
						id= (uint)ret;
				}

				// Still 0 means no row was found, so one is inserted and the new id is taken from
				// the insert's out value.
				if(id==0)
				{
					db.ExecNonQuery("INSERT INTO `advcomm` (`EnrollNo`, `Comment`, `Term`) VALUES (@EnrollNo, @Comment, @Term);", out long liid, out int lioffset, parenroll, parcmt, parterm);
					id= (uint)liid;
				}
				else
				{
					// The update reuses the @EnrollNo parameter to carry the row id, which is why
					// it is compared with `Id`.
					parenroll.Value= id;
					db.ExecNonQuery("UPDATE `advcomm` SET `Comment` = @Comment WHERE `Id` = @EnrollNo;", parcmt, parenroll);
				}

				// Returns the row id either way, whether it was given, found, or newly inserted.
				return Ok(Jil.JSON.Serialize<uint>(id));
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// MotherId is the class that takes over ClassId's schedule and students. SectionIgnore
		/// nonzero skips the section conflict check. SectionId and PeriodId scope that check.
		/// </summary>
		public class RequestMergeClass
		{
			public uint MotherId;
			public uint ClassId;
			public ushort SectionId;
			public byte SectionIgnore;
			public ushort PeriodId;
		}

		//
		// POST: Admin/MergeClass
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("mergeclass")]
		public async Task<IHttpActionResult> MergeClass()
		{
			try
			{
				RequestMergeClass req= await TWebApi.TWebUtil.RequestJson<RequestMergeClass>(Request);

				MySqlParameter[] pars= 
				{
					TConnection.Parameter("@MotherId", MySqlDbType.UInt32, req.MotherId),
					TConnection.Parameter("@Id", MySqlDbType.UInt32, req.ClassId),
					TConnection.Parameter("@Section", MySqlDbType.UInt16, req.SectionId)
				};

				List<ushort[]> rets= new List<ushort[]>();
				string errsched= string.Empty;

				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd,
					"SELECT `subject`,`Instructor`,`Day`,`Start`,`End`,`Lab`,`No` FROM `subj_sched` WHERE `subj_class`=@MotherId;", pars[0]))
				{
					while(rd.Read())
					{
						byte dayflag= rd.GetByte(2);
						byte start= rd.GetByte(3);
						byte end= rd.GetByte(4);

						// Each schedule line of the mother adds one OR term. Example: Day 5, Start
						// 3, End 6 gives " OR `Day`& 5 AND (`Start`=3 OR `End`=6 OR (`Start`>3 AND
						// `End`<6) OR (`Start`<3 AND `End`>6))". The bitwise & binds tighter than
						// AND, so a line matches when it shares a day bit and its times overlap.
						errsched+= " OR `Day`& "+dayflag.ToString()+
								string.Format(" AND (`Start`={0} OR `End`={1} OR (`Start`>{0} AND `End`<{1}) OR (`Start`<{0} AND `End`>{1}))", start, end);

						// Each returned entry is subject, instructor, day flag, start, end, lab
						// and slot number, in that order.
						rets.Add(new ushort[] { rd.GetUInt16(0), rd.GetUInt16(1), dayflag, start, end, rd.GetByte(5), rd.GetByte(6)});
					}

					// A mother with no schedule lines ends the request with an info message.
					// Nothing is changed in that case.
					if(errsched.Length==0)
					{
						return new TWebApi.InfoResult("No schedule data found to merge into a class.");
					}

					if(req.SectionIgnore==0)
					{
						// Substring(4) drops the leading " OR ". The query finds any class in the
						// same period and section whose schedule overlaps the mother's. The first
						// match stops the merge with a conflict message.
						object classid= TConnection.NewScalar(xcmd, "SELECT `id` FROM `subj_class` WHERE `period`=@Period AND `section`=@Section AND `id` IN (SELECT `subj_class` FROM `subj_sched` WHERE "+errsched.Substring(4)+");",
										pars[2], TConnection.Parameter("@Period", MySqlDbType.UInt16, req.PeriodId));

						if(classid!=null)
						{
							return new TWebApi.InfoResult(Program.ConflictMsg(xcmd, classid, "load section schedule conflict."));
						}
					}

					// The order matters. First the schedule lines and the enrolled students move
					// to the mother, then ClassId is marked as merged. The last update re-points
					// classes that were merged into ClassId, so none is left pointing at a class
					// that is itself merged.
					TConnection.NewNonQuery(xcmd, "UPDATE `subj_sched` SET `subj_class` = @MotherId WHERE `subj_class` = @Id;", pars);
					TConnection.NewNonQuery(xcmd, "UPDATE `EnrolledSubject` SET `subj_class` = @MotherId WHERE `subj_class` = @Id;", pars);
					TConnection.NewNonQuery(xcmd, "UPDATE `subj_class` SET `MergeParentId` = @MotherId WHERE `id` = @Id;", pars);
					TConnection.NewNonQuery(xcmd, "UPDATE `subj_class` SET `MergeParentId` = @MotherId WHERE `MergeParentId` = @Id;", pars);
				}

				// Both classes lose their class and count cache entries, because their schedules
				// and enrollment totals have changed.
				Lookup.ClassCache.Delete(req.MotherId, true);
				Lookup.ClassCountCache.Delete(req.MotherId, true);
				Lookup.ClassCache.Delete(req.ClassId, true);
				Lookup.ClassCountCache.Delete(req.ClassId, true);

				return Ok(Jil.JSON.Serialize<List<ushort[]>>(rets));
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Ids are enrollment numbers. When Status is 1, DetIds and Items run parallel to Ids by
		/// index and must be at least as long.
		/// </summary>
		public class RequestChangeGrade
		{
			public byte Status;
			public ushort User;
			public uint[] Ids;
			public uint[] DetIds;
			public GradeController.RequestInsertGrade[] Items;
		}

		//
		// POST: Admin/ChangeGrade
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("changegrade")]
		public async Task<IHttpActionResult> ChangeGrade()
		{
			try
			{
				RequestChangeGrade req= await TWebApi.TWebUtil.RequestJson<RequestChangeGrade>(Request);

				MySqlParameter[] pars=
				{
					TConnection.Parameter("@EnrollNo", MySqlDbType.UInt32, 0),
					TConnection.Parameter("@Status", MySqlDbType.UByte, req.Status),
					TConnection.Parameter("@Inst", MySqlDbType.UInt16, req.User),
				};
				// Sets UnitsUsed to 1 only on statement rows still at 0, so running it again
				// changes nothing.
				string com0= "UPDATE `enrollnostmt` SET `UnitsUsed`=1 WHERE `unitsused`=0 AND `enrollno`=@EnrollNo;";

				int dt= TConvert.ToDateInt(DateTime.Now);
				bool istransmute= req.Status==1;

				using(new PooledCommand(db, out MySqlCommand xcmd))
				{
					for(int n=0;n<req.Ids.Length;n++)
					{
						uint id= req.Ids[n];

						pars[0].Value= id;

						TConnection.NewNonQuery(xcmd, com0, pars);

						// In transmute mode each item is written through the grade routines. A
						// DetId of 0 inserts a new grade. Any other DetId updates that detail row
						// with the item's fields.
						if(istransmute)
						{
							GradeController.RequestInsertGrade item= req.Items[n];
							uint detid= req.DetIds[n];

							if(detid==0)
							{
								Program.InsertGrade(xcmd, item, dt, false, out uint gradeid, out uint outdetid);
							}
							else
							{
								Program.UpdateGrade(xcmd, new GradeController.RequestUpdateGrade { DetId= detid, School= item.School, TermNo= item.TermNo,
									Grade= item.Grade, Remark= item.Remark, PreRem= item.PreRem, FPercent= item.FPercent, FGrade= item.FGrade, FRemark= item.FRemark }, dt);
							}
						}
					}
				}

				// The count in the message is Items.Length, not the number of Ids processed.
				return Ok(Jil.JSON.Serialize<string>(req.Items.Length.ToString()+" records updated.", null));
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Finds the class that a student attends for one subject in one period.
		/// </summary>
		public class RequestClassGrade
		{
			public uint Sub;
			public ushort Period;
			public ushort Subject;
		}

		public struct StartCount
		{
			public int Start;
			public int Count;
		}

		//
		// POST: Admin/ClassGrade
		[HttpPost, Route("classgrade")]
		public async Task<IHttpActionResult> ClassGrade()
		{
			try
			{
				RequestClassGrade req= await TWebApi.TWebUtil.RequestJson<RequestClassGrade>(Request);

				MySqlParameter[] pars=
				{
					TConnection.Parameter("@Sub", MySqlDbType.UInt32, req.Sub),
					TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period),
					TConnection.Parameter("@Subject", MySqlDbType.UInt16, req.Subject)
				};

				uint enrollno= 0;
				uint subj_class= 0;
				ushort section= 0;
				ushort inst= 0;
				byte no= 0;
				ushort merge= 0;
				byte lab= 0;
				byte dept= 0;

				// The first match of the student's enrolled subject in that period gives the
				// class, its slot number, instructor, merge parent, lab flag and schedule
				// department.
				using(PooledReader rd= new PooledReader(db, out MySqlDataReader xrd,
					"SELECT c.`id`, `EnrollNo`, c.`Section`, c.`Instructor`, c.`No`, `MergeParentId`, c.`Lab`, `SchedDept` "+
					"FROM `EnrolledSubject` AS s INNER JOIN `subj_class` AS c ON s.`subj_class`=c.`id` WHERE c.`Period`=@Period AND s.`Subject`=@Subject AND s.`Sub`=@Sub LIMIT 1;",
					pars))
				{
					if(xrd.Read())
					{
						subj_class= xrd.GetUInt32(0);
						enrollno= xrd.GetUInt32(1);
						section= xrd.GetUInt16(2);
						inst= xrd.GetUInt16(3);
						no= xrd.GetByte(4);
						merge= xrd.GetUInt16(5);
						lab= xrd.GetByte(6);
						dept= xrd.GetByte(7);
					}
				}

				// Example: a student enrolled for the period but not in this subject gets no row
				// above, so enrollno stays 0. This query then fills in enrollno and section from
				// EnrollNo, and the class fields stay 0. A found class with section 0 also takes
				// its section from here.
				if((enrollno==0)|| (section==0))
				{
					using(PooledReader rd= new PooledReader(db, out MySqlDataReader xrd,
						"SELECT `EnrollNo`, `Section` FROM `EnrollNo` WHERE `Period`=@Period AND `Sub`=@Sub LIMIT 1;",
						pars))
					{
						if(xrd.Read())
						{
							enrollno= xrd.GetUInt32(0);
							section= xrd.GetUInt16(1);
						}
					}
				}

				// The response is eight strings in a fixed order: class, enrollno, section,
				// instructor, slot number, merge parent, lab flag, dept.
				return Ok(Jil.JSON.Serialize<string[]>(new string[] { subj_class.ToString(), enrollno.ToString(), section.ToString(), inst.ToString(), no.ToString(), merge.ToString(), lab.ToString(), dept.ToString() }));
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Class and No pick the schedule slot to reassign. Inst is the new instructor. Period
		/// scopes the clash search, and UserId is written to the activity log.
		/// </summary>
		public class RequestChangeClassInst
		{
			public uint Class;
			public byte No;
			public ushort Inst;
			public ushort Period;
			public ushort UserId;
		}

		//
		// POST: Admin/ChangeClassInst
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("changeclassinst")]
		public async Task<IHttpActionResult> ChangeClassInst()
		{
			try
			{
				RequestChangeClassInst req= await TWebApi.TWebUtil.RequestJson<RequestChangeClassInst>(Request);
				MySqlParameter parclass= TConnection.Parameter("@Class", MySqlDbType.UInt32, req.Class);
				MySqlParameter parno= TConnection.Parameter("@No", MySqlDbType.UByte, req.No);
				MySqlParameter parinst= TConnection.Parameter("@Inst", MySqlDbType.UInt16, req.Inst);
				MySqlParameter parper= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);

				MySqlParameter pardept= TConnection.Parameter("@SchedDept", MySqlDbType.UByte, 0);
				MySqlParameter pardoy= TConnection.Parameter("@Day", MySqlDbType.UByte, 0);
				MySqlParameter parstart= TConnection.Parameter("@Start", MySqlDbType.UByte, 0);

				using(PooledReaderCommand cmd= new PooledReaderCommand(db, out MySqlDataReader rd, out MySqlCommand xcmd,
					"SELECT `SchedDept`, `Day`, `Start` FROM `subj_sched` WHERE `subj_class`=@Class AND `No`=@No;", parclass, parno))
				{
					// The clash check runs only when the new instructor's IgnoreConflict flag is
					// false.
					bool iscfl= !TLookup.GetBoolean(xcmd, Lookup.Table_Inst, Lookup.Field_IgnoreConflict, req.Inst);

					while(rd.Read())
					{
						byte dept= rd.GetByte(0);
						byte day= rd.GetByte(1);
						byte start= rd.GetByte(2);

						pardept.Value= dept;
						pardoy.Value= day;
						parstart.Value= start;

						if(iscfl)
						{
							// A clash is any of the instructor's schedule lines in the same period
							// with the same SchedDept, Day and Start exactly. Example: a line at
							// Day 2, Start 5 clashes only with another Day 2, Start 5 line, not
							// with one that merely overlaps it. The first clash returns a message
							// and nothing is updated.
							object clash= TConnection.NewScalar(xcmd, "SELECT `id` FROM `subj_sched` WHERE `Instructor`=@Inst AND `Period`=@Period AND `SchedDept`=@SchedDept AND `Day`=@Day AND `Start`=@Start;",
															parinst, parper, pardept, pardoy, parstart);
							if(clash!=null)
							{
								string instr= TLookup.GetString(xcmd, Lookup.Table_Inst, Lookup.Field_Code, req.Inst);
								return TWebUtil.OkJson(Program.ConflictMsg(xcmd, clash, "Time professor "+instr+" has a conflict at the selected section schedule."));
							}
						}
					}

					// The instructor is written to the slot's schedule lines and the slot's class
					// row, then to every enrolled-subject row of the class whatever its slot. Last
					// comes the statement stored under resource string 72999, bound to @Inst and
					// @Class.
					TConnection.NewNonQuery(xcmd, "UPDATE `subj_sched` SET `Instructor`=@Inst WHERE `subj_class`=@Class AND `No`=@No;", parinst, parclass, parno);
					TConnection.NewNonQuery(xcmd, "UPDATE `subj_class` SET `Instructor`=@Inst WHERE `id`=@Class AND `No`=@No;", parinst, parclass, parno);
					TConnection.NewNonQuery(xcmd, "UPDATE `EnrolledSubject` SET `Instructor`=@Inst WHERE `subj_class`=@Class;", parclass, parinst);
					TConnection.NewNonQuery(xcmd, ResourceStrings.LookupString(72999), parinst, parclass);

					// The class code for the log line is read after the updates. The log records
					// the period, class code and new instructor id.
					string classcode= Program.ClassCode(Lookup.ClassCache.GetOrAdd(xcmd, req.Class).Code);
					TSql.UserAct(db, req.UserId, (byte)UserType.Admin, (byte)UserActForm.Class, (byte)UserActType.Edit, 0, string.Format("[{0}] Class [{1}]  >> Instructor [{2}]", req.Period, classcode, req.Inst));
				}

				return TWebUtil.OkJson(string.Empty);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// A nonzero MergeId removes the whole class and untangles its merge group. Otherwise only
		/// slot No is removed. Inst and Period name the load-units cache entry to clear.
		/// </summary>
		public class RequestDeleteSched
		{
			public uint Class;
			public byte No;
			public uint MergeId;
			public ushort Inst;
			public ushort Period;
			public ushort UserId;
		}

		//
		// POST: Admin/DeleteSched
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("deletesched")]
		public async Task<IHttpActionResult> DeleteSched()
		{
			try
			{
				RequestDeleteSched req= await TWebApi.TWebUtil.RequestJson<RequestDeleteSched>(Request);

				MySqlParameter parid= TConnection.Parameter("@Id", MySqlDbType.UInt32, req.Class);
				MySqlParameter parno= TConnection.Parameter("@No", MySqlDbType.UByte, req.No);

				MySqlParameter[] pars= { parid, parno };

				if(req.MergeId!=0)
				{
					// Each enrolled-subject row of this class is pointed at the value in its own
					// MergeParentId column. The cache entries for the class are then cleared.
					db.ExecNonQuery("UPDATE `EnrolledSubject` SET `subj_class`=`MergeParentId` WHERE `subj_class`=@Id;", parid);
					Lookup.ClassCache.Delete(req.Class, true);
					Lookup.ClassCountCache.Delete(req.Class, true);

					// This parameter reuses the name @Id but carries the merge parent's id.
					MySqlParameter parmother= TConnection.Parameter("@Id", MySqlDbType.UInt32, req.MergeId);

					// One class or none left under the parent means the group collapses. Every
					// MergeParentId pointing at it is set to 0, and the class and count cache
					// entries of the classes listed afterwards are cleared.
					if(Convert.ToInt32(db.ExecScalar("SELECT COUNT(*) FROM `subj_class` WHERE `MergeParentId`=@Id;", parmother))<=1)
					{
						db.ExecNonQuery("UPDATE `subj_class` SET `MergeParentId`=0 WHERE `MergeParentId`=@Id;", parmother);

						foreach(uint id in TSql.QueryIds(db, "SELECT `id` FROM `subj_class` WHERE `MergeParentId`=@Id OR `id`=@Id;", parmother))
						{
							Lookup.ClassCache.Delete(id, true);
							Lookup.ClassCountCache.Delete(id, true);
						}
					}
					else
					{
						// When the class being deleted is the parent itself and more than one
						// child remains, the first id returned by an unordered query becomes the
						// new parent. Every class that pointed at the deleted one is re-pointed to
						// it.
						if(req.Class==req.MergeId)
						{
							uint mother= Convert.ToUInt32(db.ExecScalar("SELECT `id` FROM `subj_class` WHERE `MergeParentId`=@Id;", parmother));
							db.ExecNonQuery("UPDATE `subj_class` SET `MergeParentId`=@NewId WHERE `MergeParentId`=@Id;",
								TConnection.Parameter("@NewId", MySqlDbType.UInt32, mother), parmother);

							foreach(uint id in TSql.QueryIds(db, "SELECT `id` FROM `subj_class` WHERE `MergeParentId`=@Id OR `id`=@Id;", parmother))
							{
								Lookup.ClassCache.Delete(id, true);
								Lookup.ClassCountCache.Delete(id, true);
							}
						}
					}

					// Every schedule line and class row for this id is deleted, whatever its slot
					// number. The instructor's load units for the period are then cleared from the
					// cache.
					db.ExecNonQuery("DELETE FROM `subj_sched` WHERE `subj_class`=@Id;", parid);
					db.ExecNonQuery("DELETE FROM `subj_class` WHERE `id`=@Id;", parid);
					Lookup.ClassCache.Delete(req.Class, true);
					Lookup.ClassCountCache.Delete(req.Class, true);
					Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst= req.Inst, Period= req.Period }, true);
					return TWebUtil.OkJson("class");
				}

				// Removing one slot takes four steps in order. Its schedule lines are deleted and
				// its students' slot is reset to 0. Its class row is deleted, and higher slots
				// move down by one. Example: deleting slot 2 of slots 1, 2, 3 leaves slots 1 and
				// 2.
				using(new PooledCommand(db, out MySqlCommand cmd))
				{
					TConnection.NewNonQuery(cmd, "DELETE FROM `subj_sched` WHERE `subj_class` = @Id AND `No` = @No;", pars);
					TConnection.NewNonQuery(cmd, "UPDATE `EnrolledSubject` SET `No` = '0' WHERE `subj_class` = @Id AND `No` = @No;", pars);
					TConnection.NewNonQuery(cmd, "DELETE FROM `subj_class` WHERE `id` = @Id AND `No` = @No;", pars);
					TConnection.NewNonQuery(cmd, "UPDATE `subj_class` SET `No` = `No` - 1 WHERE `id` = @Id AND `No`>@No;", pars);

					Lookup.ClassCache.Delete(req.Class, true);
					Lookup.ClassCountCache.Delete(req.Class, true);
					Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst= req.Inst, Period= req.Period }, true);

					string classcode= Program.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, req.Class).Code);
					TSql.UserAct(cmd, req.UserId, (byte)UserType.Admin, (byte)UserActForm.Class, (byte)UserActType.Delete, 0, string.Format("[{0}] Class [{1}]  >> Instructor [{2}]", req.Period, classcode, req.Inst));
				}

				return TWebUtil.OkJson("class");
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Sched empty only clears slot No's schedule lines. Otherwise the Lookup entries are
		/// inserted as day/start/end lines. Cond is a raw condition over subj_sched, used in all
		/// three conflict queries. DayTime is passed to AddSched and also written as the class
		/// Subject. Each Ignore flag that is nonzero skips its check.
		/// </summary>
		public class RequestSaveSched
		{
			public ushort Period;

			public uint Class;
			public ushort Section;
			public byte SectionIgnore;
			public ushort Inst;
			public byte InstIgnore;
			public ushort Room;
			public byte RoomIgnore;

			public string Sched;

			public ushort DayTime;
			public ushort LoadUnits;
			public ushort Hours;
			public byte Lab;
			public byte No;

			public SchedLookup[] Lookup;
			public string Cond;

			public ushort UserId;
		}

		//
		// POST: Admin/SaveSched
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("savesched")]
		public async Task<IHttpActionResult> SaveSched()
		{
			try
			{
				RequestSaveSched req= await TWebApi.TWebUtil.RequestJson<RequestSaveSched>(Request);

				MySqlParameter parper= TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period);
				MySqlParameter parclid= TConnection.Parameter("@Class", MySqlDbType.UInt32, req.Class);
				MySqlParameter parsect= TConnection.Parameter("@Section", MySqlDbType.UInt16, req.Section);
				MySqlParameter parinst= TConnection.Parameter("@Inst", MySqlDbType.UInt16, req.Inst);
				MySqlParameter parroom= TConnection.Parameter("@Room", MySqlDbType.UInt16, req.Room);
				MySqlParameter parnoty= TConnection.Parameter("@No", MySqlDbType.UByte, req.No);

				// Even after this delete, control goes on to the class update below. The class row
				// is still written when the schedule is cleared.
				if(req.Sched==string.Empty)
				{
					db.ExecNonQuery("DELETE FROM `subj_sched` WHERE `subj_class` = @Class AND `No` = @No;", parclid, parnoty);
				}
				else
				{
				// The conflict checks and the inserts run in one callback under the SaveSched
				// lock. The inserts take that lock's write lock, so check and insert are not
				// interleaved with another SaveSched call going through the same lock. The
				// callback returns an empty string when the lines were inserted, and otherwise a
				// JSON-encoded conflict message.
				string conflict= TUtil.LockInt.UpgradeableReadLock<string>((int)TLockInt.SaveSched, (TLock thelock)=>{
				
				using(new PooledCommand(db, out MySqlCommand cmd))
				{
					// The section, instructor and room checks run in that order. The first
					// conflict found is returned, and no schedule line is inserted.
					if(req.SectionIgnore==0)
					{
						object exists= TConnection.NewScalar(cmd, "SELECT `id` FROM `subj_class` WHERE `Section` = @Section AND `Period` = @Period AND `id` IN (SELECT `subj_class` FROM `subj_sched` WHERE "+req.Cond+") LIMIT 1;",
										parper, parsect);

						if(exists!=null)
						{
							return Jil.JSON.Serialize<string>(Program.ConflictMsg(cmd, exists, "conflict in assigned schedule and section schedule."));
						}
					}

					if(req.InstIgnore==0)
					{
						object exists= TConnection.NewScalar(cmd, "SELECT `subj_class` FROM `subj_sched` WHERE `subj_sched`.`Instructor` = @Inst AND `subj_sched`.`Period` = @Period AND ("+req.Cond+") LIMIT 1;",
										parper, parinst);

						if(exists!=null)
						{
							return Jil.JSON.Serialize<string>(Program.ConflictMsg(cmd, exists, "conflict in instructor's assigned schedule."));
						}
					}

					if(req.RoomIgnore==0)
					{
						object exists= TConnection.NewScalar(cmd, "SELECT `subj_class` FROM `subj_sched` WHERE `subj_sched`.`Room` = @Room AND `subj_sched`.`Period` = @Period AND ("+req.Cond+") LIMIT 1;",
										parper, parroom);

						if(exists!=null)
						{
							return Jil.JSON.Serialize<string>(Program.ConflictMsg(cmd, exists, "room schedule conflict."));
						}
					}

					// Slots 5 to 7 are Day, Start and End, and they are overwritten for each
					// Lookup entry in the loop. The other values stay fixed.
					MySqlParameter[] pars= 
					{
							parper, parclid, parsect, parinst, parroom,
							TConnection.Parameter("@Day", MySqlDbType.UByte, 0),
							TConnection.Parameter("@Start", MySqlDbType.UByte, 0),
							TConnection.Parameter("@End", MySqlDbType.UByte, 0),
							TConnection.Parameter("@Lab", MySqlDbType.UByte, req.Lab),
							parnoty,
						};

					using(thelock.WriteLock())
					{
						foreach(SchedLookup item in req.Lookup)
						{
							pars[5].Value= item.Day;
							pars[6].Value= item.Start;
							pars[7].Value= item.End;

							TConnection.NewNonQuery(cmd, "INSERT INTO `subj_sched`(`Period`, `subj_class`, `Instructor`, `Room`, `Day`, `Start`, `End`, `Lab`, `No`) "+
								" VALUES (@Period, @Class, @Inst, @Room, @Day, @Start, @End, @Lab, @No);" , pars);
						}
					}

					return string.Empty;
				}
				});

					// When there is a conflict it is returned at once. The class row, caches and
					// activity log are left untouched.
					if(conflict.Length>0)
						return TWebUtil.OkJson(conflict);
				}

				//
				// assign to class scheduling
				using(new PooledCommand(db, out MySqlCommand cmd))
				{
					// All slot rows of the class first get Subject=DayTime. The row for slot No is
					// then written with the subject id that AddSched returns.
					ushort subj= Program.AddSched(cmd, req.Sched, req.DayTime);
					TConnection.NewNonQuery(cmd, "UPDATE `subj_class` SET `Subject`=@SchedSubj WHERE `id`=@Class;",
						parclid, TConnection.Parameter("@SchedSubj", MySqlDbType.UInt16, req.DayTime));
					Lookup.ClassCache.Delete(req.Class, true);
					Lookup.ClassCountCache.Delete(req.Class, true);

					MySqlParameter[] pars= { parper, parclid, parinst, parroom,
						TConnection.Parameter("@Subject", MySqlDbType.UInt16, subj),
						TConnection.Parameter("@LoadUnits", MySqlDbType.UInt16, req.LoadUnits),
						TConnection.Parameter("@Hours", MySqlDbType.UInt16, req.Hours),
						TConnection.Parameter("@Lab", MySqlDbType.UByte, req.Lab),
						parnoty
					};

					// The slot row for (id, No) is inserted when it is missing and updated when it
					// exists.
					if(TConnection.NewScalar(cmd, "SELECT `id` FROM `subj_class` WHERE `id`=@Class AND `No`=@No;", parclid, parnoty)==null)
					{
						TConnection.NewNonQuery(cmd, "INSERT INTO `subj_class`(`Period`, `id`, `Instructor`, `Room`, `Subject`, `LoadUnits`, `Hours`, `Lab`, `No`) VALUES"+
							"(@Period, @Class, @Inst, @Room, @Subject, @LoadUnits, @Hours, @Lab, @No);" , pars);
					}
					else
					{
						TConnection.NewNonQuery(cmd, "UPDATE `subj_class` SET `Instructor`=@Inst, `Room`=@Room, `Subject`=@Subject, `LoadUnits`=@LoadUnits, "+
							"`Hours`=@Hours, `Lab`=@Lab WHERE `id`=@Class AND `No`=@No;", pars);
					}

					// The instructor is copied to every schedule line and enrolled-subject row of
					// the class, whatever the slot.
					TConnection.NewNonQuery(cmd, "UPDATE `subj_sched` SET `Instructor`=@Inst WHERE `subj_class`=@Class;", parclid, parinst);
					TConnection.NewNonQuery(cmd, "UPDATE `EnrolledSubject` SET `Instructor`=@Inst WHERE `subj_class`=@Class;", parinst, parclid);
					Lookup.InstLoadUnitsCache.Delete(new InstPeriodRec { Inst= req.Inst, Period= req.Period }, true);

					string classcode= Program.ClassCode(Lookup.ClassCache.GetOrAdd(cmd, req.Class).Code);
					TSql.UserAct(cmd, req.UserId, (byte)UserType.Admin, (byte)UserActForm.Class, (byte)UserActType.Add, 0, string.Format("[{0}] Class [{1}]  >> Instructor [{2}] Subject [{3}]", req.Period, classcode, req.Inst, subj));
				}

				return TWebUtil.OkJson("done");
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		public class RequestSaveDefaultPeriod
		{
			public ushort UserId;
			public ushort Period;
		}

		//
		// POST: Admin/SaveDefaultPeriod
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("savedefaultperiod")]
		public async Task<IHttpActionResult> SaveDefaultPeriod()
		{
			try
			{
				RequestSaveDefaultPeriod req= await TWebApi.TWebUtil.RequestJson<RequestSaveDefaultPeriod>(Request);

				MySqlParameter[] pars= { TConnection.Parameter("@Id", MySqlDbType.UInt16, req.UserId), TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period) };

				// After the update, the cached users row is deleted, so the new default period is
				// read on the user's next lookup.
				db.ExecNonQuery("UPDATE `users` SET `DefaultPeriod`=@Period WHERE `Id`=@Id;", pars);

				TLookup.DeleteRow(Lookup.Table_Users, req.UserId);

				return TWebUtil.OkNull();
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// Most fields map to one school_setup column each. SchedStart, SchedEnd and SchedQtrLong
		/// go to managersettings under UserId instead. ActInfo is the text written to the activity
		/// log.
		/// </summary>
		public class RequestSaveOptionsAdmin
		{
			public ushort UserId;
			public string ActInfo;
			public byte Govt;
			public uint School;
			public string Acronym;
			public string Region;
			public string RegionNo;
			public string Division;
			public string MenuColor;
			public byte IdleTimeout;
			public byte AdmDisNursery;
			public byte AdmDisCollege;
			public byte AdmDisPostBac;
			public byte AdmDisMasteral;
			public byte AdmDisDoctoral;
			public byte AdmDisLaw;
			public byte AdmDisTechVoc;
			public byte AdmDis2ndCrs;
			public byte AdmDis3rdCrs;
			public byte AdmDisPermit;
			public byte AdmFaceToFace;
			public ushort AdmMunicipality;
			public byte MajorMinor;
			public byte CheckPrereq;
			public uint EnrollMinBal;
			public byte EnrollChangeYear;
			public byte EnrollBlockFailed;
			public byte SchedStart;
			public byte SchedEnd;
			public byte SchedQtrLong;
			public byte SchedOnlyAssInst;
			public ushort ExpPayRec;
			public ushort GCashRec;
			public string AssTitle;
			public string AssNote;
			public string AssNoteStud;
			public string AssNoteReg;
			public string AssNoteImp;
			public byte AssDownPlan;
			public byte AssTotMisc;
			public byte AssTotLab;
			public byte AssTotOther;
			public byte AssTotSupp;
			public byte AssTotDisc;
			public byte AssParentFee;
			public byte AssPrevBal;
			public byte AssDownFirstPay;
			public byte AssApproved;
			public byte AssStudSign;
			public byte AssStudNote;
			public byte AssStmtAcct;
			public byte AssShowTfAmt;
			public byte AssShowDue;
			public byte AssLongSize;
			public byte StudHideAssess;
			public byte StudHideStmtAcct;
			public byte DisableAssPdfStud;
			public byte DisableAssCertStud;
			public ushort CoeHeight;
			public ushort CoeTopMargin;
			public byte CorTopMargin;
			public byte CorShowLogo;
			public byte ExamPermitLeft;
			public byte ExamPermitForm;
			public string UnifastCertFile;
			public byte UnifastCOE;
			public byte UnifastCnt;
			public byte JevSumDept;
			public byte OrAutoNo;
			public string GradeCodes;
			public string GradeCodeUnit;
			public string TorLastLine;
			public byte Year1Auto;
			public byte Year0Auto;
			public byte AddDropValidatedOnly;
			public byte AllowEnroll;
			public byte NoEvalNoEnroll;
			public byte DisableAdmission;
			public byte DisableEnrollAuto;
			public byte AutoRegular;
			public byte NoRoundGrade;
			public byte NoMissGrade;
			public byte EnrollHideNoSched;
			public byte EnableEnrollData;
			public byte AssessLock;
			public byte PayFailedSubj;
			public string RegOffice;
			public string RegName;
			public string RegPosition;
			public string RegLgu;
			public string RegAddr;
			public string RegPhone;
			public string RegWeb;
			public string Autonomy;
			public string AutonomyRes;
			public byte EditParentContact;
			public string Support;
		}

		//
		// POST: Admin/SaveOptionsAdmin
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("saveoptionsadmin")]
		public async Task<IHttpActionResult> SaveOptionsAdmin()
		{
			try
			{
				RequestSaveOptionsAdmin req= await TWebApi.TWebUtil.RequestJson<RequestSaveOptionsAdmin>(Request);

				// Each tuple gives the SET fragment, the parameter type and the value.
				// UpdateSqlPars joins them into upd and builds the matching pars. A new setting
				// needs both a request field and a tuple here.
				TSql.UpdateSqlPars("UPDATE `school_setup` SET ", new (string, MySqlDbType, object)[] {
					("`govt` = @govt", MySqlDbType.UByte, req.Govt),
					("`School` = @School", MySqlDbType.UInt24, req.School),
					("`Acronym` = @Acronym", MySqlDbType.VarChar, req.Acronym),
					("`Region` = @Region", MySqlDbType.VarChar, req.Region),
					("`RegionNo` = @RegionNo", MySqlDbType.VarChar, req.RegionNo),
					("`Division` = @Division", MySqlDbType.VarChar, req.Division),
					("`MenuColor` = @MenuColor", MySqlDbType.VarChar, req.MenuColor),
					("`IdleTimeout` = @IdleTimeout", MySqlDbType.UByte, req.IdleTimeout),
					("`AdmDisNursery` = @AdmDisNursery", MySqlDbType.UByte, req.AdmDisNursery),
					("`AdmDisCollege` = @AdmDisCollege", MySqlDbType.UByte, req.AdmDisCollege),
					("`AdmDisPostBac` = @AdmDisPostBac", MySqlDbType.UByte, req.AdmDisPostBac),
					("`AdmDisMasteral` = @AdmDisMasteral", MySqlDbType.UByte, req.AdmDisMasteral),
					("`AdmDisDoctoral` = @AdmDisDoctoral", MySqlDbType.UByte, req.AdmDisDoctoral),
					("`AdmDisLaw` = @AdmDisLaw", MySqlDbType.UByte, req.AdmDisLaw),
					("`AdmDisTechVoc` = @AdmDisTechVoc", MySqlDbType.UByte, req.AdmDisTechVoc),
					("`AdmDis2ndCrs` = @AdmDis2ndCrs", MySqlDbType.UByte, req.AdmDis2ndCrs),
					("`AdmDis3rdCrs` = @AdmDis3rdCrs", MySqlDbType.UByte, req.AdmDis3rdCrs),
					("`AdmDisPermit` = @AdmDisPermit", MySqlDbType.UByte, req.AdmDisPermit),
					("`AdmFaceToFace` = @AdmFaceToFace", MySqlDbType.UByte, req.AdmFaceToFace),
					("`AdmMunicipality` = @AdmMunicipality", MySqlDbType.UByte, req.AdmMunicipality),
					("`MajorMinor` = @MajorMinor", MySqlDbType.UByte, req.MajorMinor),
					("`CheckPrereq` = @CheckPrereq", MySqlDbType.UByte, req.CheckPrereq),
					("`EnrollMinimumBalance` = @EnrollMinimumBalance", MySqlDbType.UInt32, req.EnrollMinBal),
					("`EnrollChangeSchoolYearEnroll` = @EnrollChangeSchoolYearEnroll", MySqlDbType.UByte, req.EnrollChangeYear),
					("`EnrollBlockFailed` = @EnrollBlockFailed", MySqlDbType.UByte, req.EnrollBlockFailed),
					("`ExpPayRec` = @ExpPayRec", MySqlDbType.UInt16, req.ExpPayRec),
					("`GCashRec` = @GCashRec", MySqlDbType.UInt16, req.GCashRec),
					("`AssTextTitle` = @AssTextTitle", MySqlDbType.VarChar, req.AssTitle),
					("`AssTextNote` = @AssTextNote", MySqlDbType.VarChar, req.AssNote),
					("`AssTextNoteStud` = @AssTextNoteStud", MySqlDbType.VarChar, req.AssNoteStud),
					("`AssTextNoteReg` = @AssTextNoteReg", MySqlDbType.VarChar, req.AssNoteReg),
					("`AssTextNoteImp` = @AssTextNoteImp", MySqlDbType.VarChar, req.AssNoteImp),
					("`AssDownPlan` = @AssDownPlan", MySqlDbType.UByte, req.AssDownPlan),
					("`AssTotMisc` = @AssTotMisc", MySqlDbType.UByte, req.AssTotMisc),
					("`AssTotLab` = @AssTotLab", MySqlDbType.UByte, req.AssTotLab),
					("`AssTotOther` = @AssTotOther", MySqlDbType.UByte, req.AssTotOther),
					("`AssTotSupp` = @AssTotSupp", MySqlDbType.UByte, req.AssTotSupp),
					("`AssTotDisc` = @AssTotDisc", MySqlDbType.UByte, req.AssTotDisc),
					("`AssParentFee` = @AssParentFee", MySqlDbType.UByte, req.AssParentFee),
					("`AssPrevBal` = @AssPrevBal", MySqlDbType.UByte, req.AssPrevBal),
					("`AssDownFirstPay` = @AssDownFirstPay", MySqlDbType.UByte, req.AssDownFirstPay),
					("`AssApproved` = @AssApproved", MySqlDbType.UByte, req.AssApproved),
					("`AssStudSign` = @AssStudSign", MySqlDbType.UByte, req.AssStudSign),
					("`AssStudNote` = @AssStudNote", MySqlDbType.UByte, req.AssStudNote),
					("`AssStmtAcct` = @AssStmtAcct", MySqlDbType.UByte, req.AssStmtAcct),
					("`AssShowTfAmt` = @AssShowTfAmt", MySqlDbType.UByte, req.AssShowTfAmt),
					("`AssShowDue` = @AssShowDue", MySqlDbType.UByte, req.AssShowDue),
					("`AssLongSize` = @AssLongSize", MySqlDbType.UByte, req.AssLongSize),
					("`StudHideAssess` = @StudHideAssess", MySqlDbType.UByte, req.StudHideAssess),
					("`StudHideStmtAcct` = @StudHideStmtAcct", MySqlDbType.UByte, req.StudHideStmtAcct),
					("`DisableAssPdfStud` = @DisableAssPdfStud", MySqlDbType.UByte, req.DisableAssPdfStud),
					("`DisableAssCertStud` = @DisableAssCertStud", MySqlDbType.UByte, req.DisableAssCertStud),
					("`CoeHeight` = @CoeHeight", MySqlDbType.UInt16, req.CoeHeight),
					("`CoeTopMargin` = @CoeTopMargin", MySqlDbType.UInt16, req.CoeTopMargin),
					("`CorTopMargin` = @CorTopMargin", MySqlDbType.UByte, req.CorTopMargin),
					("`CorShowLogo` = @CorShowLogo", MySqlDbType.UByte, req.CorShowLogo),
					("`ExamPermitLeft` = @ExamPermitLeft", MySqlDbType.UByte, req.ExamPermitLeft),
					("`ExamPermitForm` = @ExamPermitForm", MySqlDbType.UByte, req.ExamPermitForm),
					("`UnifastCertFile` = @UnifastCertFile", MySqlDbType.VarChar, req.UnifastCertFile),
					("`UnifastCOE` = @UnifastCOE", MySqlDbType.UByte, req.UnifastCOE),
					("`UnifastCnt` = @UnifastCnt", MySqlDbType.UByte, req.UnifastCnt),
					("`JevSumDept` = @JevSumDept", MySqlDbType.UByte, req.JevSumDept),
					("`OrAutoNo` = @OrAutoNo", MySqlDbType.UByte, req.OrAutoNo),
					("`GradeCodes` = @GradeCodes", MySqlDbType.VarChar, req.GradeCodes),
					("`GradeCodeUnit` = @GradeCodeUnit", MySqlDbType.VarChar, req.GradeCodeUnit),
					("`TorLastLine` = @TorLastLine", MySqlDbType.VarChar, req.TorLastLine),
					("`Year1Auto` = @Year1Auto", MySqlDbType.UByte, req.Year1Auto),
					("`Year0Auto` = @Year0Auto", MySqlDbType.UByte, req.Year0Auto),
					("`AddDropValidatedOnly` = @AddDropValidatedOnly", MySqlDbType.UByte, req.AddDropValidatedOnly),
					("`AllowEnroll` = @AllowEnroll", MySqlDbType.UByte, req.AllowEnroll),
					("`NoEvalNoEnroll` = @NoEvalNoEnroll", MySqlDbType.UByte, req.NoEvalNoEnroll),
					("`DisableAdmission` = @DisableAdmission", MySqlDbType.UByte, req.DisableAdmission),
					("`DisableEnrollAuto` = @DisableEnrollAuto", MySqlDbType.UByte, req.DisableEnrollAuto),
					("`AutoRegular` = @AutoRegular", MySqlDbType.UByte, req.AutoRegular),
					("`NoRoundGrade` = @NoRoundGrade", MySqlDbType.UByte, req.NoRoundGrade),
					("`NoMissGrade` = @NoMissGrade", MySqlDbType.UByte, req.NoMissGrade),
					("`EnrollHideNoSched` = @EnrollHideNoSched", MySqlDbType.UByte, req.EnrollHideNoSched),
					("`EnableEnrollData` = @EnableEnrollData", MySqlDbType.UByte, req.EnableEnrollData),
					("`AssessLock` = @AssessLock", MySqlDbType.UByte, req.AssessLock),
					("`PayFailedSubj` = @PayFailedSubj", MySqlDbType.UByte, req.PayFailedSubj),
					("`RegOffice` = @RegOffice", MySqlDbType.VarChar, req.RegOffice),
					("`RegName` = @RegName", MySqlDbType.VarChar, req.RegName),
					("`RegPosition` = @RegPosition", MySqlDbType.VarChar, req.RegPosition),
					("`RegLgu` = @RegLgu", MySqlDbType.VarChar, req.RegLgu),
					("`RegAddr` = @RegAddr", MySqlDbType.VarChar, req.RegAddr),
					("`RegPhone` = @RegPhone", MySqlDbType.VarChar, req.RegPhone),
					("`RegWeb` = @RegWeb", MySqlDbType.VarChar, req.RegWeb),
					("`Autonomy` = @Autonomy", MySqlDbType.VarChar, req.Autonomy),
					("`AutonomyRes` = @AutonomyRes", MySqlDbType.VarChar, req.AutonomyRes),
					("`EditParentContact` = @EditParentContact", MySqlDbType.UByte, req.EditParentContact),
					("`Support` = @Support", MySqlDbType.VarChar, req.Support),
					("`SchedOnlyAssInst` = @SchedOnlyAssInst", MySqlDbType.VarChar, req.SchedOnlyAssInst) },
					out string upd, out MySqlParameter[] pars);

				db.ExecNonQuery(upd, pars);
				// The cached setup row 1 is deleted, so AdmReq and other readers of that row see
				// the new values.
				TLookup.DeleteRow(Lookup.Table_Setup, 1);
				// A new managersettings row is written on every save, keyed by the user id.
				db.ExecNonQuery("INSERT INTO `managersettings` (`Id`, `SchedStart`, `SchedEnd`, `qtrlong`) VALUES(@UserId, @Start, @End, @qtrlong);", 
					TConnection.Parameter("@UserId", MySqlDbType.UInt16, req.UserId),
					TConnection.Parameter("@Start", MySqlDbType.UByte, req.SchedStart),
					TConnection.Parameter("@End", MySqlDbType.UByte, req.SchedEnd),
					TConnection.Parameter("@qtrlong", MySqlDbType.UByte, req.SchedQtrLong));

				// The user's cached row is deleted because the schedule settings just written
				// belong to that user.
				TLookup.DeleteRow(Lookup.Table_Users, req.UserId);

				TSql.UserAct(db, req.UserId, (byte)UserType.Admin, (byte)UserActForm.Options, (byte)UserActType.Edit, 0, req.ActInfo);

				return TWebUtil.OkNull();
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		public class RequestSaveOptionsInst
		{
			public ushort UserId;
			public ushort Period;
		}

		//
		// POST: Admin/SaveOptionsInst
		[TWebApi.BasicAuthenticationFilter]
		[HttpPost, Route("saveoptionsinst")]
		public async Task<IHttpActionResult> SaveOptionsInst()
		{
			try
			{
				RequestSaveOptionsInst req= await TWebApi.TWebUtil.RequestJson<RequestSaveOptionsInst>(Request);
				db.ExecNonQuery("UPDATE `instructor` SET `DefaultPeriod`=@Period WHERE `Id`=@UserId;",
						TConnection.Parameter("@UserId", MySqlDbType.UInt16, req.UserId), TConnection.Parameter("@Period", MySqlDbType.UInt16, req.Period));
					// Deleting the cached instructor row makes the new default period take effect
					// on the next lookup.
					TLookup.DeleteRow(Lookup.Table_Inst, req.UserId);
				return Ok<object>(null);
			}
			catch(Exception ex)
			{
				return new TWebApi.ErrorResult(ex);
			}
		}

		/// <summary>
		/// One admission course as held in ObjectCache. With MessagePackObject(false) members are
		/// written by the integer keys shown, not by name, so renumbering a key changes the stored
		/// layout.
		/// </summary>
		[MessagePack.MessagePackObject(false)]
		public struct AdmReqCrs
		{
			[MessagePack.Key(0)]
			public ushort Course;
			[MessagePack.Key(1)]
			public byte Level;
		}

		/// <summary>
		/// One admission requirement as held in ObjectCache, keyed by integer in the same way.
		/// ExAdmReq holds the ExamAdm column.
		/// </summary>
		[MessagePack.MessagePackObject(false)]
		public struct AdmReqRec
		{
			[MessagePack.Key(0)]
			public byte Level;
			[MessagePack.Key(1)]
			public ushort Course;
			[MessagePack.Key(2)]
			public byte DocType;
			[MessagePack.Key(3)]
			public byte Type;
			[MessagePack.Key(4)]
			public byte Foreigner;
			[MessagePack.Key(5)]
			public byte Upload;
			[MessagePack.Key(6)]
			public string Code;
			[MessagePack.Key(7)]
			public string Name;
			[MessagePack.Key(8)]
			public byte ExAdmReq;
		}
	}
}
