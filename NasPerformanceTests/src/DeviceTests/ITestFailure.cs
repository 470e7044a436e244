namespace WDNetAnalyzer.DeviceTests
{
    using System;

    /// <summary>
    ///   A test that failed and the exception it failed with.
    /// </summary>
    public interface ITestFailure
    {
        /// <summary>
        ///   Gets the test that failed.
        /// </summary>
        ITest Test { get; }

        /// <summary>
        ///   Gets the exception the test failed with.
        /// </summary>
        Exception Exception { get; }
    }
}
