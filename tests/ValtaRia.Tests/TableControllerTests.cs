using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class TableControllerTests
    {
        public TableControllerTests()
        {
            StartFixture.Sql("CREATE TABLE IF NOT EXISTS tt_item (foreId INT UNSIGNED PRIMARY KEY, foreCode VARCHAR(20), foreName VARCHAR(60));" +
                "CREATE TABLE IF NOT EXISTS tt_use (tt_item INT UNSIGNED);" +
                "CREATE TABLE IF NOT EXISTS tt_tran (recrId INT UNSIGNED, recrSaved TINYINT, TranNo INT UNSIGNED);" +
                "CREATE TABLE IF NOT EXISTS tt_tran_det (tt_tran INT UNSIGNED, Item INT);" +
                "CREATE TABLE IF NOT EXISTS tt_tran_id (id INT UNSIGNED AUTO_INCREMENT PRIMARY KEY, account_no SMALLINT UNSIGNED, tran_no INT UNSIGNED)");
            StartFixture.Sql("DELETE FROM tt_item; DELETE FROM tt_use; DELETE FROM tt_tran; DELETE FROM tt_tran_det; DELETE FROM tt_tran_id; DELETE FROM _tranlog; DELETE FROM DocTran");
            StartFixture.Sql("INSERT INTO tt_item VALUES (1, 'temp1', 'Ana Cruz'), (2, 'C2', 'Ana Cruz'), (3, 'C3', 'Ben Reyes')");
        }

        static TableController Table(string route, string json) => new TableController { Request = StartFixture.Post(route, json) };

        // The client's SQL, encoded as TSecurity.DecryptXpr decodes it (its key is 0x5B).
        static string Xpr(string sql) => Convert.ToBase64String(TSecurity.EncryptXar(sql, 0x5B));

        static async Task<string> Rows(IHttpActionResult result) =>
            string.Join("|", JArray.Parse(await StartFixture.Body(result)).Select(r => string.Join(" ", r)));


        const string ById = "\"Pars\":[{\"Name\":\"@id\",\"Type\":4,\"Value\":\"2\"}]";

        [Fact]
        public async Task IdFieldArrListsTheFieldsOfTheRowsThatMeetTheCondition()
        {
            Assert.Equal("2 Ana Cruz|3 Ben Reyes", await Rows(await Table("idfieldarr", "{\"TableName\":\"tt_item\",\"Field\":\"foreId,foreName\",\"Cond\":\"foreId>=@id\"," + ById + "}").IdFieldArr()));
        }

        [Fact]
        public async Task SearchLikeFindsTheNamesThatHoldTheText()
        {
            Assert.Equal("3 Ben Reyes", await Rows(await Table("searchlike", "{\"TableName\":\"tt_item\",\"Field\":\"foreName\",\"Value\":\"rey\",\"Sql\":\"\",\"OtherFields\":\"foreId,foreName\",\"IsName\":1,\"Cond\":\"\"}").SearchLike()));
        }

        [Fact]
        public async Task QueryAndQueryProgressRunTheClientsSql()
        {
            var json = "{\"Sql\":\"" + Xpr("SELECT foreCode FROM tt_item WHERE foreId<=@id ORDER BY foreId") + "\",\"ProgressId\":7," + ById + "}";
            Assert.Equal("temp1|C2", await Rows(await Table("query", json).Query()));
            Assert.Equal("temp1|C2", await Rows(await Table("queryprogress", json).QueryProgress()));
        }

        [Fact]
        public async Task QueryScalarAndScGiveTheClientsSqlsValue()
        {
            Assert.Equal("3", await StartFixture.Body(await Table("queryscalar", "{\"Sql\":\"" + Xpr("SELECT COUNT(*) FROM tt_item") + "\",\"Pars\":[]}").QueryScalar()));
            Assert.Equal("\"C2\"", await StartFixture.Body(await Table("SC", "{\"Sql\":\"" + Xpr("SELECT foreCode FROM tt_item WHERE foreId=@id") + "\"," + ById + "}").V()));
        }

        [Fact]
        public async Task MergeToIdMovesATempRecordsLinksAndLogsIt()
        {
            StartFixture.Sql("INSERT INTO tt_use VALUES (1), (3)");
            var json = "{\"TableName\":\"tt_item\",\"MergeUnique\":0,\"OldId\":1,\"NewId\":2,\"Tables\":\"tt_use\",\"UserId\":9,\"UserType\":1,\"ActForm\":5,\"ActInfo\":\"\"}";
            Assert.Equal("\"\"", await StartFixture.Body(await Table("mergetoid", json).MergeToId()));
            Assert.Equal("2 3", StartFixture.Scalar("SELECT GROUP_CONCAT(tt_item ORDER BY tt_item SEPARATOR ' ') FROM tt_use"));
            Assert.Equal("9 5 2 id:2", StartFixture.Scalar("SELECT CONCAT_WS(' ', recoTranType, recoFormType, recoFormAct, recoInformation) FROM _tranlog"));
        }

        [Fact]
        public async Task MergeToIdRefusesARecordThatIsNotTemp()
        {
            StartFixture.Sql("INSERT INTO tt_use VALUES (2)");
            var json = "{\"TableName\":\"tt_item\",\"MergeUnique\":0,\"OldId\":2,\"NewId\":1,\"Tables\":\"tt_use\",\"UserId\":9,\"UserType\":1,\"ActForm\":0,\"ActInfo\":\"\"}";
            Assert.Equal("\"The document has already been linked and cannot be linked.\"", await StartFixture.Body(await Table("mergetoid", json).MergeToId()));
            Assert.Equal("2", StartFixture.Scalar("SELECT GROUP_CONCAT(tt_item) FROM tt_use"));
        }

        [Fact]
        public async Task TranDeleteItemsDeletesTheItemsUnsavesTheTranAndLogsIt()
        {
            StartFixture.Sql("INSERT INTO tt_tran VALUES (4, 1, 11); INSERT INTO tt_tran_det VALUES (4, 1), (4, 2), (5, 3)");
            var json = "{\"TranTable\":\"tt_tran\",\"TranDet\":\"tt_tran_det\",\"Id\":4,\"TranNo\":11,\"DocType\":3,\"UserId\":9,\"UserType\":1,\"ActForm\":6}";
            Assert.Equal("null", await StartFixture.Body(await Table("trandeleteitems", json).TranDeleteItems()));
            Assert.Equal("5", StartFixture.Scalar("SELECT GROUP_CONCAT(tt_tran) FROM tt_tran_det"));
            Assert.Equal("0", StartFixture.Scalar("SELECT recrSaved FROM tt_tran"));
            Assert.Equal("6 3 Deleted4/DocNo:11/3", StartFixture.Scalar("SELECT CONCAT_WS(' ', recoFormType, recoFormAct, recoInformation) FROM _tranlog"));
        }

        [Fact]
        public async Task NewTranNoReservesAUsersFirstNumber()
        {
            Assert.Equal("1", await StartFixture.Body(await Table("newtranno", "{\"TranTable\":\"tt_tran\",\"DocType\":14,\"StationField\":\"\",\"StationId\":0,\"User\":9}").NewTranNo()));
            Assert.Equal("14 9 1", StartFixture.Scalar("SELECT CONCAT_WS(' ', DocType, User, DocNo) FROM DocTran"));
        }

        [Fact]
        public async Task NewTranIdWritesTheUsersTranNoOnceAndRefusesItAgain()
        {
            const string json = "{\"TranTable\":\"tt_tran_id\",\"DocType\":3,\"TranNo\":12345678,\"StationField\":\"\",\"StationId\":0,\"User\":9}";
            var id = await StartFixture.Body(await Table("newtranid", json).NewTranId());
            Assert.Equal(id + " 9 12345678", StartFixture.Scalar("SELECT CONCAT_WS(' ', id, account_no, tran_no) FROM tt_tran_id"));
            Assert.Equal("<bad_ok>Tran No is duplicated 1234 5678", await StartFixture.Error(() => Table("newtranid", json).NewTranId()));
            Assert.Equal("1", StartFixture.Scalar("SELECT COUNT(*) FROM tt_tran_id"));
        }

        [Fact]
        public async Task GetSignatoriesListsAFormsSignatories()
        {
            StartFixture.Sql("DELETE FROM `.miscs.user-signatories`; INSERT INTO `.miscs.user-signatories` (user, act_type, act_form, level, no, name, position, heading, width) VALUES " +
                "(9, 1, 3, 0, 1, 'Ben', 'Registrar', 'Approved by', 100), (9, 1, 3, 0, 0, 'Ana', 'Dean', 'Noted by', 120), (9, 1, 4, 0, 0, 'Cy', 'Cashier', 'Received by', 90)");
            var rows = JArray.Parse(await StartFixture.Body(await Table("getsignatories", "{\"UserId\":9,\"UserType\":1,\"ActForm\":3,\"Level\":0}").GetSignatories()));
            Assert.Equal(new[] { "0 Ana Dean Noted by 120", "1 Ben Registrar Approved by 100" }, rows.Select(r => string.Join(" ", r["No"], r["Name"], r["Position"], r["Heading"], r["Width"])).ToArray());
        }

        [Fact]
        public async Task SaveSignatoriesReplacesOneFormsSignatories()
        {
            StartFixture.Sql("DELETE FROM `.miscs.user-signatories`; INSERT INTO `.miscs.user-signatories` (user, act_type, act_form, level, no, name) VALUES (9, 1, 3, 0, 0, 'Ana'), (9, 1, 4, 0, 0, 'Cy')");
            Assert.Equal("null", await StartFixture.Body(await Table("savesignatories", "{\"UserId\":9,\"UserType\":1,\"ActForm\":3,\"Level\":0,\"Data\":[[\"Ben\",\"Registrar\",\"Approved by\",\"100\"]]}").SaveSignatories()));
            Assert.Equal("3 0 Ben Registrar Approved by 100,4 0 Cy   0", StartFixture.Scalar("SELECT GROUP_CONCAT(CONCAT_WS(' ', act_form, no, name, position, heading, width) ORDER BY act_form) FROM `.miscs.user-signatories`"));
        }

        [Fact]
        public async Task NewCodeCountsOnFromTheLastCodeOfItsOwnPrefix()
        {
            StartFixture.Sql("DELETE FROM lmstestitem; INSERT INTO lmstestitem (SubId, Code) VALUES (1, 'A0001'), (1, 'A0002'), (1, 'B0009'), (2, 'A0007')");
            async Task<string> NewCode(string prefix) => Assert.IsType<System.Web.Http.Results.OkNegotiatedContentResult<string>>(
                await Table("newcode", "{\"TableName\":\"lmstestitem\",\"Prefix\":\"" + prefix + "\",\"Digits\":4,\"Cond\":\"SubId=1\"}").NewCode()).Content;
            Assert.Equal("\"A0003\"", await NewCode("A"));
            Assert.Equal("\"C0001\"", await NewCode("C"));
        }

        [Fact]
        public async Task DbCheckRepairFindsNoFailingTable()
        {
            Assert.Equal("\"\"", await StartFixture.Body(await Table("dbcheckrepair", TApp.Database).DbCheckRepair()));
            // A database with no InnoDB table has nothing to check.
            Assert.Equal("", TSql.CheckRepairTables(TApp.Conn, "information_schema"));
        }

        [Fact]
        public async Task SetLetterVersionTakesTheDaybookManagersNumberAndCountsItOn()
        {
            StartFixture.Sql("DELETE FROM DAYBOOK_MANAGER; INSERT INTO DAYBOOK_MANAGER (Id, Remark) VALUES (1, '41')");
            await StartFixture.Body(await Table("setletterversion", "").SetLetterVersion());
            Assert.Equal("41 41", StartFixture.Scalar("SELECT CONCAT_WS(' ', Remark, LetterVersion) FROM SETUP WHERE Id=1"));
            Assert.Equal("42", StartFixture.Scalar("SELECT Remark FROM DAYBOOK_MANAGER"));
        }
    }
}
