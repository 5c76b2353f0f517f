using System;
using System.Collections.Generic;
using MySqlConnector;

namespace ValtaRia
{
    public partial class Program
    {
        // Moves the records of src that the filter matches (start at or before the limit) to the
        // end of dest, in their order.
        private static void AddImported<T>(List<T> dest, List<T> src, Predicate<T> match)
        {
            dest.AddRange(src.FindAll(match));
            src.RemoveAll(match);
        }

        public static void AddImportedFinal(List<GradeFinalRec> dest, List<GradeFinalRec> src, int start) => AddImported(dest, src, new GradeFinalStartFilter { StartLimit = start }.MatchesStart);

        public static void AddImportedFinal(List<GradeFinalAverageRec> dest, List<GradeFinalAverageRec> src, int start) => AddImported(dest, src, new GradeFinalAverageStartFilter { StartLimit = start }.MatchesStart);

        public static void AddImportedTerm(List<GradeTermRec> dest, List<GradeTermRec> src, int start) => AddImported(dest, src, new GradeTermStartFilter { StartLimit = start }.MatchesStart);

        // Fills the value of each key of dict with field of the table row whose id is the key.
        public static void GetDictField(string table, string field, Dictionary<ushort, string> dict)
        {
            if (dict.Count == 0) return;
            using (new PooledReader(TApp.Conn, out MySqlDataReader rdr, "select id," + field + " from " + table + " where id in (" + string.Join(",", dict.Keys) + ")"))
                while (rdr.Read())
                    dict[rdr.GetUInt16(0)] = rdr.GetString(1);
        }
    }
}
