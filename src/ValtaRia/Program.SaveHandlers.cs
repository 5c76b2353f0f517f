/*
 * Trigger handlers for data changes. Each takes a connection, an array of request name/value
 * pairs, a trigger index, the transaction type and Usi. Each one reads values from fixed positions
 * in PairAr, binds them to MySqlParameters whose names and SQL text come from
 * ResourceStrings.LookupString by number, and runs statements through Conn. Most then drop the
 * lookup caches keyed by the affected id so that later reads reload them. Many handlers branch on
 * SQLTranType, so insert, update and delete can read different positions of PairAr or do different
 * work, and several handlers do nothing at all.
 */
using System;
using MySqlConnector;
using ValtaRia;
using TWebApi;

namespace ValtaRia
{
    public partial class Program
    {
        private sealed partial class ActionHandlers
        {
            /// <summary>
            /// Reads its whole input from the comma-joined value of the last pair rather than from
            /// fixed positions. It writes rows only when the parsed term byte equals 12; for any
            /// other term it builds the parameters and returns without touching the database.
            /// </summary>
            internal void SaveAssessmentRows(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                int vLast = PairAr.Length - 1;

                // Example: a value of "5,3,12,1,-2,0" gives SchelCode 5, ClassNo 3, YearTerm 12,
                // SubjKind 1, Surfn -2 and AttType 0. Fewer than six fields throws
                // IndexOutOfRangeException, and a field that is not numeric or is too wide for its
                // type throws from Parse.
                string[] vRecoveryData = PairAr[vLast].Value.Split(',');

                uint SchelCode = uint.Parse(vRecoveryData[0]);
                uint ClassNo = uint.Parse(vRecoveryData[1]);
                byte YearTerm = byte.Parse(vRecoveryData[2]);
                byte SubjKind = byte.Parse(vRecoveryData[3]);
                int Surfn = int.Parse(vRecoveryData[4]);
                byte AttType = byte.Parse(vRecoveryData[5]);

                MySqlParameter pCode = TConnection.Parameter(ResourceStrings.LookupString(39714), MySqlDbType.UInt32, SchelCode);
                MySqlParameter pClass = TConnection.Parameter(ResourceStrings.LookupString(39709), MySqlDbType.UInt32, ClassNo);
                MySqlParameter pYearTerm = TConnection.Parameter(ResourceStrings.LookupString(39700), MySqlDbType.UByte, YearTerm);
                MySqlParameter pSubjKind = TConnection.Parameter(ResourceStrings.LookupString(39692), MySqlDbType.UByte, SubjKind);
                MySqlParameter pSurfn = TConnection.Parameter(ResourceStrings.LookupString(39687), MySqlDbType.Int32, Surfn);
                MySqlParameter pAttType = TConnection.Parameter(ResourceStrings.LookupString(39680), MySqlDbType.UByte, AttType);

                // Per-row parameters start at 0 and are overwritten for each row read below. The
                // same objects are reused on every iteration, so each statement sees the current
                // row's values.
                MySqlParameter pStudNo = TConnection.Parameter(ResourceStrings.LookupString(39798), MySqlDbType.UInt16, 0);
                MySqlParameter pEnrollNo = TConnection.Parameter(ResourceStrings.LookupString(39794), MySqlDbType.UInt32, 0);
                MySqlParameter pJobKind = TConnection.Parameter(ResourceStrings.LookupString(39790), MySqlDbType.UByte, 0);
                MySqlParameter pCreateType = TConnection.Parameter(ResourceStrings.LookupString(39787), MySqlDbType.UByte, 0);
                MySqlParameter pAterm = TConnection.Parameter(ResourceStrings.LookupString(39779), MySqlDbType.UByte, 0);
                MySqlParameter pAssess = TConnection.Parameter(ResourceStrings.LookupString(39772), MySqlDbType.NewDecimal, 0);

                if (YearTerm == 12)
                {
                    // These two statements run once, before the read loop: the first is bound to
                    // the code only, the second to the code and the term.
                    Conn.ExecNonQuery(ResourceStrings.LookupString(39767), pCode);
                    Conn.ExecNonQuery(ResourceStrings.LookupString(39600), pCode, pYearTerm);

                    MySqlDataReader vReader;
                    MySqlCommand vCommand;
                    // The pooled object hands back both the reader and a command, and the per-row
                    // statements below run through that vCommand while the reader stays open.
                    using (var ReaderCommand = new PooledReaderCommand(Conn, out vReader, out vCommand, ResourceStrings.LookupString(39673), pCode))
                        while (vReader.Read())
                        {
                            pStudNo.Value = vReader.GetUInt16(0);
                            uint vEnrollNo = vReader.GetUInt32(1);
                            pJobKind.Value = vReader.GetByte(2);
                            pCreateType.Value = vReader.GetByte(3);
                            pAterm.Value = vReader.GetByte(4);
                            pAssess.Value = vReader.GetDecimal(5);

                            // Every row read produces this first statement, which combines the
                            // row's values with the record parsed above.
                            TConnection.NewNonQuery(vCommand, ResourceStrings.LookupString(39467), pStudNo, pCode, pJobKind, pSubjKind, pAterm, pCreateType, pSurfn, pAssess, pAttType);

                            // A zero enroll number skips the second statement, so that row gets
                            // only the first write.
                            if (vEnrollNo != 0)
                            {
                                pEnrollNo.Value = vEnrollNo;
                                TConnection.NewNonQuery(vCommand, ResourceStrings.LookupString(40336), pStudNo, pEnrollNo, pCode, pClass, pYearTerm, pJobKind, pSubjKind, pAterm, pCreateType, pSurfn, pAssess, pAttType);
                            }
                        }
                }
            }

