/*
 * Computes, stores and reads student fee assessments, discounts, payment schedules and receipt
 * postings for one student (sub) in one period. ComputeAssess drives the main path. It loads the
 * enrollment row and the period's cached assessment rules and payment-plan options, matches rule
 * details against the enrollment to build a fee list, and applies availed discounts to each fee's
 * Net. It then splits the result into scheduled payments and deletes and rewrites the stored rows.
 * PostReceipt writes a receipt's ledger lines and can reassess a later period. The static caches
 * in Lookup and ClassHoursCache are shared by all callers, and entries are dropped after writes
 * that change them.
 */
using System;
using System.Linq;
using MySqlConnector;

namespace ValtaRia
{
    public static partial class Account
    {
        #region Types
        #region PaymentDetRec
        /// <summary>
        /// First receipt-side ledger row returned by StudFirstPayment. Amount holds the negated
        /// stored value, so a payment stored as a negative comes back positive.
        /// </summary>
        public class PaymentDetRec
        {
            public int No;
            public int Date;
            public decimal Amount;
        }
        #endregion

        #region AmountDueRec
        /// <summary>
        /// Result of GetAmountDue. DueDate doubles as a status: -2 means nothing is owed (balance
        /// zero or below), -3 means no enrollment row was found, and any other value is the due
        /// date of the first row returned by the due query. In both sentinel cases Amount is 0 and
        /// Balance still carries the computed balance.
        /// </summary>
        public struct AmountDueRec
        {
            public string Plan;
            public int DueDate;
            public decimal Amount;
            /// <summary>
            /// Balance including the current period, minus TotalNoPostSL on the normal path. The -2
            /// and -3 sentinel returns keep the balance before that subtraction.
            /// </summary>
            public decimal Balance;
            public string Term;
            public string DiscNames;
            /// <summary>
            /// Sum of availed discount amounts whose discount has NoPostSL set, as read by
            /// RetrieveDiscAmount. It is subtracted from the balance because those discounts are
            /// not written to the ledger.
            /// </summary>
            public decimal TotalNoPostSL;
        }
        #endregion
        #endregion

        #region ReadOnly
        /// <summary>
        /// Indexed directly by the docType byte in DocDesc, so position must match the doc type
        /// value. Slot 0 is empty, and the array has 24 entries laid out in the same positions as
        /// DocTypeDesc. A docType of 24 or more throws IndexOutOfRangeException in DocDesc.
        /// </summary>
        public static readonly string[] DocTypePrefix = new[]
        {
            string.Empty, "AS", "AS", "ASA", "ASA", "ASUB", "ASUB", 
            "ASUBL", "ASUBL", "ASUBLM", "ASUBLM", "ASUBP", "ASUBP", 
            "ASUBPC", "ASUBPC", "ASUBS", "ASUBS", "ASUBT", "ASUBT", 
            "ASUBU", "ASUBU", "ASUBX", "ASUBX", ResourceStrings.LookupString(20620)
        };
        /// <summary>
        /// Long descriptions laid out in the same 24 positions as DocTypePrefix. Index 0 is empty,
        /// so both arrays can be indexed by the same doc type byte.
        /// </summary>
        public static readonly string[] DocTypeDesc = new[]
        {
            string.Empty, "ASSESSMENT", "ASSESSED", "VALIDATED", "ASS-DISC", "ASS-DISC-DELETE", "ASS-DISC-SAVE", 
            "ASS-SUBJ-SELECT", "ASS-SUBJ-UNSELECT", "ASS-SUBJ-SELECT-ROOM", "ASS-SUBJ-SELECT-ROOM-MULTI", "ASS-SUBJ-UNSELECT-ROOM", 
            "ASS-SUBJ-UNSELECT-ROOM-MULTI", "ASS-SUBJ-SELECT-ROOM-CROSS", "ASS-SUBJ-SELECT-ROOM-CROSS-MULTI", "ASS-SUBJ-UNSELECT-ROOM-CROSS", 
            "ASS-SUBJ-UNSELECT-ROOM-CROSS-MULTI", "ASS-SUBJ-SELECT-ROOM-OVERRIDE", "ASS-SUBJ-SELECT-ROOM-OVERRIDE-MULTI", 
            "ASS-SUBJ-UNSELECT-ROOM-OVERRIDE", "ASS-SUBJ-UNSELECT-ROOM-OVERRIDE-MULTI", "ASS-SUBJ-SELECT-EXCLUDE", 
            "ASS-SUBJ-UNSELECT-EXCLUDE", ResourceStrings.LookupString(21304)
        };
        /// <summary>
        /// Four entries with index 0 empty. The three non-empty messages describe the same three
        /// failure conditions that ComputeAssess and ComputeDown report through AssessError: no
        /// enrollment row, no matching payment option, and a payment option without schedule rows.
        /// </summary>
        public static readonly string[] assessErrorDesc = new []{string.Empty, "THE STUDENT IS NOT ENROLLED", "CANNOT FIND DOWNPAYMENT OPTION", "THE SELECTED DOWNPAYMENT OPTION HAS NO PAYMENT SCHEDULE"};
        /// <summary>
        /// Hours per class number, filled lazily by RetrieveEnrolledSubjects through a scalar
        /// query. Because it is static and concurrent, every caller and thread shares it, and a
        /// class's hours are queried only the first time that class is seen.
        /// </summary>
        private static readonly NonBlocking.ConcurrentDictionary<uint, ushort> ClassHoursCache = new NonBlocking.ConcurrentDictionary<uint, ushort>();
        /// <summary>
        /// Sorts fees by TypeOrder ascending. List.Sort is not stable, so fees with equal TypeOrder
        /// may change relative order. ComputeDisc later indexes fees by position and relies on
        /// same-type fees sitting together.
        /// </summary>
        private static readonly Comparison<FeeRec> FeeTypeOrderComparer = (a, b) => a.TypeOrder.CompareTo(b.TypeOrder);
        #endregion

        #region Public Methods
        /// <summary>
        /// Receipts get "OR n" or, above the threshold, "OLD OR" plus the remainder. For example,
        /// 1000000005 gives "OLD OR 5" and 1000000000 gives "OR 1000000000". Any other type gives
        /// prefix, space and number, so docType 1 with docNo 42 gives "AS 42".
        /// </summary>
        public static string DocDesc(uint docNo, byte docType)
        {
            if (docType == (byte) DocType.Receipt)
                return docNo <= 1000000000 ? "OR " + docNo : "OLD OR " + (docNo % 1000000000);

            return DocTypePrefix[docType] + " " + docNo;
        }

        /// <summary>
        /// Same threshold as the receipt branch of DocDesc, returning only the label without the
        /// number.
        /// </summary>
        public static string ReceiptDesc(uint docNo) => docNo <= 1000000000 ? "OR" : "OLD OR";

        #region StudLedgerRec
        /// <summary>
        /// One ledger row as read by GetStudLedger, with columns 0 to 3 mapped in order.
        /// </summary>
        public struct StudLedgerRec
        {
            public uint DocNo;
            public byte DocType;
            public int Date;
            public decimal Amount;
        }

