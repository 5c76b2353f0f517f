/*
 * Holds static, process-wide lookup caches for database rows and maps enum-named fields to column
 * positions. Initialize must run before anything else here. It checks that the table and field
 * arrays are ordered by their enum values and builds Indexes and each table's select column list.
 * It then creates IdCache, CodeCache and ObjectCache, and may connect a CacheClientHub whose
 * callbacks route remote deletes and clears into those caches. The getters call GetOrAddX with no
 * command, or GetOrAdd with the caller's MySqlCommand, and return fixed defaults when no row comes
 * back. The file also holds the token, login and parameter data types and an HTTP handler that
 * changes how OPTIONS requests are answered.
 */
using System;
using System.Linq;
using System.Threading;
using ValtaRia;

namespace TWebApi
{
    // ================================ METHODS ============================================

    public static partial class TLookup
    {
        /// <summary>
        /// Set to true only at the end of Initialize, after the hub connection has completed.
        /// </summary>
        public static bool WithCacheClientHub = false;
        public static CacheClientHub CacheClientHub;

        /// <summary>
        /// Stored by Initialize from its branchId argument.
        /// </summary>
        static byte branchIdValue;
        public static byte BranchId
        {
            get { return branchIdValue; }
            set { branchIdValue = value; }
        }

        /// <summary>
        /// Maps a table index plus code string to that row's id; the loader built in Initialize
        /// runs a select id by code.
        /// </summary>
        static CacheObjectUIntValue<LookupCode> codeCacheValue;
        public static CacheObjectUIntValue<LookupCode> CodeCache
        {
            get { return codeCacheValue; }
            set { codeCacheValue = value; }
        }

        /// <summary>
        /// Maps a table index plus row id to the row's values, ordered as in that table's
        /// FieldIndexes, so Indexes is needed to read a field.
        /// </summary>
        static CacheObjectULongKey<LookupId, string[]> idCacheValue;
        public static CacheObjectULongKey<LookupId, string[]> IdCache
        {
            get { return idCacheValue; }
            set { idCacheValue = value; }
        }

        /// <summary>
        /// Keyed by ObjectIndex and Id in the same way as IdCache, but Initialize passes it no
        /// loader.
        /// </summary>
        static CacheObjectULongKeyObjectValue<LookupObject> objectCacheValue;
        public static CacheObjectULongKeyObjectValue<LookupObject> ObjectCache
        {
            get { return objectCacheValue; }
            set { objectCacheValue = value; }
        }

        /// <summary>
        /// Position i must hold TableIndex i; Initialize throws otherwise, because Indexes and the
        /// cache loaders look tables up by position.
        /// </summary>
        static (TableIndex, TableData)[] tablesValue;
        public static (TableIndex, TableData)[] Tables
        {
            get { return tablesValue; }
            set { tablesValue = value; }
        }

        /// <summary>
        /// Indexes[table][field] gives the column position of that field in a cached row, or -1
        /// when the table lacks the field.
        /// </summary>
        static int[][] indexesValue;
        public static int[][] Indexes
        {
            get { return indexesValue; }
            set { indexesValue = value; }
        }

        /// <summary>
        /// Position i must hold FieldIndex i, checked in Initialize; each entry's string becomes a
        /// column name after the Field_ prefix is removed.
        /// </summary>
        static (FieldIndex, string)[] fieldsValue;
        public static (FieldIndex, string)[] Fields
        {
            get { return fieldsValue; }
            set { fieldsValue = value; }
        }

