/*
 * Runs MySQL statements through a small process-wide pool of open connections, and retries a
 * statement when a connection taken from that pool turns out to have dropped. TConnection builds
 * the connection string and offers Exec methods. Each Exec method borrows a PooledConnection, runs
 * one command and gives the connection back on dispose. The static New helpers let one command run
 * several statements inside ExecFunc, ExecAction or a PooledCommand. PooledConnection owns the
 * shared queue: it dequeues an idle connection or opens a new one, and on dispose it requeues the
 * connection if still open or disposes it. PooledReader and PooledReaderCommand keep a connection,
 * command and reader alive until the caller disposes them.
 */
using MySqlConnector;
using System;
using System.Collections.Concurrent;
using System.Data;

namespace ValtaRia
{
    public sealed partial class TConnection
    {
        /// <summary>
        /// Holds the connection string up to and including "Pwd=", without the password;
        /// ConnectionStr appends the rest each time it is called.
        /// </summary>
        private string ConStr;
        /// <summary>
        /// The decrypted password after TConvert.ReverseHalf; ConnectionStr passes it through
        /// ReverseHalf again each time it builds the string.
        /// </summary>
        private byte[] CheckCode;

        public TConnection()
        {
            // Uses the server, database and credentials from TApp and leaves the shared pool as it
            // is.
            Initialize(TApp.Server, TApp.Database, TApp.Uid, TApp.Pwd, false);
        }

        public TConnection(string server, string database, bool clearPool)
        {
            Initialize(server, database, TApp.Uid, TApp.Pwd, clearPool);
        }

        public TConnection(string server, string database, string userId, string password, bool clearPool)
        {
            Initialize(server, database, userId, password, clearPool);
        }

        /// <summary>
        /// Both userId and password arrive in the form TSecurity.Decrypt256Ex takes. clearPool
        /// empties the pool for every TConnection, since the queue in PooledConnection is static.
        /// </summary>
        private void Initialize(string server, string database, string userId, string password, bool clearPool)
        {
            CheckCode = TConvert.ReverseHalf(TSecurity.Decrypt256Ex(password));
            ConStr = "Server=" + server + ";Database=" + database + ";Uid=" + TSecurity.Decrypt256Ex(userId) + ";Pwd=";

            if (clearPool)
                PooledConnection.ClearPool();
        }

        /// <summary>
        /// Pooling=false turns off MySqlConnector's own pooling, so connection reuse comes only
        /// from the queue in PooledConnection.
        /// </summary>
        public string ConnectionStr() => ConStr + TConvert.ReverseHalf(CheckCode) + ";Pooling=false;AllowZeroDateTime=true";

        public bool ExecNonQuery(string sql, params MySqlParameter[] pars)
        {
            bool reTry = false;
            using (var conn = new PooledConnection(this))
            using (var cm = new MySqlCommand(sql, conn.Conn))
            {
                // A timeout of 0 lets the command run with no time limit; every command created in
                // this file sets it.
                cm.CommandTimeout = 0;
                if (pars != null)
                    cm.Parameters.AddRange(pars);

                try
                {
                    cm.ExecuteNonQuery();
                    return true;
                }
                catch (Exception ex)
                {
                    // Errors other than a dropped pooled connection are rethrown, and the using
                    // blocks still release the command and connection.
                    if (ConnectAborted(conn, ex))
                        reTry = true;
                    else
                        throw;
                }
            }
            // The retry runs after the using block has disposed the closed connection, so the
            // recursive call takes another pooled connection or opens a new one. It repeats only
            // while the failing connection came from the pool.
            if (reTry)
                return ExecNonQuery(sql, pars);
            return false;
        }

