/*
 * Holds small data types for the lookup cache. Three lookup records each pair an id or a code with
 * a table index, and TableData holds a table's name, field indexes and field list. CacheKey,
 * TableIndex and FieldIndex each wrap one int, with implicit conversions both ways. They can stand
 * in for an int while still being separate types in signatures.
 */
using System.Collections.Concurrent;

namespace TWebApi {
  public class LookupId {
    public uint Id;
    public TableIndex TableIndex;
  }
  public class LookupObject {
    public uint Id;
    /// <summary>
    /// This field is typed TableIndex even though it is named ObjectIndex.
    /// </summary>
    public TableIndex ObjectIndex;
  }
  public class LookupCode {
    public string Code;
    public TableIndex TableIndex;
  }
  /// <summary>
  /// Conversions lose nothing: CacheKey k = 5; int n = k; gives n == 5, and default(CacheKey) wraps
  /// 0.
  /// </summary>
  public struct CacheKey {
    private int _Value;
    public static implicit operator CacheKey(int i) {
      return new CacheKey { _Value = i };
    }
    public static implicit operator int(CacheKey o) {
      return o._Value;
    }
    public override string ToString() {
      return _Value.ToString();
    }
  }
  public struct TableIndex {
    private int _Value;
    public static implicit operator TableIndex(int i) {
      return new TableIndex { _Value = i };
    }
    public static implicit operator int(TableIndex o) {
      return o._Value;
    }
    public override string ToString() {
      return _Value.ToString();
    }
  }
  public struct FieldIndex {
    private int _Value;
    public static implicit operator FieldIndex(int i) {
      return new FieldIndex { _Value = i };
    }
    public static implicit operator int(FieldIndex o) {
      return o._Value;
    }
    public override string ToString() {
      return _Value.ToString();
    }

  }

  public class TableData {
    public string TableName;
    public FieldIndex[] FieldIndexes;
    public string Fields;
  }
}
