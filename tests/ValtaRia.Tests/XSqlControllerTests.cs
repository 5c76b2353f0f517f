using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http.Results;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class XSqlControllerTests
    {
        [Fact]
        public async Task XQueryAnswersTheColumnsAndRowsOfTheClientsQuery()
        {
            var sql = Convert.ToBase64String(TSecurity.EncryptXar("select 7 as n, cast(-2 as signed) as s, cast('2026-12-01 08:30:00' as datetime) as d, 'ab' as t", 0x5B));
            // The body is the plain JSON that XQuery reads.
            var controller = new XSqlController { Request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/xquery") { Content = new StringContent("{\"Sql\":\"" + sql + "\",\"Pars\":\"\",\"Values\":\"\"}") } };
            var data = Assert.IsType<OkNegotiatedContentResult<XSqlController.TableData>>(await controller.XQuery()).Content;
            Assert.Equal("n~C~5~s~C~5~d~C~20~t~C~2", data.Fields);
            Assert.Equal("7|-2|" + new DateTime(2026, 12, 1, 8, 30, 0) + "|ab", string.Join("|", data.Rows[0]));
        }

        static async Task<string> XCommand(string command) =>
            Assert.IsType<OkNegotiatedContentResult<string>>(await new XSqlController { Request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1/xcommand") { Content = new StringContent(Base64Encoder.ToBase64(command)) } }.XCommand()).Content;

        [Fact]
        public async Task XCommandAGivesThePersonTheNextTorNoOfItsHundred()
        {
            StartFixture.Sql("DELETE FROM People; DELETE FROM PeopleTorNo; INSERT INTO People (PersonID, TorNo) VALUES (100, 3), (150, 7), (250, 9)");
            Assert.StartsWith("8,", await XCommand("A,100,-1"));
            Assert.StartsWith("1,", await XCommand("A,300,-1"));
            Assert.Equal("100 8,300 1", StartFixture.Scalar("SELECT GROUP_CONCAT(PersonID, ' ', TorNo ORDER BY PersonID) FROM PeopleTorNo"));
        }

        [Fact]
        public async Task XCommandRGivesTheNumberAfterTheLastReceiptAndRecordsItForTheUser()
        {
            StartFixture.Sql("DELETE FROM Receipts; DELETE FROM runno; INSERT INTO Receipts (DocType, `No`, `Time`) VALUES (1, 5, 100), (2, 9, 100); INSERT INTO runno (DocType, UserId) VALUES (1, 4)");
            Assert.Equal("6", await XCommand("R,1,0,4"));
            Assert.Equal("6", StartFixture.Scalar("SELECT `No` FROM runno"));
            // A document type with no receipt yet starts at 1.
            Assert.Equal("1", await XCommand("R,3,0,4"));
        }
    }
}
