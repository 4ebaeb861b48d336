/*
 * Handles the main window's global hotkeys, tray icon and close-to-tray behaviour, deleting
 * recordings, and the bitmaps the recorder draws: the webcam background and the cursor and click
 * highlights, each registered with pFBGlobalData under an integer id. RegisterHotkeys and
 * UnregisterHotkeys form a pair guarded by hotkeysRegistered, and WndProcUtil_HotkeyPressed turns
 * each hotkey id back into a recording action. Image ids equal to -1 make the first load add the
 * image, and later loads replace it under the same id. DeleteRecording clears
 * fileWatcherUpdateFile while it removes a file, so FileWatcher_Deleted does not also refresh the
 * list. HideToTray, CanClose and trayShowFlashBack_Click share hiddenToTray and
 * videosWindowVisible to decide which window to hide and which to bring back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Xaml;
using System.Windows.Shapes;
using Newtonsoft.Json;

using PrideVex;
using BBLogLibraryCore;
using BBCustomControlsNew;
using FBEditorCore;
using FBRecorderCore;
using FBTypesCore;
using FBRecorderUI.Properties;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Windows.Threading;
using FBUtils;
using FBThirdPartyToolkit.MahApps;
using BBAudioControls;

namespace FBRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// These values are the ids passed to wndProcUtil.RegisterHotkey and UnregisterHotkey, and
        /// they come back as HotkeyEventArgs.Id, where the handler casts them back to this enum. A
        /// renumbered or added member must be matched in all three places.
        /// </summary>
        public enum Hotkeys
        {
            StartStop = 1,
            PauseResume = 2,
            Restart = 3,
            Discard = 4,
            SwitchWebcamFullscreen = 5
        }

        /// <summary>
        /// Returns true only when the user picks Delete, beforeDeleteCallback is null or returns
        /// true, the id is found, and the file is either already gone or deleted. Declining, a
        /// callback returning false, or an unknown id all return false with nothing changed.
        /// </summary>
        public bool DeleteRecording(Window owner, string id, Func<bool> beforeDeleteCallback = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBDialogOptions dialogOptions = new BBDialogOptions();
            dialogOptions.Owner = owner;
            dialogOptions.Caption = FBRecorderUI.Properties.Resources.Delete_recording_q;
            dialogOptions.Text = FBRecorderUI.Properties.Resources.Are_you_sure_you_want_to_delete_the_video_q;
            dialogOptions.Buttons = BBMessageBoxButtons.YesNo;
            dialogOptions.Button1Name = FBRecorderUI.Properties.Resources.Delete;
            dialogOptions.Button1Style = BBMessageBoxButtonStyle.AltAction;
            BBDialogResult res = BBDialog.Show(dialogOptions);

            bool delRes = false;

            if (res == BBDialogResult.Button1)
            {
                { 
                    // The callback runs only after the user confirms. Returning false cancels the
                    // deletion and the result stays false.
                    if (beforeDeleteCallback == null || beforeDeleteCallback())
                    { 

                        // Looks the record up by Id. If no record matches, nothing is deleted and
                        // the method returns false.
                        FBRecordInfo rec = app.recordsList.Files.FirstOrDefault(x => x.Id == id);
                        if (rec != null)
                        {
                            delRes = true; //all success by default
                            rec.StopCacheGeneration();
                            // While this flag is false, FileWatcher_Deleted skips its refresh, so
                            // this deletion does not queue a second UpdateRecordsList. The flag is
                            // set back to true after the attempt whether or not it succeeded.
                            fileWatcherUpdateFile = false;
                            // A file that is already missing counts as success, so its stale entry
                            // is still removed from the list.
                            if (File.Exists(rec.Path))
                            {
                                if (!BBUtils.TryDeleteFile(rec.Path))
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed deleting file: {0}", rec.Path);
                                    BBDialogOptions dlgOptions = new BBDialogOptions();
                                    dlgOptions.Owner = owner;
                                    dlgOptions.Caption = this.Title;
                                    dlgOptions.Text = FBRecorderUI.Properties.Resources.Failed_deleting_file;
                                    dlgOptions.Buttons = BBMessageBoxButtons.OK;
                                    dlgOptions.Icon = BBMessageBoxIcon.Error;
                                    BBDialog.Show(dlgOptions);
                                    delRes = false;
                                }
                            }
                            fileWatcherUpdateFile = true;

                            // The entry is removed and the list saved only on success. After a
                            // failed delete the entry stays and the user has seen the error
                            // dialog.
                            if (delRes)
                            {
                                app.recordsList.Remove(id);
                                app.recordsList.Save();

                                UpdateRecordsList();
                            }
                        }
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result: {0}", delRes);
            return delRes;
        }

        /// <summary>
        /// The flag is set before registering, so a second call returns at once. Only actions whose
        /// setting string is non-empty get a hotkey; an empty string means no hotkey for that
        /// action. Each string is parsed by BBKeyGesture.StringToKeyGesture.
        /// </summary>
        void RegisterHotkeys()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (hotkeysRegistered)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, already registered");
                return;
            }
            hotkeysRegistered = true;

            if (!string.IsNullOrEmpty(app.recorderSettings.HotkeyStartStop))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.StartStop, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyStartStop));
            }
            if (!string.IsNullOrEmpty(app.recorderSettings.HotkeyPauseResume))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.PauseResume, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyPauseResume));
            }
            if (!string.IsNullOrEmpty(app.recorderSettings.HotkeyRestart))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.Restart, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyRestart));
            }
            if (!string.IsNullOrEmpty(app.recorderSettings.HotkeyDiscard))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.Discard, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyDiscard));
            }
            if (!string.IsNullOrEmpty(app.recorderSettings.HotkeySwitchWebcamFullscreen))
            {
                wndProcUtil.RegisterHotkey((int)Hotkeys.SwitchWebcamFullscreen, BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeySwitchWebcamFullscreen));
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// All five ids are unregistered, including any that were skipped at registration because
        /// their setting was empty.
        /// </summary>
        void UnregisterHotkeys()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (!hotkeysRegistered)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, already unregistered");
                return;
            }
            hotkeysRegistered = false;

            wndProcUtil.UnregisterHotkey((int)Hotkeys.StartStop);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.PauseResume);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.Restart);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.Discard);
            wndProcUtil.UnregisterHotkey((int)Hotkeys.SwitchWebcamFullscreen);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Hotkeys that arrive while another is still being handled are logged and dropped.
        /// Exceptions from the actions are logged and swallowed, and the flag is cleared after the
        /// catch, so a failing action does not block later hotkeys.
        /// </summary>
        void WndProcUtil_HotkeyPressed(object sender, HotkeyEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, id: {0}", e.Id);

            if (processingHotkey)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, processing other hotkey");
                return;
            }

            processingHotkey = true;

            try
            {
                Hotkeys hotkey = (Hotkeys)e.Id;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Hotkey: {0}", hotkey);
                switch (hotkey)
                {
                    // Works as a toggle. It stops a running recording, and otherwise starts one
                    // only when CanStartRecording allows it.
                    case Hotkeys.StartStop:
                        if (pFBRecorder.IsRecording())
                        {
                            StopRecordingUI(false);
                        }
                        else
                        {
                            if (CanStartRecording())
                            {
                                btnStartRecording_Click(null, null);
                            }
                        }
                        break;

                    // Ignored when not recording. Otherwise it flips between paused and running.
                    case Hotkeys.PauseResume:
                        if (pFBRecorder.IsRecording())
                        {
                            if (pFBRecorder.IsRecordingPaused())
                            {
                                ResumeRecording();
                            }
                            else
                            {
                                PauseRecording();
                            }
                        }
                        break;

                    // Restart and Discard act only during a recording and pass true to their UI
                    // methods.
                    case Hotkeys.Restart:
                        if (pFBRecorder.IsRecording())
                        {
                            RestartRecordingUI(true);
                        }
                        break;

                    case Hotkeys.Discard:
                        if (pFBRecorder.IsRecording())
                        {
                            DiscardRecordingUI(true);
                        }
                        break;

                    // Toggles the webcam between FullMonitor and the mode saved before switching.
                    // The mode is saved only when leaving a non-FullMonitor mode, so if the
                    // setting is already FullMonitor the key restores whatever prevWebcamSizeMode
                    // holds. Nothing happens unless the webcam preview has started.
                    case Hotkeys.SwitchWebcamFullscreen:
                        if (regionFrame.IsWebcamPreviewStarted)
                        {
                            if (app.recorderSettings.WebcamSizeMode != FBUtils.FBWebcamSizeMode.FullMonitor)
                            {
                                prevWebcamSizeMode = app.recorderSettings.WebcamSizeMode;
                                this.SetWebcamSizeMode(FBUtils.FBWebcamSizeMode.FullMonitor);
                            }
                            else
                            {
                                this.SetWebcamSizeMode(prevWebcamSizeMode);
                            }
                        }
                        break;
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), exc);
            }

            processingHotkey = false;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Takes the pixel rectangle from GetDesktopRect and converts it to WPF units using the
        /// current monitor, so one monitor's scaling is applied to the whole desktop rectangle.
        /// </summary>
        public Rect GetDesktopRectInWpf()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var cm = this.CurrentMonitor;
            var r = GetDesktopRect();
            var ret = BBUtils.PixelsToWPF(cm, new Rect(r.X, r.Y, r.Width, r.Height));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }
        /// <summary>
        /// The pixel rectangle covering every entry in displayAdaptersList, as computed by
        /// GetCoverage.
        /// </summary>
        public Int32Rect GetDesktopRect()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Int32Rect rect = GetCoverage(displayAdaptersList);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rect);

            return rect;
        }

        /// <summary>
        /// Bounds of the monitor the window is on, converted from pixels to WPF units for that same
        /// monitor.
        /// </summary>
        public Rect GetCurrentMonitorRectInWpf()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var cm = this.CurrentMonitor;
            var r = cm.Bounds;
            var ret = BBUtils.PixelsToWPF(cm, new Rect(r.X, r.Y, r.Width, r.Height));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);

            return ret;
        }

        /// <summary>
        /// A name counts as predefined only on an exact match in PredefinedWebcamBackgrounds. Any
        /// other name is treated as a file on disk.
        /// </summary>
        internal static bool WebcamBackgroundPredefined(string filename)
        {
            return PredefinedWebcamBackgrounds.Contains(filename);
        }

        internal bool IsWebcamBackgroundPredefined
        {
            get
            {
                return WebcamBackgroundPredefined(app.recorderSettings.VideoCaptureBackgroundImageFileName);
            }
        }

        /// <summary>
        /// Returns null when a non-predefined file does not exist or when loading throws; the
        /// exception is logged. Predefined names are loaded as application resources, and other
        /// names are resolved to a path by the settings object.
        /// </summary>
        internal BitmapImage GetWebcamBackgroundImage()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BitmapImage b = null;

            try
            {
                if (IsWebcamBackgroundPredefined)
                {
                    // The name is appended right after the pack authority, so predefined names
                    // must begin with a slash, such as a path under /Images.
                    b = new BitmapImage(new Uri("pack://application:,,," + app.recorderSettings.VideoCaptureBackgroundImageFileName));
                }
                else
                {
                    string path = app.recorderSettings.GetVideoCaptureBackgroundImagePath(app.recorderSettings.VideoCaptureBackgroundImageFileName);
                    if (File.Exists(path))
                    {
                        b = new BitmapImage();
                        b.BeginInit();
                        // IgnoreImageCache makes a file replaced at the same path be read again
                        // instead of coming from WPF's image cache. OnLoad reads the whole image
                        // at EndInit, so the file is not kept open afterwards.
                        b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        b.CacheOption = BitmapCacheOption.OnLoad;
                        b.UriSource = new Uri(path);
                        b.EndInit();
                    }
                }
            }
            catch (Exception exc)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), exc);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", b != null);

            return b;
        }

        /// <summary>
        /// Returns whether a real background image loaded. When none did, a 128x128 Bgr32 bitmap
        /// built from a zeroed buffer is registered instead, so the webcam background id always
        /// points at some image.
        /// </summary>
        internal bool LoadWebcamBackgroundImage()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BitmapSource bs = GetWebcamBackgroundImage();
            var b = bs != null;
            if (bs == null)
            {
                long w = 128;
                long h = 128;

                // Bgr32 uses 4 bytes per pixel, so the stride is 128 * 4 = 512 and the buffer is
                // 128 * 512 = 65536 bytes.
                long stride = w * 4;
                byte[] inPixels = new byte[h * stride];
                const int dpi = 96;
                bs = BitmapSource.Create((int)w, (int)h, dpi, dpi, PixelFormats.Bgr32, null, inPixels, (int)stride);
            }


            if (webcamBackgroundId == -1)
            {
                webcamBackgroundId = pFBGlobalData.AddImage(bs);
            }
            else
            {
                pFBGlobalData.ReplaceImage(webcamBackgroundId, bs);
            }

            // The unscaled source is kept so CheckAndResizeBackgroundImage always scales from the
            // original and never from an earlier crop.
            lastWebcamBackgroundImage = bs;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", b);

            return b;
        }

        /// <summary>
        /// Uses the same add-or-replace pattern as the webcam background. The first call adds the
        /// image and stores its id, and later calls replace the image under that id.
        /// </summary>
        internal void CreateCursorHighlightImage()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BitmapImage b = new BitmapImage(new Uri("pack://application:,,,/Images/CursorHighlights/CursorHighlight.png"));

            if (cursorHighlightId == -1)
            {
                cursorHighlightId = pFBGlobalData.AddImage(b);
            }
            else
            {
                pFBGlobalData.ReplaceImage(cursorHighlightId, b);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes every image added by a previous call, then adds MouseClickHighlight1 to
        /// MouseClickHighlight6 in that order, so list index 0 holds image 1. Passing the list by
        /// ref lets the caller's field receive the new list.
        /// </summary>
        void CreateMouseClickHighlightImageInternal(ref List<int> list)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (list != null)
            {
                foreach (int i in list)
                {
                    pFBGlobalData.RemoveImage(i);
                }
                list = null;
            }
            list = new List<int>();
            for (int i = 1; i <= 6; i++)
            {
                string s = string.Format("pack://application:,,,/Images/CursorHighlights/MouseClickHighlight{0}.png", i);
                BitmapImage b = new BitmapImage(new Uri(s));

                list.Add(pFBGlobalData.AddImage(b));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the click highlight images into the mouseClickHighlightIds field.
        /// </summary>
        internal void CreateMouseClickHighlightImage()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            CreateMouseClickHighlightImageInternal(ref mouseClickHighlightIds);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Does nothing until a background has been loaded, or when the source already has the
        /// target size. pFBGlobalData gets the scaled crop, but lastWebcamBackgroundImage keeps the
        /// source, so every call with a different target rebuilds the image from the source.
        /// </summary>
        internal void CheckAndResizeBackgroundImage(int targetWidth, int targetHeight)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if(webcamBackgroundId != -1 && lastWebcamBackgroundImage != null)
            {
                if (lastWebcamBackgroundImage.PixelWidth != targetWidth || lastWebcamBackgroundImage.PixelHeight != targetHeight)
                {
                    // Math.Max picks the larger ratio, so the scaled image covers the whole target
                    // and only the overflow is cropped. A 640x480 source for a 1280x720 target
                    // gives max(2, 1.5) = 2, a 1280x960 scaled image, and a crop 120 pixels down.
                    double scale = Math.Max((double)targetWidth / (double)lastWebcamBackgroundImage.PixelWidth, (double)targetHeight / (double)lastWebcamBackgroundImage.PixelHeight);
                    TransformedBitmap tb = new TransformedBitmap(lastWebcamBackgroundImage, new ScaleTransform(scale, scale));
                    // Crop the centre of the scaled bitmap to the target size. In the 1280x1280
                    // example the crop starts at (0, 280) and is 1280x720. When rounding leaves the
                    // scaled size a pixel short, Math.Max keeps the offset from going negative and
                    // Math.Min keeps the crop inside the scaled bitmap.
                    var croppedBitmap = new CroppedBitmap(tb, new Int32Rect(Math.Max(0,(tb.PixelWidth - targetWidth) / 2), Math.Max(0, (tb.PixelHeight - targetHeight) / 2), Math.Min(targetWidth, tb.PixelWidth), Math.Min(targetHeight, tb.PixelHeight)));

                    pFBGlobalData.ReplaceImage(webcamBackgroundId, croppedBitmap);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// A left click acts like the tray menu's show item. A right click opens the context menu
        /// at the mouse position and brings the menu's window to the foreground. If the menu has no
        /// HwndSource yet, the handle stays IntPtr.Zero and is still passed.
        /// </summary>
        void TrayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                this.trayShowFlashBack_Click(null, null);
            }
            else if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                var pos = BBUtils.GetMousePosition();
                contextMenuTrayIcon.HorizontalOffset = pos.X;
                contextMenuTrayIcon.VerticalOffset = pos.Y;
                contextMenuTrayIcon.IsOpen = true;

                IntPtr hwnd = IntPtr.Zero;
                var hwndSource = System.Windows.PresentationSource.FromVisual(contextMenuTrayIcon) as HwndSource;
                if (hwndSource != null)
                {
                    hwnd = hwndSource.Handle;
                }
                BBUtils.win32SetForegroundWindow(hwnd);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// While a dialog is open, it only highlights that dialog and returns, leaving hiddenToTray
        /// unchanged. During a recording it only restores a minimized side panel. Otherwise it
        /// brings back the videos window or the main UI, depending on which one was showing.
        /// </summary>
        internal void trayShowFlashBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (BBDialogBase.IsDialogShown)
            {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, dialog shown");
                return;
            }

            if (pFBRecorder.IsRecording())
            {
                if (sidePanel != null)
                { 
                    if(sidePanel.WindowState == WindowState.Minimized)
                    {
                        sidePanel.WindowState = WindowState.Normal;
                    }
                }
            }
            else
            {
                if (hiddenToTray)
                {
                    // HideToTray hid the videos window, so it is made visible again before being
                    // shown. 3U is passed when its last state was Maximized and 1U otherwise, and
                    // the same choice is made at 504.
                    if (videosWindowVisible)
                    {
                        videosWindow.Visibility = Visibility.Visible;
                        IntPtr videosWindowHandle = new WindowInteropHelper(videosWindow).Handle;
                        BBUtils.ShowWindow(videosWindowHandle, videosWindow.lastWindowState == WindowState.Maximized ? 3U : 1U);
                        BBUtils.win32SetForegroundWindow(videosWindowHandle);
                    }
                    else
                    {
                        ShowAllMainUI(true, true);
                    }
                }
                else
                {
                    if (videosWindowVisible)
                    {
                        IntPtr videosWindowHandle = new WindowInteropHelper(videosWindow).Handle;
                        BBUtils.ShowWindow(videosWindowHandle, videosWindow.lastWindowState == WindowState.Maximized ? 3U : 1U);
                        BBUtils.win32SetForegroundWindow(videosWindowHandle);
                    }
                    else
                    {
                        this.WindowState = WindowState.Normal;
                    }
                }
            }
            // Cleared after every restore path, including the recording path that only touches the
            // side panel.
            hiddenToTray = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Silent mode makes CanClose skip its hide-to-tray branch, which applies only in Normal
        /// mode, so the close really proceeds.
        /// </summary>
        internal void ExitApplication()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            closeMode = FBCloseMode.Silent;
            this.Close();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        void trayExit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            this.ExitApplication();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// The checks run in order. A window already closing always may close. An open dialog is
        /// highlighted and blocks the close. In Normal mode with XCloseOption 0, the window hides
        /// to the tray, saves settings and refuses the close. Anything else may close.
        /// </summary>
        internal bool CanClose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (windowClosing)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            if (BBDialogBase.IsDialogShown)
            {
                BBDialogBase.HighlightTopmostDialog();
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with false, dialog shown");
                return false;
            }

            if (closeMode == FBCloseMode.Normal && app.commonSettings.XCloseOption == 0)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, 'hide to tray option is selected', hiding window");
                HideToTray();
                this.SaveSettings(false);

                return false;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");

            return true;
        }

        /// <summary>
        /// Hides whichever UI is showing: it stops playback and hides the videos window, or it
        /// hides the main UI. hiddenToTray tells trayShowFlashBack_Click to bring it back.
        /// </summary>
        void HideToTray()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            hiddenToTray = true;
            if (videosWindowVisible)
            {
                videosWindow.videoEditControl.Stop();
                videosWindow.Visibility = Visibility.Hidden;

            }
            else
            {
                ShowAllMainUI(false, false);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");  
        }

        /// <summary>
        /// FileSystemWatcher raises events off the UI thread, so the list refresh is queued on the
        /// window's Dispatcher. It is skipped while DeleteRecording has the flag cleared.
        /// </summary>
        private void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter file: {0}", e.Name);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "fileWatcherUpdateFile: {0}", fileWatcherUpdateFile);
            if (fileWatcherUpdateFile)
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    UpdateRecordsList();
                }));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Closes any panel still open, so only one notification shows at a time. The upgrade
        /// border appears only when the recording stopped on the time limit.
        /// </summary>
        void ShowNotification(bool stopOnTimeLimit)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if(notifyPanel != null)
            {
                notifyPanel.DoClose();
            }

            notifyPanel = new NotificationPanel();
            notifyPanel.brdUpgrade.Visibility = stopOnTimeLimit ? Visibility.Visible : Visibility.Collapsed;
            notifyPanel.Show();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Duration is multiplied by 1000 and truncated by the cast, so 12.3456 becomes 12345. The
        /// flags and encoder fields come from the settings as they are at this call. FileSize is
        /// set only when the file exists and FileInfo succeeds; otherwise it keeps the default from
        /// FB_UpdateMovieStat.
        /// </summary>
        void CreateMovieStat(FBRecordInfo recInfo, bool stopOnTimeLimit)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            FB_UpdateMovieStat stat = new FB_UpdateMovieStat(recInfo.Id)
            {
                Duration = (long)(recInfo.Duration * 1000),
                Width = recInfo.Width,
                Height = recInfo.Height,
                HasWebcam = app.recorderSettings.VideoCaptureEnabled,
                HasScreen = app.recorderSettings.ScreenCaptureEnabled,
                HasAudioMic = app.recorderSettings.AudioMicEnabled,
                HasAudioPC = app.recorderSettings.AudioPCEnabled,
                RecordMode = (int)app.recorderSettings.RecordingAreaMode,
                IsEncoderHardware = app.recorderSettings.IsVideoEncoderHardware,
                EncoderType = (int)app.recorderSettings.VideoEncoderType,
                EncoderName = app.recorderSettings.VideoEncoderName,
                TimeLimitReached = stopOnTimeLimit,
                CreationTime = recInfo.CreationTime.ToUniversalTime()
            };
            if (File.Exists(recInfo.Path))
            {
                try
                {
                    var fi = new FileInfo(recInfo.Path);
                    stat.FileSize = fi.Length;
                }
                catch (Exception exc)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), exc);
                }
            }
            app.fbStats.UpdateMovieStat(stat, true);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// During a recording it calls the start button handler directly. Otherwise it calls the
        /// handler only if CanStartRecording allows it.
        /// </summary>
        void trayStartRecording_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (pFBRecorder.IsRecording())
            {
                btnStartRecording_Click(null, null);
            }
            else
            {
                if (CanStartRecording()) btnStartRecording_Click(null, null);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Skipped while the window is closing. SetupUI, LoadSettings and UpdateUISettings run in
        /// that order, and then the videos window, if it exists, refreshes its UI.
        /// </summary>
        internal void UpdateLicenseState()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (!windowClosing)
            {
                SetupUI();
                LoadSettings();
                UpdateUISettings();

                if (videosWindow != null)
                {
                    videosWindow.UpdateUI();
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Does nothing for an autostarted app. With a valid license, it opens FirstRunLink and
        /// shows the thanks dialog only while MessageOnFullLicense is set, then clears the flag so
        /// they appear once. Any other status sets the flag, so the next non-autostarted run with a
        /// valid license shows them.
        /// </summary>
        internal void ShowFullLicenseMessageIfNeeded()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (!app.IsAutostarted)
            {
                if (app.LicenseStatus == RegSysLicenceStatus.Valid)
                {
                    if (app.commonSettings.MessageOnFullLicense)
                    {
                        BBUtils.NavigateWeb(MainWindow.FirstRunLink);
                        BBDialog.Show(
                            string.Format(FBRecorderUI.Properties.Resources.Thanks_for_buying_p, FBUtils.FBConst.AppNameLong),
                            this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                    }
                    app.commonSettings.MessageOnFullLicense = false;
                }
                else
                {
                    app.commonSettings.MessageOnFullLicense = true;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Each upgrade control passes its own source tag, which GoToUpgradeLink puts into the
        /// query string.
        /// </summary>
        private void brdUpgradeNote_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GoToUpgradeLink("fb6recwin");
        }

        /// <summary>
        /// Builds UpgradeLink + "?source=" + source, and adds "&amp;l6=" plus the license key only
        /// when a key is present. With source fb6pcaudio and no key, the result is
        /// UpgradeLink?source=fb6pcaudio.
        /// </summary>
        internal void GoToUpgradeLink(string source)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            string url = UpgradeLink + "?source=" + source;
            if (!string.IsNullOrEmpty(app.LicenseDetails?.LicenceInfo?.Key))
            {
                url += "&l6=" + app.LicenseDetails?.LicenceInfo?.Key;
            }
            BBUtils.NavigateWeb(url);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The RecordWindowActive crash-stat state begins when the window becomes visible and ends
        /// when it is hidden, including hiding to the tray.
        /// </summary>
        private void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (this.IsVisible)
            {
                app.crashStat.BeginState(FBRecorderState.RecordWindowActive);
            }
            else
            {
                app.crashStat.EndState(FBRecorderState.RecordWindowActive);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void TextBlockUpgradeVideoQuality_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GoToUpgradeLink("fb6vidquality");
        }

        private void TextBlockUpgradePCAudioLimit_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GoToUpgradeLink("fb6pcaudio");
        }

        private void btnUpgradePCAudio_Click(object sender, RoutedEventArgs e)
        {
            this.popupUpgradePCAudio.IsOpen = true;
        }

        private void btnUpgradeVideoQuality_Click(object sender, RoutedEventArgs e)
        {
            this.popupUpgradeVideoQuality.IsOpen = true;
        }


        /// <summary>
        /// These properties forward to scheduledTasksDialog and return null when no such dialog
        /// exists.
        /// </summary>
        public FBScheduledTask CurrentScheduledTaskEdit
        {
            get
            {
                return scheduledTasksDialog?.CurrentScheduledTaskEdit;
            }
        }
        public ScheduledTaskDialog CurrentScheduledTaskDialog
        {
            get
            {
                return scheduledTasksDialog?.CurrentScheduledTaskDialog;
            }
        }
        /// <summary>
        /// Returns the scheduledTaskRecording field as it stands.
        /// </summary>
        public FBScheduledTask ScheduledTaskRecording
        {
            get
            {
                return scheduledTaskRecording;
            }
        }
    }
}
