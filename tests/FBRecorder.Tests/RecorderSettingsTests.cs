/*
 * Checks that recorder settings survive a save and load round trip, and that background images are
 * copied into the settings folder and removed from it. Each test instance points XDG_DATA_HOME at
 * a new temporary folder in its constructor. Dispose puts back the old value and deletes that
 * folder, so whatever Load reads and Save writes stays apart from the user's data and from other
 * test instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using FBUtils;
using Xunit;

namespace FBRecorder.Tests
{
    /// <summary>
    /// The recorder's settings (005 FBUtils.FBRecorderSettings), in a data folder of their own.
    /// </summary>
    public class RecorderSettingsTests : IDisposable
    {
        /// <summary>
        /// Read when the instance is built, before the constructor replaces the variable. It may be
        /// null, and setting null back in Dispose removes the variable.
        /// </summary>
        readonly string oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every instance gets a folder name
        /// of its own.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "RecorderSettingsTests_" + Guid.NewGuid().ToString("N"));

        public RecorderSettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
            // The folder exists only if the code under test wrote into it, so the check comes
            // before the delete. The recursive flag removes saved settings and copied images
            // together.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            var settings = FBRecorderSettings.Load();
            settings.SavePath = "/videos";
            settings.RecordingAreaMode = FBRecordingAreaMode.CustomSize;
            settings.RegionRect = new Int32Rect(10, 20, 640, 480);
            settings.FPS = 25;
            settings.AudioPCEnabled = false;
            settings.VideoCaptureRect = new Rect(1, 2, 3, 4);
            settings.WebcamSizeMode = FBWebcamSizeMode.FullScreen;
            settings.HotkeyStartStop = "Ctrl+Shift+F9";
            settings.VideoCaptureBackgroundPredfinedEnable = new List<bool> { true, false };
            settings.ScheduledTasks.Add(new FBScheduledTask { Name = "Task", EndTime = new DateTime(2030, 1, 1, 10, 0, 0), FinishAction = FBScheduledTaskEnd.SleepComputer, RegionRect = new Int32Rect(0, 0, 320, 240) });

            settings.Save(false);
            // A second Load call reads the values back, so each assertion below compares a
            // persisted field with what was set above, including the nested scheduled task.
            var loaded = FBRecorderSettings.Load();

            Assert.Equal("/videos", loaded.SavePath);
            Assert.Equal(FBRecordingAreaMode.CustomSize, loaded.RecordingAreaMode);
            Assert.Equal(new Int32Rect(10, 20, 640, 480), loaded.RegionRect);
            Assert.Equal(25, loaded.FPS);
            Assert.False(loaded.AudioPCEnabled);
            Assert.Equal(new Rect(1, 2, 3, 4), loaded.VideoCaptureRect);
            Assert.Equal(FBWebcamSizeMode.FullScreen, loaded.WebcamSizeMode);
            Assert.Equal("Ctrl+Shift+F9", loaded.HotkeyStartStop);
            Assert.Equal(new List<bool> { true, false }, loaded.VideoCaptureBackgroundPredfinedEnable);
            var task = Assert.Single(loaded.ScheduledTasks);
            Assert.Equal("Task", task.Name);
            Assert.Equal(FBScheduledTaskEnd.SleepComputer, task.FinishAction);
            Assert.Equal(new Int32Rect(0, 0, 320, 240), task.RegionRect);
        }

        [Fact]
        public void BackgroundImagesAreKeptInTheSettingsFolder()
        {
            var settings = FBRecorderSettings.Load();
            var src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllText(src, "image");
            settings.VideoCaptureBackgroundImages.Add("older.png");

            // The source is deleted on the next line, yet its content is still read back
            // afterwards. This shows the image is held in the settings folder and not referenced
            // at its source path.
            Assert.True(settings.AddVideoCaptureBackgroundImage(src));
            File.Delete(src);

            // Index 0 holds the new image even though "older.png" was added first, so the add puts
            // the new name at the front of the list.
            var name = settings.VideoCaptureBackgroundImages[0];
            Assert.Equal(2, settings.VideoCaptureBackgroundImages.Count);
            Assert.Equal("image", File.ReadAllText(settings.GetVideoCaptureBackgroundImagePath(name)));

            settings.RemoveVideoCaptureBackgroundImage(name);
            Assert.Equal(new List<string> { "older.png" }, settings.VideoCaptureBackgroundImages);
            Assert.False(File.Exists(settings.GetVideoCaptureBackgroundImagePath(name)));

            // The source file no longer exists, so adding it again returns false.
            Assert.False(settings.AddVideoCaptureBackgroundImage(src));
        }
    }
}
