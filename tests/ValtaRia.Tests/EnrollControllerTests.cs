using System.Threading.Tasks;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class EnrollControllerTests
    {
        [Fact]
        public async Task EnlistMakesTheHeaderAndAddsEachSubjectOnce()
        {
            StartFixture.Sql("DELETE FROM enlistment_subject; DELETE FROM enlistment_detail");
            // Enlist 0 asks for a new header, and subject 11 is sent twice.
            var controller = new EnrollController { Request = StartFixture.Post("enlist", "{\"Enlist\":0,\"Sub\":501,\"Period\":20261,\"Subjects\":[11,12,11],\"Year\":2}") };
            await StartFixture.Body(await controller.Enlist());
            // Student, Term and Year take the request's Sub, Period and Year.
            Assert.Equal("501 20261 2", StartFixture.Scalar("SELECT CONCAT_WS(' ', Student, Term, Year) FROM enlistment_detail"));
            // The repeated subject is stored once.
            Assert.Equal("11 12", StartFixture.Scalar(
                "SELECT GROUP_CONCAT(s.Subject ORDER BY s.Subject SEPARATOR ' ') FROM enlistment_subject s JOIN enlistment_detail d ON d.Id=s.Enlistment"));
        }

        [Fact]
        public async Task CopySchedLeavesTheSourcePeriodsClassesAndLocksTheTarget()
        {
            StartFixture.Sql("DELETE FROM tblClassSched; DELETE FROM tblClassOffering; DELETE FROM tblClass; DELETE FROM tblClassSchedLock; " +
                "INSERT INTO tblClass (Class, Period, Term, Subject, Section) VALUES (1, 20261, 1, 11, 'A'); INSERT INTO tblClassSched VALUES (1); INSERT INTO tblClassOffering VALUES (1, 0)");
            var controller = new EnrollController { Request = StartFixture.Post("copysched", "{\"PeriodFrom\":20261,\"PeriodTo\":20262,\"UserId\":6}") };
            await StartFixture.Body(await controller.CopySched());
            // Each count stays at one, so no class rows are added. Only the target period gets a
            // lock.
            Assert.Equal("1 1 1 20262", StartFixture.Scalar("SELECT CONCAT_WS(' ', (SELECT COUNT(*) FROM tblClass), (SELECT COUNT(*) FROM tblClassSched), " +
                "(SELECT COUNT(*) FROM tblClassOffering), (SELECT GROUP_CONCAT(Period) FROM tblClassSchedLock))"));
        }
    }
}
