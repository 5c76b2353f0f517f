/*
 * Calendar helpers built on System.DateTime. They find period boundaries (week, month, quarter,
 * half-year, year, 15-minute block) and format dates, times, ranges and durations. The year-1 date
 * (Empty) serves as a blank sentinel: the formatters return an empty string for it and PeriodRange
 * reads it as an open end. Day counts use the same 1/1/0001 epoch as TConvert, and the int
 * overloads convert back through TConvert.ToDateTime.
 */
using System;
using System.Globalization;
using System.Text;

namespace ValtaRia
{
	public static class TDateTime
	{
		private static readonly DateTime date1st = new DateTime(1, 1, 1);

		public static int ToDateInt(this DateTime date) => (date - date1st).Days;

		public static int NowInt() => (DateTime.Now - date1st).Days;
		/// <summary>
		/// Any date in year 1 counts as empty, since IsEmpty checks only the year.
		/// </summary>
		public static DateTime Empty = new DateTime(1, 1, 1);
		public static bool IsEmpty(DateTime dt) => dt.Year == 1;

		public static string CDOW(DateTime dDate) => dDate.DayOfWeek.ToString();

		/// <summary>
		/// DayOfWeek counts from Sunday as 0, so a Wednesday moves back 3 days to Sunday; the time
		/// of day is kept.
		/// </summary>
		public static DateTime BegOfWeek(DateTime date) => date.AddDays(-(int)date.DayOfWeek);

		public static DateTime BegOfMonth(DateTime date) => date.AddDays(-date.Day + 1);
		/// <summary>
		/// Steps into the next month and back by that month's day number. For Jan 31, AddMonths
		/// clamps to Feb 28, and subtracting 28 days gives Jan 31.
		/// </summary>
		public static DateTime EndOfMonth(DateTime date) => date.AddMonths(1).AddDays(-date.AddMonths(1).Day);
		/// <summary>
		/// AddMonths clamps to the shorter month's last day, and that result is kept when it is
		/// clamped; otherwise one day is subtracted. Jan 31 plus 1 gives Feb 28, and Mar 15 plus 1
		/// gives Apr 14.
		/// </summary>
		public static DateTime EndOfMonth(DateTime date, int months)
		{
			DateTime ret = date.AddMonths(months);
			return ret.Day != date.Day ? ret : ret.AddDays(-1);
		}

		public static DateTime BegOfQuarter(DateTime date)
		{
			switch (Quarter(date))
			{
				case 0: return new DateTime(date.Year, 1, 1);
				case 1: return new DateTime(date.Year, 4, 1);
				case 2: return new DateTime(date.Year, 7, 1);
				default: return new DateTime(date.Year, 10, 1);
			}
		}

		public static DateTime BegOfSemiAnnual(DateTime date) => new DateTime(date.Year, (SemiAnnual(date) == 0) ? 1 : 7, 1);

		public static DateTime BegOfYear(DateTime date) => new DateTime(date.Year, 1, 1);

		public static DateTime EndOfYear(DateTime date) => new DateTime(date.Year, 12, 31);
		/// <summary>
		/// Dates that are not the last day of their month move back one day after adding years, and
		/// month-end dates stay. 1/1/2023 with 1 gives 12/31/2023, and 12/31/2023 gives 12/31/2024.
		/// </summary>
		public static DateTime EndOfYear(DateTime date, int years) => date.AddYears(years).AddDays(1).Day != 1 ? date.AddYears(years).AddDays(-1) : date.AddYears(years);

		/// <summary>
		/// 10:37 maps to 10:30 here and to 10:44 in EndOfMinQtr; seconds are set to 0.
		/// </summary>
		public static DateTime BegOfMinQtr(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute / 15 * 15, 0);
		public static DateTime EndOfMinQtr(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour, (t.Minute / 15 + 1) * 15 - 1, 0);

		public static string MonthName(DateTime dDate) => dDate.ToString("MMMM");

		/// <summary>
		/// A new DateTimeFormatInfo uses the invariant Gregorian calendar. Week 1 is the week
		/// holding Jan 1, and weeks start on Monday.
		/// </summary>
		public static int Week(DateTime tdDate)
		{
			DateTimeFormatInfo info = new DateTimeFormatInfo();
			return info.Calendar.GetWeekOfYear(tdDate, CalendarWeekRule.FirstDay, DayOfWeek.Monday);
		}

		public static string toShortDate(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("M/d/yyyy");
		}

		public static string toShortDate(int date) => toShortDate(TConvert.ToDateTime(date));

		public static string ToLongDate(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("MMMM d, yyyy");
		}

		public static string ToLongDate(int date) => ToLongDate(TConvert.ToDateTime(date));