        /// <summary>
        /// Assigns the shared statics first, so a validation exception still leaves Tables and
        /// Fields replaced while the caches keep their earlier values.
        /// </summary>
        public static async System.Threading.Tasks.Task Initialize(

            byte branchId,
            TableIndex tableEnumCount, FieldIndex fieldEnumCount,

            CacheKey cacheKey_IdCache, CacheKey cacheKey_CodeCache, CacheKey cacheKey_ObjectCache,

            (TableIndex Index, TableData Table)[] tables, (FieldIndex Index, string Field)[] fields,

            Action<int, uint> onDeleteUInt, Action<int, ulong> onDeleteULong, Action<int, byte[]> onDeleteByteArray, Action<int> onClear,
            string hubName = "", string hubUrl = ""

        )
        {
            BranchId = branchId;
            Tables = tables;
            Fields = fields;

            // The counts are the enum's count members cast to int and must equal the array
            // lengths; the loop then requires each entry's own Index to equal its position.
            if ((int)fieldEnumCount != fields.Length)
                throw new Exception("Incorrect table field enum");
            for (var i = 0; i < (int)fieldEnumCount; i++)
                if ((int)fields[i].Index != i)
                    throw new Exception(string.Format("Index {0} must have Index value FieldIndex.{1}", i, (FieldIndex)i));

            if ((int)tableEnumCount != tables.Length)
                throw new Exception("Incorrect table index enum");

            // One inner array per table, each one sized by the total field count.
            Indexes = new int[(int)tableEnumCount][];

            for (var i = 0; i < (int)tableEnumCount; i++)
            {
                var t = tables[i];
                if ((int)t.Index != i)
                    throw new Exception(string.Format("Index {0} must have Index value TableIndex.{1}", i, (TableIndex)i));
                var table = t.Table;
                var fieldIndexes = table.FieldIndexes;
                // Sized by every field, not just this table's, so any FieldIndex can be looked up;
                // the -1 filler marks fields the table lacks, and a getter asking for one reads
                // row[-1], which throws IndexOutOfRangeException.
                var indexes = new int[Fields.Length];
                for (var j = 0; j < indexes.Length; j++)
                    indexes[j] = -1; // THIS: Very important
                // Builds a leading-comma list that Substring(1) trims; for fields Field_Code and
                // Name this gives ",Code,Name" and then "Code,Name".
                var fields2 = string.Empty;
                for (var j = 0; j < fieldIndexes.Length; j++)
                {
                    var fieldIndex = fieldIndexes[j];
                    // Column position j is the order of the select list, so Indexes and the row
                    // array from ReadRow line up.
                    indexes[(int)fieldIndex] = j;
                    // A name registered by nameof (Field_Code) names the column without its
                    // prefix (Code), as the code lookups below read it.
                    fields2 += "," + fields[(int)fieldIndex].Field.Replace("Field_", string.Empty);
                }
                Indexes[i] = indexes;
                // A table with no FieldIndexes gets an empty column list.
                table.Fields = fields2.Length == 0 ? string.Empty : fields2.Substring(1);
            }

            // The key packs table and id as TableIndex * UInt32.MaxValue + Id; table 2, id 5 gives
            // 2 * 4294967295 + 5 = 8589934595. The loader selects the table's column list for that
            // id and returns null when no row matches.
            IdCache = new CacheObjectULongKey<LookupId, string[]>(
                (int)cacheKey_IdCache,
                v => (ulong)(int)v.TableIndex * (ulong)UInt32.MaxValue + (ulong)v.Id,
                (cm, v) =>
                {
                    using (var dt = TConnection.NewReader(
                        cm,
                        string.Format("select {0} from {1} where id=@p1",
                        Tables[(int)v.TableIndex].Item2.Fields, Tables[(int)v.TableIndex].Item2.TableName),
                        TConnection.Parameter("@p1", MySqlConnector.MySqlDbType.UInt32, v.Id)))
                    {
                        return dt.Read() ? TSql.ReadRow(dt, dt.FieldCount) : null;
                    }
                }
            );

            // The key is the table index as one char put before the code, turned into bytes by
            // TConvert.Get1Bytes, so equal codes in different tables get different keys. The
            // loader selects the id whose code column matches and converts it with
            // Convert.ToUInt32.
            CodeCache = new CacheObjectUIntValue<LookupCode>(
                (int)cacheKey_CodeCache,
                v => TConvert.Get1Bytes((char)v.TableIndex + v.Code),
                (cm, v) => Convert.ToUInt32(TConnection.NewScalar(
                    cm,
                    string.Format("select id from {0} where code=@p1",
                    Tables[(int)v.TableIndex].Item2.TableName),
                    TConnection.Parameter("@p1", MySqlConnector.MySqlDbType.VarString, v.Code)))
            );

            // Uses the same packing as IdCache, with ObjectIndex in place of TableIndex.
            ObjectCache = new CacheObjectULongKeyObjectValue<LookupObject>(
                (int)cacheKey_ObjectCache,
                v => (ulong)(int)v.ObjectIndex * (ulong)UInt32.MaxValue + (ulong)v.Id
            );

            // With the default empty hubName or hubUrl, no hub is created and WithCacheClientHub
            // stays false.
            if (hubName.Length > 0 && hubUrl.Length > 0)
            {
                // Type 0 means IdCache on the ulong and clear paths, and type 1 means CodeCache on
                // the byte-array and clear paths; other types go to the caller's callbacks. The
                // uint path always goes straight to onDeleteUInt, and object deletes always
                // rebuild a LookupObject key. The local calls pass false, where DeleteRow,
                // DeleteCode and DeleteObject leave that argument out.
                CacheClientHub = new CacheClientHub(hubName, hubUrl, onDeleteUInt,
                    (type, code) =>
                    {
                        if (type == 0)
                            IdCache.Delete(code, false);
                        else
                            onDeleteULong(type, code);
                    },
                    (type, code) =>
                    {
                        if (type == 1)
                            CodeCache.Delete(code, false);
                        else
                            onDeleteByteArray(type, code);
                    },
                    (type, id) => ObjectCache.Delete(new LookupObject { ObjectIndex = (TableIndex)type, Id = id }, false),
                    type =>
                    {
                        if (type == 0)
                            IdCache.Clear(false);
                        else if (type == 1)
                            CodeCache.Clear(false);
                        else
                            onClear(type);
                    });
                // If ConnectAsync throws, CacheClientHub is already assigned but
                // WithCacheClientHub stays false.
                await CacheClientHub.ConnectAsync();
                WithCacheClientHub = true;
            }
        }

