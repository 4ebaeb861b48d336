/*
 * Builds a temporary log folder of files with set ages, then checks how BBLog counts sessions per
 * collect period and which files each collect picks.
 */
using System;
using System.IO;
using System.Linq;
using BBLogLibraryCore;
using Xunit;

namespace FBRecorder.Tests
{
    public class BBLogTests : IDisposable
    {
        /// <summary>
        /// A new folder name per test instance keeps tests apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "BBLogTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        void AddLog(string name, double daysAgo)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "line");
            // Ages are set through the last-write time, so 1.5 means a day and a half ago.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
        }

        [Fact]
        public void SessionsAreCountedPerCollectPeriodAndEachProgramSendsItsLast()
        {
            Directory.CreateDirectory(folder);
            AddLog("20261201_100000_FBRecorderUI_10.log", 10);
            AddLog("20261211_100000_FBRecorderUI_20.log", 3);
            AddLog("20261213_100000_FBRecorderChecker_30.log", 1.5);
            AddLog("20261214_100000_FBLogServer_40.log", 0.1);
            AddLog("notes.txt", 0.1);

            var counts = BBLog.GetLogSessionsCountPerCollect(folder);

            Assert.Equal(new[] { 3, 1, 2, 3 }, counts);
            foreach (var collect in new[] { BBLogCollect.Current, BBLogCollect.LogsOnly })
            {
                // Both collects expect the newest log of each program, so the older FBRecorderUI
                // log, 10 days old, is left out.
                var files = BBLog.GetLogFilesForCollect(folder, collect).Select(Path.GetFileName).OrderBy(x => x);
                Assert.Equal(new[] { "20261211_100000_FBRecorderUI_20.log", "20261213_100000_FBRecorderChecker_30.log", "20261214_100000_FBLogServer_40.log" }, files);
            }
        }

        [Fact]
        public void AMissingLogFolderHasNoSessions()
        {
            // The folder is never created in this test, so all four counts are expected to be
            // zero.
            Assert.Equal(new[] { 0, 0, 0, 0 }, BBLog.GetLogSessionsCountPerCollect(folder));
        }
    }
}
