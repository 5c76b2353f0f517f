using System.Threading.Tasks;
using MySqlConnector;

namespace ValtaRia.Controllers {
	// The daybook manager's row 1 holds the letters' version number in its Remark. t1 copies it
	// to the setup row's Remark, t2 counts it on; TableController.SetLetterVersion then sets
	// SETUP.LetterVersion from that Remark.
	internal static class DaybookManager {
		public const string SetversToCounter_t1 = "UPDATE SETUP s INNER JOIN DAYBOOK_MANAGER d ON d.Id=1 SET s.Remark=d.Remark WHERE s.Id=1";
		public const string SetversToCounter_t2 = "UPDATE DAYBOOK_MANAGER SET Remark=Remark+1 WHERE Id=1";
	}

	internal static class TWebLib {
		// Runs a statement on the program's connection; result and pars are as the caller has them.
		public static Task XNonQueryAsync(string sql, string result, MySqlParameter[] pars) => Task.Run(() => TApp.Conn.ExecNonQuery(sql, pars));
	}
}
