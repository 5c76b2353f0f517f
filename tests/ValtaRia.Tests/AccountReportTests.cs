using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel. These tests need that, since all of
    /// them clear and refill the same tables.
    /// </summary>
    [Collection("start")]
    public class AccountReportTests
    {
        // Two students; receipts 501 and 502 and the cancelled 503, all of period 7, on days 739000-739002.
        public AccountReportTests()
        {
            // xUnit makes a new instance for each test, so this reset runs before every test.
            StartFixture.Sql("DELETE FROM SUB WHERE Id IN (9101, 9102); DELETE FROM Rcp; DELETE FROM RcpDet; DELETE FROM SubBill; DELETE FROM DocInfo; " +
                "DELETE FROM Cds; DELETE FROM ExpPay; DELETE FROM EWallet; DELETE FROM BANK WHERE Id IN (9301, 9302); DELETE FROM PERIOD WHERE Id IN (9201, 9202)");
            StartFixture.Sql("INSERT INTO SUB (Id, No, Name, Department, LEVEL, COURSE) VALUES (9101, 9101, 'Cruz, Ana', 2, 4, 12), (9102, 9102, 'Reyes, Ben', 3, 5, 20)");
            // Receipt 503 is cancelled. Most reports below must leave out its 500.
            StartFixture.Sql("INSERT INTO Rcp (Receipt, Sub, Date, PrintDate, Period, Cancelled) VALUES (501, 9101, 739000, 739000, 7, 0), (502, 9102, 739001, 739001, 7, 0), (503, 9101, 739002, 739002, 7, 1)");
            StartFixture.Sql("INSERT INTO RcpDet (Receipt, Sub, Fee, Fund, Amount, Coa, Service) VALUES (501, 9101, 10, 1, 1000, 40, 1), (501, 9101, 11, 1, 250, 41, 0), " +
                "(502, 9102, 10, 1, 800, 40, 2), (503, 9101, 10, 1, 500, 40, 1)");
            // Requests and answers name a bank by No (7, 8), not by Id. Only bank 7 has an
            // e-wallet prefix and account number.
            StartFixture.Sql("INSERT INTO BANK (Id, Code, Name, Payment, PayTo, No, EWalletPrefix, EWalletAcctNo) VALUES (9301, 'MB', 'Metro Bank', 2, 1, 7, 'MB', '1234'), (9302, 'CB', 'City Bank', 1, 1, 8, '', '')");
        }

        /// <summary>
        /// Builds a fresh controller for the route and body, runs the action and returns the answer
        /// body.
        /// </summary>
        static async Task<string> Call(string route, string json, Func<AccountController, Task<IHttpActionResult>> action) =>
            await StartFixture.Body(await action(new AccountController { Request = StartFixture.Post(route, json) }));

        [Fact]
        public async Task SummaryColSumsTheUncancelledLinesOfADepartmentByCourseLevelAndFee()
        {
            // Dept 2 keeps only 9101. Level 0 still keeps that level 4 student.
            var rows = JArray.Parse(await Call("summarycol", "{\"Start\":739000,\"End\":739010,\"Period\":7,\"Level\":0,\"Dept\":2}", c => c.SummaryCol()));
            // Year shows 4, the student's LEVEL. The cancelled 503 adds nothing to fee 10.
            Assert.Equal(new[] { "12 4 10 1000", "12 4 11 250" }, rows.Select(r => $"{r["Course"]} {r["Year"]} {r["Fee"]} {(decimal)r["Amount"]:0}").OrderBy(s => s).ToArray());
        }

        [Fact]
        public async Task GeneralLedgerListsTheUncancelledLinesOfAnAccount()
        {
            // Zero Fund, Service and Dept leave those filters open. Account 40 has 1000 on 501,
            // 800 on 502 and the cancelled 500 on 503.
            var rows = JArray.Parse(await Call("generalledger", "{\"Coa\":40,\"Start\":739000,\"End\":739010,\"Fund\":0,\"Service\":0,\"Dept\":0}", c => c.GeneralLedger()));
            // The columns are date, receipt, student, fee, fund, service and department, then
            // amount.
            Assert.Equal(new[] { "739000 501 9101 10 1 1 2 1000", "739001 502 9102 10 1 2 3 800" }, rows.Select(r => string.Join(" ", r.Take(7)) + $" {(decimal)r[7]:0}").ToArray());
        }

        [Fact]
        public async Task JournalSumSumsByFeeAndFundAndWritesATrackLine()
        {
            var res = JObject.Parse(await Call("journalsum", "{\"Start\":739000,\"End\":739010,\"Period\":7,\"DoVoid\":0}", c => c.JournalSum()));
            // Fee 10 with fund 1 sums 1000 + 800 = 1800. With DoVoid 0, the cancelled 500 is left
            // out.
            Assert.Equal(new[] { "10 1 1800", "11 1 250" }, res["Sum"].Select(r => $"{r[0]} {r[1]} {(decimal)r[2]:0}").OrderBy(s => s).ToArray());
            // TrackSeq is an object; its AsInt member is the Seq of the Track line written.
            Assert.Equal("JournalEntry", StartFixture.Scalar($"SELECT Name FROM Track WHERE Seq = {res["TrackSeq"]["AsInt"]}"));
        }

        [Fact]
        public async Task ListRecDetGivesTheReceiptTheLinesOfTheFeeTheStudentsAndTheDocumentInfo()
        {
            StartFixture.Sql("INSERT INTO DocInfo (`Div`, DocFund, DocSvc, DocInfo1) VALUES (1, 2, 3, 'Cashier')");
            // Rcp answers for receipt 502, while RcpDet answers for fee 11 and so gives 501's
            // line.
            var res = JObject.Parse(await Call("listrecdet", "{\"ReceiptNo\":502,\"Start\":739000,\"End\":739010,\"Fee\":11}", c => c.ListRecDet()));
            Assert.Equal("[[502,739001,739001,9102]]", res["Rcp"]["Rows"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "501 9101 11 1 250" }, res["RcpDet"]["Rows"].Select(r => $"{r[0]} {r[1]} {r[2]} {r[3]} {(decimal)r[4]:0}").ToArray());
            Assert.Contains(res["Sub"], r => (int)r[0] == 9102 && (string)r[1] == "Reyes, Ben");
            // DocInfo columns with no value come back as empty strings.
            Assert.Equal("[[1,2,3,\"Cashier\",\"\",\"\"]]", res["DocInfo"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task RepColDepListsThePeriodsBilledReceiptsSumsThemAndListsTheCancelled()
        {
            // Only 9101 is billed for period 7, so only its receipts 501 and 503 take part.
            StartFixture.Sql("INSERT INTO SubBill (Sub, Period) VALUES (9101, 7)");
            // Cond is sent as the condition text itself.
            var res = JObject.Parse(await Call("repcoldep", "{\"Start\":739000,\"End\":739010,\"Cond\":\"@Period=7\"}", c => c.RepColDep()));
            Assert.Equal(new[] { "501 10 1000", "501 11 250", "503 10 500" }, res["Data"].Select(r => $"{r["ReceiptNo"]} {r["Fee"]} {(decimal)r["Amount"]:0}").OrderBy(s => s).ToArray());
            // Here the cancelled receipt counts: fee 10 sums 1000 + 500 = 1500.
            Assert.Equal(new[] { "10 1 1500", "11 1 250" }, res["Ctrl"].Select(r => $"{r[0]} {r[1]} {(decimal)r[2]:0}").ToArray());
            // Cancel gives the receipt, student and date of each cancelled receipt.
            Assert.Equal("[[503,9101,739002]]", res["Cancel"].ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public async Task BillPeriodGivesTheOpenBillingPeriodsOfALevel()
        {
            // All windows are built around the day number from TDateTime.NowInt, so they are open
            // whenever the test runs.
            var day = TDateTime.NowInt();
            // Period 9201 has BillPrefix 4 and 9202 has BillPrefix 5, so only 9201 fits Level 4.
            // Its Course 0 still fits course 12.
            StartFixture.Sql("INSERT INTO PERIOD (Id, No, Description, BillPrefix, Course, BillStart, AssessStart, AssessEnd, AddtlAssessStart, AddtlAssessEnd) VALUES " +
                $"(9201, 1, 'First Sem', 4, 0, {day - 10}, {day - 5}, {day + 5}, {day + 6}, {day + 20}), (9202, 2, 'College Sem', 5, 0, {day - 10}, {day - 5}, {day + 5}, {day + 6}, {day + 20})");
            var res = JArray.Parse(await Call("billperiod", "{\"Level\":4,\"Course\":12}", c => c.BillPeriod()));
            var first = Assert.Single(res);
            Assert.StartsWith("First Sem - ASSESSMENT Date: ", (string)first[0]["Desc"]);
            // The first element holds the assessment window and the second holds the additional
            // one.
            Assert.Equal($"{day - 5} {day + 5} {day + 6} {day + 20}", $"{first[0]["AssessStart"]} {first[0]["AssessEnd"]} {first[1]["AssessStart"]} {first[1]["AssessEnd"]}");
        }

        [Fact]
        public async Task BankExpPayListsTheBanksWithTheirEWallets()
        {
            var banks = JObject.Parse(await Call("bankexppay", "{}", c => c.BankExpPay()))["Banks"];
            // Id in the answer is the bank's No. Prefix and AcctNo come from EWalletPrefix and
            // EWalletAcctNo.
            var bank = Assert.Single(banks, b => (int)b["Id"] == 7);
            Assert.Equal("Metro Bank 2 1 MB 1234", $"{bank["Name"]} {bank["Payment"]} {bank["PayTo"]} {bank["Prefix"]} {bank["AcctNo"]}");
        }

        [Fact]
        public async Task ViewExpPayGivesTheEPayFormsAndAStudentsPaymentsOfTheDates()
        {
            StartFixture.Sql("INSERT INTO Cds (Form, CashAdvance, Type) VALUES ('EP-1', 0, 1), ('CD-2', 1, 2)");
            // The 900 belongs to another student and the 300 lies after End, so only one row
            // should come back.
            StartFixture.Sql("INSERT INTO ExpPay (Date, Receipt, Sub, Payment, PayTo, Amount, Bank) VALUES (739000, 0, 9101, 2, 1, 1500, 7), (739000, 0, 9102, 2, 1, 900, 7), (739100, 0, 9101, 2, 1, 300, 7)");
            // Payment 0 and PayTo 0 leave those filters open.
            var res = JObject.Parse(await Call("viewexppay", "{\"Student\":true,\"Sub\":9101,\"Start\":739000,\"End\":739010,\"Payment\":0,\"PayTo\":0}", c => c.ViewExpPay()));
            // Only EP-1 of the two forms comes back.
            Assert.Equal("[[\"EP-1\",\"EP-1\",0]]", res["Forms"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(new[] { "739000 9101 1500 7" }, res["Search"]["Rows"].Select(r => $"{r[0]} {r[2]} {(decimal)r[5]:0} {r[6]}").ToArray());
        }

        [Fact]
        public async Task EWalletLedgerGivesAStudentsLinesOfTheDates()
        {
            StartFixture.Sql("INSERT INTO EWallet (Id, Trans, Date, Sub, Payment, Amount) VALUES (1, 11, 739000, 9101, 2, 1500), (2, 12, 739001, 9102, 2, 900), (3, 13, 739100, 9101, 2, 300)");
            var res = JObject.Parse(await Call("ewalletledger", "{\"Sub\":9101,\"Start\":739000,\"End\":739010}", c => c.EWalletLedger()));
            Assert.Equal(new[] { "1 11 739000 9101 2 1500" }, res["Search"]["Rows"].Select(r => string.Join(" ", r.Take(5)) + $" {(decimal)r[5]:0}").ToArray());
        }

        [Fact]
        public async Task ExpPayRecordsThePaymentAndOnlyAPaymentIntoABanksEWalletGoesToTheLedger()
        {
            // Bank 7 has an e-wallet, so the payment also gets an EWallet line whose Trans is the
            // new ExpPay Id.
            var res = JObject.Parse(await Call("exppay", "{\"Sub\":9101,\"Payment\":2,\"ControlNo\":\"GC-1\",\"Sender\":\"Ana\",\"Bank\":7,\"PayTo\":1,\"Amount\":1500,\"EPayPic\":0}", c => c.ExpPay()));
            // The payment is dated today.
            Assert.Equal("9101 GC-1 Ana 7 1500", StartFixture.Scalar($"SELECT CONCAT_WS(' ', Sub, ControlNo, Sender, Bank, FLOOR(Amount)) FROM ExpPay WHERE Id = {res["Id"]} AND Date = {TDateTime.NowInt()}"));
            Assert.Equal($"{res["Id"]} 9101 1500", StartFixture.Scalar($"SELECT CONCAT_WS(' ', Trans, Sub, FLOOR(Amount)) FROM EWallet WHERE Id = {res["EWalletId"]}"));
            // This payment differs in Payment and goes to bank 8, which has no e-wallet. It writes
            // no EWallet line and answers EWalletId 0.
            res = JObject.Parse(await Call("exppay", "{\"Sub\":9101,\"Payment\":1,\"ControlNo\":\"CB-2\",\"Sender\":\"Ana\",\"Bank\":8,\"PayTo\":1,\"Amount\":200,\"EPayPic\":0}", c => c.ExpPay()));
            Assert.Equal(0, (int)res["EWalletId"]);
            // This leaves two ExpPay rows against one EWallet line.
            Assert.Equal("2 1", $"{StartFixture.Scalar("SELECT COUNT(*) FROM ExpPay")} {StartFixture.Scalar("SELECT COUNT(*) FROM EWallet")}");
        }

        [Fact]
        public async Task ExpPayWithoutAControlNoAnswersTheErrorAndRecordsNothing()
        {
            // ControlNo is left out of the body.
            var body = await StartFixture.Error(() => new AccountController { Request = StartFixture.Post("exppay", "{\"Sub\":9101,\"Payment\":2,\"Sender\":\"Ana\",\"Bank\":7,\"PayTo\":1,\"Amount\":1500}") }.ExpPay());
            // The error body starts with the <bad_onlog> tag and names the missing field.
            Assert.StartsWith("<bad_onlog>", body);
            Assert.Contains("ControlNo", body);
            // A rejected request writes to neither table.
            Assert.Equal("0 0", $"{StartFixture.Scalar("SELECT COUNT(*) FROM ExpPay")} {StartFixture.Scalar("SELECT COUNT(*) FROM EWallet")}");
        }
    }
}
