/*
 * Exposes HTTP POST endpoints that run SQL against MySQL through one static TConnection shared by
 * every request, and always answer through Ok, either with data or with error text. XQuery and
 * XNonQuery take a JSON body: its Sql is passed through Base64Encoder.FromBase64String and
 * TSecurity.DecryptXpr, and ToParam builds its parameters from type codes and values. XCommand
 * takes a comma-separated body decoded by Base64Encoder.FromBase64. It dispatches on the first
 * character of the first field to counter, cache, receipt and absence handlers. Counter, receipt
 * and TorNo steps run inside TUtil.LockStr locks keyed by a string, so callers that use the same
 * key are serialized around those steps.
 */
using Jil;
using MySqlConnector;
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Web.Http;
using ValtaRia;
using System.Collections.Concurrent;

namespace ValtaRia
{
    public class XSqlController : ApiController
    {
        /// <summary>
        /// Same header fields as TableData but without Rows.
        /// </summary>
        public class TableHeader
        {
            public string Fields;
            public int[] Widths;
            public string Decimals;
            public int FieldCount;
        }

        /// <summary>
        /// Reply body of xquery: a column description plus every row rendered as strings.
        /// </summary>
        public class TableData
        {
            /// <summary>
            /// Column descriptors joined by '~': the name, then a type code with an optional size.
            /// For example, a String column Name of width 40 followed by a Boolean column Active
            /// gives "Name~C~5~Active~L".
            /// </summary>
            public string Fields;
            /// <summary>
            /// Size per column taken from the schema table; zero for Byte, Int64, MySqlDateTime,
            /// Boolean and Byte[] columns, whose cases set no width.
            /// </summary>
            public int[] Widths;
            /// <summary>
            /// One char per column, whose code is the schema scale for Int32 and Decimal columns
            /// and '\0' for all others.
            /// </summary>
            public string Decimals;
            public int FieldCount;
            /// <summary>
            /// One array per result row, with values in column order.
            /// </summary>
            public List<string[]> Rows;
        }

        /// <summary>
        /// JSON body shared by xquery and xnonquery.
        /// </summary>
        public class RequestXQuery
        {
            /// <summary>
            /// Base64 text that is decoded and then passed through TSecurity.DecryptXpr to give the
            /// statement.
            /// </summary>
            public string Sql;
            /// <summary>
            /// Comma-separated entries, each a type letter followed by the parameter name, such as
            /// "CName,NAmt".
            /// </summary>
            public string Pars;
            /// <summary>
            /// Comma-separated base64 values matched to Pars by position; base64 text has no
            /// commas, so splitting keeps the positions aligned.
            /// </summary>
            public string Values;
        }

        /// <summary>
        /// Error reply text: "EXC:" and the message, plus " || " and the inner message when there
        /// is one; deeper inner exceptions are not included.
        /// </summary>
        private string ToException(Exception e)
        {
            return "EXC:" + e.Message + (e.InnerException == null ? "" : " || " + e.InnerException.Message);
        }

