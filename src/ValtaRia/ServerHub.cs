/*
 * Exposes a SignalR hub through which clients run counter, receipt, cache and grade operations,
 * arbitrary SQL queries and SQL commands against one static shared connection. Most calls arrive
 * as Base64 text: Command splits a comma list and dispatches on the first letter, while Query and
 * NonQuery take JSON holding encoded SQL plus typed parameter lists built by GenParams. Counter
 * and receipt numbers are allocated under named upgradeable read locks, which are upgraded to
 * write locks only when a row must be written. Query turns the reader schema into a compact
 * field/type string and returns rows as JSON. Failures are returned as text starting with "1"
 * rather than thrown to the client.
 */
using MySqlConnector;
using static ValtaRia.TSecurity;
using ValtaRia;
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using static ValtaRia.TConvert;


namespace ValtaRia
{
    public class ServerHub : Hub
    {
        /// <summary>
        /// One connection object is static, so every hub instance and every concurrent call shares
        /// it.
        /// </summary>
        static readonly TConnection _con = new TConnection();
        static readonly MySqlCommand _command = new MySqlCommand();

        /// <summary>
        /// Right after connecting, the caller's onCommandResult is sent a fresh message id and the
        /// active database name.
        /// </summary>
        public override Task OnConnected()
        {
            Clients.Caller.onCommandResult(MsgId(), "onConnect to " + ValtaRia.TApp.Database);
            return base.OnConnected();
        }
        public override Task OnDisconnected(bool stopCalled)
        {
            return base.OnDisconnected(stopCalled);
        }
        public static void AfterInitialize()
        {
            
        }

        /// <summary>
        /// Shared by all callers and changed only through Interlocked inside MsgId.
        /// </summary>
        static int MsgCounter = 0;

        /// <summary>
        /// When the counter has reached int.MaxValue it is first reset to 0, so ids run 1, 2, … up
        /// to int.MaxValue and then start again at 1.
        /// </summary>
        static public int MsgId()
        {
            System.Threading.Interlocked.CompareExchange(ref MsgCounter, 0, int.MaxValue);
            return System.Threading.Interlocked.Increment(ref MsgCounter);
        }



        /// <summary>
        /// Returns the database name configured in TApp.
        /// </summary>
        public string Database()
        {
            return ValtaRia.TApp.Database;
        }


        #region [==== Command - SignalR ====]

        public class TableHeader
        {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
        }

        /// <summary>
        /// JSON shape returned by Query: Fields is "NAME|X,…" with one type letter per column,
        /// Widths and Decimals are indexed per column, and Rows holds every value as a string.
        /// </summary>
        public class TableData
        {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
            public List<string[]> Rows;
        }

        /// <summary>
        /// Deserialized from the JSON sent to Query and NonQuery: Sql is Base64 text that is passed
        /// through DecryptXpr, and Pars and Values are the parallel comma lists read by GenParams.
        /// </summary>
        public class RequestQuery
        {
            public string Sql;
            public string Pars;
            public string Values;
            public bool Async;
        }

        /// <summary>
        /// Decodes a Base64 comma list whose first character picks the action, for example
        /// "I,tbCounters,5,3,0" increments counter ID 5 in tbCounters for user 3. Number-producing
        /// actions return the number as text; the other known actions and unknown letters return
        /// "1".
        /// </summary>
        public string Command(string str)
        {
            try
            {
                // An empty decoded string makes pars[0][0] throw, and the catch turns that into
                // the error text.
                var pars = Base64Encoder.FromBase64(str).Split(',');
                switch (pars[0][0])
                {
                    case 'G':
                    case 'S':
                    case 'I':
                        string table = pars[1];
                        int id = ToInt(pars[2]);
                        int user = ToInt(pars[3]);
                        int nextNo = ToInt(pars[4]);
                        return IncGetNo(table, id, user, pars[0][0], nextNo).ToString();
                    case 'E':
                        uint ProgramId = ToUInt(pars[1]);
                        ushort LessonNo = ToUShort(pars[2]);
                        // Looks up the enrolment number for a program and lesson, then evicts it
                        // from the lookup cache so it is reloaded on next use.
                        uint EnrollNo = Enroll.GetEnrollNo(_con, ProgramId, LessonNo);
                        Lookup.EnrollNoCache.Delete(EnrollNo, true);
                        break;
                    case 'P':
                        //tbSch_Sub_TIMESTAMP_Update
                        uint SubjectId = ToUInt(pars[1]);
                        // The value of pars[1] is bound as @_V2 and compared with StudentId in the
                        // query below.
                        var _subMaxTs = TConnection.Parameter("@_V2", MySqlDbType.UInt32, SubjectId);
                        uint maxts = ToUInt(_con.ExecScalar("SELECT UNIX_TIMESTAMP(Cast(MAX(TimeStamp) as DateTime)) From tbSch_Sub Where StudentId=@_V2;",
                           _subMaxTs));
                        // The newest TimeStamp of the matching rows, as Unix seconds, is passed to
                        // TFile.RebuildCache together with the table name qualified by the
                        // database and Cache.dic in the application folder.
                        TFile.RebuildCache(_con, ValtaRia.TApp.Database + ".TbSch_Sub", "TimeStamp", Path.Combine(ValtaRia.TApp.AppDir, "Cache.dic"), maxts);
                        break;
                    case 'R':
                        var doctype = ToByte(pars[1]);
                        var camId = ToByte(pars[2]);
                        var duser = ToUShort(pars[3]);
                        // Allocates a receipt number for the document type, campus and user.
                        return NewReceiptNo(doctype, camId, duser).ToString();
                }
                return "1";
            }
            catch (Exception e)
            {
                // The message starts with "1", just as the plain success reply does.
                return GenException(e);
            }
        }


