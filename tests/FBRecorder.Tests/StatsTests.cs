/*
 * Checks that usage, movie and crash stats gathered by FBStats reach the stats server merged, are
 * not sent twice, and are kept when sending is not allowed. Each test starts a CDSServer on the
 * port of FBConst.CDSStatUrl, and Received reads what arrived at an endpoint from a file of one
 * JSON line per request. XDG_DATA_HOME points at a temporary data folder, so the stats and crash
 * files kept between runs stay within the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FBCDSServer;
using FBRecorderUI;
using FBUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
// The checker (003) has its own FBUtils copies of these.
using CrashStat = FBRecorderUI.CrashStat;
using FBCrashItemStored = FBRecorderUI.FBCrashItemStored;
using FBRecorderState = FBRecorderUI.FBRecorderState;

// Several test classes point the data folder (XDG_DATA_HOME) at folders of their own, which is
// process-wide: their tests must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FBRecorder.Tests
{
    /// <summary>
    /// The recorder's usage, movie and crash stats (005 FBStats, CrashStat) sent to the stats server
    /// stand-in, which listens where FBConst.CDSStatUrl points. The data folder is a temporary
    /// folder of its own.
    /// </summary>
    public class StatsTests : IDisposable
    {
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string folder = Path.Combine(Path.GetTempPath(), "StatsTests_" + Guid.NewGuid().ToString("N"));
        readonly CDSServer server;
        /// <summary>
        /// Shared by every FBStats a test makes, so a later instance sees the crash states an
        /// earlier one held. NewStats creates it on first use.
        /// </summary>
        CrashStat crashStat;

        public StatsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            server = new CDSServer(Path.Combine(folder, "server"), Path.Combine(folder, "updates"));
            server.Start(new Uri(FBConst.CDSStatUrl).Port);
        }

        public void Dispose()
        {
            // Collecting and waiting for finalizers after dropping crashStat lets any finalizers
            // run while the data folder still exists, before the folder is deleted.
            server.Stop();
            crashStat = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(folder, true);
        }

        FBStats NewStats(bool allowed = true)
        {
            if (crashStat == null)
                crashStat = new CrashStat();
            // The first delegate answers whether sending is allowed. The second supplies the
            // licence key that the usage request carries.
            return new FBStats(crashStat, () => allowed, () => "ABCD-EFGH-IJKL-MNOP");
        }

        /// <summary>
        /// The requests the stand-in received at one endpoint.
        /// </summary>
        List<JObject> Received(string endpoint)
        {
            var path = Path.Combine(server.DataFolder, endpoint + ".jsonl");
            if (!File.Exists(path))
                return new List<JObject>();
            // Blank lines are skipped, and each remaining line parses as one request object.
            return File.ReadAllLines(path).Where(x => x.Length > 0).Select(JObject.Parse).ToList();
        }

        static Dictionary<string, string> Items(JToken movieStat)
        {
            // Movie stat items are pairs under "n" and "v", turned into a dictionary keyed by
            // name.
            return movieStat["Items"].ToDictionary(x => (string)x["n"], x => (string)x["v"]);
        }

        [Fact]
        public void UsageCountsAndMovieStatsReachTheServerMerged()
        {
            var stats = NewStats();
            var id = Guid.NewGuid().ToString();

            stats.AddUsageStat(UsageStatAction.Record);
            // Counts add up per action: Record once and then 1 more gives 2, and UploadYouTube
            // gives 3.
            stats.AddUsageStat(UsageStatAction.Record, "", 1);
            stats.AddUsageStat(UsageStatAction.UploadYouTube, "", 3);
            stats.UpdateMovieStat(new FB_UpdateMovieStat(id) { Width = 1280, Height = 720 }, true);
            // Updates with the same id merge into one movie stat. Later width and height replace
            // the earlier ones, and export counts add up: 1 + 2 = 3.
            stats.UpdateMovieStat(new FB_UpdateMovieStat(id) { Width = 1920, Height = 1080 });
            stats.UpdateMovieStat(new FB_UpdateMovieStatMP4ExportCount(id));
            stats.UpdateMovieStat(new FB_UpdateMovieStatMP4ExportCount(id, 2));
            stats.UpdateMovieStat(new FB_UpdateMovieStatYouTubeUpload(id));
            stats.SendStats();

            var usage = Assert.Single(Received("AddUsageStat"));
            Assert.Equal("ABCD-EFGH-IJKL-MNOP", (string)usage["LicenceKey"]);
            var counts = usage["UsageStats"].ToDictionary(x => (string)x["Action"], x => (long)x["Count"]);
            Assert.Equal(new Dictionary<string, long> { { "Record", 2 }, { "UploadYouTube", 3 } }, counts);

            var movie = Assert.Single(Assert.Single(Received("AddMovieStat"))["MovieStats"]);
            var items = Items(movie);
            Assert.Equal(id, items["Id"]);
            Assert.Equal("1920", items["Width"]);
            Assert.Equal("1080", items["Height"]);
            Assert.Equal("3", items["MP4ExportCount"]);
            Assert.Equal("True", items["YouTubeUploaded"]);

            // What was sent is not sent again.
            stats.SendStats();
            Assert.Single(Received("AddUsageStat"));
            Assert.Single(Received("AddMovieStat"));
        }

        [Fact]
        public void UnsentStatsAreKeptForALaterRun()
        {
            var stats = NewStats(false);
            // Sending is not allowed, so stopping the thread sends nothing and the count of 2 is
            // kept for the next FBStats.
            stats.StartStatThread();
            stats.AddUsageStat(UsageStatAction.VideosOpened, "", 2);
            stats.StopStatThread();

            Assert.Empty(Received("AddUsageStat"));
            Assert.Empty(Received("AddCommonStat"));

            var later = NewStats();
            later.AddUsageStat(UsageStatAction.VideosOpened);
            later.SendStats();

            var usage = Assert.Single(Received("AddUsageStat"));
            // The kept 2 plus this run's single count gives 3.
            Assert.Equal(3, (long)usage["UsageStats"].Single(x => (string)x["Action"] == "VideosOpened")["Count"]);
        }

        [Fact]
        public void LeftoverCrashStatesAreSentOnceAndCleared()
        {
            // A crash file with one leftover entry, whose state stack ends in Recording, is
            // written where FBSettings.GetPath puts the crash file, before FBStats is created.
            var leftover = new FBCrashItemStored { Id = Guid.NewGuid(), Version = "1.0.0.0", Time = DateTime.UtcNow, StateStack = new List<FBRecorderState> { FBRecorderState.RecordWindowActive, FBRecorderState.Recording } };
            var path = FBSettings.GetPath(FBConst.CrashFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(new[] { leftover }));

            var stats = NewStats();
            crashStat.BeginState(FBRecorderState.RecordWindowActive);
            stats.SendStats();
            stats.SendStats();

            var common = Assert.Single(Received("AddCommonStat"));
            var crash = Assert.Single(common["CommonStat"]["crashStats"]);
            Assert.Equal(leftover.Id, (Guid)crash["Id"]);
            // The sent crash carries the last state of the leftover stack.
            Assert.Equal((int)FBRecorderState.Recording, (int)crash["State"]);
            // After sending, GetStat returns nothing, although this run began a state before the
            // sends.
            Assert.Empty(crashStat.GetStat());

            // The next run has nothing left to send.
            NewStats().SendStats();
            // Index 1 is the second AddCommonStat request, and its crash list is empty.
            Assert.Empty(Received("AddCommonStat")[1]["CommonStat"]["crashStats"]);
        }
    }
}