        /// <summary>
        /// Turns parallel type and value lists into MySqlParameter objects, one slot per type
        /// entry. The first char of each entry picks the conversion: C gives decoded text, N gives
        /// ToDecimal, L gives ToBool, T gives ToDateTime, and Q gives raw bytes. The rest of the
        /// entry is the parameter name. Items needs at least as many entries as types, and every
        /// entry needs at least one char; otherwise indexing throws, which the calling endpoint
        /// turns into EXC text.
        /// </summary>
        private MySqlParameter[] ToParam(string types, string items)
        {
            int n;
            MySqlParameter[] result;
            string[] xtypes, xitems;

            // An empty type list means no parameters: n stays 0, the loop is skipped and null is
            // returned.
            if(types.Length == 0)
            {
                n = 0;
                xtypes = null;
                xitems = null;
                result = null;
            }
            else
            {
                xtypes = types.Split(',');
                xitems = items.Split(',');
                n = xtypes.Length;
                result = new MySqlParameter[n];
            }

            for(int i = 0; i < n; i++)
            {
                string s;
                char t;
                object v;
                bool valid;

                s = xtypes[i];
                // The type letter is taken off the front, and what remains is used unchanged as
                // the parameter name; "NAmt" gives the name "Amt" with a decimal value.
                t = s[0];
                s = s.Substring(1);
                valid = true;
                switch(t)
                {
                    case 'C':
                        v = Base64Encoder.FromBase64(xitems[i]);
                        break;

                    case 'N':
                        v = Base64Encoder.FromBase64(xitems[i]).ToDecimal();
                        break;

                    case 'L':
                        v = Base64Encoder.FromBase64(xitems[i]).ToBool();
                        break;

                    case 'T':
                        v = Base64Encoder.FromBase64(xitems[i]).ToDateTime();
                        break;

                    case 'Q':
                        // Binary values skip text decoding and go straight from standard base64 to
                        // a byte array.
                        v = Convert.FromBase64String(xitems[i]);
                        break;

                    // An unknown letter is logged and its slot in result stays null, while the
                    // other parameters are still built.
                    default:
                        valid = false;
                        v = null;
                        TFile.WriteLog("Invalid data type: " + s + "   " + TConvert.Chr(t) + " found." );
                        break;
                }

                if(valid)
                {
                    result[i] = new MySqlParameter(s, v);
                }
            }

            return result;
        }

        /// <summary>
        /// Replies with the value of TApp.Database.
        /// </summary>
        [HttpPost, Route("xdatabase")]
        public async Task<IHttpActionResult> XDatabase()
        {
            try
            {
                await Task.CompletedTask;
                return Ok(TApp.Database);
            }
            catch(Exception e)
            {
                return Ok(ToException(e));
            }
        }

