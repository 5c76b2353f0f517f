using System.IO;
using MySqlConnector;

namespace ValtaRia
{
    public static partial class TFile
    {
        // Moves a file, replacing one already at the destination.
        public static void MoveFile(string from, string to)
        {
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        // Stores the file's bytes in the files table: a new row when id is 0, else row id is replaced. Returns the row id.
        public static uint UploadFile(TConnection conn, string table, uint id, string path)
        {
            var pars = new[] { TConnection.Parameter("ID", MySqlDbType.UInt32, id), TConnection.Parameter("FILE_NAME", MySqlDbType.VarChar, Path.GetFileName(path)),
                TConnection.Parameter("DATA", MySqlDbType.LongBlob, File.ReadAllBytes(path)) };
            if (id != 0)
            {
                conn.ExecNonQuery("REPLACE INTO " + table + " (ID, FILE_NAME, DATA) VALUES (?ID, ?FILE_NAME, ?DATA)", pars);
                return id;
            }
            conn.ExecNonQuery("INSERT INTO " + table + " (FILE_NAME, DATA) VALUES (?FILE_NAME, ?DATA)", out long newId, out int _, pars);
            return (uint)newId;
        }
    }
}