            /// <summary>
            /// PairAr[0] is not read. Positions 1 to 4 hold the enroll code, units, extra units and
            /// class number, and the number returned by Enroll.GetEnrollNo becomes the key for the
            /// SQL and the caches.
            /// </summary>
            internal void UpdateEnrollmentStatus(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                uint vEnrollCode = uint.Parse(PairAr[1].Value);
                ushort vUnits = ushort.Parse(PairAr[2].Value);
                ushort vExtraUnits = ushort.Parse(PairAr[3].Value);
                uint vClassNo = uint.Parse(PairAr[4].Value);

                uint vStudNo = Enroll.GetEnrollNo(Conn, vEnrollCode, vUnits);

                MySqlParameter pEnrollNo = TConnection.Parameter(ResourceStrings.LookupString(40272), MySqlDbType.UInt32, vStudNo);

                // A null scalar result, meaning no row, becomes flag 0 in the next statement, and
                // any other result becomes 1.
                object vDeleted = Conn.ExecScalar(ResourceStrings.LookupString(40265), pEnrollNo);

                Conn.ExecNonQuery(ResourceStrings.LookupString(40079), pEnrollNo,
                    TConnection.Parameter(ResourceStrings.LookupString(39993), MySqlDbType.UInt16, vExtraUnits),
                    TConnection.Parameter(ResourceStrings.LookupString(39985), MySqlDbType.UByte, (vDeleted == null) ? 0 : 1));

                // The caches are cleared only after the update has run. The enrollment-number,
                // enrolled-units and enrolled-classes entries are keyed by the looked-up number,
                // and the class count entry is keyed by the class number.
                Lookup.EnrollNoCache.Delete(vStudNo, true);
                Lookup.ClassCountCache.Delete(vClassNo, true);

                TLookup.DeleteObject(Lookup.Object_EnrolledClasses, vStudNo);
                Lookup.EnrolledUnitsCache.Delete(vStudNo, true);
            }

            /// <summary>
            /// Both values are parsed before the branch, so badly formed input throws even on
            /// delete, where neither value is used.
            /// </summary>
            internal void ComputeStudentAssessment(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                ushort vEnrollCode = ushort.Parse(PairAr[0].Value);
                uint vStudNo = uint.Parse(PairAr[1].Value);

                // On delete the student transactions are removed through Account.DeleteStudTran,
                // keyed by Usi and the discount document type; on insert and update the assessment
                // is recomputed instead.
                if (SQLTranType == SqlTranType.Delete)
                    Account.DeleteStudTran(Conn, ResourceStrings.LookupString(39976), ResourceStrings.LookupString(39973), ResourceStrings.LookupString(39965), Usi, DocType.Discount);
                else
                {
                    Account.ComputeAssess(Conn, vStudNo, vEnrollCode, out AssessError ae);
                }
            }

            /// <summary>
            /// Both positions are parsed as ushort, so a value above 65535 throws before any SQL
            /// runs.
            /// </summary>
            internal void ApplyPairRecord(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                MySqlParameter pStudNo = TConnection.Parameter(ResourceStrings.LookupString(39952), MySqlDbType.UInt16, ushort.Parse(PairAr[0].Value));
                MySqlParameter pEnrollCode = TConnection.Parameter(ResourceStrings.LookupString(39944), MySqlDbType.UInt16, ushort.Parse(PairAr[1].Value));

                // Insert runs one statement; update and delete both fall to the other.
                if (SQLTranType == SqlTranType.Insert)
                    Conn.ExecNonQuery(ResourceStrings.LookupString(39938), pStudNo, pEnrollCode);
                else
                    Conn.ExecNonQuery(ResourceStrings.LookupString(40005), pStudNo, pEnrollCode);

                bar = true;
            }