        [HttpPost, Route("xcommand")]
        public async Task<IHttpActionResult> XCommand()
        {
            string result;
            string[] data;
            char cmd;

            try
            {
                // Fields are positional after decoding; the first char of field 0 selects the
                // command.
                data = Base64Encoder.FromBase64(await Request.Content.ReadAsStringAsync()).Split(',');
                cmd  = data[0][0];
                switch(cmd)
                {
                    // The three counter commands share fields: table, id, user and nextNo. The
                    // letter goes on to IncGetNo to choose read, increment or set, and nextNo
                    // matters only for S. The reply is the resulting number as text.
                    case 'G':   // GetNo
                    case 'I':   // IncGetNo
                    case 'S':   // SetNo
                        {
                            string table;
                            int id, user, nextNo;

                            table  = data[1];
                            id     = data[2].ToInt();
                            user   = data[3].ToInt();
                            nextNo = data[4].ToInt();
                            result = IncGetNo(table, id, user, data[0][0], nextNo).ToString();
                            return Ok(result);
                        }

                    // Finds the person for matricSub and year through Enroll.GetEnrollNo and
                    // removes that person from Lookup.EnrollNoCache; the reply is the empty string
                    // after the switch.
                    case 'E':   // Enroll No Cache
                        {
                            uint matricSub;
                            ushort year;
                            uint person;

                            matricSub = data[1].ToUInt();
                            year      = data[2].ToUShort();
                            person    = Enroll.GetEnrollNo(xtrn, matricSub, year);
                            Lookup.EnrollNoCache.Delete(person);
                        }
                        break;

                    // Reads the person's LastId from people and passes it to TFile.RebuildCache
                    // for PersonSeq.cache under AppDir/Cache.
                    case 'P':   // PersonSeq Cache
                        {
                            uint personId, lastId;
                            MySqlParameter PId;

                            personId = data[1].ToUInt();
                            PId      = TConnection.Parameter("PId", MySqlDbType.UInt32, personId);
                            lastId   = xtrn.ExecScalar("select `LastId` from `people` where `PersonID`=@PId limit 1", PId).ToUInt();
                            TFile.RebuildCache(xtrn, TApp.Database + ".People", "PersonSeq", Path.Combine(TApp.AppDir, "Cache", "PersonSeq.cache"), lastId);
                        }
                        break;

                    // Replies with the number from NewReceiptNo as decimal text.
                    case 'R':   // New Receipt No
                        {
                            byte docType, campusId;
                            ushort userId;
                            uint newNo;

                            docType  = data[1].ToByte();
                            campusId = data[2].ToByte();
                            userId   = data[3].ToUShort();
                            newNo    = NewReceiptNo(docType, campusId, userId);
                            return Ok(newNo.ToString());
                        }

                    // Fields, in order: master number, person, user, account type, mode, amount
                    // and which. Duplicate receipts under the same MasterNo are trimmed before
                    // Account.PostReceipt runs.
                    case 'T':   // New Received
                        {
                            uint no, personId;
                            ushort userId, year;
                            byte accType, mode;
                            byte which;
                            int amount;
                            MySqlParameter MNo;

                            no       = data[1].ToUInt();
                            personId = data[2].ToUInt();
                            userId   = data[3].ToUShort();
                            accType  = data[4].ToByte();
                            mode     = data[5].ToByte();
                            amount   = data[6].ToInt();
                            which    = data[7].ToByte();
                            MNo      = TConnection.Parameter("MNo", MySqlDbType.UInt32, no);


                            uint firstTime;
                            int  recordCount;

                            firstTime   = 0u;
                            recordCount = 0;
                            // The aggregate query returns one row even when nothing matches, with
                            // a count of 0, so the delete below is skipped.
                            using(new PooledReader(xtrn, out MySqlDataReader r, "select min(`Time`), count(*) from `Receipts` where `MasterNo`=@MNo limit 1", MNo))
                            {
                                if(r.Read())
                                {
                                    firstTime   = r[0].ToUInt();
                                    recordCount = r[1].ToInt();
                                }
                            }

                            // Keeps only the rows carrying the earliest Time. With times 100, 100
                            // and 105, min is 100 and count is 3, so the 105 row is deleted and
                            // both 100 rows stay.
                            if(recordCount > 1)
                            {
                                xtrn.ExecNonQuery("delete from `Receipts` where `MasterNo`=@MNo and `Time`!=@FirstTime", MNo, TConnection.Parameter("FirstTime", MySqlDbType.UInt32, firstTime));
                            }

                            Account.PostReceipt(xtrn, no, personId, userId, accType, mode, amount, which);
                        }
                        break;

                    // lvl 0 replies "Par,Absent" from People, or a new TorNo when the person has
                    // no row. lvl -1 always makes a new TorNo. lvl above 0 gets or creates a
                    // PeopleTorNo row for that level. Any other negative level replies with an
                    // empty string.
                    case 'A':   // PAR/Absence
                        {
                            uint pid;
                            int lvl;

                            pid = data[1].ToUInt();
                            lvl = data[2].ToInt();
                            if(lvl == 0)
                            {
                                MySqlParameter P1;

                                P1 = TConnection.Parameter("P1", MySqlDbType.UInt32, pid);
                                using(new PooledReader(xtrn, out MySqlDataReader r1, "select `Par`, `Absent` from `People` where `PersonID`=@P1 limit 1", P1))
                                {
                                    if(r1.Read())
                                    {
                                        return Ok(r1.GetInt32(0).ToString() + "," + r1.GetInt32(1).ToString());
                                    }
                                }

                                return Ok(NewTorNo(pid));
                            }
                            else
                            {
                                if(lvl == -1)
                                {
                                    return Ok(NewTorNo(pid));
                                }
                                else
                                {
                                    if(lvl > 0)
                                    {
                                        MySqlParameter P, L;
                                        string oPAR;

                                        P    = TConnection.Parameter("P", MySqlDbType.UInt32, pid);
                                        L    = TConnection.Parameter("L", MySqlDbType.Int32, lvl);
                                        // Uses the same "PeopleTorNo" lock key as NewTorNo, so
                                        // this select-then-insert and NewTorNo's insert do not
                                        // interleave for callers that share the lock. A missing
                                        // row is created with TDateTime.NowInt as its TorNo. For
                                        // level 2 the reply is "2," followed by that value.
                                        oPAR = TUtil.LockStr.WriteLock("PeopleTorNo", () =>
                                        {
                                            object o;

                                            o = xtrn.ExecScalar("select `TorNo` from `PeopleTorNo` where `PersonID`=@P and `Level`=@L limit 1", P, L);
                                            if(o == null)
                                            {
                                                int t;
                                                MySqlParameter N;


                                                t = TDateTime.NowInt();
                                                N = TConnection.Parameter("N", MySqlDbType.Int32, t);
                                                xtrn.ExecNonQuery("insert into `PeopleTorNo` set `PersonID`=@P, `Level`=@L, `TorNo`=@N", P, L, N);
                                                return lvl.ToString() + "," + t.ToString();
                                            }

                                            return lvl.ToString() + "," + Convert.ToInt32(o).ToString();
                                        });

                                        return Ok(oPAR);
                                    }
                                    else
                                    {
                                        return Ok(string.Empty);
                                    }
                                }
                            }
                        }

                    // Reply for any command letter not handled above.
                    default:
                        return Ok("SErr: Invalid cmd537");
                }

                // Reached only by E, P and T after their break; an empty string signals success.
                return Ok(string.Empty);
            }
            catch(Exception e)
            {
                return Ok(ToException(e));
            }
        }