        /// <summary>
        /// Puts one byte in front of a copy of second; Combine(7, [1, 2]) gives [7, 1, 2].
        /// </summary>
        public static byte[] Combine(byte first, byte[] second)
        {
            var ret = new byte[1 + second.Length];
            ret[0] = first;
            Buffer.BlockCopy(second, 0, ret, 1, second.Length);
            return ret;
        }

        /// <summary>
        /// Same as the two-argument form with third appended; Combine(7, [1], [2, 3]) gives [7, 1,
        /// 2, 3].
        /// </summary>
        public static byte[] Combine(byte first, byte[] second, byte[] third)
        {
            var ret = new byte[1 + second.Length + third.Length];
            ret[0] = first;
            Buffer.BlockCopy(second, 0, ret, 1, second.Length);
            Buffer.BlockCopy(third, 0, ret, second.Length + 1, third.Length);
            return ret;
        }
        /// <summary>
        /// Copies everything from start to the end; the default of 1 drops the first byte that
        /// Combine adds, so Rest([7, 1, 2]) gives [1, 2]. start must not exceed bytes.Length.
        /// </summary>
        public static byte[] Rest(byte[] bytes, int start = 1)
        {
            var retLength = bytes.Length - start;
            var ret = new byte[retLength];
            Buffer.BlockCopy(bytes, start, ret, 0, retLength);
            return ret;
        }

        /// <summary>
        /// Goes through CodeCache with no command, so a miss is loaded by the select id by code
        /// loader.
        /// </summary>
        public static uint GetCodeId(TableIndex tableIndex, string code)
        {
            var key = new LookupCode { TableIndex = tableIndex, Code = code };
            return CodeCache.GetOrAddX(key);
        }
        /// <summary>
        /// Unlike the hub callbacks, this does not pass false to Delete.
        /// </summary>
        public static void DeleteCode(TableIndex tableIndex, string code)
        {
            var key = new LookupCode { TableIndex = tableIndex, Code = code };
            CodeCache.Delete(key);
        }
        public static void DeleteRow(TableIndex tableIndex, uint id)
        {
            var key = new LookupId { TableIndex = tableIndex, Id = id };
            IdCache.Delete(key);
        }
        /// <summary>
        /// The X form calls GetOrAddX with no command; GetRow below passes the caller's command to
        /// GetOrAdd.
        /// </summary>
        public static string[] GetRowX(TableIndex tableIndex, uint id)
        {
            var key = new LookupId { TableIndex = tableIndex, Id = id };
            return IdCache.GetOrAddX(key);
        }
        public static string[] GetRow(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, uint id)
        {
            var key = new LookupId { TableIndex = tableIndex, Id = id };
            return IdCache.GetOrAdd(cm, key);
        }
        /// <summary>
        /// Each getter family returns a default when no row comes back: string.Empty here, "0" for
        /// numeric strings, 0 for the number types and false for booleans. A present row still
        /// needs the field to exist in that table.
        /// </summary>
        public static string GetStringX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return string.Empty;
        }

