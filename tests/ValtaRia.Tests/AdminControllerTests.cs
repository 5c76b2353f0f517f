using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class AdminControllerTests
    {
        static int Opened() => System.Convert.ToInt32(TApp.Conn.ExecScalar("SELECT COUNT(*) FROM reslog"));

        static async Task SaveResOpened(byte logType)
        {
            var controller = new AdminController { Request = StartFixture.Post("saveresopened", "{\"Sub\":9001,\"Resource\":3,\"Period\":1,\"LogType\":" + logType + "}") };
            await StartFixture.Body(await controller.SaveResOpened());
        }

        [Fact]
        public async Task SaveResOpenedLogsTheFirstOpeningEveryOpeningOrOneADay()
        {
            StartFixture.Sql("DELETE FROM reslog");
            await SaveResOpened(1);
            await SaveResOpened(1);
            Assert.Equal(1, Opened());
            await SaveResOpened(3);
            Assert.Equal(2, Opened());
            await SaveResOpened(2);
            Assert.Equal(2, Opened());
            StartFixture.Sql("UPDATE reslog SET LastDate=LastDate-1440");
            await SaveResOpened(2);
            Assert.Equal(3, Opened());
        }

        [Fact]
        public async Task AccountsInOutWithNoStudentOrGateReadsTheWholeLog()
        {
            StartFixture.Sql("DELETE FROM login");
            var controller = new AdminController { Request = StartFixture.Post("accountsinout", "{\"Sub\":0,\"Gate\":0,\"Start\":20261201,\"End\":20261231}") };
            Assert.Empty((JArray)JObject.Parse(await StartFixture.Body(await controller.AccountsInOut()))["R"]);
        }

        [Fact]
        public async Task UserActAlsoListsTheEntriesWhoseInfoHasASearchedWord()
        {
            StartFixture.Sql("DELETE FROM loghistory; DELETE FROM logsys_history; INSERT IGNORE INTO app_utility (id) VALUES (1);" +
                " INSERT INTO loghistory VALUES (5, 9, 1, 'enrolled subject', 20260101), (6, 9, 1, 'paid fee', 20260101); INSERT INTO logsys_history VALUES (5, 1, 0), (6, 1, 0)");
            var controller = new AdminController { Request = StartFixture.Post("useract", "{\"Cond\":\"Dt>20270101\",\"Info\":\"subject\"}") };
            Assert.Equal("[[\"id 5 type 9\",\"9\",\"1\",\"1\",\"\",\"enrolled subject\",\"20260101\"]]", await StartFixture.Body(await controller.UserAct()));
        }

        [Fact]
        public async Task UsageSummaryReadsTheSchoolAndYearsOfEachYearDatabaseOrAnswersItsError()
        {
            var year = TApp.Database + "_2025";
            StartFixture.Sql("DROP DATABASE IF EXISTS " + year + "; CREATE DATABASE " + year + "; CREATE TABLE " + year + ".school_setup LIKE school_setup; CREATE TABLE " + year + ".school_years LIKE school_years;" +
                " INSERT INTO " + year + ".school_setup VALUES ('R1', 'ABC'); INSERT INTO " + year + ".school_years VALUES (45000), (45100), (46000)");
            try
            {
                var request = "{\"Start\":44000,\"End\":45500}";
                Assert.Equal("[[\"R1 ABC\",\"45000\",\"45100\",null,null]]", await StartFixture.Body(await new AdminController { Request = StartFixture.Post("usagesummary", request) }.UsageSummary()));
                StartFixture.Sql("DROP TABLE " + year + ".school_years");
                Assert.Contains("school_years", await StartFixture.Error(() => new AdminController { Request = StartFixture.Post("usagesummary", request) }.UsageSummary()));
            }
            finally
            {
                StartFixture.Sql("DROP DATABASE " + year);
            }
        }

        [Fact]
        public async Task EnrollCleanupDeletesThePeriodsEnrollNosWithNoSubject()
        {
            StartFixture.Sql("DELETE FROM EnrollNo; DELETE FROM EnrolledSubject; INSERT INTO EnrollNo VALUES (1, 9001, 31), (2, 9002, 31), (3, 9003, 32); INSERT INTO EnrolledSubject (EnrollNo, Subject) VALUES (1, 70)");
            var controller = new AdminController { Request = StartFixture.Post("enrollcleanup", "{\"Period\":31}") };
            Assert.Equal("{\"Del\":1}", await StartFixture.Body(await controller.EnrollCleanup()));
            Assert.Equal("1,3", TApp.Conn.ExecScalar("SELECT GROUP_CONCAT(EnrollNo ORDER BY EnrollNo) FROM EnrollNo"));
        }

        [Fact]
        public async Task SendManyPostsTheNumbersAndMessageAsJsonToTheProgramsPort()
        {
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://localhost:8093/");
            listener.Start();
            var received = listener.GetContextAsync();
            AppInfo.ProgramPort = "8093";
            Program.SmsSenderUrl = "http://localhost:8093/";
            try
            {
                var controller = new AdminController { Request = StartFixture.Post("sendmany", "{\"CpNos\":\"09123456789\",\"Message\":\"Hi\"}") };
                var sending = Task.Run(() => controller.SendMany());
                var context = await received;
                Assert.Equal("/v1/Sms/SendMany", context.Request.Url.AbsolutePath);
                Assert.Equal("application/json; charset=utf-8", context.Request.ContentType);
                context.Response.Close();
                Assert.IsType<System.Web.Http.Results.OkNegotiatedContentResult<object>>(await sending);
            }
            finally
            {
                Program.SmsSenderUrl = string.Empty;
                listener.Close();
            }
        }

        [Fact]
        public async Task MergeClassMovesTheSchedulesAndStudentsOfAClassToItsMotherClass()
        {
            StartFixture.Sql("DELETE FROM subj_class; DELETE FROM subj_sched; DELETE FROM EnrolledSubject; INSERT INTO subj_class (id, period, section) VALUES (1, 1, 1), (2, 1, 2);" +
                " INSERT INTO subj_sched VALUES (1, 5, 2, 1, 8, 10, 0, 1), (2, 5, 3, 2, 8, 10, 1, 2); INSERT INTO EnrolledSubject VALUES (40, 5, 2)");
            var controller = new AdminController { Request = StartFixture.Post("mergeclass", "{\"MotherId\":1,\"ClassId\":2,\"SectionId\":2,\"SectionIgnore\":0,\"PeriodId\":1}") };
            // It then stops at the class cache (TFasterKV).
            await StartFixture.Error(() => controller.MergeClass());
            Assert.Equal("1,1", StartFixture.Scalar("SELECT GROUP_CONCAT(subj_class) FROM subj_sched"));
            Assert.Equal("1 0,2 1", StartFixture.Scalar("SELECT GROUP_CONCAT(id, ' ', MergeParentId ORDER BY id) FROM subj_class"));
            Assert.Equal("1", StartFixture.Scalar("SELECT subj_class FROM EnrolledSubject"));
        }

        [Fact]
        public void ExtractCpNoKeepsTheNumberWrittenWithDashesOrTheCountryCode()
        {
            Assert.Equal("09123456789", TString.ExtractCpNo("0912-345-6789"));
            Assert.Equal("09123456789", TString.ExtractCpNo("+63(912)345_6789"));
        }

        [Fact]
        public void NumbersKeepTheirWholeDigitsAndTheirDecimals()
        {
            Assert.Equal("120", TString.TrimZero(120));
            Assert.Equal("12.5", TString.TrimZero(12.50m));
            Assert.Equal("12.0", TString.TrimZero(12m, true));
            Assert.Equal("1,234.50", TString.FormatNo(1234.5m, 2));
            Assert.Equal("Id IN (1,2)", TString.EqualIn("Id", new System.Collections.Generic.List<int> { 1, 2 }));
        }

        [Fact]
        public void TextHelpersKeepTheirInputAndRankEveryNumber()
        {
            string text = "a b\tc";
            Assert.Equal("abc", TString.RemoveWhiteSpace(text));
            Assert.Equal(' ', text[1]);
            Assert.Equal("xbz", TString.ChrTran("abcz", "ac", "x"));
            Assert.Equal("https://host/a", TString.UrlParent("https://host/a/b/"));
            Assert.Equal("https://host", TString.UrlParent("https://host"));
            Assert.Equal("12th 111th 22nd", string.Join(" ", TString.NumberRank(12), TString.NumberRank(111), TString.NumberRank(22)));
        }
    }
}
