/*
 * Tests of Log's filtering by level, its line format, its rollover to a new file when one is full,
 * and its deletion of old files. Each test writes to a fresh directory, with the constructor given
 * the directory, level, file size limit and rotation period in days.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ADSync_CGP.Tests
{
    public class LogTests
    {
        private string dir = Stubs.TempDir();

        private string[] Files()
        {
            return Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        [Fact]
        public void LinesAboveTheLevelAreDroppedAndRecordIdsAreBracketed()
        {
            Log log = new Log(dir, 2, 1 << 20, 60);
            log.Write(2, "kept", "000042");
            log.Write(3, "dropped");
            log.Dispose();

            string text = File.ReadAllText(Path.Combine(dir, Files().Single()));
            Assert.Contains(" 2: [000042] kept", text);
            Assert.DoesNotContain("dropped", text);
        }

        [Fact]
        public void AFullDayFileIsFollowedByOneNamedWithTheTime()
        {
            // The 10-byte limit is passed by the first line, so the second line must open a new
            // file.
            Log log = new Log(dir, 5, 10, 60);
            log.Write(1, "fills the day's file");
            log.Write(1, "goes to the next");
            log.Dispose();

            Assert.Equal(2, Files().Length);
            Assert.Matches(@"^\d{4}-\d\d-\d\d\.log$", Files()[0]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d\.log$", Files()[1]);
            Assert.Contains("goes to the next", File.ReadAllText(Path.Combine(dir, Files()[1])));
        }

        [Fact]
        public void ANewFileDeletesLogsOlderThanTheRotationPeriod()
        {
            // A file dated 29 days back lies inside the 30-day period given below, and the 2000
            // file lies outside it.
            string recent = DateTime.Now.AddDays(-29).ToString("yyyy-MM-dd") + ".log";
            File.WriteAllText(Path.Combine(dir, "2000-01-01.log"), "old");
            File.WriteAllText(Path.Combine(dir, recent), "recent");

            Log log = new Log(dir, 5, 10, 30);
            log.Write(1, "fills the day's file");
            log.Write(1, "starts the next");
            log.Dispose();

            Assert.DoesNotContain("2000-01-01.log", Files());
            Assert.Contains(recent, Files());
        }
    }
}
