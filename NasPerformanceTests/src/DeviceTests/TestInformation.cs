namespace WDNetAnalyzer.DeviceTests
{
    using WDLog;

    /// <summary>
    ///   The device and the settings the tests run with.
    /// </summary>
    public class TestInformation
    {
        /// <summary>
        ///   Gets or sets the address of the device.
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        ///   Gets or sets the folder of the device's Public share.
        /// </summary>
        public string PublicShareDirectory { get; set; }

        /// <summary>
        ///   Gets or sets the name of the file the file tests write and read.
        /// </summary>
        public string PerformanceFilename { get; set; }

        /// <summary>
        ///   Gets or sets the bytes of each chunk of the large file.
        /// </summary>
        public int PerformanceLargeFileChunkSize { get; set; }

        /// <summary>
        ///   Gets or sets how long the large file is written, in milliseconds.
        /// </summary>
        public int PerformanceCopyMilliseconds { get; set; }

        /// <summary>
        ///   Gets or sets the bytes of the small file.
        /// </summary>
        public int PerformanceSmallFileSize { get; set; }

        /// <summary>
        ///   Gets or sets the number of pings.
        /// </summary>
        public int PingCount { get; set; }

        /// <summary>
        ///   Gets or sets the time each ping waits for its reply, in milliseconds.
        /// </summary>
        public int PingTimeout { get; set; }

        /// <summary>
        ///   Gets or sets the bytes each ping sends.
        /// </summary>
        public int PingBufferSize { get; set; }

        /// <summary>
        ///   Gets or sets a value indicating whether pings may be fragmented.
        /// </summary>
        public bool CanFragmentPing { get; set; }

        /// <summary>
        ///   Gets or sets the logger the summary is written to.
        /// </summary>
        public Logger Logger { get; set; }

        /// <summary>
        ///   Gets or sets the time a file step may take, in seconds.
        /// </summary>
        public int ScanFileTimeout { get; set; }

        /// <summary>
        ///   Gets or sets the folder the summary file is written to.
        /// </summary>
        public string ScanXmlPath { get; set; }
    }
}
