using System.Text;

namespace ValtaRia
{
	public class Base64Encoder : BaseEncoder
	{
		/// <summary>
		/// 62 letters and digits. The two chars passed in bring the set to 64.
		/// </summary>
		private const string base64String_ = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
		public readonly char PlusChar;
		public readonly char SlashChar;

		/// <summary>
		/// Build with A~Z a~z 0~9 followed by the given plus and slash chars.
		/// </summary>
		public Base64Encoder(char plusChar, char slashChar, bool paddingEnabled)
#pragma warning disable CA1510
			: base((base64String_ + plusChar.ToString() + slashChar.ToString()).ToCharArray(), paddingEnabled)
#pragma warning restore CA1510
		{
			this.PlusChar = plusChar;
			this.SlashChar = slashChar;
		}
		/// <summary>
		/// Standard alphabet with '=' padding. UrlEncoding swaps in '-' and '_' and drops the
		/// padding.
		/// </summary>
		public static readonly Base64Encoder Default = new Base64Encoder('+', '/', true);
		public static readonly Base64Encoder UrlEncoding = new Base64Encoder('-', '_', false);

		public static string ToBase64String(byte[] data)
		{
			return Default.ToBase(data);
		}

		public static byte[] FromBase64String(string data)
		{
			return Default.FromBase(data);
		}

		public static string ToBase64(string data)
		{
			return Default.ToBase(TConvert.encodingISO_8859_1.GetBytes(data));
		}

		public static string ToBase64(object obj)
		{
			// A null object encodes as an empty string, so the result is string.Empty.
			return Default.ToBase(TConvert.encodingISO_8859_1.GetBytes(obj == null ? string.Empty : obj.ToString()));
		}

		public static string FromBase64(string data)
		{
			return TConvert.encodingISO_8859_1.GetString(Default.FromBase(data));
		}
	}
}