        public bool ExecNonQuery(string sql, out long lastInsertedId, out int rowsAffected, params MySqlParameter[] pars)
        {
            bool reTry = false;
            using (var conn = new PooledConnection(this))
            using (var cm = new MySqlCommand(sql, conn.Conn))
            {
                cm.CommandTimeout = 0;
                if (pars != null)
                    cm.Parameters.AddRange(pars);

                try
                {
                    // rowsAffected and lastInsertedId both come from this single execution; after
                    // a retry they come from the retried call instead.
                    rowsAffected = cm.ExecuteNonQuery();
                    lastInsertedId = cm.LastInsertedId;
                    return true;
                }
                catch (Exception ex)
                {
                    if (ConnectAborted(conn, ex))
                        reTry = true;
                    else
                        throw;
                }
            }
            if (reTry)
                return ExecNonQuery(sql, out lastInsertedId, out rowsAffected, pars);

            lastInsertedId = 0L;
            rowsAffected = 0;
            return false;
        }

        public object ExecScalar(string sql, params MySqlParameter[] pars)
        {
            bool reTry = false;
            using (var conn = new PooledConnection(this))
            using (var cm = new MySqlCommand(sql, conn.Conn))
            {
                cm.CommandTimeout = 0;
                if (pars != null)
                    cm.Parameters.AddRange(pars);

                try
                {
                    return cm.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    if (ConnectAborted(conn, ex))
                        reTry = true;
                    else
                        throw;
                }
            }
            if (reTry)
                return ExecScalar(sql, pars);
            return null;
        }

        /// <summary>
        /// func gets a command that already has a connection and timeout but no SQL, and it can run
        /// several statements through the New helpers. After a dropped pooled connection the whole
        /// delegate runs again from the start on another connection, so it should be able to run
        /// twice.
        /// </summary>
        public T ExecFunc<T>(Func<MySqlCommand, T> func)
        {
            bool reTry = false;
            using (var conn = new PooledConnection(this))
            using (var cm = new MySqlCommand())
            {
                cm.Connection = conn.Conn;
                cm.CommandTimeout = 0;
                try
                {
                    return func(cm);
                }
                catch (Exception ex)
                {
                    if (ConnectAborted(conn, ex))
                        reTry = true;
                    else
                        throw;
                }
            }
            if (reTry)
                return ExecFunc(func);
            return default(T);
        }

        /// <summary>
        /// Follows the same retry rule as ExecFunc, for delegates that return nothing.
        /// </summary>
        public void ExecAction(Action<MySqlCommand> action)
        {
            bool reTry = false;
            using (var conn = new PooledConnection(this))
            using (var cm = new MySqlCommand())
            {
                cm.Connection = conn.Conn;
                cm.CommandTimeout = 0;
                try
                {
                    action(cm);
                }
                catch (Exception ex)
                {
                    if (ConnectAborted(conn, ex))
                        reTry = true;
                    else
                        throw;
                }
            }
            if (reTry)
                ExecAction(action);
        }

        /// <summary>
        /// CommandText and the parameter list are replaced on each call, so one command can run a
        /// sequence of statements. Clearing drops the previous statement's parameters, which would
        /// otherwise stay attached. Always returns true; errors surface as exceptions.
        /// </summary>
        public static bool NewNonQuery(MySqlCommand cm, string sql, params MySqlParameter[] pars)
        {
            cm.CommandText = sql;
            cm.Parameters.Clear();
            if (pars != null) cm.Parameters.AddRange(pars);
            cm.ExecuteNonQuery();
            return true;
        }

        public static bool NewNonQuery(MySqlCommand cm, string sql, out long lastInsertedId, out int rowsAffected, params MySqlParameter[] pars)
        {
            cm.CommandText = sql;
            cm.Parameters.Clear();
            if (pars != null) cm.Parameters.AddRange(pars);
            rowsAffected = cm.ExecuteNonQuery();
            lastInsertedId = cm.LastInsertedId;
            return true;
        }

        /// <summary>
        /// The reader holds the command's connection until it is closed, so the caller must close
        /// it before running the next statement on the same connection.
        /// </summary>
        public static MySqlDataReader NewReader(MySqlCommand cm, string sql, params MySqlParameter[] pars)
        {
            cm.CommandText = sql;
            cm.Parameters.Clear();
            if (pars != null) cm.Parameters.AddRange(pars);
            return cm.ExecuteReader();
        }

