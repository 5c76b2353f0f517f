using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class AdminControllerTests
    {
        [Fact]
        public async Task AccountsInOutWithNoStudentOrGateReadsTheWholeLog()
        {
            StartFixture.Sql("DELETE FROM login");
            var controller = new AdminController { Request = StartFixture.Post("accountsinout", "{\"Sub\":0,\"Gate\":0,\"Start\":20261201,\"End\":20261231}") };
            var response = await (await controller.AccountsInOut()).ExecuteAsync(CancellationToken.None);
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, body);
            Assert.Empty((JArray)JObject.Parse(body)["R"]);
        }
    }
}
