using System;
using System.Collections.Generic;
using MySqlConnector;

namespace TWebApi
{
    public static partial class TLookup
    {
        // The values of field in the rows of table that meet cond (GradeController.PostRetrieveClasses).
        public static List<string> GetValues(MySqlCommand cm, string table, string field, string cond)
        {
            List<string> values = new List<string>();
            using (MySqlDataReader rdr = ValtaRia.TConnection.NewReader(cm, "SELECT `" + field + "` FROM `" + table + "` WHERE " + cond))
                while (rdr.Read())
                    values.Add(Convert.ToString(rdr.GetValue(0)));
            return values;
        }
    }
}
