using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using MySqlConnector;

namespace ValtaRia
{
    // Result-set readers in the form the account controller calls them: QueryResult (Reader/Finish),
    // GetTable/GetArray (all rows), GetRow (first row by column name), GetInteger (scalar).
    public sealed partial class TConnection : TCtrl.IDataConnection
    {
        /// <summary>
        /// Holds a pooled connection with an open reader. The caller must call Finish, or the
        /// reader stays open and the connection stays out of the pool.
        /// </summary>
        public sealed class QueryResultSet
        {
            readonly PooledReader pooled;
            public readonly MySqlDataReader Reader;
            internal QueryResultSet(TConnection conn, string sql, MySqlParameter[] pars) { pooled = new PooledReader(conn, out Reader, sql, pars); }
            public void Finish() => pooled.Dispose();
        }

        /// <summary>
        /// A null collection gives no parameters. Keys are used as written, without the "?" prefix
        /// that Parameter adds, and a key with several values sends them joined by commas.
        /// </summary>
        public static MySqlParameter[] Parameters(NameValueCollection list) =>
            list == null ? new MySqlParameter[0] : list.AllKeys.Select(k => new MySqlParameter(k, list[k])).ToArray();

        public QueryResultSet QueryResult(string sql, NameValueCollection list = null) => new QueryResultSet(this, sql, Parameters(list));

        public List<object[]> GetArray(string sql, params MySqlParameter[] pars)
        {
            var rows = new List<object[]>();
            // Every row is buffered in memory before the connection goes back to the pool.
            using (new PooledReader(this, out var dr, sql, pars))
                while (dr.Read())
                {
                    var row = new object[dr.FieldCount];
                    dr.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        public List<object[]> GetTable(string sql, params MySqlParameter[] pars) => GetArray(sql, pars);

        /// <summary>
        /// Only the first row is read. A query with no rows gives an empty TRow.
        /// </summary>
        public TCommon.TRow GetRow(string sql, params MySqlParameter[] pars)
        {
            var row = new TCommon.TRow();
            using (new PooledReader(this, out var dr, sql, pars))
                if (dr.Read())
                    for (var i = 0; i < dr.FieldCount; i++)
                        row[dr.GetName(i)] = dr.GetValue(i);
            return row;
        }

        /// <summary>
        /// With no row, ExecScalar gives null and Convert.ToInt32 turns it into 0. A NULL value is
        /// DBNull, and converting that throws.
        /// </summary>
        public int GetInteger(string sql, params MySqlParameter[] pars) => Convert.ToInt32(ExecScalar(sql, pars));

        public object DataConnection => this;
    }
}

