/*
 * Checks the Logger by writing through it and reading back the shared TSLaunch.log in the temp
 * folder. Each test marks its text with a GUID or fresh folder path, keeps only log lines holding
 * that mark, and checks their tag, text and date.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TSLauncher.Tests
{
    // All tests read back the one TSLaunch.log in the temp folder, so they stay in one class and
    // run one after another; each tells its own entries apart by a fresh GUID.
    public class LoggerTests
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "TSLaunch.log");

        private static string[] LogLines(string unique)
        {
            return File.ReadAllLines(LogFile).Where(l => l.Contains(unique)).ToArray();
        }

        /// <summary>
        /// An entry must read tag, space, date, space, text, and the date is whatever lies between.
        /// For example, tag "[ERROR]" and text "error x" in a 30-character line give Substring(8,
        /// 30 - 7 - 7 - 2), which is 14 characters. The date must parse to within five minutes of
        /// now.
        /// </summary>
        private static void AssertEntry(string line, string tag, string text)
        {
            Assert.StartsWith(tag + " ", line);
            Assert.EndsWith(" " + text, line);
            string date = line.Substring(tag.Length + 1, line.Length - tag.Length - text.Length - 2);
            Assert.True(Math.Abs((DateTime.Parse(date) - DateTime.Now).TotalMinutes) < 5, date);
        }

        [Fact]
        public void EachLevelAppendsItsTaggedDatedLineToTheLocalLog()
        {
            string unique = Guid.NewGuid().ToString();
            Logger logger = new Logger();

            logger.LogVerbose("verbose " + unique);
            logger.LogWarning("warning " + unique);
            logger.LogError("error " + unique);
            logger.LogErrorLocal("local " + unique);

            // Filtering on the GUID skips lines from earlier runs and other tests. The order
            // checked is the order of the calls.
            string[] lines = LogLines(unique);
            Assert.Equal(4, lines.Length);
            AssertEntry(lines[0], "[VERBOSE]", "verbose " + unique);
            AssertEntry(lines[1], "[WARNING]", "warning " + unique);
            AssertEntry(lines[2], "[ERROR]", "error " + unique);
            AssertEntry(lines[3], "[ERROR]", "local " + unique);
        }

        [Fact]
        public void EmptyRemoteLogLocationAddsNoEntry()
        {
            // Appending nothing creates the log if it is absent, so reading FileInfo.Length does
            // not throw.
            File.AppendAllText(LogFile, string.Empty);
            long before = new FileInfo(LogFile).Length;

            new Logger().RemoteLogLocation(string.Empty, "b1");

            Assert.Equal(before, new FileInfo(LogFile).Length);
        }

        [Fact]
        public void MissingRemoteLogLocationAddsWarning()
        {
            // A fresh GUID path that is never created, so the folder cannot exist.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            new Logger().RemoteLogLocation(folder, "b1");

            AssertEntry(Assert.Single(LogLines(folder)), "[WARNING]", "Remote log location " + folder + " doesn't exist.");
        }
    }
}