        public static object NewScalar(MySqlCommand cm, string sql, params MySqlParameter[] pars)
        {
            cm.CommandText = sql;
            cm.Parameters.Clear();
            if (pars != null) cm.Parameters.AddRange(pars);
            return cm.ExecuteScalar();
        }

        /// <summary>
        /// The name gets a "?" prefix (callers write the name bare or with its own "?" or "@"),
        /// and the SQL refers to it as ?field or @field.
        /// </summary>
        public static MySqlParameter Parameter(string field, MySqlDbType type, object value) => new MySqlParameter("?" + field.TrimStart('?', '@'), type) { Value = value };

        /// <summary>
        /// Creates an Int32 parameter named ?ndate whose value is TDateTime.NowInt(), so SQL can
        /// refer to ?ndate.
        /// </summary>
        public static MySqlParameter ParNowInt() => new MySqlParameter("?ndate", MySqlDbType.Int32) { Value = TDateTime.NowInt() };

        /// <summary>
        /// Decides whether a failure came from a dropped connection. True means the caller should
        /// retry on another connection; only a connection taken from the pool is retried, so a
        /// statement that drops every new connection fails instead of retrying without end.
        /// </summary>
        public bool ConnectAborted(PooledConnection conn, Exception ex)
        {
            // A closed connection counts as dropped. Reused decides whether to retry, so when a
            // freshly opened connection closes, this returns false and the caller rethrows.
            if (conn.Conn.State == ConnectionState.Closed)
                return conn.Reused;
            if (ex.InnerException != null)
            {
                // The inner message check catches a failure that the connection state does not yet
                // show. Closing the connection here makes PooledConnection.Dispose discard it
                // instead of queuing it again.
                if (ex.InnerException.Message.Contains("connection failed"))
                {
                    conn.Conn.Close();
                    return conn.Reused;
                }
            }
            // Any other failure on a connection that is still open is treated as an ordinary
            // error.
            return false;
        }
    }

    /// <summary>
    /// Wraps one MySqlConnection for one use. The queue is static, so idle connections are shared
    /// by every TConnection, whatever server or database it was built with. A dequeued connection
    /// is handed out without checking its state.
    /// </summary>
    public class PooledConnection : IDisposable
    {
        private static readonly ConcurrentQueue<MySqlConnection> Pool = new ConcurrentQueue<MySqlConnection>();
        private readonly MySqlConnection conn;

        public PooledConnection(TConnection tconn)
        {
            // A dequeued connection is marked Reused, which is what lets ConnectAborted request a
            // retry. Otherwise a new connection is opened here, and a failed open throws to the
            // caller.
            if (Pool.TryDequeue(out var connection))
            {
                conn = connection;
                Reused = true;
                return;
            }
            conn = new MySqlConnection(tconn.ConnectionStr());
            conn.Open();
        }

        public MySqlConnection Conn => conn;
        public bool Reused { get; }

        /// <summary>
        /// Disposes only the idle connections in the queue. Connections in use at that moment go
        /// back to the queue when their wrapper is disposed, if they are still open.
        /// </summary>
        public static void ClearPool()
        {
            while (Pool.TryDequeue(out var conn))
            {
                conn.Dispose();
            }
        }

        public void Dispose()
        {
            // Only an open connection goes back to the queue, so a connection closed by
            // ConnectAborted or PooledCommand is disposed instead.
            if (conn.State == ConnectionState.Open)
                Pool.Enqueue(conn);
            else
                conn.Dispose();
        }
    }

    public class PooledCommand : IDisposable
    {
        private readonly PooledConnection conn;
        private readonly MySqlCommand cm;

