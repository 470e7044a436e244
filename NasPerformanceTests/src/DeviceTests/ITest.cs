namespace WDNetAnalyzer.DeviceTests
{
    /// <summary>
    ///   A test run against a device; its ToString() names it.
    /// </summary>
    public interface ITest
    {
        /// <summary>
        ///   Gets or sets a value indicating whether the test runs.
        /// </summary>
        bool IsEnabled { get; set; }
    }
}