            /// <summary>
            /// The meaning of PairAr[3] depends on the transaction type: on delete it is a record
            /// type, and otherwise it is a source code to copy from.
            /// </summary>
            internal void UpdateTestAnswerSummary(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                uint vSchelCode = uint.Parse(PairAr[0].Value);

                MySqlParameter pSchelCode = TConnection.Parameter(ResourceStrings.LookupString(40839), MySqlDbType.UInt32, vSchelCode);
                MySqlParameter pYearTerm = TConnection.Parameter(ResourceStrings.LookupString(40833), MySqlDbType.UByte, byte.Parse(PairAr[1].Value));
                MySqlParameter pAterm = TConnection.Parameter(ResourceStrings.LookupString(40952), MySqlDbType.UByte, byte.Parse(PairAr[2].Value));

                object vAttType;
                if (SQLTranType == SqlTranType.Delete)
                {
                    byte vRecType = byte.Parse(PairAr[3].Value);
                    // Record type 0 only clears the cached object and returns, with no SQL and no
                    // recomputation.
                    if (vRecType == 0)
                    {
                        TLookup.ObjectCache.Delete(new LookupObject() { Id = vSchelCode, ObjectIndex = Lookup.Object_GrOpt }, true);
                        return;
                    }
                    MySqlParameter pRecType = TConnection.Parameter(ResourceStrings.LookupString(40946), MySqlDbType.UByte, vRecType);
                    MySqlParameter pUsi = TConnection.Parameter(ResourceStrings.LookupString(40945), MySqlDbType.UInt32, Usi);
                    // This statement is bound to Usi alone and runs before the delete that is
                    // keyed by code, term, term part and record type; after both, control falls
                    // through to the recomputation at the end.
                    Conn.ExecNonQuery(ResourceStrings.LookupString(40939), pUsi);
                    Conn.ExecNonQuery(ResourceStrings.LookupString(40900), pSchelCode, pYearTerm, pAterm, pRecType);
                }
                else
                {
                    // A non-zero source code copies test answers from that code into vSchelCode
                    // before the flag in PairAr[7] is checked.
                    uint vFromSchelCode = uint.Parse(PairAr[3].Value);
                    if (vFromSchelCode != 0)
                        Lms.CopyTestAns(Conn, vSchelCode, vFromSchelCode, Usi);
                    // A flag of 1 in PairAr[7] clears the cache and returns, skipping the
                    // recomputation below.
                    if (byte.Parse(PairAr[7].Value) == 1)
                    {
                        TLookup.ObjectCache.Delete(new LookupObject() { Id = vSchelCode, ObjectIndex = Lookup.Object_GrOpt }, true);
                        return;
                    }
                }
                // A missing row or a SQL NULL is treated as 0. Convert.ToUInt16 throws
                // OverflowException for a value outside 0 to 65535.
                vAttType = Conn.ExecScalar(ResourceStrings.LookupString(40811), pSchelCode, pYearTerm, pAterm);
                if ((vAttType == null) || DBNull.Value.Equals(vAttType))
                    vAttType = 0;
                Conn.ExecNonQuery(ResourceStrings.LookupString(40586), pSchelCode, pYearTerm, pAterm,
                    TConnection.Parameter(ResourceStrings.LookupString(40491), MySqlDbType.UInt16, Convert.ToUInt16(vAttType)));

                // Every path that ends here, like the early returns, drops the cached object keyed
                // by the schedule code.
                TLookup.ObjectCache.Delete(new LookupObject() { Id = vSchelCode, ObjectIndex = Lookup.Object_GrOpt }, true);
            }