        /// <summary>
        /// Runs the looked-up ledger query for the student and period and returns the rows in query
        /// order. An empty result gives an empty list, never null.
        /// </summary>
        public static System.Collections.Generic.List<StudLedgerRec> GetStudLedger(ValtaRia.TConnection conn, uint sub, ushort period)
        {
            var parSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub);
            var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period);
            var studLedger = new System.Collections.Generic.List<StudLedgerRec>();
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(30429), parSub, parPeriod))
            { while (dr.Read()) studLedger.Add(new StudLedgerRec {DocNo = dr.GetUInt32(0), DocType = dr.GetByte(1), Date = dr.GetInt32(2), Amount = dr.GetDecimal(3)}); }
            return studLedger;
        }
        #endregion

        #region NotifySchedRec
        /// <summary>
        /// Uses the command the caller supplies rather than opening its own, so the query runs
        /// wherever that command is bound. Columns 0 to 10 are mapped by position, so the query's
        /// column order must match the initializer.
        /// </summary>
        public static System.Collections.Generic.List<NotifySchedRec> GetNotifySched(MySqlCommand cm)
        {
            var ret = new System.Collections.Generic.List<NotifySchedRec>();
            using (var dr = ValtaRia.TConnection.NewReader(cm, ResourceStrings.LookupString(30314)))
                while (dr.Read())
                    ret.Add(new NotifySchedRec {Level=dr.GetByte(0), Course=dr.GetUInt16(1), Year=dr.GetByte(2), Section=dr.GetUInt16(3), Start=dr.GetInt32(4), End=dr.GetInt32(5), Period=dr.GetUInt16(6), Type=dr.GetByte(7), Resource=dr.GetUInt16(8), AutoOpen=dr.GetByte(9), LogType=dr.GetByte(10)});

            return ret;
        }
        #endregion

        #region AmountDue
        /// <summary>
        /// Returns what the student owes now under the stored payment schedule. It computes the
        /// balance including the current period, stops early with a sentinel DueDate if nothing is
        /// owed or there is no enrollment, subtracts unposted discounts, and reads the due rows for
        /// the enrollment and date. The first due row's amount plus any gap between balance and all
        /// due rows is the amount due. For example, balance 9,000 with due rows 3,000, 2,000 and
        /// 4,000 gives 3,000 + 9,000 - 9,000 = 3,000. A balance of 8,000 would give 2,000.
        /// </summary>
        public static AmountDueRec GetAmountDue(ValtaRia.TConnection conn, uint sub, ushort period, int date)
        {
            var parSub = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18917), MySqlDbType.UInt32, sub);
            var parPeriod = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18913), MySqlDbType.UInt16, period);
            // period is a ushort, so this resolves to the overload that maps the period to its
            // start date first. Passing an int would select the start-date overload instead and
            // skip that lookup.
            var balance = StudPrevBal(conn, sub, period, true);
            // A zero or credit balance short-circuits before any enrollment or schedule lookup.
            if (balance <= 0)
                return new AmountDueRec
                {
                    Plan = string.Empty, DueDate = -2, Amount = 0, Balance = balance, Term = string.Empty, DiscNames = string.Empty, TotalNoPostSL = 0
                };

            // Zero marks "not found"; both stay zero if the enrollment query returns no row.
            uint enrollNo = 0;
            ushort assDownId = 0;
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(18904), parSub, parPeriod))
            {
                if (dr.Read())
                {
                    enrollNo = dr.GetUInt32(0);
                    assDownId = dr.GetUInt16(1);
                }
            }
            // No enrollment number means no schedule to read, so DueDate -3 is returned with the
            // raw balance.
            if (enrollNo == 0)
                return new AmountDueRec
                {
                    Plan = string.Empty, DueDate = -3, Amount = 0, Balance = balance, Term = string.Empty, DiscNames = string.Empty, TotalNoPostSL = 0
                };

            // Discounts flagged NoPostSL are not in the ledger, so their total is taken off the
            // ledger balance here to reflect what is really owed.
            RetrieveDiscAmount(conn, sub, period, out var discNames, out var totalNoPostSL);
            balance -= totalNoPostSL;
            decimal amount = 0;
            var dueDate = 0;
            decimal dueTotal = 0;
            // The period's payment options and schedule rows come from the object cache, so
            // repeated calls for the same period reuse one loaded DownDictRec.
            var downDict = RetrieveDown(conn, period);
            // A zero plan id leaves Plan empty instead of looking up a code.
            var plan = assDownId == 0 ? string.Empty : TWebApi.TLookup.GetStringX(Lookup.Table_AssDown, Lookup.Field_Code, assDownId);
            // hasDownDet is true only when the plan has at least one schedule row. Without one,
            // Term stays empty even when a due row is found.
            var hasDownDet = downDict.DownDet.TryGetValue(assDownId, out var downDet) && downDet.Count > 0;
            var term = string.Empty;
            // A date of 0 means "as of today", using TDateTime.NowInt's integer date form.
            if (date == 0)
                date = ValtaRia.TDateTime.NowInt();
            using (new ValtaRia.PooledReader(conn, out var drDue, ResourceStrings.LookupString(18706),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18613), MySqlDbType.UInt32, enrollNo),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18602), MySqlDbType.Int32, date)))
            {
                // Only the first row supplies the amount, due date and term. The remaining rows
                // are only summed into dueTotal.
                if (drDue.Read())
                {
                    amount = drDue.GetDecimal(0);
                    dueDate = drDue.GetInt32(1);
                    dueTotal += amount;
                    // Column 2 is a schedule row number. It is matched against DownDetRec.No to
                    // pick the term name; if no row matches, Term stays empty.
                    var detNo = drDue.GetByte(2);
                    if (hasDownDet)
                    {
                        var index = downDet.FindIndex(d => d.No == detNo);
                        if (index != -1)
                            term = downDet[index].Name;
                    }
                    while (drDue.Read())
                        dueTotal += drDue.GetDecimal(0);
                }
            }
            // amount becomes first due amount plus (balance - total of all due rows). When the
            // student has paid ahead of the schedule, the difference is negative and reduces what
            // is due now.
            amount += balance - dueTotal;
            return new AmountDueRec
            {
                Plan = plan, DueDate = dueDate, Amount = amount > 0 ? amount : 0, Balance = balance, Term = term, DiscNames = discNames, TotalNoPostSL = totalNoPostSL
            };
        }

        /// <summary>
        /// Returns 0 when there is no cached enrollment record. It returns -1 when the record is
        /// assessment-locked and the setup row 1 AssessLock flag is on, and -2 when the record is
        /// validated and editOffEnr is 0. The lock check runs first, so a record that is both
        /// locked and validated gives -1.
        /// </summary>
        public static int AssessLockedValidated(ValtaRia.TConnection conn, uint enrollNo, byte editOffEnr) =>
            conn.ExecFunc(comm =>
            {
                var enrollNoRec = Lookup.EnrollNoCache.GetOrAdd(comm, enrollNo);
                if (enrollNoRec == null)
                    return 0;
                if (enrollNoRec.AssessLock == 1 && TWebApi.TLookup.GetBoolean(comm, Lookup.Table_Setup, Lookup.Field_AssessLock, 1))
                    return -1;
                if (enrollNoRec.Validated == 1 && editOffEnr == 0)
                    return -2;
                return 0;
            });
        #endregion

        #region Receipt
        /// <summary>
        /// Posts a receipt to the ledger tables. Three statements run first with the receipt number
        /// and doc type 3. If sub is 0, the receipt's own row supplies sub, period, campus, dept,
        /// date and cancelled. Cancelled receipts or an unknown student only drop the cached
        /// previous balance. Otherwise each receipt fee line produces per-fee and per-account rows,
        /// a student total row is written, the enrollment is updated, and a later period found for
        /// the student is reassessed.
        /// </summary>
        public static void PostReceipt(ValtaRia.TConnection conn, uint receiptNo, uint sub = 0, ushort period = 0, byte campus = 0, byte dept = 0, int date = 0, byte cancelled = 0)
        {
            var parReceiptNo = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18599), MySqlDbType.UInt32, receiptNo);
            // The same value 3 is passed as the doc type by StudDownPayment and StudFirstPayment
            // when they read payments back.
            var parDocType = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18593), MySqlDbType.UByte, (byte) 3);
            using (new ValtaRia.PooledCommand(conn, out var comm))
            {
                ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(18585), parReceiptNo, parDocType);
                ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(18648), parReceiptNo, parDocType);
                ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(18454), parReceiptNo, parDocType);
                // With sub 0 the caller's other optional arguments are replaced by the receipt
                // row's values. If no row is read they keep their defaults and sub stays 0.
                if (sub == 0)
                {
                    using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(18529), parReceiptNo))
                    {
                        if (dr.Read())
                        {
                            sub = dr.GetUInt32(0);
                            period = dr.GetUInt16(1);
                            campus = dr.GetByte(2);
                            dept = dr.GetByte(3);
                            date = dr.GetInt32(4);
                            cancelled = dr.GetByte(5);
                        }
                    }
                }

                // The period start is computed before the early return because the PrevBalCache
                // key needs it even for cancelled receipts.
                var start = TWebApi.TLookup.GetInt(comm, Lookup.Table_Period, Lookup.Field_NStart, period);
                // A cancelled receipt, or one whose student could not be resolved, posts nothing.
                // Only the cached previous balance for that student and period start is dropped so
                // it is recomputed.
                if (cancelled == 1 || sub == 0)
                {
                    Lookup.PrevBalCache.Delete(new SubStartRec {Sub = sub, Start = start}, true);
                    return;
                }

                var parSub = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19342), MySqlDbType.UInt32, sub);
                var parPeriod = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19338), MySqlDbType.UInt16, period);
                // Parameters with placeholder values are created once and their Value is
                // reassigned per row below, so each statement must read the value set just before
                // it runs.
                var parEnrollNo = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19333), MySqlDbType.UInt32, 0);
                var parDate = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19450), MySqlDbType.Int32, date);
                var parFee = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19447), MySqlDbType.UInt16, 0);
                var parCoa = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19443), MySqlDbType.UInt16, 0);
                var parCampus = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19439), MySqlDbType.UByte, campus);
                var parDept = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19430), MySqlDbType.UByte, dept);
                var parAmount = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19427), MySqlDbType.NewDecimal, 0);

                // The department's OR period is mapped to its start date. The extra statement with
                // period and dept runs only when the receipt's period starts later than that.
                var orPeriod = TWebApi.TLookup.GetUShort(comm, Lookup.Table_Dept, Lookup.Field_OrPeriod, dept);
                var orStart = TWebApi.TLookup.GetInt(comm, Lookup.Table_Period, Lookup.Field_NStart, orPeriod);
                if (start > orStart)
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19418), parPeriod, parDept);

                // Level comes from the scalar query for the student and period. A 0 or missing
                // result falls back to the level on the student's cached record.
                var level = ValtaRia.TConvert.ToByte(ValtaRia.TConnection.NewScalar(comm, ResourceStrings.LookupString(19242), parSub, parPeriod));
                if (level == 0)
                    level = Lookup.SubCache.GetOrAdd(comm, sub).Level;
                var parLevel = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19310), MySqlDbType.UByte, level);

                decimal studRecTotal = 0;
                using (new ValtaRia.PooledReader(conn, out var drFee, ResourceStrings.LookupString(19304), parReceiptNo))
                {
                    // Each receipt fee line can produce two rows: a fee row when the fee has
                    // StudRec set, and an account row when the fee's chart account is marked
                    // subsidiary. A line with neither flag writes nothing.
                    while (drFee.Read())
                    {
                        var fee = drFee.GetUInt16(0);
                        var feeSub = drFee.GetUInt32(1);
                        var feeDept = drFee.GetByte(2);
                        var amount = drFee.GetDecimal(3);
                        var feeRow = TWebApi.TLookup.GetTableRow(comm, Lookup.Table_Fee, fee);
                        var studRec = feeRow.GetBoolean(Lookup.Field_StudRec);
                        var coa = feeRow.GetUShort(Lookup.Field_Coa);
                        var subsidiary = TWebApi.TLookup.GetBoolean(comm, Lookup.Table_Coa, Lookup.Field_Subsidiary, coa);
                        // A line with dept 0 uses the receipt's dept. parDept is shared, so it is
                        // reset to dept after the loop.
                        parDept.Value = feeDept == 0 ? dept : feeDept;
                        if (studRec)
                        {
                            parFee.Value = fee;
                            parAmount.Value = -amount;
                            // Only StudRec fees are summed. The summary row written after the loop
                            // therefore covers just those fees, not subsidiary-only lines.
                            studRecTotal += amount;
                            ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19114), parReceiptNo, parDocType, parFee, parDept, parAmount);
                        }
                        if (subsidiary)
                        {
                            parCoa.Value = coa;
                            // A line with sub 0 falls back to the receipt's student. Since parSub
                            // is overwritten here, it is restored to sub before the summary insert
                            // and again before the next-period query.
                            parSub.Value = feeSub == 0 ? sub : feeSub;
                            parAmount.Value = -amount;
                            ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19140), parReceiptNo, parDocType, parCoa, parSub, parPeriod, parCampus, parDept, parDate, parAmount);
                        }
                    }
                }

                // The summary, enrollment update and final insert run only when at least one
                // StudRec fee had a non-zero total.
                if (studRecTotal != 0)
                {
                    parSub.Value = sub;
                    parDept.Value = dept;
                    parAmount.Value = -studRecTotal;
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19894), parReceiptNo, parDocType, parSub, parPeriod, parCampus, parLevel, parDept, parDate, parAmount);
                    // The enrollment number for this student and period is passed to the update,
                    // and the date parameter is switched from the receipt date to today for that
                    // update only.
                    var enrollNo = Enroll.GetEnrollNo(comm, sub, period);
                    parEnrollNo.Value = enrollNo;
                    parDate.Value = ValtaRia.TDateTime.NowInt();
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19741), out long lastInsertId, out int affected, parEnrollNo, parDate);
                    // The cached enrollment record is dropped only when the update changed rows,
                    // so later reads see the new state.
                    if (affected > 0)
                        Lookup.EnrollNoCache.Delete(enrollNo, true);
                    // This insert uses the positive total, unlike the negative amounts written to
                    // the ledger above.
                    parAmount.Value = studRecTotal;
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(19782), parSub, parAmount,
                        ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19681), MySqlDbType.UByte, (byte) 4),
                        ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19674), MySqlDbType.UByte, (byte) 1));
                }

                // The receipt changes the student's balance, so the cached previous balance for
                // this period start is dropped before any reassessment reads it.
                Lookup.PrevBalCache.Delete(new SubStartRec {Sub = sub, Start = start}, true);
                var parStart = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(19666), MySqlDbType.Int32, start);
                parSub.Value = sub;
                // Looks up a period for the student using the current period start. If one is
                // found and it differs from the receipt's period, that period is reassessed, and
                // its AssessError is discarded.
                var nextPeriod = ValtaRia.TConvert.ToUShort(ValtaRia.TConnection.NewScalar(comm, ResourceStrings.LookupString(19660), parSub, parStart));
                if (nextPeriod != 0 && period != nextPeriod)
                    ComputeAssess(conn, sub, nextPeriod, out _);
            }
        }
        #endregion

        #region Balance
        /// <summary>
        /// Builds the query from three looked-up pieces, choosing the middle piece by
        /// includeCurrentPeriod. A DBNull result gives 0, and Convert.ToDecimal also turns a null
        /// reference into 0. This overload bypasses PrevBalCache.
        /// </summary>
        public static decimal StudPrevBal(ValtaRia.TConnection conn, uint sub, int start, bool includeCurrentPeriod = false)
        {
            var result = conn.ExecScalar(ResourceStrings.LookupString(19527) + (includeCurrentPeriod ? ResourceStrings.LookupString(20442) : ResourceStrings.LookupString(20444)) + ResourceStrings.LookupString(20441),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20432), MySqlDbType.UInt32, sub),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20428), MySqlDbType.Int32, start));
            return result != DBNull.Value ? Convert.ToDecimal(result) : 0;
        }

        /// <summary>
        /// Maps the period to its start through the lookup table, then delegates to the start-based
        /// overload.
        /// </summary>
        public static decimal StudPrevBal(ValtaRia.TConnection conn, uint sub, ushort period, bool includeCurrentPeriod = false)
        {
            var start = TWebApi.TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
            return StudPrevBal(conn, sub, start, includeCurrentPeriod);
        }

        /// <summary>
        /// The scalar is converted directly. A null reference converts to 0, but Convert.ToDecimal
        /// throws for DBNull.
        /// </summary>
        public static decimal StudBal(ValtaRia.TConnection conn, uint sub) =>
            Convert.ToDecimal(conn.ExecScalar(ResourceStrings.LookupString(20422), ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20244), MySqlDbType.UInt32, sub)));

        /// <summary>
        /// Reads the student's payments for the period using doc type 3 and the first schedule due
        /// date. If that gives DBNull, a second query without the due date is tried. The result is
        /// negated so the stored negative amounts come back positive. A null reference gives 0.
        /// </summary>
        public static decimal StudDownPayment(ValtaRia.TConnection conn, uint sub, int period, int downDueDate)
        {
            var result = conn.ExecScalar(ResourceStrings.LookupString(20240),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20134), MySqlDbType.UInt32, sub),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20130), MySqlDbType.UInt16, period),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20125), MySqlDbType.UByte, (byte) 3),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20117), MySqlDbType.Int32, downDueDate));
            if (result == DBNull.Value)
                result = conn.ExecScalar(ResourceStrings.LookupString(20110),
                    ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20134), MySqlDbType.UInt32, sub),
                    ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20130), MySqlDbType.UInt16, period),
                    ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(20125), MySqlDbType.UByte, (byte) 3));
            return result != null ? -Convert.ToDecimal(result) : 0;
        }

        /// <summary>
        /// Returns only the first row of the looked-up query, with its amount negated, or null when
        /// there are no rows.
        /// </summary>
        public static PaymentDetRec StudFirstPayment(ValtaRia.TConnection conn, uint sub, int period)
        {
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(20005),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(16796), MySqlDbType.UInt32, sub),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(16792), MySqlDbType.UInt16, period),
                ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(16787), MySqlDbType.UByte, (byte) 3)))
            {
                if (dr.Read())
                    return new PaymentDetRec {No = dr.GetInt32(0), Date = dr.GetInt32(1), Amount = -dr.GetDecimal(2)};
            }
            return null;
        }

        /// <summary>
        /// Start date of a period, used as the key that PrevBalCache and the start-based
        /// StudPrevBal take.
        /// </summary>
        public static int PeriodStart(ushort period) => TWebApi.TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);

        /// <summary>
        /// Cached variant keyed by student and period start. PostReceipt drops this key after
        /// posting, so the next call recomputes it.
        /// </summary>
        public static decimal StudPrevBal(MySqlCommand comm, uint sub, int start) =>
            Lookup.PrevBalCache.GetOrAdd(comm, new SubStartRec {Sub = sub, Start = start});
        #endregion

        #region BillPeriod
        /// <summary>
        /// Picks the billing period from the cached bill schedules, stored in the object cache
        /// under id 1. It returns the first schedule in list order whose level matches, whose
        /// course matches or is 0 (any course), and whose Start to End range includes today, both
        /// ends inclusive. Returns null when none qualifies.
        /// </summary>
        public static BillPeriodRec BillPeriod(ValtaRia.TConnection conn, byte level, ushort course)
        {
            var today = ValtaRia.TConvert.ToDateInt(DateTime.Now);
            var specials = TWebApi.TLookup.ObjectCache.GetOrAddX(new TWebApi.LookupObject {Id = 1, ObjectIndex = Lookup.Object_BillSched},
                (cmd, lookupObject) => Lms.GetLearnEnlistBillSched(cmd, ResourceStrings.LookupString(21169)));
            var aiPeriod = TWebApi.TLookup.Indexes[Lookup.Table_Period];
            using (new ValtaRia.PooledCommand(conn, out var comm))
            {
                foreach (var billSched in specials)
                {
                    if (billSched.Level != level)
                        continue;
                    if (billSched.Course != course && billSched.Course != 0)
                        continue;
                    if (billSched.Start <= today
                        && billSched.End >= today)
                    {
                        var aPeriod = TWebApi.TLookup.GetRow(comm, Lookup.Table_Period, billSched.Period);
                        return new BillPeriodRec
                        {
                            Period = billSched.Period, PeriodName = TWebApi.TLookup.GetString(aPeriod, aiPeriod, Lookup.Field_Name),
                            Start = TWebApi.TLookup.GetInt(aPeriod, aiPeriod, Lookup.Field_NStart), DisableStud = billSched.DisableStud
                        };
                    }
                }
            }

            return null;
        }
        #endregion

        #region EnrollRec & ReadOnly
        /// <summary>
        /// Reads the first row of the enrollment query into an EnrollRec, mapping columns 0 to 31
        /// by position. Four flags are copied from setup row 1. Returns true only when a row was
        /// read; otherwise enrollRec stays null.
        /// </summary>
        public static bool RetrieveEnroll(ValtaRia.TConnection conn, uint sub, ushort period, out EnrollRec enrollRec)
        {
            var parSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub);
            var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period);
            enrollRec = null;
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(16894), parSub, parPeriod))
            {
                if (dr.Read())
                {
                    var aiSetup = TWebApi.TLookup.Indexes[Lookup.Table_Setup];
                    var aSetup = TWebApi.TLookup.GetRow(comm, Lookup.Table_Setup, 1);
                    enrollRec = new EnrollRec
                    {
                        Sub = sub, Period = period, EnrollNo = dr.GetUInt32(0), Level = dr.GetByte(1), Dept = dr.GetByte(2), 
                        Campus = dr.GetByte(3), Course = dr.GetUInt16(4), Section = dr.GetUInt16(5), Year = dr.GetByte(6), 
                        TfLevel = dr.GetByte(7), New = dr.GetByte(8), Freshman = dr.GetByte(9), Returnee = dr.GetByte(10), Shifter = dr.GetByte(11), 
                        Graduating = dr.GetByte(12), CrossEnr = dr.GetByte(13), Transferee = dr.GetByte(14), Foreigner = dr.GetByte(15), Transnat = dr.GetByte(16), 
                        Modality = dr.GetByte(17), SpecAss = dr.GetByte(18), Regular = dr.GetByte(19), Extension = dr.GetByte(20),
                        Internal = dr.GetByte(21), Review = dr.GetByte(22), Exclusive = dr.GetByte(23), Override = dr.GetByte(24),
                        AddDropCount = dr.GetByte(25), DropRetPercent = dr.GetSByte(26), LateEnrDays = dr.GetByte(27), 
                        AssDownId = dr.GetUInt16(28), Date = dr.GetInt32(29), Code = dr[30].ToString(), Sex = dr.GetByte(31),
                        AssTotMisc = (TWebApi.TLookup.GetByte(aSetup, aiSetup, Lookup.Field_AssTotMisc)),
                        AssTotLab = TWebApi.TLookup.GetByte(aSetup, aiSetup, Lookup.Field_AssTotLab),
                        AssTotDisc = TWebApi.TLookup.GetByte(aSetup, aiSetup, Lookup.Field_AssTotDisc),
                        AssDownFirstPay = TWebApi.TLookup.GetByte(aSetup, aiSetup, Lookup.Field_AssDownFirstPay)
                    };
                }
            }
            return enrollRec != null;
        }
        #endregion

        #region EnrolledSubjectRec & ReadOnly
        /// <summary>
        /// Lists the enrollment's subjects and sums their units into totUnits. Units here are in
        /// hundredths (300 means 3 units), which is why ComputeFee divides rate times units by 100.
        /// totUnits is a ushort, so a sum above 65535 wraps.
        /// </summary>
        public static System.Collections.Generic.List<EnrolledSubjectRec> RetrieveEnrolledSubjects(ValtaRia.TConnection conn, uint enrollNo, out ushort totUnits)
        {
            totUnits = 0;
            var enrolledSubjects = new System.Collections.Generic.List<EnrolledSubjectRec>();
            var parClass = ValtaRia.TConnection.Parameter("Class", MySqlDbType.UInt32, 0);
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(16449), ValtaRia.TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo)))
            {
                while (dr.Read())
                {
                    var clas = dr.GetUInt32(0);
                    // Hours per class come from the shared cache. The factory reuses parClass and
                    // the open command, and it runs only for classes not yet cached.
                    var hours = ClassHoursCache.GetOrAdd(clas, key =>
                    {
                        parClass.Value = key;
                        return ValtaRia.TConvert.ToUShort(ValtaRia.TConnection.NewScalar(comm, ResourceStrings.LookupString(21777), parClass));
                    });
                    var subject = dr.GetUInt16(1);
                    var units = dr.GetUInt16(2);
                    totUnits += units;
                    enrolledSubjects.Add(new EnrolledSubjectRec
                    {
                        Class = clas, Subject = subject, Units = units, TfUnits = dr.GetUInt16(3), LabUnits = dr.GetUInt16(4), 
                        Professional = dr.GetByte(5), Hours = hours, Fees = new System.Collections.Generic.List<ushort>()
                    });
                }
            }
            return enrolledSubjects;
        }
        #endregion

        #region EnrolledRoomRec
        /// <summary>
        /// Lists room rows for the enrollment, merging rows with the same class and room. Only
        /// Hours is added on a merge; units are taken from the first row of the pair. For example,
        /// two rows for class 5, room 12 with 2 and 3 hours give one entry with 5 hours.
        /// </summary>
        private static System.Collections.Generic.List<EnrolledRoomRec> RetrieveEnrolledRooms(ValtaRia.TConnection conn, uint enrollNo)
        {
            var aEnrolledRoom = new System.Collections.Generic.List<EnrolledRoomRec>();
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(17277), ValtaRia.TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo)))
            {
                while (dr.Read())
                {
                    var iClass = dr.GetUInt32(0);
                    var room = dr.GetUInt16(1);
                    var enrolledRoom = aEnrolledRoom.Find(e => e.Class == iClass && e.Room == room);
                    if (enrolledRoom != null)
                        enrolledRoom.Hours += dr.GetUInt16(5);
                    else
                    {
                        aEnrolledRoom.Add(new EnrolledRoomRec
                        {
                            Class = iClass, Room = room, Units = dr.GetUInt16(2), TfUnits = dr.GetUInt16(3), LabUnits = dr.GetUInt16(4), 
                            Hours = dr.GetUInt16(5)
                        });
                    }
                }
            }
            return aEnrolledRoom;
        }
        #endregion

        #region AssessRec & ReadOnly
        /// <summary>
        /// Loads the period's assessment rules once per period through the object cache. Ass maps
        /// rule id to fee settings, and Dictionary.Add throws if the query returns a rule id twice.
        /// AssDet keeps detail rows in query order. ComputeAssess treats consecutive rows with the
        /// same AssId as one group, so the query must return each rule's details together.
        /// </summary>
        public static AssDictRec RetrieveAss(ValtaRia.TConnection conn, ushort period) => 
            conn.ExecFunc(comm => TWebApi.TLookup.ObjectCache.GetOrAdd(comm, new TWebApi.LookupObject {Id = period, ObjectIndex = Lookup.Object_Ass},
                (cmd, lookupObject) =>
                {
                    var ass = new System.Collections.Generic.Dictionary<uint, AssRec>();
                    var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period);
                    using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(21847), parPeriod))
                    {
                        while (dr.Read())
                        {
                            var fee = dr.GetUInt16(1);
                            var feeRow = TWebApi.TLookup.GetTableRow(cmd, Lookup.Table_Fee, fee);
                            ass.Add(dr.GetUInt32(0), new AssRec
                            {
                                Fee = fee, Scheme = dr.GetByte(2), NoTuition = dr.GetByte(3), Units = dr.GetUInt16(4), Rate = dr.GetDecimal(5),
                                WithLabOnly = dr.GetByte(6), Type = feeRow.GetByte(Lookup.Field_Type), TypeOrder = feeRow.GetByte(Lookup.Field_TypeOrder),
                                Departmental = feeRow.GetByte(Lookup.Field_Departmental), Detailed = feeRow.GetByte(Lookup.Field_Detailed)
                            });
                        }
                    }
                    var assDet = new System.Collections.Generic.List<AssDetRec>();
                    using (var dr = ValtaRia.TConnection.NewReader(cmd, ResourceStrings.LookupString(21635), parPeriod))
                    {
                        while (dr.Read())
                            assDet.Add(new AssDetRec {AssId = dr.GetUInt32(0), AssType = (AssDetType) dr.GetByte(1), AssValue = dr.GetUInt32(2)});
                    }
                    return new AssDictRec {Ass = ass, AssDet = assDet};
                }));
        #endregion

        #region DownRec
        /// <summary>
        /// Loads the period's payment options and their schedule rows once per period through the
        /// object cache. Options keep query order, which decides ties in FindAssDown. Schedule rows
        /// are grouped by option id in read order, and that order is the payment order ComputeDown
        /// uses.
        /// </summary>
        public static DownDictRec RetrieveDown(ValtaRia.TConnection conn, ushort period) =>
            conn.ExecFunc(comm => TWebApi.TLookup.ObjectCache.GetOrAdd(comm, new TWebApi.LookupObject {Id = period, ObjectIndex = Lookup.Object_AssDown}, 
                (cmd, lookupObject) =>
                {
                    var aDown = new System.Collections.Generic.List<DownRec>();
                    var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, lookupObject.Id);
                    using (var dr = ValtaRia.TConnection.NewReader(cmd, ResourceStrings.LookupString(21150), parPeriod))
                    {
                        while (dr.Read())
                        {
                            aDown.Add(new DownRec
                            {
                                Id = dr.GetUInt16(0), Code = dr.GetString(1), Level = dr.GetByte(2), Dept = dr.GetByte(3), Course = dr.GetUInt16(4), Year = dr.GetByte(5), 
                                New = dr.GetByte(6) == 1, DownBalNext = dr.GetByte(7) == 1, DownFixed = dr.GetInt32(8), DownPrev = dr.GetByte(9) == 1, 
                                DownMisc = dr.GetByte(10) == 1, DownLab = dr.GetByte(11) == 1, DownOther = dr.GetByte(12) == 1, DownSupp = dr.GetByte(13) == 1, 
                                DownDepartmental = dr.GetByte(14) == 1, DownAccDist = dr.GetByte(15) == 1, DivideBalance = dr.GetByte(16) == 1, ChargeRate = dr.GetDecimal(17), 
                                ChargeTfOnly = dr.GetByte(18) == 1, ChargeFee = dr.GetUInt16(19), Discount = dr.GetUInt16(20)
                            });
                        }
                    }
                    var aDownDet = new System.Collections.Generic.Dictionary<ushort, System.Collections.Generic.List<DownDetRec>>();
                    using (var dr = ValtaRia.TConnection.NewReader(cmd, ResourceStrings.LookupString(21922), parPeriod))
                    {
                        while (dr.Read())
                        {
                            var down = dr.GetUInt16(0);
                            var downDet = new DownDetRec
                            {
                                No = dr.GetByte(1), Name = dr.GetString(2).TrimEnd(), Rate = dr.GetDecimal(3) / 100, Tuition = dr.GetByte(4) == 1, End = dr.GetInt32(5)
                            };
                            if (aDownDet.TryGetValue(down, out var detail))
                                detail.Add(downDet);
                            else
                                aDownDet.Add(down, new System.Collections.Generic.List<DownDetRec> {downDet});
                        }
                    }
                    return new DownDictRec {Down = aDown, DownDet = aDownDet};
                }));
        #endregion

        #region ComputeAssess
        /// <summary>
        /// Recomputes and saves the assessment for a student and period. AddDiscAvail runs before
        /// RetrieveDiscAvailed so the plan's discount is in the availed list. Fees are built from
        /// matching rules, totalled by type, sorted, discounted and split into payments. Only when
        /// ComputeDown reports no error are old rows deleted and new ones saved. The gross total is
        /// returned either way, so callers must check assessError to know whether anything was
        /// written.
        /// </summary>
        public static decimal ComputeAssess(ValtaRia.TConnection conn, uint sub, ushort period, out AssessError assessError)
        {
            if (!RetrieveEnroll(conn, sub, period, out var enrollRec))
            {
                assessError = AssessError.StudentNotEnrolled;
                return 0;
            }
            var assDict = RetrieveAss(conn, period);
            var downDict = RetrieveDown(conn, period);
            var downRec = FindAssDown(enrollRec, downDict.Down);
            if (downRec == null)
            {
                assessError = AssessError.CannotFindDownOption;
                return 0;
            }
            AddDiscAvail(conn, sub, period, downRec.Id, downRec.Discount);
            var enrolledSubjects = RetrieveEnrolledSubjects(conn, enrollRec.EnrollNo, out var totUnits);
            RetrieveDiscAvailed(conn, sub, period, out var validate, out var disc, out var discNames);
            var fees = new System.Collections.Generic.List<FeeRec>();
            ushort totTfUnits = 0;
            // With no subjects no rules are evaluated, but the flow continues, so the saved
            // assessment holds only the payment schedule.
            if (enrolledSubjects.Count > 0)
                ComputeAssess(conn, enrollRec, enrolledSubjects, disc, assDict, fees, ref totTfUnits);
            decimal totAss = 0, tuition = 0, misc = 0, lab = 0, other = 0, supp = 0, departmental = 0;
            // Net starts equal to Amount for each fee, and ComputeDisc then lowers Net.
            // Departmental fees count only in the departmental bucket, not in their type's bucket,
            // so the down-payment components do not double count them.
            foreach (var fee in fees)
            {
                var amount = fee.Amount;
                fee.Net = amount;
                totAss += amount;
                if (fee.Departmental == 1)
                    departmental += amount;
                else
                {
                    switch ((FeeType) fee.Type)
                    {
                        case FeeType.Miscellaneous: misc += amount; break;
                        case FeeType.Other: other += amount; break;
                        case FeeType.Laboratory: lab += amount; break;
                        case FeeType.Tuition: tuition += amount; break;
                        case FeeType.Supplementary: supp += amount; break;
                    }
                }
            }
            // Sorting comes after the totals because ApplyDiscRate walks a run of same-type fees
            // and stops at the first fee of another type. Only fees sitting together after this
            // sort are discounted as one type.
            fees.Sort(FeeTypeOrderComparer);

            var netAss = totAss;
            decimal discTotal = 0;
            if (disc.Count > 0)
            {
                // ComputeDisc allocates a DiscAmt slot per discount on every fee. SaveDisc relies
                // on those arrays when it indexes fee.DiscAmt by discount position.
                ComputeDisc(conn, enrollRec.EnrollNo, totAss, totUnits, totTfUnits, disc, fees);
                discTotal = DiscTotal(fees);
                netAss = totAss - discTotal;
            }

            // When setup row 1 enables it, the balance before this period's start (current period
            // excluded) is carried into the schedule. It is passed to ComputeDown as its prevBal.
            var prevBalOn = TWebApi.TLookup.GetByteX(Lookup.Table_Setup, Lookup.Field_AssPrevBal, 1) == 1;
            var start = TWebApi.TLookup.GetIntX(Lookup.Table_Period, Lookup.Field_NStart, period);
            var downPayment = prevBalOn
                ? StudPrevBal(conn, sub, start)
                : 0;
            // With AssDownFirstPay set, payments already made up to the plan's first due date are
            // read so ComputeDown can adjust the schedule around them.
            var firstPayment = enrollRec.AssDownFirstPay == 1 
                ? StudDownPayment(conn, sub, period, downRec == null ? enrollRec.Date : DownDueDate(downDict, downRec)) 
                : 0;

            ComputeDown(conn, enrollRec, downDict, downRec, fees, netAss, disc.Count, downPayment, firstPayment, tuition, misc, lab, 
                other, supp, departmental, out var downDet, out var payment, out assessError);
            if (assessError == AssessError.None)
            {
                // Old rows are removed by enrollment number before saving, since the assessment
                // number is the enrollment number. SaveAssess also calls DeleteAssess for the
                // student and period.
                DeleteStudTran(conn, "assessment", "assessment_det", "assess_no", enrollRec.EnrollNo, DocType.Assess);
                SaveAssess(conn, enrollRec, fees);
                SaveDisc(conn, enrollRec, validate, disc, fees);
                SaveDown(conn, enrollRec.EnrollNo, payment);
                // Clears the re-assess flag; RetrieveAssess returns no fees while that flag is 1.
                conn.ExecNonQuery("UPDATE assessment SET re_assess = 0 WHERE assess_no = @EnrollNo", ValtaRia.TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollRec.EnrollNo));
                Lookup.EnrollNoCache.Delete(enrollRec.EnrollNo, true);
            }
            return totAss;
        }
        #endregion

        #region DiscAvail
        /// <summary>
        /// Keeps one availed-discount row per student and period for the plan's discount. Each row
        /// read is either the wanted discount (found) or another one whose number is remembered;
        /// only the last such other number is deleted. For example, rows (11, disc 5) and (12, disc
        /// 7) with discount 7 delete row 11 and insert nothing.
        /// </summary>
        public static void AddDiscAvail(ValtaRia.TConnection conn, uint sub, ushort period, ushort assDownId, ushort discount)
        {
            // If there is no discount availed, delete that in database
            var parSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub);
            var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period);

            if (discount == 0)
            {
                conn.ExecNonQuery(ResourceStrings.LookupString(16975), parSub, parPeriod);
                return;
            }

            // Check if there is an existing discount, delete it
            var parDiscount = ValtaRia.TConnection.Parameter("Discount", MySqlDbType.UInt16, discount);
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(17919), parSub, parPeriod, parDiscount))
            {
                var found = false;
                uint discountNo = 0;
                while (dr.Read())
                {
                    var aDiscountNo = dr.GetUInt32(0);
                    if (dr.GetUInt16(1) == discount)
                        found = true;
                    else
                        discountNo = aDiscountNo;
                }
                if (discountNo != 0)
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(17682), ValtaRia.TConnection.Parameter("DiscountNo", MySqlDbType.UInt32, discountNo));
                if (!found) // Insert
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(17772), parSub, parPeriod, ValtaRia.TConnection.ParNowInt(), parDiscount, ValtaRia.TConnection.Parameter("AssDownId", MySqlDbType.UInt16, assDownId));
            }
        }
        #endregion

        #region ComputeAssess
        /// <summary>
        /// Matches the period's rule details against the enrollment and computes fees for each
        /// matching rule. Details with the same AssId form a group that matches only when every
        /// detail in it matches, because a failed detail skips the rest of its group. A finished
        /// group is priced when the id changes, and the last group is priced after the loop.
        /// assType and assValue start as the group's first detail type and the whole subject list,
        /// and some detail types narrow them.
        /// </summary>
        public static void ComputeAssess(ValtaRia.TConnection conn, EnrollRec enrollRec, System.Collections.Generic.List<EnrolledSubjectRec> enrolledSubjects, System.Collections.Generic.List<DiscRec> disc,
            AssDictRec assDict, System.Collections.Generic.List<FeeRec> fees, ref ushort totTfUnits)
        {
            System.Collections.Generic.List<EnrolledRoomRec> aEnrolledRoom = null;
            var found = false;
            uint assId = 0;
            var assType = AssDetType.None;
            object assValue = null;
            // Find assessment that matches
            //  Loop on each detail of assessment
            //      Same assessment: check the detail only while the previous details matched
            //      Different assessment: compute the fee of the previous one if it matched, then start the new one
            //      Check if it is a match
            // Compute the fee
            foreach (var assDetail in assDict.AssDet)
            {
                // AssValue is a uint, so comparisons with byte and ushort fields widen those
                // fields rather than truncating the value.
                var value = assDetail.AssValue;
                if (assDetail.AssId == assId)
                {
                    if (!found)
                        continue;
                }
                else
                {
                    // A true result comes only from a packaged-tuition rule, which has replaced
                    // the whole fee list, so evaluation stops at once.
                    if (found && ComputeFee(assDict.Ass, fees, assId, assType, assValue, ref totTfUnits))
                        return;
                    assId = assDetail.AssId;
                    assType = assDetail.AssType;
                    // By default the fee applies to the whole subject list; Subject, Class, Room,
                    // AddDrop, LateEnr and Professional details narrow it below.
                    assValue = enrolledSubjects;
                }

                switch (assDetail.AssType)
                {
                    case AssDetType.Level:
                        // A Level value of 0 matches any level.
                        found = enrollRec.Level == value || value == 0;
                        break;
                    case AssDetType.Dept:
                        found = enrollRec.Dept == value;
                        break;
                    case AssDetType.Course:
                        found = enrollRec.Course == value;
                        break;
                    case AssDetType.Year:
                        found = enrollRec.Year == value;
                        break;
                    case AssDetType.Section:
                        found = enrollRec.Section == value;
                        break;
                    case AssDetType.Discount:
                        // Matches when the detail's value is the id of any availed discount.
                        found = disc.Exists(d => d.DiscountRec.Id == value);
                        break;
                    case AssDetType.StartCd:
                        // The value is compared as decimal text against the start of the
                        // enrollment code; value 21 matches a code starting with "21".
                        var code = value.ToString();
                        found = ValtaRia.TString.Left(enrollRec.Code, code.Length) == code;
                        break;
                    case AssDetType.Subject:
                        var iSubject = enrolledSubjects.FindIndex(e => e.Subject == value);
                        // On a match the fee is charged only for that one subject, not the whole
                        // list.
                        if ((found = iSubject != -1))
                        {
                            assType = AssDetType.Subject;
                            assValue = enrolledSubjects[iSubject];
                        }
                        break;
                    case AssDetType.Class:
                        var index = enrolledSubjects.FindIndex(e => e.Class == value);
                        if ((found = index != -1))
                        {
                            assType = AssDetType.Class;
                            assValue = enrolledSubjects[index];
                        }
                        break;
                    case AssDetType.Room:
                        // Room rows are loaded only when a Room detail is first met, and then
                        // reused for later Room details in the same call.
                        if (aEnrolledRoom == null)
                            aEnrolledRoom = RetrieveEnrolledRooms(conn, enrollRec.EnrollNo);
                        var iRoom = aEnrolledRoom.FindIndex(e => e.Room == value);
                        if ((found = iRoom != -1))
                        {
                            assType = AssDetType.Room;
                            // Passes the whole room list plus the matched index, because
                            // ComputeFee sums every row for that room.
                            assValue = new IndexEnrolledRooms {Index = iRoom, EnrolledRooms = aEnrolledRoom};
                        }
                        break;
                    case AssDetType.Sub:
                        found = enrollRec.Sub == value;
                        break;
                    case AssDetType.New:
                        found = enrollRec.New == 1;
                        break;
                    case AssDetType.Old:
                        found = enrollRec.New == 0;
                        break;
                    case AssDetType.Freshman:
                        found = enrollRec.Freshman == 1;
                        break;
                    case AssDetType.Returnee:
                        found = enrollRec.Returnee == 1;
                        break;
                    case AssDetType.Shifter:
                        found = enrollRec.Shifter == 1;
                        break;
                    case AssDetType.Graduating:
                        found = enrollRec.Graduating == 1;
                        break;
                    case AssDetType.Sex:
                        found = enrollRec.Sex == value;
                        break;
                    case AssDetType.ZeroTf:
                        // ZeroTf never matches, so any group containing it is never priced.
                        found = false;
                        break;
                    case AssDetType.CrossEnr:
                        found = enrollRec.CrossEnr == 1;
                        break;
                    case AssDetType.Extension:
                        found = enrollRec.Extension == 1;
                        break;
                    case AssDetType.Transferee:
                        found = enrollRec.Transferee > 0;
                        break;
                    case AssDetType.Foreigner:
                        found = enrollRec.Foreigner == 1;
                        break;
                    case AssDetType.Transnat:
                        found = enrollRec.Transnat == 1;
                        break;
                    case AssDetType.Modality:
                        found = enrollRec.Modality == value;
                        break;
                    case AssDetType.AddDrop:
                        found = enrollRec.AddDropCount > 0;
                        if (found)
                        {
                            assType = AssDetType.AddDrop;
                            // The add/drop count becomes the quantity charged per occurrence or
                            // action in ComputeFee.
                            assValue = (ushort) enrollRec.AddDropCount;
                        }
                        break;
                    case AssDetType.LateEnr:
                        found = enrollRec.LateEnrDays > 0;
                        if (found)
                        {
                            assType = AssDetType.LateEnr;
                            // Late days become the quantity for a per-day fee in ComputeFee.
                            assValue = (ushort) enrollRec.LateEnrDays;
                        }
                        break;
                    case AssDetType.OnlySubj:
                        // Matches only when exactly one subject is enrolled.
                        found = enrolledSubjects.Count() == 1;
                        break;
                    case AssDetType.Professional:
                        found = enrolledSubjects.Exists(e => e.Professional == 1);
                        if (found)
                        {
                            assType = AssDetType.Professional;
                            // Professional keeps the whole list; ComputeFee's professional branch
                            // then counts only subjects with Professional set to 1.
                            assValue = enrolledSubjects;
                        }
                        break;
                    case AssDetType.Exclusive:
                        // Exclusive and Override always match, so they never block their group.
                        found = true;
                        break;
                    case AssDetType.Override:
                        found = true;
                        break;
                    case AssDetType.SpecAss:
                        found = enrollRec.SpecAss == 1;
                        break;
                }
            }
            // Prices the last group, which the loop does not reach because it prices a group only
            // when the next id starts.
            if (found)
                ComputeFee(assDict.Ass, fees, assId, assType, assValue, ref totTfUnits);
        }
        #endregion

        #region ComputeFee
        /// <summary>
        /// Adds the fee for one matched rule to the list. Returns true only for packaged tuition.
        /// Amounts use units in hundredths, so rate 500 with units 300 gives 500 * 300 / 100 =
        /// 1500. A nonzero configured Units value is used as a flat quantity for per-unit fees;
        /// per-hour fees also keep it, where it replaces the summed hours. Zero units means nothing
        /// is added.
        /// </summary>
        public static bool ComputeFee(System.Collections.Generic.Dictionary<uint, AssRec> assDict, System.Collections.Generic.List<FeeRec> fees, uint assId, AssDetType assType, object assValue, ref ushort totTfUnits)
        {
            // A detail group whose id has no entry in Ass prices nothing.
            if (!assDict.TryGetValue(assId, out var ass))
                return false;

            var fee = ass.Fee;
            var scheme = (FeeScheme) ass.Scheme;
            var noTuition = ass.NoTuition;
            var units = ass.Units;
            var rate = ass.Rate;
            var withLabOnly = ass.WithLabOnly == 1;
            var type = (FeeType) ass.Type;
            var typeOrder = ass.TypeOrder;
            var departmental = ass.Departmental;
            var detailed = ass.Detailed;

            var exist = fees.FindIndex(e => e.Fee == fee);
            // A fee already in the list with Scheme 1 is left as is and nothing is added for it.
            if (exist != -1 && fees[exist].Scheme == 1)
                return false;

            if (scheme == FeeScheme.Fixed)
            {
                // A fixed fee is charged once at its rate. A later rule with the same fixed fee
                // adds nothing.
                if (exist == -1)
                    fees.Add(new FeeRec {Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed, Scheme = (byte) scheme, Units = 0, Rate = rate, Amount = rate});
                return false;
            }
            if (scheme == FeeScheme.PackagedTuition)
            {
                // Packaged tuition discards every fee computed so far and leaves a single fee. The
                // true return makes ComputeAssess stop evaluating further rules.
                fees.Clear();
                fees.Add(new FeeRec {Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed, Scheme = (byte) scheme, Units = 0, Rate = rate, Amount = rate});
                return true;
            }

            switch (assType)
            {
                case AssDetType.Subject: case AssDetType.Class:
                    {
                        var subject = (EnrolledSubjectRec) assValue;
                        switch (scheme)
                        {
                            case FeeScheme.PerUnit:
                                // Zero configured units means the quantity comes from the
                                // subject's own units.
                                if (units == 0)
                                {
                                    switch (type)
                                    {
                                        case FeeType.Laboratory:
                                            units = AssessUnits(subject, s => s.LabUnits, fee, type, noTuition, false);
                                            break;
                                        case FeeType.Tuition:
                                            // Tuition ignores the rule's NoTuition and instead
                                            // skips any subject already marked noTuition. Since
                                            // AssessUnits marks a subject when it charges tuition,
                                            // or when a fee with NoTuition set is charged first,
                                            // each subject gets at most one tuition fee.
                                            units = AssessUnits(subject, s => s.TfUnits, fee, type, 0, subject.noTuition == 1);
                                            totTfUnits += units;
                                            break;
                                        default:
                                            units = AssessUnits(subject, s => s.Units, fee, type, noTuition, false);
                                            break;
                                    }
                                }
                                break;
                            case FeeScheme.PerSubject:
                                // Each subject counts as 100, one whole unit. For a lab-only rule,
                                // subjects with no lab units are skipped.
                                units = AssessUnits(subject, s => 100, fee, type, noTuition, withLabOnly ? subject.LabUnits == 0 : false);
                                break;
                            case FeeScheme.PerHour:
                                if (units == 0)
                                    units = AssessUnits(subject, s => s.Hours, fee, type, noTuition, withLabOnly ? subject.LabUnits == 0 : false);
                                break;
                        }
                        // Passing through AddFee merges with an earlier entry of the same fee,
                        // scheme and rate instead of adding a duplicate line.
                        if (units > 0)
                            AddFee(fees, new FeeRec
                            {
                                Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed,
                                Scheme = (byte) scheme, Units = units, Rate = rate, Amount = rate * units / 100
                            });
                    }
                    break;
                case AssDetType.Room:
                    {
                        // Quantities are summed over every enrolled room row for the matched room,
                        // not just the matched index.
                        var iEnrolledRoom = (IndexEnrolledRooms) assValue;
                        var enrolledRooms = iEnrolledRoom.EnrolledRooms;
                        var room = enrolledRooms[iEnrolledRoom.Index].Room;
                        switch (scheme)
                        {
                            case FeeScheme.PerUnit:
                                if (units == 0)
                                {
                                    switch (type)
                                    {
                                        case FeeType.Laboratory:
                                            units = (ushort) enrolledRooms.Sum(r => r.Room == room ? r.LabUnits : 0);
                                            break;
                                        case FeeType.Tuition:
                                            // A rule with NoTuition set charges no tuition by
                                            // room; units stays 0 and nothing is added.
                                            if (noTuition != 0)
                                                break;
                                            units = (ushort) enrolledRooms.Sum(r => r.Room == room ? r.TfUnits : 0);
                                            break;
                                        default:
                                            units = (ushort) enrolledRooms.Sum(r => r.Room == room ? r.Units : 0);
                                            break;
                                    }
                                }
                                break;
                            case FeeScheme.PerSubject:
                                // Counts room rows, optionally only those with lab units, times
                                // 100. For example, 3 rows give 300.
                                units = (ushort) (enrolledRooms.Count(r => r.Room == room && (!withLabOnly || r.LabUnits > 0)) * 100);
                                break;
                            case FeeScheme.PerHour:
                                units = (ushort) enrolledRooms.Sum(r => (r.Room == room && (withLabOnly ? r.LabUnits > 0 : true)) ? r.Hours : 0);
                                break;
                        }

                        if (units > 0)
                            AddFee(fees, new FeeRec
                            {
                                Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed,
                                Scheme = (byte) scheme, Units = units, Rate = rate, Amount = rate * units / 100
                            });
                    }
                    break;
                case AssDetType.AddDrop:
                    // Only per-occurrence or per-action schemes apply to add/drop. Units are
                    // stored times 100 and Amount is rate times count, which keeps Amount equal to
                    // Rate * Units / 100 when AddFee merges. Two add/drops at rate 150 give Units
                    // 200 and Amount 300.
                    if (scheme != FeeScheme.PerOccurence && scheme != FeeScheme.PerAction)
                        break;
                    units = (ushort) assValue;
                    if (units <= 0)
                        break;
                    AddFee(fees, new FeeRec
                    {
                        Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed,
                        Scheme = (byte) scheme, Units = (ushort) (units * 100), Rate = rate, Amount = rate * units
                    });
                    break;
                case AssDetType.LateEnr:
                    // Only a per-day scheme applies. Late days are stored as hundredths the same
                    // way as add/drop, so 4 days at rate 50 give Units 400 and Amount 200.
                    if (scheme != FeeScheme.PerDay)
                        break;
                    units = (ushort) assValue;
                    if (units <= 0)
                        break;
                    AddFee(fees, new FeeRec
                    {
                        Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed,
                        Scheme = (byte) scheme, Units = (ushort) (units * 100), Rate = rate, Amount = rate * units
                    });
                    break;
                case AssDetType.Professional:
                    {
                        // Counts only subjects with Professional set to 1 (the prof argument 1).
                        // The resulting fee is flagged Professional so SaveAssess stores it that
                        // way.
                        var subject = (System.Collections.Generic.List<EnrolledSubjectRec>) assValue;
                        switch (scheme)
                        {
                            case FeeScheme.PerUnit:
                                if (units == 0)
                                {
                                    switch (type)
                                    {
                                        case FeeType.Laboratory:
                                            // Sum runs AssessUnits for every subject, and each
                                            // call records the fee on its subject. Matching the
                                            // same fee again later cannot count those subjects
                                            // twice. The int sum is cast to ushort, so totals
                                            // above 65535 wrap.
                                            units = (ushort)subject.Sum(s => AssessUnits(s, t => t.LabUnits, fee, type, noTuition, false, 1)); 
                                            break;
                                        case FeeType.Tuition:
                                            units = (ushort)subject.Sum(s => AssessUnits(s, t => t.TfUnits, fee, type, 0, s.noTuition == 1, 1));
                                            totTfUnits += units;
                                            break;
                                        default:
                                            units = (ushort)subject.Sum(s => AssessUnits(s, t => t.Units, fee, type, noTuition, false, 1)); 
                                            break;
                                    }
                                }
                                break;
                            case FeeScheme.PerSubject:
                                units = (ushort) subject.Sum(s => AssessUnits(s, t => 100, fee, type, noTuition, withLabOnly ? s.LabUnits == 0 : false, 1));
                                break;
                            case FeeScheme.PerHour:
                                units = (ushort) subject.Sum(s => AssessUnits(s, t => t.Hours, fee, type, noTuition, withLabOnly ? s.LabUnits == 0 : false, 1));
                                break;
                        }
                        if (units > 0)
                            AddFee(fees, new FeeRec
                            {
                                Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed, Professional = 1,
                                Scheme = (byte) scheme, Units = units, Rate = rate, Amount = rate * units / 100
                            });
                    }
                    break;
                default:
                    {
                        // The default branch counts only non-professional subjects (prof 0), so
                        // professional subjects are charged only through Professional rules.
                        var subject = (System.Collections.Generic.List<EnrolledSubjectRec>) assValue;
                        switch (scheme)
                        {
                            case FeeScheme.PerUnit:
                                if (units == 0)
                                {
                                    switch (type)
                                    {
                                        case FeeType.Laboratory:
                                            units = (ushort) subject.Sum(s => AssessUnits(s, t => t.LabUnits, fee, type, noTuition, false, 0)); 
                                            break;
                                        case FeeType.Tuition:
                                            units = (ushort) subject.Sum(s => AssessUnits(s, t => t.TfUnits, fee, type, 0, s.noTuition == 1, 0));
                                            totTfUnits += units;
                                            break;
                                        default:
                                            units = (ushort) subject.Sum(s => AssessUnits(s, t => t.Units, fee, type, noTuition, false, 0));
                                            break;
                                    }
                                }
                                break;
                            case FeeScheme.PerSubject:
                                units = (ushort) subject.Sum(s => AssessUnits(s, t => 100, fee, type, noTuition, withLabOnly ? s.LabUnits == 0 : false, 0));
                                break;
                            case FeeScheme.PerHour:
                                units = (ushort) subject.Sum(s => AssessUnits(s, t => t.Hours, fee, type, noTuition, withLabOnly ? s.LabUnits == 0 : false, 0));
                                break;
                        }
                        if (units > 0)
                            AddFee(fees, new FeeRec
                            {
                                Fee = fee, Type = (byte) type, TypeOrder = typeOrder, Departmental = departmental, Detailed = detailed,
                                Scheme = (byte) scheme, Units = units, Rate = rate, Amount = rate * units / 100
                            });
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Merges an entry with the same fee, scheme and rate by adding units and recomputing
        /// Amount from the rate; otherwise it appends. For example, two classes of 300 units at
        /// rate 500 merge into 600 units and 3000. The same fee at a different rate stays a
        /// separate line.
        /// </summary>
        private static void AddFee(System.Collections.Generic.List<FeeRec> fees, FeeRec feeRec)
        {
            foreach (var fee in fees)
            {
                if (fee.Fee == feeRec.Fee && fee.Scheme == feeRec.Scheme && fee.Rate == feeRec.Rate)
                {
                    fee.Units += feeRec.Units;
                    fee.Amount = fee.Rate * fee.Units / 100;
                    return;
                }
            }
            fees.Add(feeRec);
        }

        /// <summary>
        /// Gives the quantity for one subject and records the fee on it. A skipped subject returns
        /// 0 and is left unmarked.
        /// </summary>
        private static ushort AssessUnits(EnrolledSubjectRec a, System.Func<EnrolledSubjectRec, ushort> infoFunc, ushort assFee, FeeType assType, byte noTuition, bool withLabOnly)
        {
            if (withLabOnly || a.Fees.Contains(assFee)) return 0; //return 0 if with laboratory only or fee already assessed
            if (noTuition == 1 || assType == FeeType.Tuition) //check if the subject has available no tuition
                a.noTuition = 1; //exclude on computing of other fees
            a.Fees.Add(assFee);
            return infoFunc(a);
        }

        /// <summary>
        /// Same as the overload above, but first skips subjects whose Professional flag differs
        /// from prof.
        /// </summary>
        private static ushort AssessUnits(EnrolledSubjectRec a, System.Func<EnrolledSubjectRec, ushort> infoFunc, ushort assFee, FeeType assType, byte noTuition, bool withLabOnly, byte prof)
        {
            if (a.Professional != prof) return 0;
            if (withLabOnly || a.Fees.Contains(assFee)) return 0; //return 0 if with laboratory only or fee already assessed
            if (noTuition == 1 || assType == FeeType.Tuition) //check if the subject has available no tuition
                a.noTuition = 1; //exclude on computing of other fees
            a.Fees.Add(assFee);
            return infoFunc(a);
        }
        #endregion

        #region SaveDeleteAssess
        /// <summary>
        /// Collects the distinct assessment numbers for the student and period (the number 1 is
        /// appended to the looked-up query text). Each is deleted, with its detail and ledger rows,
        /// only after the reader has been disposed.
        /// </summary>
        public static void DeleteAssess(ValtaRia.TConnection conn, uint sub, ushort period)
        {
            var parSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub);
            var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period);
            var aAssessmentNo = new System.Collections.Generic.List<uint>();
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(17651) + 1, parSub, parPeriod))
                while (dr.Read())
                {
                    var assessNo = dr.GetUInt32(0);
                    if (aAssessmentNo.IndexOf(assessNo) == -1)
                        aAssessmentNo.Add(assessNo);
                }

            foreach (var assessNo in aAssessmentNo)
                DeleteStudTran(conn, "assessment", "assessment_det", "assess_no", assessNo, DocType.Assess);
        }

        /// <summary>
        /// Replaces the stored assessment for the enrollment. DeleteAssess removes prior rows
        /// first, and an empty fee list stops there. Each fee then writes a detail row and a ledger
        /// row, followed by a header and a ledger total. Totals use gross Amount, not Net, since
        /// discounts are saved separately by SaveDisc. When the course's AutoValidate flag is 1,
        /// the assessment is also marked validated and the cached enrollment record is dropped.
        /// </summary>
        public static void SaveAssess(ValtaRia.TConnection conn, EnrollRec enrollRec, System.Collections.Generic.List<FeeRec> fees)
        {
            var parAssessNo = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18122), MySqlDbType.UInt32, enrollRec.EnrollNo);
            var parDocType = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18116), MySqlDbType.UByte, (byte) 1);
            var parSub = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17980), MySqlDbType.UInt32, enrollRec.Sub);
            var parPeriod = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17976), MySqlDbType.UInt16, enrollRec.Period);
            var parAssDownId = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17971), MySqlDbType.UInt16, enrollRec.AssDownId);
            var parLevel = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17963), MySqlDbType.UByte, enrollRec.Level);
            var parDate = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17954), MySqlDbType.Int32, enrollRec.Date);
            var parDept = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17951), MySqlDbType.UByte, enrollRec.Dept);
            var parCampus = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17944), MySqlDbType.UByte, enrollRec.Campus);
            var parFee = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17939), MySqlDbType.UInt16, 0);
            var parScheme = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17935), MySqlDbType.UByte, 0);
            var parProfessional = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17926), MySqlDbType.UByte, 0);
            var parUnits = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(17923), MySqlDbType.UInt16, 0);
            var parAmount = ValtaRia.TConnection.Parameter(ResourceStrings.LookupString(18045), MySqlDbType.Decimal, 0);
            DeleteAssess(conn, enrollRec.Sub, enrollRec.Period);
            if (fees.Count == 0) return;
            decimal total = 0;
            using (new ValtaRia.PooledCommand(conn, out var comm))
            {
                // The shared parameters are reassigned per fee, so both inserts for a fee see the
                // same values.
                foreach (var fee in fees)
                {
                    parFee.Value = fee.Fee;
                    parScheme.Value = fee.Scheme;
                    parProfessional.Value = fee.Professional;
                    parUnits.Value = fee.Units;
                    parAmount.Value = fee.Amount;
                    total += fee.Amount;
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(18036), parAssessNo, parFee, parScheme, parProfessional, parUnits, parAmount);
                    ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(23036), parAssessNo, parDocType, parFee, parDept, parAmount);
                }
                parAmount.Value = total;
                ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(22806), parAssessNo, parSub, parPeriod, parAssDownId, parLevel, parDept, parCampus, parDate, parAmount);
                ValtaRia.TConnection.NewNonQuery(comm, ResourceStrings.LookupString(22780), parAssessNo, parDocType, parSub, parLevel, parDept, parCampus, parPeriod, parDate, parAmount);
                if (TWebApi.TLookup.GetByte(comm, Lookup.Table_Course, Lookup.Field_AutoValidate, enrollRec.Course) == 1)
                {
                    parDate.Value = ValtaRia.TDateTime.NowInt();
                    conn.ExecNonQuery(ResourceStrings.LookupString(22627), parAssessNo, parDate);
                    Lookup.EnrollNoCache.Delete(enrollRec.EnrollNo, true);
                }
            }
        }
        #endregion

        #region ReadOnly ComputeDown
        /// <summary>
        /// Splits the net assessment plus previous balance into scheduled payments, one per plan
        /// schedule row. Payment 0 is rate times (tuition or the balance left after the up-front
        /// parts) plus those up-front parts. Middle payments are rate times tuition or the
        /// remaining balance. The last payment takes whatever remains. It also sets
        /// enrollRec.AssDownId to the chosen plan, which SaveAssess later stores.
        /// </summary>
        public static void ComputeDown(ValtaRia.TConnection conn, EnrollRec enrollRec, DownDictRec downDict, DownRec downRec, System.Collections.Generic.List<FeeRec> fees, decimal netAss, 
            int discCount, decimal prevBal, decimal firstPayment, decimal tuition, decimal misc, decimal lab, decimal other, decimal supp, decimal departmental, 
            out System.Collections.Generic.List<DownDetRec> downDet, out PaymentRec[] aPayment, out AssessError assessError)
        {
            downDet = null;
            aPayment = null;
            if (downRec == null)
            {
                assessError = AssessError.CannotFindDownOption;
                return;
            }

            enrollRec.AssDownId = downRec.Id;
            // A plan without schedule rows cannot produce payments, so the error is set and
            // aPayment stays allocated as null.
            if (!downDict.DownDet.TryGetValue(downRec.Id, out downDet) || downDet.Count == 0)
            {
                assessError = AssessError.DownOptionHasNoPaymentSchedule;
                return;
            }

            var count = downDet.Count;
            var lastIndex = count - 1;
            aPayment = new PaymentRec[count];

            // bef collects the parts due in the first payment: the fixed amount and each component
            // the plan flags. Flagged components, but not the fixed amount, are removed from
            // balanceBeforeDowns, so payment 0's rate applies only to the rest. For example,
            // netAss 10,000 with misc 2,000 flagged and rate 0.3 gives 8,000 * 0.3 + 2,000 =
            // 4,400, before rounding.
            var balance = netAss + prevBal;
            var balanceBeforeDowns = balance;
            decimal bef = 0;
            if (downRec.DownFixed != 0)
                bef += downRec.DownFixed;
            if (downRec.DownPrev)
            {
                bef += prevBal;
                balanceBeforeDowns -= prevBal;
            }
            if (downRec.DownDepartmental)
            {
                bef += departmental;
                balanceBeforeDowns -= departmental;
            }
            if (downRec.DownMisc)
            {
                bef += misc;
                balanceBeforeDowns -= misc;
            }
            if (downRec.DownOther)
            {
                bef += other;
                balanceBeforeDowns -= other;
            }
            if (downRec.DownSupp)
            {
                bef += supp;
                balanceBeforeDowns -= supp;
            }
            if (downRec.DownLab)
            {
                bef += lab;
                balanceBeforeDowns -= lab;
            }

            var newDownDet = downDet[0];
            var rate = newDownDet.Rate;
            // Rounding goes through TConvert.RoundTenth with Program.AssRoundTenth. A negative
            // first payment is raised to 0.
            var iAmount = ValtaRia.TConvert.RoundTenth(newDownDet.Tuition ? tuition * rate + bef : balanceBeforeDowns * rate + bef, Program.AssRoundTenth);
            if (iAmount < 0) iAmount = 0;
            aPayment[0] = new PaymentRec
            {
                No = 0, Name = newDownDet.Name, Amount = iAmount, DueDate = newDownDet.End
            };
            // The up-front parts leave the running balance that the middle payments' rates apply
            // to.
            balance -= bef;
            decimal accAmount = iAmount;

            var chargeRate = downRec.ChargeRate;
            // The charge is ChargeRate percent of tuition or of the remaining balance, rounded to
            // cents. When positive, it is added as a fixed fee with a DiscAmt array sized to the
            // discount count, so SaveDisc can index it like the other fees, and the balance is
            // raised by it.
            var chargeAmount = chargeRate == 0 ? 0 : Math.Round((downRec.ChargeTfOnly ? tuition : balance) * chargeRate / 100, 2);
            if (chargeAmount > 0)
            {
                if (downRec.ChargeFee == 0)
                    throw new Exception("Cannot find charge fee");
                var fee = TWebApi.TLookup.GetTableRowX(Lookup.Table_Fee, downRec.ChargeFee);
                fees.Add(new FeeRec
                {
                    Fee = downRec.ChargeFee, FeeName = fee.GetString(Lookup.Field_Name), ShortName = fee.GetString(Lookup.Field_ShortName),
                    Type = fee.GetByte(Lookup.Field_Type), TypeOrder = fee.GetByte(Lookup.Field_TypeOrder), Departmental = fee.GetByte(Lookup.Field_Departmental),
                    Detailed = fee.GetByte(Lookup.Field_Detailed), Scheme = 1, Units = 0, Rate = chargeAmount, Amount = chargeAmount, DiscAmt = new decimal[discCount], Net = chargeAmount
                });
                balance += chargeAmount;
            }

            // Middle payments only; the last row is filled after the loop. With DownAccDist, rates
            // act as cumulative targets. With netAss 10,000 and rates 0.3 and 0.5, the middle
            // payment is 5,000 - 3,000 = 2,000 instead of 5,000, and the last becomes 5,000
            // instead of 2,000.
            for (var i = 1; i < lastIndex; i++)
            {
                newDownDet = downDet[i];
                rate = newDownDet.Rate;
                iAmount = newDownDet.Tuition ? tuition * rate : balance * rate;
                if (downRec.DownAccDist)
                    iAmount -= accAmount;
                iAmount = ValtaRia.TConvert.RoundTenth(iAmount, Program.AssRoundTenth);
                aPayment[i] = new PaymentRec
                {   
                    No = 0, Name = newDownDet.Name, Amount = iAmount, DueDate = newDownDet.End
                };
                accAmount += iAmount;
            }

            // When the plan carries the first-payment balance forward and a first payment exists,
            // payment 0 becomes what was actually paid. With two rows the last payment absorbs the
            // difference. Underpayment is added to payment 1. Overpayment is taken from payments
            // 1, 2, and so on, zeroing each in turn. For example, computed 3,000 and paid 3,500
            // lowers payment 1 from 5,000 to 4,500.
            if (downRec.DownBalNext && firstPayment > 0 && lastIndex > 0)
            {
                iAmount = aPayment[0].Amount;
                aPayment[0].Amount = firstPayment;
                var diff = iAmount - firstPayment;
                if (lastIndex == 1)
                    accAmount -= diff; // the last payment takes up the difference
                else if (diff > 0)
                {
                    aPayment[1].Amount += diff; // add difference to next payment
                }
                else
                {
                    diff = -diff;
                    for (var i = 1; i < lastIndex; i++)
                    {
                        iAmount = aPayment[i].Amount;
                        if (iAmount > diff) // Amount less the difference, use up the difference and finish
                        {
                            aPayment[i].Amount -= diff;
                            break;
                        }
                        aPayment[i].Amount = 0;
                        diff -= iAmount;
                    }
                }
            }
            // The last payment is the total owed, including the charge, minus everything already
            // scheduled, rounded to cents. For 10,000 with 3,000 and 5,000 scheduled, the last
            // payment is 2,000. A negative remainder is stored as 0 and added to the payment
            // before it.
            var total = Math.Round(netAss + prevBal - accAmount + chargeAmount, 2);
            aPayment[lastIndex] = new PaymentRec {No = 0, Name = downDet[lastIndex].Name, Amount = total < 0 ? 0 : total, DueDate = downDet[lastIndex].End};
            if (total < 0 && lastIndex > 0) // Add balance to next to the last payment to avoid negative value
                aPayment[lastIndex - 1].Amount += total;

            assessError = AssessError.None;
        }
        #endregion

        #region transactions
        /// <summary>
        /// Deletes a document's header and detail rows, then its ledger rows, within one ExecAction
        /// callback. Table and field names are put into the SQL text as given, and each caller in
        /// this class passes literal names.
        /// </summary>
        public static void DeleteStudTran(ValtaRia.TConnection conn, string table, string tableDet, string @field, uint docNo, DocType docType) =>
            conn.ExecAction(comm =>
                {
                    DeleteTranDet(comm, table, tableDet, field, docNo);
                    DeleteStudLedger(comm, docNo, docType);
                });

        /// <summary>
        /// Header and detail tables are filtered on the same document-number column with one shared
        /// parameter.
        /// </summary>
        public static void DeleteTranDet(MySqlCommand cm, string table, string tableDet, string docNoField, uint docNo)
        {
            var parDocNo = ValtaRia.TConnection.Parameter("DocNo", MySqlDbType.UInt32, docNo);
            var query = $" WHERE {docNoField} = @DocNo";
            ValtaRia.TConnection.NewNonQuery(cm, $"DELETE FROM {table}{query}", parDocNo); 
            ValtaRia.TConnection.NewNonQuery(cm, $"DELETE FROM {tableDet}{query}", parDocNo);
        }

        /// <summary>
        /// Removes the document's rows from both ledger tables, matched on document number and
        /// type.
        /// </summary>
        public static void DeleteStudLedger(MySqlCommand cm, uint docNo, DocType docType)
        {
            var arPars = new[] {ValtaRia.TConnection.Parameter("DocNo", MySqlDbType.UInt32, docNo), ValtaRia.TConnection.Parameter("DocType", MySqlDbType.UByte, (byte) docType)};
            ValtaRia.TConnection.NewNonQuery(cm, $"DELETE FROM statement_account WHERE doc_no = @DocNo AND doc_type = @DocType", arPars);
            ValtaRia.TConnection.NewNonQuery(cm, $"DELETE FROM temp_statement WHERE doc_no = @DocNo AND doc_type = @DocType", arPars);
        }

        /// <summary>
        /// Ledger rows for an assessment use the enrollment number as the document number, as
        /// SaveAssess writes them. This overload therefore resolves the enrollment first, and does
        /// nothing when the student has no enrollment in that period.
        /// </summary>
        public static void DeleteStudLedger(ValtaRia.TConnection conn, uint sub, ushort period, DocType docType) =>
            conn.ExecAction(comm =>
                {
                    var result = ValtaRia.TConnection.NewScalar(comm, "SELECT e.enroll_no FROM enrollment e WHERE e.sub = @Sub AND e.period = @Period", 
                        ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period), 
                        ValtaRia.TConnection.Parameter("DocType", MySqlDbType.UByte, (byte) docType));
                    if (result == null) return;
                    DeleteStudLedger(comm, Convert.ToUInt32(result), docType);
                });
        #endregion

        #region Down
        /// <summary>
        /// Replaces the stored schedule for an assessment. Existing rows are always deleted, and a
        /// null array stops after that. Row numbers come from the array index starting at 0, not
        /// from PaymentRec.No.
        /// </summary>
        public static void SaveDown(ValtaRia.TConnection conn, uint assessNo, PaymentRec[] aPayment)
        {
            var parAssessNo = ValtaRia.TConnection.Parameter("AssessNo", MySqlDbType.UInt32, assessNo);
            var parNo = ValtaRia.TConnection.Parameter("No", MySqlDbType.UByte, 0);
            var parAmount = ValtaRia.TConnection.Parameter("Amount", MySqlDbType.NewDecimal, 0);
            var parDueDate = ValtaRia.TConnection.Parameter("DueDate", MySqlDbType.Int32, 0);
            conn.ExecNonQuery("DELETE FROM assessment_down_det WHERE assess_no = @AssessNo", parAssessNo);
            if (aPayment == null) return;
            using (new ValtaRia.PooledCommand(conn, out var comm))
            {
                for (var i = 0; i < aPayment.Length; i++)
                {
                    parNo.Value = i;
                    parAmount.Value = aPayment[i].Amount;
                    parDueDate.Value = aPayment[i].DueDate;
                    ValtaRia.TConnection.NewNonQuery(comm, "INSERT INTO assessment_down_det(assess_no, no, amount, due_date) VALUES(@AssessNo, @No, @Amount, @DueDate)", parAssessNo, parNo, parAmount, parDueDate);
                }
            }
        }

        /// <summary>
        /// Picks the payment plan for an enrollment. An explicit plan id wins if it is in the list;
        /// otherwise, and also when that id is missing, the first option in list order matches. An
        /// option matches when each of its level, dept, course and year is 0 or equal to the
        /// enrollment's, and options marked New match only new students.
        /// </summary>
        public static DownRec FindAssDown(EnrollRec enrollRec, System.Collections.Generic.List<DownRec> downList)
        {
            if (downList == null)
                return null;
            if (enrollRec.AssDownId != 0)
            {
                foreach (var downRec in downList)
                    if (downRec.Id == enrollRec.AssDownId)
                        return downRec;
            }
            foreach (var downRec in downList)
            {
                if (downRec.Level == 0 || downRec.Level == enrollRec.Level)
                    if (downRec.Dept == 0 || downRec.Dept == enrollRec.Dept)
                        if (downRec.Course == 0 || downRec.Course == enrollRec.Course)
                            if (downRec.Year == 0 || downRec.Year == enrollRec.Year)
                                if (!downRec.New || enrollRec.New == 1)
                                    return downRec;
            }
            return null;
        }

        /// <summary>
        /// Due date of the plan's first schedule row, or 0 when there is no plan or no schedule.
        /// </summary>
        public static int DownDueDate(DownDictRec downDict, DownRec downRec)
        {
            if (downRec != null && downDict.DownDet.TryGetValue(downRec.Id, out var detail) && detail.Count > 0)
                return detail[0].End;
            return 0;
        }
        #endregion

        #region Disc
        /// <summary>
        /// Spreads each availed discount over the fees, writing into slot i of each fee's DiscAmt
        /// and lowering Net. Slot order equals the disc list order, which SaveDisc uses. A discount
        /// is skipped when MinUnits exceeds total units, with 1800 hundredths compared as 18.0.
        /// Only the first validating discount marks the assessment validated. A discount with a
        /// fixed Amount is afterwards cut back to that amount.
        /// </summary>
        public static void ComputeDisc(ValtaRia.TConnection conn, uint enrollNo, decimal totAss, ushort totUnits, ushort totTfUnits, System.Collections.Generic.List<DiscRec> disc, System.Collections.Generic.List<FeeRec> fees)
        {
            var feesCount = fees.Count;
            var discCount = disc.Count;
            foreach (var fee in fees)
                fee.DiscAmt = new decimal[discCount];
            var ctr = true;
            for (var i = 0; i < discCount; i++)
            {
                var discount = disc[i].DiscountRec;
                if (discount.MinUnits > (double) totUnits / 100)
                    continue;

                // Check if it validates the discount
                if (discount.Validate && ctr)
                {
                    conn.ExecNonQuery("UPDATE assessment SET validated = 1, validate_time = @Now WHERE assess_no = @EnrollNo", ValtaRia.TConnection.Parameter("EnrollNo", MySqlDbType.UInt32, enrollNo), ValtaRia.TConnection.ParNowInt());
                    ctr = false;
                    Lookup.EnrollNoCache.Delete(enrollNo, true);
                }

                // Apply discount
                var discountId = discount.Id;
                var discNetDisc = discount.NetDisc;
                var discIndependent = discount.Independent;
                var tf = discount.TfRate;
                var lab = discount.LabRate;
                var misc = discount.MiscRate;
                var oth = discount.OthRate;
                var supp = discount.SuppRate;
                var amount = discount.Amount;
                var paidByStud = discount.PaidByStud;
                var discountDetail = discount.DiscountDet;
                // A discount with no rates either takes tuition at a unit-based share and every
                // other fee at full rate when it has an Amount, before the cap below trims it, or,
                // without an Amount, applies only its per-fee detail entries.
                if (tf == 0 && lab == 0 && misc == 0 && oth == 0 && supp == 0)
                {
                    if (amount > 0)
                    {
                        var tuitionUnit = discount.TfUnits;
                        var tot = (decimal) totTfUnits / 100;
                        // The share is TfUnits over total tuition units, capped at 1, and 0 when
                        // there are no tuition units. With TfUnits 12 and totTfUnits 2400 (24
                        // units), tuition is discounted at half the rate.
                        var rate = tuitionUnit >= tot ? 1 : tot == 0 ? 0 : tuitionUnit / tot;
                        ApplyDiscRate(FeeType.Tuition, rate, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                        ApplyDiscRate(FeeType.Tuition, 1, discNetDisc, discIndependent, fees, discountDetail, discountId, i, true);
                    }
                    else
                        ApplyDiscRate(FeeType.None, 0, discNetDisc, discIndependent, fees, discountDetail, discountId, i, true);
                }
                else
                {
                    // Each rate is a percentage turned into a fraction. Tuition also gets the unit
                    // share, so TfRate 50 with a share of 0.5 applies 0.25. The final call applies
                    // per-fee detail entries to fees outside the rated types.
                    if (discount.TfRate > 0)
                    {
                        var tuitionUnit = discount.TfUnits;
                        var tot = (decimal) totTfUnits / 100;
                        var rate = tuitionUnit >= tot ? 1 : tot == 0 ? 0 : tuitionUnit / tot;
                        ApplyDiscRate(FeeType.Tuition, discount.TfRate / 100 * rate, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                    }
                    if (discount.LabRate > 0)
                        ApplyDiscRate(FeeType.Laboratory, (decimal) discount.LabRate / 100, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                    if (discount.MiscRate > 0)
                        ApplyDiscRate(FeeType.Miscellaneous, (decimal) discount.MiscRate / 100, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                    if (discount.OthRate > 0)
                        ApplyDiscRate(FeeType.Other, (decimal) discount.OthRate / 100, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                    if (discount.SuppRate > 0)
                        ApplyDiscRate(FeeType.Supplementary, (decimal) discount.SuppRate / 100, discNetDisc, discIndependent, fees, discountDetail, discountId, i, false);
                    ApplyDiscRate(FeeType.None, 0, discNetDisc, discIndependent, fees, discountDetail, discountId, i, true);
                }

                //Check if discount has specified amount to be availed
                if (amount <= 0)
                    continue;
                // Totals every fee's gross Amount and this discount's slot. With PaidByStud set,
                // the cap becomes allDiscAmt - Amount. So a 5,000 computed discount with Amount
                // 1,000 is cut to 4,000.
                decimal allDiscAmt = 0;
                decimal allAmount = 0;
                foreach (var fee in fees)
                {
                    allAmount += fee.Amount;
                    allDiscAmt += fee.DiscAmt[i];
                }
                if (paidByStud)
                {
                    var amountNoDisc = allAmount - allDiscAmt;
                    amount = allAmount - amount - amountNoDisc;
                }
                // The excess is taken back from the last fee toward the first, restoring Net. For
                // example, an excess of 2,000 zeroes a last-fee discount of 1,500 and cuts the
                // next earlier one from 2,500 to 2,000.
                if (allDiscAmt > amount)
                {
                    var diff = allDiscAmt - amount;
                    for (var j = feesCount - 1; j >= 0; j--)
                    {
                        if (fees[j].DiscAmt[i] == 0)
                            continue;
                        if (fees[j].DiscAmt[i] > diff)
                        {
                            fees[j].DiscAmt[i] -= diff;
                            fees[j].Net += diff;
                            break;
                        }

                        diff -= fees[j].DiscAmt[i];
                        fees[j].Net += fees[j].DiscAmt[i];
                        fees[j].DiscAmt[i] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Applies one discount to fees of one type, or in utilize mode to every fee not of that
        /// type. In type mode it starts at the first fee of the type and stops at the first fee of
        /// another type. A per-fee detail entry overrides the rate or gives a fixed amount. The
        /// matched entry is removed from the discount's DiscountDet list itself, so each entry is
        /// used once. With feeType None, fees lacking an entry are skipped, and no detail list
        /// means nothing is done.
        /// </summary>
        private static void ApplyDiscRate(FeeType feeType, decimal rate, bool netDiscOn, bool independentOn, System.Collections.Generic.List<FeeRec> fees, 
            System.Collections.Generic.List<DiscountDetRec> discDetail, ushort discFee, int discIndex, bool utilize)
        {
            if (feeType == FeeType.None && discDetail == null)
                return;
            var type = (byte) feeType;
            var i = utilize ? 0 : fees.FindIndex(f => f.Type == type);
            if (i != -1)
            {
                var hasDiscDetail = discDetail != null;
                for (var j = i; j < fees.Count; j++)
                {
                    if (utilize)
                    {
                        if (fees[j].Type == type) continue;
                    }
                    else
                    {
                        if (fees[j].Type != type) break;
                    }
                    var assignedRate = rate; // must be assigned for every iteration
                    decimal assignedAmount = 0;
                    if (hasDiscDetail)
                    {
                        var feeIndex = discDetail.FindIndex(f => f.Fee == fees[j].Fee);
                        if (feeIndex == -1)
                        {
                            if (feeType == FeeType.None) continue;
                        }
                        else
                        {
                            assignedRate = (decimal) discDetail[feeIndex].Rate / 100;
                            assignedAmount = discDetail[feeIndex].Amount;
                            // An entry with neither rate nor amount excludes that fee from this
                            // discount.
                            if (assignedRate == 0 && assignedAmount == 0)
                                continue;
                            discDetail.RemoveAt(feeIndex);
                        }
                    }
                    
                    // For a fee of 1,000 with Net 600 after earlier discounts and rate 0.5: net
                    // mode discounts 300; independent mode discounts 500 uncapped, leaving Net
                    // 100; the default mode discounts 500, capped at Net.
                    if (netDiscOn)
                        ApplyDiscAmount(assignedAmount == 0 ? fees[j].Net * assignedRate : assignedAmount, fees, j, discIndex, true);
                    else if (independentOn)
                        ApplyDiscAmount(assignedAmount == 0 ? fees[j].Amount * assignedRate : assignedAmount, fees, j, discIndex, false);
                    else
                        ApplyDiscAmount(assignedAmount == 0 ? fees[j].Amount * assignedRate : assignedAmount, fees, j, discIndex, true);
                }
            }
        }

        /// <summary>
        /// With netDiscount the amount is capped at the fee's remaining Net, so Net never goes
        /// below 0. For example, Net 200 and amount 300 give a discount of 200 and Net 0. Without
        /// it the full amount is applied, and Net can turn negative.
        /// </summary>
        private static void ApplyDiscAmount(decimal amount, System.Collections.Generic.List<FeeRec> fees, int feeIndex, int discIndex, bool netDiscount)
        {
            if (netDiscount)
            {
                var feeNet = fees[feeIndex].Net;
                if (feeNet < amount)
                {
                    fees[feeIndex].Net -= feeNet;
                    fees[feeIndex].DiscAmt[discIndex] += feeNet;
                }
                else
                {
                    fees[feeIndex].Net -= amount;
                    fees[feeIndex].DiscAmt[discIndex] += amount;
                }
            }
            else
            {
                fees[feeIndex].Net -= amount;
                fees[feeIndex].DiscAmt[discIndex] += amount;
            }
        }

        /// <summary>
        /// Sums every discount slot across all fees. Fees whose DiscAmt was never allocated add
        /// nothing.
        /// </summary>
        public static decimal DiscTotal(System.Collections.Generic.List<FeeRec> fees)
        {
            decimal total = 0;
            foreach (var fee in fees)
            {
                if (fee.DiscAmt == null)
                    continue;
                foreach (var discAmt in fee.DiscAmt)
                    total += discAmt;
            }
            return total;
        }
        #endregion

        #region SaveDeleteDisc
        /// <summary>
        /// Replaces the stored discounts for the student and period. Old rows are deleted first,
        /// and an empty list stops there. For each discount, every fee with a non-zero slot gets a
        /// detail row and, unless the discount has NoPostSL, a negative ledger row; then a header
        /// with the discount total is written. Each fee's DiscAmt must have a slot for every
        /// discount, which ComputeDisc and ComputeDown ensure.
        /// </summary>
        public static void SaveDisc(ValtaRia.TConnection conn, EnrollRec enrollRec, bool validate, System.Collections.Generic.List<DiscRec> disc, System.Collections.Generic.List<FeeRec> fees)
        {
            DeleteDisc(conn, enrollRec.Sub, enrollRec.Period);
            if (disc.Count == 0) return;
            var parDiscount = ValtaRia.TConnection.Parameter("Discount", MySqlDbType.UInt16, 0);
            var parCounter = ValtaRia.TConnection.Parameter("Counter", MySqlDbType.UByte, 0);
            var parDocType = ValtaRia.TConnection.Parameter("DocType", MySqlDbType.UByte, (byte) DocType.Discount);
            var parDept = ValtaRia.TConnection.Parameter("Dept", MySqlDbType.UByte, enrollRec.Dept);
            var parCampus = ValtaRia.TConnection.Parameter("Campus", MySqlDbType.UByte, enrollRec.Campus);
            var parDocNo = ValtaRia.TConnection.Parameter("DocNo", MySqlDbType.UInt32, 0);
            var parFee = ValtaRia.TConnection.Parameter("Fee", MySqlDbType.UInt16, 0);
            var parAmount = ValtaRia.TConnection.Parameter("Amount", MySqlDbType.Decimal, 0);
            var parSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, enrollRec.Sub);
            var parPeriod = ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, enrollRec.Period);
            var parDate = ValtaRia.TConnection.Parameter("Date", MySqlDbType.Int32, 0);
            var parLevel = ValtaRia.TConnection.Parameter("Level", MySqlDbType.UByte, enrollRec.Level);
            using (new ValtaRia.PooledCommand(conn, out var comm))
            {
                for (var i = 0; i < disc.Count; i++)
                {
                    parDocNo.Value = disc[i].DiscountNo;
                    parDate.Value = disc[i].Date;
                    // paidByStud here is just "not NoPostSL": it decides whether ledger rows are
                    // written, matching the NoPostSL total that GetAmountDue subtracts from the
                    // balance.
                    var paidByStud = !disc[i].DiscountRec.NoPostSL;
                    decimal discTotal = 0;
                    foreach (var fee in fees)
                    {
                        if (fee.DiscAmt[i] == 0)
                            continue;
                        var amount = fee.DiscAmt[i];
                        parFee.Value = fee.Fee;
                        parAmount.Value = amount;
                        discTotal += amount;

                        ValtaRia.TConnection.NewNonQuery(comm, "INSERT INTO discounted_det(disc_no, fee, amount) VALUES(@DocNo, @Fee, @Amount)", parDocNo, parFee, parAmount);
                        if (paidByStud)
                        {
                            parAmount.Value = -amount;
                            ValtaRia.TConnection.NewNonQuery(comm, "INSERT INTO statement_account(sub, period, doc_type, level, doc_no, fee, dept, campus, date, amount) " +
                                "VALUES(@Sub, @Period, @DocType, @Level, @DocNo, @Fee, @Dept, @Campus, @Date, @Amount)", parSub, parPeriod, parDocType, parLevel, parDocNo, parFee, parDept, parCampus, parDate, parAmount);
                        }
                    }
                    parDiscount.Value = disc[i].DiscountRec.Id;
                    parDate.Value = disc[i].Date;
                    // The counter is the 1-based position of the discount. RetrieveDisc uses it to
                    // rebuild the DiscAmt slot index.
                    parCounter.Value = i + 1;

                    parAmount.Value = discTotal;
                    ValtaRia.TConnection.NewNonQuery(comm, "INSERT INTO discounted(disc_no, sub, period, discount, no, dept, campus, date, total) " +
                        "VALUES(@DocNo, @Sub, @Period, @Discount, @Counter, @Dept, @Campus, @Date, @Amount)", parDocNo, parSub, parPeriod, parDiscount, parCounter, parDept, parCampus, parDate, parAmount);
                    if (paidByStud)
                    {
                        parAmount.Value = -discTotal;
                        parFee.Value = 0;
                        // The summary ledger row uses fee 0 and the negative total. Parameters
                        // bind by name, so their different order in this call does not change the
                        // values.
                        ValtaRia.TConnection.NewNonQuery(comm, "INSERT INTO statement_account(sub, period, doc_type, level, doc_no, fee, dept, campus, date, amount) " +
                            "VALUES(@Sub, @Period, @DocType, @Level, @DocNo, @Fee, @Dept, @Campus, @Date, @Amount)", parDocNo, parDocType, parSub, parLevel, parDept, parCampus, parPeriod, parDate, parFee, parAmount);
                    }
                }
                // The validate flag comes from RetrieveDiscAvailed. It marks the assessment
                // validated and drops the cached enrollment record.
                if (validate)
                {
                    parDocNo.Value = enrollRec.EnrollNo;
                    parDate.Value = ValtaRia.TDateTime.NowInt();
                    ValtaRia.TConnection.NewNonQuery(comm, "UPDATE assessment SET validated = 1, validate_time = @Date WHERE assess_no = @DocNo", parDocNo, parDate);
                    Lookup.EnrollNoCache.Delete(enrollRec.EnrollNo, true);
                }
            }
        }
        #endregion

        #region RetrieveAssessed
        /// <summary>
        /// Reads the stored assessment lines into fees, unless the enrollment is flagged for
        /// re-assessment, in which case fees stay untouched and total is 0. Rate is rebuilt as
        /// amount divided by units in hundredths, so amount 1,500 with units 300 gives 500; zero
        /// units keep the amount as the rate. With parentFee set, each fee's parent id and name are
        /// recorded, and a repeated parent simply overwrites its entry.
        /// </summary>
        public static void RetrieveAssess(ValtaRia.TConnection conn, uint sub, ushort period, System.Collections.Generic.List<FeeRec> fees, 
            bool parentFee, System.Collections.Generic.Dictionary<ushort, string> parentFees, out bool reAssess, out decimal total)
        {
            total = 0;
            var enrollNo = Enroll.GetEnrollNo(conn, sub, period);
            // Retrieve re-assess
            reAssess = Lookup.EnrollNoCache.GetOrAddX(enrollNo).ReAssess == 1;
            if (reAssess) return;
            // Retrieve fees
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(23428), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            {
                while (dr.Read())
                {
                    var fee = dr.GetUInt16(0);
                    var units = dr.GetUInt16(1);
                    var scheme = (FeeScheme) dr.GetByte(2);
                    var professional = dr.GetByte(3);
                    var amount = dr.GetDecimal(4);
                    total += amount;
                    var aFee = TWebApi.TLookup.GetTableRow(comm, Lookup.Table_Fee, fee);
                    fees.Add(new FeeRec
                    {
                        Fee = fee, FeeName = aFee.GetString(Lookup.Field_Name), ShortName = aFee.GetString(Lookup.Field_ShortName), 
                        Type = aFee.GetByte(Lookup.Field_Type), TypeOrder = aFee.GetByte(Lookup.Field_TypeOrder), 
                        Departmental = aFee.GetByte(Lookup.Field_Departmental), Detailed = aFee.GetByte(Lookup.Field_Detailed), Professional = professional, 
                        Scheme = (byte) scheme, Units = units, Rate = units == 0 ? amount : amount / ((decimal) units / 100), Amount = amount, Net = amount
                    });
                    if (!parentFee)
                        continue;
                    var iFee = aFee.GetUShort(Lookup.Field_Parent);
                    if (iFee == 0) continue;
                    fees[fees.Count - 1].Parent = iFee;
                    parentFees[iFee] = TWebApi.TLookup.GetString(comm, Lookup.Table_Fee, Lookup.Field_Name, iFee);
                }
            }
        }
        #endregion

        #region RetrieveDisc
        /// <summary>
        /// Lists availed discounts for the student and period. The first row per discount id wins
        /// and later duplicates are skipped, as are ids the discount cache cannot resolve.
        /// discNames stays parallel to disc, and validate is true when any kept discount has
        /// Validate set.
        /// </summary>
        public static void RetrieveDiscAvailed(ValtaRia.TConnection conn, uint sub, ushort period, out bool validate, out System.Collections.Generic.List<DiscRec> disc, out string[] discNames)
        {
            validate = false;
            disc = new System.Collections.Generic.List<DiscRec>();
            var aDiscName = new System.Collections.Generic.List<string>();
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(23216), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            {
                while (dr.Read())
                {
                    var discountNo = dr.GetUInt32(0);
                    var discountId = dr.GetUInt16(1);
                    var date = dr.GetInt32(2);
                    if (disc.Exists(d => d.DiscountRec.Id == discountId))
                        continue;
                    var discount = Lookup.DiscountCache.GetOrAdd(comm, discountId);
                    if (discount == null) continue;
                    aDiscName.Add(discount.Name);
                    disc.Add(new DiscRec {DiscountNo = discountNo, DiscountRec = discount, Date = date});
                    if (discount.Validate)
                        validate = true;
                }
            }
            discNames = aDiscName.ToArray();
        }

        /// <summary>
        /// Joins discount names with ", " and sums column 1 only for NoPostSL discounts. For names
        /// A and B the string builds as ", A, B", and the first two characters are cut to give "A,
        /// B". Unknown discount ids are skipped.
        /// </summary>
        public static void RetrieveDiscAmount(ValtaRia.TConnection conn, uint sub, ushort period, out string names, out decimal totalNoPostSL)
        {
            names = string.Empty;
            totalNoPostSL = 0;
            using (new ValtaRia.PooledReaderCommand(conn, out var dr, out var comm, ResourceStrings.LookupString(23099), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            {
                while (dr.Read())
                {
                    var discountId = dr.GetUInt16(0);
                    var discount = Lookup.DiscountCache.GetOrAdd(comm, discountId);
                    if (discount == null)
                        continue;
                    if (discount.NoPostSL)
                        totalNoPostSL += dr.GetDecimal(1);
                    names += ", " + discount.Name;
                }
            }
            if (names.Length > 0)
                names = names.Substring(2);
        }

        /// <summary>
        /// Rebuilds discount slots on fees already loaded by RetrieveAssess. Each row fills slot no
        /// - 1 on the first matching fee whose slot is free, so a fee listed twice takes two rows.
        /// Array length is the no of the first row that allocates, so later rows must carry a no no
        /// larger than that. Rows whose fee is not loaded are skipped. Returns the total applied.
        /// </summary>
        public static decimal RetrieveDisc(ValtaRia.TConnection conn, uint sub, ushort period, System.Collections.Generic.List<FeeRec> fees, out string[] discNames)
        {
            discNames = null;
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(24430), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            {
                var discCount = 0;
                decimal total = 0;
                while (dr.Read())
                {
                    var no = dr.GetByte(0);
                    var fee = dr.GetUInt16(1);
                    var amount = dr.GetDecimal(2);
                    var name = dr.GetString(3);
                    var feeRec = fees.Find(e => e.Fee == fee && (e.DiscAmt == null || e.DiscAmt[no - 1] == 0));
                    if (feeRec == null)
                        continue;
                    if (feeRec.DiscAmt == null)
                    {
                        if (discCount == 0)
                        {
                            discCount = no;
                            discNames = new string[discCount];
                        }
                        feeRec.DiscAmt = new decimal[discCount];
                    }
                    feeRec.DiscAmt[no - 1] = amount;
                    discNames[no - 1] = name;
                    total += amount;
                }
                return total;
            }
        }

        /// <summary>
        /// Reads the stored schedule for the student and period; no rows gives an empty array, not
        /// null.
        /// </summary>
        public static PaymentRec[] RetrieveDown(ValtaRia.TConnection conn, uint sub, ushort period)
        {
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(24078), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
            {
                var aDown = new System.Collections.Generic.List<PaymentRec>();
                while (dr.Read())
                    aDown.Add(new PaymentRec { No = dr.GetByte(0), DueDate = dr.GetInt32(1), Amount = dr.GetDecimal(2), Name = dr[3].ToString().TrimEnd() });
                return aDown.ToArray();
            }
        }
        #endregion

        #region Assessed
        /// <summary>
        /// Collects the discount numbers first, then deletes each with its detail and ledger rows
        /// after the reader is disposed.
        /// </summary>
        public static void DeleteDisc(ValtaRia.TConnection conn, uint sub, ushort period)
        {
            var aDiscNo = new System.Collections.Generic.List<uint>();
            using (new ValtaRia.PooledReader(conn, out var dr, ResourceStrings.LookupString(20785), ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, sub), ValtaRia.TConnection.Parameter("Period", MySqlDbType.UInt16, period)))
                while (dr.Read())
                    aDiscNo.Add(dr.GetUInt32(0));
            foreach (var discNo in aDiscNo)
                DeleteStudTran(conn, "discounted", "discounted_det", "disc_no", discNo, DocType.Discount);
        }
        #endregion
        #endregion
    }
}