		public static string ToShortDateMinAmPm(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("M/d/yyyy h:mm tt");
		}

		public static string ToLongDateMinAmPm(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("MMMM d, yyyy h:mm tt");
		}

		public static string ToShortDateSecAmPm(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("M/d/yyyy h:mm:ss tt");
		}

		public static string ToLongDateSecAmPm(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("MMMM d, yyyy h:mm:ss tt");
		}

		public static string YMD(DateTime date, bool dash = false)
		{
			if (date.Year == 1) { return string.Empty; }       
			return date.ToString(dash ? "yyyy-MM-dd" : "yyyyMMdd");
		}

		public static string MDYTMilitary(DateTime date, bool year = true, bool century = true, bool seconds = true)
		{
			if (date.Year == 1) { return string.Empty; }       
			return date.ToString("M/d" + (year ? (century ? "/yyyy" : "/yy") : "") + " H:mm" + (seconds ? ":ss" : ""));
		}

		public static string TimeAmPm(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("h:mm tt");
		}

		public static string TimeMilitary(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }   // Year is 1 means it's an empty filed that we want to leave blank
			return date.ToString("H:mm");
		}

		public static string MDYAbbr(DateTime date)
		{
			if (date.Year == 1) { return string.Empty; }
			return date.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Zero-based, 0 to 3, matching the cases in BegOfQuarter.
		/// </summary>
		public static int Quarter(DateTime date)
		{
			int month = date.Month;
			if (month < 4) { return 0; }
			if (month < 7) { return 1; }
			if (month < 10) { return 2; }
			return 3;
		}

		public static int SemiAnnual(DateTime date) => date.Month >= 7 ? 1 : 0;

		/// <summary>
		/// Goes to the previous month's last day and adds day. If that overflows into the next
		/// month, the month's last day is returned: Feb 10, 2023 with 30 reaches Mar 2 and falls
		/// back to Feb 28.
		/// </summary>
		public static DateTime SetDay(DateTime date, int day)
		{
			DateTime result = date.AddDays(-date.Day).AddDays(day);
			return (result.Day == day) ? result : EndOfMonth(date);
		}

		/// <summary>
		/// A year-1 end means open-ended. Whole years print as "2023", and ranges of whole months
		/// as "January - March 2023".
		/// </summary>
		public static string PeriodRange(DateTime from, DateTime to)
		{
			if (to.Year == 1) return " on or after " + ToLongDate(from);
			if (from.Year == 1) return " on or before " + ToLongDate(to);

			if (from == to) return ToLongDate(from);

			if (from.Year == to.Year)
			{
				if (from.Month == 1 && from.Day == 1 && to.Month == 12 && to.Day == 31) return from.Year.ToString();
				if (from.Month == to.Month)
				{
					if (from.Day == 1 && to.Day == EndOfMonth(to).Day) return from.ToString("MMMM yyyy");
					return from.ToString("MMMM d") + " - " + to.ToString("MMMM d");
				}

				if (from.Day == 1 && to.Day == EndOfMonth(to).Day) return from.ToString("MMMM") + " - " + to.ToString("MMMM yyyy");
				return from.ToString("MMMM d") + " - " + ToLongDate(to);
			}

			if (from.Day == 1 && to.Day == EndOfMonth(to).Day) return from.ToString("MMMM yyyy") + " - " + to.ToString("MMMM yyyy");
			return ToLongDate(from) + " - " + ToLongDate(to);
		}

		/// <summary>
		/// The ends are exclusive, so 8-12 and 12-14 do not overlap.
		/// </summary>
		public static bool Overlap(byte in1, byte out1, byte in2, byte out2) => (out1 > in2 && out2 > in1);

		/// <summary>
		/// Zero parts are skipped, a unit gets an 's' above 1, and no space separates the number
		/// from its unit, so a 1-day, 2-hour, 5-minute span gives "1day 2hrs 5mins". A zero span
		/// gives an empty string.
		/// </summary>
		public static string TimeSpan(System.TimeSpan diff, bool showMinutes = true, bool showSeconds = false)
		{
			static void add(StringBuilder sb, int value, string text)
			{
				if (sb.Length > 0) { sb.Append(' '); }
				sb.Append(value); sb.Append(text);
				if (value > 1) { sb.Append('s'); }
			}

			StringBuilder sb = new StringBuilder(32);
			if (diff.Days > 0) { add(sb, diff.Days, "day"); }
			if (diff.Hours > 0) { add(sb, diff.Hours, "hr"); }
			if (showMinutes && diff.Minutes > 0) { add(sb, diff.Minutes, "min"); }
			if (showSeconds && diff.Seconds > 0) { add(sb, diff.Seconds, "sec"); }
			return sb.ToString();
		}
	}
}
