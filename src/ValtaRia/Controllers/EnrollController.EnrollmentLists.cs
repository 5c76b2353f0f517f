using Jil;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;
using static ValtaRia.Account;
using static ValtaRia.Lookup;

namespace ValtaRia.Controllers
{
	public partial class EnrollController : ApiController
	{
		/// <summary>
		/// Lists students from stud_history in PrevPeriod, filtered by the nonzero level, dept,
		/// course and year, who have no elc_enrolled row in Period. Each row is code, name, course
		/// code, year, CpNo, email, section.
		/// </summary>
		public async Task<IHttpActionResult> PostRetrieveElcDiscontinuedSub()
		{
			try
			{
				RequestDiscontinuedList req = await TWebUtil.RequestJson<RequestDiscontinuedList>(Request);

				// One period parameter serves both queries. Its value is set to Period before the
				// first and to PrevPeriod before the second, so that order must be kept.
				MySqlParameter period = TConnection.Parameter(Field_Period, MySqlDbType.UInt16, 0);
				MySqlParameter level = TConnection.Parameter(Field_Level, MySqlDbType.UByte, req.Level);
				MySqlParameter dept = TConnection.Parameter(Field_Dept, MySqlDbType.UByte, req.Dept);
				MySqlParameter course = TConnection.Parameter("@_course", MySqlDbType.UInt16, req.Course);
				MySqlParameter year = TConnection.Parameter(Field_Year, MySqlDbType.UByte, req.Year);

				// Each filter is added only when its request value is nonzero, so 0 means no
				// filter on that field. All five parameters are still passed to the query.
				string condWhere = String.Empty;
				TString.AddAnd(ref condWhere, "level=@_level", req.Level != 0, true);
				TString.AddAnd(ref condWhere, "dept=@_dept", req.Dept != 0, true);
				TString.AddAnd(ref condWhere, "course=@_course", req.Course != 0, true);
				TString.AddAnd(ref condWhere, "year=@_year", req.Year != 0, true);

				HashSet<uint> enrolled = new HashSet<uint>();
				
				period.Value = req.Period;
				using (new PooledReader(Connection, out MySqlDataReader rdr, "select stud_id from elc_enrolled where " + Field_Period + "=@_period",
						period))
				{
					while (rdr.Read())
						enrolled.Add(rdr.GetUInt32(0));
				}

				CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
				List<string[]> reply = new List<string[]>();

				period.Value = req.PrevPeriod;

				using (new PooledReaderCommand(Connection, out MySqlDataReader r, out MySqlCommand cmd, "select " + Field_Id + "," + Field_Course + "," + Field_Year + "," + Field_Section
						+ " from stud_history where " + Field_Period + "=@_period" + condWhere,
						period, level, dept, course, year))
				{
					while (r.Read())
					{
						uint studId = r.GetUInt32(0);
						// Students already enrolled in Period are left out.
						if (enrolled.Contains(studId))
							continue;

						ushort studCourse = r.GetUInt16(1);
						byte studYear = r.GetByte(2);
						byte section = r.GetByte(3);

						SubCacheRec sub = subCache.GetOrAdd(cmd, studId);
						reply.Add(new string[7] { sub.Code, sub.Name, TLookup.GetString(cmd, Table_Course, Field_Code, studCourse), studYear.ToString(), sub.CpNo,
								sub.Email, section.ToString() });
					}
				}

				return TWebUtil.OkJson(reply);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		public async Task<IHttpActionResult> PostRetrieveElcEnrollmentList()
		{
			try
			{
				RequestEnrollmentList req = await TWebUtil.RequestJson<RequestEnrollmentList>(Request);
				return TWebUtil.OkJson(Enroll.RetrieveEnrollmentList(Connection, req));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// One payment schedule entry: the detail name and its End value.
		/// </summary>
		public class NameDateRec
		{
			public string Name;
			public int Date;
		};

		/// <summary>
		/// Returns the master list and, when PaySched is set, the distinct name and end pairs from
		/// the downpayment plans that match the filters. A 0 in a plan field matches any value.
		/// </summary>
		public async Task<IHttpActionResult> PostRetrieveElcEnrollmentListPaySched()
		{
			try
			{
				RequestEnrolledListPaySched req = await TWebUtil.RequestJson<RequestEnrolledListPaySched>(Request);
				List<Enroll.MasterListRec> masterList = Enroll.GetMasterList(Connection, req.Period, req.Level, req.Dept, req.Course, req.Year);

				DownDictRec downDict = Account.RetrieveDown(Connection, req.Period);
				List<NameDateRec> nameDates = new List<NameDateRec>();
				
				if (req.PaySched)
				{
					foreach (DownRec downRec in downDict.Down)
					{
						if (downRec.Level == 0 || downRec.Level == req.Level)
							if (downRec.Dept == 0 || downRec.Dept == req.Dept)
								if (downRec.Course == 0 || downRec.Course == req.Course)
									if (downRec.Year == 0 || downRec.Year == req.Year)
									{
										// A plan with no detail entries adds nothing.
										if (downDict.DownDet.TryGetValue(downRec.Id, out var downDets))
											foreach (DownDetRec downDet in downDets)
											{
												// Entries are distinct on name and date together.
												// The same name with two end dates gives two
												// entries; the same pair from two plans gives one.
												if (nameDates.FindIndex(a => a.Name == downDet.Name && a.Date == downDet.End) == -1)
													nameDates.Add(new NameDateRec() { Name = downDet.Name, Date = downDet.End });
											}
									}
					}
				}

				return TWebUtil.OkJson(new ScheduleListPair<List<Enroll.MasterListRec>, List<NameDateRec>>(masterList, nameDates));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// Groups enrolled-subject rows into one record per student, with subject and nationality
		/// lookups. Grades are added only when Grades is set.
		/// </summary>
		public async Task<IHttpActionResult> PostRetrieveElcEnrollmentListChed()
		{
			try
			{
				RequestEnrollmentListChed req = await TWebUtil.RequestJson<RequestEnrollmentListChed>(Request);
				ushort period = req.Period;

				CacheUIntKey<SubjectCacheRec> subjectCache = Lookup.SubjectCache;
				CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;
				
				// The set stays null when Discount is 0 and is only read when doDiscounts is true.
				HashSet<uint> discounts = null;
				bool doDiscounts = req.Discount != 0;
				if (doDiscounts)
				{
					discounts = new HashSet<uint>();

					using (new PooledReader(Connection, out MySqlDataReader rdr, "select stud_id from stud_discounts where " + Field_Period + "=@_period and discount!=@_disc",
						TConnection.Parameter(Field_Period, MySqlDbType.UInt16, period),
						TConnection.Parameter("@_disc", MySqlDbType.UInt16, req.Discount)))
					{
						while (rdr.Read())
							discounts.Add(rdr.GetUInt32(0));
					}
				}

				// A curStudId of 0 means no student is in progress. Grouping relies on all rows of
				// one student arriving consecutively; a split run would add that student more than
				// once.
				uint curStudId = 0;
				byte curYear = 0;
				ushort curCourse = 0;
				List<SubjectUnitsRec> subjectUnits = new List<SubjectUnitsRec>();

				Enroll.MasterListWhere(period, req.Level, req.Dept, req.Course, req.Year, false, out string cond, out List<MySqlParameter> parameters);
				int maxUnits = 0;
				List<SubNameUnitsRec> subNameUnits = new List<SubNameUnitsRec>();
				Dictionary<ushort, CodeNameRec> subjDictionary = new Dictionary<ushort, CodeNameRec>();
				Dictionary<ushort, string> nationDictionary = new Dictionary<ushort, string>();
				Dictionary<ushort, string> courseDictionary = new Dictionary<ushort, string>();
				
				using (new PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd, "select elc_enrolled.stud_id," + Field_Course + "," + Field_Year + "," + Field_Section 
						+ ",subj_id," + Field_Units + " from elc_enrolled inner join elc_enrolled_sub on elc_enrolled_sub.stud_id=elc_enrolled.stud_id where "
						+ Field_Period + "=@_period" + cond 
						+ " order by " + Field_Gender + ",code,subj_code",
					parameters.ToArray()))
				{
					while (rdr.Read())
					{
						uint studId = rdr.GetUInt32(0);
						ushort course = rdr.GetUInt16(1);
						byte year = rdr.GetByte(2);

						ushort subj = rdr.GetUInt16(4);
						ushort units = rdr.GetUInt16(5);

						// Filtered rows are skipped before the subject lookup, so their subjects
						// do not enter subjDictionary.
						if (doDiscounts)
							if (!discounts.Contains(studId))
								continue;

						if (!subjDictionary.ContainsKey(subj))
						{
							SubjectCacheRec subjRec = subjectCache.GetOrAdd(cmd, subj);
							subjDictionary.Add(subj, new CodeNameRec() { Code = subjRec.Code, Name = subjRec.Name });
						}

						if (studId == curStudId)
							subjectUnits.Add(new SubjectUnitsRec() { Subject = subj, Units = units });
						else
						{
							// A new id closes the previous student's group.
							if (curStudId != 0)
							{
								SubCacheRec subRec = subCache.GetOrAdd(cmd, curStudId);
								Enroll.AddNationalityDict(cmd, nationDictionary, subRec.Nationality);
								Enroll.AddCourseNameDict(cmd, courseDictionary, curCourse);

								subNameUnits.Add(new SubNameUnitsRec() { Id = curStudId, Code = subRec.Code, Name = subRec.Name, MName = subRec.MiddleName, Sex = subRec.Sex, Nationality = subRec.Nationality,
										Course = curCourse, Year = curYear, Subjects = subjectUnits });
								// maxUnits counts subjects, not units. Students with 5 and 7
								// subjects give 7.
								if (subjectUnits.Count > maxUnits)
									maxUnits = subjectUnits.Count;
							}

							// A new list is created rather than cleared, because the previous list
							// now belongs to the record just added.
							subjectUnits = new List<SubjectUnitsRec>() { new SubjectUnitsRec() { Subject = subj, Units = units } };

							curStudId = studId;
							curYear = year;
							curCourse = course;
						}
					}

					// The last group has no following id to close it, so it is added here. An
					// empty result adds nothing and leaves maxUnits at 0.
					if (curStudId != 0)
					{
						SubCacheRec subRec = subCache.GetOrAdd(cmd, curStudId);
						Enroll.AddNationalityDict(cmd, nationDictionary, subRec.Nationality);
						Enroll.AddCourseNameDict(cmd, courseDictionary, curCourse);

						subNameUnits.Add(new SubNameUnitsRec() { Id = curStudId, Code = subRec.Code, Name = subRec.Name, MName = subRec.MiddleName, Sex = subRec.Sex, Nationality = subRec.Nationality,
								Course = curCourse, Year = curYear, Subjects = subjectUnits });
						if (subjectUnits.Count > maxUnits)
							maxUnits = subjectUnits.Count;
					}
				}
				
				Dictionary<ulong, ElcGradeRec> gradesDictionary = null;

				if (req.Grades)
				{
					gradesDictionary = new Dictionary<ulong, ElcGradeRec>();

					// This replaces the master-list condition. Only the level and course filters
					// apply to the grades.
					cond = "elc_grades." + Field_Period + "=@_period and elc_enrolled." + Field_Period + "=@_period";
					MySqlParameter p1 = TConnection.Parameter(Field_Period, MySqlDbType.UInt16, period),
							p2 = TConnection.Parameter(Field_Level, MySqlDbType.UByte, req.Level),
							p3 = TConnection.Parameter(Field_Course, MySqlDbType.UInt16, req.Course);
					TString.AddAnd(ref cond, Field_Level + "=@_level", req.Level != 0, false);
					TString.AddAnd(ref cond, Field_Course + "=@_course", req.Course != 0, false);
					using (new PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd, "select elc_grades.stud_id,subj_id," + Field_GradeP + "," + Field_Grade + "," + Field_Remarks + "," + Field_PreGrade + "," + Field_PreRem + " from " +
							"(elc_grades inner join elc_enrolled on elc_enrolled.stud_id=elc_grades.stud_id) " +
							"inner join (stud_curriculum inner join stud_curriculum_terms on stud_curriculum_terms.scurr_key=stud_curriculum.scurr_key and " +
							Field_Term + ">0) on stud_curriculum.stud_id=elc_grades.stud_id and subj_id=" +
							Field_Subject + " where " + cond, p1, p2, p3))
					{
						while (rdr.Read())
						{
							uint studId = rdr.GetUInt32(0);
							ushort subjId = rdr.GetUInt16(1);
							ushort gradeP = rdr.GetUInt16(2);
							ushort grade = rdr.GetUInt16(3);
							byte rem = rdr.GetByte(4);
							ushort preGrade = rdr.GetUInt16(5);
							byte preRem = rdr.GetByte(6);

							SubjectCacheRec subj = subjectCache.GetOrAdd(cmd, subjId);
							// Grades for subjects not found in the cache are left out.
							if (subj != null)
							{
								// Subject ids are at most 65535, below 100000, so each pair gets
								// its own key. Student 1234 with subject 56 gives 123400056.
								ulong studSubj = studId * 100000UL + subjId;
								// A later row for the same student and subject overwrites the
								// earlier one.
								gradesDictionary[studSubj] = new ElcGradeRec() { GradeP = gradeP, Grade = grade, Remark = rem, PreGrade = preGrade, PreRem = preRem, Enclose = subj.Enclose };
							}
						}
					}
				}

				return TWebUtil.OkJson(new SubNameUnitsBundle<List<SubNameUnitsRec>, Dictionary<ushort, CodeNameRec>, Dictionary<ushort, string>, Dictionary<ushort, string>, Dictionary<ulong, ElcGradeRec>, int>
						(subNameUnits, subjDictionary, courseDictionary, nationDictionary, gradesDictionary, maxUnits));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		public async Task<IHttpActionResult> PostWebMailAcctList()
		{
			try
			{
				RequestWebMailAcctList req = await TWebUtil.RequestJson<RequestWebMailAcctList>(Request);

				string cond = "where period=" + req.Period.ToString();

				if (req.Level != 0)
					cond += " and level=" + req.Level.ToString();
				if (req.Dept != 0)
					cond += " and dept=" + req.Dept.ToString();
				if (req.Course != 0)
					cond += " and course=" + req.Course.ToString();
				if (req.Year != 0)
					cond += " and year=" + req.Year.ToString();
				cond += req.Cond;

				List<string[]> reply = new List<string[]>();
				CacheUIntKey<SubCacheRec> subCache = Lookup.SubCache;

				using (new PooledReaderCommand(Connection, out MySqlDataReader rdr, out MySqlCommand cmd, "select stud_id,dept,course,year,gender from elc_enrolled " + cond))
				{
					while (rdr.Read())
					{
						// Columns are given name, middle name, family name, an empty field, birth
						// date, code, dept code, course code, year and gender.
						string[] entry = new string[10];

						SubCacheRec sub = subCache.GetOrAdd(cmd, rdr.GetUInt32(0));
						if (sub != null)
						{
							// The parsed middle name is not used; MiddleName from the record is
							// used instead.
							TString.ParseName(sub.Name, out string family, out string given, out string middle);
							entry[0] = given;
							entry[1] = sub.MiddleName;
							entry[2] = family;
							entry[3] = string.Empty;
						}
						else
							entry[0] = entry[1] = entry[2] = entry[3] = string.Empty;

						entry[4] = sub != null ? sub.BirthDate.ToString() : string.Empty;
						entry[5] = sub != null ? sub.Code : string.Empty;
						entry[6] = TLookup.GetString(cmd, Table_Dept, Field_Code, rdr.GetByte(1));
						entry[7] = TLookup.GetString(cmd, Table_Course, Field_Code, rdr.GetUInt16(2));
						entry[8] = rdr.GetByte(3).ToString();
						entry[9] = rdr.GetInt32(4).ToString();	// gender

						reply.Add(entry);
					}
				}

				return TWebUtil.OkJson(reply);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		public async Task<IHttpActionResult> PostClassStudentsFields()
		{
			try
			{
				RequestClassStudentsFields req = await TWebUtil.RequestJson<RequestClassStudentsFields>(Request);

				Enroll.ClassMergeCond(req.ClassId, req.MergeIn, out string tables, out MySqlParameter parameter, "stud_id");
				List<string[]> result = Enroll.RetrieveClassStudentsFields(Connection, tables, parameter, req.AddFields, req.OrderBy);

				// The list is serialized with Jil and returned through Ok, not through OkJson.
				return Ok(JSON.Serialize<List<string[]>>(result));
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}
	}
}
