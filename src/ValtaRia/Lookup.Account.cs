using System;
using System.Collections.Generic;
using System.Linq;
using TWebApi;

namespace ValtaRia
{
    // Lookup readers in the argument order the account controller calls them; they read the TLookup tables.
    public static partial class Lookup
    {
        public static string[] GetRowX(TableIndex tableIndex, uint id) => TLookup.GetRowX(tableIndex, id);
        public static byte GetByte(string[] row, TableIndex tableIndex, FieldIndex fieldIndex) => TLookup.GetByte(row, tableIndex, fieldIndex);
        public static string GetStringX(TableIndex tableIndex, FieldIndex fieldIndex, uint id) => TLookup.GetStringX(tableIndex, fieldIndex, id);
        public static string GetString(TableIndex tableIndex, uint id, FieldIndex fieldIndex) => TLookup.GetStringX(tableIndex, fieldIndex, id);
        // Setup-like tables hold their one row under id 1.
        public static ushort GetUShortX(TableIndex tableIndex, FieldIndex fieldIndex) => TLookup.GetUShortX(tableIndex, fieldIndex, 1);
        public static uint GetUInt32(TableIndex tableIndex, uint id, FieldIndex fieldIndex, uint defaultValue) =>
            TLookup.GetRowX(tableIndex, id) == null ? defaultValue : TLookup.GetUInt(TLookup.GetRowX(tableIndex, id), tableIndex, fieldIndex);
    }
}

namespace ValtaRia
{
    // Account lists read from the lookup tables, and the open ends of a date range.
    public static partial class Lookup
    {
        public class AgingDue { public int Days; public string Name; }
        public static readonly List<AgingDue> AgingDues = new[] { 30, 60, 90, 120, 150, 180 }.Select(d => new AgingDue { Days = d, Name = $"{d - 29}-{d}" }).ToList();
        public static readonly DateTime StartOfTime = TDateTime.Empty, EndOfTime = DateTime.MaxValue.Date;
        public static List<object[]> Coas => TApp.Conn.GetArray("SELECT Id, Code, Name FROM COA ORDER BY Code");
        public static Dictionary<byte, string> Depts => TApp.Conn.GetArray("SELECT Id, Code FROM DEPT").ToDictionary(r => Convert.ToByte(r[0]), r => Convert.ToString(r[1]));
        // "Billing Setup" is the numbers row FixAdjNosGap reads: drop it from the cache so the next read loads it again.
        public static void UpdateLookupList(string name) => TLookup.DeleteRow(Table_Num, 125);
    }
}
