using System;
using System.IO;
using BBLogLibraryCore;
using Xunit;

namespace FBRecorder.Tests
{
    public class BBLogTests : IDisposable
    {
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
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
        }

        [Fact]
        public void SessionsAreCountedPerCollectPeriod()
        {
            Directory.CreateDirectory(folder);
            AddLog("a.log", 0.1);
            AddLog("b.log", 1.5);
            AddLog("c.log", 3);
            AddLog("d.log", 10);
            AddLog("notes.txt", 0.1);

            var counts = BBLog.GetLogSessionsCountPerCollect(folder);

            Assert.Equal(new[] { 2, 1, 2, 3 }, counts);
        }

        [Fact]
        public void AMissingLogFolderHasNoSessions()
        {
            Assert.Equal(new[] { 0, 0, 0, 0 }, BBLog.GetLogSessionsCountPerCollect(folder));
        }
    }
}
