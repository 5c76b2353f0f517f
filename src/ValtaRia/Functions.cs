/*
 * Builds a period-overlap query condition with its parameters, lists merged classes and the codes
 * of other classes by running SQL texts fetched from ada.gck once at type initialization, and
 * declares the records held in caches, most of them MessagePack-serialized.
 */
using System.Collections.Generic;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using static ValtaRia.Lookup;
using static ValtaRia.TConnection;
using static TWebApi.TLookup;
using MessagePack;

namespace ValtaRia
{
	public static class Sched
	{
		static readonly string sqlMergedClasses = ada.gck(262);
		static readonly string sqlOtherClasses = ada.gck(335);

		public static void PeriodCondOver(MySqlCommand cm, ushort period, string xFld, ushort xId, out string perCond, out List<MySqlParameter> pars)
		{
			perCond = ""; pars = new List<MySqlParameter> { Parameter("@Id", MySqlDbType.UInt16, period), Parameter("@Xid", MySqlDbType.UInt16, xId) };

			ushort m1 = GetUShort(cm, Table_Period, Field_Overlap1, period);
			if (m1 != 0) { perCond += ada.gck(1791); pars.Add(Parameter("@Over1", MySqlDbType.UInt16, m1)); }

			ushort m2 = GetUShort(cm, Table_Period, Field_Overlap2, period);
			if (m2 != 0) { perCond += ada.gck(1751); pars.Add(Parameter("@Over2", MySqlDbType.UInt16, m2)); }

			if (m1 != 0 || m2 != 0) perCond = "(" + perCond + ")";

			perCond += " and " + xFld + " in ((0), (@Xid))";
		}

		/// <summary>
		/// Collects the first column of each row as a uint; a query with no rows gives an empty
		/// list.
		/// </summary>
		public static List<uint> GetMergedClasses(MySqlCommand cm, uint motherId)
		{
			List<uint> res = new List<uint>();
			var mId = Parameter("@MotherId", MySqlDbType.UInt32, motherId);
			using (var reader = NewReader(cm, sqlMergedClasses, new MySqlParameter[] { mId }))
			{
				while (reader.Read()) res.Add(reader.GetUInt32(0));
			}

			return res;
		}

		public static List<string> OtherClasses(MySqlCommand cm, ushort period, ushort subject, uint classId, ushort course)
		{
			MySqlParameter per = Parameter("@Period", MySqlDbType.UInt16, period), subj = Parameter("@Subject", MySqlDbType.UInt16, subject), cls = Parameter("@ClassId", MySqlDbType.UInt32, classId), crs = Parameter("@Course", MySqlDbType.UInt16, course);

			List<string> res = new List<string>();
			// Rows stream from a pooled reader on TApp.Conn, while each row triggers cache and
			// section lookups through cm.
			using (new PooledReader(TApp.Conn, out MySqlDataReader r, sqlOtherClasses, new[] { per, subj, cls, crs }))
			{
				while (r.Read())
				{
					ClassCacheRec clsr = ClassCache.GetOrAdd(cm, r.GetUInt32(0));
					string sect = GetString(cm, Table_Section, Field_Code, clsr.Section);
					// Each entry is the class code, a full-width opening parenthesis, then the
					// section code; code 7A with section B gives "7A（B".
					res.Add(clsr.Code + "（" + sect);
				}
			}

			return res;
		}
	}

	public class DailyColReportRec
	{
		public int Date;
		public byte Type;
		public ushort User;
		public decimal Total;
		public decimal Amount;
		public int DepositDate;
		public byte Bank;
		public string Remark;
	}

	/// <summary>
	/// Key indexes fix each field's position in the serialized form, so renumbering them stops
	/// previously cached data from reading back correctly.
	/// </summary>
	[MessagePackObject]
	public class AvgPerRec
	{
		[Key(0)] public ushort Avg;
		[Key(1)] public byte Per;
	}

	[MessagePackObject]
	public class AssessCacheRec
	{
		[Key(0)] public ushort User;
	}

	[MessagePackObject]
	public class AssessAdjustCacheRec
	{
		[Key(0)] public ushort User;
	}

	[MessagePackObject]
	public class DiscountBundleCacheRec
	{
		[Key(0)] public ushort Discount;
		[Key(1)] public byte Bundle;
		[Key(2)] public ushort Year;
	}

	[MessagePackObject]
	public class DiscAvailedCacheRec
	{
		[Key(0)] public uint Id;
		[Key(1)] public ushort Discount;
		[Key(2)] public int Date;
	}

	[MessagePackObject]
	public class ReceiptCacheRec
	{
		[Key(0)] public uint RecRemark;
		[Key(1)] public ushort User;
		[Key(2)] public List<ushort> Fees;
	}

	[MessagePackObject]
	public class DiscAvailCacheRec
	{
		[Key(0)] public ushort Discount;
		[Key(1)] public ushort User;
	}

	[MessagePackObject]
	public class StudAdjCacheRec
	{
		[Key(0)] public ushort Particular;
		[Key(1)] public ushort User;
	}
}
