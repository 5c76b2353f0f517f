/*
 * Wraps ExcelDataReader for row-by-row imports. It opens the right reader for the file type, skips
 * or searches rows, turns the header row into text or column positions, and walks data rows with a
 * filter and a limit. The reader is forward-only and shared between calls, so each helper moves
 * the current row. Header helpers must run while the reader sits on the header row, before data
 * rows are read.
 */
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValtaRia
{
    public static class TExcel
    {
        /// <summary>
        /// Only a ".xls" extension, in any letter case, selects the binary reader. Every other
        /// extension, including ".xlsx" or none, goes to the OpenXml reader.
        /// </summary>
        public static IExcelDataReader ExcelReader(FileStream stream, string fileName)
        {
            return Path.GetExtension(fileName).ToLower() == ".xls"
                ? ExcelReaderFactory.CreateBinaryReader(stream)
                : ExcelReaderFactory.CreateOpenXmlReader(stream);
        }

        /// <summary>
        /// Returns false as soon as the sheet ends before the requested rows are consumed. A skip
        /// of zero or less reads nothing and returns true.
        /// </summary>
        public static bool ExcelSkip(IExcelDataReader reader, int skip = 0)
        {
            while (skip-- > 0)
                if (!reader.Read())
                    return false;
            return true;
        }

        /// <summary>
        /// Starts with the next row, not the current one, and leaves the reader on the first
        /// matching row. Returns false once the rows run out.
        /// </summary>
        public static bool ExcelFind(IExcelDataReader reader, int col, Func<object, bool> func)
        {
            while (reader.Read())
                if (func(reader[col]))
                    return true;
            return false;
        }

        /// <summary>
        /// Blank cells are dropped, so positions in the result don't match column indexes. For
        /// example, " Id ", null, "Name" gives "Id,Name", with the leading comma cut off by
        /// ToString(1, ...).
        /// </summary>
        public static string GetHeaders(IExcelDataReader reader)
        {
            var build = new StringBuilder();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var o = reader[i];
                if (o != null)
                {
                    var header = o.ToString().Trim();
                    if (header.Length > 0)
                    {
                        build.Append(',');
                        build.Append(header);
                    }
                }
            }
            return build.Length > 0 ? build.ToString(1, build.Length - 1) : string.Empty;
        }

        /// <summary>
        /// Only the first row is read. An empty file gives an empty string.
        /// </summary>
        public static string GetHeaders(string fileName)
        {
            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReader(stream, fileName))
                if (reader.Read())
                    return GetHeaders(reader);
            return string.Empty;
        }

        /// <summary>
        /// An empty header returns -1, meaning "not wanted", which ReadString turns into empty
        /// text. A non-empty header that no cell matches, compared exactly after trimming, throws
        /// instead.
        /// </summary>
        public static int HeaderIndex(IExcelDataReader reader, string header, int fromIndex = 0)
        {
            if (header.Length == 0)
                return -1;
            for (int i = fromIndex; i < reader.FieldCount; i++)
            {
                var o = reader[i];
                if (o != null && o.ToString().Trim() == header)
                    return i;
            }
            throw new Exception("Tidak dapat menemukan header ‘" + header + "’ pada file");
        }

        public static string ReadString(IExcelDataReader reader, int index)
        {
            return index != -1 && reader[index] != null ? reader[index].ToString().Trim() : string.Empty;
        }

        /// <summary>
        /// The first row goes to funcHeader and each later row to funcRow. A file with no rows
        /// throws with its name in the message.
        /// </summary>
        public static void ReadAll(string fileName, Action<IExcelDataReader> funcHeader, Action<IExcelDataReader> funcRow)
        {
            using (var stream = File.Open(fileName, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReader(stream, fileName))
            {
                if (!reader.Read())
                    throw new Exception("File Excel kosong, " + fileName);
                funcHeader(reader);
                while (reader.Read())
                    funcRow(reader);
            }
        }

        /// <summary>
        /// Skipped rows are consumed without testing cond. Rows failing cond don't use up count.
        /// With count 2 and rows A(match), B(no), C(match), D(match), A and C are processed and the
        /// loop stops after reading D.
        /// </summary>
        public static void ExcelProcess(IExcelDataReader reader, Action<IExcelDataReader> process, Func<IExcelDataReader, bool> cond, 
            int skip = 0, int count = int.MaxValue)
        {
            while (skip-- > 0)
                if (!reader.Read())
                    return;
            while (reader.Read())
                if (cond(reader))
                    if (count-- > 0)
                        process(reader);
                    else
                        break;
        }

        /// <summary>
        /// Works the same way as ExcelProcess but collects rec results. If the sheet ends during
        /// the skip, the empty list comes back.
        /// </summary>
        public static List<T> ExcelRead<T>(IExcelDataReader reader, Func<IExcelDataReader, T> rec, Func<IExcelDataReader, bool> cond, 
            int skip = 0, int count = int.MaxValue)
        {
            var list = new List<T>();
            while (skip-- > 0)
                if (!reader.Read())
                    return list;
            while (reader.Read())
                if (cond(reader))
                    if (count-- > 0)
                        list.Add(rec(reader));
                    else
                        break;
            return list;
        }
    }
}