        /// <summary>
        /// Loops until it holds a connection that answers Ping, so the out command is set only once
        /// a working connection is found. Each failed connection is closed first so that Dispose
        /// discards it. If the server never answers Ping, the loop keeps going unless opening a new
        /// connection throws.
        /// </summary>
        public PooledCommand(TConnection conn, out MySqlCommand cm)
        {
            while (true)
            {
                this.conn = new PooledConnection(conn);
                if (this.conn.Conn.Ping())
                {
                    this.cm = cm = new MySqlCommand();
                    cm.Connection = this.conn.Conn;
                    cm.CommandTimeout = 0;
                    break;
                }
                this.conn.Conn.Close();
                this.conn.Dispose();
            }
        }

        public PooledConnection Conn => conn;
        public MySqlCommand Command => cm;

        /// <summary>
        /// Disposes the command before the connection goes back to the queue.
        /// </summary>
        public void Dispose()
        {
            cm.Dispose();
            conn.Dispose();
        }
    }

    public class PooledReader : IDisposable
    {
        private readonly PooledConnection conn;
        private readonly MySqlCommand cm;
        private readonly MySqlDataReader reader;

        /// <summary>
        /// Once the reader is open, the connection and command stay with this object until Dispose.
        /// </summary>
        public PooledReader(TConnection conn, out MySqlDataReader reader, string sql, params MySqlParameter[] pars)
        {
            while (true)
            {
                this.conn = new PooledConnection(conn);
                cm = new MySqlCommand(sql, this.conn.Conn);
                cm.CommandText = sql;
                cm.CommandTimeout = 0;
                if (pars != null) cm.Parameters.AddRange(pars);

                try
                {
                    this.reader = reader = cm.ExecuteReader();
                }
                catch(Exception ex)
                {
                    // Only dropped pooled connections loop again. Other errors release this
                    // connection and propagate.
                    if (conn.ConnectAborted(this.conn, ex))
                        this.conn.Dispose();
                    else
                    {
                        cm.Dispose();
                        this.conn.Dispose();
                        throw;
                    }
                    continue;
                }
                break;
            }
        }

        public void Dispose()
        {
            // The reader is closed first because its connection can run no other command while it
            // is open, and Dispose may put the connection back in the queue for others.
            reader.Close();
            cm.Dispose();
            conn.Dispose();
        }
    }

    /// <summary>
    /// Gives the caller an open reader and also a separate command on a second connection. The
    /// reader's connection cannot run other statements until the reader is closed, so the second
    /// command lets the caller run statements while reading rows.
    /// </summary>
    public class PooledReaderCommand : IDisposable
    {
        private readonly PooledConnection conn;
        private readonly MySqlCommand cm;
        private readonly MySqlDataReader reader;
        private readonly PooledConnection conn2;
        private readonly MySqlCommand cm2;

        public PooledReaderCommand(TConnection conn, out MySqlDataReader reader, out MySqlCommand cm, string sql, params MySqlParameter[] pars)
        {
            while (true)
            {
                this.conn = new PooledConnection(conn);
                this.cm = new MySqlCommand(sql, this.conn.Conn);
                this.cm.CommandText = sql;
                this.cm.CommandTimeout = 0;
                if (pars != null) this.cm.Parameters.AddRange(pars);

                try
                {
                    this.reader = reader = this.cm.ExecuteReader();

                    // The second connection is taken only after the reader has opened. A failure
                    // here also reaches the catch below, which judges it by the state of the first
                    // connection.
                    this.conn2 = new PooledConnection(conn);
                    this.cm2 = cm = new MySqlCommand();
                    cm.Connection = this.conn2.Conn;
                    cm.CommandTimeout = 0;
                }
                catch(Exception ex)
                {
                    if (conn.ConnectAborted(this.conn, ex))
                        this.conn.Dispose();
                    else
                    {
                        this.reader?.Close();
                        this.cm.Dispose();
                        this.conn.Dispose();
                        throw;
                    }
                    continue;
                }
                break;
            }
        }

        public void Dispose()
        {
            // Closes the reader before its connection returns to the queue, then releases the
            // second command and connection.
            reader.Close();
            cm.Dispose();
            conn.Dispose();
            cm2.Dispose();
            conn2.Dispose();
        }
    }
}
