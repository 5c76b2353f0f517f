/*
 * Static helpers that build and run MySQL statements through TConnection or a caller's
 * MySqlCommand. They cover a transaction-log insert, lookups between the foreId, foreCode and
 * foreName columns of lookup tables, find-or-insert helpers, unique-code generation, schema
 * queries, and maintenance that optimizes, analyzes and checks InnoDB tables. The find-or-insert
 * paths run their select inside TUtil.LockStr's upgradeable lock for the table name, and take
 * WriteLock on the lock handed to the callback only for the insert. Query helpers copy rows into
 * lists of strings or ids inside using blocks, so each reader is disposed before the list is
 * returned.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace ValtaRia {
  public class TSql {
    /// <summary>
    /// Inserts one row into _tranlog and selects the new id in the same batch. The field is mutable
    /// because ReplaceSubField rewrites it at runtime.
    /// </summary>
    private static string tranLogSql = "INSERT INTO _tranlog(recoTranType,recoTranRefer,recoFormType,recoFormAct,recoRecordId,recoInformation,recoTimeUtc)VALUES(?recoTranType,?recoTranRefer,?recoFormType,?recoFormAct,?recoRecordId,?recoInformation,?recoTimeUtc);SELECT LAST_INSERT_ID();";

    /// <summary>
    /// Matches "Information," case-sensitively and inserts newField after each place it is found,
    /// the column list and the values list; calling it twice inserts the field twice.
    /// </summary>
    public static void ReplaceSubField(string newField) {
      tranLogSql = tranLogSql.Replace("Information,", "Information," + newField);
    }

    public static void UserActInfo(string actInfo, uint id, out uint sub, out string info) {
      // A leading '@' or '*' is a marker that is stripped from the text, and '*' also reports the
      // id as sub. Example with id 7: "*new" gives sub 7 and info "new"; "@x" gives sub 0 and info
      // "x"; "edit" gives sub 0 and info "id:7edit"; "" gives "id:7".
      var forAdd = actInfo.Length > 0 && actInfo[0] == '@';
      var forNew = actInfo.Length > 0 && actInfo[0] == '*';

      sub = forNew ? id : 0;
      info = forAdd || forNew ? actInfo.Substring(1) : "id:" + id.ToString() + actInfo;
    }

    public static void UserAct(TConnection conn, uint userId, byte userType, byte form, byte type, uint sub, string info) {
      // A form of zero logs nothing. The timestamp is TConvert.ToDateMin of the local
      // DateTime.Now, sent as Int32.
      if (form == 0)
        return;
      conn.ExecNonQuery(tranLogSql, TConnection.Parameter("recoTranType", MySqlDbType.UInt32, userId), TConnection.Parameter("recoTranRefer", MySqlDbType.UByte, userType), TConnection.Parameter("recoFormType", MySqlDbType.UByte, form), TConnection.Parameter("recoFormAct", MySqlDbType.UByte, type), TConnection.Parameter("recoRecordId", MySqlDbType.UInt32, sub), TConnection.Parameter("recoInformation", MySqlDbType.VarChar, info), TConnection.Parameter("recoTimeUtc", MySqlDbType.Int32, TConvert.ToDateMin(DateTime.Now)));
    }

    /// <summary>
    /// Same log insert as the TConnection overload, but issued on the caller's MySqlCommand.
    /// </summary>
    public static void UserAct(MySqlCommand cm, uint userId, byte userType, byte form, byte type, uint sub, string info) {
      if (form == 0)
        return;
      TConnection.NewNonQuery(cm, tranLogSql, TConnection.Parameter("recoTranType", MySqlDbType.UInt32, userId), TConnection.Parameter("recoTranRefer", MySqlDbType.UByte, userType), TConnection.Parameter("recoFormType", MySqlDbType.UByte, form), TConnection.Parameter("recoFormAct", MySqlDbType.UByte, type), TConnection.Parameter("recoRecordId", MySqlDbType.UInt32, sub), TConnection.Parameter("recoInformation", MySqlDbType.VarChar, info), TConnection.Parameter("recoTimeUtc", MySqlDbType.Int32, TConvert.ToDateMin(DateTime.Now)));
    }

    public static void ResetSaved(TConnection conn, string tranTable, uint id) {
      // Clears recrSaved on one row, matched by recrId, in the named table.
      conn.ExecNonQuery("UPDATE " + tranTable + " SET recrSaved=FALSE WHERE recrId=?id", TConnection.Parameter("id", MySqlDbType.UInt32, id));
    }

    /// <summary>
    /// Builds SET `col`=?col for each tuple and makes a parameter named after the column. The
    /// leading comma is removed after the loop. Example: ("a",…),("b",…) on table t gives "UPDATE t
    /// SET `a`=?a,`b`=?b". No WHERE clause is added here. An empty array makes Remove(0,1) throw.
    /// </summary>
    public static void UpdateSqlPars(string tableName, (string, MySqlDbType, object)[] arr, out string sql, out MySqlParameter[] pars) {
      var list = new StringBuilder();
      pars = new MySqlParameter[arr.Length];
      for (var i = 0; i < arr.Length; i++) {
        var (item1, val1, val2) = arr[i];
        list.Append(",`" + item1 + "`=?" + item1);
        pars[i] = TConnection.Parameter(item1, val1, val2);
      }
      sql = "UPDATE " + tableName + " SET " + list.Remove(0, 1).ToString();
    }

    /// <summary>
    /// Makes one parameter per tuple, in the same order, named by the first item.
    /// </summary>
    public static MySqlParameter[] GetPars((string, MySqlDbType, object)[] arr) {
      var ret = new MySqlParameter[arr.Length];
      for (var i = 0; i < arr.Length; i++) {
        var (col, type, val) = arr[i];
        ret[i] = TConnection.Parameter(col, type, val);
      }
      return ret;
    }

    public static DateTime ServerTime(TConnection conn) {
      // A null scalar maps to TDateTime.Empty. Any other value is cast directly to DateTime.
      var ret = conn.ExecScalar("SELECT UTC_TIMESTAMP()");
      if (ret == null)
        return TDateTime.Empty;
      return (DateTime)ret;
    }

    public static string GetCodeFromId(MySqlCommand cm, string table, uint id) {
      // Id 0 counts as no record, so it returns an empty string without a query. The scalar is
      // turned into a string with ToString, and TrimEnd with an empty array strips trailing
      // whitespace.
      if (id == 0)
        return string.Empty;
      return TConnection.NewScalar(cm, string.Format("SELECT foreCode FROM {0} WHERE foreId=?id", table), TConnection.Parameter("id", MySqlDbType.UInt32, id)).ToString().TrimEnd(Array.Empty<char>());
    }

    public static string GetNameFromId(MySqlCommand cm, string table, uint id) {
      if (id == 0)
        return string.Empty;
      return TConnection.NewScalar(cm, string.Format("SELECT foreName FROM {0} WHERE foreId=?id", table), TConnection.Parameter("id", MySqlDbType.UInt32, id)).ToString().TrimEnd(Array.Empty<char>());
    }

    /// <summary>
    /// Unlike the code and name lookups, id 0 is still queried here, and the raw scalar is returned
    /// without conversion.
    /// </summary>
    public static object GetFieldFromId(MySqlCommand cm, string table, string field, uint id) {
      return TConnection.NewScalar(cm, string.Format("SELECT {0} FROM {1} WHERE foreId=?id", field, table), TConnection.Parameter("id", MySqlDbType.UInt32, id));
    }

    public static uint GetIdFromCode(TConnection conn, string table, string code) {
      // A blank or whitespace-only code returns 0 without a query. A null scalar also returns 0,
      // so 0 means not found.
      if (string.IsNullOrWhiteSpace(code))
        return 0;
      var val = conn.ExecScalar("SELECT foreId FROM " + table + " WHERE foreCode=?code", TConnection.Parameter("code", MySqlDbType.VarChar, code));
      if (val != null)
        return Convert.ToUInt32(val);
      return 0;
    }

    public static uint GetIdFromCode(MySqlCommand cm, string table, string code) {
      if (string.IsNullOrWhiteSpace(code))
        return 0;
      var val = TConnection.NewScalar(cm, "SELECT foreId FROM " + table + " WHERE foreCode=?code", TConnection.Parameter("code", MySqlDbType.VarChar, code));
      if (val != null)
        return Convert.ToUInt32(val);
      return 0;
    }

    public static uint GetIdFromCode(MySqlCommand cm, string table, string code, bool addIfNotFound, int maxLength = -1) {
      if (string.IsNullOrWhiteSpace(code))
        return 0;
      // A code longer than maxLength is cut before both the lookup and the insert, so the searched
      // and stored values match. -1 means no limit. Example: maxLength 4 with "ABCDEF" looks up
      // and inserts "ABCD".
      if (maxLength != -1 && code.Length > maxLength)
        code = code.Substring(0, maxLength);
      // The select runs under the upgradeable lock and the insert under WriteLock on the same
      // lock. Another caller using this lock therefore cannot insert the same code between the
      // check and the insert.
      return TUtil.LockStr.UpgradeableReadLock(table, a => {
        var cp = TConnection.Parameter("code", MySqlDbType.VarChar, code);
        var val = TConnection.NewScalar(cm, "SELECT foreId FROM " + table + " WHERE foreCode=?code", cp);
        if (val == null) {
          if (!addIfNotFound)
            return 0u;
          using (a.WriteLock()) {
            // The batch ends with SELECT LAST_INSERT_ID(). Its value comes back through lastId and
            // is narrowed to uint.
            TConnection.NewNonQuery(cm, "INSERT INTO " + table + " (foreCode)VALUES(?code);SELECT LAST_INSERT_ID();", out var lastId, out _, TConnection.Parameter("code", MySqlDbType.VarChar, code));
            return (uint)lastId;
          }
        }
        return Convert.ToUInt32(val);
      });
    }

    public static uint GetIdFromName(TConnection conn, string table, string name) {
      // Same lookup as GetIdFromCode but matched on foreName. A blank name or a null scalar gives
      // 0.
      if (string.IsNullOrWhiteSpace(name))
        return 0;
      var val = conn.ExecScalar("SELECT foreId FROM " + table + " WHERE foreName=?name", TConnection.Parameter("name", MySqlDbType.VarChar, name));
      if (val != null)
        return Convert.ToUInt32(val);
      return 0;
    }

    public static uint GetIdFromName(MySqlCommand cm, string table, string name) {
      if (string.IsNullOrWhiteSpace(name))
        return 0;
      var val = TConnection.NewScalar(cm, "SELECT foreId FROM " + table + " WHERE foreName=?name", TConnection.Parameter("name", MySqlDbType.VarChar, name));
      if (val != null)
        return Convert.ToUInt32(val);
      return 0;
    }

    /// <summary>
    /// Result of AddIdFromName: the row id, and whether this call inserted the row.
    /// </summary>
    public struct IdCreated {
      public uint Id;
      public bool Created;
    }

    public static IdCreated AddIdFromName(MySqlCommand cm, string table, string name, bool generateCode) {
      if (string.IsNullOrWhiteSpace(name))
        return new IdCreated { Id = 0, Created = false };
      return TUtil.LockStr.UpgradeableReadLock(table, a => {
        var nameP = TConnection.Parameter("name", MySqlDbType.VarChar, name);
        var val = TConnection.NewScalar(cm, "SELECT foreId FROM " + table + " WHERE foreName=?name", nameP);
        if (val == null) {
          string sql;
          MySqlParameter[] pars;
          if (generateCode) {
            // When a code is wanted, it is the acronym of the name made unique by UniqueCode. It
            // is computed on the same command before WriteLock is taken, but still inside the
            // upgradeable lock.
            var code = UniqueCode(cm, table, TString.Acronym(name));
            pars = new MySqlParameter[] { TConnection.Parameter("code", MySqlDbType.VarChar, code), nameP };
            sql = "INSERT INTO " + table + " (foreName,foreCode)VALUES(?name,?code);SELECT LAST_INSERT_ID();";
          } else {
            pars = new MySqlParameter[] { nameP };
            sql = "INSERT INTO " + table + " (foreName)VALUES(?name);SELECT LAST_INSERT_ID();";
          }
          using (a.WriteLock()) {
            TConnection.NewNonQuery(cm, sql, out var lastId, out _, pars);
            return new IdCreated { Id = (uint)lastId, Created = true, };
          }
        }
        // An existing row is reported with Created false, and its scalar id is converted to uint.
        return new IdCreated { Id = Convert.ToUInt32(val), Created = false, };
      });
    }

    /// <summary>
    /// Checks the in-memory cache first, then selects by foreName and inserts the name when no row
    /// is found. The two converters turn the new id or the found scalar into T. No lock is taken
    /// here, and TryAdd keeps whichever value was cached first for the name.
    /// </summary>
    public static T StringCache<T>(TConnection conn, string table, string name, ConcurrentDictionary<string, T> cache, Func<long, T> lastInsertedFunc, Func<object, T> foundFunc) {
      if (cache.TryGetValue(name, out var ret))
        return ret;
      var nameP = TConnection.Parameter("name", MySqlDbType.VarChar, name);
      var val = conn.ExecScalar("SELECT foreId FROM " + table + " WHERE foreName=?name", nameP);
      if (val == null) {
        conn.ExecNonQuery("INSERT INTO " + table + " (foreName)VALUES(?name);SELECT LAST_INSERT_ID();", out var lastId, out _, nameP);
        ret = lastInsertedFunc(lastId);
      } else {
        ret = foundFunc(val);
      }
      cache.TryAdd(name, ret);
      return ret;
    }

    public static string UniqueCode(TConnection conn, string table, string code, string separator = "") {
      // Runs the command overload through TConnection.ExecFunc.
      return conn.ExecFunc(a => UniqueCode(a, table, code, separator));
    }

    public static string UniqueCode(MySqlCommand cm, string table, string code, string separator = "") {
      var cp = TConnection.Parameter("code", MySqlDbType.VarChar, code);
      var sql = "SELECT foreId FROM " + table + " WHERE foreCode=?code LIMIT 1";
      // The code is returned unchanged when no row has it.
      if (TConnection.NewScalar(cm, sql, cp) == null)
        return code;
      // Appends the separator and a counter that starts at 1, reusing one parameter, until the
      // select finds no row. Example: with "AB" and "AB-1" taken and separator "-", the result is
      // "AB-2". The loop has no upper bound.
      for (var i = 1; true; i++) {
        var scode = code + separator + i.ToString();
        cp.Value = scode;
        if (TConnection.NewScalar(cm, sql, cp) == null)
          return scode;
      }
    }

    public static bool ColumnExists(TConnection conn, string db, string table, string column) {
      // True when INFORMATION_SCHEMA.COLUMNS has a row for that schema, table and column.
      return conn.ExecScalar("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = ?TABLE_SCHEMA AND TABLE_NAME = ?TABLE_NAME AND COLUMN_NAME = ?COLUMN_NAME", TConnection.Parameter("TABLE_SCHEMA", MySqlDbType.VarChar, db), TConnection.Parameter("TABLE_NAME", MySqlDbType.VarChar, table), TConnection.Parameter("COLUMN_NAME", MySqlDbType.VarChar, column)) != null;
    }

    public static int ColumnCharMaxWidth(TConnection conn, string db, string table, string column) {
      var val = conn.ExecScalar("SELECT CHARACTER_MAXIMUM_LENGTH FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=?TABLE_SCHEMA AND TABLE_NAME=?TABLE_NAME AND COLUMN_NAME=?COLUMN_NAME", TConnection.Parameter("TABLE_SCHEMA", MySqlDbType.VarChar, db), TConnection.Parameter("TABLE_NAME", MySqlDbType.VarChar, table), TConnection.Parameter("COLUMN_NAME", MySqlDbType.VarChar, column));
      // Returns -1 when the scalar is null.
      if (val != null)
        return Convert.ToInt32(val);
      return -1;
    }

    public static void ReadAll(MySqlDataReader reader, List<string[]> list) {
      // FieldCount is read once, so every row array has the same width. NULL columns become
      // DBNull's ToString text, which is an empty string.
      var cols = reader.FieldCount;
      while (reader.Read()) {
        var vals = new string[cols];
        for (var c = 0; c < cols; c++)
          vals[c] = reader[c].ToString();
        list.Add(vals);
      }
    }

    public static string[] ReadRow(MySqlDataReader reader, int cols, int start = 0) {
      // The first start slots stay null. Example: cols 3 and start 2 give a 5-slot array, with
      // columns 0 to 2 in slots 2 to 4.
      var vals = new string[cols + start];
      for (var c = 0; c < cols; c++)
        vals[c + start] = reader[c].ToString();
      return vals;
    }

    public static List<string[]> QueryAll(TConnection conn, string sql, params MySqlParameter[] pars) {
      var list = new List<string[]>();
      using (new PooledReader(conn, out var dr, sql, pars)) {
        ReadAll(dr, list);
      }
      return list;
    }

    public static List<string[]> QueryAll(MySqlCommand cm, string sql, params MySqlParameter[] pars) {
      var list = new List<string[]>();
      // Overwrites the command's text and parameters, so any parameters set earlier on this shared
      // command are removed.
      cm.CommandText = sql;
      cm.Parameters.Clear();
      cm.Parameters.AddRange(pars);
      using (var dr = cm.ExecuteReader()) {
        ReadAll(dr, list);
      }
      return list;
    }

    public static List<uint> QueryIds(TConnection conn, string sql, params MySqlParameter[] pars) {
      var list = new List<uint>();
      using (new PooledReader(conn, out var dr, sql, pars)) {
        while (dr.Read()) {
          // Only the first column is read, as uint.
          list.Add(dr.GetUInt32(0));
        }
      }
      return list;
    }

    public static List<uint> QueryIds(MySqlCommand cm, string sql, params MySqlParameter[] pars) {
      var list = new List<uint>();
      cm.CommandText = sql;
      cm.Parameters.Clear();
      cm.Parameters.AddRange(pars);
      using (var dr = cm.ExecuteReader()) {
        while (dr.Read()) {
          list.Add(dr.GetUInt32(0));
        }
      }
      return list;
    }

    /// <summary>
    /// Lists the database named database and those named database_suffix. It skips names ending in
    /// _trash and names that string.Compare places outside fromDb..toDb. The LIKE only narrows the
    /// list, since '_' and '%' are wildcards there. The exact prefix_ check decides what is kept.
    /// Exclude rules: an empty entry drops the base database, and any other entry drops suffixed
    /// names whose suffix contains it. Example: database "db1" with exclude {"", "old"} drops "db1"
    /// and "db1_old2" but keeps "db1_a".
    /// </summary>
    public static List<string> PrimaryDatabases(TConnection conn, string database, string[] exclude = null, string fromDb = "", string toDb = "") {
      var list = new List<string>();
      using (new PooledReader(conn, out var dr, "SHOW DATABASES LIKE ?LIKE", TConnection.Parameter("LIKE", MySqlDbType.VarChar, database + "%"))) {
        var len = (database + "_").Length;
        var haveExclude = exclude != null;
        var haveFrom = fromDb.Length > 0;
        var haveTo = toDb.Length > 0;
        while (dr.Read()) {
          var dbn = dr.GetString(0).TrimEnd(Array.Empty<char>());
          if (haveFrom && string.Compare(dbn, fromDb) < 0)
            continue;
          if (haveTo && string.Compare(dbn, toDb) > 0)
            continue;
          if (dbn == database) {
            if (!haveExclude || !exclude.Contains(string.Empty))
              list.Add(dbn);
          } else if (dbn.Substring(0, len) == database + "_" && TString.Right(dbn, 6) != "_trash") {
            if (!haveExclude || !exclude.Any(a => a.Length > 0 && dbn.Substring(len).Contains(a)))
              list.Add(dbn);
          }
        }
      }
      return list;
    }

    public static string CheckRepairTables(TConnection conn, string command, string tables, string option = "") {
      var ret = new StringBuilder();
      // Runs, for example, "CHECK TABLE a,b EXTENDED". Column 3 of each result row is the message
      // text. A table is added once for each consecutive run of its non-OK rows. An empty result
      // means every row said OK.
      using (new PooledReader(conn, out var dr, command + " TABLE " + tables + (option.Length == 0 ? string.Empty : " " + option))) {
        var lastTable = string.Empty;
        while (dr.Read()) {
          var table = dr.GetString(0);
          if (dr.GetString(3) != "OK" && table != lastTable) {
            lastTable = table;
            ret.Append("," + table);
          }
        }
      }
      if (ret.Length == 0)
        return string.Empty;
      // Drops the leading comma.
      return ret.ToString(1, ret.Length - 1);
    }

    /// <summary>
    /// Optimizes all InnoDB tables, analyzes them, then runs CHECK and CHECK EXTENDED on those that
    /// did not report OK, returning the tables still failing (none when there is no InnoDB table).
    /// </summary>
    public static string CheckRepairTables(TConnection conn, string database) {
      var tables = GetTablesStr(conn, database);
      if (tables.Length == 0)
        return tables;
      // OPTIMIZE's output is not inspected. Only ANALYZE's output decides which tables go on to
      // CHECK.
      conn.ExecNonQuery("OPTIMIZE TABLE " + tables);
      var ret = CheckRepairTables(conn, "ANALYZE", tables);
      if (ret.Length > 0)
        ret = RepairTables(conn, ret);
      return ret;
    }

    public static string RepairTables(TConnection conn, string tables) {
      // A table is returned only if it fails both a plain CHECK and a CHECK EXTENDED.
      var ret = CheckRepairTables(conn, "CHECK", tables);
      if (ret.Length > 0)
        ret = CheckRepairTables(conn, "CHECK", ret, "EXTENDED");
      return ret;
    }

    public static List<string> GetTables(TConnection conn, string database) {
      var list = new List<string>();
      // The database name is wrapped in backticks, with any inner backtick doubled. Only InnoDB
      // tables are listed, and their names are lowercased.
      using (new PooledReader(conn, out var dr, "SHOW TABLE STATUS FROM `" + database.Replace("`", "``") + "` WHERE Engine = ?engine", TConnection.Parameter("engine", MySqlDbType.VarChar, "InnoDB"))) {
        while (dr.Read()) {
          list.Add(dr.GetString(0).ToLower());
        }
      }
      return list;
    }

    public static string GetTablesStr(TConnection conn, string database) {
      var sb = new StringBuilder();
      foreach (var item in GetTables(conn, database)) {
        // Example: database db1 with tables a and b gives "db1.`a`,db1.`b`", ready for the TABLE
        // clauses above.
        sb.Append("," + database + ".`" + item + "`");
      }
      // With no InnoDB tables the list is empty.
      if (sb.Length == 0)
        return string.Empty;
      return sb.ToString(1, sb.Length - 1);
    }
  }
}
