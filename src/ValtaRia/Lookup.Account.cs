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
