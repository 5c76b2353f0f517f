using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class ExamControllerTests
    {
        /// <summary>
        /// Runs before every test. Schedules 1 and 2 are level 4 and schedule 3 is level 5, each
        /// with one time slot.
        /// </summary>
        public ExamControllerTests()
        {
            StartFixture.Sql("DELETE FROM ENT_EXAM_TIME; DELETE FROM ENT_EXAM_SCHED");
            StartFixture.Sql("INSERT INTO ENT_EXAM_SCHED (Id, NAME, LEVEL, COURSE, REQUIRE_TYPE, START, END) VALUES " +
                "(1, 'May batch', 4, 0, 1, 20260501, 20260510), (2, 'June batch', 4, 12, 2, 20260601, 20260605), (3, 'College', 5, 0, 1, 20260501, 20260510)");
            StartFixture.Sql("INSERT INTO ENT_EXAM_TIME (ID, SCHED, SLOTS, TIME) VALUES (1, 1, 30, '8:00 AM'), (2, 2, 20, '1:00 PM'), (3, 3, 40, '9:00 AM')");
        }

        static async Task<JArray> Rows(IHttpActionResult result) => JArray.Parse(await StartFixture.Body(result));

        [Fact]
        public async Task EntExamSchedListsALevelsSchedulesThatMeetTheDates()
        {
            var rows = await Rows(await new ExamController { Request = StartFixture.Post("entexamsched", "{\"Level\":4,\"Start\":20260505,\"End\":20260630}") }.EntExamSched());
            // Schedules 1 and 2 overlap the asked dates; schedule 3 is another level. Sched holds
            // the NAME.
            Assert.Equal(new[] { "1 May batch", "2 June batch" }, rows.Select(r => r["Id"] + " " + r["Sched"]).ToArray());
        }

        [Fact]
        public async Task EntExamTimeGivesTheSlotsOfTheLevelsOpenSchedules()
        {
            var rows = await Rows(await new ExamController { Request = StartFixture.Post("entexamtime", "{\"Level\":4,\"Course\":7,\"Date\":20260503}") }.EntExamTime());
            // Only schedule 1 is open on the date, and its Course 0 still fits course 7.
            Assert.Equal(new[] { "1 30 1 8:00 AM" }, rows.Select(r => r["Id"] + " " + r["Slots"] + " " + r["RequireType"] + " " + r["Time"]).ToArray());
        }
    }
}
