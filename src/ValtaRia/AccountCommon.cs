using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using MySqlConnector;
using ValtaRia;

// Small record, date and condition helpers the account controller takes from "using TCommon;".
namespace TCommon
{
    public enum TReplyCode { Ok, NoAction, Cancel, Error }

    public enum TEdit { Browse, Insert, Edit }

    public static class TDate
    {
        public static int Now => TDateTime.NowInt();
        /// <summary>
        /// Invariant culture keeps the month abbreviation in English whatever the server's culture
        /// is.
        /// </summary>
        public static string MkTimeDDMMMYYYY(int date) => TConvert.ToDateTime(date).ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
    }

    public static class TExpression
    {
        // Dates are stored as day numbers; the SQL compares against that number.
        public static string FormatDateTime(int date) => date.ToString(CultureInfo.InvariantCulture);
    }

    public static class TCondition
    {
        /// <summary>
        /// Zero means no filter, and "1 = 1" still joins cleanly with and/or; (7, "Course") gives
        /// "Course = 7".
        /// </summary>
        public static string FromQuickFilter(uint value, string field) => value == 0 ? "1 = 1" : $"{field} = {value}";

        // Filters a caller may send in its condition list, with the column each one tests.
        static readonly Dictionary<string, string> filters = new Dictionary<string, string>
        {
            { "@TagPeriod", $"\"{Database.TableName.StdTag}\".\"{Database.StdTag.Period}\" = @TagPeriod" },
            { "@TagDisc", $"\"{Database.TableName.StdTag}\".\"{Database.StdTag.DiscCode}\" = @TagDisc" },
            { "@BillPeriod", $"\"{Database.TableName.SubBill}\".\"{Database.SubBill.Period}\" = @BillPeriod" },
            { "@Level", $"\"{Database.TableName.Sub}\".\"{Database.Sub.Level}\" = @Level" },
            { "@Course", $"\"{Database.TableName.Sub}\".\"{Database.Sub.Course}\" = @Course" },
            { "@Dept", $"\"{Database.TableName.Sub}\".\"{Database.Sub.Department}\" = @Dept" }
        };

