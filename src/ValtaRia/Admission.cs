/*
 * Handles entrance-exam admission work against a MySQL database through the TConnection helpers,
 * with every SQL text and parameter name taken from ResourceStrings. CountEntExam runs a single
 * count query. PassExamScore is the main path. When the request carries no student id, it reads
 * the application row, creates a login account with CreateStudAcct, copies the row's fields and
 * uploaded documents into student records, and then records the score. Otherwise it records only
 * the score. CreateStudAcct relies on ParseIDNoFormat and the two ParseBracketedCode overloads to
 * pick the next unused account code. FailEntExamScore writes a failing score on its own, and
 * EntExamSchedRec is a MessagePack record for one exam schedule.
 */
using System;
using System.Data.Common;
using System.IO;
using MessagePack;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia
{
    public static partial class Admission
    {
        #region Apply

        /// <summary>
        /// Returns the scalar result of one query, converted with Convert.ToInt32, so a null scalar
        /// gives 0. The date binds as Int32 and the schedule and applicant ids as UInt32, in that
        /// order.
        /// </summary>
        public static int CountEntExam
            (TConnection conn, int examDate, uint examSched, uint appId)
        {
            return Convert.ToInt32(conn.ExecScalar(ResourceStrings.LookupString(2456),
                TConnection.Parameter(ResourceStrings.LookupString(2367), MySqlDbType.Int32, examDate),
                TConnection.Parameter(ResourceStrings.LookupString(2356), MySqlDbType.UInt32, examSched),
                TConnection.Parameter(ResourceStrings.LookupString(2346), MySqlDbType.UInt32, appId)));
        }

        #endregion Apply

        #region Registrar

        /// <summary>
        /// Returns a student id, and there are four cases. It is 0 when no application row is found
        /// or the name check in CreateStudAcct rejects the applicant. It is the id already stored
        /// on the row when there is one. It is the new account id after a successful creation. When
        /// data.Sub is nonzero, that id comes back after the score update. conn serves the reader
        /// and file uploads, while cm carries the inserts and updates.
        /// </summary>
        public static uint PassExamScore(TConnection conn, MySqlCommand cm, RequestPassEntExamScore data)
        {
            // Starts from the request's Sub, where zero means no student account is linked yet and
            // the creation branch below runs.
            uint studId = data.Sub;
            var pAppId = TConnection.Parameter(ResourceStrings.LookupString(2345), MySqlDbType.UInt32, data.Id);
            var pStudId = TConnection.Parameter(ResourceStrings.LookupString(2340), MySqlDbType.UInt32, studId);
            var pLevel = TConnection.Parameter(ResourceStrings.LookupString(2331), MySqlDbType.UByte, data.Level);
            var pDept = TConnection.Parameter(ResourceStrings.LookupString(2325), MySqlDbType.UByte, data.Dept);
            var pCourse = TConnection.Parameter(ResourceStrings.LookupString(2318), MySqlDbType.UInt16, data.Course);
            var pCurr = TConnection.Parameter(ResourceStrings.LookupString(2313), MySqlDbType.UInt16, data.Curr);
            var pPeriod = TConnection.Parameter(ResourceStrings.LookupString(2306), MySqlDbType.UInt16, data.Period);
            var pExamScore = TConnection.Parameter(ResourceStrings.LookupString(2429), MySqlDbType.UInt16, data.ExamScore);
            var pExamRemark = TConnection.Parameter(ResourceStrings.LookupString(2419), MySqlDbType.UByte, data.ExamRemark);
            var pUserId = TConnection.Parameter(ResourceStrings.LookupString(2406), MySqlDbType.UInt16, data.User);
            // One timestamp, the current local time passed through TConvert.ToInt, shared by the
            // document rows and the main insert.
            var pModifyDate = TConnection.Parameter(ResourceStrings.LookupString(2403), MySqlDbType.Int32, TConvert.ToInt(DateTime.Now));

            // Generated before the branch so that the same six digits feed both stored forms:
            // Hash256 inside CreateStudAcct, and EncryptSimple in the final update of a newly
            // created account.
            string password = TRandom.GetDigits(6);

            #region Create Student Account

            if (studId == 0)
            {
                // These parameters start as zero or empty and are filled from the application row
                // only when an account is really created. pCol49 is reused later to carry the
                // encrypted password.
                var pType = TConnection.Parameter(ResourceStrings.LookupString(2396), MySqlDbType.UByte, 0);
                var pTypeInverse = TConnection.Parameter(ResourceStrings.LookupString(2387), MySqlDbType.UByte, 0);
                var pCol52 = TConnection.Parameter(ResourceStrings.LookupString(2379), MySqlDbType.UByte, 0);
                var pSex = TConnection.Parameter(ResourceStrings.LookupString(2368), MySqlDbType.UByte, 0);
                var pCol6 = TConnection.Parameter(ResourceStrings.LookupString(2236), MySqlDbType.UByte, 0);
                var pCol7 = TConnection.Parameter(ResourceStrings.LookupString(2224), MySqlDbType.UInt16, 0);
                var pCol8 = TConnection.Parameter(ResourceStrings.LookupString(2217), MySqlDbType.Int32, 0);
                var pCol9Id = TConnection.Parameter(ResourceStrings.LookupString(2207), MySqlDbType.UInt16, 0);
                var pCol10 = TConnection.Parameter(ResourceStrings.LookupString(2194), MySqlDbType.UByte, 0);
                var pCol11 = TConnection.Parameter(ResourceStrings.LookupString(2182), MySqlDbType.UInt16, 0);
                var pCol12 = TConnection.Parameter(ResourceStrings.LookupString(2295), MySqlDbType.UInt16, 0);
                var pCol13Id = TConnection.Parameter(ResourceStrings.LookupString(2280), MySqlDbType.UInt24, 0);
                var pCol11NameId = TConnection.Parameter(ResourceStrings.LookupString(2271), MySqlDbType.UInt24, 0);
                var pCol14 = TConnection.Parameter(ResourceStrings.LookupString(2259), MySqlDbType.VarChar, string.Empty);
                var pCol15 = TConnection.Parameter(ResourceStrings.LookupString(2242), MySqlDbType.UInt16, 0);
                var pCol16Id = TConnection.Parameter(ResourceStrings.LookupString(2107), MySqlDbType.UByte, 0);
                var pCol17 = TConnection.Parameter(ResourceStrings.LookupString(2101), MySqlDbType.UInt16, 0);
                var pCol18 = TConnection.Parameter(ResourceStrings.LookupString(2089), MySqlDbType.UInt16, 0);
                var pCol19 = TConnection.Parameter(ResourceStrings.LookupString(2079), MySqlDbType.UByte, 0);
                var pCol20 = TConnection.Parameter(ResourceStrings.LookupString(2069), MySqlDbType.VarChar, string.Empty);
                var pCol21 = TConnection.Parameter(ResourceStrings.LookupString(2060), MySqlDbType.VarChar, string.Empty);
                var pCol22 = TConnection.Parameter(ResourceStrings.LookupString(2052), MySqlDbType.VarChar, string.Empty);
                var pCol23 = TConnection.Parameter(ResourceStrings.LookupString(2173), MySqlDbType.VarChar, string.Empty);
                var pCol24Id = TConnection.Parameter(ResourceStrings.LookupString(2164), MySqlDbType.UInt16, 0);
                var pCol25 = TConnection.Parameter(ResourceStrings.LookupString(2158), MySqlDbType.UInt32, 0);
                var pCol26 = TConnection.Parameter(ResourceStrings.LookupString(2151), MySqlDbType.VarChar, string.Empty);
                var pCol27 = TConnection.Parameter(ResourceStrings.LookupString(2142), MySqlDbType.VarChar, string.Empty);
                var pCol28 = TConnection.Parameter(ResourceStrings.LookupString(2134), MySqlDbType.VarChar, string.Empty);
                var pCol29 = TConnection.Parameter(ResourceStrings.LookupString(2127), MySqlDbType.VarChar, string.Empty);
                var pCol30Id = TConnection.Parameter(ResourceStrings.LookupString(2118), MySqlDbType.UInt16, 0);
                var pCol31 = TConnection.Parameter(ResourceStrings.LookupString(2112), MySqlDbType.UInt32, 0);
                var pCol32 = TConnection.Parameter(ResourceStrings.LookupString(3001), MySqlDbType.VarChar, string.Empty);
                var pCol33 = TConnection.Parameter(ResourceStrings.LookupString(2992), MySqlDbType.UByte, 0);
                var pCol34 = TConnection.Parameter(ResourceStrings.LookupString(2983), MySqlDbType.VarChar, string.Empty);
                var pCol35 = TConnection.Parameter(ResourceStrings.LookupString(2974), MySqlDbType.UByte, 0);
                var pCol36Id = TConnection.Parameter(ResourceStrings.LookupString(2960), MySqlDbType.UInt16, 0);
                var pCol37Id = TConnection.Parameter(ResourceStrings.LookupString(2951), MySqlDbType.UInt16, 0);
                var pCol38 = TConnection.Parameter(ResourceStrings.LookupString(3070), MySqlDbType.UInt16, 0);
                var pCol39 = TConnection.Parameter(ResourceStrings.LookupString(3062), MySqlDbType.UByte, 0);
                var pCol40 = TConnection.Parameter(ResourceStrings.LookupString(3052), MySqlDbType.UInt16, 0);
                var pCol41 = TConnection.Parameter(ResourceStrings.LookupString(3046), MySqlDbType.UInt16, 0);
                var pCol42Id = TConnection.Parameter(ResourceStrings.LookupString(3041), MySqlDbType.UInt16, 0);
                var pCol43 = TConnection.Parameter(ResourceStrings.LookupString(3033), MySqlDbType.UInt16, 0);
                var pCol44 = TConnection.Parameter(ResourceStrings.LookupString(3021), MySqlDbType.UByte, 0);
                var pCol45 = TConnection.Parameter(ResourceStrings.LookupString(2879), MySqlDbType.UInt16, 0);
                var pCol46 = TConnection.Parameter(ResourceStrings.LookupString(2869), MySqlDbType.UByte, 0);
                var pCol47 = TConnection.Parameter(ResourceStrings.LookupString(2852), MySqlDbType.UByte, 0);
                var pCol48 = TConnection.Parameter(ResourceStrings.LookupString(2836), MySqlDbType.VarChar, string.Empty);
                var pCol49 = TConnection.Parameter(ResourceStrings.LookupString(2832), MySqlDbType.VarChar, string.Empty);
                var pCol50 = TConnection.Parameter(ResourceStrings.LookupString(2829), MySqlDbType.VarChar, string.Empty);
                var pCol51 = TConnection.Parameter(ResourceStrings.LookupString(2823), MySqlDbType.VarChar, string.Empty);
                var pDocCode = TConnection.Parameter(ResourceStrings.LookupString(2817), MySqlDbType.UByte, 0);
                var pUploadId = TConnection.Parameter(ResourceStrings.LookupString(2937), MySqlDbType.UInt32, 0);
                // Separates a row that already holds a student id in column 54 from one that needs
                // a new account.
                bool alreadyEnrolled = false;
                // The reader on conn stays open during all the copying below, while the writes go
                // through cm. Columns are read by ordinal 0 to 54, so the query's column order
                // must match these indexes.
                using (new PooledReader(conn, out MySqlDataReader r, ResourceStrings.LookupString(2931), pAppId))
                {
                    // With no row, studId stays 0 and the branch at the end runs its "no student"
                    // statement.
                    if (r.Read())
                    {
                        // A nonzero column 54 skips account creation. Control then reaches the
                        // score update at the end and returns this id.
                        studId = r.GetUInt32(54);
                        alreadyEnrolled = studId != 0;
                        if (!alreadyEnrolled)
                        {
                            byte type = r.GetByte(0);
                            pType.Value = type;
                            // pTypeInverse is 0 only when type is 1. Any other type, for example
                            // 2, gives 1.
                            pTypeInverse.Value = type == 1 ? 0 : 1;
                            string lastName = r.GetString(1).TrimEnd();
                            string firstName = r.GetString(2).TrimEnd();
                            string middleName = r.GetString(3).TrimEnd();
                            byte nameExt = r.GetByte(4);
                            byte sex = r.GetByte(5);
                            // The name is the last name, then an optional extension taken from
                            // TString.NameExt by index, where 0 means none, then a separator, the
                            // first name, and the middle initial with a trailing string when a
                            // middle name exists.
                            string name = lastName
                                + (nameExt == 0 ? string.Empty : ResourceStrings.LookupString(3415) + TString.NameExt[nameExt])
                                + ResourceStrings.LookupString(3413) + firstName
                                + (middleName.Length == 0 ? string.Empty : ResourceStrings.LookupString(3415) + middleName[0] + ResourceStrings.LookupString(3408));
                            // A result of 0 means the name check refused the account. No fields
                            // are copied in that case, and the branch further down handles studId
                            // 0.
                            studId = CreateStudAcct(cm, name, middleName, data.IdNoFormat,
                                sex, password, data.Campus, out string userName);
                            if (studId != 0)
                            {
                                pStudId.Value = studId;
                                pSex.Value = sex;
                                pCol6.Value = r.GetByte(6);
                                pCol7.Value = r.GetUInt16(7);
                                pCol8.Value = r.GetInt32(8);
                                // TSql.AddIdFromName turns text from the row into an id in the
                                // table named by its second argument. The last argument is false
                                // here, and true only for columns 37 and 42.
                                pCol9Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3406), r.GetString(9), false).Id;
                                pCol10.Value = r.GetByte(10);
                                ushort coaId = r.GetUInt16(11);
                                pCol11.Value = coaId;
                                // The id in column 11 is first resolved to a name, and that name
                                // is then mapped to an id in the same table used for column 9.
                                string subName = TSql.GetNameFromId(cm, ResourceStrings.LookupString(3401), coaId);
                                pCol11NameId.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3406), subName, false).Id;
                                ushort degCoaId = r.GetUInt16(12);
                                // Only the first word of the name found for degCoaId is kept. It
                                // is joined to the degree name from column 13 to form the text
                                // mapped into pCol13Id.
                                string degCoaName = TString.FirstWord(TSql.GetNameFromId(cm, ResourceStrings.LookupString(3258), degCoaId), ResourceStrings.LookupString(3251));
                                pCol12.Value = degCoaId;
                                string degName = r.GetString(13).TrimEnd();
                                pCol13Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3249), degName + ResourceStrings.LookupString(3413) + degCoaName, false).Id;
                                pCol14.Value = r.GetString(14);
                                pCol15.Value = r.GetByte(15);
                                pCol16Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(2107), r.GetString(16), false).Id;
                                pCol17.Value = r.GetUInt16(17);
                                pCol18.Value = r.GetUInt16(18);
                                pCol19.Value = r.GetByte(19);
                                pCol20.Value = r.GetString(20);
                                pCol21.Value = r.GetString(21);
                                pCol22.Value = r.GetString(22);
                                pCol23.Value = r.GetString(23);
                                pCol24Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3240), r.GetString(24), false).Id;
                                pCol25.Value = r.GetUInt32(25);
                                pCol26.Value = r.GetString(26);
                                pCol27.Value = r.GetString(27);
                                pCol28.Value = r.GetString(28);
                                pCol29.Value = r.GetString(29);
                                pCol30Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3240), r.GetString(30), false).Id;
                                pCol31.Value = r.GetUInt32(31);
                                pCol32.Value = r.GetString(32);
                                pCol33.Value = r.GetByte(33);
                                pCol34.Value = r.GetString(34);
                                pCol35.Value = r.GetByte(35);
                                pCol36Id.Value = TSql.AddIdFromName(cm, ResourceStrings.LookupString(2960), r.GetString(36), false).Id;
                                // The same table and the true flag are used again for column 42,
                                // which reuses the created variable.
                                var created = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3231), r.GetString(37), true);
                                pCol37Id.Value = created.Id;
                                pCol38.Value = r.GetUInt16(38);
                                pCol39.Value = r.GetByte(39);
                                pCol40.Value = r.GetUInt16(40);
                                pCol41.Value = r.GetUInt16(41);
                                created = TSql.AddIdFromName(cm, ResourceStrings.LookupString(3231), r.GetString(42), true);
                                pCol42Id.Value = created.Id;
                                pCol43.Value = r.GetUInt16(43);
                                pCol44.Value = r.GetByte(44);
                                pCol45.Value = r.GetUInt16(45);
                                pCol46.Value = r.GetByte(46);
                                pCol47.Value = r.GetByte(47);
                                // Column 48 is read as a 64-bit integer but bound as text, because
                                // pCol48 is VarChar.
                                pCol48.Value = r.GetInt64(48).ToString();
                                pCol49.Value = r.GetString(49);
                                pCol50.Value = r.GetString(50);
                                pCol51.Value = r.GetString(51);
                                pCol52.Value = r.GetByte(52);
                                // Column 53 lists documents as "code:fileName" entries separated
                                // by '/'. For example, "3:a.pdf/7:" handles only code 3, because
                                // entry 7 has an empty file name. An empty entry such as one after
                                // a trailing slash is skipped by the length check.
                                string[] ps = r.GetString(53).Split('/');
                                foreach (string s1 in ps)
                                {
                                    string[] p = s1.Split(':');
                                    if (p[0].Length == 0) continue;

                                    byte code = byte.Parse(p[0]);
                                    string value = p[1].TrimEnd();
                                    if (value.Length > 0)
                                    {
                                        pDocCode.Value = code;

                                        // The source is looked up in the temp directory. A listed
                                        // file that isn't there is skipped with no row written.
                                        string fileFrom = TString.FileName(Path.Combine(TApp.TempDir, value));
                                        if (File.Exists(fileFrom))
                                        {
                                            string docTypeCode = TLookup.GetString(cm, Lookup.Table_DocType, Lookup.Field_Code, code);
                                            // The type code found for this document code decides
                                            // photo or not. Photos and other documents go to
                                            // different folders under the app directory and
                                            // different upload tables.
                                            bool isPhoto = docTypeCode[0] == 'P' && docTypeCode == ResourceStrings.LookupString(3222);
                                            string fileTo = Path.Combine(TApp.AppDir, (
                                                isPhoto ? ResourceStrings.LookupString(3213) : ResourceStrings.LookupString(3216)), value);
                                            // The file is moved before the upload, so UploadFile
                                            // reads it from its new location.
                                            TFile.MoveFile(fileFrom, TString.FileName(fileTo));

                                            // The blob id returned by UploadFile links the student
                                            // to the stored file. A photo row holds only student
                                            // and upload. Other documents also store the document
                                            // code and the modify date.
                                            uint blbId = TFile.UploadFile(conn, isPhoto ? ResourceStrings.LookupString(3206) : ResourceStrings.LookupString(2937), 0, fileTo);
                                            pUploadId.Value = blbId;
                                            if (isPhoto)
                                                TConnection.NewNonQuery(cm, ResourceStrings.LookupString(3327),
                                                    pStudId, pUploadId);
                                            else
                                                TConnection.NewNonQuery(cm, ResourceStrings.LookupString(3285),
                                                    pStudId, pDocCode, pModifyDate, pUploadId);
                                        }
                                    }
                                }

                                // Picks the three column names and the optional remark for the
                                // requested level, which are spliced into the insert text below.
                                GetLevelFields(data.Level, out string field1, out string field2, out string field3, out string remark);
                                // Only level 7 adds the two extra statement fragments.
                                bool isGChead = data.Level == 7;
                                string basicEdUpdate1 = string.Empty, basicEdUpdate2 = string.Empty;
                                if (isGChead)
                                {
                                    basicEdUpdate1 = ResourceStrings.LookupString(3074);
                                    basicEdUpdate2 = ResourceStrings.LookupString(3193);
                                }
                                string remarkUpdate = string.Empty;
                                // GetLevelFields gives a non-empty remark only for College,
                                // SeniorHS and HighSchool. In those cases it gets a leading
                                // separator and an extra update clause.
                                if (remark.Length > 0)
                                {
                                    remark = ResourceStrings.LookupString(3251) + remark;
                                    remarkUpdate = ResourceStrings.LookupString(3181);
                                }

                                // The statement is built from a fixed head, a format string filled
                                // with the three field names, basicEdUpdate1 and the remark, then
                                // a middle part, basicEdUpdate2, remarkUpdate and a tail. pCol35
                                // and pCol36Id are not passed here, because they go into the next
                                // statement.
                                TConnection.NewNonQuery(cm,
                                    ResourceStrings.LookupString(3170)
                                    + string.Format(ResourceStrings.LookupString(3799), field1, field2, field3, basicEdUpdate1, remark)
                                    + ResourceStrings.LookupString(3781) + basicEdUpdate2 + remarkUpdate + ResourceStrings.LookupString(47),
                                    pStudId, pAppId, pLevel, pDept, pCourse, pCurr, pType, pTypeInverse, pCol52, pPeriod, pModifyDate, pSex,
                                    pCol6, pCol7, pCol8, pCol9Id, pCol10, pCol11, pCol12, pCol13Id, pCol11NameId, pCol14, pCol15, pCol16Id,
                                    pCol17, pCol18, pCol19, pCol20, pCol21, pCol22, pCol23, pCol24Id, pCol25, pCol26, pCol27, pCol28, pCol29,
                                    pCol30Id, pCol31, pCol32, pCol33, pCol34, pCol37Id, pCol38, pCol40, pCol39, pCol41, pCol42Id, pCol43,
                                    pCol44, pCol45, pCol46, pCol47, pCol48, pCol49, pCol50, pCol51, pExamScore);
                                // Writes the two values held back from the main insert, keyed by
                                // the new student id.
                                TConnection.NewNonQuery(cm, ResourceStrings.LookupString(950), pStudId, pCol35, pCol36Id);

                                // Removes this student's entry from Lookup.SubCache once all its
                                // rows are written.
                                Lookup.SubCache.Delete(studId, true);
                            }
                        }
                    }
                }
                // Reached when no row was read, the name check failed, or a new account was
                // created, but not when the row already held an id.
                if (!alreadyEnrolled)
                {
                    // This runs when there is still no student. The literal 5 is spliced into the
                    // statement text between two fixed strings and bound with the application and
                    // user ids.
                    if (studId == 0)
                        TConnection.NewScalar(cm,
                            ResourceStrings.LookupString(986) + 5 + ResourceStrings.LookupString(829),
                            pAppId, pUserId);
                    else
                    {
                        // pCol49 now carries the EncryptSimple form of the same password that
                        // CreateStudAcct stored as a Hash256 hash.
                        pStudId.Value = studId;
                        pCol49.Value = TSecurity.EncryptSimple(password);
                        TConnection.NewScalar(cm, ResourceStrings.LookupString(802),
                            pExamScore, pExamRemark, pStudId, pCol49, pUserId, pAppId);
                    }

                    // Returning here means the plain score update at the end never runs on the
                    // creation path.
                    return studId;
                }
            }

            #endregion Create Student Account

            // Runs when the request already named a student, or when the application row already
            // held one.
            TConnection.NewScalar(cm, ResourceStrings.LookupString(692),
                pExamScore, pExamRemark, pUserId, pAppId);

            return studId;
        }

        /// <summary>
        /// Records a failing score with a single update keyed by id. No account is created and no
        /// documents are touched. Parameters are built here, so only the command is needed.
        /// </summary>
        public static void FailEntExamScore(MySqlCommand cm, uint id, ushort examScore, byte examRemark, ushort userId)
        {
            var pId = TConnection.Parameter(ResourceStrings.LookupString(735), MySqlDbType.UInt32, id);
            var pExamScore = TConnection.Parameter(ResourceStrings.LookupString(730), MySqlDbType.UInt16, examScore);
            var pExamRemark = TConnection.Parameter(ResourceStrings.LookupString(720), MySqlDbType.UByte, examRemark);
            var pUserId = TConnection.Parameter(ResourceStrings.LookupString(711), MySqlDbType.UInt16, userId);
            TConnection.NewNonQuery(cm,
                ResourceStrings.LookupString(704), pExamScore, pExamRemark, pUserId, pId);
        }

        /// <summary>
        /// Maps a level to three column-name strings and a remark string. Every branch assigns all
        /// four outputs, which the out parameters require.
        /// </summary>
        private static void GetLevelFields (byte educLevel, out string field1, out string field2, out string field3, out string remark)
        {
            // The byte is cast to EducLevel without checks. Any value without a matching case,
            // including values that are not defined, takes the default branch.
            switch((EducLevel) educLevel)
            {
                case EducLevel.Doctoral:
                    field1 = ResourceStrings.LookupString(619);
                    field2 = ResourceStrings.LookupString(611);
                    field3 = ResourceStrings.LookupString(600);
                    remark = "";
                    break;
                case EducLevel.Masteral:
                    field1 = ResourceStrings.LookupString(595);
                    field2 = ResourceStrings.LookupString(582);
                    field3 = ResourceStrings.LookupString(1466);
                    remark = "";
                    break;
                case EducLevel.College:
                    field1 = ResourceStrings.LookupString(1456);
                    field2 = ResourceStrings.LookupString(1451);
                    field3 = ResourceStrings.LookupString(1443);
                    remark = ResourceStrings.LookupString(1437);
                    break;
                case EducLevel.SeniorHS:
                    field1 = ResourceStrings.LookupString(1428);
                    field2 = ResourceStrings.LookupString(1422);
                    field3 = ResourceStrings.LookupString(1417);
                    remark = ResourceStrings.LookupString(1410);
                    break;
                case EducLevel.HighSchool:
                    field1 = ResourceStrings.LookupString(1532);
                    field2 = ResourceStrings.LookupString(1522);
                    field3 = ResourceStrings.LookupString(1513);
                    remark = ResourceStrings.LookupString(1502);
                    break;
                case EducLevel.GradeSchool:
                    field1 = ResourceStrings.LookupString(1492);
                    field2 = ResourceStrings.LookupString(1483);
                    field3 = ResourceStrings.LookupString(1343);
                    remark = "";
                    break;
                default:
                    field1 = ResourceStrings.LookupString(1333);
                    field2 = ResourceStrings.LookupString(1320);
                    field3 = ResourceStrings.LookupString(1308);
                    remark = "";
                    break;
            }
        }

        /// <summary>
        /// Insert a new student account
        /// </summary>
        public static uint CreateStudAcct(MySqlCommand cm, string name, string middleName, string idNoFormat, byte sex, string password, byte campus, out string code)
        {
            // Name and middle name are bound first because the duplicate-name query below uses
            // both.
            var pName = TConnection.Parameter(ResourceStrings.LookupString(1298), MySqlDbType.VarChar, name);
            var pMiddleName = TConnection.Parameter(ResourceStrings.LookupString(1295), MySqlDbType.VarChar, middleName);
            code = string.Empty;
            // The middle-name clause is appended only when one is given. The account is refused,
            // returning 0 with an empty code, when the result has at least four characters and its
            // first four differ from a fixed string. A result of three or fewer characters passes.
            string nm = TConvert.ToString(TConnection.NewScalar(cm,
                ResourceStrings.LookupString(1282) + (middleName.Length == 0 ? "" : ResourceStrings.LookupString(1372)), pName, pMiddleName));
            if (nm.Length > 3 && nm.Substring(0, 4) != ResourceStrings.LookupString(1344)) return 0;

            // In the ID format, the run of '?' marks where the number goes, and each '$' in the
            // prefix is replaced by a character chosen by sex.
            ParseIDNoFormat(idNoFormat, sex, out string prefix, out int markIndex, out int markLength, out string suffix);
            // Each '?' becomes '_'. For example, the format "AB????" gives prefix "AB", markIndex
            // 2, markLength 4 and the pattern "AB____", which is used to fetch the highest
            // existing code.
            string markedIDNo = prefix + TString.Replicate('_', markLength) + suffix;
            var pMarkedIDNo = TConnection.Parameter(ResourceStrings.LookupString(1213), MySqlDbType.VarChar, markedIDNo);
            object maxId = TConnection.NewScalar(cm,
                ResourceStrings.LookupString(1204), pMarkedIDNo);
            // With no result, counting starts from 0. Otherwise the digits at the mark are parsed,
            // for example "AB0041" gives 41.
            uint maxCodeNum = maxId == null ? 0 : ParseBracketedCode(maxId.ToString(), markIndex, markLength);
            var pCode = TConnection.Parameter(ResourceStrings.LookupString(1260), MySqlDbType.VarChar, string.Empty);
            object result;
            // Counts upward until the lookup finds no account with that code. For example, 41
            // tries "AB0042", then "AB0043" if that one is taken.
            do
            {
                maxCodeNum++;
                code = ParseBracketedCode(prefix, maxCodeNum, markLength, suffix);
                pCode.Value = code;
                result = TConnection.NewScalar(cm, ResourceStrings.LookupString(1257), pCode);
            } while (result != null);

            // The account type is fixed at 1, and the password is stored as its Hash256 form,
            // never as plain text.
            var pAccountType = TConnection.Parameter(ResourceStrings.LookupString(1221), MySqlDbType.UByte, (byte)1);
            var pCampus = TConnection.Parameter(ResourceStrings.LookupString(1086), MySqlDbType.UByte, campus);
            var pPassword = TConnection.Parameter(ResourceStrings.LookupString(1081), MySqlDbType.VarChar, TSecurity.Hash256(password));
            // The auto-increment id of the new account is cast to uint and returned.
            TConnection.NewNonQuery(cm, ResourceStrings.LookupString(1071),
                out long lastInsertId, out int _, pCode, pName, pMiddleName, pAccountType, pCampus, pPassword);
            return (uint)lastInsertId;
        }

        /// <summary>
        /// The mark starts at the first '?' and spans to the last '?', including anything between
        /// them. For example, "AB??C??D" gives markIndex 2, markLength 5 and suffix "D". The '$'
        /// replacement character is indexed by sex, so sex must be a valid index into that string.
        /// </summary>
        public static void ParseIDNoFormat(string format, byte sex, out string prefix, out int markIndex, out int markLength, out string suffix)
        {
            markIndex = format.IndexOf('?');
            prefix = format.Substring(0, markIndex).Replace('$', ResourceStrings.LookupString(1974)[sex]);
            markLength = format.LastIndexOf('?') - markIndex + 1;
            suffix = format.Substring(markIndex + markLength);
        }

        /// <summary>
        /// The number is zero-padded on the left to markLength, for example 42 with length 4 gives
        /// "0042". PadLeft never truncates, so 12345 stays "12345".
        /// </summary>
        private static string ParseBracketedCode(string prefix, uint codeNum, int markLength, string suffix)
            => prefix + codeNum.ToString().PadLeft(markLength, '0') + suffix;

        /// <summary>
        /// Reads markLength characters starting at markIndex and converts them with
        /// TConvert.ToUInt.
        /// </summary>
        private static uint ParseBracketedCode(string code, int markIndex, int markLength)
            => TConvert.ToUInt(code.Substring(markIndex, markLength));

        #endregion Registrar

        /// <summary>
        /// The integer keys 0 to 7 fix the serialized field order, so changing a key breaks reading
        /// data that was written before.
        /// </summary>
        [MessagePackObject]
        public class EntExamSchedRec
        {
            [Key(0)]
            public ushort Id;
            [Key(1)]
            public byte Level;
            [Key(2)]
            public ushort Course;
            [Key(3)]
            public int ApplyStart;
            [Key(4)]
            public int ApplyEnd;
            [Key(5)]
            public byte RequireType;
            [Key(6)]
            public int Start;
            [Key(7)]
            public int End;
        };
    }
}
