using MySqlConnector;
using TWebApi;

namespace ValtaRia
{
    public sealed partial class TConnection
    {
        // A parameter named after a Lookup.Field_ index; the SQL that takes it binds it by position (`?`).
        public static MySqlParameter Parameter(FieldIndex field, MySqlDbType type, object value) => Parameter(field.ToString(), type, value);
    }
}
