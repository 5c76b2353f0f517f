using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    // The actions are called directly, so their [BasicAuthenticationFilter] does not run, as expected.
    [Collection("start")]
    public class AccountControllerTests
    {
        /// <summary>
        /// Each test builds a fresh controller whose request carries the route and the raw JSON
        /// body, so no state passes between calls.
        /// </summary>
        static AccountController Ctl(string route, string json) => new AccountController { Request = StartFixture.Post(route, json) };

        [Fact]
        public async Task CoaMaxNoGivesTheNextDetailNumberOfAnAccount()
        {
            // Account 5 holds detail numbers 3 and 8, so the next one is 8 + 1 = 9. The 20 of
            // account 6 must not count.
            StartFixture.Sql("DELETE FROM CoaDet; INSERT INTO CoaDet (Coa, No) VALUES (5, 3), (5, 8), (6, 20)");
            Assert.Equal(9, (int)JObject.Parse(await StartFixture.Body(await Ctl("coamaxno", "5").CoaMaxNo()))["MaxNo"]);
        }

        [Fact]
        public async Task CopyAssDetReplacesThePeriodsDetailsWithThoseOfAnother()
        {
            // Period 1 has two lines. Period 2 has one stray line (fee 99) that the copy has to
            // drop.
            StartFixture.Sql("DELETE FROM AssDet; INSERT INTO AssDet (Period, Fee, Amount) VALUES (1, 10, 100), (1, 11, 50), (2, 99, 1)");
            await StartFixture.Body(await Ctl("copyassdet", "{\"fromPeriod\":1,\"toPeriod\":2}").CopyAssDet());
            // Amounts come back with two decimals, so 100 reads as 100.00.
            Assert.Equal("10:100.00,11:50.00", StartFixture.Scalar("SELECT GROUP_CONCAT(Fee, ':', Amount ORDER BY Fee) FROM AssDet WHERE Period=2"));
            // The source period keeps both lines, so copying does not move them.
            Assert.Equal("2", StartFixture.Scalar("SELECT COUNT(*) FROM AssDet WHERE Period=1"));
        }

        [Fact]
        public async Task EPayVerifyMarksAnUnverifiedPaymentVerified()
        {
            // Only ReceiptNo is set, so the other columns start at their defaults. The request's
            // Id 71 picks the row with receipt 71.
            StartFixture.Sql("DELETE FROM EPay; INSERT INTO EPay (ReceiptNo) VALUES (71), (72)");
            await StartFixture.Body(await Ctl("epayverify", "{\"Id\":71,\"Verifier\":4}").EPayVerify());
            // Receipt 72 keeps Verifier 0, Status 0 and no VerifiedTo, so only the named payment
            // changes.
            Assert.Equal("71:4:1:1,72:0:0:0", StartFixture.Scalar("SELECT GROUP_CONCAT(ReceiptNo, ':', Verifier, ':', Status, ':', VerifiedTo IS NOT NULL ORDER BY ReceiptNo) FROM EPay"));
        }

        [Fact]
        public async Task FailedSubjPaymentRecordsTheUploadUnderANewTrackLine()
        {
            // Track already holds Seq 6, so the new track line must take 7, which is also the
            // answer body.
            StartFixture.Sql("DELETE FROM FailedSubjPay; DELETE FROM Track; INSERT INTO Track (Seq, Name) VALUES (6, 'old')");
            var body = await StartFixture.Body(await Ctl("failedsubjpayment", "{\"Sub\":9001,\"Period\":3,\"ReceiptNo\":555,\"Amount\":120.5,\"ReceiptPic\":0}").FailedSubjPayment());
            Assert.Equal("7", body);
            // Amount 120.5 is stored as 120.50. A receipt number alone is enough to record the
            // upload, even with ReceiptPic 0.
            Assert.Equal("9001:3:555:120.50:0", StartFixture.Scalar("SELECT CONCAT_WS(':', Sub, Period, ReceiptNo, Amount, ReceiptPic) FROM FailedSubjPay"));
            Assert.Equal("E-Learning Failed Subj Payment", StartFixture.Scalar("SELECT Name FROM Track WHERE Seq=7"));
        }

        [Fact]
        public async Task FailedSubjPaymentWithNeitherReceiptNorPictureWritesNothing()
        {
            StartFixture.Sql("DELETE FROM FailedSubjPay; DELETE FROM Track");
            // With neither ReceiptNo nor ReceiptPic, the answer is "0" and neither table gets a
            // row.
            Assert.Equal("0", await StartFixture.Body(await Ctl("failedsubjpayment", "{\"Sub\":9001,\"Period\":3,\"Amount\":120.5}").FailedSubjPayment()));
            Assert.Equal("0", StartFixture.Scalar("SELECT (SELECT COUNT(*) FROM FailedSubjPay) + (SELECT COUNT(*) FROM Track)"));
        }

        [Fact]
        public async Task FailedSubjPaymentVerifyNamesTheVerifier()
        {
            StartFixture.Sql("DELETE FROM FailedSubjPay; INSERT INTO FailedSubjPay (Id, Sub, Period, ReceiptNo, UploadedOn) VALUES (31, 9001, 3, 555, NOW()), (32, 9002, 3, 556, NOW())");
            await StartFixture.Body(await Ctl("failedsubjpaymentverify", "{\"Id\":31,\"Verifier\":8}").FailedSubjPaymentVerify());
            // Row 32 keeps Verifier 0 and no VerifiedOn.
            Assert.Equal("31:8:1,32:0:0", StartFixture.Scalar("SELECT GROUP_CONCAT(Id, ':', Verifier, ':', VerifiedOn IS NOT NULL ORDER BY Id) FROM FailedSubjPay"));
        }

        /// <summary>
        /// There are three students: 9001 is level 4 in department 2, 9002 is in department 3, and
        /// 9003 is level 5. Each has a validated period 3 fee 10 line. 9001 also has an unvalidated
        /// period 2 fee 12 line.
        /// </summary>
        static void Fees() => StartFixture.Sql("DELETE FROM Ass; DELETE FROM SUB WHERE No IN (9001, 9002, 9003); " +
            "INSERT INTO SUB (No, Name, LEVEL, Department) VALUES (9001, 'Ana', 4, 2), (9002, 'Ben', 4, 3), (9003, 'Cy', 5, 2); " +
            "INSERT INTO Ass (Sub, Period, Fee, Amount, Date, Validated) VALUES (9001, 3, 10, 100, 20260110, 1), (9001, 2, 12, 40, 20250610, 0), " +
            "(9002, 3, 10, 100, 20260111, 1), (9003, 3, 10, 100, 20260112, 1)");

        [Fact]
        public async Task AssByFeeListsTheStudentsAssessedAFeeInTheDates()
        {
            Fees();
            // 9002 fails the department and 9003 fails the level, so only 9001 is left.
            Assert.Equal("[9001]", await StartFixture.Body(await Ctl("assbyfee", "{\"Start\":20260101,\"End\":20260131,\"Period\":3,\"Level\":4,\"Fee\":10,\"Dept\":2,\"Validated\":1}").AssByFee()));
        }

        [Fact]
        public async Task SubjectChargesGivesAStudentsFeesByPeriod()
        {
            Fees();
            var charges = JArray.Parse(await StartFixture.Body(await Ctl("subjectcharges", "9001").SubjectCharges()));
            // Both periods come back in period order, including the unvalidated period 2 line.
            Assert.Equal("2 12 40.00,3 10 100.00", string.Join(",", charges.Select(r => $"{r[0]} {r[1]} {(decimal)r[2]:0.00}")));
        }

        [Fact]
        public async Task MergeAssessNoNumbersTheStudentsAssessmentsOfAPeriod()
        {
            Fees();
            await StartFixture.Body(await Ctl("mergeassessno", "{\"Subs\":[9001,9002],\"Period\":3,\"AssessNo\":5}").MergeAssessNo());
            // AdjNo becomes 5 only on the period 3 lines of the listed students. 9001's period 2
            // line and 9003 keep 0.
            Assert.Equal("9001:2:0,9001:3:5,9002:3:5,9003:3:0", StartFixture.Scalar("SELECT GROUP_CONCAT(Sub, ':', Period, ':', AdjNo ORDER BY Sub, Period) FROM Ass"));
        }

        [Fact]
        public async Task GrantEnrolledListsThePeriodsGranteesWithTheAccounts()
        {
            // Only 9001 is a grantee in period 3. 9002 is a grantee only in period 2.
            StartFixture.Sql("DELETE FROM StdTag; DELETE FROM SUB WHERE No IN (9001, 9002); DELETE FROM COA WHERE Code='G-1'; " +
                "INSERT INTO SUB (No, Name, LEVEL, COURSE, YEAR) VALUES (9001, 'Ana', 4, 7, 1), (9002, 'Ben', 4, 7, 2); " +
                "INSERT INTO StdTag (Sub, Period, Grantee, DiscCode) VALUES (9001, 3, 1, 30), (9002, 3, 0, 30), (9002, 2, 1, 30); INSERT INTO COA (Code, Name) VALUES ('G-1', 'Grants')");
            var res = JObject.Parse(await StartFixture.Body(await Ctl("grantenrolled", "{\"Period\":3,\"Discount\":30,\"Level\":4}").GrantEnrolled()));
            // The first seven columns are No, Name, LEVEL, COURSE, YEAR, DiscCode and Grantee.
            Assert.Equal("9001 Ana 4 7 1 30 1", string.Join(" ", res["Rec1"].Single().Take(7)));
            Assert.Contains(res["Coas"], c => (string)c[1] == "G-1");
        }

        [Fact]
        public async Task IncrementGrantEnrollsTheGrantedStudentsOfALevel()
        {
            // Only 501 matches the period, level, discount and validation. 502 has another
            // discount and 503 is not validated.
            StartFixture.Sql("DELETE FROM current_ob; DELETE FROM enroll_info; INSERT INTO current_ob (enroll_no, period, levelid, year, side_discount_ratio, validated) " +
                "VALUES (501, 3, 2, 1, 30001, 1), (502, 3, 2, 1, 40001, 1), (503, 3, 2, 0, 30001, 0)");
            var res = JObject.Parse(await StartFixture.Body(await Ctl("api/account/increment-grant", "{\"Period\":3,\"Discount\":30001,\"Level\":2,\"RowOrder\":1,\"User\":6}").PostRequestGrantEnrolled()));
            Assert.Equal("1 0", res["Added"] + " " + res["Deleted"]);
            // The enrolled row carries the request's Level, RowOrder and User. Course 3 and
            // section RD are not in the request.
            Assert.Equal("501:3:3:2:RD:1:6", StartFixture.Scalar("SELECT GROUP_CONCAT(CONCAT_WS(':', enroll_no, period, course_id, level_id, section, rowOrder, user)) FROM enroll_info"));
        }
    }
}
