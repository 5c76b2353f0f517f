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

        static async Task<JObject> SaveTestAns(byte qType)
        {
            StartFixture.Sql("DELETE FROM lmstestansresult; DELETE FROM lmstestansresultdetail");
            var data = Base64Encoder.Default.ToBase(TSecurity.EncryptXar("{\"Class\":1,\"Test\":2,\"Total\":10,\"Sub\":9001,\"TestAns\":40,\"TestItem\":5,\"QType\":" + qType + ",\"Score\":3}", 64));
            var controller = new LmsController { Request = new System.Net.Http.HttpRequestMessage { Content = new System.Net.Http.StringContent("{\"Data\":\"" + data + "\",\"AnsDoc\":\"doc5\"}") } };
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
    }
}
