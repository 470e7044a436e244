/*
 * Writes through a file-only Logger into a fresh temporary folder and reads the file back to check
 * the entry format and the size cap with its .old rollover.
 */
using System;
using System.IO;
using WDLog;
using Xunit;

namespace Backend.Tests.Logging
{
    public class LoggerTests
    {
        private static string NewFolder()
        {
            return Path.Combine(Path.GetTempPath(), "wdlog-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void LogErrorWritesLocationMessageAndException()
        {
            string folder = NewFolder();
            // The folder does not exist yet, so the Logger has to create it before the first
            // write.
            Logger logger = new Logger(LogType.FILE_ONLY, "Company", "App", "test.log", folder, 1);
            logger.Log("Here", "first message");
            logger.LogError("There", "it failed", new InvalidOperationException("bad state"));

            string text = File.ReadAllText(Path.Combine(folder, "test.log"));
            Assert.Contains("[Here] first message", text);
            Assert.Contains("[There] ERROR it failed", text);
            Assert.Contains("bad state", text);
        }

        [Fact]
        public void FileStaysUnderItsSizeLimit()
        {
            string file = Path.Combine(NewFolder(), "big.log");
            Logger logger = new Logger(LogType.FILE_ONLY, "Company", "App", "big.log", Path.GetDirectoryName(file), 1);
            // 1500 messages of 1000 characters come to about 1.5 million bytes, past the
            // 1,048,576-byte cap, so at least one rollover must happen.
            string message = new string('x', 1000);
            for (int i = 0; i < 1500; i++)
            {
                logger.Log("Loop", message);
            }

            Assert.True(new FileInfo(file).Length <= 1024 * 1024);
            Assert.True(File.Exists(file + ".old"));
            Assert.Contains("Loop", File.ReadAllText(file));
        }
    }
}