            /// <summary>
            /// Creates or updates a run of numbered sections for one class and term. It does
            /// nothing on delete.
            /// </summary>
            internal void GenerateSectionRows(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                if (SQLTranType == SqlTranType.Delete)
                    return;

                // The positions are read out of order: PairAr[0] is the term, PairAr[7] the count,
                // PairAr[8] the section code and PairAr[10] the name prefix.
                byte vSectionCode = byte.Parse(PairAr[8].Value);
                ushort vTemplateNo = ushort.Parse(PairAr[1].Value);
                ushort vClassNo = ushort.Parse(PairAr[2].Value);
                byte vYearTerm = byte.Parse(PairAr[0].Value);
                byte vStudKind = byte.Parse(PairAr[9].Value);
                byte vSignNo = byte.Parse(PairAr[3].Value);
                byte vGradesSchema = byte.Parse(PairAr[5].Value);
                int vCount = int.Parse(PairAr[7].Value);
                byte vSectionKind = byte.Parse(PairAr[4].Value);
                byte vGradesView = byte.Parse(PairAr[6].Value);
                string vPrfx = PairAr[10].Value;

                MySqlParameter pid = TConnection.Parameter(ResourceStrings.LookupString(40485), MySqlDbType.UInt16, 0);
                MySqlParameter pname = TConnection.Parameter(ResourceStrings.LookupString(40480), MySqlDbType.VarChar, string.Empty);
                MySqlParameter pLName = TConnection.Parameter(ResourceStrings.LookupString(40477), MySqlDbType.VarChar, string.Empty);
                MySqlParameter pTemplateNo = TConnection.Parameter(ResourceStrings.LookupString(40470), MySqlDbType.UInt16, vTemplateNo);
                MySqlParameter pClassNo = TConnection.Parameter(ResourceStrings.LookupString(40465), MySqlDbType.UInt16, vClassNo);
                MySqlParameter pYearTerm = TConnection.Parameter(ResourceStrings.LookupString(40458), MySqlDbType.UByte, vYearTerm);
                MySqlParameter pSectionCode = TConnection.Parameter(ResourceStrings.LookupString(40453), MySqlDbType.UByte, vSectionCode);
                MySqlParameter pStudKind = TConnection.Parameter(ResourceStrings.LookupString(40574), MySqlDbType.UByte, vStudKind);
                MySqlParameter pSignNo = TConnection.Parameter(ResourceStrings.LookupString(40569), MySqlDbType.UByte, vSignNo);
                MySqlParameter pSectionKind = TConnection.Parameter(ResourceStrings.LookupString(40562), MySqlDbType.UByte, vSectionKind);
                MySqlParameter pGradesSchema = TConnection.Parameter(ResourceStrings.LookupString(40553), MySqlDbType.UByte, vGradesSchema);
                MySqlParameter pGradesView = TConnection.Parameter(ResourceStrings.LookupString(40545), MySqlDbType.UByte, vGradesView);
                MySqlParameter pSys = TConnection.Parameter(ResourceStrings.LookupString(40537), MySqlDbType.UByte, 0);

                string cLetter;
                bool vExists;

                // Runs at most vCount + 100 times. Example with vCount 3: i = 0, 1 and 2 get pSys
                // 1, 2 and 3 and are created if missing. From i = 3 on, pSys is 0, existing
                // sections are only updated, and the first name with no matching row ends the
                // loop.
                for (int c = vCount + 100, i = 0; i < c; i++)
                {
                    // String concatenation puts the decimal text of vSignNo in front of the
                    // letters from TConvert.IntToLetters(i + 1), so a sign number of 2 at i = 0
                    // gives "2" followed by the letters for 1.
                    cLetter = vSignNo + TConvert.IntToLetters(i + 1);
                    vExists = false;
                    // Both name parameters get the same text, built from the prefix, a fixed
                    // fragment and the letter suffix.
                    pname.Value = pLName.Value = vPrfx + ResourceStrings.LookupString(40532) + cLetter;
                    pSys.Value = (i < vCount) ? i + 1 : 0;

                    object vId = Conn.ExecScalar(ResourceStrings.LookupString(40530), pname);

                    // When the first name form finds no row, a second form built with a different
                    // fragment is tried. vExists is set here, so in the update branch it is true
                    // only when the row was found under that second form.
                    if (vId == null)
                    {
                        vExists = true;
                        // The new parameter reuses the name string of pname, so the same lookup
                        // statement is bound to the alternative name.
                        vId = Conn.ExecScalar(ResourceStrings.LookupString(40530), TConnection.Parameter(ResourceStrings.LookupString(40480), MySqlDbType.VarChar, vPrfx + ResourceStrings.LookupString(37290) + cLetter));
                    }

                    if (vId == null)
                    {
                        // Past the first vCount positions, missing sections are not created and
                        // the loop stops at the first gap.
                        if (i >= vCount)
                            break;
                        Conn.ExecNonQuery(ResourceStrings.LookupString(37288),
                            pname, pLName, pYearTerm, pTemplateNo, pClassNo, pSectionCode, pStudKind, pSignNo, pSectionKind, pGradesSchema, pGradesView, pSys);
                    }
                    else
                    {
                        ushort vSectionNo = Convert.ToUInt16(vId);
                        pid.Value = vSectionNo;
                        // The update text is built from two parts. The second is formatted with an
                        // extra fragment only when the row was matched by the alternative name.
                        Conn.ExecNonQuery(ResourceStrings.LookupString(37220) +
                            string.Format(ResourceStrings.LookupString(37007), vExists ? ResourceStrings.LookupString(36914) : string.Empty),
                            pid, pname, pYearTerm, pTemplateNo, pClassNo, pSectionCode, pStudKind, pSignNo, pSectionKind, pGradesSchema, pGradesView, pSys);
                        // The cached section row is dropped so that lookups reload the new values.
                        TLookup.DeleteRow(Lookup.Table_Section, vSectionNo);
                    }
                }
            }

