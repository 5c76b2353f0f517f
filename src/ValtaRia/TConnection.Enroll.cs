using MySqlConnector;
using System;
using System.Data;
using System.Threading.Tasks;

namespace ValtaRia
{
    public sealed partial class TConnection
    {
        // Runs the action in one transaction: committed when it returns, rolled back when it throws.
        public static void Transaction(TConnection conn, Action<MySqlCommand> action) => conn.ExecAction(cm => {
            using (MySqlTransaction tr = cm.Connection.BeginTransaction())
            {
                cm.Transaction = tr;
                action(cm);
                tr.Commit();
            }
        });

        public Task<DataTable> NewTableAsync(string sql, params MySqlParameter[] pars) => Task.Run(() => {
            var dt = new DataTable();
            using (new PooledReader(this, out MySqlDataReader r, sql, pars)) dt.Load(r);
            return dt;
        });

        // Hands each row to the callback until it returns false or the rows end.
        public void NewDataReader(Func<MySqlDataReader, bool> row, string sql, params MySqlParameter[] pars)
        {
            using (new PooledReader(this, out MySqlDataReader r, sql, pars))
                while (r.Read() && row(r)) { }
        }
    }
}