        public static string BuildStatement(NameValueCollection list, bool anyOf)
        {
            // Only the test text goes in; the statement still names @TagPeriod and the others, so
            // the caller must bind them from this same list.
            var conds = list.AllKeys.Where(filters.ContainsKey).Select(k => filters[k]).ToList();
            // Each comma-separated alias adds an "is null" test on that alias's Temp.Sub column,
            // with inner quotes doubled; "a,,b" gives two tests.
            if (list.AllKeys.Contains("@Excluded"))
                foreach (var alias in list["@Excluded"].Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries))
                    conds.Add($"\"{alias.Replace("\"", "\"\"")}\".\"{Database.Temp.Sub}\" is null");
            return conds.Count == 0 ? "1 = 1" : string.Join(anyOf ? " or " : " and ", conds);
        }
    }

    // One row read by column name.
    public class TRow : Dictionary<string, object>
    {
        /// <summary>
        /// Column names are matched without regard to case.
        /// </summary>
        public TRow() : base(StringComparer.OrdinalIgnoreCase) { }
        public ushort GetUInt16(string name) => Convert.ToUInt16(this[name]);
        /// <summary>
        /// A missing column gives an empty string, while GetUInt16 uses the indexer, which throws
        /// for a missing key.
        /// </summary>
        public string Get(string name) => TryGetValue(name, out var v) ? Convert.ToString(v) : string.Empty;
    }

    // Rows of one table read into T by column name; Write saves a changed row back by its read values.
    public class TRecordList<T> where T : class, new()
    {
        /// <summary>
        /// Read once, so index i in Values, Write and the snapshots always names the same field.
        /// </summary>
        static readonly System.Reflection.FieldInfo[] fields = typeof(T).GetFields();
        readonly TConnection connection;
        readonly Database.TableName table;
        readonly List<T> items = new List<T>();
        /// <summary>
        /// Each listed item's field values as last read or written; Write finds the database row by
        /// these.
        /// </summary>
        readonly Dictionary<T, object[]> read = new Dictionary<T, object[]>();

        public bool IsExist { get; set; } = true;

        public TRecordList() { }
        public TRecordList(TConnection connection, Database.TableName table) { this.connection = connection; this.table = table; }

        public int Count => items.Count;
        public T this[int index] => items[index];
        public T[] ToArray() => items.ToArray();

        object[] Values(T item) => fields.Select(f => f.GetValue(item)).ToArray();

        // Reads the rows of sql (arguments named @0, @1 ...); IsExist skips a row that is already listed.
        public void Add(TConnection conn, string sql, params object[] args)
        {
            // Arguments bind by position: args[0] as @0, args[1] as @1.
            using (new PooledReader(conn, out var dr, sql, args.Select((a, i) => new MySqlParameter("@" + i, a)).ToArray()))
                while (dr.Read())
                {
                    var item = new T();
                    for (var i = 0; i < dr.FieldCount; i++)
                    {
                        // A column with no matching field is skipped, and a NULL leaves the field
                        // at its default.
                        var f = Array.Find(fields, x => string.Equals(x.Name, dr.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (f != null && !dr.IsDBNull(i))
                            f.SetValue(item, Convert.ChangeType(dr.GetValue(i), f.FieldType));
                    }
                    var values = Values(item);
                    // With IsExist, which starts on, a row equal in every field to one already
                    // read is dropped; each row is checked against every earlier one.
                    if (IsExist && read.Values.Any(v => v.SequenceEqual(values)))
                        continue;
                    items.Add(item);
                    read[item] = values;
                }
        }

        public void Add(string sql) => Add(connection, sql);

        /// <summary>
        /// For an item that was not read; an item already known keeps its earlier snapshot, so
        /// Write still matches the row by those values.
        /// </summary>
        public void AddReference(T item)
        {
            items.Add(item);
            if (!read.ContainsKey(item))
                read[item] = Values(item);
        }

        /// <summary>
        /// Compares as text, so 5 and "5" match; the field name must match exactly, case included,
        /// and no matching item gives -1.
        /// </summary>
        public int Find(string field, object value)
        {
            var f = fields.First(x => x.Name == field);
            return items.FindIndex(i => Equals(Convert.ToString(f.GetValue(i)), Convert.ToString(value)));
        }

        public void Write(int index)
        {
            var item = items[index];
            var old = read[item];
            var pars = new List<MySqlParameter>();
            var set = string.Join(", ", fields.Select((f, i) => { pars.Add(new MySqlParameter("@n" + i, f.GetValue(item))); return $"`{f.Name}` = @n{i}"; }));
            var where = string.Join(" and ", fields.Select((f, i) => { pars.Add(new MySqlParameter("@o" + i, old[i])); return $"`{f.Name}` = @o{i}"; }));
            connection.ExecNonQuery($"update `{table}` set {set} where {where}", pars.ToArray());
            read[item] = Values(item);
        }

        /// <summary>
        /// Clears items and snapshots together so the two stay in step.
        /// </summary>
        public void Destroy() { items.Clear(); read.Clear(); }
    }

    public static class TCompare
    {
        // Index of the first record whose field equals value (or starts with it when partial), -1 when none.
        public static int Substring<T>(TRecordList<T> list, string field, bool partial, object value, bool caseSensitive) where T : class, new()
        {
            // Only a public field with exactly this name is found; an unknown name leaves f null
            // and the first GetValue throws.
            var f = typeof(T).GetField(field);
            var cmp = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (var i = 0; i < list.Count; i++)
            {
                var s = Convert.ToString(f.GetValue(list[i]));
                // A null field value compares as an empty string, and with partial set an empty
                // value matches the first record.
                if (partial ? s.StartsWith(Convert.ToString(value), cmp) : string.Equals(s, Convert.ToString(value), cmp))
                    return i;
            }
            return -1;
        }
    }
}
