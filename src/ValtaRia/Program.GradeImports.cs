/*
 * Imports spreadsheet rows into the database and saves grade, exam-answer and final-record rows.
 * The import classes handle one reader row per call. Each passes the reader to the shared
 * importer's SetValues, takes typed values from Rows by column index, fills MySqlParameter objects
 * and runs lookup, delete, insert or update statements whose SQL text comes from ResourceStrings.
 * The save classes first look for an existing id and take the TLock write lock only around their
 * write. The state classes map upper-cased codes to numeric ids, and the filter classes compare a
 * record's Start with an inclusive limit.
 */
using System;
using System.Collections.Generic;
using ExcelDataReader;
using MySqlConnector;
using ValtaRia;
using TWebApi;
using ValtaRia.Controllers;

namespace ValtaRia
{
    public partial class Program
    {
        /// <summary>
        /// Per-record class placement, looked up by student or record id, with a default used when
        /// the id is absent. Because it is a struct, any value read from a dictionary or field is a
        /// copy, so changing a local never alters the stored entry.
        /// </summary>
        private struct ClassInfo
        {
            public ushort Level;
            public byte Category;
            public byte Track;
            public byte Kind;
            public ushort Sequence;
        }

        private sealed partial class BulkImportScope
        {
            /// <summary>
            /// Saves one grade-control row, either inserting it or updating an existing one. It
            /// resolves the control number through GradeCtrlNo and then looks up an existing row by
            /// control number and name. With no match it inserts every column and returns early.
            /// With a match it updates the existing row, found through OwnerParam.
            /// </summary>
            internal void SaveGradeControl(IExcelDataReader reader)
            {
                // The reader's current row goes to the importer before anything else, because all
                // values below come from Rows right after. Each cast unboxes, so the boxed value
                // must be exactly the cast type or the cast throws InvalidCastException. Column 4
                // holds the phone value even though it is read after columns 5 to 10.
                Context.Importer.SetValues(reader);
                var stud_id = (uint)Context.Rows[0].Value;
                var term_no = (ushort)Context.Rows[1].Value;
                var level = (ushort)Context.Rows[2].Value;
                var name_value = (ushort)Context.Rows[3].Value;
                var code_value = (ushort)Context.Rows[5].Value;
                var region_value = (ushort)Context.Rows[6].Value;
                var city_value = (ushort)Context.Rows[7].Value;
                var district_value = (ushort)Context.Rows[8].Value;
                var zip_value = (ushort)Context.Rows[9].Value;
                var address_value = (ushort)Context.Rows[10].Value;
                var phone_value = (ushort)Context.Rows[4].Value;
                var email_value = (byte)Context.Rows[11].Value;
                var flag_value = (byte)Context.Rows[12].Value;

                // A student with no entry in RowsById falls back to Context.Parent.
                if(!Context.RowsById.TryGetValue(stud_id, out var class_info))
                    class_info = Context.Parent;

                // A nonzero row level that differs from the class level replaces it and resets the
                // sequence to 0. For example, with class level 3 and sequence 2, a row level of 4
                // passes level 4 and sequence 0 to GradeCtrlNo, while a row level of 0 keeps 3 and
                // 2.
                if(level != 0 && class_info.Level != level)
                {
                    class_info.Level = level;
                    class_info.Sequence = 0;
                }

                // The last argument is true only when the row gave a nonzero level, so GradeCtrlNo
                // can tell an explicit level from an inherited one.
                var ctrl_id = GradeCtrlNo(Command, stud_id, term_no, class_info.Level, class_info.Sequence,
                    0, level != 0);

                Context.IdParam.Value = ctrl_id;
                Context.NameParam.Value = name_value;
                Context.CodeParam.Value = code_value;
                Context.RegionParam.Value = region_value;
                Context.CityParam.Value = city_value;
                Context.DistrictParam.Value = district_value;
                Context.ZipParam.Value = zip_value;
                Context.AddressParam.Value = address_value;
                Context.PhoneParam.Value = phone_value;
                Context.EmailParam.Value = email_value;
                Context.FlagParam.Value = flag_value;
                // CountParam takes the context's Level rather than a column of the row.
                Context.CountParam.Value = Context.Level;

                // The existing-row check uses only the control number and the name parameter. A
                // null scalar means no row matched.
                var get_id = TConnection.NewScalar(Command, ResourceStrings.LookupString(51981),
                    new MySqlParameter[] { Context.IdParam, Context.NameParam });
                if(get_id == null)
                {
                    TConnection.NewNonQuery(Command, ResourceStrings.LookupString(52037), new MySqlParameter[] {
                        Context.IdParam,
                        Context.NameParam,
                        Context.CodeParam,
                        Context.RegionParam,
                        Context.CityParam,
                        Context.DistrictParam,
                        Context.ZipParam,
                        Context.AddressParam,
                        Context.PhoneParam,
                        Context.CountParam,
                        Context.EmailParam,
                        Context.FlagParam
                    });
                    return;
                }
                // The matched id is converted to uint and becomes the key for the update. The
                // insert path above never sets OwnerParam.
                Context.OwnerParam.Value = Convert.ToUInt32(get_id);
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(51820), new MySqlParameter[] {
                    Context.CodeParam,
                    Context.RegionParam,
                    Context.CityParam,
                    Context.DistrictParam,
                    Context.ZipParam,
                    Context.AddressParam,
                    Context.PhoneParam,
                    Context.CountParam,
                    Context.EmailParam,
                    Context.FlagParam,
                    Context.OwnerParam
                });
            }
        }

