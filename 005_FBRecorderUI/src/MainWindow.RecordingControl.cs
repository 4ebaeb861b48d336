/*
 * Runs the recording lifecycle from the main window. It stops, restarts and discards recordings,
 * pauses and resumes them through pFBRecorder, and deletes a recording's files and list entries.
 * It computes the screen rectangle to record in stages: it picks a base rectangle, clips it to the
 * desktop, falls back to a centred default when it is empty, then enlarges it to the region
 * frame's minimum size. Other methods pick a webcam capture format near a preferred height with a
 * bias toward 4:3, map the settings mic slider to a level and a gain, and attach or detach an ASIO
 * sound meter. Pause and resume share the startStopRecordingInProcess flag, so a request that
 * arrives while another is in progress is dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using FBThirdPartyToolkit.MahApps;

using BBCustomControlsNew;
using BBLogLibraryCore;
using PrideVex;
using BBAudioCore;

using FBRecorderCore;
using FBRecorderUI.Properties;
using FBUtils;
using FBStyleNew;
using Microsoft.Win32;

namespace FBRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary> 
        /// INTERNAL USE METHODS OF MainWindow
        /// </summary>

        internal void StopRecording()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // When the session is locked, the stop runs inside a progress dialog with infinite
            // progress, no cancel button and a five-second visibility delay. Otherwise
            // StopRecordingInternal is called directly.
            if (CurrentSessionState == PrideVex.SessionNotification.SessionLock)
            {
                var options = new BBProgressDialogOptions
                {
                    Caption = Properties.Resources.Save_progress,
                    Text = Properties.Resources.Saving_your_recording_Please_wait_d,
                    InfiniteProgress = true,
                    DisableCancel = true,
                    VisibilityDelay = TimeSpan.FromSeconds(5)
                };
                var progressDialog = BBProgressDialog.Create(options);
                progressDialog.ShowWithAsyncTask(
                    delegate (BBProgressDialog helper, object tag)
                    {
                        StopRecordingInternal();
                        return true;
                    }
                );
            }
            else
            {
                StopRecordingInternal();
            }
            // On both branches, the crash statistics end the Recording state and the UI is
            // refreshed after the stop call returns.
            app.crashStat.EndState(FBRecorderState.Recording);
            UpdateUI();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// With prompt, this pauses the recording if it is running and asks the user whether to
        /// restart. Any answer other than Button1 (Restart) keeps the recording. Without prompt, it
        /// goes straight to the restart sequence.
        /// </summary>
        internal void RestartRecordingUI(bool prompt = false)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter, prompt: {0}", prompt);

            var startNewRecord = true;
            if (prompt)
            {
                // The earlier pause state is kept so that choosing Resume only resumes a recording
                // that this method paused. A recording the user had already paused stays paused.
                var isPaused = pFBRecorder.IsRecordingPaused();
                if (!isPaused)
                    PauseRecording();
                var dialogOptions = new BBDialogOptions
                {
                    Caption = Properties.Resources.Restrart_recording,
                    Text = Properties.Resources.Do_you_want_to_cancel_this_recording_q,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Properties.Resources.Restrart_recording,
                    Button2Name = Properties.Resources.Resume
                };
                if (BBDialog.Show(dialogOptions) != BBDialogResult.Button1)
                {
                    startNewRecord = false;
                    if (!isPaused)
                        ResumeRecording();
                }
            }
            // The current recording is stopped before its files and list entries are deleted, and
            // only after that is a new one started with StartRecordingUI(false, true).
            if (startNewRecord)
            {
                StopRecording();
                DeleteCurrentRecording();
                StartRecordingUI(false, true);
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Follows the same prompt-and-resume pattern as RestartRecordingUI, but the dialog is
        /// topmost. Confirming, or passing no prompt, ends the recording through
        /// StopRecordingUI(true) instead of starting a new one.
        /// </summary>
        internal void DiscardRecordingUI(bool prompt = false)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter, prompt: {0}", prompt);

            var closeRecording = true;
            if (prompt)
            {
                var isPaused = pFBRecorder.IsRecordingPaused();
                if (!isPaused)
                    PauseRecording();
                var dialogOptions = new BBDialogOptions
                {
                    Caption = Properties.Resources.Cancel_recording,
                    Text = Properties.Resources.Do_you_want_to_cancel_this_recording_and_lost_q,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Properties.Resources.Cancel_recording,
                    Button2Name = Properties.Resources.Resume,
                    Topmost = true
                };
                if (BBDialog.Show(dialogOptions) != BBDialogResult.Button1)
                {
                    closeRecording = false;
                    if (!isPaused)
                        ResumeRecording();
                }
            }
            if (closeRecording)
                StopRecordingUI(true);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks three gates in order and returns false at the first that fails. Only the last
        /// gate, a disabled start button, shows the user a warning.
        /// </summary>
        private bool CanStartRecording()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // The window counts as available if it is visible, hidden to the tray, or the videos
            // window is showing. Only when all three are false does this gate fail.
            if (Visibility != Visibility.Visible && !hiddenToTray && !videosWindowVisible)
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with false, main window isn't visible");
                return false;
            }
            // IsThreadModal is true while a modal dialog is running on this thread, so no
            // recording starts under an open dialog.
            if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with false, main thread is in modal state");
                return false;
            }
            // The warning text depends on the cause: an oversized record area gets the
            // maximum-resolution message, and any other cause gets the prompt to select a screen
            // or webcam.
            if (!btnStartRecording.IsEnabled)
            {
                if (IsLargeRecordArea)
                {
                    BBDialog.Show(Properties.Resources.Maximum_resolution_exceeded, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                }
                else
                {
                    BBDialog.Show(Properties.Resources.Select_Screen_or_Webcam_to_start_recording, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                }
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with false, btnStartRecording.IsEnabled = false");
                return false;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        /// <summary>
        /// Removes every record-list entry whose SequenceId matches curRecordInfo, oldest first,
        /// deleting each entry's data before its entry. The list is saved once and curRecordInfo is
        /// cleared. Nothing happens when curRecordInfo is null.
        /// </summary>
        private void DeleteCurrentRecording()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            if (curRecordInfo != null)
            {
                // ToArray takes a snapshot of the matches, because the loop removes entries from
                // app.recordsList while it iterates.
                var filesToRemove = app.recordsList.Files.Where(x => x.SequenceId == curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToArray();
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Delete {0} records", filesToRemove.Count());
                foreach (var file in filesToRemove)
                {
                    DeleteRecordingData(file);
                    app.recordsList.Remove(file.Id);
                }
                app.recordsList.Save();
                curRecordInfo = null;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void DeleteRecordingData(FBRecordInfo recordInfo)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            // The main file is deleted only if it exists, so a record whose file is already gone
            // still has its wave-form files and list entry removed.
            if (File.Exists(recordInfo.Path))
            {
                File.Delete(recordInfo.Path);
            }
            // Wave-form files are numbered from 0 and deleted in order. Deletion stops at the
            // first number with no file, so only a consecutive run starting at 0 is removed.
            var waveFormNumber = 0;
            while (true)
            {
                var waveFormFilePath = FBRecordInfo.GetWaveFormFilePath(waveFormNumber, recordInfo.Path);
                if (!File.Exists(waveFormFilePath))
                    break;
                File.Delete(waveFormFilePath);
                waveFormNumber++;
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The flag is raised before the recorder call and lowered on both the failure and success
        /// paths, so an overlapping pause or resume request just logs a warning and returns.
        /// </summary>
        internal void PauseRecording()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }

            startStopRecordingInProcess = true;
            // If the recorder refuses, an error dialog is shown and the UI and tray icon are left
            // unchanged.
            if (!pFBRecorder.PauseRecording())
            {
                BBDialog.Show(Properties.Resources.Unable_to_pause_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, unable to pause recording");
                startStopRecordingInProcess = false;
                return;
            }

            UpdateUI();
            UpdateTrayIcon();

            startStopRecordingInProcess = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Mirrors PauseRecording but calls ContinueRecording, and shares the same in-process flag,
        /// so a pause and a resume cannot overlap.
        /// </summary>
        internal void ResumeRecording()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }

            startStopRecordingInProcess = true;
            if (!pFBRecorder.ContinueRecording())
            {
                BBDialog.Show(Properties.Resources.Unable_to_resume_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, unable to resume recording");
                startStopRecordingInProcess = false;
                return;
            }

            UpdateUI();
            UpdateTrayIcon();

            startStopRecordingInProcess = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        internal System.Windows.Int32Rect GetRecordingAreaRect()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            
            // The computed rectangle is written back into the settings, so later readers of
            // RegionRect see the clipped and corrected area rather than the raw stored one.
            app.recorderSettings.RegionRect = GetRecordingAreaRectInternal(app.recorderSettings.RecordingAreaMode, app.recorderSettings.RecordingDisplay, app.recorderSettings.RegionRect);
            regionFrame.CheckWebcamLocation();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", app.recorderSettings.RegionRect);

            return app.recorderSettings.RegionRect;
        }

        /// <summary>
        /// Takes the mode, display name and stored region as parameters instead of reading the
        /// settings, and returns the corrected rectangle without storing it.
        /// </summary>
        internal System.Windows.Int32Rect GetRecordingAreaRectInternal(FBRecordingAreaMode recordingAreaMode, string recordingDisplay, System.Windows.Int32Rect regionRect)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Area mode: {0}", recordingAreaMode);

            System.Windows.Int32Rect result;
            // In EntireScreen mode, a named display gives that adapter's rectangle, an unknown
            // name gives the first adapter's, and an empty adapter list gives an empty rectangle.
            // No display name gives the whole desktop. Every other mode starts from regionRect
            // unchanged.
            if (recordingAreaMode == FBRecordingAreaMode.EntireScreen)
            {
                TDisplayAdapterOutputCore requiredAdapterOutput = null;
                if (!String.IsNullOrEmpty(recordingDisplay))
                {
                    requiredAdapterOutput = displayAdaptersList.Where(x => x.sName == recordingDisplay).FirstOrDefault();
                    if (requiredAdapterOutput == null)
                    {
                        requiredAdapterOutput = displayAdaptersList.FirstOrDefault();
                    }
                    if (requiredAdapterOutput != null)
                    {
                        result = requiredAdapterOutput.AsInt32Rect;
                    }
                    else
                    {

                        result = new Int32Rect(0, 0, 0, 0);
                    }
                }
                else
                {
                    result = GetDesktopRect();
                }
            }
            else
            {
                result = regionRect;
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Record rect before corrected to coverage area: {0}", result);

            // Clips the rectangle to the desktop. Example: desktop (0,0,1920,1080) and rectangle
            // (1800,1000,400,300) give right = min(2200,1920) and bottom = min(1300,1080), so the
            // result is (1800,1000,120,80). A rectangle entirely off the desktop gets width or
            // height 0 through Math.Max.
            var desktopArea = GetDesktopRect();
            var left = Math.Max(result.X, desktopArea.X);
            var top = Math.Max(result.Y, desktopArea.Y);
            var right = Math.Min(result.X + result.Width, desktopArea.X + desktopArea.Width);
            var bottom = Math.Min(result.Y + result.Height, desktopArea.Y + desktopArea.Height);
            result = new System.Windows.Int32Rect(left, top, Math.Max(right - left, 0), Math.Max(bottom - top, 0));
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Record rect after corrected to coverage area: {0}", result);

            // An empty result is replaced by a 1080x720 area centred on the primary screen, or on
            // the first adapter if none is primary. Example: a 1024x768 screen is narrower than
            // 1080, so the size becomes 686x514 (67% of each side, truncated) at offset (169,127)
            // from the screen's top-left.
            if (result.Width == 0 || result.Height == 0)
            {
                var primaryScreen = displayAdaptersList.Where(x => x.bPrimary).FirstOrDefault();
                if (primaryScreen == null)
                {
                    primaryScreen = displayAdaptersList.FirstOrDefault();
                }
                if (primaryScreen != null)
                {
                    var recordingWidth = 1080;
                    var recordingHeight = 720;
                    if (primaryScreen.Width < recordingWidth || primaryScreen.Height < recordingHeight)
                    {
                        recordingWidth = (int)(primaryScreen.Width * 0.67);
                        recordingHeight = (int)(primaryScreen.Height * 0.67);
                    }
                    result = new System.Windows.Int32Rect(primaryScreen.Left + (primaryScreen.Width - recordingWidth) / 2, primaryScreen.Top + (primaryScreen.Height - recordingHeight) / 2, recordingWidth, recordingHeight);
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Zero width/height, reset rect: {0}", result);
                }
                else
                {
                    // With no display at all, the empty rectangle is still passed on to the
                    // minimum-size correction.
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "No display!");
                } 
            }

            // The minimum size is enforced last, so it applies to the fallback rectangle as well.
            result = GetCorrectedRecordingRect(result);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", result); 
            
            return result;
        }
        
        /// <summary>
        /// The minimum is RegionRect.frameMinSize squared in WPF units, converted to pixels for the
        /// primary screen. A side below the minimum is grown to it, and the rectangle is shifted
        /// back by whatever would overrun the desktop's right or bottom edge.
        /// </summary>
        private System.Windows.Int32Rect GetCorrectedRecordingRect(System.Windows.Int32Rect recordRect)
        {  
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Check rect: {0}", recordRect); 

            var desktopRect = GetDesktopRect();

            var regionMinRect = BBUtils.WPFToPixels(System.Windows.Forms.Screen.PrimaryScreen, new Rect(0, 0, RegionFrame.frameMinSize, RegionFrame.frameMinSize));
            if (recordRect.Width < regionMinRect.Width)
            {
                // Width briefly holds the space left before the desktop's right edge, capped at
                // the minimum. Example: a 100-pixel minimum, right edge 1920, X=1880, width 30:
                // the space is 40, so X moves left by 60 to 1820 and the width becomes 100, ending
                // at 1920.
                recordRect.Width = (int)Math.Min(regionMinRect.Width, desktopRect.X + desktopRect.Width - recordRect.X);
                recordRect.X -= (int)regionMinRect.Width - recordRect.Width;
                recordRect.Width = (int)regionMinRect.Width;
            }
            if (recordRect.Height < regionMinRect.Height)
            {
                // Same correction on the vertical axis, using the desktop's bottom edge.
                recordRect.Height = (int)Math.Min(regionMinRect.Height, desktopRect.Y + desktopRect.Height - recordRect.Y);
                recordRect.Y -= (int)regionMinRect.Height - recordRect.Height;
                recordRect.Height = (int)regionMinRect.Height;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", recordRect); 

            return recordRect;
        }

        // Events
        private void btnStartRecording_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Clicks during the countdown are ignored, so the countdown cannot be started twice or
            // interrupted from this button.
            if (isCountdown)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, in countdown mode"); 
                return;
            }
               
            // The button toggles: it stops the recording, logging a usage stat, while pFBRecorder
            // reports recording, and otherwise starts one.
            if (pFBRecorder.IsRecording())
            {
                app.fbStats.AddUsageStat(UsageStatAction.StopViaTray);
                StopRecordingUI(); 
            }
            else
            {
                StartRecordingUI();
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit"); 
        }

        private void StartWebcamPreview()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Does nothing if the preview is already running or the configured device is not among
            // the menu items.
            if (regionFrame.IsWebcamPreviewStarted)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, already in preview");
                return;
            }

            // The configured device is found by matching SymbolicName against the device
            // descriptions held in the capture-device menu items' headers.
            var device = spVideoCaptureDeviceItems.Children.Cast<MenuItem>().Select(x => x.Header as TFBVideoCaptureDeviceDescriptionCore).FirstOrDefault(x => x.SymbolicName == app.recorderSettings.VideoCaptureDevice);
            if (device == null)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, no video capture device is selected");
                return;
            }

            // The size mode from the settings is applied before the preview starts.
            regionFrame.SetWebcamSizeMode(app.recorderSettings.WebcamSizeMode, true);
            regionFrame.StartWebcamPreview();
            
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit"); 
        }

        public void SetWebcamSizeMode(FBWebcamSizeMode webcamSizeMode)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Size changes are accepted only while the preview runs. When it is off, neither the
            // settings nor the frame change.
            if (!regionFrame.IsWebcamPreviewStarted)
            {
                BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, preview turned off"); 
                return;
            }

            app.recorderSettings.WebcamSizeMode = webcamSizeMode;
            regionFrame.SetWebcamSizeMode(webcamSizeMode); 
            // Assigning true when Topmost is already true leaves the property unchanged, so it is
            // cleared first to make the window apply the topmost state again after the webcam goes
            // full screen.
            if (webcamSizeMode == FBWebcamSizeMode.FullScreen)
            {
                Topmost = false;
                Topmost = true;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public void TurnOffWebcam()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            if (tbVideoCaptureEnabled.IsChecked.Value)
            {
                // Setting IsChecked in code does not raise Click, so the click handler is called
                // directly. It receives null sender and arguments and must not rely on them.
                tbVideoCaptureEnabled.IsChecked = false;
                tbVideoCaptureEnabled_Click(null, null);
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns an index into the device's original format enumeration, not the sorted list. It
        /// returns -1 when the device is null or has no formats, and in that case the width and
        /// height stay 0.
        /// </summary>
        public int GetPreferredVideoCaptureFormat(TFBVideoCaptureDeviceDescriptionCore captureDevice, int captureStream, int preferredHeight, out int formatWidth, out int formatHeight)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter, preferredHeight: {0}", preferredHeight);

            formatWidth = 0;
            formatHeight = 0;
            if (captureDevice == null)
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, captureDevice is null");
                return -1;
            }
            
            var captureFormats = captureDevice.EnumerateFormats(captureStream).ToList();
            // The unsorted copy is kept because the list is sorted and pruned below, and the
            // chosen format is mapped back to its original position with Array.IndexOf.
            var captureFormatsOrigin = new TFBVideoCaptureDeviceFormatDescriptionCore[captureFormats.Count];
            captureFormats.CopyTo(captureFormatsOrigin);
            // Sorts by height, highest first, then by width, the AM format, subtype and FPS
            // ranks, ascending. For each resolution the lowest-ranked variant comes first, and the
            // duplicate pass below keeps only that one.
            captureFormats.Sort(delegate (TFBVideoCaptureDeviceFormatDescriptionCore wcf1, TFBVideoCaptureDeviceFormatDescriptionCore wcf2)
            {
                if (wcf1.Height < wcf2.Height)
                {
                    return 1;
                }
                else if (wcf1.Height > wcf2.Height)
                {
                    return -1;
                }
                else if (wcf1.Width < wcf2.Width)
                {
                    return -1;
                }
                else if (wcf1.Width > wcf2.Width)
                {
                    return 1;
                }
                else if (wcf1.GetAMFormatOrder() < wcf2.GetAMFormatOrder())
                {
                    return -1;
                }
                else if (wcf1.GetAMFormatOrder() > wcf2.GetAMFormatOrder())
                {
                    return 1;
                }
                else if (wcf1.GetSubtypeOrder() < wcf2.GetSubtypeOrder())
                {
                    return -1;
                }
                else if (wcf1.GetSubtypeOrder() > wcf2.GetSubtypeOrder())
                {
                    return 1;
                }
                else if (wcf1.GetFPSOrder() < wcf2.GetFPSOrder())
                {
                    return -1;
                }
                else if (wcf1.GetFPSOrder() > wcf2.GetFPSOrder())
                {
                    return 1;
                }
                return 0;
            });
            foreach (var captureFormat in captureFormats)
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "All format {0}x{1}, {2} {3} {4} FPS {5}", captureFormat.Width, captureFormat.Height, captureFormat.MF_MT_AM_FORMAT_TYPE, captureFormat.MF_MT_SUBTYPE, captureFormat.ImageType, captureFormat.MF_MT_FRAME_RATE);
            }
            // After sorting, equal resolutions are adjacent. Each repeat is removed, and i is
            // stepped back so the element that shifts into slot i is checked next.
            int lastWidth = 0, lastHeight = 0;
            for (int i = 0; i < captureFormats.Count; i++)
            {
                var captureFormat = captureFormats[i];
                if ((captureFormat.Width == lastWidth) && (captureFormat.Height == lastHeight))
                {
                    captureFormats.RemoveAt(i);
                    i--;
                }
                lastWidth = captureFormat.Width;
                lastHeight = captureFormat.Height;
            }
            foreach (var captureFormat in captureFormats)
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Selected format {0}x{1}, {2} {3} {4} FPS {5}", captureFormat.Width, captureFormat.Height, captureFormat.MF_MT_AM_FORMAT_TYPE, captureFormat.MF_MT_SUBTYPE, captureFormat.ImageType, captureFormat.MF_MT_FRAME_RATE);
            }
            var selectedCaptureFormatIndex = -1;
            if (captureFormats.Count > 0)
            {
                const double prefferedRatio = 4.0 / 3;

                var anotherCaptureFormatNo = -1;
                // Scans from the largest resolution downward, keeping the latest 4:3 match (within
                // 0.01) and the latest other match, and stops at the first height below the
                // preferred one once a match is kept, so the smallest formats that still reach the
                // preferred height win.
                for (int i = 0; i < captureFormats.Count; i++)
                {
                    // Example with preferredHeight 720 and the formats 1920x1080, 1280x960,
                    // 1280x720, 640x480: 1080 sets the other match to 0, 960 is 4:3 and sets the
                    // selected index to 1, 720 sets the other match to 2, and 480 is below 720, so
                    // the loop stops. The result is 1280x960.
                    if ((captureFormats[i].Height < preferredHeight) && ((selectedCaptureFormatIndex != -1) || (anotherCaptureFormatNo != -1)))
                    {
                        break;
                    }
                    if (Math.Abs((double)captureFormats[i].Width / captureFormats[i].Height - prefferedRatio) < 0.01)
                    {
                        selectedCaptureFormatIndex = i;
                    }
                    else
                    {
                        anotherCaptureFormatNo = i;
                    }
                }
                // If no 4:3 format was kept, the last other match from the scan is used.
                if (selectedCaptureFormatIndex == -1)
                {
                    selectedCaptureFormatIndex = anotherCaptureFormatNo != -1 ? anotherCaptureFormatNo : 0;
                }

                var captureFormat = captureFormats[selectedCaptureFormatIndex];
                // From here on, the index refers to the original enumeration order that the caller
                // receives.
                selectedCaptureFormatIndex = Array.IndexOf(captureFormatsOrigin, captureFormat);
                formatWidth = captureFormat.Width;
                formatHeight = captureFormat.Height;
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Preferred format {0}x{1}, {2} {3} {4} FPS {5}", captureFormat.Width, captureFormat.Height, captureFormat.MF_MT_AM_FORMAT_TYPE, captureFormat.MF_MT_SUBTYPE, captureFormat.ImageType, captureFormat.MF_MT_FRAME_RATE);
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", selectedCaptureFormatIndex);

            return selectedCaptureFormatIndex;
        }

        /// <summary>
        /// The slider covers 0 to 150. Values below 100 are the plain mic level, and from 100 up
        /// the slider shows 100 plus the gain. A level of 100 or more keeps the stored gain but
        /// caps it at 50, so a gain of 80 becomes 50 and the slider is set to 150. The settings
        /// change even when no settings dialog is open.
        /// </summary>
        internal void SetMicSliderPositionUsingGain(double dMicLevel_0_100)
        {
            if (dMicLevel_0_100 < 100)
            {
                app.recorderSettings.AudioMicVolumeGainPercents = 0;  // if volume<100 - no gain
                if (currentSettingsDialog != null)
                    currentSettingsDialog.slMicVolume.Value = dMicLevel_0_100;
            } else
            {
                app.recorderSettings.AudioMicVolumeGainPercents = Math.Min(app.recorderSettings.AudioMicVolumeGainPercents, 50);  // 100 is max 50% gain
                if (currentSettingsDialog != null)
                    currentSettingsDialog.slMicVolume.Value =  100 + app.recorderSettings.AudioMicVolumeGainPercents;
            }
        }

        private double GetRealMicLevel()
        {
            // The inverse of the slider mapping: a slider value below 100 is the level, and
            // anything else, or a closed dialog, gives 100. Example: a slider at 120 gives level
            // 100 and, in GetRealMicGain, gain 20.
            if ((currentSettingsDialog != null) && (currentSettingsDialog.slMicVolume.Value < 100))
                return currentSettingsDialog.slMicVolume.Value;
            return 100;  // volume stared using gain only allow us to show 100 volume 
        }

        private double GetRealMicGain()
        {
            // With no settings dialog open, the gain reads as 0 rather than the stored
            // AudioMicVolumeGainPercents.
            if (currentSettingsDialog != null)
            {
                if (currentSettingsDialog.slMicVolume.Value < 100)
                {
                    return 0; // If volume<100 - no gain
                }
                else
                {
                    return currentSettingsDialog.slMicVolume.Value - 100; // means gain+. 1=100.1, 50=150
                }
            }
            else
            {
                return 0;
            }
        }

        private void StartASIOMeter()
        {
            // The meter is attached only when the mic toggle is on, the checked source is an ASIO2
            // device, and no meter device is attached yet. The start time is recorded only in that
            // case.
            var curSoundSrcMicItem = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);
            // Just check if ASIO - Create VU Meter
            if (tbAudioMicEnabled.IsChecked.Value && curSoundSrcMicItem != null && curSoundSrcMicItem.Header is TFBAudioDeviceDescriptionCore && (curSoundSrcMicItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.BBAudioDeviceTypeASIO2 && smSoundSrcMic.Device == null)
            {
                startASIOMeterTime = DateTime.Now;
                smSoundSrcMic.Device = new BBAudioControls.BBSoundMeterDevice()
                {
                    Name = (curSoundSrcMicItem.Header as TFBAudioDeviceDescriptionCore).sDeviceId,
                    Type = BBAudioInfoType.ASIO2,
                    LeftChannel = 0,
                    RightChannel = 1
                };
                // The stored ASIO volume is a percentage, and the meter takes a fraction, so 75
                // becomes 0.75.
                smSoundSrcMic.AudioInfo.Level = app.recorderSettings.AudioAsioVolumePercents / 100.0;
            }
        }

        private void StopASIOMeter()
        {
            // The meter is detached only after more than 200 ms since it was attached. A stop
            // request within that window leaves it attached.
            if (smSoundSrcMic.Device != null && (DateTime.Now - startASIOMeterTime).TotalMilliseconds > 200)
            {
                smSoundSrcMic.Device = null;
            }
        }
    }    
}