            /// <summary>
            /// Renumbers the sections of one template, term and student kind into consecutive
            /// values after one is added or removed.
            /// </summary>
            internal void RecalculateYearTerms(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                ushort vTemplateNo = ushort.Parse(PairAr[0].Value);
                ushort vClassNo = ushort.Parse(PairAr[1].Value);
                byte vYearTerm = byte.Parse(PairAr[3].Value);
                byte vStudKind = byte.Parse(PairAr[4].Value);
                byte vCount;

                // The count comes from PairAr[5] on delete and from PairAr[7] otherwise, because
                // the two layouts differ.
                if (SQLTranType == SqlTranType.Delete)
                    vCount = byte.Parse(PairAr[5].Value);
                else
                    vCount = byte.Parse(PairAr[7].Value);

                // The cached maximum units for this template, term and kind are cleared before
                // renumbering.
                Enroll.ClearMaxUnits(vTemplateNo, vYearTerm, vStudKind);

                MySqlParameter pTemplateNo = TConnection.Parameter(ResourceStrings.LookupString(36902), MySqlDbType.UInt16, vTemplateNo);
                MySqlParameter pClassNo = TConnection.Parameter(ResourceStrings.LookupString(36899), MySqlDbType.UInt16, vClassNo);
                MySqlParameter pYearTerm = TConnection.Parameter(ResourceStrings.LookupString(36891), MySqlDbType.UByte, vYearTerm);
                MySqlParameter pStudKind = TConnection.Parameter(ResourceStrings.LookupString(36884), MySqlDbType.UByte, vStudKind);
                MySqlParameter pSys = TConnection.Parameter(ResourceStrings.LookupString(36881), MySqlDbType.UByte, vCount);
                MySqlParameter pSectionNo = TConnection.Parameter(ResourceStrings.LookupString(36876), MySqlDbType.UInt32, 0);

                MySqlDataReader vReader;
                using (var ReaderAction = new PooledReader(Conn, out vReader,
                    ResourceStrings.LookupString(36875), pTemplateNo, pYearTerm, pStudKind, pClassNo, pSys))
                {
                    // On delete the counter is lowered by one, so the first row read is expected
                    // to hold the original count. Otherwise the first row is expected to hold
                    // count + 1.
                    if (SQLTranType == SqlTranType.Delete)
                        vCount--;
                    while (vReader.Read())
                    {
                        // The pre-increment sets the expected number for each row, and only rows
                        // that differ are rewritten. Example on delete with count 3: vCount
                        // becomes 2, rows holding 4, 5 and 6 are compared against 3, 4 and 5, and
                        // all three are set to those values. A byte counter at 255 wraps to 0 in
                        // C#'s default unchecked context.
                        if (vReader.GetByte(1) != ++vCount)
                        {
                            pSectionNo.Value = vReader.GetUInt32(0);
                            pSys.Value = vCount;
                            // pSys was bound to the reader query with the original count and is
                            // now reused to carry the new number to each update.
                            Conn.ExecNonQuery(ResourceStrings.LookupString(37778), pSys, pSectionNo);
                        }
                    }
                }

                // Both cached year-term objects keyed by the template are dropped after
                // renumbering.
                TLookup.DeleteObject(Lookup.Object_CurrDetYearTermNo, vTemplateNo);
                TLookup.DeleteObject(Lookup.Object_CurrDetYearDESCNo, vTemplateNo);
            }

            internal void DeleteSubjectStudentCache(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                // Only drops the subject-student cache entry keyed by PairAr[0] and runs no SQL.
                ushort vClassSubj = ushort.Parse(PairAr[0].Value);
                TLookup.DeleteObject(Lookup.Object_SubjStud_Subject, vClassSubj);
            }

            /// <summary>
            /// Keeps the shared handler signature but has no body, so any transaction routed here
            /// changes neither the database nor a cache.
            /// </summary>
            internal void NoOpHandlerOne(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }

            internal void DeleteUploadedFile(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                // A file is removed only on delete, identified by PairAr[0] as converted by
                // TConvert.ToUInt.
                if (SQLTranType == SqlTranType.Delete)
                    TFile.DeleteFile(Conn, ResourceStrings.LookupString(37869), ResourceStrings.LookupString(37862), TConvert.ToUInt(PairAr[0].Value));
            }

            internal void NoOpHandlerTwo(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }

            internal void NoOpHandlerThree(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }

            internal void NoOpHandlerFour(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }

            internal void SendAbsentSms(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                // An empty SmsSenderUrl disables the handler before any query runs.
                if (SmsSenderUrl.Length == 0)
                    return;

                if ((SQLTranType == SqlTranType.Insert) || (SQLTranType == SqlTranType.Update))
                {
                    MySqlParameter pStudNo = TConnection.Parameter(ResourceStrings.LookupString(37852), MySqlDbType.UInt32, uint.Parse(PairAr[1].Value));
                    byte vKind = byte.Parse(PairAr[3].Value);
                    // Subject, date and real date are read at TriggerIndex, TriggerIndex + 1 and
                    // TriggerIndex + 2, so the caller's trigger index has to point at the first of
                    // them.
                    string vSubject = PairAr[TriggerIndex].Value;
                    int vDate = int.Parse(PairAr[TriggerIndex + 1].Value);
                    string vReal_Date = PairAr[TriggerIndex + 2].Value;

                    MySqlDataReader vReader;
                    // Only the first row returned is used.
                    using (var Reader = new PooledReader(Conn, out vReader, ResourceStrings.LookupString(37848), pStudNo))
                        if (vReader.Read())
                        {
                            // Trailing spaces are trimmed, and an empty mobile number sends
                            // nothing.
                            string Mobile = vReader.GetString(0).TrimEnd();
                            if (Mobile.Length != 0)
                                SendSms(Mobile, string.Format(ResourceStrings.LookupString(37704), TConvert.ToDateTime(vDate).ToString(ResourceStrings.LookupString(37547)), vSubject, AbsentTypes[vKind].ToUpper(), vReal_Date));
                        }
                }
            }