        /// <summary>
        /// Lookup state shared by the import calls. It holds code-to-id dictionaries, the
        /// connection, the importer, per-record class data and a course-to-department cache.
        /// </summary>
        private sealed class ImportContext
        {
            public Dictionary<string, uint> DeptIds;
            public Dictionary<string, uint> ProductIds;
            public TConnection Connection;
            public Dictionary<string, uint> LevelIds;
            public ImportExcel Importer;
            public Dictionary<uint, ClassInfo> RecordsById;
            public ClassInfo DefaultRecord;
            /// <summary>
            /// Maps a course id to its department id. ImportAdjustments fills it on first use of
            /// each course, so it must be non-null before the first row is imported.
            /// </summary>
            public Dictionary<ushort, ushort> FieldIdCache;

            /// <summary>
            /// Keys are matched after ToUpper, which uses the current culture, so the dictionary
            /// must hold upper-cased codes. A null code throws NullReferenceException, and an
            /// unknown code throws KeyNotFoundException from the indexer. The id comes back as a
            /// boxed uint.
            /// </summary>
            internal object GetDeptId(string code)
            {
                return DeptIds[code.ToUpper()];
            }

            /// <summary>
            /// The stored uint is narrowed to ushort in an unchecked context, so ids above 65535
            /// wrap. For example, 70000 becomes 4464. The result is returned boxed as object.
            /// </summary>
            internal object GetProductId(string code)
            {
                return (ushort)ProductIds[code.ToUpper()];
            }

            /// <summary>
            /// Wraps the name in a NamedIdFactory and hands its CreateNamedId method to
            /// Connection.ExecFunc&lt;uint&gt;. The uint result is narrowed to ushort, so values
            /// above 65535 wrap.
            /// </summary>
            internal object GetOrAddNameId(string name)
            {
                var factory = new NamedIdFactory();
                factory.Name = name;
                return (ushort)Connection.ExecFunc<uint>(factory.CreateNamedId);
            }

            internal object GetLevelId(string code)
            {
                return (ushort)LevelIds[code.ToUpper()];
            }
        }

        /// <summary>
        /// Holds one name so its CreateNamedId method can be passed where a function of a
        /// MySqlCommand returning uint is expected.
        /// </summary>
        private sealed class NamedIdFactory
        {
            public string Name;

            /// <summary>
            /// Calls TSql.AddIdFromName with this factory's resource-string argument, the stored
            /// name and false, and returns the Id of the result.
            /// </summary>
            internal uint CreateNamedId(MySqlCommand command)
            {
                return TSql.AddIdFromName(command, ResourceStrings.LookupString(52538), Name, false).Id;
            }
        }