        /// <summary>
        /// Under the "PeopleTorNo" write lock, takes the highest TorNo in People over PersonID sub
        /// through sub+99, adds 1, and inserts it into PeopleTorNo for sub together with the
        /// current NowInt time. It replies "TorNo,time"; for example, a max of 7 in range 500 to
        /// 599 inserts 8 and replies "8,t". Pase, maxTorNo and t are declared outside the lambda
        /// and assigned inside it.
        /// </summary>
        public string NewTorNo(uint sub)
        {
            int maxTorNo, t;
            MySqlParameter Pase;

            return TUtil.LockStr.WriteLock("PeopleTorNo", () =>
            {
                object o;

                Pase     = TConnection.Parameter("Pase", MySqlDbType.UInt32, sub);
                o        = xtrn.ExecScalar("select max(`TorNo`) from `People` where `PersonID` between @Pase and @Pase+99", Pase);
                maxTorNo = o.ToInt() + 1;
                t        = TDateTime.NowInt();
                xtrn.ExecNonQuery("insert into `PeopleTorNo` (`PersonID`, `TorNo`, `Time`) values (@Pase, @T, @M)", Pase, TConnection.Parameter("T", MySqlDbType.Int32, maxTorNo), TConnection.Parameter("M", MySqlDbType.Int32, t));
                return maxTorNo.ToString() + "," + t.ToString();
            });
        }

