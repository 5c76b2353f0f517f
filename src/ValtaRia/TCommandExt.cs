using MySqlConnector;

namespace ValtaRia
{
    /// <summary>The TConnection.New* helpers in the cm.NewX(sql, pars) form.</summary>
    public static class TCommandExt
    {
        public static bool NewNonQuery(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewNonQuery(cm, sql, pars);

        public static object NewScalar(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewScalar(cm, sql, pars);

        public static MySqlDataReader NewReader(this MySqlCommand cm, string sql, params MySqlParameter[] pars) => TConnection.NewReader(cm, sql, pars);
    }
}
