/*
 * Exercises the list of recordings and single records: copying under a free name, removing,
 * renaming, building wave data from a recorded tone, id uniqueness, and saving and loading the
 * list. Each test points XDG_DATA_HOME at a "data" subfolder of its own temporary folder. The
 * Record helper writes a text video file and its first wave data file into a "videos" subfolder
 * beside it, so copies, renames and deletes can be checked on disk. The tone test records for one
 * second through the recorder core and then reads the peaks back.
 */
using System;
using System.IO;
using System.Threading;
using FBMediaInfoCore;
using FBRecorderCore;
using FBTypesCore;
using FBUtils;
using Xunit;

namespace FBRecorder.Tests
{
    /// <summary>
    /// The recorder's list of recordings (005 FBUtils.FBRecordsList). The data folder is a
    /// temporary folder of its own (XDG_DATA_HOME is where Mono puts the local application data).
    /// </summary>
    public class RecordsListTests : IDisposable
    {
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        readonly string folder = Path.Combine(Path.GetTempPath(), "RecordsListTests_" + Guid.NewGuid().ToString("N"));

        public RecordsListTests()
        {
            // Only the "data" subfolder becomes the data home, and the videos sit beside it, so
            // the single recursive delete in Dispose removes both.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            Directory.CreateDirectory(Path.Combine(folder, "videos"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A record with its video file and one wave data file on disk.
        /// </summary>
        FBRecordInfo Record(string name)
        {
            // The files hold short text rather than media, and the tests only compare contents.
            // Duration, Width and Height are values a copy must carry over.
            var rec = new FBRecordInfo { Path = Path.Combine(folder, "videos", name + ".avi"), Title = name, Duration = 12.5, Width = 640, Height = 480 };
            File.WriteAllText(rec.Path, "video " + name);
            // Index 0 names the first wave data file for the path. Writing it lets the tests check
            // that copy, remove and rename handle it together with the video.
            File.WriteAllText(FBRecordInfo.GetWaveFormFilePath(0, rec.Path), "wave " + name);
            return rec;
        }

        [Fact]
        public void CopyAddsACopyOfTheFileUnderAFreeName()
        {
            var list = new FBRecordsList();
            var rec = Record("Recording");
            list.Files.Add(rec);
            var saveFolder = Path.Combine(folder, "saved");

            // Both copies ask for the same name: the first gets "Copy.avi", and the second finds
            // that taken and gets "Copy 2.avi".
            var id1 = list.Copy(rec.Id, saveFolder, "Copy");
            var id2 = list.Copy(rec.Id, saveFolder, "Copy");

            // The original plus two copies makes three entries.
            Assert.Equal(3, list.Files.Count);
            var copy1 = list.Files.Find(x => x.Id == id1);
            var copy2 = list.Files.Find(x => x.Id == id2);
            Assert.Equal(Path.Combine(saveFolder, "Copy.avi"), copy1.Path);
            Assert.Equal(Path.Combine(saveFolder, "Copy 2.avi"), copy2.Path);
            Assert.Equal("video Recording", File.ReadAllText(copy2.Path));
            Assert.Equal("wave Recording", File.ReadAllText(FBRecordInfo.GetWaveFormFilePath(0, copy2.Path)));
            Assert.Equal(rec.Duration, copy2.Duration);
            Assert.True(copy2.New);

            // An unknown id gives null, and so does a record whose video file has been deleted.
            // Neither adds an entry, so the count stays at three.
            Assert.Null(list.Copy(Guid.NewGuid().ToString(), saveFolder, "None"));
            File.Delete(rec.Path);
            Assert.Null(list.Copy(rec.Id, saveFolder, "Gone"));
            Assert.Equal(3, list.Files.Count);
        }

        [Fact]
        public void RemoveDropsTheRecordAndItsWaveDataButNotTheVideo()
        {
            var list = new FBRecordsList();
            var rec = Record("Recording");
            var other = Record("Other");
            list.Files.Add(rec);
            list.Files.Add(other);

            list.Remove(rec.Id);

            Assert.Equal(new[] { other }, list.Files);
            // Remove deletes the removed record's wave data file but leaves its video on disk, and
            // the other record's wave data is untouched.
            Assert.False(File.Exists(FBRecordInfo.GetWaveFormFilePath(0, rec.Path)));
            Assert.True(File.Exists(rec.Path));
            Assert.True(File.Exists(FBRecordInfo.GetWaveFormFilePath(0, other.Path)));
        }

        [Fact]
        public void RenameFileMovesTheVideoAndItsWaveData()
        {
            var rec = Record("Recording");
            var oldPath = rec.Path;

            // The new name is given without an extension, and the path keeps its folder and
            // ".avi".
            Assert.True(rec.RenameFile("Renamed"));

            Assert.Equal(Path.Combine(folder, "videos", "Renamed.avi"), rec.Path);
            Assert.Equal("video Recording", File.ReadAllText(rec.Path));
            Assert.Equal("wave Recording", File.ReadAllText(FBRecordInfo.GetWaveFormFilePath(0, rec.Path)));
            Assert.False(File.Exists(oldPath));
            Assert.False(File.Exists(FBRecordInfo.GetWaveFormFilePath(0, oldPath)));

            // A name taken by another file fails and leaves the record as it was.
            var other = Record("Other");
            Assert.False(rec.RenameFile("Other"));
            Assert.Equal(Path.Combine(folder, "videos", "Renamed.avi"), rec.Path);
            // The failed rename must not overwrite the other file's content.
            Assert.Equal("video Other", File.ReadAllText(other.Path));
        }

        [Fact]
        public void WaveDataOfARecordingFollowsItsTone()
        {
            var rec = new FBRecordInfo { Path = Path.Combine(folder, "videos", "Tone.avi") };
            using (var globalData = new TFBGlobalDataCore())
            using (var recorder = new TFBRecorderCore(globalData))
            {
                // The settings ask for a 32x32 screen region at 10 fps (the tuple 10/1), using the
                // first H.264 encoder and the first AAC encoder found, with one audio device whose
                // id is "mic". Index 0 throws if no encoder of that kind is listed.
                var s = new TFBRecorderSettingsCore();
                s.bRecordScreen = true;
                s.sRecordingFilename = rec.Path;
                s.i32RegionRight = 32;
                s.i32RegionBottom = 32;
                s.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>(10, 1);
                s.FBVideoEncoderParametersCore.EncoderInfo = TFBVideoEncoderParametersCore.EnumerateH264Encoders(false)[0];
                s.FBRecorderAudioSettingsCore.FBAudioEncoderParametersCore.EncoderInfo = TFBAudioEncoderParametersCore.EnumerateAACEncoders()[0];
                s.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(new TFBAudioDeviceDescriptionCore { sDeviceId = "mic" });
                Assert.True(recorder.InitRecording(s));
                Assert.True(recorder.StartRecording());
                // About one second of recording before the stop. The using blocks dispose the
                // recorder and the global data before the file is read.
                Thread.Sleep(1000);
                recorder.StopRecording();
            }

            // Reads the recorded file and writes wave data file 0 for its path.
            rec.CreateWaveDataFromFile();

            double duration;
            using (var info = TFBMediaInformationCore.ReadMediaInformation(rec.Path, null))
                duration = info.AudioTracks[0].dDurationSec;
            var data = File.ReadAllBytes(FBRecordInfo.GetWaveFormFilePath(0, rec.Path));
            // The wave data file is raw floats. BlockCopy copies its bytes into a float array, one
            // peak per sizeof(float), which is 4 bytes.
            var peaks = new float[data.Length / sizeof(float)];
            Buffer.BlockCopy(data, 0, peaks, 0, data.Length);
            // There is one peak per WaveFormFileRatio seconds of audio, so the count is the
            // truncated quotient or one less. For example, 1.0 s with a ratio of 0.01 allows 99 or
            // 100 peaks.
            Assert.InRange(peaks.Length, (int)(duration / FBRecordInfo.WaveFormFileRatio) - 1, (int)(duration / FBRecordInfo.WaveFormFileRatio));
            // The stand-in's microphone is a sine of amplitude 0.1.
            Assert.All(peaks, p => Assert.InRange(p, 0.09f, 0.11f));
        }

        [Fact]
        public void EveryNewRecordStartsASequenceOfItsOwn()
        {
            var a = new FBRecordInfo();
            var b = new FBRecordInfo();

            // Each constructor call yields a new Id and a new SequenceId.
            Assert.NotEqual(a.Id, b.Id);
            Assert.NotEqual(a.SequenceId, b.SequenceId);
        }

        [Fact]
        public void SavedListLoadsBack()
        {
            var list = new FBRecordsList();
            var rec = Record("Recording");
            rec.Status = FBRecordStatus.Saved;
            rec.CreationTime = new DateTime(2030, 1, 2, 3, 4, 5);
            list.Files.Add(rec);

            // Save writes under the data home and the static Load builds a new list from it, so
            // the comparisons cover what was persisted.
            list.Save();
            var loaded = FBRecordsList.Load();

            var back = Assert.Single(loaded.Files);
            Assert.Equal(rec.Id, back.Id);
            Assert.Equal(rec.SequenceId, back.SequenceId);
            Assert.Equal(rec.Path, back.Path);
            Assert.Equal(FBRecordStatus.Saved, back.Status);
            Assert.Equal(rec.CreationTime, back.CreationTime);
        }
    }
}