        /// <summary>
        /// Picks a receipt number for a document type and campus under a lock keyed by both, padded
        /// to fixed width. docType 3 and campus 12 give "SchRcpTyp0300012". Under the upgradeable
        /// read lock, the current max No is returned unchanged when a max exists and the Time
        /// lookup for that number returns null. Otherwise the lock is upgraded, max+1 is computed,
        /// the user's runno row is updated with it, and that value is returned.
        /// </summary>
        public uint NewReceiptNo(byte docType, byte campusId, ushort userId)
        {
            MySqlParameter DocType, CampusId, UserId, iNewNo;
            string commonId;

            DocType  = TConnection.Parameter("DocType", MySqlDbType.UByte, docType);
            CampusId = TConnection.Parameter("CampusId", MySqlDbType.UByte, campusId);
            UserId   = TConnection.Parameter("UserId", MySqlDbType.UInt16, userId);
            iNewNo   = TConnection.Parameter("NewNo", MySqlDbType.UInt32, 0);
            return TUtil.LockStr.UpgradeableReadLock("SchRcpTyp" + docType.ToString().PadLeft(2, '0') + campusId.ToString().PadLeft(5, '0'), (l) =>
            {
                uint newNo;
                string com;
                object o;

                // Campus 0 adds no campus filter, so receipts of every campus count toward the
                // max.
                com = (campusId == 0) ? string.Empty : "and `CampusId`=@CampusId";
                o   = xtrn.ExecScalar(string.Format("select max(`No`) from `Receipts` where `DocType`=@DocType {0}", com), DocType, CampusId, UserId);
                if(o != null && o != DBNull.Value)
                {
                    newNo = o.ToUInt();
                    iNewNo.Value = newNo;
                    // The number is appended without a leading space; com already starts with
                    // "and", and the SQL still parses because a parameter name ends the previous
                    // token.
                    if(xtrn.ExecScalar("select `Time` from `Receipts` where `DocType`=@DocType and `No`=@NewNo " + com, DocType, iNewNo, CampusId) == null)
                    {
                        return newNo;
                    }
                }

                using(l.WriteLock())
                {
                    // The max is queried again after taking the write lock, and this value plus
                    // one becomes the returned number.
                    newNo = xtrn.ExecScalar("select max(`No`) from `Receipts` where `DocType`=@DocType " + com, DocType, CampusId).ToUInt() + 1u;
                    // For campus 0 both fragments are empty, so runno is updated only by DocType
                    // and UserId; for other campuses CampusId is set and also matched.
                    commonId = (campusId == 0) ? string.Empty : "`CampusId`=@CampusId,";
                    var com2 = (campusId == 0) ? string.Empty : " and `CampusId`=@CampusId";
                    iNewNo.Value = newNo;
                    xtrn.ExecNonQuery(string.Format("update `runno` set {0} `Date`=utc_date(), `Time`=utc_time(), `No`=@NewNo where `DocType`=@DocType {1} and `UserId`=@UserId", commonId, com2), DocType, CampusId, UserId, iNewNo);

                    return newNo;
                }
            });
        }


        public int IncGetNo(string table, int id, int user, char cmd, int nextNo = 0)
        {
            MySqlParameter Id, User, NextNo;
            string name;

            Id     = TConnection.Parameter("Id", MySqlDbType.Int32, id);
            User   = TConnection.Parameter("User", MySqlDbType.Int16, user);
            NextNo = TConnection.Parameter("NextNo", MySqlDbType.Int32, nextNo);
            // Doubling backticks keeps the table name within the quoted identifier; a null table
            // gives a null name.
            name   = table?.Replace("`", "``");

            return TUtil.LockStr.UpgradeableReadLock(table, (l) =>
            {
                switch(cmd)
                {
                    case 'I':
                        return xtrn.ExecFunc((command) =>
                        {
                            object o;
                            int newNo;

                            o     = TConnection.NewScalar(command, "select `No` from `" + name + "` where `ID`=@Id for update", Id);
                            newNo = (o == null) ? 1 : Convert.ToInt32(o) + 1;
                            using(l.WriteLock())
                            {
                                NextNo.Value = newNo;
                                TConnection.NewNonQuery(command, "replace `" + name + "` set `ID`=@Id, `User`=@User, `No`=@NextNo", Id, User, NextNo);
                            }
                            return newNo;
                        });

                    case 'G':
                        return xtrn.ExecFunc((command) =>
                        {
                            object o;
                            int newNo;

                            o     = TConnection.NewScalar(command, "select `No` from `" + name + "` where `ID`=@Id and `User`=@User for update", Id, User);
                            // A stored value other than 1 is returned as is with no write, so
                            // repeated G calls return the same number.
                            newNo = (o == null) ? 1 : Convert.ToInt32(o);
                            // A first read returns 1 and leaves 2 behind, so the next G call
                            // returns 2. A row that already holds 1 is also rewritten to 2.
                            if(newNo == 1)
                            {
                                using(l.WriteLock())
                                {
                                    TConnection.NewNonQuery(command, "replace `" + name + "` set `No`=2, `ID`=@Id, `User`=@User", Id, User);
                                }
                            }
                            return newNo;
                        });

                    case 'S':
                        return xtrn.ExecFunc((command) =>
                        {
                            NextNo.Value = nextNo;
                            using(l.WriteLock())
                            {
                                // Every row for the ID is deleted first, so rows with other User
                                // values do not survive next to the new one.
                                TConnection.NewNonQuery(command, "delete from `" + name + "` where `ID`=@Id", Id);
                                TConnection.NewNonQuery(command, "replace `" + name + "` set `ID`=@Id, `User`=@User, `No`=@NextNo", Id, User, NextNo);
                            }
                            return nextNo;
                        });

                    default:
                        return 0;
                }
            });
        }