            /// <summary>
            /// Refreshes the SMS gates on insert and update, but only when a sender URL is set.
            /// </summary>
            internal void RefreshSmsGates(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                if (SmsSenderUrl.Length == 0)
                    return;

                if ((SQLTranType == SqlTranType.Insert) || (SQLTranType == SqlTranType.Update))
                    SmsGates();
            }

            /// <summary>
            /// pCode is bound to Usi, not to any pair value. PairAr[0] only keys the cache entry
            /// dropped at the end.
            /// </summary>
            internal void SaveAssessmentScores(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                MySqlParameter pCode = TConnection.Parameter(ResourceStrings.LookupString(37526), MySqlDbType.UInt32, Usi);
                ushort vPollUsi = ushort.Parse(PairAr[0].Value);
                MySqlParameter pPollUsi = TConnection.Parameter(ResourceStrings.LookupString(37525), MySqlDbType.UInt16, vPollUsi);

                // Delete and update first remove the existing rows keyed by pCode, so that update
                // behaves as delete followed by insert.
                if ((SQLTranType == SqlTranType.Delete) || (SQLTranType == SqlTranType.Update))
                    Conn.ExecNonQuery(ResourceStrings.LookupString(37516), pCode);

                if ((SQLTranType == SqlTranType.Insert) || (SQLTranType == SqlTranType.Update))
                {
                    MySqlParameter pCellNo = TConnection.Parameter(ResourceStrings.LookupString(37613), MySqlDbType.UByte, 0);
                    MySqlParameter pAnswerUsi = TConnection.Parameter(ResourceStrings.LookupString(37606), MySqlDbType.UInt32, 0);
                    // Slots 1 to 32 are cell numbers and slot 0 is never used, which is why the
                    // array has Count + 1 entries.
                    const int Count = 32;
                    uint[] vValue = new uint[Count + 1];
                    // PairAr positions map to cells out of order. For example, PairAr[5] goes to
                    // cell 26 and PairAr[14] to cell 5, so moving a line changes which cell an
                    // answer is stored in. Byte-parsed positions throw above 255.
                    vValue[1] = byte.Parse(PairAr[1].Value);
                    vValue[2] = byte.Parse(PairAr[2].Value);
                    vValue[3] = ushort.Parse(PairAr[3].Value);
                    vValue[4] = byte.Parse(PairAr[4].Value);
                    vValue[26] = ushort.Parse(PairAr[5].Value);
                    vValue[29] = ushort.Parse(PairAr[6].Value);
                    vValue[32] = uint.Parse(PairAr[7].Value);
                    vValue[30] = uint.Parse(PairAr[8].Value);
                    vValue[27] = ushort.Parse(PairAr[9].Value);
                    vValue[31] = ushort.Parse(PairAr[10].Value);
                    vValue[11] = byte.Parse(PairAr[11].Value);
                    vValue[28] = TConvert.ToUShort(PairAr[12].Value);
                    vValue[18] = byte.Parse(PairAr[13].Value);
                    vValue[5] = byte.Parse(PairAr[14].Value);
                    vValue[6] = byte.Parse(PairAr[15].Value);
                    vValue[7] = byte.Parse(PairAr[16].Value);
                    vValue[8] = byte.Parse(PairAr[17].Value);
                    vValue[9] = byte.Parse(PairAr[18].Value);
                    vValue[10] = byte.Parse(PairAr[19].Value);
                    vValue[12] = byte.Parse(PairAr[20].Value);
                    vValue[13] = byte.Parse(PairAr[21].Value);
                    vValue[14] = byte.Parse(PairAr[22].Value);
                    vValue[15] = byte.Parse(PairAr[23].Value);
                    vValue[16] = byte.Parse(PairAr[24].Value);
                    vValue[17] = byte.Parse(PairAr[25].Value);
                    vValue[19] = byte.Parse(PairAr[26].Value);
                    vValue[20] = byte.Parse(PairAr[27].Value);
                    vValue[21] = byte.Parse(PairAr[28].Value);
                    vValue[22] = byte.Parse(PairAr[29].Value);
                    vValue[23] = byte.Parse(PairAr[30].Value);
                    vValue[24] = byte.Parse(PairAr[31].Value);
                    vValue[25] = byte.Parse(PairAr[32].Value);

                    byte vAnswerCount = 0;
                    bool vNoRow = true;
                    // Each non-zero slot writes one row with its cell number, and zero slots are
                    // skipped. Example: if only cells 1 and 26 are non-zero, two rows are written
                    // and the answer count is 2.
                    for (int i = 1; i <= Count; i++)
                        if (vValue[i] != 0)
                        {
                            pCellNo.Value = (byte)i;
                            pAnswerUsi.Value = vValue[i];
                            vAnswerCount++;
                            vNoRow = false;
                            Conn.ExecNonQuery(ResourceStrings.LookupString(37600), pCode, pCellNo, pAnswerUsi);
                        }

                    // When all 32 slots are zero, a single row with cell 1 and answer 0 is written
                    // instead. It is not added to the answer count, which stays 0.
                    if (vNoRow)
                    {
                        pCellNo.Value = (byte)1;
                        pAnswerUsi.Value = 0;
                        Conn.ExecNonQuery(ResourceStrings.LookupString(37600), pCode, pCellNo, pAnswerUsi);
                    }
                    // pCellNo is reused to carry the count of non-zero answers to the final
                    // statement.
                    pCellNo.Value = vAnswerCount;
                    Conn.ExecNonQuery(ResourceStrings.LookupString(37410), pCode, pCellNo);
                }

                // The cached object keyed by PairAr[0] is dropped on every transaction type,
                // including delete.
                TLookup.DeleteObject(Lookup.Object_Ass, vPollUsi);
            }

