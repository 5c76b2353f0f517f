using System;
using System.Threading.Tasks;
using ValtaRia.Controllers;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class AdmissionControllerTests
    {
        [Fact]
        public async Task IdNoFormatCurrGivesTheFormatsAndCurriculaOpenToday()
        {
            var today = TConvert.ToInt(DateTime.Now);
            // The level 3 format and the period 30 curriculum row closed yesterday, so they must
            // be left out.
            StartFixture.Sql("DELETE FROM ID_NO_PREFIX; DELETE FROM ADM_PERIOD_CURR;" +
                $" INSERT INTO ID_NO_PREFIX VALUES (1, 2, '25-####', 31, {today - 1}, {today + 1}), (1, 3, '24-####', 30, {today - 9}, {today - 1});" +
                $" INSERT INTO ADM_PERIOD_CURR VALUES (31, 8, {today}, {today}), (31, 7, {today}, {today}), (30, 6, {today - 9}, {today - 1})");
            var controller = new AdmissionController { Request = StartFixture.Post("idnoformatcurr", "{}") };
            // PCD keeps one curriculum per period: 7, of the two open for period 31.
            Assert.Equal("{\"LCFPA\":[{\"Campus\":1,\"Level\":2,\"Format\":\"25-####\",\"Period\":31}],\"PCD\":{\"31\":7}}", await StartFixture.Body(await controller.IdNoFormatCurr2()));
        }
    }
}