        /// <summary>
        /// One connection object shared by every endpoint and helper in this controller, across all
        /// requests.
        /// </summary>
        private static readonly TConnection xtrn = new TConnection();


        // this one is used to wrap query that returns resultset
        [HttpPost, Route("xquery")]
        public async Task<IHttpActionResult> XQuery()
        {
            try
            {
                RequestXQuery data;
                string rxs;
                MySqlParameter[] pars;

                // Reads the JSON body, recovers the SQL text, builds parameters, and opens a
                // pooled reader that is disposed when the using block ends.
                data = Jil.JSON.Deserialize<RequestXQuery>(await Request.Content.ReadAsStringAsync());
                rxs  = TSecurity.DecryptXpr(Base64Encoder.FromBase64String(data.Sql));
                pars = ToParam(data.Pars, data.Values);
                using(new PooledReader(xtrn, out MySqlDataReader r, rxs, pars))
                {
                    var sbd = new StringBuilder();
                    int n;
                    int[] widths = new int[r.FieldCount];
                    char[] decs = new char[r.FieldCount];
                    bool[] isDate = new bool[r.FieldCount];
                    bool[] validTypes = new bool[r.FieldCount];
                    // One schema row per result column; the code reads index 0 as the column name,
                    // index 11 as its Type, and indexes 2, 3 and 4 as size, precision and scale.
                    System.Data.DataTable dt = r.GetSchemaTable();
                    n = dt.Rows.Count;

                    for(int i = 0; i < n; i++) // column count
                    {
                        sbd.Append("~" + dt.Rows[i][0].ToString());

                        string dataType = ((Type)dt.Rows[i][11]).Name;

                        // Despite its name, isDate true only means "render with ToString". Boolean
                        // clears it to get T/F, and Byte[] clears validTypes to get base64.
                        isDate[i] = true;
                        validTypes[i] = true;
                        switch(dataType)
                        {
                            case "SByte":   sbd.Append("~C~3"); widths[i] = (int)dt.Rows[i][2]; break;
                            case "Byte":    sbd.Append("~C~2"); break;
                            case "Int16":   sbd.Append("~C~4"); widths[i] = (int)dt.Rows[i][2]; break;
                            // Int32 and Decimal share the code C~5 and keep precision as width and
                            // scale as a char code; a scale of 2 is stored as char 2.
                            case "Int32":   sbd.Append("~C~5"); widths[i] = (int)dt.Rows[i][3]; decs[i] = (char)(int)dt.Rows[i][4]; break;
                            case "Int64":   sbd.Append("~C~10"); break;
                            case "Decimal": sbd.Append("~C~5"); widths[i] = (int)dt.Rows[i][3]; decs[i] = (char)(int)dt.Rows[i][4]; break;
                            // Size buckets for strings: under 5 gives C~2 (both branches), 5 to 9
                            // gives C~3, and 10 or more gives C~5. A width of 8 therefore appends
                            // "~C~3".
                            case "String":
                                {
                                    int w; // width

                                    w = (int)dt.Rows[i][2];
                                    widths[i] = w;
                                    if(w < 3)
                                    {
                                        sbd.Append("~C~2");
                                    }
                                    else
                                    {
                                        if(w < 5)
                                        {
                                            sbd.Append("~C~2");
                                        }
                                        else if(w < 10)
                                        {
                                            sbd.Append("~C~3");
                                        }
                                        else
                                        {
                                            sbd.Append("~C~5");
                                        }
                                    }

                                    break;
                                }
                            case "MySqlDateTime": sbd.Append("~C~20"); break;
                            case "Boolean":  sbd.Append("~L"); isDate[i] = false; break;
                            case "Byte[]":   sbd.Append("~Q"); validTypes[i] = false; break;  // blob
                            // Any other column type ends the request with an error text naming the
                            // type, before any row is read.
                            default:
                                {
                                    return Ok("AS060:DATATYPE:" + dataType + ".");
                                }
                        }
                    }

                    // skip the 1st '~'
                    var shs = sbd.ToString(1, sbd.Length - 1);

                    var rows = new List<string[]>();

                    // Each value is rendered by its column's flags: ToString, "T"/"F" for Boolean,
                    // or base64 for blobs.
                    while(r.Read())
                    {
                        string[] sa1;
                        sa1 = new string[n];

                        for(int i = 0; i < n; i++)
                        {
                            string ss;
                            if(validTypes[i])
                            {
                                if(isDate[i])
                                {
                                    ss = r[i].ToString();
                                }
                                else
                                {
                                    ss = (bool)r[i] ? "T" : "F";
                                }
                            }
                            else
                            {
                                // The first GetBytes call, with a null buffer, returns the total
                                // length, and the second copies the data. Empty blobs and any read
                                // exception leave an empty string, so a single bad blob does not
                                // fail the reply.
                                ss = "";
                                try
                                {
                                    long bytesCount;

                                    bytesCount = r.GetBytes(i, 0, null, 0, 0);
                                    if(bytesCount > 0)
                                    {
                                        byte[] bytes = new byte[bytesCount];
                                        r.GetBytes(i, 0, bytes, 0, (int)bytesCount);
                                        ss = ValtaRia.Base64Encoder.ToBase64String(bytes);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            sa1[i] = ss;
                        }

                        rows.Add(sa1);
                    }

                    TableData tableData = new TableData()
                    {
                        Fields = shs,
                        Widths = widths,
                        Decimals = new string(decs),
                        FieldCount = n,
                        Rows = rows
                    };

                    // TableData is returned through Ok as the response body.
                    return Ok(tableData);
                }
            }
            catch(Exception e)
            {
                return Ok(ToException(e));
            }
        }

        [HttpPost, Route("xnonquery")]
        public async Task<IHttpActionResult> XNonQuery()
        {
            try
            {
                RequestXQuery data;
                string rxs;
                MySqlParameter[] pars;

                // Decodes the body the same way as XQuery, then runs the statement and replies
                // with the last insert id as text.
                data = Jil.JSON.Deserialize<RequestXQuery>(await Request.Content.ReadAsStringAsync());
                rxs  = TSecurity.DecryptXpr(Base64Encoder.FromBase64String(data.Sql));
                pars = ToParam(data.Pars, data.Values);
                xtrn.ExecNonQuery(rxs, out long lastId, out int ra, pars);
                return Ok(lastId.ToString());
            }
            catch(Exception e)
            {
                return Ok(ToException(e));
            }
        }

        [HttpPost, Route("xgetwavg")]
        public async Task<IHttpActionResult> XGetWAvg()
        {
            try
            {
                string[] s;

                // The decoded body holds Sub, Level, Period and a flag, comma-separated;
                // "1200,3,5,0" gives Sub 1200, Level 3, Period 5 and IgnoreCurr true. Parse errors
                // are caught and returned as EXC text.
                s = Base64Encoder.FromBase64(await Request.Content.ReadAsStringAsync()).Split(',');
                return Ok(Grade.GetWAvg(xtrn, new RequestIndividualGrades() { Sub = uint.Parse(s[0]), Level = byte.Parse(s[1]), Period = ushort.Parse(s[2]), IgnoreCurr = ushort.Parse(s[3]) == 0 }).ToString());
            }
            catch(Exception e)
            {
                return Ok(ToException(e));
            }
        }
    }
}
