/*
 * Tests importing a video as a record, exporting parts of it as movie and GIF with the editor
 * core, and formatting sizes. The constructor writes the source through FBEngine.AviWriter, and
 * every test opens that file. XDG_DATA_HOME points under the test's own folder, which Dispose
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using FBEditorCore;
using FBMediaInfoCore;
using FBUtils;
using Xunit;

namespace FBRecorder.Tests
{
    /// <summary>
    /// The videos window's import and the video editor's export (002 FBEditorCore.TFBEditorCore,
    /// which VideoEditControl calls). The source is a 2 s, 64x48, 10 fps video with 8 kHz stereo
    /// sound in the engine's container.
    /// </summary>
    public class VideosTests : IDisposable
    {
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string folder = Path.Combine(Path.GetTempPath(), "VideosTests_" + Guid.NewGuid().ToString("N"));
        readonly string source;

        public VideosTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Directory.CreateDirectory(folder);
            source = Path.Combine(folder, "source.mp4");
            using (var w = new FBEngine.AviWriter(source,
                new List<FBEngine.AviVideoFormat> { new FBEngine.AviVideoFormat { Width = 64, Height = 48, FpsNum = 10, FpsDen = 1 } },
                new List<FBEngine.AviAudioFormat> { new FBEngine.AviAudioFormat { SampleRate = 8000, Channels = 2 } }))
            {
                // 20 frames at 10 fps make 2 s. Each frame comes with 800 samples per channel,
                // which is 0.1 s at 8000 Hz, so the audio also lasts 2 s.
                for (int i = 0; i < 20; i++)
                {
                    // Four bytes for each of the 64 * 48 pixels, all zero.
                    w.WriteVideoFrame(0, new byte[64 * 48 * 4]);
                    // 800 samples for each of the two channels.
                    w.WriteAudio(0, new short[800 * 2]);
                }
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ImportedVideoBecomesARecordWithItsDurationSizeAndFps()
        {
            var rec = new FBRecordInfo { Path = source };
            // CreateCache reads the file and fills in duration, size and frame rate. The doubles
            // are compared to 6 decimal places.
            rec.CreateCache();
            Assert.Equal(2.0, rec.Duration, 6);
            Assert.Equal(64, rec.Width);
            Assert.Equal(48, rec.Height);
            Assert.Equal(10.0, rec.FPS, 6);
        }

        [Fact]
        public void SizeIsShownInTheUnitOfTheWhole()
        {
            // The invariant culture makes the decimal separator a point.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // With 0 as the second argument, the unit follows the value itself: 1536 / 1024 = 1.5
            // KB.
            Assert.Equal("512 B", TFBEditorCore.GetSizeFormatted(512, 0));
            Assert.Equal("1.5 KB", TFBEditorCore.GetSizeFormatted(1536, 0));
            Assert.Equal("2.0 MB", TFBEditorCore.GetSizeFormatted(2L << 20, 0));
            Assert.Equal("3.0 GB", TFBEditorCore.GetSizeFormatted(3L << 30, 0));
            // With a whole of 1 MiB the unit is MB, so 512 KiB shows as 0.5 MB.
            Assert.Equal("0.5 MB", TFBEditorCore.GetSizeFormatted(512 << 10, 1L << 20));
        }

        [Fact]
        public void ExportedSelectionHasTheSelectionsDurationAndTheSourcesSize()
        {
            var editor = new TFBEditorCore();
            Assert.True(editor.Open(source));
            var path = Path.Combine(folder, "part.mp4");
            // The selection runs from 0.5 to 1.5 s, which is 1 s or 10 frames at 10 fps. The
            // output's first box type, at bytes 4 to 7, must be "ftyp".
            Assert.True(editor.SaveMovie(path, null, 0.5, 1.5, false, null));
            Assert.Equal("ftyp", Encoding.ASCII.GetString(File.ReadAllBytes(path), 4, 4));
            using (var info = TFBMediaInformationCore.ReadMediaInformation(path, null))
            {
                Assert.Equal(10, info.VideoTracks[0].i64FramesCount);
                Assert.Equal(1.0, info.VideoTracks[0].dDurationSec, 6);
                Assert.Equal(64, info.VideoTracks[0].i32Width);
                Assert.Equal(48, info.VideoTracks[0].i32Height);
                Assert.Equal(1.0, info.AudioTracks[0].dDurationSec, 6);
            }
            // a video of another container is exported too
            Assert.True(editor.Open(path));
            var again = Path.Combine(folder, "again.avi");
            Assert.True(editor.SaveMovie(again, null, 0, 1, false, null));
            using (var info = TFBMediaInformationCore.ReadMediaInformation(again, null))
            {
                Assert.Equal(10, info.VideoTracks[0].i64FramesCount);
                Assert.Equal(64, info.VideoTracks[0].i32Width);
                Assert.Equal(1.0, info.AudioTracks[0].dDurationSec, 6);
            }
        }

        [Fact]
        public void ExportedGIFHasTheChosenHeightAndTheSourcesProportions()
        {
            var editor = new TFBEditorCore();
            Assert.True(editor.Open(source));
            var path = Path.Combine(folder, "part.gif");
            // The GIF header stores width and height as little-endian 16-bit values at offsets 6
            // and 8. A height of 24 keeps the 64:48 proportion, giving a width of 64 * 24 / 48 =
            // 32.
            Assert.True(editor.SaveGIF(path, 24, 5, 0, 1, false, null));
            var bytes = File.ReadAllBytes(path);
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(bytes, 0, 6));
            Assert.Equal(32, BitConverter.ToInt16(bytes, 6));
            Assert.Equal(24, BitConverter.ToInt16(bytes, 8));
        }

        [Fact]
        public void EmptySelectionOrCancelSavesNothing()
        {
            var editor = new TFBEditorCore();
            Assert.True(editor.Open(source));
            // A start equal to the end is an empty selection. The progress callback returns false
            // from the fifth step on, which cancels the save. The GIF range 2 to 3 starts at the 2
            // s end of the source.
            Assert.False(editor.SaveMovie(Path.Combine(folder, "empty.mp4"), null, 1.5, 1.5, false, null));
            Assert.False(editor.SaveMovie(Path.Combine(folder, "cancelled.mp4"), null, 0, 2, false, (current, total) => current < 5));
            Assert.False(editor.SaveGIF(Path.Combine(folder, "empty.gif"), 24, 5, 2, 3, false, null));
        }
    }
}
