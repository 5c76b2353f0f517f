using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using MySqlConnector;
using TWebApi;

namespace ValtaRia
{
    /// <summary>
    /// Files kept in the files tables (columns ID, FILE_NAME, DATA) and copied out under TApp.AppDir.
    /// </summary>
    public static partial class TFile
    {
        public class UploadFileRec
        {
            public uint ImageId, RefId;
            public ushort Width, Height;
        }

        public static Size ImageSize(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var img = Image.FromStream(ms, false, false))
                return img.Size;
        }

        /// <summary>
        /// An uploaded file: the form's TableId names the Lookup table, ImageId the row to replace (0 adds one);
        /// RefId is handed back, with the image's size.
        /// </summary>
        public static UploadFileRec UploadFile(TConnection conn, string path, NameValueCollection query)
        {
            var rec = new UploadFileRec { ImageId = TConvert.ToUInt(query.Get("ImageId")), RefId = TConvert.ToUInt(query.Get("RefId")) };
            string table = TLookup.Tables[TConvert.ToInt(query.Get("TableId"))].Item2.TableName;
            byte[] data = File.ReadAllBytes(path);
            try
            {
                Size size = ImageSize(data);
                rec.Width = (ushort)size.Width; rec.Height = (ushort)size.Height;
            }
            catch (ArgumentException) { }
            rec.ImageId = UploadFile(conn, table, rec.ImageId, path);
            return rec;
        }

        /// <summary>The file's path under TApp.AppDir\saveFolder, written from the database row when missing; empty when there is no row.</summary>
        public static string RetrieveFile(TConnection conn, string saveFolder, string database, string imageTable, uint imageId, string fileName)
        {
            string dest = Path.Combine(TApp.AppDir, saveFolder, TString.FileName(fileName));
            if (File.Exists(dest)) return dest;
            var data = conn.ExecScalar($"SELECT DATA FROM {(database.Length == 0 ? TApp.Database : database)}.{imageTable} WHERE ID=?ID",
                TConnection.Parameter("ID", MySqlDbType.UInt32, imageId)) as byte[];
            if (data == null) return string.Empty;
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, data);
            return dest;
        }

        /// <summary>Deletes the row and its copy under TApp.AppDir\folder.</summary>
        public static void DeleteFile(TConnection conn, string table, string folder, uint id)
        {
            var idPar = TConnection.Parameter("ID", MySqlDbType.UInt32, id);
            var name = conn.ExecScalar($"SELECT FILE_NAME FROM {table} WHERE ID=?ID", idPar) as string;
            if (!string.IsNullOrEmpty(name))
            {
                string file = Path.Combine(TApp.AppDir, folder, TString.FileName(name));
                if (File.Exists(file)) File.Delete(file);
            }
            conn.ExecNonQuery($"DELETE FROM {table} WHERE ID=?ID", TConnection.Parameter("ID", MySqlDbType.UInt32, id));
        }

        /// <summary>
        /// Writes the field of every row of table: into the folder path one file per row named by its id,
        /// or into the file path one "id TAB value" line per row under a first line holding stamp. Gives the row count.
        /// </summary>
        public static uint RebuildCache(TConnection conn, string table, string field, string path, uint stamp = 0)
        {
            bool folder = Path.GetExtension(path).Length == 0;
            Directory.CreateDirectory(folder ? path : Path.GetDirectoryName(Path.GetFullPath(path)));
            uint count = 0;
            using (new PooledReader(conn, out MySqlDataReader r, $"SELECT ID, `{field}` FROM {table}"))
            using (var w = folder ? null : new StreamWriter(path, false))
            {
                w?.WriteLine(stamp);
                for (; r.Read(); count++)
                {
                    string id = r.GetValue(0).ToString(), value = r.IsDBNull(1) ? string.Empty : r.GetValue(1).ToString();
                    if (folder) File.WriteAllText(Path.Combine(path, id), value);
                    else w.WriteLine(id + "\t" + value);
                }
            }
            return count;
        }
    }
}
