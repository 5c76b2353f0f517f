using System;
using System.Collections.Generic;
using MySqlConnector;

namespace ValtaRia
{
    /// <summary>The TConvert, TSql and TConnection helpers in the value.X() form the callers use.</summary>
    public static class TExtensions
    {
        /// <summary>
        /// A string-typed argument binds to the string overload at compile time. Other values go
        /// through the object overload.
        /// </summary>
        public static int ToInt(this string value) => TConvert.ToInt(value);
        public static int ToInt(this object value) => TConvert.ToInt(value);
        public static uint ToUInt(this string value) => TConvert.ToUInt(value);
        public static uint ToUInt(this object value) => TConvert.ToUInt(value);
        public static byte ToByte(this string value) => TConvert.ToByte(value);
        public static ushort ToUShort(this string value) => TConvert.ToUShort(value);
        public static bool ToBool(this string value) => TConvert.ToBool(value);
        public static decimal ToDecimal(this string value) => TConvert.ToDecimal(value);
        public static DateTime ToDateTime(this string value) => TConvert.ToDateTime(value);

        public static string[] ReadRow(this MySqlDataReader reader, int cols, int start = 0) => TSql.ReadRow(reader, cols, start);
        public static void ReadAll(this MySqlDataReader reader, List<string[]> list) => TSql.ReadAll(reader, list);
        /// <summary>
        /// NULL gives null here, while GetStringOrEmpty gives an empty string. Pick by whether the
        /// caller must tell NULL from an empty value.
        /// </summary>
        public static string GetStringOrNull(this MySqlDataReader reader, int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        /// <summary>
        /// An unknown column name throws from GetOrdinal before the NULL check.
        /// </summary>
        public static string GetStringOrEmpty(this MySqlDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? string.Empty : reader.GetString(name);
        /// <summary>
        /// NULL reads as 0, so a NULL and a stored 0 look the same.
        /// </summary>
        public static ushort GetUInt16OrDefault(this MySqlDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? (ushort)0 : reader.GetUInt16(name);

        /// <summary>
        /// These bypass retry and need cm to already have a connection.
        /// </summary>
        public static bool NewNonQuery(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewNonQuery(cm, sql, pars);
        public static object NewScalar(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewScalar(cm, sql, pars);
        public static MySqlDataReader NewReader(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewReader(cm, sql, pars);
    }
}