        public static string GetString(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id); if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return string.Empty;
        }

        /// <summary>
        /// Takes an already fetched row and one table's index array, for example
        /// Indexes[(int)TableIndex.X], so several fields can be read without repeating the table
        /// lookup.
        /// </summary>
        public static string GetString(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return row[indexes[(int)fieldIndex]]; return string.Empty;
        }

        public static string GetString(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return string.Empty;
        }

        public static string GetNumericStringX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return "0";
        }

        public static string GetNumericString(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id); if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return "0";
        }

        public static string GetNumericString(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return row[indexes[(int)fieldIndex]]; return "0";
        }

        public static string GetNumericString(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return row[Indexes[(int)tableIndex][(int)fieldIndex]]; return "0";
        }

        public static uint GetUIntX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            // TConvert.FastUInt parses the cached string; the row holds text, not typed values.
            if (row != null) return TConvert.FastUInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static uint GetUInt(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id);
            if (row != null) return TConvert.FastUInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static uint GetUInt(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastUInt(row[indexes[(int)fieldIndex]]); return 0;
        }

        public static uint GetUInt(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastUInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }
        public static int GetIntX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            if (row != null) return TConvert.FastInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static int GetInt(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id);
            if (row != null) return TConvert.FastInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static int GetInt(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastInt(row[indexes[(int)fieldIndex]]); return 0;
        }

        public static int GetInt(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastInt(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }
        
        public static ushort GetUShortX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            if (row != null) return TConvert.FastUShort(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static ushort GetUShort(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id);
            if (row != null) return TConvert.FastUShort(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static ushort GetUShort(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastUShort(row[indexes[(int)fieldIndex]]); return 0;
        }

        public static ushort GetUShort(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastUShort(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static byte GetByteX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            if (row != null) return TConvert.FastByte(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static byte GetByte(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id);
            if (row != null) return TConvert.FastByte(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        /// <summary>
        /// True only for the exact string "1"; "true" or "2" give false.
        /// </summary>
        public static bool GetBooleanX(TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRowX(tableIndex, id);
            return row != null && row[Indexes[(int)tableIndex][(int)fieldIndex]] == "1";
        }

        public static bool GetBoolean(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, FieldIndex fieldIndex, uint id)
        {
            var row = GetRow(cm, tableIndex, id);
            return row != null && row[Indexes[(int)tableIndex][(int)fieldIndex]] == "1";
        }

        public static byte GetByte(string[] row, int[] indexes, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastByte(row[indexes[(int)fieldIndex]]); return 0;
        }

        public static byte GetByte(string[] row, TableIndex tableIndex, FieldIndex fieldIndex)
        {
            if (row != null) return TConvert.FastByte(row[Indexes[(int)tableIndex][(int)fieldIndex]]); return 0;
        }

        public static void DeleteObject(TableIndex objectIndex, uint id)
        {
            var key = new LookupObject { ObjectIndex = objectIndex, Id = id };
            ObjectCache.Delete(key);
        }

        /// <summary>
        /// Id 0 skips the cache and yields a TableRow with no values, so every getter on it returns
        /// its default and SetValue does nothing.
        /// </summary>
        public static TableRow GetTableRow(MySqlConnector.MySqlCommand cm, TableIndex tableIndex, uint id)
        {
            return id == 0 ? new TableRow(null, tableIndex, 0) : new TableRow(IdCache.GetOrAdd(cm, new LookupId { TableIndex = tableIndex, Id = id }), tableIndex, id);
        }

        public static TableRow GetTableRowX(TableIndex tableIndex, uint id)
        {
            return id == 0 ? new TableRow(null, tableIndex, 0) : new TableRow(IdCache.GetOrAddX(new LookupId { TableIndex = tableIndex, Id = id }), tableIndex, id);
        }

        /// <summary>
        /// Wraps one row array and its table, resolving fields through Indexes[table] on each call,
        /// so Initialize must already have run. SetValue writes into the same array the constructor
        /// received.
        /// </summary>
        public class TableRow
        {
            string[] values;
            readonly int table;
            readonly uint rowId;
            public TableRow(string[] row, TableIndex tableIndex, uint id)
            {
                values = row; table = (int)tableIndex; rowId = id;
            }

            public string GetString(FieldIndex fieldIndex)
            {
                if (values != null) return values[Indexes[table][(int)fieldIndex]]; return string.Empty;
            }
            public string GetNumericString(FieldIndex fieldIndex)
            {
                if (values != null) return values[Indexes[table][(int)fieldIndex]]; return "0";
            }
            public bool GetBoolean(FieldIndex fieldIndex)
            {
                return values != null && values[Indexes[table][(int)fieldIndex]] == "1";
            }
            public byte GetByte(FieldIndex fieldIndex)
            {
                if (values != null) return TConvert.FastByte(values[Indexes[table][(int)fieldIndex]]); return 0;
            }
            public ushort GetUShort(FieldIndex fieldIndex)
            {
                if (values != null) return TConvert.FastUShort(values[Indexes[table][(int)fieldIndex]]); return 0;
            }
            public int GetInt(FieldIndex fieldIndex)
            {
                if (values != null) return TConvert.FastInt(values[Indexes[table][(int)fieldIndex]]); return 0;
            }
            public uint GetUInt(FieldIndex fieldIndex)
            {
                if (values != null) return TConvert.FastUInt(values[Indexes[table][(int)fieldIndex]]); return 0;
            }
            public void SetValue(FieldIndex fieldIndex, string value)
            {
                // A null row, such as one made for id 0 or an id with no row, ignores the write.
                if (values == null) return;
                values[Indexes[table][(int)fieldIndex]] = value;
            }
            public void SetValue(FieldIndex fieldIndex, uint value)
            {
                if (values == null) return;
                // Stored as the number's decimal text, which GetUInt and the other parsers read
                // back.
                values[Indexes[table][(int)fieldIndex]] = value.ToString();
            }
        }
    }

    // =================== API RELATED ==========================================

    public class Token
    {
        /// <summary>
        /// The JsonProperty names map the snake_case fields of a token response to these properties
        /// for Newtonsoft.Json.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [Newtonsoft.Json.JsonProperty("token_type")]
        public string TokenType { get; set; }

        [Newtonsoft.Json.JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [Newtonsoft.Json.JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }

    // ================================= SQL RELATED ============================================

    public class RequestLoginData
    {
        public string Cc, Pp;
        public byte UserType;
        public int TableIndex;
        public string Cond;
        public string AppSettings;
    }

    /// <summary>
    /// MessagePack serializes by these integer keys, so changing them breaks reading data
    /// serialized with the current keys.
    /// </summary>
    [MessagePack.MessagePackObject]
    public class LoginResult
    {
        [MessagePack.Key(0)]
        public string[] Data;

        [MessagePack.Key(1)]
        public string Password;
    }
    
    public class RequestParam
    {
        public string Name;
        public int Type;
        public string Value;
    }

    // ================================= OTHERS ============================================
    
    public class AllowOptionsHandler : System.Net.Http.DelegatingHandler
    {
        /// <summary>
        /// The inner handler runs first; only an OPTIONS request answered 405 is swapped for a new,
        /// empty 200 response, and every other response passes through unchanged.
        /// </summary>
        protected override async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (request.Method == System.Net.Http.HttpMethod.Options && response.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed)
                response = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            return response;
        }
    }

}
