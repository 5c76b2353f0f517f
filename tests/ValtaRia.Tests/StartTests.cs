using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace ValtaRia.Tests
{
    [Collection("start")]
    public class StartTests
    {
        readonly StartFixture start;
        public StartTests(StartFixture start) { this.start = start; }

        [Fact]
        public async Task StartStopsAtTheLicenceCheck()
        {
            // Started as scripts/start.sh starts it: the IIS stand-in serving src/ValtaRia runs
            // Application_Start on the first request.
            var webRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "src", "ValtaRia"));
            var info = new ProcessStartInfo("mono", "bin/Host.exe 18080 .") { WorkingDirectory = webRoot, UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var host = Process.Start(info))
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                try
                {
                    host.StandardOutput.ReadLine();
                    var response = await client.GetAsync("http://127.0.0.1:18080/date");
                    Assert.Contains("No licence key is installed.", await response.Content.ReadAsStringAsync());
                }
                finally
                {
                    host.Kill();
                }
            }
        }

        [Fact]
        public void BehindTheLicenceCheckTheStartStopsAtTheCacheStoresHiddenString()
        {
            Assert.Contains("hidden string 131560", start.Stopped.ToString());
        }
    }
}
