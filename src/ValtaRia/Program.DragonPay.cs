using System.Collections.Concurrent;
using MySqlConnector;

namespace ValtaRia
{
	public partial class Program
	{
		private static readonly ConcurrentDictionary<string, byte> AssDownTerms = new ConcurrentDictionary<string, byte>();

		/// <summary>
		/// The due number (ASS_DOWN_DET.NO) of a payment term, by its name, read once and kept.
		/// </summary>
		public static byte AssDownTermCache(TConnection conn, string term) =>
			AssDownTerms.GetOrAdd(term, name => TConvert.ToByte(conn.ExecScalar("SELECT `NO` FROM ASS_DOWN_DET WHERE NAME=?name ORDER BY `NO` LIMIT 1",
				TConnection.Parameter("name", MySqlDbType.VarChar, name))));
	}
}