        /// <summary>
        /// Imports stock or fee adjustment rows. The parameters and the NextSeq counter are reused
        /// across calls, so each call overwrites the values the previous row left behind.
        /// </summary>
        private sealed class AdjustmentImporter
        {
            public MySqlCommand Command;
            public List<ImportData> Rows;
            public MySqlParameter IdParam;
            public MySqlParameter CodeParam;
            public MySqlParameter GroupParam;
            public MySqlParameter LevelParam;
            public MySqlParameter CategoryParam;
            public MySqlParameter SeqParam;
            public MySqlParameter CourseParam;
            public MySqlParameter DeptParam;
            public MySqlParameter CountParam;
            public MySqlParameter AmountParam;
            public MySqlParameter ResultParam;
            /// <summary>
            /// Last id issued for new adjustments. It must be seeded before the first row, since
            /// each new adjustment takes NextSeq + 1.
            /// </summary>
            public uint NextSeq;
            public MySqlParameter SubjectParam;
            public ImportContext Context;

            /// <summary>
            /// Imports one adjustment row. It resolves the department of the course, then looks for
            /// an existing adjustment with the same student and sequence. An existing one has its
            /// transaction deleted, and then either stops there or is rewritten under the same id.
            /// A missing one, or a row whose action matches the forcing string, gets a fresh id.
            /// The write then runs four statements in a fixed order, all keyed by ResultParam.
            /// </summary>
            internal void ImportAdjustments(IExcelDataReader reader)
            {
                Context.Importer.SetValues(reader);
                // Columns are read by index. Column 3 is the course and column 2 the sequence,
                // even though course is read first. The action text is upper-cased so it can be
                // compared with resource strings.
                var stud_id = (uint)Rows[0].Value;
                var category = (ushort)Rows[1].Value;
                var course = (ushort)Rows[3].Value;
                var seq = (ushort)Rows[2].Value;
                var count = (int)Rows[4].Value;
                var amount = (decimal)Rows[5].Value;
                var action = Rows[6].StrValue.ToUpper();

                // Unknown student ids fall back to DefaultRecord. class_info is a copy of the
                // struct.
                if(!Context.RecordsById.TryGetValue(stud_id, out var class_info))
                    class_info = Context.DefaultRecord;

                // Department ids are cached per course, so the field lookup runs once per distinct
                // course. The looked-up value is narrowed to ushort before caching.
                if(!Context.FieldIdCache.TryGetValue(course, out var dept))
                {
                    dept = (ushort)TSql.GetFieldFromId(Command, ResourceStrings.LookupString(52529),
                        ResourceStrings.LookupString(52525), course);
                    Context.FieldIdCache.Add(course, dept);
                }

                // The class data goes into parameters whose names differ from the fields:
                // CodeParam takes Track, GroupParam takes Kind and LevelParam takes Category. The
                // statements below bind by parameter, so this mapping must stay in step with them.
                IdParam.Value = stud_id;
                CodeParam.Value = class_info.Track;
                GroupParam.Value = class_info.Kind;
                LevelParam.Value = class_info.Category;
                CategoryParam.Value = category;
                SeqParam.Value = seq;
                CourseParam.Value = course;
                DeptParam.Value = dept;
                CountParam.Value = count;
                AmountParam.Value = amount;

                // An existing adjustment is matched by student id and sequence only. A zero result
                // means none was found.
                var result_id = TConvert.ToUInt(TConnection.NewScalar(Command, ResourceStrings.LookupString(52521),
                    new MySqlParameter[] { IdParam, SeqParam }));
                // A new id is issued when nothing matched, or when the action equals this resource
                // string even if a match exists. For example, with NextSeq at 100, the row gets
                // 101 and NextSeq stays at 101 for the next new row.
                if(result_id == 0 || action == ResourceStrings.LookupString(52576))
                {
                    NextSeq = NextSeq + 1;
                    ResultParam.Value = NextSeq;
                }
                else
                {
                    // The existing id is reused, and its earlier student transaction of kind
                    // StudAdjust is deleted first, so rewriting the row does not leave the old
                    // postings behind.
                    ResultParam.Value = result_id;
                    Account.DeleteStudTran(Context.Connection, ResourceStrings.LookupString(52571),
                        ResourceStrings.LookupString(52563), ResourceStrings.LookupString(52550),
                        result_id, DocType.StudAdjust);
                    // For this action the delete is the whole operation and nothing is
                    // re-inserted.
                    if(action == ResourceStrings.LookupString(52415))
                        return;
                }

                // All four writes share ResultParam. The two statements that use SubjectParam rely
                // on whatever value it already holds, because this method never assigns it.
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(52406), new MySqlParameter[] {
                    ResultParam,
                    IdParam,
                    CodeParam,
                    LevelParam,
                    GroupParam,
                    CategoryParam,
                    CountParam,
                    SeqParam,
                    AmountParam
                });
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(52243), new MySqlParameter[] {
                    ResultParam,
                    CourseParam,
                    LevelParam,
                    AmountParam
                });
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(53179), new MySqlParameter[] {
                    ResultParam,
                    SubjectParam,
                    IdParam,
                    CodeParam,
                    LevelParam,
                    GroupParam,
                    CategoryParam,
                    CountParam,
                    AmountParam
                });
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(53018), new MySqlParameter[] {
                    ResultParam,
                    SubjectParam,
                    CourseParam,
                    LevelParam,
                    AmountParam
                });
            }
        }

        /// <summary>
        /// Code-to-id lookup state for the extended grade import. Every getter upper-cases the
        /// code, throws on an unknown code, and narrows the uint id to the width its caller
        /// expects.
        /// </summary>
        private sealed class ExtendedImportState
        {
            public Dictionary<string, uint> DeptIds;
            public Dictionary<string, uint> ProductIds;
            public Dictionary<string, uint> CourseIds;
            public Dictionary<string, uint> GradeIds;
            public Dictionary<string, uint> LevelIds;
            public TConnection Connection;
            public Dictionary<string, uint> SubjectIds;
            public ImportExcel Importer;
            public Dictionary<uint, ClassInfo> RecordsById;
            public ClassInfo DefaultRecord;

            internal object GetDeptId(string code)
            {
                return DeptIds[code.ToUpper()];
            }

            internal object GetProductId(string code)
            {
                return (ushort)ProductIds[code.ToUpper()];
            }

            internal object GetCourseId(string code)
            {
                return (ushort)CourseIds[code.ToUpper()];
            }

            /// <summary>
            /// Grade ids are narrowed to byte, so stored values above 255 wrap. For example, 300
            /// becomes 44.
            /// </summary>
            internal object GetGradeId(string code)
            {
                return (byte)GradeIds[code.ToUpper()];
            }

            internal object GetLevelId(string code)
            {
                return (ushort)LevelIds[code.ToUpper()];
            }

            internal object GetOrAddNameId(string name)
            {
                var factory = new SubjectNameIdFactory();
                factory.Name = name;
                return (ushort)Connection.ExecFunc<uint>(factory.CreateNamedId);
            }

            internal object GetSubjectId(string code)
            {
                return (ushort)SubjectIds[code.ToUpper()];
            }
        }

        /// <summary>
        /// Same shape as NamedIdFactory, but passes a different resource string to AddIdFromName.
        /// </summary>
        private sealed class SubjectNameIdFactory
        {
            public string Name;

            internal uint CreateNamedId(MySqlCommand command)
            {
                return TSql.AddIdFromName(command, ResourceStrings.LookupString(52915), Name, false).Id;
            }
        }

        /// <summary>
        /// Imports receipt or grade document rows. Shared parameters are overwritten on each call.
        /// </summary>
        private sealed class ExtendedImportScope
        {
            public MySqlCommand Command;
            public List<ImportData> Rows;
            public MySqlParameter IdParam;
            public MySqlParameter RecordIdParam;
            public MySqlParameter CodeParam;
            public MySqlParameter NameParam;
            public MySqlParameter LevelParam;
            public MySqlParameter CourseParam;
            public MySqlParameter TypeParam;
            public MySqlParameter ItemParam;
            public MySqlParameter GroupParam;
            public MySqlParameter CategoryParam;
            public MySqlParameter CountParam;
            public MySqlParameter AmountParam;
            public MySqlParameter SeqParam;
            public MySqlParameter ReversalParam;
            public ExtendedImportState Context;

            /// <summary>
            /// Imports one document row. An earlier receipt with the same document id has its
            /// transaction removed. The document and its line are then written, and fee items of
            /// kind 1 also get a negated pair of reversal rows.
            /// </summary>
            internal void ImportGrades(IExcelDataReader reader)
            {
                Context.Importer.SetValues(reader);
                var doc_id = (uint)Rows[0].Value;
                var record_id = (uint)Rows[1].Value;
                var course = (ushort)Rows[2].Value;
                var category = (ushort)Rows[3].Value;
                var type = (byte)Rows[4].Value;
                var item = (ushort)Rows[5].Value;
                var group = (ushort)Rows[6].Value;
                var count = (int)Rows[7].Value;
                var amount = (decimal)Rows[8].Value;
                var seq = (ushort)Rows[9].Value;

                // Unknown record ids fall back to DefaultRecord. As in the adjustment import,
                // Track, Kind and Category feed CodeParam, NameParam and LevelParam.
                if(!Context.RecordsById.TryGetValue(record_id, out var class_info))
                    class_info = Context.DefaultRecord;

                IdParam.Value = doc_id;
                RecordIdParam.Value = record_id;
                CodeParam.Value = class_info.Track;
                NameParam.Value = class_info.Kind;
                LevelParam.Value = class_info.Category;
                CourseParam.Value = course;
                TypeParam.Value = type;
                ItemParam.Value = item;
                GroupParam.Value = group;
                CategoryParam.Value = category;
                CountParam.Value = count;
                AmountParam.Value = amount;
                SeqParam.Value = seq;

                // The fee kind of the item is read before any write. Only a kind of 1 triggers the
                // reversal branch below.
                var fee_kind = TLookup.GetByte(Command, Lookup.Table_Fee, Lookup.Field_StudRec, (uint)item);
                // A non-null scalar means this document id already exists. Its Receipt transaction
                // is deleted so the inserts below replace it rather than duplicate it.
                if(TConnection.NewScalar(Command, ResourceStrings.LookupString(52905), new MySqlParameter[] { IdParam }) != null)
                {
                    Account.DeleteStudTran(Context.Connection, ResourceStrings.LookupString(52983),
                        ResourceStrings.LookupString(52975), ResourceStrings.LookupString(52966),
                        doc_id, DocType.Receipt);
                }

                // The header insert comes first, then the item line. Both use the positive amount.
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(52956), new MySqlParameter[] {
                    IdParam,
                    RecordIdParam,
                    CategoryParam,
                    LevelParam,
                    TypeParam,
                    NameParam,
                    CourseParam,
                    GroupParam,
                    CountParam,
                    AmountParam,
                    SeqParam
                });
                TConnection.NewNonQuery(Command, ResourceStrings.LookupString(49577), new MySqlParameter[] {
                    IdParam,
                    ItemParam,
                    LevelParam,
                    AmountParam
                });
                if(fee_kind == 1)
                {
                    // AmountParam is negated only for the two reversal inserts. For example, an
                    // amount of 150.00 is written as -150.00 there. The next call resets it from
                    // its own row, so the negative value does not carry over.
                    AmountParam.Value = -amount;
                    TConnection.NewNonQuery(Command, ResourceStrings.LookupString(49619), new MySqlParameter[] {
                        IdParam,
                        ReversalParam,
                        RecordIdParam,
                        CodeParam,
                        LevelParam,
                        NameParam,
                        CourseParam,
                        CountParam,
                        AmountParam
                    });
                    TConnection.NewNonQuery(Command, ResourceStrings.LookupString(49331), new MySqlParameter[] {
                        IdParam,
                        ReversalParam,
                        ItemParam,
                        LevelParam,
                        AmountParam
                    });
                }
            }
        }

        /// <summary>
        /// State for finding or creating the grade-control id of a student, year and course.
        /// IsRegular, ClassNo and GroupNo decide what is updated or inserted.
        /// </summary>
        private sealed class GradeControlLockState
        {
            public uint StudentId;
            public ushort YearNo;
            public uint CourseId;
            public MySqlCommand Command;
            public bool IsRegular;
            public ushort ClassNo;
            public ushort GroupNo;

            /// <summary>
            /// Returns the existing id when one matches student, year and course, optionally
            /// updating its class number first. Otherwise it inserts a new row under the write lock
            /// and returns the generated id.
            /// </summary>
            internal uint ResolveGradeId(TLock lck)
            {
                var param_stud = TConnection.Parameter(ResourceStrings.LookupString(49353), MySqlDbType.UInt32, StudentId);
                var param_year = TConnection.Parameter(ResourceStrings.LookupString(49349), MySqlDbType.UInt16, YearNo);
                var param_course = TConnection.Parameter(ResourceStrings.LookupString(49212), MySqlDbType.UInt24, CourseId);

                // The lookup runs before the lock is taken. Only the insert below is inside the
                // lock.
                var get_id = TConnection.NewScalar(Command, ResourceStrings.LookupString(49207),
                    new MySqlParameter[] { param_stud, param_year, param_course });
                if(get_id != null)
                {
                    var id = Convert.ToUInt32(get_id);
                    // Only regular rows have their class number overwritten with ClassNo. Other
                    // rows are returned unchanged.
                    if(IsRegular)
                    {
                        TConnection.NewNonQuery(Command, ResourceStrings.LookupString(49235), new MySqlParameter[] {
                            TConnection.Parameter(ResourceStrings.LookupString(50070), MySqlDbType.UInt16, ClassNo),
                            TConnection.Parameter(ResourceStrings.LookupString(50065), MySqlDbType.UInt32, id)
                        });
                    }
                    return id;
                }

                using(lck.WriteLock())
                {
                    // The level is read from the course lookup by ClassNo inside the lock, just
                    // before the insert that stores it.
                    var level = TLookup.GetByte(Command, Lookup.Table_Course, Lookup.Field_CLevel, (uint)ClassNo);
                    var param_class = TConnection.Parameter(ResourceStrings.LookupString(50070), MySqlDbType.UInt16, ClassNo);
                    var param_group = TConnection.Parameter(ResourceStrings.LookupString(50055), MySqlDbType.UInt16, GroupNo);
                    var param_level = TConnection.Parameter(ResourceStrings.LookupString(50048), MySqlDbType.UByte, level);
                    // The generated key comes back as a long and is narrowed to uint for the
                    // caller.
                    TConnection.NewNonQuery(Command, ResourceStrings.LookupString(50170), out long new_id, out int affected,
                        new MySqlParameter[] { param_stud, param_year, param_level, param_class, param_course, param_group });
                    return (uint)new_id;
                }
            }
        }

        /// <summary>
        /// Saves one observation for an exam detail, reusing the request's detail id when it is
        /// nonzero.
        /// </summary>
        private sealed class ExamDetailSaver
        {
            public ExamController.RequestSaveObsVal Request;
            public TConnection Connection;
            public MySqlParameter ExamIdParam;
            public MySqlParameter QuestionParam;
            public MySqlParameter ValueParam;
            public MySqlParameter ObservationParam;

            /// <summary>
            /// Finds the id in two steps. A nonzero Request.DetId is used directly. Otherwise the
            /// id is looked up by exam, question and value. If both give 0, a new row is inserted
            /// and its generated id is returned. Otherwise only the observation of that id is
            /// updated.
            /// </summary>
            internal uint SaveObservation(TLock lck)
            {
                var id = Request.DetId;
                if(id == 0)
                {
                    var get_id = Connection.ExecScalar(ResourceStrings.LookupString(49934),
                        new MySqlParameter[] { ExamIdParam, QuestionParam, ValueParam });
                    if(get_id != null)
                        id = Convert.ToUInt32(get_id);
                }
                // Only the write is done inside the write lock. The lookup above runs without it.
                if(id == 0)
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(49838), out long new_id, out int affected,
                            new MySqlParameter[] { ExamIdParam, QuestionParam, ValueParam, ObservationParam });
                        id = (uint)new_id;
                    }
                }
                else
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(49863), new MySqlParameter[] {
                            TConnection.Parameter(ResourceStrings.LookupString(49680), MySqlDbType.UInt32, id),
                            ObservationParam
                        });
                    }
                }
                return id;
            }
        }

        /// <summary>
        /// Saves one multiple-choice answer for a detail and question.
        /// </summary>
        private sealed class AnswerSaver
        {
            public ExamController.RequestSaveAnswerMultipleChoice Request;
            public uint DetailId;
            public TConnection Connection;

            /// <summary>
            /// Follows the same find-then-insert-or-update steps as SaveObservation, keyed by
            /// detail and question, with the answer and score as the values written.
            /// </summary>
            internal uint SaveMultipleChoiceAnswer(TLock lck)
            {
                var id = Request.DetId;
                // The parameters are built once and shared by the lookup, the insert and the
                // update. The update reuses only the answer and score parameters, plus the id.
                var param_detail = TConnection.Parameter(ResourceStrings.LookupString(49679), MySqlDbType.UInt32, DetailId);
                var param_question = TConnection.Parameter(ResourceStrings.LookupString(49671), MySqlDbType.UInt16, Request.Question);
                var param_answer = TConnection.Parameter(ResourceStrings.LookupString(49788), MySqlDbType.UByte, Request.Answer);
                var param_score = TConnection.Parameter(ResourceStrings.LookupString(49783), MySqlDbType.UByte, Request.Score);

                if(id == 0)
                {
                    var get_id = Connection.ExecScalar(ResourceStrings.LookupString(49777),
                        new MySqlParameter[] { param_detail, param_question });
                    if(get_id != null)
                        id = Convert.ToUInt32(get_id);
                }
                if(id == 0)
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(50601), out long new_id, out int affected,
                            new MySqlParameter[] { param_detail, param_question, param_answer, param_score });
                        id = (uint)new_id;
                    }
                }
                else
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(50631), new MySqlParameter[] {
                            TConnection.Parameter(ResourceStrings.LookupString(50438), MySqlDbType.UInt32, id),
                            param_answer,
                            param_score
                        });
                    }
                }
                // Lookup.Object_ExamAnsDet is deleted for DetailId after both the insert path and
                // the update path.
                TLookup.DeleteObject(Lookup.Object_ExamAnsDet, DetailId);
                return id;
            }
        }

        /// <summary>
        /// Saves the free-text comment for a detail and question.
        /// </summary>
        private sealed class CommentSaver
        {
            public ExamController.RequestSaveAnswerComments Request;
            public uint DetailId;
            public TConnection Connection;

            /// <summary>
            /// Same find-then-insert-or-update steps as the answer saver. Comments are bound as
            /// VarChar, and an update rewrites only the comment text.
            /// </summary>
            internal uint SaveComment(TLock lck)
            {
                var id = Request.DetId;
                var param_detail = TConnection.Parameter(ResourceStrings.LookupString(50437), MySqlDbType.UInt32, DetailId);
                var param_question = TConnection.Parameter(ResourceStrings.LookupString(50557), MySqlDbType.UInt16, Request.Question);
                var param_comments = TConnection.Parameter(ResourceStrings.LookupString(50546), MySqlDbType.VarChar, Request.Comments);

                if(id == 0)
                {
                    var get_id = Connection.ExecScalar(ResourceStrings.LookupString(50539),
                        new MySqlParameter[] { param_detail, param_question });
                    if(get_id != null)
                        id = Convert.ToUInt32(get_id);
                }
                if(id == 0)
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(50339), out long new_id, out int affected,
                            new MySqlParameter[] { param_detail, param_question, param_comments });
                        id = (uint)new_id;
                    }
                }
                else
                {
                    using(lck.WriteLock())
                    {
                        Connection.ExecNonQuery(ResourceStrings.LookupString(50376), new MySqlParameter[] {
                            TConnection.Parameter(ResourceStrings.LookupString(50194), MySqlDbType.UInt32, id),
                            param_comments
                        });
                    }
                }
                return id;
            }
        }

        /// <summary>
        /// Finds or creates a final record from one caller-built parameter array.
        /// </summary>
        private sealed class FinalRecordSaver
        {
            public TConnection Connection;
            /// <summary>
            /// Used for both the lookup and the insert. It needs at least five elements, since
            /// index 4 is overwritten with the current date before inserting.
            /// </summary>
            public MySqlParameter[] Parameters;

            internal uint SaveFinalRecord(TLock lck)
            {
                // The lookup passes the whole array, including whatever value index 4 holds at
                // that point.
                var get_id = Connection.ExecScalar(ResourceStrings.LookupString(50193), Parameters);
                if(get_id != null)
                    return Convert.ToUInt32(get_id);

                using(lck.WriteLock())
                {
                    // The date is set only on the insert path, so a found record keeps its stored
                    // date. The array also keeps this date value after the call.
                    Parameters[4].Value = TConvert.ToDateInt(DateTime.Now);
                    Connection.ExecNonQuery(ResourceStrings.LookupString(51135), out long new_id, out int affected, Parameters);
                    return (uint)new_id;
                }
            }
        }

        /// <summary>
        /// Holds an inclusive upper bound for record start values.
        /// </summary>
        private sealed class GradeFinalStartFilter
        {
            public int StartLimit;
            public Predicate<GradeFinalRec> StartMatch;

            /// <summary>
            /// Passes records whose Start does not exceed the limit. With StartLimit 5, a Start of
            /// 5 passes and a Start of 6 does not.
            /// </summary>
            internal bool MatchesStart(GradeFinalRec rec)
            {
                return rec.Start <= StartLimit;
            }
        }

        /// <summary>
        /// Same inclusive start test, for average records.
        /// </summary>
        private sealed class GradeFinalAverageStartFilter
        {
            public int StartLimit;
            public Predicate<GradeFinalAverageRec> StartMatch;

            internal bool MatchesStart(GradeFinalAverageRec rec)
            {
                return rec.Start <= StartLimit;
            }
        }

        /// <summary>
        /// Same inclusive start test, for term records.
        /// </summary>
        private sealed class GradeTermStartFilter
        {
            public int StartLimit;
            public Predicate<GradeTermRec> StartMatch;

            internal bool MatchesStart(GradeTermRec rec)
            {
                return rec.Start <= StartLimit;
            }
        }

        /// <summary>
        /// Student, term and class data used to re-mark enrolled subjects as regular.
        /// </summary>
        private sealed class AssessDeleteContext
        {
            public TConnection Connection;
            public uint StudentId;
            public ushort Term;
            public uint ClassNo;
            public ushort GroupNo;
            public byte Level;

            /// <summary>
            /// Acts only when the setup flag in lookup row 1 is true. The enrolled subjects are
            /// read through Connection, while the update runs on the given command.
            /// </summary>
            internal void ApplyRegular(MySqlCommand command)
            {
                if(TLookup.GetBoolean(command, Lookup.Table_Setup, Lookup.Field_AutoRegular, 1u))
                {
                    var subjects = Enroll.EnrolledSubjects(Connection, StudentId, Term);
                    Enroll.SetEnrolledRegular(command, subjects, ClassNo, Term, GroupNo, Level);
                }
            }
        }

        /// <summary>
        /// Holds the student parameter and test id used to recompute totals and remove a test.
        /// </summary>
        private sealed class ActionState
        {
            public MySqlParameter StudentParam;
            public uint TestId;

            /// <summary>
            /// Reads the first row of the totals query and writes total and count back for the
            /// student, then deletes the test row.
            /// </summary>
            internal void ResetStudentTotals(MySqlCommand command)
            {
                ushort total = 0;
                ushort count = 0;
                using(var reader = TConnection.NewReader(command, ResourceStrings.LookupString(51173),
                    new MySqlParameter[] { StudentParam }))
                {
                    // With no row, total and count stay 0 and are still written. Column 0 is read
                    // as UInt16, while column 1 goes through TConvert.ToUShort.
                    if(reader.Read())
                    {
                        total = reader.GetUInt16(0);
                        count = TConvert.ToUShort(reader[1]);
                    }
                }
                TConnection.NewNonQuery(command, ResourceStrings.LookupString(50969), new MySqlParameter[] {
                    TConnection.Parameter(ResourceStrings.LookupString(51038), MySqlDbType.UInt16, total),
                    TConnection.Parameter(ResourceStrings.LookupString(51032), MySqlDbType.UInt16, count),
                    StudentParam
                });
                // The test row is deleted only after the totals update has run.
                TLookup.DeleteRow(Lookup.Table_Test, TestId);
            }
        }
    }
    /// <summary>
    /// Plain data holder with a settable id, code and name and no behaviour of its own.
    /// </summary>
    public class Dept
    {
        /// <summary>
        /// 部門ID
        /// </summary>
        public uint Id { get; set; }
        /// <summary>
        /// 部門代碼
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 部門名稱
        /// </summary>
        public string Name { get; set; }
    }
    /// <summary>
    /// Plain data holder with a settable id, code and name and no behaviour of its own.
    /// </summary>
    public class Product
    {
        /// <summary>
        /// 產品ID
        /// </summary>
        public uint Id { get; set; }
        /// <summary>
        /// 產品代碼
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 產品名稱
        /// </summary>
        public string Name { get; set; }
    }
}
