namespace WDNetAnalyzer.DeviceTests
{
    using System;

    /// <summary>
    ///   A test that failed and the exception it failed with.
    /// </summary>
    internal class TestFailure : ITestFailure
    {
        internal TestFailure(ITest test, Exception exception)
        {
            this.Test = test;
            this.Exception = exception;
        }

        /// <summary>
        ///   Gets the test that failed.
        /// </summary>
        public ITest Test { get; private set; }

        /// <summary>
        ///   Gets the exception the test failed with.
        /// </summary>
        public Exception Exception { get; private set; }
    }
}