        /// <summary>
        /// Returns the stored receipt counter while no receipt uses it yet; otherwise it appends a
        /// new counter row one above the current maximum. A campusId of 0 drops every campus filter
        /// and column, so all campuses share one sequence for that document type.
        /// </summary>
        public int NewReceiptNo(byte docType, byte campusId, ushort userId)
        {
            var DocTypeParam = TConnection.Parameter("@_V1", MySqlDbType.UByte, docType);
            var CampusParam = TConnection.Parameter("@_V2", MySqlDbType.UByte, campusId);
            var UserParam = TConnection.Parameter("@_V3", MySqlDbType.UInt16, userId);
            var ReceiptNoParam = TConnection.Parameter("@_V4", MySqlDbType.UInt32, 0);

            // The lock key pads both ids, so docType 3 and campus 12 give "br0300012", and each
            // type/campus pair is serialized on its own key.
            return TUtil.LockStr.UpgradeableReadLock("br" + docType.ToString().PadLeft(2, '0') + campusId.ToString().PadLeft(5, '0'), 
                _lock => {
                    //ilgili kontrol
                    string fld = campusId==0 ? string.Empty : " AND CAMPUSID=@_V2"; 
                    // Reads the existing counter under the read part of the lock, so concurrent
                    // callers may all see the same unused number.
                    object _couNo = _con.ExecScalar(string.Format("SELECT COUNTER FROM tbSch_RECEIPTCOUNTERS WHERE DOCTYPE=@_V1 {0}", fld),
                                                       DocTypeParam, CampusParam, UserParam);
                //ilgili kontrol olmadı ise
                if (_couNo != null)
                    {
                        // If no receipt in tbSch_RECEIPTS carries that counter yet, it is handed
                        // out again without writing anything.
                        int _noc = TConvert.ToInt(_couNo);
                        ReceiptNoParam.Value = _noc;
                        object _couExist = _con.ExecScalar(
                            "SELECT RECEIPTNO FROM tbSch_RECEIPTS WHERE DOCTYPE=@_V1 AND RECEIPTNO=@_V4" + fld, DocTypeParam, ReceiptNoParam, CampusParam);
                        if (_couExist == null)
                        {
                            return _noc;
                        }
                    }

                    // Writing requires upgrading the lock, which makes MAX+1 and the insert one
                    // step for this key.
                    using (_lock.WriteLock())
                    {
                        // For example, if the highest counter for the type (and campus) is 41, the
                        // new row gets 42.
                        int _no = TConvert.ToInt(_con.ExecScalar(
                            "SELECT MAX(COUNTER) FROM tbSch_RECEIPTCOUNTERS WHERE DOCTYPE=@_V1 " + fld, DocTypeParam, CampusParam)) + 1;

                        // The column and value fragments are added together so the INSERT column
                        // list and value list stay aligned.
                        string fld1 = campusId == 0 ? string.Empty : ",CAMPUSID";
                        string fld2 = campusId == 0 ? string.Empty : ",@_V2";

                        ReceiptNoParam.Value = _no;
                        _con.ExecNonQuery(string.Format("INSERT INTO tbSch_RECEIPTCOUNTERS(DOCTYPE{0},COUNTER,USERID) VALUES (@_V1{1},@_V4,@_V3)", fld1, fld2),
                                                 DocTypeParam, CampusParam, UserParam, ReceiptNoParam);
                        return _no;
                    }
                });
        }

