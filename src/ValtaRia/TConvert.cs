/*
 * Static conversion helpers used across the program. They cover tolerant parsers that turn strings
 * and DBNull-able database values into numbers or dates, integer encodings of dates and times,
 * byte, string and hex transforms, GZip wrappers and a number-to-words formatter. Dates become day
 * or minute counts from 1/1/0001 or second counts from 1/1/2000, and each encoder has a decoder
 * that adds the count back to the same epoch. Failed date parses fall back to 1/1/0001, which the
 * formatting helpers and TDateTime.IsEmpty treat as empty. NumToWords splits a value into scale
 * groups with Funits and spells each group with BuildText.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Web;

namespace ValtaRia
{
	public static class TConvert
	{
		/// <summary>
		/// Epoch for the day and minute counts, and the fallback date when a parse fails.
		/// </summary>
		private static readonly DateTime date1st = new DateTime(1, 1, 1);
		/// <summary>
		/// Epoch for the uint second counts, so ToDateSec covers only dates from 2000 onward.
		/// </summary>
		private static readonly DateTime date1stcv = new DateTime(2000, 1, 1);

		/// <summary>
		/// Latin-1 maps each char 0-255 to the same byte value, so round trips through it keep
		/// those values.
		/// </summary>
		public static readonly Encoding encodingISO_8859_1 = Encoding.GetEncoding("ISO-8859-1");
	
		private const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		public static byte Asc(string ch) => (byte)(ch.Length > 0 ? ch[0] : 0);

		public static byte Asc(char ch) => (byte)ch;

		public static string Chr(char ch) => new string(ch, 1);

		public static string Chr(int ch) => new string((char)ch, 1);

		/// <summary>
		/// Bijective base-26 column letters, where 1 gives "A" and 28 gives "AB". Trace for 28: the
		/// first pass reduces it to 27, 27 % 26 = 1 gives 'B', and 27 / 26 = 1. The next pass
		/// reduces it to 0, which gives 'A'. Zero or negative input returns an empty string.
		/// </summary>
		public static string IntToLetters(int value)
		{
			string result = string.Empty;
			while (--value >= 0)
			{
				result = alphabet[value % 26].ToString() + result;
				value /= 26;
			}
			return result;
		}

		/// <summary>
		/// Inverse of IntToLetters, which expects uppercase A-Z only. For "AB", 'B' adds 2 * 1 and
		/// 'A' adds 1 * 26, giving 28.
		/// </summary>
		public static int LettersToInt(string letters)
		{
			int sum = 0;
			int multiplier = 1;
			for (int i = letters.Length - 1; i >= 0; i--)
			{
				int value = (letters[i] - 'A' + 1); // A=1, B=2, ..., Z=26
				sum += value * multiplier;
				multiplier *= 26;
			}
			return sum;
		}

		public static string NewLine() => "\r" + "\n";

		public static string ToBase64Url(string str) => HttpServerUtility.UrlTokenEncode(Encoding.UTF8.GetBytes(str));

		public static string FromBase64Url(string str)
		{
			byte[] encodedDataAsBytes = HttpServerUtility.UrlTokenDecode(str);
			return Encoding.UTF8.GetString(encodedDataAsBytes);
		}

		/// <summary>
		/// Math.Round on a decimal rounds halves to even, so 12.345 becomes 12.34 and then 1234.
		/// </summary>
		public static int Dec2ToInt(decimal value) => (int)(Math.Round(value, 2) * 100);

		public static decimal IntToDec2(int value) => (decimal)value / 100;

		/// <summary>
		/// Parses the time onto a fixed date and returns minutes after midnight, so "1:30 PM" gives
		/// 810. An unparseable time yields date1st and therefore 0.
		/// </summary>
		public static ushort ToMinInt(string str)
		{
			DateTime dt = ToDateTime(@"1/1/2000 " + str);
			return (ushort)(dt.Hour * 60 + dt.Minute);
		}

		public static ushort ToMinInt(DateTime dt) => (ushort)(dt.Hour * 60 + dt.Minute);

		/// <summary>
		/// Zero prints as empty, so midnight and a failed parse both show blank. Minutes must stay
		/// below 1440, because the DateTime constructor rejects hour 24.
		/// </summary>
		public static string MinIntStr(ushort minutes)
		{
			if (minutes == 0) { return string.Empty; }

			int minute = minutes % 60;
			int hour = (minutes - minute) / 60;
			DateTime dt = new DateTime(1, 1, 1, hour, minute, 0);
			return dt.ToShortTimeString();
		}

		public static string DateMinIntStr(int date, ushort minutes) => DateIntStr(date) + " " + MinIntStr(minutes);

		/// <summary>
		/// Whole days since 1/1/0001; day 0 is the value DateIntStr prints as empty.
		/// </summary>
		public static int ToDateInt(DateTime date) => (date - date1st).Days;

		public static int ToDateInt(string str)
		{
			if (DateTime.TryParse(str, out DateTime dt)) { return (dt - date1st).Days; }
			
			return 0;
		}

		public static string DateIntStr(int date) => date == 0 ? string.Empty : ToDateTime(date).ToString("M/d/yyyy");

		/// <summary>
		/// Serial 0 is 12/30/1899 and the fraction carries the time of day, so 1.5 is noon on
		/// 12/31/1899.
		/// </summary>
		public static DateTime FromExcelDate(double value) => new DateTime(1899, 12, 30).AddDays(value);

		public static DateTime FromExcelDate(object value)
		{
			if (value is double) { return FromExcelDate(Convert.ToDouble(value)); }
			return ToDateTime(value);
		}

		/// <summary>
		/// Drops the fraction and then zeroes the low digits. With 1234.56 and digits 2, mod is
		/// 100, 1234 / 100 truncates to 12, and the result is 1200.
		/// </summary>
		public static decimal RoundTenth(decimal value, int digits)
		{
			if (digits == 0) { return Math.Round(value, 0); }
			decimal mod = (decimal)Math.Pow(10, digits);
			return Math.Truncate(Math.Truncate(value) / mod) * mod;
		}

		public static DateTime ToDateTime(int date) => date1st.AddDays(date);

		public static DateTime ToDateTime(string s)
		{
			if (DateTime.TryParse(s, out DateTime result)) { return result; }
			return date1st;
		}

		/// <summary>
		/// The date is parsed, reformatted as a short date and reparsed with the time appended.
		/// Both parses must succeed, otherwise date1st comes back.
		/// </summary>
		public static DateTime ToDateTime(string date, string time)
		{
			if (DateTime.TryParse(date, out DateTime dt) && DateTime.TryParse(dt.ToShortDateString() + " " + time.TrimStart(), out dt)) { return dt; }
			return date1st;
		}

		public static DateTime ToDateTime(object value)
		{
			if (value == DBNull.Value) { return date1st; }
			return Convert.ToDateTime(value);
		}

		/// <summary>
		/// Minutes since 1/1/0001 with seconds discarded; an int holds this count only through
		/// about year 4083.
		/// </summary>
		public static int ToDateMin(DateTime dt) => (int)Math.Truncate((dt - date1st).TotalMinutes);

		/// <summary>
		/// Encodes 23:59 of dt's day, the last whole minute that ToDateMin can give for that date.
		/// </summary>
		public static int ToDateMinMax(DateTime dt)
		{
			dt = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 00);
			return (int)Math.Truncate((dt - date1st).TotalMinutes);
		}

		public static DateTime FromDateMin(int dateMin) => date1st.Add(TimeSpan.FromMinutes(dateMin));

		/// <summary>
		/// Seconds since 1/1/2000 in a uint, which spans roughly 136 years from that epoch.
		/// </summary>
		public static uint ToDateSec(DateTime dt) => (uint)Math.Truncate((dt - date1stcv).TotalSeconds);

		public static uint ToDateSecMax(DateTime dt)
		{
			dt = new DateTime(dt.Year, dt.Month, dt.Day, 23, 59, 59);
			return (uint)Math.Truncate((dt - date1stcv).TotalSeconds);
		}

		public static DateTime FromDateSec(uint dateSec) => date1stcv.Add(TimeSpan.FromSeconds(dateSec));

		public static string Quote(string value) => "'" + ((value == null) ? "" : value.Trim()) + "'";

		public static char ToChar(string value) => value != null && value.Length > 0 ? value[0] : '\0';
		
		public static char ToChar(object value) => value != DBNull.Value ? Convert.ToChar(value) : '\0';

		public static int ToInt(string value)
		{
			if (Int32.TryParse(value, out int result)) { return result; }
			return 0;
		}

		/// <summary>
		/// Digit-only fast parse with no sign, whitespace or overflow checks; each character adds
		/// value[i] - '0', so "123" builds 1, 12, 123. An empty string gives 0.
		/// </summary>
		public static int FastInt(string value)
		{
			int result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (value[i] - '0'); }
			return result;
		}

		public static int ToInt(DateTime date) => (date - date1st).Days;

		public static int ToInt(object value) => value != DBNull.Value ? Convert.ToInt32(value) : 0;

		public static ushort ToUShort(string value)
		{
			if (UInt16.TryParse(value, out ushort result)) { return result; }
			return 0;
		}

		/// <summary>
		/// Accumulates in an int and the cast keeps the low 16 bits, so "70000" gives 4464.
		/// </summary>
		public static ushort FastUShort(string value)
		{
			int result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (value[i] - '0'); }
			return (ushort)result;
		}

		public static ushort ToUShort(object value) => value != DBNull.Value ? Convert.ToUInt16(value) : (ushort)0;

		public static byte ToByte(string value)
		{
			if (Byte.TryParse(value, out byte result)) { return result; }
			return 0;
		}

		/// <summary>
		/// The byte cast keeps the low 8 bits of the accumulated int.
		/// </summary>
		public static byte FastByte(string value)
		{
			int result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (value[i] - '0'); }
			return (byte)result;
		}

		public static byte ToByte(object value) => value != DBNull.Value ? Convert.ToByte(value) : (byte)0;

		public static uint ToUInt(string value)
		{
			if (UInt32.TryParse(value, out uint result)) { return result; }
			return 0;
		}

		public static uint FastUInt(string value)
		{
			uint result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (uint)(value[i] - '0'); }
			return result;
		}

		public static ulong FastULong(string value)
		{
			ulong result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (ulong)(value[i] - '0'); }
			return result;
		}

		public static uint ToUInt(object value) => value != DBNull.Value ? Convert.ToUInt32(value) : 0;

		public static long ToLong(string value)
		{
			if (Int64.TryParse(value, out long result)) { return result; }
			return 0;
		}

		public static long ToLong(object value) => value != DBNull.Value ? Convert.ToInt64(value) : 0;

		public static long FastLong(string value)
		{
			long result = 0;
			for (int i = 0; i < value.Length; i++) { result = result * 10 + (value[i] - '0'); }
			return result;
		}

		public static ulong ToULong(string value)
		{
			if (UInt64.TryParse(value, out ulong result)) { return result; }
			return 0;
		}

		public static ulong ToULong(object value) => value != DBNull.Value ? Convert.ToUInt64(value) : 0;

		public static decimal ToDecimal(string value)
		{
			if (Decimal.TryParse(value, out decimal result)) { return result; }
			return 0;
		}

		public static decimal ToDecimal(object value) => value != DBNull.Value ? Convert.ToDecimal(value) : 0;

		public static double ToDouble(string value)
		{
			if (Double.TryParse(value, out double result)) { return result; }
			return 0;
		}

		public static double ToDouble(object value) => value != DBNull.Value ? Convert.ToDouble(value) : 0;

		/// <summary>
		/// Only the first character counts, so "Yes" is true and "No" false; an empty string throws
		/// IndexOutOfRangeException.
		/// </summary>
		public static bool ToBool(string value) => ToBool(value[0]);

		public static bool ToBool(char value)
		{
			switch (char.ToUpper(value))
			{
				case '1':
				case 'T':
				case 'Y':
					return true;
				default: return false;
			}
		}

		public static bool ToBool(object value) => value != DBNull.Value && Convert.ToBoolean(value);

		public static string ToString(object value) => value != null ? value.ToString() : string.Empty;

		public static string ToString(byte[] ba) => encodingISO_8859_1.GetString(ba);

		public static string ToShortDateString(DateTime date) => !TDateTime.IsEmpty(date) ? date.ToShortDateString() : string.Empty;

		/// <summary>
		/// Prefix "[" and no separator, so {0x0A, 0xFF} gives "[0A[FF".
		/// </summary>
		public static string ToHexString(byte[] ba)
		{
			return ToHexString(ba, ba.Length, "[", "");
		}

		public static string ToHexString(byte[] ba, int length)
		{
			return ToHexString(ba, length, "", " ");
		}

		/// <summary>
		/// The separator follows every byte and the trailing one is removed at the end. With
		/// separator " ", {0x0A, 0xFF} gives "0A FF". The length argument must not exceed
		/// ba.Length.
		/// </summary>
		public static string ToHexString(byte[] ba, int length, string prefix, string separator)
		{
			if (length == 0) { return ""; }

			StringBuilder hex = new StringBuilder(length);
			for (int i = 0; i < length; i++)
			{
				if (prefix.Length > 0) { hex.Append(prefix); }
				hex.Append(ba[i].ToString("X2"));
				hex.Append(separator);
			}
			return hex.Remove(hex.Length - separator.Length, separator.Length).ToString();
		}

		/// <summary>
		/// Keeps only the low byte of each char, unlike ToBytes, which goes through the Latin-1
		/// encoding.
		/// </summary>
		public static byte[] Get1Bytes(string s)
		{
			byte[] ba = new byte[s.Length];
			for (int i = 0; i < s.Length; i++) { ba[i] = (byte)s[i]; }
			return ba;
		}

		public static string Get1String(byte[] bytes)
		{
			char[] ch = new char[bytes.Length];
			for (int i = 0; i < bytes.Length; i++) { ch[i] = (char)bytes[i]; }
			return new string(ch);
		}

		public static byte[] ToBytes(string s) => encodingISO_8859_1.GetBytes(s);

		public static byte[] ToBytes(char[] s) => encodingISO_8859_1.GetBytes(s);

		/// <summary>
		/// A non-array object fails the cast and yields null.
		/// </summary>
		public static byte[] ToBytes(object source)
		{
			try { return (byte[])source; }
			catch { return null; }
		}

		/// <summary>
		/// Lays out the chars with the second half reversed first and the first half after it, plus
		/// the middle char when the length is odd. "ABCDE" gives "EDABC". The string overload of
		/// ReverseHalf undoes this.
		/// </summary>
		public static byte[] ReverseHalf(string s)
		{
			int length = s.Length;
			int last = s.Length - 1;
			int half = s.Length / 2;
			byte[] ret = new byte[length];
			for (int i = 0; i < half; i++)
			{
				ret[i] = (byte)s[last - i];
				ret[half + i] = (byte)s[i];
			}

			if (length % 2 != 0) { ret[last] = (byte)s[half]; }

			return ret;
		}

		/// <summary>
		/// Inverse of the string overload: "EDABC" gives back "ABCDE".
		/// </summary>
		public static string ReverseHalf(byte[] s)
		{
			int length = s.Length;
			int last = s.Length - 1;
			int half = s.Length / 2;
			char[] ret = new char[length];
			for (int i = 0; i < half; i++)
			{
				ret[last - i] = (char)s[i];
				ret[i] = (char)s[half + i];
			}

			if (length % 2 != 0) { ret[half] = (char)s[last]; }

			return new string(ret);
		}

		/// <summary>
		/// Copies the raw UTF-16 code units, two bytes per char in machine byte order; GetString
		/// reverses it.
		/// </summary>
		public static unsafe byte[] GetBytes(string str)
		{
			fixed (void* ptr = str)
			{
				int length = str.Length * 2;
				byte[] bytes = new byte[length];
				Marshal.Copy((IntPtr)ptr, bytes, 0, length);
				return bytes;
			}
		}

		public static unsafe string GetString(byte[] bytes)
		{
			fixed (byte* ptr = bytes)
			{
				char* ptrchar = (char*)ptr;
				// An odd trailing byte is left out of the char count.
				return new string(ptrchar, 0, (int)bytes.Length / 2);
			}
		}

		public static byte[] GetBytesBc(string str)
		{
			byte[] bytes = new byte[str.Length * 2];
			System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Expects an even byte count, because BlockCopy copies bytes.Length bytes into a char
		/// buffer of bytes.Length / 2 chars.
		/// </summary>
		public static string GetStringBc(byte[] bytes)
		{
			char[] chars = new char[bytes.Length / 2];
			System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
			return new string(chars);
		}

		/// <summary>
		/// Per-byte translation: a byte found in search is swapped for replace at the same index,
		/// or dropped when replace is null or empty. With search {2} and replace {9}, {1,2,3}
		/// becomes {1,9,3}, or {1,3} with no replace. The first match in search wins, and replace
		/// must be at least as long as the matched index.
		/// </summary>
		public static byte[] BytesTran(byte[] str, byte[] search, byte[] replace)
		{
			int idx;
			bool replaceOn = !(replace is null) && replace.Length > 0;
			List<byte> list = new List<byte>();
			List<byte> listSearch = new List<byte>(search);

			for (int i = 0; i < str.Length; i++)
			{
				idx = listSearch.FindIndex(a => str[i] == a);
				if (idx == -1)
				{
					list.Add(str[i]);
				}
				else if (replaceOn)
				{
					list.Add(replace[idx]);
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Lowercase hex, high nibble first, written straight into a preallocated string of the
		/// final length. The checked multiply throws OverflowException on huge arrays.
		/// </summary>
		public static unsafe string ToHex(byte[] value)
		{
			if (value == null) { throw new ArgumentNullException("value"); }

			string result = new string(' ', checked(value.Length * 2));
			fixed (char* hexptr = "0123456789abcdef")
			{
				fixed (char* resultptr = result)
				{
					char* d = resultptr;
					for (int i = 0; i < value.Length; i++)
					{
						*d++ = hexptr[value[i] >> 4];
						*d++ = hexptr[value[i] & 0xF];
					}
				}
			}
			return result;
		}

		public static unsafe byte[] FromHex(string value)
		{
			if (value == null) { throw new ArgumentNullException("value"); }
			if (value.Length % 2 != 0) { throw new ArgumentException("Invalid length.", "value"); }

			byte[] bytes = new byte[value.Length / 2];
			fixed (char* valueptr = value)
			{
				char* d = valueptr;
				for (int i = 0; i < bytes.Length; i++)
				{
					int b = char.ToUpperInvariant(*d++);
					// Shifting 57 - b right by 31 gives -1 only when b is above '9', so letters
					// get -7 more: 'A' gives 17 - 7 = 10 and '7' gives 7. The sum is shifted into
					// the high nibble.
					int num = b - '0' + ((57 - b) >> 31 & -7) << 4;
					b = char.ToUpperInvariant(*d++);
					num += b - '0' + ((57 - b) >> 31 & -7);
					// The checked cast throws OverflowException if the computed value exceeds 255.
					bytes[i] = checked((byte)num);
				}
			}
			return bytes;
		}

		public static byte[] Compress(byte[] bytes)
		{
			using (MemoryStream memStream = new MemoryStream(bytes))
			{
				using (MemoryStream compressStream = new MemoryStream())
				{
					using (GZipStream gzip = new GZipStream(compressStream, CompressionMode.Compress))
					{
						// The GZipStream must be disposed before ToArray so that its final block
						// and footer are written.
						memStream.CopyTo(gzip);
					}
					return compressStream.ToArray();
				}
			}
		}
		public static byte[] Decompress(byte[] bytes)
		{
			using (MemoryStream memStream = new MemoryStream(bytes))
			{
				using (MemoryStream decompressStream = new MemoryStream())
				{
					using (GZipStream gzip = new GZipStream(memStream, CompressionMode.Decompress))
					{
						gzip.CopyTo(decompressStream);
					}
					return decompressStream.ToArray();
				}
			}
		}

		/// <summary>
		/// Splits num by val: pos gets the whole quotient and num keeps the remainder, so 1234 by
		/// 1000 gives pos 1 and num 234.
		/// </summary>
		private static bool Funits(ref decimal num, decimal val, out int pos)
		{
			pos = (int)Math.Truncate(num / val);
			num = num % val;
			return pos > 0;
		}

		/// <summary>
		/// Spells a group below 1000. Hundreds holds words for 0-19, so a remainder above 19 is
		/// split into tens first. Any fraction is dropped by the int cast.
		/// </summary>
		private static void BuildText(StringBuilder sb, decimal num)
		{
			int pos;

			if (Funits(ref num, 100M, out pos)) { sb.Append(" " + Hundreds[pos] + " Hundred"); }

			if (num > 19 && Funits(ref num, 10M, out pos)) { sb.Append(" " + Tens[pos]); }

			if (num > 0) { sb.Append(" " + Hundreds[(int)num]); }
		}

		/// <summary>
		/// Trace for 1234.56 with "Dollars": decimalPart is 56, the thousands group gives " One
		/// Thousand", and 234.56 gives " Two Hundred Thirty Four". The result is "One Thousand Two
		/// Hundred Thirty Four and 56/100 Dollars.".
		/// </summary>
		public static string NumToWords(decimal number, string moneyDesc = "")
		{
			StringBuilder sb = new StringBuilder();
			decimal num = number;
			number = Math.Abs(number);
			// Cents are truncated, not rounded, so .567 gives 56.
			decimal decimalPart = Math.Truncate((number - Math.Truncate(number)) * 100);

			if (number == 0) { return "Zero"; }

			int pos;

			if (Funits(ref number, 1000000000000, out pos))
			{
				BuildText(sb, pos);
				sb.Append(" Trillion");
			}

			if (Funits(ref number, 1000000000, out pos))
			{
				BuildText(sb, pos);
				sb.Append(" Billion");
			}

			if (Funits(ref number, 1000000, out pos))
			{
				BuildText(sb, pos);
				sb.Append(" Million");
			}

			if (Funits(ref number, 1000, out pos))
			{
				BuildText(sb, pos);
				sb.Append(" Thousand");
			}

			if (number > 0)
			{
				BuildText(sb, number);
			}

			if (decimalPart != 0) { sb.Append(" and " + decimalPart.ToString() + "/100"); }

			// The period is added only when the original amount is above 1.
			if (moneyDesc.Length > 0) { sb.Append(" " + moneyDesc + ((num) > 1 ? "." : "")); }

			// Substring(1) removes the leading space that every appended piece begins with.
			return num < 0 ? "Negative " + sb.ToString() : sb.ToString().Substring(1);
		}

		static string[] Hundreds = new string[] { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fouteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
		static string[] Tens = new string[] { "", "Ten", "Twenty", "Thirty", "Fourty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
	}
}
