/*
 * Reads the program's settings from the appSettings section of the application configuration and
 * reads them again on every property access, with nothing cached. Boolean settings go through
 * IsConfigSettingTrue. A flag is on only when its value is the word "true", in any letter case,
 * and is off when the key is missing. Integer settings go through GetValue, which returns a
 * built-in default when the key is missing or its value does not parse. The two path settings are
 * returned exactly as stored, so they are null when their key is absent.
 */
namespace NasPerformanceTests
{
    using System.Configuration;

    /// <summary>
    ///   Exposes configuration 
    /// </summary>
    internal class AppConfig
    {      
        /// <summary>
        /// Each test has a Run flag and a Show...Failure flag; both default to false unless set to
        /// "true".
        /// </summary>
        internal static bool RunLargeFileWriteReadTest
        {
            get
            {
                return IsConfigSettingTrue("RunLargeFileWriteReadTest");
            }
        }

        internal static bool ShowLargeFileWriteReadTestFailure
        {
            get
            {
                return IsConfigSettingTrue("ShowLargeFileWriteReadTestFailure");
            }
        }

        internal static bool RunSmallFileWriteReadTest
        {
            get
            {
                return IsConfigSettingTrue("RunSmallFileWriteReadTest");
            }
        }

        internal static bool ShowSmallFileWriteReadTestFailure
        {
            get
            {
                return IsConfigSettingTrue("ShowSmallFileWriteReadTestFailure");
            }
        }

        internal static bool RunLocalFileWriteReadTest
        {
            get
            {
                return IsConfigSettingTrue("RunLocalFileWriteReadTest");
            }
        }

        internal static bool ShowLocalFileWriteReadTestFailure
        {
            get
            {
                return IsConfigSettingTrue("ShowLocalFileWriteReadTestFailure");
            }
        }

        internal static bool RunPingTest
        {
            get
            {
                return IsConfigSettingTrue("RunPingTest");
            }
        }

        internal static bool ShowPingTestFailure
        {
            get
            {
                return IsConfigSettingTrue("ShowPingTestFailure");
            }
        }

        internal static bool RunConnectionTest
        {
            get
            {
                return IsConfigSettingTrue("RunConnectionTest");
            }
        }

        internal static bool ShowConnectionTestFailure
        {
            get
            {
                return IsConfigSettingTrue("ShowConnectionTestFailure");
            }
        }

        internal static int ScanFileTimeoutInSeconds
        {
            get
            {
                // Tester copies this value straight into ScanFileTimeout. A missing value or "abc"
                // gives 30.
                return GetValue("ScanFileTimeoutInSeconds", 30);
            }
        }

        internal static string PerformanceFilename
        {
            get
            {
                // There is no default here, so a missing key yields null.
                return ConfigurationManager.AppSettings["PerformanceFilename"];
            }
        }

        internal static int PerformanceLargeFileChunkSize
        {
            get
            {
                // The default is 256 * 1024 = 262,144.
                return GetValue("PerformanceLargeFileChunkSize", 256 * 1024);
            }
        }

        internal static int PerformanceCopyMilliseconds
        {
            get
            {
                return GetValue("PerformanceCopyMilliseconds", 5);
            }
        }

        internal static int PerformanceSmallFileSize
        {
            get
            {
                return GetValue("PerformanceSmallFileSize", 1024);
            }
        }

        internal static int PingCount
        {
            get
            {
                return GetValue("PingCount", 100);
            }
        }

        internal static int PingTimeout
        {
            get
            {
                return GetValue("PingTimeout", 1000);
            }
        }

        internal static int PingBufferSize
        {
            get
            {
                return GetValue("PingBufferSize", 65000);
            }
        }

        internal static bool CanFragmentPing
        {
            get
            {
                return IsConfigSettingTrue("CanFragmentPing");
            }
        }

        internal static string PublicFolderPath
        {
            get
            {
                // Tester joins this with "\\" plus the address, and Path.Combine throws
                // ArgumentNullException when this value is null.
                return ConfigurationManager.AppSettings["PublicFolderPath"];
            }
        }

        /// <summary>
        /// int.TryParse fails on null, empty, "4.5" or out-of-range text, and any of those yields
        /// the default. " 42 " parses to 42, and an explicit "0" is kept rather than replaced.
        /// </summary>
        protected static int GetValue(string key, int defaultValue)
        {
            int retval = 0;

            string val = ConfigurationManager.AppSettings[key];

            if (!int.TryParse(val, out retval))
            {
                retval = defaultValue;
            }

            return retval;
        }

        /// <summary>
        /// double.TryParse follows the current culture, so "1,5" may parse as 1.5 on some systems
        /// and fail on others, which then gives the default.
        /// </summary>
        protected static double GetValue(string key, double defaultValue)
        {
            double retval = 0;

            string val = ConfigurationManager.AppSettings[key];

            if (!double.TryParse(val, out retval))
            {
                retval = defaultValue;
            }

            return retval;
        }

        protected static bool IsConfigSettingTrue(string configKey)
        {
            bool retval = false;

            string val = System.Configuration.ConfigurationManager.AppSettings[configKey];

            // The comparison ignores case, so "TRUE" counts as on. Values such as "yes" or "1"
            // count as off.
            if (!string.IsNullOrEmpty(val) && string.Compare(val, "true", true) == 0)
            {
                retval = true;
            }

            return retval;
        }
    }
}