            /// <summary>
            /// pCode is bound to Usi. PairAr[0] is used only as the key of the cache entry dropped
            /// at the end.
            /// </summary>
            internal void SaveSubjectDetails(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                MySqlParameter pCode = TConnection.Parameter(ResourceStrings.LookupString(37499), MySqlDbType.UInt32, Usi);
                ushort vPollUsi = ushort.Parse(PairAr[0].Value);
                TConnection.Parameter(ResourceStrings.LookupString(37494), MySqlDbType.UInt16, vPollUsi);

                // As in the scores handler, update deletes the existing rows before writing new
                // ones.
                if ((SQLTranType == SqlTranType.Delete) || (SQLTranType == SqlTranType.Update))
                    Conn.ExecNonQuery(ResourceStrings.LookupString(37489), pCode);

                if ((SQLTranType == SqlTranType.Insert) || (SQLTranType == SqlTranType.Update))
                {
                    MySqlParameter pCellNo = TConnection.Parameter(ResourceStrings.LookupString(37446), MySqlDbType.UByte, 0);
                    MySqlParameter pValue = TConnection.Parameter(ResourceStrings.LookupString(37445), MySqlDbType.VarChar, string.Empty);
                    MySqlParameter pPoints = TConnection.Parameter(ResourceStrings.LookupString(38334), MySqlDbType.Int32, 0);
                    MySqlParameter pRows = TConnection.Parameter(ResourceStrings.LookupString(38328), MySqlDbType.Int32, 0);
                    MySqlParameter pWeight = TConnection.Parameter(ResourceStrings.LookupString(38324), MySqlDbType.NewDecimal, 0);
                    MySqlParameter pRowKind = TConnection.Parameter(ResourceStrings.LookupString(38321), MySqlDbType.UByte, 0);

                    // Ten groups of five values start at TriggerIndex: text, points, rows, weight
                    // and row kind. PairAr must hold at least TriggerIndex + 46 entries, because
                    // the text of every group is read.
                    int p = TriggerIndex;

                    byte vCellNo = 0;
                    for (int i = 0; i < 10; i++)
                    {
                        string vValue = PairAr[p].Value;
                        // A group with empty text is skipped, but p still advances by 5. Cell
                        // numbers count only the groups written, so if groups 0 and 2 are filled
                        // they become cells 0 and 1.
                        if (vValue.Length != 0)
                        {
                            pCellNo.Value = vCellNo++;
                            pValue.Value = vValue;
                            pPoints.Value = int.Parse(PairAr[p + 1].Value);
                            pRows.Value = int.Parse(PairAr[p + 2].Value);
                            // decimal.Parse uses the current culture, so the decimal separator
                            // expected in the weight follows the server's culture settings.
                            pWeight.Value = decimal.Parse(PairAr[p + 3].Value);
                            pRowKind.Value = byte.Parse(PairAr[p + 4].Value);

                            Conn.ExecNonQuery(ResourceStrings.LookupString(38313), pCode, pCellNo, pValue, pPoints, pRows, pWeight, pRowKind);
                        }

                        p += 5;
                    }
                }

                TLookup.DeleteObject(Lookup.Object_AssDown, vPollUsi);
            }

