/*
 * Tests update checking and downloading against a CDSServer whose updates folder holds two setup
 * files, 2.0.9 and 2.1.0. FBCheckForUpdate gets the server's update URL, a downloads folder and
 * the running version. IsNewVersionAvailable reports a newer version and its URL,
 * SetDesiredVersion chooses what to fetch, and StartDownloadUpdate fetches it and raises Complete.
 */
using System;
using System.IO;
using System.Threading;
using FBCDSServer;
using FBRecorderUI;
using Xunit;

namespace FBRecorder.Tests
{
    public class UpdateCheckTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "UpdateCheckTests_" + Guid.NewGuid().ToString("N"));
        readonly string downloads;
        readonly CDSServer server;

        public UpdateCheckTests()
        {
            downloads = Path.Combine(folder, "downloads");
            Directory.CreateDirectory(Path.Combine(folder, "updates"));
            // The two setups differ in length, so the downloaded bytes show which one was fetched.
            File.WriteAllBytes(Path.Combine(folder, "updates", "FBRecorderSetup-2.0.9.exe"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(folder, "updates", "FBRecorderSetup-2.1.0.exe"), new byte[] { 1, 2, 3, 4, 5 });
            server = new CDSServer(Path.Combine(folder, "data"), Path.Combine(folder, "updates"));
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void NewerVersionIsOfferedAndTheSameVersionIsNot()
        {
            var older = new FBCheckForUpdate(server.Url + "/update", downloads, "2.0.9.0");
            Assert.True(older.IsNewVersionAvailable(out string version, out string url));
            Assert.Equal("2.1.0", version);
            Assert.Equal(server.Url + "/update/FBRecorderSetup-2.1.0.exe", url);

            // 2.1.0 and 2.1.0.0 are the same version.
            var same = new FBCheckForUpdate(server.Url + "/update", downloads, "2.1.0.0");
            Assert.False(same.IsNewVersionAvailable(out version, out url));
            // When nothing newer exists, both out values are empty strings.
            Assert.Equal("", version);
            Assert.Equal("", url);
        }

        [Fact]
        public void OfferedSetupIsDownloadedOnceIntoTheUpdatesFolder()
        {
            var check = new FBCheckForUpdate(server.Url + "/update", downloads, "2.0.0.0");
            check.IsNewVersionAvailable(out string version, out string url);
            check.SetDesiredVersion(version, url);
            // Choosing a version does not download it, so no update is available yet.
            Assert.False(check.IsAvailableUpdate);

            var done = new ManualResetEvent(false);
            bool success = false;
            check.Complete += ok => { success = ok; done.Set(); };
            check.StartDownloadUpdate();
            // The handler records the result and sets the event, and the wait is capped at 10
            // seconds.
            Assert.True(done.WaitOne(10000));
            Assert.True(success);
            Assert.True(check.IsAvailableUpdate);
            Assert.False(check.IsDownloading);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(downloads, "FBRecorderSetup-2.1.0.exe")));

            // A later check finds the setup already downloaded.
            var later = new FBCheckForUpdate(server.Url + "/update", downloads, "2.0.0.0");
            later.SetDesiredVersion(version, url);
            Assert.True(later.IsAvailableUpdate);
        }
    }
}
