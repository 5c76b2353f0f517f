using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using TLookup = TWebApi.TLookup;


namespace ValtaRia.Controllers
{

	public partial class EnrollController: ApiController
	{
		/// <summary>
		/// Stores the request's status and user. Only Status 1 goes on to add or drop the class.
		/// Any other status returns 1 after the update alone. Status 1 returns 1 when a row was
		/// added or removed, else 0.
		/// </summary>
		public async Task<IHttpActionResult> ReqAddDrop()
		{
			try
			{
				var req = await TWebUtil.RequestJson<RequestReqAddDrop>(Request);
				var parameter = TConnection.Parameter("@Id", MySqlDbType.UInt32, req.Id);
				var parameterEnrollNo = TConnection.Parameter("@EnrollNo", MySqlDbType.UInt32, req.EnrollNo);
				var parameterClassId = TConnection.Parameter("@ClassId", MySqlDbType.UInt32, req.ClassId);
				var parameterStatus = TConnection.Parameter("@Status", MySqlDbType.UByte, req.Status);
				var parameterUserId = TConnection.Parameter("@UserId", MySqlDbType.UInt16, req.UserId);
				var parameterOne = TConnection.Parameter("@One", MySqlDbType.UByte, (byte)1);
			
				Connection.ExecNonQuery("UPDATE addrops SET status = @Status, userid = @UserId WHERE id = @Id", parameterStatus, parameterUserId, parameter, parameterOne);
				
				if (req.Status != 1) return TWebUtil.OkJson(1);
				
				// The branch depends on whether the class row exists. An add happens only when it
				// is absent and a drop only when it is present, so a repeated request changes
				// nothing and returns 0.
				object obj = Connection.ExecScalar("SELECT id FROM enrolled WHERE no = @EnrollNo AND classid = @ClassId", parameterEnrollNo,
					parameterClassId);
				var subId = 0u;
				var period = 0;
				ValtaRia.PooledReader pooledReader;
				MySqlDataReader reader;
				// Student and period of the enrolment number; both stay 0 when it has no row.
				using (pooledReader =
				       new ValtaRia.PooledReader(Connection, out reader, "SELECT sub, period FROM enrollno WHERE id = @EnrollNo", parameterEnrollNo))
				{
					if (reader.Read())
					{
						subId = reader.GetUInt32(0);
						period = reader.GetUInt16(1);
					}
				}

				byte success = 0;
				AddDropType num = (AddDropType)req.Type;
				switch (num)
				{
					case AddDropType.AddSubject:
					case AddDropType.CrossEnroll:
						if (obj == null)
						{
							// The new row gets pf 2, so it never counts in the pf < 1 check below.
							Connection.ExecNonQuery(
								"INSERT INTO enrolled SET id = 0, no = @EnrollNo, subid = 0, classid = @ClassId, addtype = 0, pf = 2",
								parameterEnrollNo, parameterClassId);
							// Both the class count and this enrolment's class list are cached.
							// Both are dropped so other readers see the new row.
							Lookup.ClassCountCache.Delete(req.ClassId, notifyOthers: true);
							TLookup.DeleteObject(Lookup.Object_EnrolledClasses, req.EnrollNo);
							// Logged against the student and period; the fifth argument is 1 here
							// and 3 for a drop.
							TSql.UserAct(Connection, (uint)req.UserId, 2, req.ActForm, 1, subId, $"Period: {period} - Class: {req.ClassId}");
							success = 1;
						}

						break;
					case AddDropType.DropSubject:
						if (obj != null)
						{
							Connection.ExecNonQuery("DELETE FROM enrolled WHERE no = @EnrollNo AND classid = @ClassId", parameterEnrollNo,
								parameterClassId);
							Lookup.ClassCountCache.Delete(req.ClassId, notifyOthers: true);
							TLookup.DeleteObject(Lookup.Object_EnrolledClasses, req.EnrollNo);
							TSql.UserAct(Connection, (uint)req.UserId, 2, req.ActForm, 3, subId, $"Period: {period} - Class: {req.ClassId}");
							success = 1;
						}

						break;
				}

				if (success == 1)
				{
					// Validated becomes 1 when some class of this enrolment still has pf below 1.
					// With no such row the scalar is null.
					var val = TConvert.ToByte(Connection.ExecScalar("SELECT 1 FROM enrolled WHERE no = @EnrollNo AND pf < @One LIMIT 1", parameterEnrollNo, parameterOne));
					Connection.ExecNonQuery("UPDATE enrollno SET validated = @Validated WHERE id = @EnrollNo",
						TConnection.Parameter("@Validated", MySqlDbType.UByte, val),
						parameterEnrollNo);
					AssessError sem;
					// The assessment is recomputed after every successful add or drop.
					Account.ComputeAssess(Connection, subId, (ushort)period, out sem);
				}

				return TWebUtil.OkJson(success);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// Classes of a student's enrolment in a period, ten strings each, with the enrolment's
		/// status. Returns null when the student has no enrolment number there.
		/// </summary>
		public async Task<IHttpActionResult> ReqEnrolledSubjList()
		{
			try
			{
				var requestEnrolledSubjList = await TWebUtil.RequestJson<RequestEnrolledSubjList>(Request);
				var enrollNo = Enroll.GetEnrollNo(Connection, requestEnrolledSubjList.Sub, requestEnrolledSubjList.Period);
				if (enrollNo == 0) return TWebUtil.OkNull();
				
				var enrollNoRec = Lookup.EnrollNoCache.GetOrAddX(enrollNo);
				var cache = Lookup.ClassCache;
				var subjCache = Lookup.SubjectCache;
			
				List<string[]> classes = new List<string[]>();
				PooledReaderCommand pooledReaderCommand = null;
				try
				{
					MySqlDataReader reader;
					MySqlCommand cmd;
					pooledReaderCommand = new ValtaRia.PooledReaderCommand(Connection, out reader, out cmd,
						"SELECT classid, schedid, roomid, instid FROM enrolled WHERE no = @EnrollNo",
						TConnection.Parameter("@EnrollNo", MySqlDbType.UInt32, enrollNo));
					var reader1 = new ValtaRia.MyReader(reader);
					while (reader.Read())
					{
						uint classId = reader.GetUInt32(0);
						ushort schedId = reader1.GetUInt16(1);
						ushort roomId = reader1.GetUInt16(2);
						ushort instId = reader1.GetUInt16(3);
						var classCache = cache.GetOrAdd(cmd, classId);
						var subjRec = subjCache.GetOrAdd(cmd, classCache.Subject);
						// Units are kept in hundredths, so 350 becomes 3.50M before being
						// formatted to one decimal.
						classes.Add(new[]
						{
							classCache.Code,
							subjRec.Code,
							subjRec.Name,
							TString.FormatNo(classCache.Units / 100.00M, 1, false, false),
							TLookup.GetString(cmd, Lookup.Table_Sched, Lookup.Field_Name, schedId),
							TLookup.GetString(cmd, Lookup.Table_Room, Lookup.Field_Code, roomId),
							TLookup.GetString(cmd, Lookup.Table_Inst, Lookup.Field_CallName, instId),
							TLookup.GetString(cmd, Lookup.Table_Section, Lookup.Field_Code, classCache.Section),
							classCache.Subject.ToString(),
							classId.ToString()
						});
					}
				}
				finally
				{
					pooledReaderCommand?.Dispose();
				}
				
				
				// timeId is the server's current time at the moment of the reply.
				return TWebUtil.OkJson(new
				{
					classes = classes,
					validated = enrollNoRec.Validated,
					cancelled = enrollNoRec.Cancelled,
					dept = TLookup.GetStringX(Lookup.Table_Dept, Lookup.Field_Name, enrollNoRec.Dept),
					course = TLookup.GetStringX(Lookup.Table_Course, Lookup.Field_Name, enrollNoRec.Course),
					year = enrollNoRec.Year,
					date = enrollNoRec.Date,
					timeId = TDateTime.NowInt()
				});
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}
		
		
		/// <summary>
		/// Returns 1 when any schedule in the period offers the subject, else 0.
		/// </summary>
		public async Task<IHttpActionResult> ReqSubjectOffered()
		{
			try
			{
				var requestSubjectOffered = await TWebUtil.RequestJson<RequestSubjectOffered>(Request);
				var num = Connection.ExecScalar("SELECT schedule.id FROM schedule INNER JOIN scheduled ON schedule.id = scheduled.schedid WHERE scheduled.period = @Period AND scheduled.subid = @Subid LIMIT 1", TConnection.Parameter("@Period", MySqlDbType.UInt16, requestSubjectOffered.Period),
					TConnection.Parameter("@Subid", MySqlDbType.UInt16, requestSubjectOffered.Subject));
				return Ok(num != null ? 1 : 0);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// Returns 1 when the level and course have no enrolment period, and 2 when the student has
		/// no enrolment number in it. Returns 3 when setup allows add/drop on validated enrolments
		/// only and this one is not validated.
		/// </summary>
		public async Task<IHttpActionResult> ReqEnrolledSubjIds()
		{
			try
			{
				var requestEnrolledSubjIds = await TWebUtil.RequestJson<RequestEnrolledSubjIds>(Request);
				Enroll.GetEnrollPeriod(Connection, requestEnrolledSubjIds.Level, requestEnrolledSubjIds.Course, out var defaultPeriodId, out var coursePeriodType);
				if (defaultPeriodId == 0)
					return TWebUtil.OkJson(1);
				Enroll.GetEnrollNoEtc(Connection, requestEnrolledSubjIds.Sub, defaultPeriodId, out var num, out var num2);
				if (num == 0)
					return TWebUtil.OkJson(2);
				// The setting is read from row 1 of the setup table.
				if (TLookup.GetNumericString(TLookup.GetRowX(Lookup.Table_Setup, 1u), Lookup.Table_Setup, Lookup.Field_AddDropValidatedOnly) == "1" && num2 == 0)
					return TWebUtil.OkJson(3);
				string enrolledSubjectIds = Enroll.GetEnrolledSubjectIds(Connection, num);
				string stringX = TLookup.GetString(TLookup.GetRowX(Lookup.Table_Period, defaultPeriodId), Lookup.Table_Period, Lookup.Field_Name);
				var obj = new
				{
					enrollno = num,
					period = defaultPeriodId,
					periodname = stringX,
					courseperiodtype = coursePeriodType,
					subjlist = enrolledSubjectIds
				};
				return TWebUtil.OkJson(obj);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// Section rows of the given sets, five id strings each, in class order, with the code,
		/// name and NSTP flag of each subject found.
		/// </summary>
		public async Task<IHttpActionResult> ReqUnifastSubj()
		{
			try
			{
				var requestUnifastSubj = await TWebUtil.RequestJson<RequestUnifastSubj>(Request);
				var classesWhere = new List<string[]>();
				var subjectRecs = new Dictionary<ushort, SubjectRec>();
				var dbParamId = TConnection.Parameter("@Id", MySqlDbType.UInt16, 0);
				PooledCommand pooledCommand = null;
				try
				{
					MySqlCommand cmd;
					pooledCommand = new PooledCommand(Connection, out cmd);
					// The row text is "nstp:code:name". It is split at its first two colons, so a
					// name may hold colons but a code may not.
					cmd.CommandText = "SELECT CONCAT(nstp, ':', code, ':', name) FROM nstpmatrix WHERE id = @Id";
					cmd.Parameters.Add(dbParamId);
					MySqlDataReader reader;
					var pooledReader = new PooledReader(Connection, out reader,
						"SELECT classid, setid, schedid, roomid, instid FROM sections WHERE setid IN (" + requestUnifastSubj.Where +
						") ORDER BY classid ASC", Array.Empty<MySqlParameter>());
					try
					{
						while (reader.Read())
						{
							uint classid = reader.GetUInt32(0);
							// The setid column keys the subject lookups below.
							ushort subid = reader.GetUInt16(1);
							ushort schedid = reader.GetUInt16(2);
							ushort roomid = reader.GetUInt16(3);
							ushort instid = reader.GetUInt16(4);
							classesWhere.Add(new[]
							{
								classid.ToString(),
								subid.ToString(),
								schedid.ToString(),
								roomid.ToString(),
								instid.ToString()
							});
							// Each subject is looked up once per request, however many sections
							// share it.
							if (!subjectRecs.ContainsKey(subid))
							{
								if (!SubjectCache.TryGetValue(subid, out var info))
								{
									dbParamId.Value = subid;
									// With no matrix row, ExecuteScalar returns null and ToString
									// throws.
									var str = cmd.ExecuteScalar().ToString();
									// pos2 is the first colon and pos1 the second. For "2:AB:X",
									// pos2 = 1 and pos1 = 4, which gives code "AB", name "X" and
									// flag 2.
									var pos2 = str.IndexOf(':');
									var pos1 = str.IndexOf(':', pos2 + 1);
									info = new SubjectRec
									{
										code = str.Substring(pos2 + 1, pos1 - pos2 - 1),
										name = str.Substring(pos1 + 1),
										NstpFlag = byte.Parse(str.Substring(0, pos2))
									};
									SubjectCache.TryAdd(subid, info);
								}

								subjectRecs.Add(subid, info);
							}
						}
					}
					finally
					{
						pooledReader.Dispose();
					}
				}
				finally
				{
					pooledCommand?.Dispose();
				}

				return TWebUtil.OkJson(new
				{
					classesWs = classesWhere,
					subjectInfo = subjectRecs
				});
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}

		/// <summary>
		/// Distinct ids from the first column of the caller's query, in first-seen order, each with
		/// code and name from the cache.
		/// </summary>
		public async Task<IHttpActionResult> ReqLedgerSubs()
		{
			try
			{
				var requestLedgerSubs = await TWebUtil.RequestJson<RequestLedgerSubs>(Request);
				var subRecs = new List<LedgerSubRec>();
				var idHash = new HashSet<uint>();
				var cache = Lookup.SubCache;
				MySqlDataReader reader;
				MySqlCommand cmd;
				var objPooledReader = new PooledReaderCommand(Connection, out reader, out cmd,
					"SELECT " + requestLedgerSubs.Join + " WHERE " + requestLedgerSubs.Cond, Array.Empty<MySqlParameter>());
				using (objPooledReader)
				{
					while (reader.Read())
					{
						var id = reader.GetUInt32(0);
						// A repeated id adds no second entry.
						if (!idHash.Contains(id))
						{
							idHash.Add(id);
							var subCache = cache.GetOrAdd(cmd, id);
							var subRec = new LedgerSubRec()
							{
								Sub = id,
								Code = subCache.Code,
								Name = subCache.Name
							};
							subRecs.Add(subRec);
						}
					}
				}

				return TWebUtil.OkJson(subRecs);
			}
			catch (Exception ex)
			{
				return new ErrorResult(ex);
			}
		}
	}
}
