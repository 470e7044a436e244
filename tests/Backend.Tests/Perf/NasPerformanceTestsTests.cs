/*
 * Launches the built NasPerformanceTests apphost as a child process against a NasStandIn at a
 * fixed address, then checks its console output, exit code, and the log and summary files it
 * writes. Run rewrites the PublicFolderPath key in the copied config before each launch and
 * restores the original text in finally, so a failing run does not leave the next one with a
 * changed config. Each launch gets a fresh data folder through XDG_DATA_HOME, so every run's logs
 * land in their own folder and Single() checks can count them.
 */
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
        /// <summary>
        /// The NasStandIn serves this address, and the apphost gets it as its argument.
        /// </summary>
        private const string Address = "10.99.0.14";

        /// <summary>
        /// Starts the built apphost with LocalApplicationData in a folder that does not exist yet.
        /// </summary>
        private static Process Start(string args, string data)
        {
            // Output and error are redirected so Run can capture both. Shell execution is off
            // because redirection requires it.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "NasPerformanceTests"), args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            };
            // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, which steers the
            // apphost's log folder into data.
            info.Environment["XDG_DATA_HOME"] = data;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs the apphost with PublicFolderPath in its copied config set to publicFolder (null
        /// removes the key); returns exit code, output, error and the log folder.
        /// </summary>
        private static (int Exit, string Out, string Err, string Logs) Run(string publicFolder, string args)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "NasPerformanceTests.dll.config");
            string original = File.ReadAllText(config);
            XDocument doc = XDocument.Parse(original);
            // Single throws if the key is missing or repeated, so a broken copied config fails the
            // test before any launch.
            XElement key = doc.Descendants("add").Single(e => (string)e.Attribute("key") == "PublicFolderPath");
            if (publicFolder == null)
            {
                key.Remove();
            }
            else
            {
                key.SetAttributeValue("value", publicFolder);
            }
            doc.Save(config);
            string data = Path.Combine(Path.GetTempPath(), "perf-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (Process process = Start(args, data))
                {
                    // Standard error is drained asynchronously while standard output is read, so a
                    // child filling either pipe cannot stall the other read.
                    var err = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    // A two-minute cap makes a hung apphost fail the test instead of blocking it.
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
            // Each run must write exactly one summary file. Its Test elements come back in
            // document order, which the index checks rely on.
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
                // Each test prints "." when it starts and "+" on a pass, so five pairs mean five
                // passed tests.
                Assert.StartsWith(".+.+.+.+.+", run.Out);
                Assert.Matches(@"Elapsed time: \d\d:\d\d:\d\d", run.Out);
                Assert.Single(Directory.GetFiles(run.Logs, "Tests_*.log"));
                XElement[] tests = Summary(run.Logs);
                // Tests run and are summarised in this fixed order, so tests[0] is the large file
                // test and tests[3] is ConnectionTest.
                Assert.Equal(new[] { "LargeFileWriteReadTest", "SmallFileWriteReadTest", "LocalFileWriteReadTest", "ConnectionTest", "PingTest" }, tests.Select(t => (string)t.Attribute("Name")));
                Assert.All(tests, t => Assert.Equal("Passed", (string)t.Attribute("Result")));
                Assert.True((long)tests[0].Attribute("Bytes") > 0);
                // The small file test moves exactly 1024 bytes.
                Assert.Equal(1024, (long)tests[1].Attribute("Bytes"));
                // The share is empty afterward, so the file tests remove what they write.
                Assert.Empty(Directory.GetFileSystemEntries(share));
            }
        }

        [Fact]
        public void FailedTestIsShownAndTheRunGoesOnAndExitCodes()
        {
            string share;
            using (NasStandIn nas = new NasStandIn(Address))
            {
                share = Path.Combine(nas.Storage, "Public");
            }

            var run = Run(share, Address);
            Assert.Equal(0, run.Exit);
            // A failed test prints "-" and then the exception, and the run continues: PingTest
            // still prints ".+" and the exit code stays 0.
            Assert.Matches(@"^\.\+\.\+\.\+\.-\r?\nSystem\.Net\.Sockets\.SocketException[^\n]*refused[\s\S]*\n\.\+\r?\n", run.Out);
            Assert.Contains("[Tester] ERROR ConnectionTest", File.ReadAllText(Directory.GetFiles(run.Logs, "Tests_*.log").Single()));
            Assert.Equal("Failed", (string)Summary(run.Logs)[3].Attribute("Result"));

            // An empty argument prints usage on standard error and exits with 2.
            run = Run(share, "");
            Assert.Equal(2, run.Exit);
            Assert.Contains("Usage: NasPerformanceTests", run.Err);

            run = Run(null, Address);
            Assert.Equal(3, run.Exit);
            Assert.DoesNotContain("Elapsed time", run.Out);

            // A first copy held stopped at its start: the second one finds it.
            using (Process first = Start(Address, Path.Combine(Path.GetTempPath(), "perf-" + Guid.NewGuid().ToString("N"))))
            {
                // SIGSTOP freezes the first copy while it still holds its single-instance claim.
                // Kill ends it after the second run so it does not linger.
                Process.Start("kill", "-STOP " + first.Id).WaitForExit();
                run = Run(share, Address);
                first.Kill();
                Assert.Equal(1, run.Exit);
                Assert.Contains("already another instance", run.Err);
            }
        }
    }
}