            /// <summary>
            /// The PairAr layout differs by type. On delete, positions 0, 1 and 2 are the test id,
            /// kind and skip flag; otherwise positions 0, 3 and 4 are the kind, test id and skip
            /// flag.
            /// </summary>
            internal void SaveTestDetailRecord(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                ActionState vState = new ActionState();
                MySqlParameter pCode = TConnection.Parameter(ResourceStrings.LookupString(38199), MySqlDbType.UInt32, Usi);
                MySqlParameter pTestUsi = TConnection.Parameter(ResourceStrings.LookupString(38194), MySqlDbType.UInt24, 0);
                MySqlParameter pTestKind = TConnection.Parameter(ResourceStrings.LookupString(38191), MySqlDbType.UByte, 0);

                uint vTestUsi = 0;

                if (SQLTranType == SqlTranType.Delete)
                {
                    vTestUsi = uint.Parse(PairAr[0].Value);
                    pTestKind.Value = byte.Parse(PairAr[1].Value);
                    bool vSkip = byte.Parse(PairAr[2].Value) == 1;

                    pTestUsi.Value = vTestUsi;

                    // A skip flag of 1 bypasses the delete, but the cache is still cleared and
                    // totals are still reset below.
                    if (!vSkip)
                        Conn.ExecNonQuery(ResourceStrings.LookupString(38186), pTestUsi, pTestKind);

                    TLookup.DeleteObject(Lookup.Object_TestDet, vTestUsi);
                }
                else
                {
                    byte vTestKind = byte.Parse(PairAr[0].Value);
                    vTestUsi = uint.Parse(PairAr[3].Value);
                    bool vSkip = byte.Parse(PairAr[4].Value) == 1;
                    pTestKind.Value = vTestKind;

                    pTestUsi.Value = vTestUsi;

                    if (!vSkip)
                    {
                        // The write runs only when a row exists and its returned kind equals the
                        // kind sent. A null result, or a different kind, leaves the data
                        // unchanged.
                        object vKind = Conn.ExecScalar(ResourceStrings.LookupString(38261), pTestUsi, pTestKind, pCode);
                        if (vKind != null && Convert.ToInt32(vKind) == vTestKind)
                            Conn.ExecNonQuery(ResourceStrings.LookupString(38049), pTestUsi, pTestKind, pCode);
                    }

                    TLookup.DeleteObject(Lookup.Object_TestDet, vTestUsi);
                }

                // ActionState carries the test parameter and id into ResetStudentTotals, which
                // Conn.ExecAction runs on every path, whether or not a statement was skipped.
                vState.StudentParam = pTestUsi;
                vState.TestId = vTestUsi;
                Conn.ExecAction(vState.ResetStudentTotals);
            }

            internal void UpdateMeetScheduleSelection(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                uint vMeetSchCode = uint.Parse(PairAr[0].Value);
                MySqlParameter pMeetSchCode = TConnection.Parameter(ResourceStrings.LookupString(38109), MySqlDbType.UInt32, vMeetSchCode);

                if (SQLTranType == SqlTranType.Delete)
                {
                    // Convert.ToInt32 turns a null result into 0, so a missing row is treated the
                    // same as a zero count.
                    object Exists = Conn.ExecScalar(ResourceStrings.LookupString(38104), pMeetSchCode);
                    // On delete the selection is changed only when the count is zero; otherwise
                    // only the cache is cleared.
                    if (Convert.ToInt32(Exists) == 0)
                    {
                        Conn.ExecNonQuery(ResourceStrings.LookupString(37926), pMeetSchCode);
                        Lms.SetMeetSchSelected(vMeetSchCode, ResourceStrings.LookupString(38013));
                    }
                }
                else
                {
                    // Insert and update always run the statement and mark the selection, with a
                    // different resource string than the delete path uses.
                    Conn.ExecNonQuery(ResourceStrings.LookupString(38011), pMeetSchCode);
                    Lms.SetMeetSchSelected(vMeetSchCode, ResourceStrings.LookupString(37966));
                }

                // The cached selection keyed by the schedule code is dropped on every path.
                TLookup.DeleteObject(Lookup.Object_MeetSchSel, vMeetSchCode);
            }

            internal void NoOpHandlerFive(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }

            internal void UpdateDiscountCount(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                ushort vDiscountNo = ushort.Parse(PairAr[0].Value);

                // Update skips the SQL and only clears the cache, while insert and delete both
                // recompute the flag.
                if ((SQLTranType == SqlTranType.Insert) || (SQLTranType == SqlTranType.Delete))
                {
                    MySqlParameter pDiscountNo = TConnection.Parameter(ResourceStrings.LookupString(37964), MySqlDbType.UInt16, vDiscountNo);

                    object Exists = Conn.ExecScalar(ResourceStrings.LookupString(37963), pDiscountNo);

                    // The statement text is built with the character '0' when no row was found and
                    // '1' otherwise, placed between two resource fragments.
                    Conn.ExecNonQuery(ResourceStrings.LookupString(38805) + ((Exists == null) ? '0' : '1') + ResourceStrings.LookupString(38903), pDiscountNo);
                }

                Lookup.DiscountCache.Delete(vDiscountNo, true);
            }

            internal void InvalidateDiscountCache(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                // The cache key is Usi rather than any pair value.
                Lookup.DiscountCache.Delete(Usi, true);
            }

            internal void InvalidateAdmissionRequest(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
                // Always drops the entry with the fixed key 1, whatever the input.
                TLookup.DeleteObject(Lookup.Object_AdmReqCrs, 1u);
            }

            internal void NoOpHandlerSix(TConnection Conn, RequestParam[] PairAr, short TriggerIndex, SqlTranType SQLTranType, uint Usi)
            {
            }
        }
    }
}
