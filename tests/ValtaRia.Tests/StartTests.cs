using System.Reflection;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class StartTests
    {
        readonly StartFixture start;
        public StartTests(StartFixture start) { this.start = start; }

        [Fact]
        public void StartStopsAtTheLicenceCheck()
        {
            var applicationStart = typeof(WebApiApplication).GetMethod("Application_Start", BindingFlags.Instance | BindingFlags.NonPublic);
            var error = Assert.Throws<TargetInvocationException>(() => applicationStart.Invoke(new WebApiApplication(), null));
            Assert.Equal("No licence key is installed.", error.InnerException.Message);
        }

        [Fact]
        public void BehindTheLicenceCheckTheStartStopsAtTheCacheStoresHiddenString()
        {
            Assert.Contains("hidden string 131560", start.Stopped.ToString());
        }
    }
}
