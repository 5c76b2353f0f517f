using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using ValtaRia;
using TWebApi;

namespace ValtaRia.Controllers {
	public partial class AccountController : ApiController {

		/// <summary>
		/// Returns receipt-level collection rows in an inclusive date range, plus name maps keyed
		/// by sub and by fee, so each name is sent once per key.
		/// </summary>
		public async Task<IHttpActionResult> PostRepColDep() {
			try {
				RequestRepColDep Request = await TWebUtil.RequestJson<RequestRepColDep>(this.Request);

				CacheUIntKey<SubCacheRec> SubCache = Lookup.SubCache;

				Dictionary<uint, string> SubNames = new Dictionary<uint, string>();
				Dictionary<ushort, string[]> FeeNames = new Dictionary<ushort, string[]>();
				Dictionary<byte, string> FundNames = new Dictionary<byte, string>();

				MySqlParameter StartParam = TConnection.Parameter("@Start", MySqlDbType.Int32, Request.Start);
				MySqlParameter EndParam = TConnection.Parameter("@End", MySqlDbType.Int32, Request.End);

				List<RepColDepRec> Data = new List<RepColDepRec>();

				// Ordered by receipt, then sub. The PrevSub check only saves cache lookups across
				// consecutive rows of the same sub. SubNames is set by indexer, so a sub
				// reappearing later just overwrites the same name.
				using (PooledReaderCommand Command = new PooledReaderCommand(connection, out MySqlDataReader Reader, out MySqlCommand Command1, "SELECT billing.ReceiptNo, billentry.Sub, billing.Date, billing.Cancelled, receipting.Fee, receipting.Amount FROM receipting JOIN billing ON receipting.BillNo=billing.BillNo JOIN billentry ON billing.BillNo=billentry.BillNo WHERE " + Request.Cond + "billing.Date>=@Start AND billing.Date<=@End ORDER BY billing.ReceiptNo, billentry.Sub", StartParam, EndParam)) {
					uint PrevSub = 0;

					while (Reader.Read()) {
						uint ReceiptNo = Reader.GetUInt32(0);
						uint Sub = Reader.GetUInt32(1);
						if (Sub != PrevSub) {
							SubCacheRec SubRec = SubCache.GetOrAdd(Command1, Sub);
							SubNames[Sub] = SubRec.Name;
							PrevSub = Sub;
						}

						int Date = Reader.GetInt32(2);
						byte Cancelled = Reader.GetByte(3);
						ushort Fee = Reader.GetUInt16(4);

						// Each distinct fee is resolved once to [fee code, fund code]. The fund
						// comes from the fee's own row, so the fee row is fetched before the fund
						// lookup.
						if (!FeeNames.ContainsKey(Fee)) {
							string[] FeeRow = TLookup.GetRow(Command1, Lookup.Table_Fee, Fee);
							string CodeValue = TLookup.GetString(FeeRow, Lookup.Table_Fee, Lookup.Field_Code);
							byte Fund = TConvert.FastByte(TLookup.GetNumericString(FeeRow, Lookup.Table_Fee, Lookup.Field_Fund));
							string FundValue = TLookup.GetString(Command1, Lookup.Table_Fund, Lookup.Field_Code, Fund);

							FeeNames.Add(Fee, new string[] { CodeValue, FundValue });
						}

						Data.Add(new RepColDepRec() { ReceiptNo = ReceiptNo, Sub = Sub, Date = Date, Cancelled = Cancelled, Fee = Fee, Amount = Reader.GetDecimal(5) });
					}
				}

				return TWebUtil.OkJson(new { Data, SubNames, FeeNames });
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}

		/// <summary>
		/// Works in two passes. First it groups each sub's balance entries. Then it reads current
		/// balances and trims each sub's entries down to the part still outstanding.
		/// </summary>
		public async Task<IHttpActionResult> PostAging() {
			try {
				RequestAgingRec Request = await TWebUtil.RequestJson<RequestAgingRec>(this.Request);

				// Period names are collected only when Aging is 0; department names always. Key 0
				// is pre-seeded with an empty string so it never triggers a lookup.
				bool GetNames = Request.Aging == 0;

				var Aging = new Dictionary<uint, List<AgingData>>();
				Dictionary<ushort, string> PeriodNames = new Dictionary<ushort, string>();
				Dictionary<byte, string> DeptNames = new Dictionary<byte, string>();

				PeriodNames[0] = string.Empty;
				DeptNames[0] = string.Empty;

				using (PooledReaderCommand Command = new PooledReaderCommand(connection, out MySqlDataReader Reader, out MySqlCommand Command1, "SELECT SubBalance.Sub, SubBalance.Date, SubBalance.Period, SubBalance.Dept, SubBalance.Balance AS Balance FROM SubBalance WHERE " + Request.Cond)) {
					while (Reader.Read()) {
						uint Sub = Reader.GetUInt32(0);
						int Date = Reader.GetInt32(1);
						ushort Period = Reader.GetUInt16(2);
						byte Dept = Reader.GetByte(3);
						decimal Amount = Reader.GetDecimal(4);

						if (Aging.TryGetValue(Sub, out List<AgingData> Data)) {
							Data.Add(new AgingData() { Date = Date, Period = Period, Dept = Dept, Amount = Amount });
						} else {
							Aging.Add(Sub, new List<AgingData>() { new AgingData() { Date = Date, Period = Period, Dept = Dept, Amount = Amount } });
						}

						if (GetNames && !PeriodNames.ContainsKey(Period)) {
							PeriodNames.Add(Period, TLookup.GetString(Command1, Lookup.Table_Period, Lookup.Field_Name, Period));
						}

						if (!DeptNames.ContainsKey(Dept)) {
							DeptNames.Add(Dept, TLookup.GetString(Command1, Lookup.Table_Dept, Lookup.Field_Code, Dept));
						}
					}
				}

				List<AgingRec> Data1 = new List<AgingRec>();

				string AgingType;

				switch (Request.Type) {
					case 0:
						AgingType = "SELECT SubBalance.Sub, SubBalance.Balance FROM SubBalance WHERE " + " SELECT SUM(SubBalance.Balance) FROM SubBalance GROUP BY SubBalance.Sub"; break;
					case 1:
						AgingType = "SELECT SubBalance.Sub, SubBalance.Balance FROM SubBalance WHERE " + " SELECT 0 AS SubBalance.Balance FROM SubBalance GROUP BY SubBalance.Sub"; break;
					case 2:
						AgingType = "SELECT SubNo.Sub, 0 AS SubBalance.Balance FROM SubBalance GROUP BY SubBalance.Sub"; break;
					case 3:
						AgingType = "SELECT SubNo.Sub, SubBalance.Balance, SubBalance.Balance FROM SubBalance WHERE " + " SELECT 0 AS SubBalance.Balance FROM SubBalance GROUP BY SubBalance.Sub"; break;
					default:
						AgingType = string.Empty;
						break;
				}

				CacheUIntKey<SubCacheRec> SubCache = Lookup.SubCache;

				using (PooledReaderCommand Command = new PooledReaderCommand(connection, out MySqlDataReader Reader, out MySqlCommand Command1, "SELECT SubNo.Sub, SubNo.Balance FROM SubNo WHERE " + (Request.Cond.Length == 0 ? string.Empty : " (" + Request.Cond) + " SELECT 0 AS SubBalance.Balance FROM SubBalance GROUP BY SubBalance.Sub" + AgingType)) {
					while (Reader.Read()) {
						uint Sub = Reader.GetUInt32(0);
						decimal Amount = Reader.GetDecimal(1);

						SubCacheRec SubRec = SubCache.GetOrAdd(Command1, Sub);

						// Subs not found in the cache are left out of the result.
						if (SubRec != null) {
							List<AgingData> SubAging;

							if (Aging.TryGetValue(Sub, out SubAging)) {
								decimal Total = 0;

								for (int i = 0; i < SubAging.Count; i++) {
									Total += SubAging[i].Amount;
								}

								// Remaining is the part of the entries already paid: the entry
								// total minus the current balance. It is consumed from the first
								// entry in read order. Example: entries 100, 200, 300 with balance
								// 350 give remaining 250. The 100 is used up (150 left), the 200
								// is cut to 50, and the 100 entry is removed, leaving 50 and 300,
								// which sum to 350.
								decimal Remaining = Total - Amount;

								for (int i = 0; i < SubAging.Count; i++) {
									if (SubAging[i].Amount <= Remaining) {
										Remaining -= SubAging[i].Amount;
									} else {
										// This mutates the AgingData object held in the dictionary
										// list, so the first-pass data is altered in place.
										SubAging[i].Amount = SubAging[i].Amount - Remaining;

										for (int j = i - 1; j >= 0; j--) {
											SubAging.RemoveAt(j);
										}

										break;
									}
								}
							} else {
								// A sub with no balance entries still gets one zeroed entry, so
								// every record returned has at least one item.
								SubAging = new List<AgingData>() { new AgingData() { Date = 0, Period = 0, Dept = 0, Amount = 0 } };
							}

							Data1.Add(new AgingRec() { Code = SubRec.Code, Name = SubRec.Name, Data = SubAging });
						}
					}
				}

				return TWebUtil.OkJson(new { Data = Data1, PeriodNames, DeptNames, AgingDate = TConvert.ToDateInt(DateTime.Now) });
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}

		public async Task<IHttpActionResult> PostAccRecEnr() {
			try {
				RequestAccRecEnr Request = await TWebUtil.RequestJson<RequestAccRecEnr>(this.Request);

				ushort Period = Request.Period;

				CacheUIntKey<SubCacheRec> SubCache = Lookup.SubCache;
				int[] CourseIndexes = TLookup.Indexes[(int)Lookup.Table_Course];

				int PreviousDate = Account.PeriodStart(Period);
				bool Address = Request.Address;

				var Data = new List<string[]>();
				// Maps SubBalance.Type to an output column: types 1, 3, 23, 6 and 7 go to columns
				// 6 to 10. Any other type below 24 maps to 0, which accumulates in CurrBal[0] but
				// is never copied into the row. A type of 24 or more throws
				// IndexOutOfRangeException.
				int[] BalIndexes = new int[24];
				BalIndexes[1] = 6;
				BalIndexes[3] = 7;
				BalIndexes[23] = 8;
				BalIndexes[6] = 9;
				BalIndexes[7] = 10;

				// ORDER BY Sub is required. Rows are grouped by spotting a change of sub, so
				// unordered input would emit the same sub several times.
				using (PooledReaderCommand Command = new PooledReaderCommand(connection, out MySqlDataReader Reader, out MySqlCommand Command1, "SELECT SubBalance.Sub, SubBalance.Type, SubBalance.Balance FROM SubBalance WHERE " + Request.Cond + " ORDER BY SubBalance.Sub")) {

					string[] CurrRow = null;
					uint PrevSub = 0;
					bool WriteRow = false;
					decimal[] CurrBal = new decimal[11];

					while (Reader.Read()) {
						uint Sub = Reader.GetUInt32(0);
						int Idx = BalIndexes[Reader.GetInt32(1)];

						decimal Bal = Reader.GetDecimal(2);

						if (Sub != PrevSub) {

							// The previous sub's row is flushed before the new one starts.
							// WriteRow is false only on the first sub.
							if (WriteRow) {
								for (int i = 6; i < 11; i++) {
									CurrRow[i] = CurrBal[i].ToString();
								}

								Data.Add(CurrRow);
							}

							WriteRow = true;

							PrevSub = Sub;
							CurrRow = new string[11];
							CurrBal = new decimal[11];

							SubCacheRec SubRec = SubCache.GetOrAdd(Command1, Sub);

							CurrRow[0] = SubRec.Code;
							CurrRow[1] = SubRec.Name;

							uint EnrollNo = Enroll.GetEnrollNo(Command1, Sub, Period);

							EnrollNoCacheRec EnrollRec = Lookup.EnrollNoCache.GetOrAdd(Command1, EnrollNo);

							// Course and year stay null when there is no enrolment record for the
							// period.
							if(EnrollRec != null) {
								CurrRow[2] = TLookup.GetString(Command1, Lookup.Table_Course, Lookup.Field_Code, EnrollRec.Course);
								CurrRow[3] = EnrollRec.Year.ToString();
							}

							if(Address) {
								string Street = TLookup.GetString(Command1, Lookup.Table_Street, Lookup.Field_Name, SubRec.HomeStreet);
								string Place = TLookup.GetString(Command1, Lookup.Table_Places, Lookup.Field_Name, SubRec.HomeAddress);
								// Street and place are joined with ", " only when both are
								// non-empty. Column 4 stays null when Address is false.
								CurrRow[4] = Street.Length == 0 ? Place : Place.Length == 0 ? Street : Street + ", " + Place;
							}

							// The previous balance is taken as of the period start.
							CurrRow[5] = Account.StudPrevBal(Command1, Sub, PreviousDate).ToString();
						}

						CurrBal[Idx] += Bal;
					}

					// Flushes the last sub. CurrRow stays null when no rows matched, giving an
					// empty list.
					if (CurrRow != null) {
						for (int i = 6; i < 11; i++) {
							CurrRow[i] = CurrBal[i].ToString();
						}

						Data.Add(CurrRow);
					}
				}

				return TWebUtil.OkJson(Data);
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}

		public async Task<IHttpActionResult> PostBillPeriod() {
			try {
				RequestBillPeriod Request = await TWebUtil.RequestJson<RequestBillPeriod>(this.Request);

				return Ok(Account.BillPeriod(connection, Request.Level, Request.Course));
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}

		class BillSchedRec {
			public byte Level;
			public ushort Course;
			public ushort Period;
			public string PeriodCode;
			public string PeriodName;
			public byte PeriodTerm;
			public int PeriodStart;
			public int DateAge;
		}
		public async Task<IHttpActionResult> PostBillSched() {
			try {
				byte Admin = await TWebUtil.RequestJson<byte>(Request);

				return TWebUtil.OkJson(connection.ExecFunc((MySqlCommand a) => {

					int TodaysInt = TConvert.ToDateInt(DateTime.Now);

					// The flattened schedule is cached under Object_BillSched with Id 1, so later
					// calls skip the query. Order follows level, then course, as the dictionaries
					// enumerate.
					List<Lms.LearnEnlistBillSchedRec> BillSched = TLookup.ObjectCache.GetOrAdd(a, new LookupObject() { Id = 1, ObjectIndex = Lookup.Object_BillSched }, (a1, a2) => {
						Dictionary<byte, Dictionary<ushort, List<Lms.LearnEnlistBillSchedRec>>> SchedData = Lms.BillSched(a1);

						List<Lms.LearnEnlistBillSchedRec> Data1 = new List<Lms.LearnEnlistBillSchedRec>();

						foreach (KeyValuePair<byte, Dictionary<ushort, List<Lms.LearnEnlistBillSchedRec>>> BillLevel in SchedData) {
							foreach (KeyValuePair<ushort, List<Lms.LearnEnlistBillSchedRec>> BillCourse in BillLevel.Value) {
								foreach (Lms.LearnEnlistBillSchedRec BillSchedRec in BillCourse.Value) {
									Data1.Add(BillSchedRec);
								}
							}
						}

						return Data1;
					});

					int[] PeriodIndexes = TLookup.Indexes[(int)Lookup.Table_Period];

					bool IsAdmin = Admin == 1;

					List<BillSchedRec> Data = new List<BillSchedRec>();

					foreach (Lms.LearnEnlistBillSchedRec SchedRec in BillSched){
						if (IsAdmin && SchedRec.DisableStud == 1) {
							continue;
						}

						// Keeps only entries whose start and end dates both include today,
						// inclusively.
						if(SchedRec.Start <= TodaysInt && SchedRec.End >= TodaysInt) {
							string[] PeriodRow = TLookup.GetRow(a, Lookup.Table_Period, SchedRec.Period);

							Data.Add(new BillSchedRec() {
								Level = SchedRec.Level,
								Course = SchedRec.Course,
								Period = SchedRec.Period,
								PeriodCode = TLookup.GetString(PeriodRow, PeriodIndexes, Lookup.Field_Code),
								PeriodName = TLookup.GetString(PeriodRow, PeriodIndexes, Lookup.Field_Name),
								PeriodTerm = TLookup.GetByte(PeriodRow, PeriodIndexes, Lookup.Field_Term),
								PeriodStart = TLookup.GetInt(PeriodRow, PeriodIndexes, Lookup.Field_NStart),
								DateAge = TLookup.GetInt(PeriodRow, PeriodIndexes, Lookup.Field_DateAge)
							});
						}
					}

					return Data;
				}));
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}

		class NotifyRec {
			public ushort Period;
			public byte Type;
			public ushort Resource;
			public byte AutoOpen;
			public byte LogType;
		}
		/// <summary>
		/// Returns notifications that apply to the student now. The level must match, course 0
		/// means any course, and today must fall within start and end. When the schedule sets a
		/// year or section, the student's enrolment in that schedule period must match it.
		/// </summary>
		public async Task<IHttpActionResult> PostNotify() {
			try {
				uint Student = await TWebUtil.RequestJson<uint>(Request);

				List<NotifySchedRec> Notifications = TLookup.ObjectCache.GetOrAddX(new LookupObject() { Id = 1, ObjectIndex = Lookup.Object_NotifySched }, (c, o) => Account.GetNotifySched(c));
				SubCacheRec SubRec = Lookup.SubCache.GetOrAddX(Student);

				byte Level = SubRec.Level;
				ushort Course = SubRec.Course;

				List<NotifyRec> Data = new List<NotifyRec>();

				int Now = TDateTime.NowInt();

				connection.ExecAction(Command => {
					MySqlParameter StudentParam = TConnection.Parameter("@Student", MySqlDbType.UInt32, Student);
					// One period parameter is reused and reassigned for each schedule that needs
					// an enrolment read.
					MySqlParameter PeriodParam = TConnection.Parameter("@Period", MySqlDbType.UInt16, 0);

					foreach (NotifySchedRec NotifySchedRec in Notifications) {

						if(NotifySchedRec.Level != Level) {
							continue;
						}

						if(NotifySchedRec.Course != Course && NotifySchedRec.Course != 0) {
							continue;
						}

						if(NotifySchedRec.Start > Now || NotifySchedRec.End < Now) {
							continue;
						}

						if (NotifySchedRec.Year != 0 || NotifySchedRec.Section != 0) {
							PeriodParam.Value = NotifySchedRec.Period;

							using (MySqlDataReader Reader = TConnection.NewReader(Command, "SELECT Year, Section FROM Enroll WHERE Student=@Student AND Period=@Period", StudentParam, PeriodParam)) {
								// With no enrolment row for that period, the year and section
								// checks are skipped and the notification is kept.
								if (Reader.Read()) {
									byte Year = Reader.GetByte(0);

									if (NotifySchedRec.Year != 0) {
										if (NotifySchedRec.Year != Year) {
											continue;
										}
									}

									ushort Section = Reader.GetUInt16(1);

									if (NotifySchedRec.Section != 0 && NotifySchedRec.Section != Section) {
										continue;
									}
								}
							}
						}

						Data.Add(new NotifyRec() {
							Period = NotifySchedRec.Period,
							Type = NotifySchedRec.Type,
							Resource = NotifySchedRec.Resource,
							AutoOpen = NotifySchedRec.AutoOpen,
							LogType = NotifySchedRec.LogType
						});
					}
				});

				return TWebUtil.OkJson(Data);
			} catch (Exception Exception) {
				return new ErrorResult(Exception);
			}
		}
	}
}
