/*
 * Times writing a block of random bytes to a file on the device's Public share or in the local
 * temporary folder, then reading it back with a byte-by-byte check and deleting it. Run hands each
 * of the three file operations to Step, which runs it on the thread pool and fails the test if it
 * outlasts ScanFileTimeout. The write step sets the chunk count, and the read step then uses it to
 * size and verify the file, so the write must finish first.
 */
namespace WDNetAnalyzer.DeviceTests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;

    /// <summary>
    ///   Writes a file into a folder, reads it back, compares and deletes it.
    /// </summary>
    internal class FileWriteReadTest : Test
    {
        private readonly bool _SmallFile;
        private readonly bool _LocalFolder;

        /// <summary>
        ///   A small file is one file of PerformanceSmallFileSize bytes; otherwise chunks are written
        ///   for PerformanceCopyMilliseconds. A local test writes to the temporary folder.
        /// </summary>
        internal FileWriteReadTest(string name, bool smallFile, bool localFolder)
            : base(name)
        {
            this._SmallFile = smallFile;
            this._LocalFolder = localFolder;
        }

        public override void Run(TestInformation information)
        {
            string folder = this._LocalFolder ? Path.GetTempPath() : information.PublicShareDirectory;
            string path = Path.Combine(folder, information.PerformanceFilename);
            // The same random buffer is written each time, so every chunk read back can be
            // compared with it.
            byte[] chunk = new byte[this._SmallFile ? information.PerformanceSmallFileSize : information.PerformanceLargeFileChunkSize];
            new Random().NextBytes(chunk);
            long chunks = 0;

            TimeSpan writeTime = Step(information, "Writing " + path, () =>
            {
                Stopwatch sw = Stopwatch.StartNew();
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // A do-while writes at least one chunk. A small file stops after exactly one,
                    // while a large one keeps writing until PerformanceCopyMilliseconds have
                    // passed, so its size depends on throughput.
                    do
                    {
                        stream.Write(chunk, 0, chunk.Length);
                        chunks++;
                    }
                    while (!this._SmallFile && sw.ElapsedMilliseconds < information.PerformanceCopyMilliseconds);
                }
            });

            long bytes = chunks * chunk.Length;
            TimeSpan readTime = Step(information, "Reading " + path, () =>
            {
                byte[] read = new byte[chunk.Length];
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // A length mismatch fails before any compare; a file that is too short would
                    // otherwise end with ReadExactly throwing EndOfStreamException.
                    if (stream.Length != bytes)
                    {
                        throw new IOException(path + " has " + stream.Length + " bytes, " + bytes + " were written");
                    }

                    for (long i = 0; i < chunks; i++)
                    {
                        stream.ReadExactly(read, 0, read.Length);
                        if (!read.AsSpan().SequenceEqual(chunk))
                        {
                            throw new IOException(path + " differs from what was written at chunk " + i);
                        }
                    }
                }
            });

            Step(information, "Deleting " + path, () => File.Delete(path));

            this.AddResult("Bytes", bytes);
            this.AddResult("WriteMilliseconds", (long)writeTime.TotalMilliseconds);
            this.AddResult("ReadMilliseconds", (long)readTime.TotalMilliseconds);
            // Megabytes are 1048576 bytes, so 104857600 bytes written in 2 seconds give 100 / 2 =
            // 50.
            this.AddResult("WriteMegabytesPerSecond", Math.Round(bytes / 1048576.0 / writeTime.TotalSeconds, 2));
            this.AddResult("ReadMegabytesPerSecond", Math.Round(bytes / 1048576.0 / readTime.TotalSeconds, 2));
        }

        /// <summary>
        ///   Runs a file step, failing the test when it takes longer than ScanFileTimeout seconds.
        /// </summary>
        private static TimeSpan Step(TestInformation information, string what, Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            Task task = Task.Run(action);
            // Whichever finishes first, the action or the delay, decides; if it is the delay, the
            // step fails with a TimeoutException.
            if (Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(information.ScanFileTimeout))).Result != task)
            {
                throw new TimeoutException(what + " took longer than " + information.ScanFileTimeout + " seconds");
            }

            // Rethrows the action's own exception rather than an AggregateException, so the test's
            // failure message is the real error.
            task.GetAwaiter().GetResult();
            return sw.Elapsed;
        }
    }
}