        /// <summary>
        /// Maintains per-ID counters in the named table (columns ID, USERID, COUNTER) and returns
        /// the resulting number, or 0 for a rejected table name or an unknown cmd.
        /// </summary>
        public int IncGetNo(string table, int id, int user, char cmd, int nextNo = 0)
        {
            // The table name is concatenated into the SQL text because it cannot be bound as a
            // parameter, so it is limited to the character set checked by IsSafeTableName.
            if (!IsSafeTableName(table))
                return 0;

            // Locks are keyed by table name, so calls for different IDs in the same table also
            // wait for each other.
            return TUtil.LockStr.UpgradeableReadLock(table, Lock =>
            {

                var IdParam = TConnection.Parameter("@_V1", MySqlDbType.Int32, id);
                var UserParamValue = TConnection.Parameter("@_V2", MySqlDbType.Int16, user);
                var NextNoParam = TConnection.Parameter("@_V3", MySqlDbType.Int32, nextNo);

                switch (cmd)
                {
                    case 'I':
                        return _con.ExecFunc(dbCommand => {

                            // 'I' increments: a missing row starts at 1 and is inserted, while an
                            // existing counter 7 is updated to 8, with USERID set to the caller.
                            var ScalarResult = TConnection.NewScalar(dbCommand, "select COUNTER from " + table + " where ID=@_V1", IdParam);

                            int NewNo = ScalarResult == null ? 1 : (Convert.ToInt32(ScalarResult) + 1);

                            // Only the write is done under the write lock; the read above ran
                            // under the upgradeable read lock held by this table key.
                            using (Lock.WriteLock())
                            {
                                NextNoParam.Value = NewNo;
                                TConnection.NewNonQuery(dbCommand, ScalarResult == null ? "insert into " + table + "(ID,USERID,COUNTER) VALUES(@_V1,@_V2,@_V3)" :
                                    "update " + table + " set USERID=@_V2,COUNTER=@_V3 where ID=@_V1", IdParam, UserParamValue, NextNoParam);
                            }
                            return NewNo;
                        });
                    case 'G':
                        return _con.ExecFunc(dbCommand => {
                            // 'G' only reads, matching ID, the caller's USERID and the
                            // dateperiod(now()) condition, and it returns the counter without
                            // incrementing it.
                            var ScalarResult = TConnection.NewScalar(dbCommand, "select COUNTER from " + table + " where ID=@_V1 and dateperiod(now()) AND USERID=@_V2", IdParam, UserParamValue);

                            int NewNo = ScalarResult == null ? 1 : Convert.ToInt32(ScalarResult);

                            // This branch is taken when no row matched or when the stored counter
                            // is already 1, and it then writes COUNTER=1 for the ID.
                            if (NewNo == 1)
                            {
                                using (Lock.WriteLock())
                                {
                                    TConnection.NewNonQuery(dbCommand, "update " + table + " set COUNTER=1,USERID=@_V2 where ID=@_V1",
                                        IdParam, UserParamValue);
                                }
                            }
                            return NewNo;
                        });
                    // 'S' replaces the row for the ID with one holding the caller's user and the
                    // given nextNo, which is then returned as is.
                    case 'S':
                        return _con.ExecFunc(dbCommand => {
                            NextNoParam.Value = nextNo;
                            using (Lock.WriteLock())
                            {
                                TConnection.NewNonQuery(dbCommand, "delete from " + table + " where ID=@_V1", IdParam);
                                TConnection.NewNonQuery(dbCommand, "insert into " + table + " (ID,USERID,COUNTER) VALUES(@_V1,@_V2,@_V3)", IdParam, UserParamValue,
                                   NextNoParam);
                            }
                            return nextNo;
                        });
                }
                return 0;
            });

        }



