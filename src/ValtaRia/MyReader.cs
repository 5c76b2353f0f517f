/*
 * Wraps a MySqlDataReader so every typed getter returns a default instead of failing on SQL NULL:
 * an empty string, zero, false, null or DateTime(1,1,1). The caller moves through rows with Read
 * and then reads columns by index. The Str* helpers read the column through GetString and parse
 * the text, so a NULL or empty column gives 0, while any other text that is not a valid number
 * makes Parse throw.
 */
using MySqlConnector;
using System;
using System.Collections.Concurrent;
using System.Web;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace ValtaRia {
  public class MyReader {
    /// <summary>
    /// The wrapped reader. This class never opens, closes or disposes it, so the caller keeps
    /// ownership and must close it.
    /// </summary>
    private readonly MySqlDataReader dr;

    public MyReader(MySqlDataReader reader) {
      dr = reader;
    }

    public bool Read() {
      return dr.Read();
    }

    public string GetString(int index) {
      // The indexer returns DBNull.Value for a NULL column. That is why every getter checks it
      // before calling the typed reader method, which would otherwise throw on NULL.
      var ret = dr[index];
      if (ret != DBNull.Value)
        return ret.ToString();
      return string.Empty;
    }

    public int GetInt32(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetInt32(index);
      return 0;
    }

    public uint GetUInt32(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetUInt32(index);
      return 0;
    }

    public long GetInt64(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetInt64(index);
      return 0;
    }

    public ulong GetUInt64(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetUInt64(index);
      return 0;
    }

    public ushort GetUInt16(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetUInt16(index);
      return 0;
    }

    public byte GetByte(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetByte(index);
      return 0;
    }

    public decimal GetDecimal(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetDecimal(index);
      return 0;
    }

    public int GetDateInt(int index) {
      if (dr[index] != DBNull.Value)
        return TConvert.ToDateInt(dr.GetDateTime(index));
      return 0;
    }

    public DateTime GetDateTime(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetDateTime(index);
      // DateTime(1,1,1) equals DateTime.MinValue and serves as the NULL result.
      return new DateTime(1, 1, 1);
    }

    public bool GetBoolean(int index) {
      if (dr[index] != DBNull.Value)
        return dr.GetBoolean(index);
      return false;
    }

    public object GetValue(int index) {
      var ret = dr[index];
      if (ret != DBNull.Value)
        return ret;
      return null;
    }

    public byte StrByte(int index) {
      var str = GetString(index);
      // Example: a column holding "42" gives 42, and NULL or "" gives 0. "4.2" throws
      // FormatException, and "300" throws OverflowException from byte.Parse.
      if (str.Length > 0)
        return byte.Parse(str);
      return 0;
    }

    public ushort StrUShort(int index) {
      var str = GetString(index);
      if (str.Length > 0)
        return ushort.Parse(str);
      return 0;
    }

    public int StrInt(int index) {
      var str = GetString(index);
      if (str.Length > 0)
        return int.Parse(str);
      return 0;
    }

    public uint StrUInt(int index) {
      var str = GetString(index);
      if (str.Length > 0)
        return uint.Parse(str);
      return 0;
    }

    public long StrLong(int index) {
      var str = GetString(index);
      if (str.Length > 0)
        return long.Parse(str);
      return 0;
    }
  }
}
