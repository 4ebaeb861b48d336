/*
 * Handles the main window's close, load and render events and builds the core recorder settings
 * for video and audio from the user's stored settings. Closing either cancels or tears down
 * timers, recording, side windows and hotkeys, and Closed then runs the final cleanup. Loaded
 * caches the tray menu items and, on autostart, centres the window before hiding it to the tray.
 * ContentRendered starts the webcam preview, region frame and scheduler timer.
 * InitRecorderSettingsVideo and InitRecorderSettingsAudio fill one TFBRecorderSettingsCore, with
 * an active scheduled task overriding the recording area and the audio enable flags.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using FBRecorderCore;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Management;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using FBUtils;
using System.Windows.Media.Effects;
using System.Net.NetworkInformation;
using BBLogLibraryCore;
using PrideVex;
using System.Text.RegularExpressions;
using FBTypesCore;

namespace FBRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Once a close has passed this check, windowClosing stays true, so any later Closing
            // event is cancelled instead of repeating the teardown below.
            if (!CanClose() || windowClosing)
            {
                e.Cancel = true;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
            }
            else
            {
                windowClosing = true;

                // The timer started in ContentRendered is stopped first so its ticks cannot run
                // while recording stops and panels close.
                timerSchedulerAndAutoTrimming.Stop();

                // Recording is stopped while the window and its panels still exist.
                if (pFBRecorder.IsRecording())
                    StopRecordingUI(false, false);

                // videosWindow, notifyPanel and sidePanel are null-checked, but regionFrame is
                // used directly, so it must already exist whenever the window can close.
                if (videosWindow != null)
                    videosWindow.Close();

                regionFrame.DoClose();

                if (notifyPanel != null)
                    notifyPanel.DoClose();

                if (sidePanel != null)
                    sidePanel.DoClose();

                UnregisterHotkeys();

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            }
        }


        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            DoOnWindowClose();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// EnsureHandle creates the native window handle if needed, so the monitor can be found
        /// even before the window is first shown.
        /// </summary>
        internal Forms.Screen CurrentMonitor
        {
            get
            {
                return Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle());
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The tray menu lives in the window resources, so its items are found by name here;
            // any missing name leaves that field null.
            contextMenuTrayIcon = Resources["contextMenuTrayIcon"] as ContextMenu;
            trayShowFlashBack = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayShowFlashBack") as MenuItem;
            trayStartRecording = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayStartRecording") as MenuItem;
            trayStopRecording = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayStopRecording") as MenuItem;
            trayExit = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayExit") as MenuItem;

            // On autostart the window is centred in WPF units on its monitor; for example, a 1280
            // wide monitor area at Left 0 and an 800 wide window give Left = 0 + (1280 - 800) / 2
            // = 240.
            if (app.IsAutostarted)
            {
                var currentScreen = CurrentMonitor;
                var screenSizeWPF = BBUtils.PixelsToWPF(currentScreen, new Rect(currentScreen.Bounds.Left, currentScreen.Bounds.Top, currentScreen.Bounds.Width, currentScreen.Bounds.Height));
                Left = screenSizeWPF.Left + (screenSizeWPF.Width - ActualWidth) / 2;
                Top = screenSizeWPF.Top + (screenSizeWPF.Height - ActualHeight) / 2;

                // The position is set before hiding so the window reappears centred when restored
                // from the tray.
                HideToTray();

                WindowState = WindowState.Minimized;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The webcam preview starts only after the first render, and the timer starts last,
            // after contentRendered is set and any license message is shown.
            if (app.recorderSettings.VideoCaptureEnabled)
                StartWebcamPreview();

            regionFrame.SetVisible(true);

            contentRendered = true;

            ShowFullLicenseMessageIfNeeded();

            timerSchedulerAndAutoTrimming.Start();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }




        /// <summary>
        /// Builds an audio device description with optional volume and noise-reduction filters,
        /// returning null when no matching endpoint exists. An empty endpoint selects the default
        /// device, where a mic matches any non-Render type and PC audio matches only Render;
        /// otherwise the device id must match exactly.
        /// </summary>
        TFBAudioDeviceDescriptionCore CreateAudioEndpointDesc(string endpoint, bool isMic, int volume = 100, bool noiseReduction = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter {0}", endpoint);

            var listEndpoints = TFBRecorderCore.EnumerateAudioOutputs();

            TFBAudioDeviceDescriptionCore endpointRequested;
            if (string.IsNullOrEmpty(endpoint))
                endpointRequested = listEndpoints.FirstOrDefault(x => x.bDefault && (isMic ? x.FBAudioDeviceType != TFBAudioDeviceTypeCore.Render : x.FBAudioDeviceType == TFBAudioDeviceTypeCore.Render));
            else
                endpointRequested = listEndpoints.FirstOrDefault(x => x.sDeviceId == endpoint);

            if (endpointRequested == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, unable to find enpoint");
                return null;
            }

            TFBAudioDeviceDescriptionCore desc = endpointRequested.Clone();

            // A volume of 100 adds no filter. A negative volume takes the endpoint's current
            // level. Any other value is applied as given, so a mic gain of 20 yields a 120 percent
            // filter.
            if (volume != 100)
            {
                var paramsVolume = new TFBAudioFilterParametersCore();
                paramsVolume.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = (int)AudioFilterIdentifierCore.Volume;
                if (volume < 0)
                    volume = endpointRequested.i32AudioEndpointVolumeLevelPercents;
                paramsVolume.dictParameters[TFBAudioFilterParametersCore.key_volume_level_percents_core] = volume;

                desc.listFBAudioFilterParametersCore.Add(paramsVolume);
            }

            if (noiseReduction)
            {
                // Noise reduction always uses model 1 and a rate of 10.0; neither comes from user
                // settings.
                var paramsNR = new TFBAudioFilterParametersCore();
                paramsNR.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = (int)AudioFilterIdentifierCore.NoiseReduction;
                paramsNR.dictParameters[TFBAudioFilterParametersCore.key_denoise_rnn_model_core] = 1;
                paramsNR.dictParameters[TFBAudioFilterParametersCore.key_noise_reduction_rate_core] = 10.0;
                desc.listFBAudioFilterParametersCore.Add(paramsNR);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result {0}", desc);
            return desc;
        }

        /// <summary>
        /// The title embeds the time with underscores because colons are not allowed in Windows
        /// file names. If that path exists or equals excludePath, " #1", " #2" and so on are tried
        /// in turn. For example, if "T.mp4" exists, the loop tries "T #1.mp4", then "T #2.mp4",
        /// until a free path is found.
        /// </summary>
        string GetNextVideoPath(string excludePath = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string sVideoTitle = string.Format(Properties.Resources.Default_Video_Title, DateTime.Now.ToString("MMM d, yyyy HH_mm_ss"));
            string videoPath = Path.Combine(app.recorderSettings.SavePath, sVideoTitle + ".mp4");
            int i = 1;
            while (videoPath == excludePath || File.Exists(videoPath))
            {
                videoPath = Path.Combine(app.recorderSettings.SavePath, string.Format("{0} #{1}.mp4", sVideoTitle, i));
                ++i;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", videoPath);
            return videoPath;
        }

        /// <summary>
        /// Returns the date-only title when no record has exactly that title; otherwise one more
        /// than the highest existing " #n" suffix, and at least 1.
        /// </summary>
        string GetNextVideoTitle()
        {
            string sVideoTitle = string.Format(Properties.Resources.Default_Video_Title, DateTime.Now.ToString("MMM d, yyyy"));

            var curFilesList = app.recordsList.Files;
            if (!curFilesList.Any(x => x.Title == sVideoTitle))
                return sVideoTitle;

            int i = 1;

            // The title is followed by " #" and digits to the end of the string, so for titles
            // "T", "T #1" and "T #4" the result is "T #5".
            var regex = new Regex(string.Format(@"^{0}(?<index>\d+)$", sVideoTitle + " #"), RegexOptions.Compiled);
            foreach (var vr in curFilesList)
            {
                foreach (var match in regex.Matches(vr.Title))
                {
                    int n;
                    if(int.TryParse(((Match)match).Groups["index"].Value, out n))
                        i = Math.Max(i, n + 1);
                }
            }

            return sVideoTitle + " #" + i;
        }

        internal bool IsVideoCaptureAsSeparateTrack
        {
            get
            {
                // The webcam gets its own track when per-device tracks are requested, or when
                // screen capture is off and the webcam is the only video.
                return app.recorderSettings.VideoCaptureEnabled && (app.recorderSettings.VideoCaptureTrackPerDevice || !app.recorderSettings.ScreenCaptureEnabled);
            }
        }

        public TVideoEncoderInfoCore GetPreferredH264Encoder()
        { 
            // Whether the x264 executable exists is passed in, so selection can account for that
            // encoder's availability.
            return TFBVideoEncoderParametersCore.GetPreferredH264EncoderFromArray(videoEncoders, app.recorderSettings.VideoEncoderType, app.recorderSettings.VideoEncoderName, app.recorderSettings.IsVideoEncoderHardware, IsX264ExeExists());
        }

        /// <summary>
        /// Fills region, cursor highlighting, frame rate, quality and encoder. It returns
        /// NoVideoEncoder as soon as no usable encoder is found, leaving the earlier fields already
        /// set.
        /// </summary>
        private InitRecorderResult InitRecorderSettingsVideo(TFBRecorderSettingsCore FBRecorderSettingsCore, FBRecordInfo recordInfo)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            FBRecorderSettingsCore.bWriteRecoveryInfo = app.recorderSettings.WriteRecoveryInfo;

            // A scheduled task records the screen even when screen capture is off in the settings.
            FBRecorderSettingsCore.bRecordScreen = app.recorderSettings.ScreenCaptureEnabled || scheduledTaskRecording != null;
            FBRecorderSettingsCore.FBCaptureModeCore = app.recorderSettings.ScreenCaptureMode;
            FBRecorderSettingsCore.PreferableGraphicsEngineType = app.recorderSettings.PreferredD3DEngine;

            if (app.recorderSettings.HighlightMouseCursor)
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = cursorHighlightId;

            if (app.recorderSettings.HighlightMouseClicks)
            {
                if (mouseClickHighlightIds != null)
                {
                    // Left and right clicks share the same highlight images, and the cursor
                    // highlight is suppressed while a click highlight shows.
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.LeftMouseButton] = mouseClickHighlightIds;
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.RightMouseButton] = mouseClickHighlightIds;
                }
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseClickHighlightImageDelayMs = 100;
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive = false;
            }

            Int32Rect recordingRect;
            // A scheduled task supplies its own area mode, display and region instead of the
            // window's current selection.
            if (scheduledTaskRecording != null)
                recordingRect = GetRecordingAreaRectInternal(scheduledTaskRecording.RecordingAreaMode, 
                    scheduledTaskRecording.RecordingDisplay, 
                    scheduledTaskRecording.RegionRect);
            else
                recordingRect = GetRecordingAreaRect();

            // Width and height are rounded down to even numbers, so a 1365x767 area becomes
            // 1364x766, and Right and Bottom are computed from the rounded sizes.
            int resultWidth = recordingRect.Width;
            if (resultWidth % 2 > 0)
                --resultWidth;
            int resultHeight = recordingRect.Height;
            if (resultHeight % 2 > 0)
                --resultHeight;
            FBRecorderSettingsCore.i32RegionLeft = recordingRect.X;
            FBRecorderSettingsCore.i32RegionTop = recordingRect.Y;
            FBRecorderSettingsCore.i32RegionRight = recordingRect.X + resultWidth;
            FBRecorderSettingsCore.i32RegionBottom = recordingRect.Y + resultHeight;

            if (app.IsLicenseLimitedFor(FBLimitation.HDVideo))
            {
                // Trial version has limited video resolution functionality
                if (resultHeight > 720)
                {
                    recordInfo.LimitedSDMode = true;
                    // The output is scaled to 720 lines while keeping the aspect ratio; for
                    // example, 1366x768 gives 720 * 1.7786 = 1280.6, truncated to 1280, and an odd
                    // width is lowered by one.
                    var aspectRatio = ((double)resultWidth) / resultHeight;
                    FBRecorderSettingsCore.i32ResizedRegionWidth = (int)(720 * aspectRatio);
                    FBRecorderSettingsCore.i32ResizedRegionHeight = 720;
                    if (FBRecorderSettingsCore.i32ResizedRegionWidth % 2 > 0)
                        --FBRecorderSettingsCore.i32ResizedRegionWidth;
                    if (FBRecorderSettingsCore.i32ResizedRegionHeight % 2 > 0)
                        --FBRecorderSettingsCore.i32ResizedRegionHeight;
                }
            }

            FBRecorderSettingsCore.bCreateTrackPerVideoOutput = app.recorderSettings.ScreenCaptureTrackPerMonitor;

            // The frame rate is passed as a fraction with denominator 1, so 30 FPS becomes 30/1.
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>(app.recorderSettings.FPS, 1);
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.i32QualityLevel_min_1_max_100 = app.recorderSettings.VideoEncoderQuality;
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo = GetPreferredH264Encoder();
            if (FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo == null || FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.Unknown)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to find encoder");
                return InitRecorderResult.NoVideoEncoder;
            }

            if (FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.x264)
            {
                // The x264 encoder runs as an external executable, so its path must go into the
                // extended parameters.
                FBRecorderSettingsCore.FBVideoEncoderParametersCore.ExtendedParameters[TFBVideoEncoderParametersCore.key_x264exe_path_core] = GetX264ExePath();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");
            return InitRecorderResult.Success;
        }

        /// <summary>
        /// Adds mic and PC audio devices and their waveform files. It expects sRecordingFilename to
        /// be set already, because the waveform paths are derived from it.
        /// </summary>
        private void InitRecorderSettingsAudio(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var aacEncoders = TFBAudioEncoderParametersCore.EnumerateAACEncoders();
            // Only the first AAC encoder is used; if there is none, no audio devices are added and
            // only an error is logged.
            if (aacEncoders.Length > 0)
            {
                FBRecorderSettingsCore.FBRecorderAudioSettingsCore.FBAudioEncoderParametersCore.EncoderInfo = aacEncoders[0];
                // Only the enable flag comes from the scheduled task; the endpoint, volume and
                // noise settings always come from the app settings.
                if (scheduledTaskRecording == null && app.recorderSettings.AudioMicEnabled || 
                    scheduledTaskRecording != null && scheduledTaskRecording.AudioMicEnabled)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is enabled");

                    int volume = 100;
                    // ASIO input uses an absolute volume percent, while a normal endpoint uses 100
                    // plus the gain, so a gain of -30 gives 70.
                    if (app.recorderSettings.AudioMicIsASIO)
                    {
                        volume = app.recorderSettings.AudioAsioVolumePercents;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is ASIO, volume {0}", app.recorderSettings.AudioAsioVolumePercents);
                    }
                    else
                    {
                        volume += app.recorderSettings.AudioMicVolumeGainPercents;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is common endpoint, volume gain {0}", app.recorderSettings.AudioMicVolumeGainPercents);
                    }

                    var desc = CreateAudioEndpointDesc(app.recorderSettings.AudioMicEndpoint, true, volume, app.recorderSettings.AudioMicRemoveNoise);
                    // A missing device is logged and skipped, so recording can continue with the
                    // remaining audio.
                    if (desc != null)
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(desc);
                    else
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find audio mic");
                }
                if (scheduledTaskRecording == null && app.recorderSettings.AudioPCEnabled ||
                    scheduledTaskRecording != null && scheduledTaskRecording.AudioPCEnabled)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio PC is enabled, volume {0}", app.recorderSettings.AudioPCVolumePercents);

                    var desc = CreateAudioEndpointDesc(app.recorderSettings.AudioPCEndpoint, false, app.recorderSettings.AudioPCVolumePercents);
                    if (desc != null)
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(desc);
                    else
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find audio PC");
                }

                // When endpoints are mixed there is one audio track; otherwise each device gets
                // its own track.
                FBRecorderSettingsCore.bCreateTrackPerAudioOutput = !app.recorderSettings.MixAudioEndpoints;

                if (FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Count > 0)
                {
                    // One waveform file is created per device when tracks are separate; when
                    // mixed, the loop stops after index 0, so two mixed devices share one
                    // waveform.
                    for (int i = 0; i < FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Count; i++)
                    {
                        var waveForm = new TWaveFormCore();
                        waveForm.sFilename = FBRecordInfo.GetWaveFormFilePath(i, FBRecorderSettingsCore.sRecordingFilename);
                        waveForm.tEverySec = FBRecordInfo.WaveFormFileRatio;
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecWaveForms.Add(waveForm);

                        if (!FBRecorderSettingsCore.bCreateTrackPerAudioOutput)
                            break;
                    }
                }
            }
            else
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find AAC encoder");
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
