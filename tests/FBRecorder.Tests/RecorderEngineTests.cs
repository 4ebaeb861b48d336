/*
 * Runs the recorder end to end against the real engine: recording a region, a failed init, pause
 * and continue, merging, file release after an unstarted recording, and blur areas not carrying
 * over between recordings. xUnit builds a new instance for each test, so each test gets its own
 * temp folder, global data and recorder, and Dispose removes them afterwards. The checks read the
 * written files back through TFBMediaInformationCore and FBEngine, and frame counts are checked
 * within ranges because the sleeps set the recording length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FBMediaInfoCore;
using FBRecorderCore;
using FBTypesCore;
using Xunit;

namespace FBRecorder.Tests
{
    public class RecorderEngineTests : IDisposable
    {
        private readonly string sFolder = Path.Combine(Path.GetTempPath(), "RecorderEngineTests_" + Guid.NewGuid().ToString("N"));
        private readonly TFBGlobalDataCore pFBGlobalData = new TFBGlobalDataCore();
        private readonly TFBRecorderCore pFBRecorder;

        public RecorderEngineTests()
        {
            Directory.CreateDirectory(sFolder);
            pFBRecorder = new TFBRecorderCore(pFBGlobalData);
        }

        public void Dispose()
        {
            // The recorder is released before the global data it was created from, and both are
            // released before the folder is deleted, so no file is still open.
            pFBRecorder.Dispose();
            pFBGlobalData.Dispose();
            Directory.Delete(sFolder, true);
        }

        /// <summary>
        /// Settings as the test bench builds them: a region, a frame rate and the first H.264
        /// encoder.
        /// </summary>
        private static TFBRecorderSettingsCore Settings(string sFilename, int i32Left, int i32Top, int i32Width, int i32Height, int i32FPS)
        {
            TFBRecorderSettingsCore s = new TFBRecorderSettingsCore();
            s.bRecordScreen = true;
            s.sRecordingFilename = sFilename;
            s.i32RegionLeft = i32Left;
            s.i32RegionTop = i32Top;
            // Right and bottom are exclusive edges: left 100 and width 64 give right 164, and top
            // 50 and height 48 give bottom 98.
            s.i32RegionRight = i32Left + i32Width;
            s.i32RegionBottom = i32Top + i32Height;
            // The frame rate is a rational number written as (fps, 1); for example, 10 becomes
            // 10/1.
            s.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>(i32FPS, 1);
            s.FBVideoEncoderParametersCore.EncoderInfo = TFBVideoEncoderParametersCore.EnumerateH264Encoders(false)[0];
            return s;
        }

        private void Record(TFBRecorderSettingsCore s, int i32Milliseconds)
        {
            Assert.True(pFBRecorder.InitRecording(s));
            Assert.True(pFBRecorder.StartRecording());
            // The sleep is the length of the recording, so the frame counts it produces are only
            // approximate.
            Thread.Sleep(i32Milliseconds);
            pFBRecorder.StopRecording();
        }

        private static TMediaTrackInfoCore VideoTrack(string sFilename)
        {
            TFBMediaInformationCore info = TFBMediaInformationCore.ReadMediaInformation(sFilename, null);
            Assert.NotNull(info);
            // Only the first video track is checked; its values are captured before the media
            // information is disposed.
            TMediaTrackInfoCore track = info.VideoTracks[0];
            info.Dispose();
            return track;
        }

        [Fact]
        public void RecordingARegionGivesItsSizeAndDurationTimesFpsFrames()
        {
            string sFile = Path.Combine(sFolder, "a.mp4");
            Record(Settings(sFile, 100, 50, 64, 48, 10), 1000);

            TMediaTrackInfoCore track = VideoTrack(sFile);
            Assert.Equal(64, track.i32Width);
            Assert.Equal(48, track.i32Height);
            Assert.Equal(10.0, track.dFPS);
            // One second at 10 fps should give about 10 frames, and the range leaves room for
            // timing slack at start and stop.
            Assert.InRange(track.i64FramesCount, 8, 13);
            // The duration must equal frames divided by fps to three decimals; for example, 10
            // frames give 1.000 s.
            Assert.Equal(track.i64FramesCount / 10.0, track.dDurationSec, 3);
        }

        [Fact]
        public void InitRecordingIntoAMissingFolderFailsWithPathNotFound()
        {
            // The global errors are cleared first, so the Contains check only sees errors from
            // this init.
            pFBGlobalData.ResetGlobalErrors();
            Assert.False(pFBRecorder.InitRecording(Settings(Path.Combine(sFolder, "missing", "a.mp4"), 0, 0, 64, 48, 10)));
            Assert.Contains(TFBGlobalErrorCore.FRBnn_GE_PathNotFound, pFBGlobalData.GetGlobalErrors());
            Assert.False(pFBRecorder.IsRecording());
        }

        [Fact]
        public void PauseAndContinueFollowTheRecorderState()
        {
            string sFile = Path.Combine(sFolder, "p.mp4");
            Assert.True(pFBRecorder.InitRecording(Settings(sFile, 0, 0, 32, 32, 20)));
            // Pause fails after a successful init until Start is called.
            Assert.False(pFBRecorder.PauseRecording());
            Assert.True(pFBRecorder.StartRecording());
            Assert.False(pFBRecorder.ContinueRecording());
            Thread.Sleep(500);

            Assert.True(pFBRecorder.PauseRecording());
            Assert.True(pFBRecorder.IsRecordingPaused());
            // A second pause fails while the recording is already paused.
            Assert.False(pFBRecorder.PauseRecording());
            Thread.Sleep(1000);

            Assert.True(pFBRecorder.ContinueRecording());
            Assert.False(pFBRecorder.IsRecordingPaused());
            Thread.Sleep(500);
            pFBRecorder.StopRecording();
            Assert.False(pFBRecorder.IsRecording());
            // After Stop, Continue fails as well.
            Assert.False(pFBRecorder.ContinueRecording());

            // Only the two unpaused half-seconds are recorded.
            Assert.InRange(VideoTrack(sFile).i64FramesCount, 16, 24);
        }

        [Fact]
        public void MergingTwoRecordingsGivesOneFileWithBoth()
        {
            string sFirst = Path.Combine(sFolder, "1.mp4");
            string sSecond = Path.Combine(sFolder, "2.mp4");
            string sMerged = Path.Combine(sFolder, "m.mp4");
            Record(Settings(sFirst, 0, 0, 32, 32, 10), 500);
            Record(Settings(sSecond, 0, 0, 32, 32, 10), 500);
            // The merged file must hold exactly the sum of both sources' frames.
            long i64Frames = VideoTrack(sFirst).i64FramesCount + VideoTrack(sSecond).i64FramesCount;

            List<long> listProgress = new List<long>();
            Assert.True(TFBMP4ToolsCore.MergeMP4Files(new List<string> { sFirst, sSecond }, sMerged, 3, (i64Current, i64Total) => { listProgress.Add(i64Current); return true; }));

            Assert.Equal(i64Frames, VideoTrack(sMerged).i64FramesCount);
            // With two files, the callback reports 0, 1 and 2 files done, in that order.
            Assert.Equal(new List<long> { 0, 1, 2 }, listProgress);
        }

        private static byte[] FirstFrame(string sFilename)
        {
            int i32Width, i32Height;
            return FBEngine.Engine.GetVideoFrame(sFilename, 0, 0, out i32Width, out i32Height);
        }

        [Fact]
        public void ARecordingReleasesItsFileAndStartsWithoutTheBlurAreasOfTheLast()
        {
            // The standby recording: initialised twice, never started, then the recorder goes.
            string sStandby = Path.Combine(sFolder, "s.mp4");
            TFBRecorderSettingsCore s = Settings(sStandby, 0, 0, 32, 32, 10);
            s.bWriteRecoveryInfo = true;
            // Disposing the standby recorder at the end of the using block must release the file
            // it created, even though recording never started.
            using (TFBRecorderCore pStandby = new TFBRecorderCore(pFBGlobalData))
            {
                Assert.True(pStandby.InitRecording(s));
                Assert.True(pStandby.InitRecording(s));
            }
            // Opening with FileShare.None only succeeds if no handle to the file is left open.
            using (new FileStream(sStandby, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
            }
            // With bWriteRecoveryInfo set, no recovery file may remain after a recording that was
            // never started.
            Assert.False(File.Exists(sStandby + ".recovery"));

            // The screen pattern's blue is x, so a blurred row has one blue across the area.
            string sFirst = Path.Combine(sFolder, "b1.mp4");
            string sSecond = Path.Combine(sFolder, "b2.mp4");
            Assert.True(pFBRecorder.InitRecording(Settings(sFirst, 0, 0, 32, 32, 10)));
            // The 16×16 area at the origin covers both bytes compared below, byte 0 and byte 8 *
            // 4, within the 32×32 region.
            Assert.True(pFBRecorder.TestAndAddAreaToBeBlurred(0, 0, 16, 16) >= 0);
            Assert.True(pFBRecorder.StartRecording());
            Thread.Sleep(300);
            pFBRecorder.StopRecording();
            // The second recording adds no area, so it shows whether the first recording's area is
            // still active.
            Record(Settings(sSecond, 0, 0, 32, 32, 10), 300);

            // Inside the blurred area, the two compared bytes of the first frame match.
            Assert.Equal(FirstFrame(sFirst)[0], FirstFrame(sFirst)[8 * 4]);
            // Without a blur area, the same two bytes differ, which shows that the area was not
            // carried into the new recording.
            Assert.NotEqual(FirstFrame(sSecond)[0], FirstFrame(sSecond)[8 * 4]);
        }
    }
}
