/*
 * Static string helpers for a web application that uses MySQL. They cover cutting, padding and
 * cleaning text, parsing person names, phone numbers and addresses, formatting numbers, checking
 * parsed values, building URLs, and building SQL condition and field lists. The class holds no
 * mutable state, only two read-only lookup tables. ShortExt and FileName share the edl table, so
 * an extension coded by one is restored by the other. The SQL helpers grow caller-owned strings
 * through ref parameters and add MySqlParameters to a caller-supplied list, so the text and the
 * parameter list must be built together.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using MySqlConnector;

namespace ValtaRia
{
	public static class TString
	{
		/// <summary>
		/// Restores a stored file name whose last two characters are an edl code, e.g. "report12"
		/// becomes "report.pdf". A name whose last two characters are not a known code is returned
		/// unchanged.
		/// </summary>
		public static string FileName (string fName)
		{
			string ext;
			if (edl.TryGetValue (TConvert.ToByte (Right (fName, 2)), out ext))
				return fName.Substring (0, fName.Length - 2) + ext;
			return fName;
		}

		/// <summary>
		/// The index order here differs from the edl codes (index 6 is ".xls" while code 6 is
		/// ".ppt"), so an index into this array cannot be used as an edl code.
		/// </summary>
		public static readonly string [] NameExt = new string [] { "", ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".xls", ".xlsx", ".doc", ".docx", ".pdf", ".html", ".htm", ".css", ".js", ".ico", ".txt", ".ps" };

		/// <summary>
		/// Two-way table between numeric codes and lowercase extensions with a leading dot.
		/// ShortExt searches it by value and FileName looks it up by key.
		/// </summary>
		private static readonly Dictionary <byte, string> edl = new Dictionary <byte, string> () {
				{ 1, ".jpg" }, { 2, ".jpeg" }, { 3, ".gif" }, { 4, ".png" }, { 5, ".bmp" }, { 6, ".ppt" }, { 7, ".pptx" }, { 8, ".xls" },
				{ 9, ".xlsx" }, { 10, ".doc" }, { 11, ".docx" }, { 12, ".pdf" }, { 13, ".html" }, { 14, ".htm" }, { 15, ".css" }, { 16, ".js" }, { 17, ".ico" }, { 18, ".txt" }, { 19, ".ps" },
				{ 20, ".dwg" }, { 21, ".xml" }, { 22, ".csv" }, { 23, ".cs" }, { 24, ".rdlc" }, { 25, ".rtf" }, { 26, ".mp4" }, { 27, ".avi" }, { 28, ".wmv" }, { 29, ".mkv" }, { 30, ".mpv" },
				{ 31, ".tiff" }, { 32, ".tif" }, { 33, ".dbf" }, { 34, ".cur" }, { 35, ".pzf" }, { 36, ".bul" }, { 37, ".cdx" }, { 38, ".mdb" }, { 39, ".urs" }, { 40, ".log" }, { 41, ".mem" },
				{ 42, ".s9p" }, { 43, ".pth" }, { 44, ".res" }, { 45, ".exe" }, { 46, ".dll" }, { 47, ".zip" }, { 48, ".sys" }, { 49, ".inf" }, { 50, ".cfg" }, { 51, ".moz" }, { 52, ".gpd" },
				{ 53, ".dun" }, { 54, ".exb" }, { 55, ".pac" }, { 56, ".war" }, { 57, ".ini" }, { 58, ".s7p" }, { 59, ".plk" }, { 60, ".tem" }, { 61, ".url" }, { 62, ".vbs" }, { 63, ".rm" },
				{ 64, ".rdp" }, { 65, ".hdt" }, { 66, ".msc" }, { 67, ".clb" }, { 68, ".hos" }, { 69, ".pol" }, { 70, ".vhd" }, { 71, ".car" }, { 72, ".xsd" }, { 73, ".wal" }, { 74, ".mk4" },
				{ 75, ".dic" }, { 76, ".mov" }, { 77, ".est" }, { 78, ".3g2" },
			};

		/// <summary>
		/// Reverse of the edl lookup. It lowercases the extension first and returns the matching
		/// code padded to two digits, e.g. ".JPG" gives "01" and ".pdf" gives "12". An unknown
		/// extension comes back lowercased rather than coded.
		/// </summary>
		public static string ShortExt (string ext)
		{
			ext = ext.ToLower ();
			foreach (KeyValuePair <byte, string> ed in edl)
				if (ed.Value == ext)
					return ed.Key.ToString ().PadLeft (2, '0');
			return ext;
		}

		/// <summary>
		/// Joins the outer message and one level of inner exception with a space. Deeper inner
		/// exceptions are not included.
		/// </summary>
		public static string Message (Exception ex)
		{
			return ex.Message + (ex.InnerException == null ? string.Empty : " " + ex.InnerException.Message);
		}

		public static string Msg (this Exception ex) => Message (ex);

		public static bool NotEmpty (this string s) => !string.IsNullOrEmpty (s);

		/// <summary>
		/// Only null or a zero-length string falls back to def. A string of spaces is returned as
		/// it is.
		/// </summary>
		public static string Default (string s, string def)
		{
			if (s == null || s.Length == 0)
				return def;
			return s;
		}

		/// <summary>
		/// A negative count makes Enumerable.Repeat throw ArgumentOutOfRangeException.
		/// </summary>
		public static string Repeat (string s, int count)
		{
			return string.Concat (Enumerable.Repeat (s, count));
		}

		/// <summary>
		/// Returns the whole string when the separator is absent. An empty separator is found at
		/// index 0, so the result is "".
		/// </summary>
		public static string FirstWord (string s, string separator = " ")
		{
			int ind = s.IndexOf (separator);
			if (ind != -1)
				return s.Substring (0, ind);
			return s;
		}

		/// <summary>
		/// Compacts a copy of the string through a pinned pointer and stops at the first NUL char,
		/// so anything after an embedded '\0' is dropped. The string passed in stays as it is.
		/// </summary>
		public static unsafe string RemoveWhiteSpace (string str)
		{
			// Works on a copy so the characters can be overwritten in place. cp never gets ahead
			// of pfrom, so each char is read before its slot is reused. For example, "a b\tc"
			// becomes "abc".
			fixed (char* pfixed = string.Copy (str))
			{
				char* cp = pfixed;
				// The cases below list the Unicode whitespace set, so the same characters count as
				// whitespace in both this method and RemoveExtraWhiteSpace.
				for (char* pfrom = pfixed; *pfrom != 0; pfrom++) {
					char c = *pfrom;
					switch (c) {
					case '\u0009':
					case '\u000A':
					case '\u000B':
					case '\u000C':
					case '\u000D':
					case '\u0020':
					case '\u0085':
					case '\u00A0':
					case '\u1680':
					case '\u2000':
					case '\u2001':
					case '\u2002':
					case '\u2003':
					case '\u2004':
					case '\u2005':
					case '\u2006':
					case '\u2007':
					case '\u2008':
					case '\u2009':
					case '\u200A':
					case '\u2028':
					case '\u2029':
					case '\u202F':
					case '\u205F':
					case '\u3000':
						continue;
					}
					*cp++ = *pfrom;
				}
				return new string (pfixed, 0, (int) (cp - pfixed));
			}
		}

		/// <summary>
		/// Collapses each run of whitespace into its first character, which is kept as it is and
		/// not turned into a space. For example, "a \t b" becomes "a b" and "\n\nx" becomes "\nx".
		/// Leading and trailing runs shrink but stay.
		/// </summary>
		public static string RemoveExtraWhiteSpace (string input)
		{
			int len = input.Length;
			int src, cnt = 0;
			// Writes back into the same array; cnt never passes src, so no unread char is
			// overwritten.
			char[] s = input.ToCharArray ();
			bool skip = false;
			for (src = 0; src < len; src++) {
				char c = s [src];
				switch (c) {
				case '\u0009':
				case '\u000A':
				case '\u000B':
				case '\u000C':
				case '\u000D':
				case '\u0020':
				case '\u0085':
				case '\u00A0':
				case '\u1680':
				case '\u2000':
				case '\u2001':
				case '\u2002':
				case '\u2003':
				case '\u2004':
				case '\u2005':
				case '\u2006':
				case '\u2007':
				case '\u2008':
				case '\u2009':
				case '\u200A':
				case '\u2028':
				case '\u2029':
				case '\u202F':
				case '\u205F':
				case '\u3000':
					// skip is set by the first whitespace of a run, so the rest of the run is
					// dropped until a non-whitespace char resets it.
					if (skip)
						continue;
					s [cnt++] = c;
					skip = true;
					break;

				default:
					skip = false;
					s [cnt++] = c;
					break;
				}
			}
			return new string (s, 0, cnt);
		}

		/// <summary>
		/// Takes the first run of digits (a leading '+' may open it), keeps its last 10 digits and
		/// prefixes "0". A run shorter than 10 digits, or one whose 10-digit tail starts with '0',
		/// yields empty.
		/// </summary>
		public static string ExtractCpNo (string cpNo)
		{
			// Strips brackets, underscores and dashes before scanning. The '-' is last in the
			// regex class, so it is literal. For example, "+989123456789" has the 10-digit tail
			// "9123456789", which gives "09123456789". "(0917) 123-4567" gives the first run
			// "0917", which is too short, so the result is empty.
			cpNo = RemoveChars (cpNo, "()_-");
			int st = -1;
			for (int i = 0; i < cpNo.Length; i++) {
				// A '+' can only open a run. A '+' met after the run has started ends it like any
				// other non-digit.
				if (char.IsDigit (cpNo [i]) || (cpNo [i] == '+' && st == -1)) {
					if (st == -1)
						st = i;
				} else if (st != -1) {
					string s = Right (cpNo.Substring (st, i - st), 10);
					if (s.Length != 10 || s [0] == '0')
						return string.Empty;
					return "0" + s;
				}
			}
			if (st == -1)
				return string.Empty;
			string r = Right (cpNo.Substring (st, cpNo.Length - st), 10);
			if (r.Length != 10 || r [0] == '0')
				return string.Empty;
			return "0" + r;
		}

		public static string YesNo (bool yn, bool showNo = true)
		{
			if (yn)
				return "Yes";
			if (showNo)
				return "No";
			return "";
		}

		/// <summary>
		/// Only the value 1 counts as yes. Any other number, such as 2 or -1, gives "No" or "".
		/// </summary>
		public static string YesNo (int yn, bool showNo = true)
		{
			if (yn == 1)
				return "Yes";
			if (showNo)
				return "No";
			return "";
		}

		public static string YN (bool yn, bool showNo = true)
		{
			if (yn)
				return "Y";
			if (showNo)
				return "N";
			return "";
		}

		public static string YN (int yn, bool showNo = true)
		{
			if (yn == 1)
				return "Y";
			if (showNo)
				return "N";
			return "";
		}

		/// <summary>
		/// Returns a new array on each get, so a caller that changes it does not affect later
		/// callers.
		/// </summary>
		public static char[] SeparatorComma {
			get { return new char [] { ',' }; }
		}

		/// <summary>
		/// Removes only '-' and ' '. Brackets, dots and other characters stay.
		/// </summary>
		public static string CleanPhoneNo (string str)
		{
			return str.Replace ("-", string.Empty).Replace (" ", string.Empty);
		}

		public static int IndexOfAnyLetter (string str)
		{
			for (int i = 0; i < str.Length; i++)
				if (char.IsLetter (str [i]))
					return i;
			return -1;
		}

		/// <summary>
		/// Returns "" when startIndex is at or past the end instead of throwing. A negative
		/// startIndex still throws.
		/// </summary>
		public static string SubString (string str, int startIndex)
		{
			if (startIndex >= str.Length)
				return "";
			return str.Substring (startIndex);
		}

		/// <summary>
		/// A length that runs past the end is cut to the rest of the string. For example, ("abc",
		/// 1, 10) gives "bc".
		/// </summary>
		public static string SubString (string str, int startIndex, int length)
		{
			if (startIndex >= str.Length)
				return "";
			if (startIndex + length > str.Length)
				return str.Substring (startIndex);
			return str.Substring (startIndex, length);
		}

		public static string Left (string str, int length)
		{
			if (length <= 0)
				return "";
			if (str.Length > length)
				return str.Substring (0, length);
			return str;
		}

		public static string Right (string str, int length)
		{
			if (str.Length <= length)
				return str;
			return str.Substring (str.Length - length);
		}

		public static string PadRight (string str, int length)
		{
			return PadRight (str, length, ' ');
		}

		/// <summary>
		/// Always returns exactly length characters: shorter strings are padded, longer ones are
		/// cut to their first length characters.
		/// </summary>
		public static string PadRight (string str, int length, char padchar)
		{
			if (str.Length < length)
				return str.PadRight (length, padchar);
			return str.Substring (0, length);
		}

		public static string PadLeft (string str, int length)
		{
			return PadLeft (str, length, ' ');
		}

		/// <summary>
		/// Longer strings are also cut to their first length characters, not their last ones. For
		/// example, ("12345", 3) gives "123".
		/// </summary>
		public static string PadLeft (string str, int length, char padchar)
		{
			if (str.Length < length)
				return str.PadLeft (length, padchar);
			return str.Substring (0, length);
		}

		public static string UrlEncode (string text)
		{
			return Uri.EscapeDataString (text);
		}

		public static string UrlDecode (string text)
		{
			// Turns '+' into "%20" first, because form encoding writes a space as '+' and
			// Uri.UnescapeDataString would leave '+' as it is.
			return Uri.UnescapeDataString (text.Replace ("+", "%20"));
		}

		public static string RemoveExtraSpaces (string str)
		{
			while (str.Contains ("  ")) str = str.Replace ("  ", " ");
			return str;
		}

		public static string ChrTran (string str, string search)
		{
			return ChrTran (str, search, string.Empty);
		}

		/// <summary>
		/// Maps each char of str found at position ind in search to replace[ind]. It drops the char
		/// when replace is empty or shorter than that index. For example, ("a-b_c", "-_", "/")
		/// gives "a/bc".
		/// </summary>
		public static string ChrTran (string str, string search, string replace)
		{
			int ind;
			bool usereplace = !replace.Equals (string.Empty);
			StringBuilder sb = new StringBuilder ();
			for (int i = 0; i < str.Length; i++) {
				ind = search.IndexOf (str [i]);
				if (ind == -1)
					sb.Append (str [i]);
				else if (usereplace && ind < replace.Length)
					sb.Append (replace [ind]);
			}
			return sb.ToString ();
		}

		public static bool ValidEmailAddress (string emailAddress)
		{
			if (emailAddress.Length == 0) return false;
			if (emailAddress.IndexOf ("@") > -1 && emailAddress.IndexOf (".", emailAddress.IndexOf ("@")) > emailAddress.IndexOf ("@"))
				return true;
			return false;
		}

		public static string ToTitleCase (this string s)
		{
			// Lowercases first because TextInfo.ToTitleCase leaves words that are all uppercase
			// unchanged. With the lowercasing, "NEW YORK" becomes "New York".
			return CultureInfo.InvariantCulture.TextInfo.ToTitleCase (s.ToLower ());
		}

		/// <summary>
		/// Upper-cases every char that follows a non-letter and lower-cases every char that follows
		/// a letter. For example, "o'neil-smith" becomes "O'Neil-Smith" and "3rd" becomes "3Rd".
		/// Unless dumb is set, the edm pairs are then applied.
		/// </summary>
		public static string Proper (string s, bool dumb = false)
		{
			StringBuilder sb = new StringBuilder (s.Length);
			bool toLower = false;
			foreach (char c in s) {
				sb.Append (toLower ? char.ToLower (c) : char.ToUpper (c));
				toLower = char.IsLetter (c);
			}
			if (dumb)
				return sb.ToString ();
			// Applies each pair in table order and replaces every occurrence, so an earlier pair
			// can change the text a later pair searches for.
			foreach (string [] repl in edm)
				sb.Replace (repl [0], repl [1]);
			return sb.ToString ();
		}

		/// <summary>
		/// Pairs of search text and replacement text for Proper. Entries are matched
		/// case-sensitively against the already capitalised text.
		/// </summary>
		private static string [] [] edm = new string [] [] {
			new string [] { " Ali\\gh", " AliGh" },
			new string [] { "Afshin ", "AfShin" },
			new string [] { "Asghar ", "AsgHar" },
			new string [] { "Abdolah", "AbdOlah" },
			new string [] { "Abdolagh", "AbdOlagh" },
			new string [] { "Abdolg", "AbdOlg" },
			new string [] { "Aba ", "Aba" },
			new string [] { "Abd Al", "Abd Al" },
			new string [] { "Abdol M", "Abdol M" },
			new string [] { "Abdolr", "Abdolr" },
			new string [] { "Abdollatif", "Abdollatif" },
			new string [] { "Abdollif", "Abdollif" },
			new string [] { "Abdulhassan", "Abdulhassan" },
			new string [] { " Aghamohammad", " Aghamohammad" },
			new string [] { "Alireza ", "Al R" },
			new string [] { " Ahmadr", " Ahmadr" },
			new string [] { " Ahmadk", " Ahmadk" },
			new string [] { " Allahk", " Allahk" },
			new string [] { " Allahd", " Allahd" },
			new string [] { " Allahv", " Allahv" },
		};

		/// <summary>
		/// Handles two layouts: "Last, First Middle", or a single line without a comma. A trailing
		/// " SR." or " JR." is removed first and added back to lastName in uppercase at the end.
		/// For example, "Smith, John Jr." gives last "Smith JR." and first "John".
		/// </summary>
		public static void ParseName (string name, out string lastName, out string firstName, out string middleName)
		{
			string ext = TString.Right (name.ToUpper (), 4);
			string extStr = string.Empty;
			if (ext == " SR.") {
				name = name.Substring (0, name.Length - 4).TrimEnd (new char [] { ',' });
				extStr = " SR.";
			} else if (ext == " JR.") {
				name = name.Substring (0, name.Length - 4).TrimEnd (new char [] { ',' });
				extStr = " JR.";
			}
			// The last comma splits the name, so anything before it, commas included, becomes
			// lastName. For example, "Smith, John A" gives last "Smith", first "John" and middle
			// "A.".
			int p = name.LastIndexOf (',');
			if (p != -1) {
				lastName = name.Substring (0, p);
				name = name.Substring (p + 1).Trim ();
				int pos = name.LastIndexOf (' ');
				if (pos != -1) {
					firstName = name.Substring (0, pos).TrimStart (new char [] { });
					middleName = name.Substring (pos + 1);
					// A one-character middle name gets a dot when it is a letter and is dropped
					// otherwise.
					if (middleName.Length == 1) {
						if (char.IsLetter (middleName [0]))
							middleName += ".";
						else
							middleName = string.Empty;
					}
				} else {
					firstName = name;
					middleName = string.Empty;
				}
			} else {
				// Names shorter than three characters are treated as a bare last name.
				if (name.Length < 3) {
					lastName = name;
					firstName = middleName = string.Empty;
					return;
				}
				// A dot within the first three characters is passed over, and the search for one
				// restarts at index 3.
				int pDot = name.IndexOf ('.');
				if (pDot != -1 && pDot < 3)
					pDot = name.IndexOf ('.', 3);
				int pSpace = name.IndexOf (' ');
				// With no dot, the text before the first space is the first name. If that space
				// falls before index 4, the next space from index 4 is used instead. For example,
				// "Al Bo Smith" gives first "Al Bo" and last "Smith".
				if (pDot == -1 && pSpace > 1) {
					if (pSpace < 4) {
						int pTemp = name.IndexOf (' ', 4);
						if (pTemp != -1)
							pSpace = pTemp;
					}
					firstName = name.Substring (0, pSpace);
					lastName = name.Substring (pSpace + 1);
					middleName = string.Empty;
				} else if (Right (name, 1) == "." && pDot == name.Length - 1 && pSpace > 0) {
					firstName = name.Substring (0, pSpace);
					lastName = name.Substring (pSpace + 1);
					middleName = string.Empty;
				} else if (pDot < 2 || name [pDot - 2] != ' ') {
					lastName = name;
					firstName = middleName = string.Empty;
				} else {
					// For an initial of the form "x." preceded by a space, e.g. "John A. Smith",
					// this gives first "John", middle "A." and last "Smith". An empty trim array
					// trims whitespace.
					firstName = name.Substring (0, pDot - 1).TrimEnd (new char [] { });
					lastName = name.Substring (pDot + 1).TrimStart (new char [] { });
					middleName = name.Substring (pDot - 1, 2);
				}
			}
			lastName += extStr;
		}

		public static string MiddleInitial (string middleName)
		{
			if (middleName == null || middleName.Length == 0)
				return string.Empty;
			return middleName [0].ToString () + ".";
		}

		/// <summary>
		/// When name ends with a dot, its last two characters (assumed to be an initial and its
		/// dot) are replaced by middleName. For example, ("John A.", "Adam") gives "John Adam".
		/// </summary>
		public static string AppendMiddleName (string name, string middleName)
		{
			if (middleName.Length > 0 && name.Length > 0 && name [name.Length - 1] == '.')
				return name.Substring (0, name.Length - 2) + middleName;
			return name;
		}

		/// <summary>
		/// Cuts at the last character that is not a letter or digit and repeats until the text
		/// fits, dropping that separator each time. For example, ("New York City", 8) gives "New
		/// York". If no such separator exists after index 0, the text is cut hard at maxLength.
		/// </summary>
		public static string TruncateLastWord (string name, int maxLength)
		{
			if (name.Length > maxLength) {
				for (int i = name.Length - 1; i > 0; i--) {
					if (!char.IsLetterOrDigit (name [i]))
						return TruncateLastWord (name.Substring (0, i), maxLength);
				}
				return name.Substring (0, maxLength);
			}
			return name;
		}

		public static string Replicate (char ch, int count)
		{
			return new string (ch, count);
		}

		public static string Replicate (string str, int count)
		{
			return new StringBuilder ().Insert (0, str, count).ToString ();
		}

		/// <summary>
		/// Returns the text between the first left and the first right after it. For example,
		/// ("a[b]c", "[", "]") gives "b". An empty right returns everything after left. A missing
		/// left or right gives "".
		/// </summary>
		public static string Extract (string s, string left, string right)
		{
			int pL = s.IndexOf (left);
			if (pL == -1)
				return string.Empty;
			if (right.Length == 0)
				return s.Substring (pL + left.Length);
			int pR = s.IndexOf (right, pL + left.Length);
			if (pR != -1)
				return s.Substring (pL + left.Length, pR - pL - left.Length);
			return string.Empty;
		}

		public static string Extract (string s, char left, char right)
		{
			int pL = s.IndexOf (left);
			if (pL == -1)
				return string.Empty;
			int pR = s.IndexOf (right, pL + 1);
			if (pR != -1)
				return s.Substring (pL + 1, pR - pL - 1);
			return string.Empty;
		}

		/// <summary>
		/// Positions are 1-based. ("abcdef", 2, 3, "XY") removes "bcd" and gives "aXYef". A count
		/// that runs past the end is clamped: ("abc", 2, 10, "Z") gives "aZ". A count of zero only
		/// inserts.
		/// </summary>
		public static string Stuff (string cExpression, int nStartReplacement, int nCharactersReplaced, string cReplacement)
		{
			StringBuilder sb = new StringBuilder (cExpression);
			if (nCharactersReplaced + nStartReplacement - 1 >= cExpression.Length)
				nCharactersReplaced = cExpression.Length - nStartReplacement + 1;
			if (nCharactersReplaced != 0)
				sb.Remove (nStartReplacement - 1, nCharactersReplaced);
			sb.Insert (nStartReplacement - 1, cReplacement);
			return sb.ToString ();
		}

		/// <summary>
		/// Counts the first word when the text does not start with whitespace, plus one word for
		/// each whitespace run that is followed by another character. For example, "  a b  c "
		/// gives 3. Index 0 is read before any length check, so the string must hold at least one
		/// char.
		/// </summary>
		public static long GetWordCount (string cString)
		{
			int nOccur = 0;
			long i = cString.Length;
			long nWCount = 0;
			if (!char.IsWhiteSpace (cString [0]))
				nWCount++;
			for (nOccur = 0; nOccur < i; nOccur++)
				if (char.IsWhiteSpace (cString [nOccur]))
					while (true) {
						nOccur++;
						if (nOccur < i) {
							if (char.IsWhiteSpace (cString [nOccur]))
								continue;
							nWCount++;
						}
						break;
					}
			return nWCount;
		}

		public static int Occurs (char ch, string str)
		{
			int result = 0;
			foreach (char c in str)
				if (c == ch)
					result++;
			return result;
		}

		/// <summary>
		/// Counts matches that don't overlap, because the search resumes after each match. For
		/// example, "aa" occurs twice in "aaaa".
		/// </summary>
		public static int Occurs (string search, string str)
		{
			int result = 0;
			int i = 0;
			while ((i = str.IndexOf (search, i)) != -1) {
				i += search.Length;
				result++;
			}
			return result;
		}

		/// <summary>
		/// The suffix comes appended to the number, e.g. "22nd"; numbers ending in 11 to 13 take
		/// "th", e.g. "111th".
		/// </summary>
		public static string NumberRank (int number)
		{
			// Zero and negative numbers give an empty string. The check on mod 100 comes first so
			// that 11, 12 and 13 and their hundreds do not get "st", "nd" or "rd".
			if (number <= 0)
				return "";
			switch (number % 100)
			{
				case 11:
				case 12:
				case 13: return number.ToString () + "th";
			}
			string sRank;
			switch (number % 10)
			{
				case 1: sRank = "st"; break;
				case 2: sRank = "nd"; break;
				case 3: sRank = "rd"; break;
				default: sRank = "th"; break;
			}
			return number.ToString () + sRank;
		}

		public static string ListFirst (ref string tcList)
		{
			return ListFirst (ref tcList, ",");
		}

		/// <summary>
		/// Removes the first item and its separator from tcList and returns the item. When no
		/// separator is left, the whole remainder is returned and tcList becomes "". Only trailing
		/// whitespace is trimmed from the item, so "a, b" yields "a" and then " b".
		/// </summary>
		public static string ListFirst (ref string tcList, string tcSeparator)
		{
			int nSepLen = tcSeparator.Length;
			int p = tcList.IndexOf (tcSeparator);
			if (p == -1) {
				string result = tcList;
				tcList = "";
				return result;
			}
			string s = tcList.Substring (0, p).TrimEnd (new char [] { });
			tcList = tcList.Substring (p + nSepLen);
			return s;
		}

		/// <summary>
		/// Puts the separator before every item and strips the first separator at the end. For
		/// example, items 1, 2, 3 mapped to text with "-" give "1-2-3". An empty array gives "".
		/// </summary>
		public static string Aggregate<T> (T [] arr, Func<T, string> acc, string separator)
		{
			string result = string.Empty;
			foreach (T t in arr)
				result += separator + acc (t);
			if (result.Length != 0)
				return result.Substring (separator.Length);
			return "";
		}

		/// <summary>
		/// Builds "Initial. Last" with any JR./SR. suffix, e.g. "Smith, John JR." gives "J. Smith
		/// JR.". Without a comma the first char and the last word are used, so "John Smith" gives
		/// "J. Smith". A single word comes back without the suffix it had.
		/// </summary>
		public static string CallName (string s)
		{
			s = s.TrimEnd (new char [] { });
			string jrsr = RemoveJrSr (ref s, " JR.");
			if (jrsr.Length == 0)
				jrsr = RemoveJrSr (ref s, " SR.");
			int p = s.IndexOf (',');
			if (p == -1) {
				int pSpace = s.LastIndexOf (' ');
				if (pSpace == -1)
					return s;
				return s [0] + ". " + s.Substring (pSpace + 1) + jrsr;
			}
			return FirstLetter (s.Substring (p + 1)) + ". " + s.Substring (0, p) + jrsr;
		}

		/// <summary>
		/// Matching is case-sensitive, and every occurrence is removed from s. The suffix is
		/// returned so that the caller can add it back once.
		/// </summary>
		public static string RemoveJrSr (ref string s, string jrsr)
		{
			if (s.IndexOf (jrsr) == -1)
				return string.Empty;
			s = s.Replace (jrsr, string.Empty);
			return jrsr;
		}

		public static string FirstLetter (string s)
		{
			for (int i = 0; i < s.Length; i++)
				if (char.IsLetter (s [i]))
					return s [i].ToString ();
			return string.Empty;
		}

		public static string Acronym (string s)
		{
			return Acronym (s, 1);
		}

		public static string Acronym (string s, int width)
		{
			string [] a = ReplaceSpecialChars (s, ' ').Split (new char [] { ' ' });
			string result = string.Empty;
			foreach (string e in a) {
				string E = e.ToUpper ();
				if (ContainsDigit (E)) {
					result += E;
					continue;
				}
				string sRoman = RomanNo (E);
				if (sRoman.Length != 0)
					result += sRoman;
				else if (E.Length >= width)
					result += E.Substring (0, width);
				else
					result += E;
			}
			return result;
		}

		/// <summary>
		/// Keeps only ASCII letters and digits, so accented letters are dropped too.
		/// </summary>
		public static string RemoveSpecialChars (string str)
		{
			StringBuilder sb = new StringBuilder ();
			foreach (char c in str)
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
					sb.Append (c);
			return sb.ToString ();
		}

		public static string ReplaceSpecialChars (string str, char replacement)
		{
			StringBuilder sb = new StringBuilder ();
			foreach (char c in str)
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
					sb.Append (c);
				else
					sb.Append (replacement);
			return sb.ToString ();
		}

		public static string RomanNo (string s)
		{
			switch (s)
			{
				case "I": return "1";
				case "II": return "2";
				case "III": return "3";
				case "IV": return "4";
				case "V": return "5";
				case "VI": return "6";
				case "VII": return "7";
				case "VIII": return "8";
				case "IX": return "9";
				case "X": return "10";
				case "XI": return "11";
				case "XII": return "12";
				case "XIII": return "13";
				case "XIV": return "14";
				case "XV": return "15";
				case "XVI": return "16";
				case "XVII": return "17";
				case "XVIII": return "18";
				case "XIX": return "19";
				case "XX": return "20";
				default: return string.Empty;
			}
		}

		/// <summary>
		/// Formats with 18 decimals and trims trailing zeros. 1234.50 gives "1,234.5", and 1000
		/// gives "1,000" (or "1,000.0" when tlDecimal is set). With commas, 0.5 gives ".5" because
		/// the "#" digits don't force a leading zero, while tlNoComma gives "0.5".
		/// </summary>
		public static string TrimZero (object teValue, bool tlDecimal = false, bool tlNoComma = false)
		{
			string s;
			char[] c = new char [] { '0' };
			decimal d = TConvert.ToDecimal (teValue);
			if (d == 0)
				return tlDecimal ? "0.0" : "0";
			if (tlNoComma)
				s = d.ToString ("0.000000000000000000").TrimEnd (c);
			else
				s = d.ToString ("#,###.000000000000000000").TrimEnd (c);
			if (s.EndsWith (".")) {
				return tlDecimal ? (s + "0") : s.Substring (0, s.Length - 1);
			}
			return s;
		}

		/// <summary>
		/// The minlen check uses the untrimmed length and returns the literal text NULL. Otherwise
		/// backslashes and quotes are doubled and inner spaces become wildcards. For example, "o'ne
		/// il" gives LIKE '%o''ne%il%'.
		/// </summary>
		public static string SqlLike (string str, int minlen = 0)
		{
			if (str.Length < minlen)
				return "NULL";
			return "LIKE '%" + str.Trim ().Replace ("\\", "\\\\").Replace ("'", "''").Replace (' ', '%') + "%'";
		}

		public static string FormatNo (object str, int dec = 0, bool emptyIfZero = false, bool parNegative = false)
		{
			return FormatNo (TConvert.ToDecimal (str), dec, emptyIfZero, parNegative);
		}

		/// <summary>
		/// For dec 2, 1234.567 gives "1,234.57" and -1234.5 gives "(1,234.50)". Because the integer
		/// part uses '#', 0.5 shows as ".50", and a zero value with dec 0 shows no digits.
		/// </summary>
		public static string FormatNo (decimal value, int dec = 0, bool emptyIfZero = false, bool parNegative = false)
		{
			if (emptyIfZero && value == 0)
				return string.Empty;
			// "#,#." plus dec zeros shows dec decimals; negatives are shown in parentheses whatever
			// parNegative says.
			if (value >= 0)
				return value.ToString ("#,#." + new string ('0', dec));
			return string.Format ("({0})", (-value).ToString ("#,#." + new string ('0', dec)));
		}

		public static string FormatNum (object str, int dec = 2, bool emptyIfZero = false, bool parNegative = false)
		{
			return FormatNum (TConvert.ToDecimal (str), dec, emptyIfZero, parNegative);
		}

		/// <summary>
		/// With the forced zero, 0.5 at dec 2 gives "0.50", while FormatNo would give ".50".
		/// </summary>
		public static string FormatNum (decimal value, int dec = 2, bool emptyIfZero = false, bool parNegative = false)
		{
			if (emptyIfZero && value == 0)
				return string.Empty;
			// Same layout as FormatNo with a forced leading zero: "#,0.00" for dec 2.
			if (value >= 0)
				return value.ToString ("#,0." + new string ('0', dec));
			return string.Format ("({0})", (-value).ToString ("#,0." + new string ('0', dec)));
		}

		public static bool IsEmpty (string s)
		{
			return string.IsNullOrWhiteSpace (s);
		}

		/// <summary>
		/// By default zero counts as invalid. zeroOk lets it pass. The same rule holds for the
		/// other Is* parsers below.
		/// </summary>
		public static bool IsSByte (string s, bool zeroOk = false)
		{
			sbyte i;
			return sbyte.TryParse (s, out i) && (zeroOk || i != 0);
		}

		public static bool IsByte (string s, bool zeroOk = false)
		{
			byte i;
			return byte.TryParse (s, out i) && (zeroOk || i > 0);
		}

		public static bool IsShort (string s, bool zeroOk = false)
		{
			short i;
			return short.TryParse (s, out i) && (zeroOk || i != 0);
		}

		public static bool IsUShort (string s, bool zeroOk = false)
		{
			ushort i;
			return ushort.TryParse (s, out i) && (zeroOk || i > 0);
		}

		public static bool IsInt (string s, bool zeroOk = false)
		{
			int i;
			// The comma removal lets "1,234" pass for the int, uint, long and ulong variants. The
			// smaller types and decimal parse the text as it is.
			return int.TryParse (s.Replace (",", ""), out i) && (zeroOk || i != 0);
		}

		public static bool IsUInt (string s, bool zeroOk = false)
		{
			uint i;
			return uint.TryParse (s.Replace (",", ""), out i) && (zeroOk || i != 0);
		}

		public static bool IsLong (string s, bool zeroOk = false)
		{
			long i;
			return long.TryParse (s.Replace (",", ""), out i) && (zeroOk || i != 0);
		}

		public static bool IsULong (string s, bool zeroOk = false)
		{
			ulong i;
			return ulong.TryParse (s.Replace (",", ""), out i) && (zeroOk || i != 0);
		}

		public static bool IsDecimal (string s, bool zeroOk = false)
		{
			decimal i;
			return decimal.TryParse (s, out i) && (zeroOk || i != 0);
		}

		/// <summary>
		/// Only the first char is checked, so "1abc" passes.
		/// </summary>
		public static bool IsDigit (string s)
		{
			return s.Length > 0 && char.IsDigit (s [0]);
		}

		public static bool ContainsDigit (string s)
		{
			if (s.Length == 0)
				return false;
			for (int i = 0; i < s.Length; i++)
				if (char.IsDigit (s [i]))
					return true;
			return false;
		}

		public static bool IsNonZero (string s)
		{
			decimal d;
			return decimal.TryParse (s, out d) && d != 0;
		}

		public static bool IsDateTime (string s)
		{
			DateTime dt;
			return DateTime.TryParse (s, out dt);
		}

		/// <summary>
		/// IPAddress.TryParse also accepts short IPv4 forms such as "1", which becomes 0.0.0.1.
		/// Such forms are reported as valid.
		/// </summary>
		public static bool IsValidIPAddress (string address)
		{
			IPAddress ipAddress;
			if (IPAddress.TryParse (address, out ipAddress)) {
				switch (ipAddress.AddressFamily) {
				case AddressFamily.InterNetwork:
					// IPv4
					return true;

				case AddressFamily.InterNetworkV6:
					// IPv6
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first run of consecutive digits. For example, "ab12c34" gives "12".
		/// </summary>
		public static string ExtractDigits (string str)
		{
			int st = -1;
			for (int i = 0; i < str.Length; i++) {
				if (char.IsDigit (str [i])) {
					if (st == -1)
						st = i;
				} else if (st != -1) {
					return str.Substring (st, i - st);
				}
			}
			if (st == -1)
				return string.Empty;
			return str.Substring (st, str.Length - st);
		}

		public static string UrlBase (HttpContext context)
		{
			// The application path always ends with "/", so relative paths can be added to the
			// result directly.
			return context.Request.Url.Scheme + "://" + context.Request.Url.Authority + AddSlash (context.Request.ApplicationPath, "/");
		}

		public static string UrlHost (string url)
		{
			if (url.Length == 0)
				return string.Empty;
			// Text that does not start with "http" gets a scheme added. The string must be empty
			// or at least four characters long for Substring, and new Uri throws on text it cannot
			// parse.
			if (url.Substring (0, 4) != "http")
				url = "http://" + url;
			Uri u = new Uri (url);
			return u.Host;
		}

		public static string UrlRoot (string url)
		{
			if (url.Length == 0)
				return string.Empty;
			if (url.Substring (0, 4) != "http")
				url = "https://" + url;
			Uri u = new Uri (url);
			return u.GetComponents (UriComponents.SchemeAndServer | UriComponents.UserInfo, UriFormat.Unescaped);
		}

		public static string UrlParent (string url)
		{
			// The last '/' of the path; one within the scheme's "https://" leaves the url as it is.
			int p = url.TrimEnd (new char [] { '/' }).LastIndexOf ('/');
			if (p < 8)
				return url;
			return url.Substring (0, p);
		}

		public static string FindElem (string [] array, char code)
		{
			// Matches on the first char of each element and returns null when none matches. An
			// empty element throws when it is read.
			return array.FirstOrDefault (a => a [0] == code);
		}

		public static int FindIndex (string [] array, char code)
		{
			return Array.FindIndex (array, a => a [0] == code);
		}

		/// <summary>
		/// Starts at the first digit and continues over digits, and over periods when includePeriod
		/// is set. For example, "v1.2.3a" gives "1.2.3", or "1" without periods.
		/// </summary>
		public static string ExtractNumber (string s, bool includePeriod)
		{
			int st = -1;
			for (int i = 0; i < s.Length; i++)
				if (Char.IsDigit (s [i])) {
					st = i;
					break;
				}
			if (st == -1)
				return string.Empty;
			int len = 1;
			for (int i = st + 1; i < s.Length; i++) {
				if (!Char.IsDigit (s [i]))
					if (!(includePeriod && s [i] == '.'))
						break;
				len++;
			}
			return s.Substring (st, len);
		}

		public static int IndexNotAny (string value, params char [] charset)
		{
			// Returns the index of the first char not in charset, or the whole length when all of
			// them are. An empty charset makes TrimStart trim whitespace instead.
			return value.Length - value.TrimStart (charset).Length;
		}

		public static string EscapeDataString (string str)
		{
			StringBuilder sb = new StringBuilder ();
			// Escapes the text in blocks of at most 32000 chars and joins the results, so no
			// single Uri.EscapeDataString call gets a longer string.
			while (str.Length > 32000) {
				sb.Append (Uri.EscapeDataString (str.Substring (0, 32000)));
				str = str.Substring (32000);
			}
			if (str.Length > 0)
				sb.Append (Uri.EscapeDataString (str));
			return sb.ToString ();
		}

		public static string Plural (decimal count, string unit, bool negative = true)
		{
			if (count == 0 || (count < 0 && !negative))
				return "";
			// For example, 1 gives "1 item", -1 gives "-1 item" and 1.5 gives "1.5 items". Zero,
			// or a negative count when negative is false, gives "".
			return string.Format ("{0} {1}{2}", count, unit, (count == 1 || count == -1) ? "" : "s");
		}

		public static string AddSlash (string path, string ch = "/")
		{
			if (!path.EndsWith (ch))
				return path + ch;
			return path;
		}

		/// <summary>
		/// Inserts one br at the last space before index width, replacing that space. For example,
		/// ("hello big world", 10) gives "hello big&lt;br&gt;world". The rest may still be longer
		/// than width, and text with no usable space is returned unchanged.
		/// </summary>
		public static string AddBr (string str, int width, string br = "<br>")
		{
			if (str.Length <= width)
				return str;
			for (int i = width - 1; i > 0; i--) {
				if (str [i] == ' ')
					return str.Substring (0, i) + br + str.Substring (i + 1);
			}
			return str;
		}

		public static string RemoveChars (string str, string chars)
		{
			// chars is put into a regex character class as is, so characters such as ']', '\\',
			// '^' or an inner '-' keep their regex meaning.
			return Regex.Replace (str, "[" + chars + "]", "");
		}

		public static string RemoveChars (string str, params char [] chars)
		{
			return Regex.Replace (str, "[" + new string (chars) + "]", "");
		}

		public static string CleanLiteral (string str)
		{
			// Keeps only chars 0x20 to 0x7F, so tabs, newlines and all non-ASCII text are removed.
			return Regex.Replace (str, @"[^\u0020-\u007f]", "");
		}

		public static void AddCond (ref string toCond, string newCond, bool when)
		{
			if (when)
				toCond += newCond;
		}

		public static string AddCond (string newCond, bool when, string toCond = "")
		{
			if (when)
				toCond += newCond;
			return toCond;
		}

		/// <summary>
		/// Joins conditions with " AND ". addOperatorOnFirst also puts " AND " before the first
		/// condition, for appending to a clause built elsewhere.
		/// </summary>
		public static void AddAnd (ref string toCond, string newCond, bool when, bool addOperatorOnFirst = false)
		{
			if (when) {
				if (toCond.Length == 0)
					toCond = addOperatorOnFirst ? (" AND " + newCond) : newCond;
				else
					toCond += (" AND " + newCond);
			}
		}

		public static void AddAnd (ref string toCond, string newCond, bool when, List <MySqlParameter> pars, MySqlDbType type, object value, bool addOperatorOnFirst = false)
		{
			if (when) {
				if (toCond.Length == 0)
					toCond = addOperatorOnFirst ? (" AND " + newCond) : newCond;
				else
					toCond += (" AND " + newCond);
				// Everything after the first '?' is taken as the parameter name, so the
				// placeholder must end the condition. For example, "a.id = ?id" gives the name
				// "id".
				int p = newCond.IndexOf ('?');
				if (p != -1)
					pars.Add (TConnection.Parameter (newCond.Substring (p + 1), type, value));
			}
		}

		public static string AddWhere (string cond)
		{
			if (cond.Length > 0)
				return " WHERE " + cond;
			return string.Empty;
		}

		/// <summary>
		/// Each call adds ", name" to fields, ", ?name" to values and ", name = ?name" to update,
		/// so the caller removes the leading ", " from all three. Blank valueStr skips the field,
		/// and a non-null value is bound instead of valueStr.
		/// </summary>
		public static void AddField (ref string fields, ref string values, ref string update, List <MySqlParameter> pars, string fieldName, MySqlDbType type, string valueStr, object value = null)
		{
			if (!string.IsNullOrWhiteSpace (valueStr)) {
				fields += ", " + fieldName;
				values += ", ?" + fieldName;
				update += ", " + fieldName + " = ?" + fieldName;
				pars.Add (TConnection.Parameter (fieldName, type, value == null ? valueStr : value));
			}
		}

		public static void AddField <T> (ref string fields, ref string values, ref string update, List <MySqlParameter> pars, string fieldName, MySqlDbType type, T value)
			where T : struct, IComparable, IFormattable, IConvertible, IEquatable <T>
		{
			// A value equal to default(T), such as 0 or DateTime.MinValue, is treated as unset and
			// skipped.
			if (Comparer <T>.Default.Compare (value, default (T)) != 0) {
				fields += ", " + fieldName;
				values += ", ?" + fieldName;
				update += ", " + fieldName + " = ?" + fieldName;
				pars.Add (TConnection.Parameter (fieldName, type, value));
			}
		}

		public static void PrefixWhere (ref string cond)
		{
			if (cond.Length == 0)
				return;
			cond = " WHERE " + cond;
		}

		public static string AddAnd (string toCond, string newCond, bool when, bool addOperatorOnFirst = false)
		{
			if (when) {
				if (toCond.Length == 0)
					toCond = addOperatorOnFirst ? (" AND " + newCond) : newCond;
				else
					toCond += (" AND " + newCond);
			}
			return toCond;
		}

		/// <summary>
		/// list is placed into the SQL as it is. A comma anywhere in it chooses IN; otherwise "="
		/// is used.
		/// </summary>
		public static string EqualIn (string fieldName, string list)
		{
			if (list.IndexOf (',') != -1)
				return fieldName + " IN (" + list + ")";
			return fieldName + " = " + list;
		}

		/// <summary>
		/// Items are written through their ToString without quoting. An empty list gives "", and a
		/// single item gives "=".
		/// </summary>
		public static string EqualIn <T> (string fieldName, List <T> list)
		{
			if (list.Count == 0)
				return string.Empty;
			if (list.Count == 1)
				return fieldName + " = " + list [0];
			StringBuilder sb = new StringBuilder ();
			foreach (T t in list)
				sb.Append ("," + t);
			sb.Remove (0, 1);
			return fieldName + " IN (" + sb.ToString () + ")";
		}

		public static string EmptyZero <T> (T s)
			where T : struct, IComparable, IFormattable, IConvertible, IEquatable <T>
		{
			if (Comparer <T>.Default.Compare (s, default (T)) != 0)
				return s.ToString ();
			return string.Empty;
		}

		/// <summary>
		/// Pads each dotted part to 3 digits, or to 4 when the part ends in a letter, so that
		/// versions compare as strings. For example, "1.2.10b" gives "001002010b". Each part must
		/// be non-empty, because its last char is read.
		/// </summary>
		public static string VersionEx (string s)
		{
			if (s.Length == 0)
				return string.Empty;
			string [] a = s.Split (new char [] { '.' });
			string r = string.Empty;
			foreach (string v in a)
				r += v.PadLeft (char.IsLetter (v [v.Length - 1]) ? 4 : 3, '0');
			return r;
		}

		public static string AttachAddress (string street, string address)
		{
			if (street.Length == 0)
				return address;
			if (address.Length == 0)
				return street;
			return street.TrimEnd (new char [] { }) + ", " + address.TrimStart (new char [] { });
		}

		/// <summary>
		/// The last two comma parts form the municipality and any earlier parts form the street,
		/// all title-cased. For example, "12 main st, apt 4, springfield, il" gives "12 Main St,
		/// Apt 4" and "Springfield, Il". Length checks run only for positive limits, after both
		/// outputs are set.
		/// </summary>
		public static void ExtractAddress (string address, out string street, out string municipality, string addressInfo, int maxLengthStreet = 0, int maxLengthMunicipality = 0)
		{
			string [] sA = address.Split (new char [] { ',' });
			if (sA.Length < 2) {
				street = string.Empty;
				municipality = ToTitleCase (address.Trim ());
			} else if (sA.Length < 3) {
				street = string.Empty;
				municipality = ToTitleCase (sA[0].Trim ()) + ", " + ToTitleCase (sA[1].Trim ());
			} else {
				int pLast = sA.Length - 2;
				street = string.Empty;
				for (int i = 0; i < pLast; i++)
					street += ", " + ToTitleCase (sA[i].Trim ());
				street = street.Substring (2);
				municipality = ToTitleCase (sA[pLast].Trim ()) + ", " + ToTitleCase (sA[pLast + 1].Trim ());
			}
			if (maxLengthStreet > 0)
				CheckLength (address, street, addressInfo, "street", maxLengthStreet);
			if (maxLengthMunicipality > 0)
				CheckLength (address, municipality, addressInfo, "municipality", maxLengthMunicipality);
		}

		/// <summary>
		/// Throws with a message giving addressInfo, the field name, the too-long value, the limit
		/// and the full address.
		/// </summary>
		private static void CheckLength (string address, string s, string addressInfo, string name, int maxLength)
		{
			if (s.Length > maxLength)
				throw new Exception (string.Format ("{1}: {2} field '{3}' exceeds limit '{0}' for '{4}'", new object [] { maxLength, addressInfo, name, s, address }));
		}
	}
}
