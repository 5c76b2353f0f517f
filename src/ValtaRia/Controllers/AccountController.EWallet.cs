/*
 * Serves two POST endpoints for an electronic wallet kept in a separately configured POS database,
 * and declares plain data records. ViewEWalletLedger reads a subscriber's opening balance and the
 * dated transactions within a range. VerifyEPay marks a pending EPay receipt as verified and, for
 * bank code 2, first posts its amount to the POS transaction table. Both read the request body as
 * JSON and share the controller's connection. Both return an info result early when no POS
 * database name is set, and both turn any exception into an error result.
 */
using System;
using System.Net.Http;
using System.Web.Http;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MySqlConnector;

namespace ValtaRia.Controllers
{
    public partial class AccountController : ApiController {
        /// <summary>
        /// These records are value types with public fields and no behaviour, so they are copied on
        /// assignment; changing a field of a copy taken from a list leaves the list's element
        /// unchanged.
        /// </summary>
        public struct AgingRec {
            public string Code;
            public string Name;
            public List<AgingData> Data;
        }
        public struct AmountDuesRec {
            public uint Sub;
            public decimal PrevBal;
            public Account.AmountDueRec DueRec;
            public List<Account.StudLedgerRec> Ledger;
        }
        public struct AssByFeeRec {
            public int AssessNo;
            public string Name;
            public ushort Period;
            public int Date;
            public byte Dept;
            public decimal Amount;
        }
        public struct AssessPeriodRec {
            public ushort Period;
            public string PeriodName;
            public byte State;
        }
        public struct AssessRec {
            public List<FeeRec> Fees;
            public Dictionary<ushort, string> ParentFees;
            public string[] DiscNames;
            public decimal PrevBal;
            public PaymentRec[] Payments;
            public byte AssTotMisc;
            public byte AssTotLab;
            public byte AssTotDisc;
            public Account.PaymentDetRec PaymentDet;
            public string Plan;
            public int DateMin;
        }
        public struct ColByFeeRec {
            public uint ReceiptNo;
            public string Name;
            public ushort Period;
            public int Date;
            public byte Dept;
            public ushort Remark;
            public decimal Amount;
        }
        public struct PaymentSchedRec {
            public string Name;
            public int Date;
        }
        public struct RequestSubjectCharges {
            public ushort Period;
            public bool Offered;
            public bool WithLabUnits;
            public bool Professional;
            public string OrderBy;
        }
        public struct SummaryColRec {
            public ushort Course;
            public byte Year;
            public ushort Fee;
            public decimal Amount;
        }

        [HttpPost]
        public async Task<IHttpActionResult> ViewEWalletLedger() {
            try {
                RequestEWalletLedger request = await TWebApi.TWebUtil.RequestJson<RequestEWalletLedger>(Request);
                MySqlParameter PSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, request.Sub);
                MySqlParameter PDtStart = ValtaRia.TConnection.Parameter("Start", MySqlDbType.Int32, request.Start);
                MySqlParameter PDtEnd = ValtaRia.TConnection.Parameter("End", MySqlDbType.Int32, request.End);

                // The table names below are built by prefixing this database name, so an empty
                // name stops the request here before any query runs.
                if (Program.PosDb.Length == 0)
                    return new TWebApi.InfoResult("No POS database configured");

                // Shifting the start parameter back by one makes the sum cover every transaction
                // dated strictly before Start, giving the balance carried into the range; for
                // example, Start 100 sums dates up to 99.
                PDtStart.Value = request.Start - 1;
                decimal Bal = ValtaRia.TConvert.ToDecimal(connection.ExecScalar("SELECT SUM(Amount) FROM " + Program.PosDb + ".Transactions WHERE Sub=@Sub AND Date<=@Start", PSub, PDtStart));
                // Start is restored because the range query reuses this same parameter object and
                // must include Start itself.
                PDtStart.Value = request.Start;

                List<string[]> List = new List<string[]>();
                // Rows come back ordered by Date and then by Doc, so entries on the same date keep
                // their document order.
                using (ValtaRia.PooledReader br = new ValtaRia.PooledReader(connection, out MySqlDataReader Rdr, string.Format("SELECT Date,Description,Amount FROM {0}.Transactions WHERE Sub=@Sub AND Date>=@Start AND Date<=@End ORDER BY Date,Doc", Program.PosDb), PSub, PDtStart, PDtEnd))
                    ValtaRia.TSql.ReadAll(Rdr, List);

                // The response is an object holding the opening balance and the rows in the range.
                return TWebApi.TWebUtil.OkJson(new { Bal, List });
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }

        [HttpPost]
        public async Task<IHttpActionResult> VerifyEPay() {
            try {
                RequestEPayVerify request = await TWebApi.TWebUtil.RequestJson<RequestEPayVerify>(Request);
                MySqlParameter PId = ValtaRia.TConnection.Parameter("Id", MySqlDbType.UInt32, request.Id);
                MySqlParameter PVerifier = ValtaRia.TConnection.Parameter("Verifier", MySqlDbType.UInt16, request.Verifier);
                // These defaults stay zero when no EPay row has this receipt number, so such a
                // request passes the status check with bank 0 and reaches only the update.
                uint Sub = 0; byte Type = 0, Bank = 0; decimal Amount = 0; ushort Status = 0;
                using (ValtaRia.PooledReader r = new ValtaRia.PooledReader(connection, out MySqlDataReader Rdr, "SELECT UnionSub,Type,Bank,Amount,Status FROM EPay WHERE ReceiptNo=@Id", PId)) {
                    if (Rdr.Read()) {
                        Sub = Rdr.GetUInt32(0); Type = Rdr.GetByte(1); Bank = Rdr.GetByte(2); Amount = Rdr.GetDecimal(3); Status = Rdr.GetUInt16(4);
                    }
                }
                // Any non-zero status means the receipt was already handled; the update below sets
                // it to 1, so a second call for the same receipt stops here.
                if (Status != 0)
                    return new TWebApi.InfoResult("Transaction already verified or rejected");

                if (Bank == 2) {
                    if (Program.PosDb.Length == 0)
                        return new TWebApi.InfoResult("No POS database configured");
                    // The POS action form is 8 plus the EPay type; for example, type 1 gives 9.
                    byte PosActForm = (byte)(8 + Type);
                    MySqlParameter PSub = ValtaRia.TConnection.Parameter("Sub", MySqlDbType.UInt32, Sub);
                    MySqlParameter PType = ValtaRia.TConnection.Parameter("ActForm", MySqlDbType.UByte, PosActForm);
                    MySqlParameter PAmount = ValtaRia.TConnection.Parameter("Amount", MySqlDbType.NewDecimal, Amount);
                    // The POS row is written before the EPay status changes, so if this insert
                    // throws, control goes to the catch and the receipt stays at status 0.
                    connection.ExecNonQuery("INSERT INTO " + Program.PosDb + ".Transactions (TermId,ActForm,Sub,Date,Amount,MainDoc,Description) VALUES (@TermId,@ActForm,@Sub,@ndate,@Amount,@Id,CONCAT('EPay ', @Verifier))", PId, PType, PSub, ValtaRia.TConnection.ParNowInt(), PAmount, PVerifier);
                }
                // Stores the verifier, stamps the database's current time and sets the status to
                // 1.
                connection.ExecNonQuery("UPDATE EPay SET Verifier=@Verifier,VerifiedTo=NOW(),Status=1 WHERE ReceiptNo=@Id", PId, PVerifier);
                // Returns 1 when a POS transaction was posted and 0 otherwise.
                return TWebApi.TWebUtil.OkJson(Bank == 2 ? 1 : 0);
            }
            catch (Exception exc) { return new TWebApi.ErrorResult(exc); }
        }
    }
}
