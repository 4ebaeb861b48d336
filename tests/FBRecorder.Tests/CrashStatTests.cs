/*
 * Checks what the checker's CrashStat reports for sessions left over in its crash file: each test
 * writes stored items, each with a state stack, and then reads GetStat. The aliased types come
 * from the assembly referenced as Checker, apart from the FBUtils namespace used for FBSettings
 * and FBConst.
 */
extern alias Checker;

using System;
using System.IO;
using System.Linq;
using FBUtils;
using Newtonsoft.Json;
using Xunit;
using CrashStat = Checker::FBUtils.CrashStat;
using FBCrashItemStored = Checker::FBUtils.FBCrashItemStored;
using FBRecorderState = Checker::FBUtils.FBRecorderState;

namespace FBRecorder.Tests
{
    /// <summary>
    /// The checker's crash states (003 FBUtils.CrashStat). Each test keeps the data folder in a
    /// temporary folder of its own (XDG_DATA_HOME is where Mono puts the local application data).
    /// </summary>
    public class CrashStatTests : IDisposable
    {
        /// <summary>
        /// Read before the constructor changes it, so Dispose can restore it for later tests.
        /// </summary>
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string dataHome = Path.Combine(Path.GetTempPath(), "CrashStatTests_" + Guid.NewGuid().ToString("N"));

        public CrashStatTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // An IOException while deleting is ignored, so a leftover folder never fails a test.
            try
            {
                Directory.Delete(dataHome, true);
            }
            catch (IOException)
            {
            }
        }

        static FBCrashItemStored Leftover(params FBRecorderState[] states)
        {
            return new FBCrashItemStored { Id = Guid.NewGuid(), Version = "1.0.0.0", Time = DateTime.UtcNow, StateStack = states.ToList() };
        }

        static void WriteLeftovers(params FBCrashItemStored[] items)
        {
            // FBSettings resolves the crash file path under the redirected data folder, so
            // CrashStat reads what is written here.
            var path = FBSettings.GetPath(FBConst.CrashFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(items.ToList()));
        }

        [Fact]
        public void GetStatReportsTheLastStateOfALeftoverSession()
        {
            var leftover = Leftover(FBRecorderState.RecordWindowActive, FBRecorderState.VideosWindowActive);
            WriteLeftovers(leftover);

            var items = new CrashStat().GetStat();

            var item = Assert.Single(items);
            Assert.Equal(leftover.Id, item.Id);
            // The stack ends in VideosWindowActive, and that last state is what gets reported.
            Assert.Equal(FBRecorderState.VideosWindowActive, item.State);
        }

        [Fact]
        public void CleanAndCurrentSessionsAreNotReportedAndHigherStatesHideLowerOnes()
        {
            var recording = Leftover(FBRecorderState.RecordWindowActive, FBRecorderState.Recording, FBRecorderState.VideosWindowActive);
            var settings = Leftover(FBRecorderState.SettingsWindowActive, FBRecorderState.Recording, FBRecorderState.ClipperWindowActive);
            WriteLeftovers(recording, settings);

            var crashStat = new CrashStat();
            // The current session begins and ends two states in order, then leaves WebcamInit
            // open.
            crashStat.BeginState(FBRecorderState.RecordWindowActive);
            crashStat.BeginState(FBRecorderState.Recording);
            crashStat.EndState(FBRecorderState.Recording);
            crashStat.EndState(FBRecorderState.RecordWindowActive);
            crashStat.BeginState(FBRecorderState.WebcamInit);

            var items = crashStat.GetStat();

            // Only the two leftovers are expected, each as Recording although Recording is not
            // last in its stack, so Recording outranks the states after it; the current session
            // adds no item.
            Assert.Equal(2, items.Count);
            Assert.Equal(FBRecorderState.Recording, items.Single(x => x.Id == recording.Id).State);
            Assert.Equal(FBRecorderState.Recording, items.Single(x => x.Id == settings.Id).State);
        }
    }
}