        /// <summary>
        /// Runs a client-supplied SELECT and returns JSON TableData, or "1" plus the error text, or
        /// a plain message when a column type is not recognized.
        /// </summary>
        public string Query(string str)
        {
            try
            {
                var req = Jil.JSON.Deserialize<RequestQuery>(str);

                // The SQL arrives Base64-encoded and is then passed through DecryptXpr before it
                // is run.
                string sql = DecryptXpr(Base64Encoder.FromBase64String(req.Sql), 0, -1);

                var pars = GenParams(req.Pars, req.Values);

                using (new PooledReader(_con, out MySqlDataReader red, sql, pars))
                {
                    StringBuilder sb = new StringBuilder();
                    int fldCount;
                    // Per-column arrays: Lengths and Decimals go to the client, while Filled marks
                    // non-BLOB columns and Converted marks columns that are sent via ToString
                    // rather than as T/F.
                    int[] Lengths = new int[red.FieldCount];
                    char[] Decimals = new char[red.FieldCount];
                    bool[] Filled = new bool[red.FieldCount];
                    bool[] Converted = new bool[red.FieldCount];
                    DataTable sch = red.GetSchemaTable();
                    fldCount = sch.Rows.Count;
                    for (int i = 0; i < fldCount; i++)
                    {
                        sb.Append("," + sch.Rows[i][0]?.ToString());
                        // The last four characters of schema column 11 select the type branch, and
                        // a value shorter than four characters throws and ends in the catch.
                        string a = sch.Rows[i][11].ToString();
                        a = a.Substring(a.Length - 4);
                        Converted[i] = true;
                        Filled[i] = true;
                        switch (a)
                        {
                            case "VARC":
                                sb.Append("|C");
                                // For character and DATE columns the width comes from schema
                                // column 2, while NUME and FLOA take width and scale from columns
                                // 3 and 4.
                                Lengths[i] = (Int32)sch.Rows[i][2]; //kolon boyu
                                break;
                            case "HARC":
                                sb.Append("|C");
                                break;
                            case "DATE":
                                sb.Append("|T");
                                Lengths[i] = (Int32)sch.Rows[i][2]; // 4 or 10
                                break;
                            case "TIME":
                                sb.Append("|T");
                                break;
                            case "NEWD":
                                sb.Append("|T");
                                break;
                            case "NUME":
                                sb.Append("|N");
                                Lengths[i] = (Int32)sch.Rows[i][3];
                                // The scale is stored as a character whose code equals the scale,
                                // so 2 decimals becomes char 2 in the Decimals string.
                                Decimals[i] = (char)(Int32)sch.Rows[i][4];
                                break;
                            case "LOGI":
                                sb.Append("|L");
                                Converted[i] = false;
                                break;
                            case "BIGI":
                                int sz = (int)sch.Rows[i][2];
                                Lengths[i] = sz;
                                // The size from column 2 picks the letter: 2 gives N, 4 gives I, 8
                                // gives N, and 11 or more gives Q.
                                if (sz < 3)
                                    sb.Append("|N"); //0
                                else if (sz < 5)
                                    sb.Append("|I"); //int16
                                else if (sz < 10)
                                    sb.Append("|N");
                                else
                                    sb.Append("|Q"); // int64
                                break;
                            case "FLOA":
                                sb.Append("|N");
                                Lengths[i] = (Int32)sch.Rows[i][3];
                                Decimals[i] = (char)(Int32)sch.Rows[i][4];
                                break;
                            case "BLOB":
                                sb.Append("|B");
                                // BLOB columns skip ToString and are read as bytes in the row
                                // loop.
                                Filled[i] = false;
                                break;
                            default:
                                // An unknown type suffix ends the call with this text, which does
                                // not start with "1".
                                return "Bilinmeyen SQL Deyimi : " + a;
                        }
                    }

                    // Drops the leading comma, so ",ID|N,NAME|C" becomes "ID|N,NAME|C".
                    string fields = sb.ToString(1, sb.Length - 1);
                    List<string[]> Recs = new List<string[]>();
                    while (red.Read())
                    {
                        string[] arr = new string[fldCount];
                        for (int i = 0; i < fldCount; i++)
                        {
                            string sbb;
                            if (Filled[i])
                            {
                                // Logical columns are cast to bool and sent as "T" or "F"; all
                                // others use the value's ToString.
                                if (Converted[i])
                                    sbb = red[i].ToString();
                                else
                                    sbb = (bool)red[i] ? "T" : "F";
                            }
                            else
                            {
                                sbb = "";
                                // Any failure while reading the bytes leaves the value as an empty
                                // string instead of failing the whole query.
                                try
                                {
                                    // Passing a null buffer returns the field length, so the
                                    // buffer can be sized exactly before the second read.
                                    long tam = red.GetBytes(i, 0, null, 0, 0);
                                    if (tam > 0)
                                    {
                                        var buf = new byte[tam];
                                        red.GetBytes(i, 0, buf, 0, (int)tam);
                                        sbb = Base64Encoder.ToBase64String(buf);
                                    }
                                }
                                catch { }
                            }
                            arr[i] = sbb;
                        }
                        Recs.Add(arr);
                    }
                    // Every row is gathered in memory before one JSON document is serialized.
                    return Jil.JSON.Serialize<TableData>(new TableData
                    {
                        Fields = fields,
                        Widths = Lengths,
                        Decimals = new string(Decimals),
                        FieldCount = fldCount,
                        Rows = Recs,
                    });

                }
            }
            catch (Exception e)
            {
                return GenException(e);
            }

        }
        /// <summary>
        /// Runs a client-supplied statement built the same way as in Query and returns the affected
        /// row count as text; the last insert id is discarded.
        /// </summary>
        public string NonQuery(string str)
        {
            try
            {
                var req = Jil.JSON.Deserialize<RequestQuery>(str);

                string sql = DecryptXpr(Base64Encoder.FromBase64String(req.Sql), 0, -1);

                var pars = GenParams(req.Pars, req.Values);

                _con.ExecNonQuery(sql, out long _lastId, out int _rowsAff, pars);

                return _rowsAff.ToString();
            }
            catch (Exception e)
            {
                return GenException(e);
            }
        }
        #region Data Functions
        public string GetWAvg(string str)
        {
            try
            {
                var pars = Base64Encoder.FromBase64(str).Split(',');

             
                // pars holds subject, level, period and a flag, where a flag of "0" sets
                // IgnoreCurr to true and any other number sets it to false.
                double wavg = Grade.GetWAvg(_con, new RequestIndividualGrades
                {
                    Sub = uint.Parse(pars[0]),
                    Level = byte.Parse(pars[1]),
                    Period = ushort.Parse(pars[2]),
                    IgnoreCurr = ushort.Parse(pars[3])==0,
                }); 

                return wavg.ToString();

            }
            catch(Exception e)
            {
                return GenException(e);
            }

        }


