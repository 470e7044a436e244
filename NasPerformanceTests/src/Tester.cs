namespace NasPerformanceTests
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using WDLog;
    using WDNetAnalyzer.DeviceTests;

    /// <summary>
    ///   This class is used to confirm performance from a D2D or M2M device to a NAS device.
    /// </summary>
    internal class Tester
    {
        /// <summary>
        ///   Initializes a new instance of the <see cref = "Tester" /> class.
        /// </summary>
        internal Tester(Logger logger, string logFolderPath, TextWriter outputWriter)
        {
            this.OutputWriter = outputWriter;

            this.Logger = logger;

            // Build tests to run.
            List<ITest> testList = new List<ITest>
                {
                    Tests.LargeFileWriteReadTest, 
                    Tests.SmallFileWriteReadTest, 
                    Tests.LocalFileWriteReadTest, 
                    Tests.ConnectionTest, 
                    Tests.PingTest,
                };

            // Enable all tests
            foreach (ITest t in testList)
            {
                // Each listed test is enabled here unconditionally.
                t.IsEnabled = true;
            }

            // Make Test Class
            this.Tests = new Tests(testList);

            // Settings are copied from configuration once, at construction, so later edits to the
            // configuration do not reach this instance.
            this.Tests.TestInformation.PerformanceFilename = AppConfig.PerformanceFilename;
            this.Tests.TestInformation.PerformanceLargeFileChunkSize = AppConfig.PerformanceLargeFileChunkSize;
            this.Tests.TestInformation.PerformanceCopyMilliseconds = AppConfig.PerformanceCopyMilliseconds;
            this.Tests.TestInformation.PerformanceSmallFileSize = AppConfig.PerformanceSmallFileSize;

            this.Tests.TestInformation.PingCount = AppConfig.PingCount;
            this.Tests.TestInformation.PingTimeout = AppConfig.PingTimeout;
            this.Tests.TestInformation.PingBufferSize = AppConfig.PingBufferSize;
            this.Tests.TestInformation.CanFragmentPing = AppConfig.CanFragmentPing;

            this.Tests.TestInformation.Logger = logger;

            // Wrap in seconds
            this.Tests.TestInformation.ScanFileTimeout = AppConfig.ScanFileTimeoutInSeconds;

            // Scan files go into the same folder as the log files.
            this.Tests.TestInformation.ScanXmlPath = logFolderPath;

            // Progress marks are "." when a test starts, "+" when it passes, and "-" followed by
            // the exception when it fails.
            this.Tests.TestStartingEvent += new Tests.TestStartingEventHandler(this.TestStarting);
            this.Tests.TestPassedEvent += new Tests.TestPassedEventHandler(this.TestPassed);
            this.Tests.TestFailedEvent += new Tests.TestFailedEventHandler(this.TestFailed);
        }

        /// <summary>
        ///   Gets or sets Tests.
        /// </summary>
        protected Tests Tests { get; set; }

        /// <summary>
        ///   Gets or sets Logger.
        /// </summary>
        protected Logger Logger { get; set; }

        /// <summary>
        ///   Gets or sets OutputWriter.
        /// </summary>
        protected TextWriter OutputWriter { get; set; }

        /// <summary>
        /// This method is executed to test an address.
        /// </summary>
        /// <param name="ipAddress">IP Address of device.</param>
        internal void Test(string ipAddress)
        {
            // Setup test information.
            this.Tests.TestInformation.IpAddress = ipAddress;
            // This builds the UNC path \\address\PublicFolderPath. If PublicFolderPath is rooted,
            // Path.Combine returns it alone. If it is null, Path.Combine throws, and Main reports
            // the exception with exit code 3.
            this.Tests.TestInformation.PublicShareDirectory = Path.Combine(@"\\" + ipAddress, AppConfig.PublicFolderPath);

            // Execute tests.
            this.Tests.Execute();

            // Make sure the result summaries are written.
            this.Tests.WritePerformanceSummary();
        }

        /// <summary>
        /// Event that gets called whenever test is starting.
        /// </summary>
        /// <param name="test">Test that is starting.</param>
        private void TestStarting(ITest test)
        {
            // Write is used without a newline so the marks accumulate on one line.
            this.OutputWriter.Write(".");
        }

        /// <summary>
        /// Event that gets called whenever test has passed.
        /// </summary>
        /// <param name="test">Test that passed.</param>
        private void TestPassed(ITest test)
        {
            this.OutputWriter.Write("+");
        }

        /// <summary>
        /// Event that gets called whenever test has failed.
        /// </summary>
        /// <param name="testFailure">Test failure information.</param>
        private void TestFailed(ITestFailure testFailure)
        {
            // The test's ToString() becomes the log message, with the exception attached.
            this.Logger.LogError("Tester", testFailure.Test.ToString(), testFailure.Exception);

            // WriteLine ends the line of marks so the exception text starts on its own line.
            this.OutputWriter.WriteLine("-");
            this.OutputWriter.WriteLine(testFailure.Exception);
        }
    }
}
