/*
 * Runs the performance tests against one address given on the command line and returns an exit
 * code. It returns 1 if another process with the same name is running, 2 when no argument is
 * given, 3 on any exception and 0 on success. A file-only logger writes a timestamped log under
 * the user's local application data folder, and that folder is also handed to Tester. Elapsed time
 * is printed only after a successful run.
 */
using System;
using System.Diagnostics;
using System.IO;

using WDLog;
using WDNetAnalyzer.DeviceTests;

namespace NasPerformanceTests
{
    /// <summary>
    /// This is a class used as a console application performance test tool.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            // Only allow one instance to run.
            Process currentProcess = Process.GetCurrentProcess();

            // The result includes this process, hence the check for more than one. An unrelated
            // process with the same name also blocks the run.
            Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);

            if (processes.Length > 1)
            {
                Console.Error.WriteLine("There is already another instance running.");
                return 1;
            }

            if (args.Length == 0)
            {
                // Only args[0] is used, and any extra arguments are ignored.
                Console.Error.WriteLine("Usage: NasPerformanceTests [IP Address]");
                return 2;
            }

            // Display how long it takes to run.
            System.Diagnostics.Stopwatch sw = new Stopwatch();
            sw.Start();

            // The timestamp uses hyphens and an underscore instead of colons, which are not
            // allowed in Windows file names.
            string logFileName = "Tests_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";

            // SpecialFolderOption.Create creates the base folder if it is missing.
            string logFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

            logFolderPath = Path.Combine(logFolderPath, "ObsaVio");

            logFolderPath = Path.Combine(logFolderPath, "NasSetup");

            // Max log file size set to 16mb
            Logger logger = new Logger(
                    LogType.FILE_ONLY,
                    "ObsaVio",
                    "NasPerformanceTests",
                    logFileName,
                    logFolderPath,
                    16);

            try
            {
                Tester tester = new Tester(logger, logFolderPath, Console.Out);

                tester.Test(args[0]);
            }
            catch (Exception ex)
            {
                logger.LogError("NasPerformanceTests", "Error during tests", ex);

                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(ex.StackTrace);
                // On failure the stopwatch result is never printed.
                return 3;
            }

            sw.Stop();

            Console.WriteLine();
            Console.WriteLine("Elapsed time: {0}", sw.Elapsed);

            return 0;
        }
    }
}
