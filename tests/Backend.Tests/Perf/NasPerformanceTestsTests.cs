using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests.Perf
{
    public class NasPerformanceTestsTests
    {
        private const string Address = "10.99.0.14";

        /// <summary>
        /// Runs the built apphost with PublicFolderPath in its copied config set to publicFolder and
        /// LocalApplicationData in a fresh folder; returns exit code, output, error and that folder.
        /// </summary>
        private static (int Exit, string Out, string Err, string Logs) Run(string publicFolder, string args)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "NasPerformanceTests.dll.config");
            string original = File.ReadAllText(config);
            XDocument doc = XDocument.Parse(original);
            doc.Descendants("add").Single(e => (string)e.Attribute("key") == "PublicFolderPath").SetAttributeValue("value", publicFolder);
            doc.Save(config);
            string data = Path.Combine(Path.GetTempPath(), "perf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NasPerformanceTests"), args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = data,
                };
                info.Environment["XDG_DATA_HOME"] = data;
                using (Process process = Process.Start(info))
                {
                    var err = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(120000));
                    return (process.ExitCode, output, err.Result, Path.Combine(data, "ObsaVio", "NasSetup"));
                }
            }
            finally
            {
                File.WriteAllText(config, original);
            }
        }

        private static XElement[] Summary(string logs)
        {
            return XDocument.Load(Directory.GetFiles(logs, "PerformanceSummary_*.xml").Single()).Root.Elements("Test").ToArray();
        }

        [Fact]
        public void RunsAllTestsAgainstTheNas()
        {
            using (NasStandIn nas = new NasStandIn(Address))
            {
                string share = Path.Combine(nas.Storage, "Public");
                var run = Run(share, Address);

                Assert.True(run.Exit == 0, run.Out + run.Err);
                Assert.StartsWith(".+.+.+.+.+", run.Out);
                Assert.Matches(@"Elapsed time: \d\d:\d\d:\d\d", run.Out);
                Assert.Single(Directory.GetFiles(run.Logs, "Tests_*.log"));
                XElement[] tests = Summary(run.Logs);
                Assert.Equal(new[] { "LargeFileWriteReadTest", "SmallFileWriteReadTest", "LocalFileWriteReadTest", "ConnectionTest", "PingTest" }, tests.Select(t => (string)t.Attribute("Name")));
                Assert.All(tests, t => Assert.Equal("Passed", (string)t.Attribute("Result")));
                Assert.True((long)tests[0].Attribute("Bytes") > 0);
                Assert.Equal(1024, (long)tests[1].Attribute("Bytes"));
                Assert.Empty(Directory.GetFileSystemEntries(share));
            }
        }

        [Fact]
        public void FailedTestIsShownAndTheRunGoesOnAndNoAddressGivesUsage()
        {
            string share;
            using (NasStandIn nas = new NasStandIn(Address))
            {
                share = Path.Combine(nas.Storage, "Public");
            }

            var run = Run(share, Address);
            Assert.Equal(0, run.Exit);
            Assert.Matches(@"^\.\+\.\+\.\+\.-\r?\nSystem\.Net\.Sockets\.SocketException[^\n]*refused[\s\S]*\n\.\+\r?\n", run.Out);
            Assert.Contains("[Tester] ERROR ConnectionTest", File.ReadAllText(Directory.GetFiles(run.Logs, "Tests_*.log").Single()));
            Assert.Equal("Failed", (string)Summary(run.Logs)[3].Attribute("Result"));

            run = Run(share, "");
            Assert.Equal(2, run.Exit);
            Assert.Contains("Usage: NasPerformanceTests", run.Err);
        }
    }
}
