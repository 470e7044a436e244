namespace WDNetAnalyzer.DeviceTests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    ///   Runs a list of tests against a device and summarises their results.
    /// </summary>
    public class Tests
    {
        private readonly List<ITest> _Tests;

        /// <summary>
        ///   Initializes a new instance of the <see cref = "Tests" /> class.
        /// </summary>
        /// <param name="tests">Tests to run, in order.</param>
        public Tests(List<ITest> tests)
        {
            this._Tests = tests;
            this.TestInformation = new TestInformation();
        }

        /// <summary>
        ///   Handles a test that is starting.
        /// </summary>
        public delegate void TestStartingEventHandler(ITest test);

        /// <summary>
        ///   Handles a test that has passed.
        /// </summary>
        public delegate void TestPassedEventHandler(ITest test);

        /// <summary>
        ///   Handles a test that has failed.
        /// </summary>
        public delegate void TestFailedEventHandler(ITestFailure testFailure);

        /// <summary>
        ///   Raised before each enabled test runs.
        /// </summary>
        public event TestStartingEventHandler TestStartingEvent;

        /// <summary>
        ///   Raised when a test has passed.
        /// </summary>
        public event TestPassedEventHandler TestPassedEvent;

        /// <summary>
        ///   Raised when a test has failed.
        /// </summary>
        public event TestFailedEventHandler TestFailedEvent;

        /// <summary>
        ///   Gets a new large file write and read test on the Public share.
        /// </summary>
        public static ITest LargeFileWriteReadTest
        {
            get { return new FileWriteReadTest("LargeFileWriteReadTest", false, false); }
        }

        /// <summary>
        ///   Gets a new small file write and read test on the Public share.
        /// </summary>
        public static ITest SmallFileWriteReadTest
        {
            get { return new FileWriteReadTest("SmallFileWriteReadTest", true, false); }
        }

        /// <summary>
        ///   Gets a new large file write and read test in the local temporary folder.
        /// </summary>
        public static ITest LocalFileWriteReadTest
        {
            get { return new FileWriteReadTest("LocalFileWriteReadTest", false, true); }
        }

        /// <summary>
        ///   Gets a new connection test to the device's REST port.
        /// </summary>
        public static ITest ConnectionTest
        {
            get { return new ConnectionTest(); }
        }

        /// <summary>
        ///   Gets a new ping test.
        /// </summary>
        public static ITest PingTest
        {
            get { return new PingTest(); }
        }

        /// <summary>
        ///   Gets the device and settings the tests run with.
        /// </summary>
        public TestInformation TestInformation { get; private set; }

        /// <summary>
        ///   Runs each enabled test in order; a failing test does not stop the run.
        /// </summary>
        public void Execute()
        {
            foreach (Test test in this._Tests.OfType<Test>().Where(t => t.IsEnabled))
            {
                test.Results.Clear();
                this.TestStartingEvent?.Invoke(test);
                try
                {
                    test.Run(this.TestInformation);
                    test.Passed = true;
                }
                catch (Exception ex)
                {
                    test.Passed = false;
                    test.Exception = ex;
                    this.TestFailedEvent?.Invoke(new TestFailure(test, ex));
                    continue;
                }

                this.TestPassedEvent?.Invoke(test);
            }
        }

        /// <summary>
        ///   Writes the results of the run to a summary file in ScanXmlPath and to the Logger.
        /// </summary>
        public void WritePerformanceSummary()
        {
            XElement summary = new XElement("PerformanceSummary", new XAttribute("IpAddress", this.TestInformation.IpAddress), new XAttribute("Date", DateTime.Now.ToString("s")));
            foreach (Test test in this._Tests.OfType<Test>().Where(t => t.Passed.HasValue))
            {
                string result = test.Passed.Value ? "Passed" : "Failed";
                XElement element = new XElement("Test", new XAttribute("Name", test.Name), new XAttribute("Result", result));
                element.Add(test.Results.Select(r => new XAttribute(r.Key, r.Value)));
                if (!test.Passed.Value)
                {
                    element.Add(new XAttribute("Error", test.Exception.Message));
                }

                summary.Add(element);
                this.TestInformation.Logger.Log("PerformanceSummary", test.Name + ": " + result + string.Concat(test.Results.Select(r => ", " + r.Key + " " + r.Value)));
            }

            string path = Path.Combine(this.TestInformation.ScanXmlPath, "PerformanceSummary_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".xml");
            summary.Save(path);
            this.TestInformation.Logger.Log("PerformanceSummary", "Written to " + path);
        }
    }
}
