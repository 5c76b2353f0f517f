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
    }
}
