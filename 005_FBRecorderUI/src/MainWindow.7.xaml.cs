using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BBCustomControlsNew;
using BBLogLibraryCore;
using BBUtils;
using FBEditorCore;
using FBRecorderCore;
using FBRecorderUI.Properties;
using FBSettings;
using FBStyleNew;
using FBThirdPartyToolkit.MahApps;

namespace FBRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region Private properties

        private enum Hotkeys

        {

            StartStop = 1,

            PauseResume = 2,

            Restart = 3,

            Discard = 4,

            SwitchWebcamFullscreen = 5

        }



        /// <summary>
        /// These are the outcomes of InitRecording. Only Success lets recording proceed, and each
        /// of the other results below, apart from the unused ones, maps to its own error dialog.
        /// </summary>
        private enum InitRecorderResult

        {

            Undefined = -1,

            Success = 0,

            AlreadyRecording = 1,

            NoVideoEncoder = 2,

            FileNotFound = 3,

            PathNotFound = 4,

            AccessDenied = 5,

            Win32Error = 6,

            FailedInit = 7

        }

        #endregion



        /// <summary>
        /// Starts a recording from the main window or the tray. It prepares the first recorder,
        /// reports preparation failures unless noUI is set, then starts recording and the webcam
        /// preview, lists the new file and, with auto trimming on, prepares a second recorder.
        /// </summary>
        private async void StartStopRecordingUIInternal(bool fromWindowsTray, bool noUI = false)

            {

            // Set before the first await so that a second start or stop request made while
            // InitRecording is still pending returns at the guard above instead of starting a
            // second run.
            if (startStopRecordingInProcess)

                return;



            startStopRecordingInProcess = true;



            if (!IsRecording)

                {

                // Nothing is attempted unless the first recorder exists and reports a video
                // encoder.
                if (pFBRecorderFirst != null && pFBRecorderFirst.HasVideoEncoder == true)

                    {

                    bool proceed = true;



                    // The UI thread is released while the recorder is prepared, which is why the
                    // guard flag must already be set.
                    InitRecorderResult initResult = await InitRecording(pFBRecorderFirst, curRecordInfo);



                    if (initResult != InitRecorderResult.Success)

                        {

                        // With noUI the failure is not shown, but proceed is still cleared below
                        // and the failure cleanup runs.
                        if (noUI == false)

                            {

                            switch (initResult)

                                {

                                case InitRecorderResult.FileNotFound:

                                    {

                                    BBDialog dlg = BBDialog.Create(new BBDialogOptions

                                        {

                                        Caption = Properties.Resources.Cannot_Create_Video_File,

                                        Text = string.Format(Properties.Resources.Flashback_could_not_create_your_video_file_p, app.recorderSettings.SavePath),

                                        Icon = BBMessageBoxIcon.Error

                                        });



                                    // cancelAction is set to true for every link, so the dialog
                                    // itself never navigates. Only the send-report link does
                                    // anything, and it closes the dialog first.
                                    dlg.BeforeNavigateEvent += (navigateAction, out cancelAction) =>

                                        {

                                        if (navigateAction == "fb://sendreport/")

                                            {

                                            dlg.ManualClose();

                                            // BeginInvoke queues the bug report, so it opens after
                                            // this handler returns and the dialog has closed. It
                                            // does not open from inside the dialog's own event.
                                            Dispatcher.BeginInvoke((Action)(() =>

                                            {

                                                OpenBugReport();

                                            }));



                                            }

                                        cancelAction = true;

                                    };



                                    dlg.ShowDialog();

                                    break;

                                    }



                                case InitRecorderResult.PathNotFound:

                                    {

                                    BBDialog dlg = BBDialog.Create(new BBDialogOptions

                                        {

                                        Caption = Properties.Resources.Recordings_Folder_Not_Found,

                                        Text = String.Format(Properties.Resources.Flashback_could_not_find_the_recordings_folder_p, app.recorderSettings.SavePath),

                                        Icon = BBMessageBoxIcon.Error

                                        });



                                    dlg.BeforeNavigateEvent += (navigateAction, out cancelAction) =>

                                        {

                                        if (navigateAction == "fb://sendreport/")

                                            {

                                            dlg.ManualClose();

                                            Dispatcher.BeginInvoke((Action)(() =>

                                            {

                                                OpenBugReport();

                                            }));

                                            }

                                        cancelAction = true;

                                    };



                                    dlg.ShowDialog();

                                    break;

                                    }



                                case InitRecorderResult.Win32Error:

                                    {

                                    BBDialog dlg = BBDialog.Create(new BBDialogOptions

                                        {

                                        Caption = Properties.Resources.Unable_to_start_recording,

                                        Text = Properties.Resources.Flashback_could_not_start_recording,

                                        Icon = BBMessageBoxIcon.Error

                                        });



                                    dlg.BeforeNavigateEvent += (navigateAction, out cancelAction) =>

                                        {

                                        if (navigateAction == "fb://sendreport/")

                                            {

                                            dlg.ManualClose();

                                            Dispatcher.BeginInvoke((Action)(() =>

                                            {

                                                OpenBugReport();

                                            }));

                                            }

                                        cancelAction = true;

                                    };



                                    dlg.ShowDialog();

                                    break;

                                    }



                                case InitRecorderResult.AccessDenied:

                                    BBDialog.Show(string.Format(Properties.Resources.Flashback_could_not_access_the_recordings_folder_p, app.recorderSettings.SavePath),

                                        Properties.Resources.Access_Denied, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);

                                    break;



                                case InitRecorderResult.FailedInit:

                                    BBDialog.Show(Properties.Resources.Unable_to_init_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);

                                    break;

                                case InitRecorderResult.NoVideoEncoder:

                                    BBDialog.Show(Properties.Resources.Unable_to_find_video_encoder, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);

                                    break;

                                }

                            }



                        proceed = false;

                        }



                    if (proceed == true)

                        {

                        // Settings are saved only once preparation has succeeded, just before
                        // recording starts.
                        app.recorderSettings.Save(false);

                        app.commonSettings.Save(false);



                        // When the webcam is recorded as its own track or a scheduled task drives
                        // the recording, the preview is stopped before StartRecording and reopened
                        // in the block below.
                        if (IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null)

                            regionFrame.StopWebcamPreview(true);





                        proceed = StartRecording();



                        if (IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null)

                            {

                            if (proceed)

                                {

                                // The core webcam preview is skipped only for a scheduled
                                // recording that does not record a track per device. The frame is
                                // still made visible in both cases.
                                if (scheduledTaskRecording == null || app.recorderSettings.VideoCaptureTrackPerDevice == true)

                                    regionFrame.StartPreviewFromCoreWebcam();



                                regionFrame.SetVisible(true);

                                }

                            else

                                StartWebcamPreview();

                            }

                        }



                    if (proceed)

                        {

                        // This flag is cleared once recording has started.
                        fileWatcherUpdateFile = false;



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI");



                        // Need to start the timer for the sidepanel

                        if (sidePanel != null)

                            sidePanel.StartTimer();



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI 1");

                        // The title is assigned before the entry is added to the list, so the
                        // saved list holds the new title.
                        curRecordInfo.Title = GetNextVideoTitle();



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI 2");



                        // We have to add the new file to the list here to be able to monitor the file size

                        app.recordsList.Files.Add(curRecordInfo);



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI 3");



                        // Auto trimming

                        if (app.recorderSettings.AutoTrimmingEnabled)

                            curRecordInfo.TrimLength = app.recorderSettings.AutoTrimmingMinutes * 60;



                        app.recordsList.Save(false);



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI 4");

                        UpdateTrayIcon();



                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Recording started, update UI 5");



                        if (app.recorderSettings.AutoTrimmingEnabled)

                            {

                            // Set up a second recorder in the background to speed up the display of the red recording icon.

                            pFBRecorderSecond = new TFBRecorderCore(pFBGlobalData);

                            // The next record info is prepared together with a new recorder, so
                            // the two must stay paired. It is cleared below if that recorder fails
                            // to prepare.
                            nextRecordInfo = CreateNexRecordInfo(null);



                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Init second recorder");

                            // This task is not awaited, so the UI continues while the second
                            // recorder prepares. The continuation reads task.Result only after the
                            // task has finished, so it does not block, and it may run off the UI
                            // thread.
                            InitRecording(pFBRecorderSecond, nextRecordInfo).ContinueWith(task =>

                                {

                                var x = task.Result;

                                if (x != InitRecorderResult.Success)

                                    nextRecordInfo = null;

                                }).ConfigureAwait(false);

                            }

                        }

                    else

                        {

                        // On failure the current record info is dropped before the side panel
                        // closes and the UI returns to its idle state.
                        curRecordInfo = null;



                        // Close the sidepanel

                        if (sidePanel != null)

                            {

                            sidePanel.DoClose();

                            sidePanel = null;

                            }



                        // These calls undo the recording state so the main window shows as not
                        // recording.
                        SetScheduledTaskStopRecording(false);

                        ShowMainUI(true);

                        UpdateUI();

                        StopRecordingUI(false, false);

                        }



                    // The guard is released only in this branch.
                    startStopRecordingInProcess = false;

                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

                    }

                }

            else

                {

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Some modified");

                }

            }

        }

    }