        #endregion

        #region Tools
        /// <summary>
        /// Only the first inner exception is added, after a newline.
        /// </summary>
        private string GenException(Exception e)
        {
            return "1" + e.Message + (e.InnerException == null ? string.Empty : "\n" + e.InnerException.Message);
        }
        /// <summary>
        /// True only for a non-empty name made of ASCII letters, digits, '_', '$' and '.', so
        /// "db.tbCounter" passes and "tb x" does not.
        /// </summary>
        private static bool IsSafeTableName(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z0-9_$.]+$");
        }
        /// <summary>
        /// Builds parameters from parallel lists: each entry in pars is a type letter followed by
        /// the parameter name, such as "C@name,N@age", and the value at the same position in vals
        /// is Base64.
        /// </summary>
        private MySqlParameter[] GenParams(string pars, string vals)
        {
            MySqlParameter[] @params;
            int pSize;
            string[] frms, pvals;
            // A null pars throws here, and vals must have at least as many entries as pars or the
            // loop throws.
            if (pars.Length != 0)
            {
                frms = pars.Split(',');
                pvals = vals.Split(',');
                pSize = frms.Length;
                @params = new MySqlParameter[pSize];
            }
            else
            {
                // With no formats the method returns null instead of an empty array.
                pvals = null;
                frms = null;
                pSize = 0;
                @params = null;
            }

            for (var i = 0; i < pSize; i++)
            {
                string frm = frms[i];
                char typ = frm[0];
                string key = frm.Substring(1);

                bool assigned = true;

                object val;

                switch (typ)
                {
                    case 'C':
                        {
                            val = Base64Encoder.FromBase64(pvals[i]);
                        }
                        break;
                    case 'N':
                        {
                            val = TConvert.ToDecimal(Base64Encoder.FromBase64(pvals[i]));
                        }
                        break;

                    case 'L':
                        {
                            val = TConvert.ToBool(Base64Encoder.FromBase64(pvals[i]));
                        }
                        break;
                    case 'T':
                        {
                            val = TConvert.ToDateTime(Base64Encoder.FromBase64(pvals[i]));
                        }
                        break;
                    case 'Q':
                        {
                            // 'Q' values are kept as the raw decoded bytes, while every other type
                            // is decoded to text and converted.
                            val = Convert.FromBase64String(pvals[i]);
                        }
                        break;
                    default:
                        {
                            // An unknown type letter is logged and leaves a null entry at that
                            // position in the returned array.
                            assigned = false;
                            val = null;
                            TFile.WriteLog("WARNING: Geçersiz Parametre Formatı: " + key + ":" + TConvert.Chr(typ));
                        }
                        break;
                }

                if (assigned)
                {
                    @params[i] = new MySqlParameter(key, val);
                }
            }

            return @params;
        }
        #endregion
        #endregion
    }
}
