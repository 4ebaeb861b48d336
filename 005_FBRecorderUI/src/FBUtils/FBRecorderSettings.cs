/*
 * Holds the recorder's settings as public fields that Json.NET writes to and reads from one file
 * in the settings folder, each field's initializer being its default. It also manages a folder of
 * the user's webcam background images beside that file. Load returns a settings object in every
 * case. When the stored file exists but cannot be read, Load marks the returned object so that
 * Save(true) will not overwrite the file with defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using BBLogLibraryCore;
using FBRecorderCore;
using FBTypesCore;
using Newtonsoft.Json;

namespace FBUtils
{
    /// <summary>
    /// Names used two ways are one value: EntireScreen is Fullscreen, SelectWindow is Window and
    /// SelectRegion is CustomSize.
    /// </summary>
    public enum FBRecordingAreaMode
    {
        Fullscreen = 0,
        EntireScreen = Fullscreen,
        Window = 1,
        SelectWindow = Window,
        CustomSize = 2,
        SelectRegion = CustomSize,
    }

    /// <summary>
    /// FullScreen and FullMonitor are one value.
    /// </summary>
    public enum FBWebcamSizeMode
    {
        Large = 0,
        FullScreen = 1,
        FullMonitor = FullScreen,
    }

    /// <summary>
    /// The recorder's own settings, stored as JSON in the settings folder.
    /// </summary>
    public class FBRecorderSettings
    {
        /// <summary>
        /// False when a stored file exists but could not be read, so Save(true) leaves it alone.
        /// </summary>
        bool loaded = true;

        /// <summary>
        /// Also anchors the backgrounds folder, which sits in the same folder as this file.
        /// </summary>
        const string FileName = "FBRecorderSettings.json";
        const string BackgroundsFolder = "Backgrounds";

        /// <summary>
        /// Default save folder: a folder named FBConst.AppNameLongNS under the user's Videos
        /// folder; a stored value replaces it.
        /// </summary>
        public string SavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), FBConst.AppNameLongNS);
        public string RecordingDisplay;
        public FBRecordingAreaMode RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
        public Int32Rect RegionRect;
        public int FPS;
        public bool ScreenCaptureEnabled = true;
        public bool ScreenCaptureTrackPerMonitor;
        public TFBCaptureModeCore ScreenCaptureMode;
        public TFBGraphicsManagerTypeCore PreferredD3DEngine = TFBGraphicsManagerTypeCore.Unknown;
        public TFBVideoEncoderTypeCore VideoEncoderType;
        public string VideoEncoderName;
        public bool IsVideoEncoderHardware;
        public int VideoEncoderQuality = 70;
        public bool AutoTrimmingEnabled;
        public int AutoTrimmingMinutes = 10;
        public bool RecordMouseCursor = true;
        public bool RecordMouseCursorAsTrack;
        public bool HighlightMouseClicks;
        public bool HighlightMouseCursor;
        public bool MixAudioEndpoints = true;
        public bool WriteRecoveryInfo = true;
        public bool SnapRegionDragging = true;
        public bool ShowCountdown = true;
        public bool HideToolbarFullscreen;
        public bool ShowRecordNotification = true;
        public bool DebugParametersViewerEnabled;

        public bool AudioMicEnabled = true;
        public string AudioMicEndpoint = "";
        public bool AudioMicIsASIO;
        public bool AudioMicRemoveNoise;
        public int AudioMicVolumeGainPercents;
        public int AudioAsioVolumePercents = 100;
        public bool AudioPCEnabled = true;
        public string AudioPCEndpoint = "";
        public int AudioPCVolumePercents = 100;

        public bool VideoCaptureEnabled;
        public string VideoCaptureDevice;
        public int VideoCaptureStream;
        public bool VideoCaptureEnableHD;
        public bool VideoCaptureFlipImageHorz;
        public bool VideoCaptureFlipImageVert;
        public bool VideoCaptureTrackPerDevice;
        public Rect VideoCaptureRect;
        public FBWebcamSizeMode WebcamSizeMode = FBWebcamSizeMode.Large;
        public int VideoCaptureBackgroundType = -1;
        public string VideoCaptureBackgroundImageFileName;
        /// <summary>
        /// File names only, newest first since AddVideoCaptureBackgroundImage inserts at the front;
        /// GetVideoCaptureBackgroundImagePath turns one into a full path.
        /// </summary>
        public List<string> VideoCaptureBackgroundImages = new List<string>();
        public List<bool> VideoCaptureBackgroundPredfinedEnable = new List<bool>();

        public string HotkeyStartStop = "";
        public string HotkeyPauseResume = "";
        public string HotkeyRestart = "";
        public string HotkeyDiscard = "";
        public string HotkeySwitchWebcamFullscreen = "";

        public List<FBScheduledTask> ScheduledTasks = new List<FBScheduledTask>();

        /// <summary>
        /// The localhost port of the main window's websocket server.
        /// </summary>
        public int WebSocketPort = 8740;

        public static FBRecorderSettings Load()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBRecorderSettings settings = null;
            string path = FBSettings.GetPath(FileName);

            try
            {
                if (File.Exists(path))
                    settings = JsonConvert.DeserializeObject<FBRecorderSettings>(File.ReadAllText(path), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                // An unreadable file gives defaults marked not loaded, so Save(true) keeps the
                // file rather than overwrite the stored settings with defaults.
                settings = new FBRecorderSettings { loaded = false };
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            // No file, or a file holding JSON null, gives plain defaults that Save may write.
            return settings ?? new FBRecorderSettings();
        }

        /// <summary>
        /// Writes the file. With checkLoad, a stored file that Load could not read is kept.
        /// </summary>
        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, checkLoad: {0}", checkLoad);

            // With checkLoad false the file is written even over one that Load could not read.
            if (checkLoad && !loaded)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not loaded");
                return;
            }

            string path = FBSettings.GetPath(FileName);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Errors are logged and not thrown, so the caller is not told of a failed save.
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The user's webcam backgrounds are kept by file name in a folder of the settings.
        /// </summary>
        public string GetVideoCaptureBackgroundImagePath(string name)
        {
            // A null name gives the folder path itself, since Path.Combine with an empty last part
            // returns the folder.
            return Path.Combine(Path.GetDirectoryName(FBSettings.GetPath(FileName)), BackgroundsFolder, name ?? "");
        }

        /// <summary>
        /// Copies the image into the backgrounds folder under a name of its own and puts it first
        /// in the list.
        /// </summary>
        public bool AddVideoCaptureBackgroundImage(string src)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, src: {0}", src);

            try
            {
                // Example: "photo.png" becomes 32 hex digits plus ".png", so copies of one source
                // do not collide, and File.Copy, which does not overwrite, finds no file at dst.
                string name = Guid.NewGuid().ToString("N") + Path.GetExtension(src);
                string dst = GetVideoCaptureBackgroundImagePath(name);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                File.Copy(src, dst);
                // Inserted only after the copy succeeds; the list change lasts beyond this object
                // only once Save writes it.
                VideoCaptureBackgroundImages.Insert(0, name);
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                return false;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return true;
        }

        public void RemoveVideoCaptureBackgroundImage(string name)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, name: {0}", name);

            // Removed from the list before the delete, so the entry goes even if the file cannot
            // be deleted; File.Delete does not throw for a missing file.
            VideoCaptureBackgroundImages.Remove(name);

            try
            {
                File.Delete(GetVideoCaptureBackgroundImagePath(name));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
