using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class LmsControllerTests
    {
        [Fact]
        public async Task AnsDocFileGivesTheAttachmentOfAnAnswer()
        {
            StartFixture.Sql("DELETE FROM lmsansresult; INSERT INTO lmsansresult (Id, Attach) VALUES (7, 'ans7.pdf')");
            Assert.Equal("\"ans7.pdf\"", await StartFixture.Body(await new LmsController { Request = StartFixture.Post("ansdocfile", "7") }.AnsDocFile()));
            Assert.Equal("\"\"", await StartFixture.Body(await new LmsController { Request = StartFixture.Post("ansdocfile", "8") }.AnsDocFile()));
        }

        /// <summary>A body as TWebUtil.RequestPlainJson reads it, its Data encoded as TWebUtil.GetJsonXar decodes it.</summary>
        static System.Net.Http.HttpRequestMessage PlainPost(string data, string ansDoc) =>
            new System.Net.Http.HttpRequestMessage { Content = new System.Net.Http.StringContent("{\"Data\":\"" + Base64Encoder.Default.ToBase(TSecurity.EncryptXar(data, 64)) + "\",\"AnsDoc\":\"" + ansDoc + "\"}") };

        static async Task<JObject> SaveTestAns(byte qType, uint testAns = 40)
        {
            StartFixture.Sql("DELETE FROM lmstestansresult; DELETE FROM lmstestansresultdetail");
            var controller = new LmsController { Request = PlainPost("{\"Class\":1,\"Test\":2,\"Total\":10,\"Sub\":9001,\"TestAns\":" + testAns + ",\"TestItem\":5,\"QType\":" + qType + ",\"Score\":3}", "doc5") };
            return JObject.Parse(await StartFixture.Body(await controller.SaveTestAns()));
        }

        [Fact]
        public async Task SaveTestAnsKeepsACanvasAnswerWithItsDocument()
        {
            var saved = await SaveTestAns(10);
            Assert.Equal(40, (int)saved["anstest"]);
            Assert.Equal("40|5|3|1|doc5", TApp.Conn.ExecScalar("SELECT CONCAT_WS('|', TestAnsId, TestItemId, Score, CanvasEdited, AnsDoc) FROM lmstestansresult WHERE Id=" + (uint)saved["anstestd"]));
        }

        [Fact]
        public async Task SaveTestAnsKeepsOtherAnswersAsDetails()
        {
            var saved = await SaveTestAns(1);
            Assert.Equal("40|5|doc5|3|1", TApp.Conn.ExecScalar("SELECT CONCAT_WS('|', TestResultId, TestItemId, AnsDoc, Score, DetailsSaved) FROM lmstestansresultdetail WHERE Id=" + (uint)saved["anstestd"]));
        }

        [Fact]
        public async Task SaveTestAnsWithNoAnswerSheetMakesOneInMain()
        {
            StartFixture.Sql("DELETE FROM main.LmsTestAns");
            var saved = await SaveTestAns(1, 0);
            Assert.Equal("1|2|9001|10", TApp.Conn.ExecScalar("SELECT CONCAT_WS('|', Class, TestId, Subject, Total) FROM main.LmsTestAns WHERE AnsId=" + (uint)saved["anstest"]));
            Assert.Equal((uint)saved["anstest"], System.Convert.ToUInt32(TApp.Conn.ExecScalar("SELECT TestResultId FROM lmstestansresultdetail WHERE Id=" + (uint)saved["anstestd"])));
        }

        [Fact]
        public void CopyTestAnsGivesTheNewTestTheAnswersOfTheTestItCopies()
        {
            StartFixture.Sql("DELETE FROM main.LmsTestAns WHERE Class=6; INSERT IGNORE INTO main.LmsTestAns (Class, TestId, TestItem, Correct) VALUES (6, 2, 10, 1), (6, 2, 11, 2), (6, 3, 10, 0), (6, 3, 12, 1);" +
                " DELETE FROM main.LmsTestResult; INSERT INTO main.LmsTestResult SELECT AnsId, Correct FROM main.LmsTestAns WHERE Class=6 AND TestItem=10");
            Lms.CopyTestAns(TApp.Conn, 6, 2, 3);
            Assert.Equal("10:1,11:2", TApp.Conn.ExecScalar("SELECT GROUP_CONCAT(TestItem, ':', Correct ORDER BY TestItem) FROM main.LmsTestAns WHERE Class=6 AND TestId=3"));
            // The results of the new test's changed answer take its new Correct value.
            Assert.Equal("2:1,3:1", TApp.Conn.ExecScalar("SELECT GROUP_CONCAT(a.TestId, ':', r.Correct ORDER BY a.TestId) FROM main.LmsTestResult r JOIN main.LmsTestAns a ON a.AnsId=r.AnsId"));
        }

        [Fact]
        public async Task DeleteTestItemDuplicatesKeepsAnItemUsedByATestAndTheItemsOfOtherSubjects()
        {
            StartFixture.Sql("DELETE FROM lmstestitem; DELETE FROM lmstestdetail; INSERT INTO lmstestitem (Id, SubId, Code) VALUES (10, 1, 'Q1'), (11, 2, 'Q1'), (12, 1, 'Q1');" +
                " INSERT INTO lmstestdetail (TestItemId) VALUES (12)");
            var controller = new LmsController { Request = StartFixture.Post("deltestitemdupl", "{\"Subject\":1}") };
            Assert.Equal(0, Assert.IsType<System.Web.Http.Results.OkNegotiatedContentResult<int>>(await controller.DeleteTestItemDuplicates()).Content);
            Assert.Equal("10,11,12", StartFixture.Scalar("SELECT GROUP_CONCAT(Id ORDER BY Id) FROM lmstestitem"));
        }

        [Fact]
        public async Task SaveTestDetScoresACheckedCanvasAnswer()
        {
            StartFixture.Sql("DELETE FROM lmstestanswer; INSERT INTO lmstestanswer (Id, DetailsSaved) VALUES (3, 1), (4, 0)");
            await StartFixture.Body(await new LmsController { Request = PlainPost("{\"Id\":3,\"QType\":10,\"Score\":7}", "doc3") }.SaveTestDet());
            await StartFixture.Body(await new LmsController { Request = PlainPost("{\"Id\":4,\"QType\":10,\"Score\":7}", "doc4") }.SaveTestDet());
            Assert.Equal("3|7|doc3,4|0|", TApp.Conn.ExecScalar("SELECT GROUP_CONCAT(CONCAT_WS('|', Id, Score, AnsDoc) ORDER BY Id) FROM lmstestanswer"));
        }

        [Fact]
        public async Task TestAnsListsAStudentsAnswerSheetsOfATest()
        {
            StartFixture.Sql("DELETE FROM lmstest; DELETE FROM lmstestans; INSERT INTO lmstest (Id, Url, Name, SchedId) VALUES (2, 'u2', 'Quiz 1', 1);" +
                " INSERT INTO lmstestans (Id, ClassId, TestId, SubId, MemberIds, EndDate) VALUES (40, 1, 2, 9001, '', 0), (41, 1, 2, 9002, ',19001,', 0), (42, 1, 2, 9003, ',9004,9001,', 1)");
            var controller = new LmsController { Request = StartFixture.Post("testans", "{\"ClassId\":1,\"TestId\":2,\"SubId\":9001}") };
            // The bare "? as LevelType" of the first commit binds the first parameter, ClassId.
            // Sheet 42 is answered by the group that lists the student among its members.
            Assert.Equal("[[\"40\",\"1\",\"u2\",\"Quiz 1\"],[\"42\",\"1\",\"u2\",\"Quiz 1\"]]", await StartFixture.Body(await controller.TestAns()));
        }

        [Fact]
        public async Task TestSelStudsAddsNoSheetForAStudentWhoHasOne()
        {
            StartFixture.Sql("DELETE FROM lmstestans; INSERT INTO lmstestans (Id, ClassId, TestId, SubId) VALUES (40, 1, 2, 9001), (41, 1, 3, 9002)");
            var controller = new LmsController { Request = StartFixture.Post("testselstuds", "{\"MeetSch\":5,\"Class\":1,\"Test\":2,\"Subs\":\"9001\"}") };
            Assert.Equal("0", Assert.IsType<System.Web.Http.Results.OkNegotiatedContentResult<string>>(await controller.TestSelStuds()).Content);
            Assert.Equal("2", StartFixture.Scalar("SELECT COUNT(*) FROM lmstestans"));
        }

        [Fact]
        public async Task SaveMeetSchOfAnAssignmentAddsTheMeetingAndTheDaysAttendance()
        {
            StartFixture.Sql("DELETE FROM lmsmeetsch; DELETE FROM lmsschatt");
            var controller = new LmsController { Request = StartFixture.Post("savemeetsch", "{\"ClassAtt\":5,\"ClassId\":4,\"SectionId\":1,\"InstId\":2,\"Date\":9000,\"Day\":3,\"Status\":7,\"Test\":0,\"Total\":30}") };
            // The answer goes through content negotiation, which stops at a hidden media type.
            Assert.IsType<System.Web.Http.Results.OkNegotiatedContentResult<object>>(await controller.SaveMeetSch());
            Assert.Equal("4|2|9000|0|0|0|7|0", TApp.Conn.ExecScalar("SELECT CONCAT_WS('|', ClassId, InstId, Date, StartTime, EndTime, InstNo, Status, Test) FROM lmsmeetsch"));
            Assert.Equal("5|9000|3|7|30", TApp.Conn.ExecScalar("SELECT CONCAT_WS('|', ClassId, Date, Start, Stop, Total) FROM lmsschatt"));
        }
    }
}
