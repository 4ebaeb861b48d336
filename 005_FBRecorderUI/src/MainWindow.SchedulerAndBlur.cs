/*
 * Runs scheduled recordings, splits long recordings into segments (auto trimming), and keeps blur
 * areas that arrive as wsServer messages. A timer tick starts the task the Scheduler returns when
 * none is running, stops it at its EndTime, and runs its finish action only if the session is
 * unlocked. The same tick then checks whether the trimming interval has passed and switches to a
 * second recorder that was prepared in advance. Blur items are held in wsBlurItems by XPath and
 * sent to the active recorder only while it records, unless forced. The recorder's returned id is
 * stored so later updates and removals reach the same area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Reflection;
using BBLogLibraryCore;
using System.Management;
using BBAudioCore;
using PrideVex;
using FBRecorderCore;
using FBUtils;
using System.Threading.Tasks;

namespace FBRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        #region Vars
        /// <summary>
        /// Defaults to false; DevModeChanged is called whenever the value changes.
        /// </summary>
        public static readonly DependencyProperty DevModeProperty =
            DependencyProperty.Register("DevMode", typeof(bool), typeof(MainWindow), new PropertyMetadata(false, DevModeChanged));

        public static readonly DependencyProperty SchedulerProperty =
            DependencyProperty.Register("Scheduler", typeof(Scheduler), typeof(MainWindow));

        public static readonly DependencyProperty NewVideosCountProperty =
            DependencyProperty.Register("NewVideosCount", typeof(int), typeof(MainWindow));

        public static readonly DependencyProperty HasNewVideosProperty =
            DependencyProperty.Register("HasNewVideos", typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Application-relative image paths offered as ready-made webcam backgrounds.
        /// </summary>
        internal static readonly string[] PredefinedWebcamBackgrounds = new string[]
        {
            "/Images/grey_wall.jpg",
            "/Images/blue.jpg",
            "/Images/office_2.jpg"
        };

        /// <summary>
        /// 1920 * 4320 = 8,294,400 pixels, the area of two stacked 1920-wide, 2160-high screens.
        /// </summary>
        public static readonly int MaxRecordArea = 1920 * 4320;
        #endregion

        #region Scheduled Recordings

        /// <summary>
        /// Only one dialog is open at a time. While it is shown, the main UI and the region frame
        /// are hidden, and the timer tick skips all its work.
        /// </summary>
        private void btnScheduledTasks_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.scheduledTasksDialog != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already shown");
                return;
            }

            Scheduler.CheckTasks();
            scheduledTasksDialog = new ScheduledTasksDialog(this);
            // When the main window is not visible, the first close is cancelled and issued again
            // through the Dispatcher. This lets settings be saved, tasks re-checked and the main
            // UI restored before the dialog really closes. If the window is Visible by then, the
            // later close is not cancelled.
            scheduledTasksDialog.Closing += (object snd, System.ComponentModel.CancelEventArgs evt) =>
            {
                if (this.Visibility != System.Windows.Visibility.Visible)
                {
                    evt.Cancel = true;

                    // save any changes made to task grid
                    app.recorderSettings.Save(false);

                    Scheduler.CheckTasks();
                    ShowMainUI(true);
                    regionFrame.SetVisible(true);

                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        scheduledTasksDialog.Close();
                    }), new object[] { });
                }
            };
            scheduledTasksDialog.Closed += (object snd, EventArgs evt) =>
            {
                // Clearing the field lets the button open a new dialog and lets the timer tick run
                // its checks again.
                this.scheduledTasksDialog = null;
            };
            scheduledTasksDialog.Show();

            ShowMainUI(false);
            regionFrame.SetVisible(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Does nothing when no scheduled task is recording. Success sets NoErrors and failure sets
        /// NotificationProtection. Only tasks with Repeat None have their Status changed, to
        /// Inactive or Error; repeating tasks keep their status.
        /// </summary>
        private void SetScheduledTaskStopRecording(bool success)
        {
            if (scheduledTaskRecording == null) return;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, success: {0}", success);

            // Puts back the normal recording area, replacing the task's RegionRect that was
            // applied when the task started.
            regionFrame.SetSelectionRect(GetRecordingAreaRect());
            if (success)
            {
                scheduledTaskRecording.LastError = FBScheduledTaskError.NoErrors;
                if (scheduledTaskRecording.Repeat == FBScheduledTaskRepeat.None)
                {
                    scheduledTaskRecording.Status = FBScheduledTaskStatus.Inactive;
                }
            }
            else
            {
                scheduledTaskRecording.LastError = FBScheduledTaskError.NotificationProtection;
                if (scheduledTaskRecording.Repeat == FBScheduledTaskRepeat.None)
                {
                    scheduledTaskRecording.Status = FBScheduledTaskStatus.Error;
                }
            }

            Scheduler.UpdateTask(scheduledTaskRecording);

            Scheduler.CheckTasks();

            // The preview was stopped when the task began; it starts again here only if video
            // capture is enabled.
            regionFrame.StopWebcamPreview(false);
            if (app.recorderSettings.VideoCaptureEnabled)
                StartWebcamPreview();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion Scheduled Recordings

        /// <summary>
        /// Closes the popup and turns off ShowRecordNotification in the recorder settings.
        /// </summary>
        private void btnPopupVideosNewRecordingClose_Click(object sender, RoutedEventArgs e)
        {
            popupVideosNewRecording.IsOpen = false;
            app.recorderSettings.ShowRecordNotification = false;
        }

        #region Scheduler and AutoTrimming
        /// <summary>
        /// Returns early while the task dialog is open or a start or stop is in progress, so a task
        /// is never started or stopped in the middle of those.
        /// </summary>
        private void TimerSchedulerAndAutoTrimming_Tick(object sender, EventArgs e)
        {
            if (scheduledTasksDialog != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, scheduled tasks dialog is shown");
                return; // not while managing tasks
            }

            if (this.startStopRecordingInProcess)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, start or stop recording in process");
                return;
            }

            // If recording stopped some other way, the task reference is dropped so the tick goes
            // back to looking for the next task.
            if ((scheduledTaskRecording != null) && (!this.IsRecording))
            {
                scheduledTaskRecording = null;
            }

            // check if current task finished
            if (scheduledTaskRecording != null)
            {
                if (DateTime.Now >= scheduledTaskRecording.EndTime)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Task recording should be stopped: {0}", scheduledTaskRecording.Name);

                    if (this.CurrentSessionState == SessionNotification.SessionLocked)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Session is locked");
                    }

                    // Recording is stopped even when the session is locked; only the finish action
                    // depends on the lock state.
                    StopRecordingUI(false, false);

                    if (this.CurrentSessionState == SessionNotification.SessionUnlocked)
                    {
                        // CloseFlashBack has no case here, so for that action only the recording
                        // stops.
                        switch (scheduledTaskRecording.FinishAction)
                        {
                            case FBScheduledTaskEnd.ExitFlashBack:
                                ExitApplication();
                                break;
                            case FBScheduledTaskEnd.SleepComputer:
                                BBUtils.SetSuspendState(false, true, true);
                                break;
                            case FBScheduledTaskEnd.ShutdownComputer:
                                BBUtils.ShutdownPC();
                                break;
                        }
                    }
                    else
                    {
                        // CloseFlashBack is left out of this log because it needs no action
                        // anyway.
                        if (scheduledTaskRecording.FinishAction != FBScheduledTaskEnd.CloseFlashBack)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Session is locked, don't execute finish action");
                        }
                    }

                    // Cleared so the next tick asks the Scheduler for the next task.
                    scheduledTaskRecording = null;
                }
            }
            // check if time for next task arrived
            else
            {
                scheduledTaskRecording = Scheduler.GetNextTaskToRecord();

                // Under a license limit for scheduled recording, any found task is dropped and
                // nothing starts.
                if (app.IsLicenseLimitedFor(FBLimitation.ScheduleRecording))
                {
                    scheduledTaskRecording = null;
                }

                if (scheduledTaskRecording != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found a task to record: {0}", scheduledTaskRecording.Name);

                    // The task's region replaces the current selection; it is put back in
                    // SetScheduledTaskStopRecording.
                    this.regionFrame.SetSelectionRect(scheduledTaskRecording.RegionRect);
                    this.regionFrame.StopWebcamPreview(true);

                    StartRecordingUI(true, false);
                }
            }

            // Trimming needs all four conditions: the feature is enabled, the session is unlocked,
            // the recorder is recording, and no start or stop is running.
            if (!app.recorderSettings.AutoTrimmingEnabled || this.CurrentSessionState != SessionNotification.SessionUnlocked || !this.pFBRecorder.IsRecording() || this.startStopRecordingInProcess)
                return;

            // With AutoTrimmingMinutes at 30, an elapsed time of 29.5 minutes returns here, and
            // 30.0 continues.
            if (recordStopwatch.Elapsed.TotalMinutes < app.recorderSettings.AutoTrimmingMinutes)
                return;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Auto trimming time ({0} min) elapsed, start new video", recordStopwatch.Elapsed.TotalMinutes);

            StopRecordingInternal();

            // The segment that just ended is marked with status Recording and saved before the list
            // is changed for the next segment.
            this.curRecordInfo.Status = FBRecordStatus.Recording;
            this.app.recordsList.Save(false);

            // res stays false when no next record was prepared, for example because the second
            // recorder failed to initialize. In that case recording stops below.
            var res = false;
            if (this.nextRecordInfo != null)
            {
                // The pre-initialized second recorder becomes the active one, and the recorder
                // that just stopped becomes the spare to be set up again.
                var tmpPFBRecorder = this.pFBRecorder;
                this.pFBRecorder = this.pFBRecorderSecond;
                this.pFBRecorderSecond = tmpPFBRecorder;

                var prevSequenceId = this.curRecordInfo.SequenceId;

                this.curRecordInfo = this.nextRecordInfo;
                this.nextRecordInfo = null;
                // The new segment takes the old segment's SequenceId, so all segments of one
                // continuous recording share it.
                this.curRecordInfo.SequenceId = prevSequenceId;
                app.recordsList.Files.Add(this.curRecordInfo);
                this.app.recordsList.Save(false);

                res = this.StartRecordingInternal();
                if (res)
                {
                    // The next segment is prepared while this one records. If initialization does
                    // not succeed, nextRecordInfo is cleared, so the next trim falls through to
                    // stopping the recording.
                    this.nextRecordInfo = CreateNextRecordInfo(null);

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Init second recorder");
                    this.InitRecording(this.pFBRecorderSecond, this.nextRecordInfo).ContinueWith((task) =>
                    {
                        if (task.Result != MainWindow.InitRecorderResult.Success)
                        {
                            this.nextRecordInfo = null;
                        }
                    }).ConfigureAwait(false);

                    // Keeps only the two newest segments of this sequence. For example, segments
                    // A, B and C ordered by CreationTime: A's data and list entry are removed, and
                    // B and C remain.
                    var recs = app.recordsList.Files.Where(x => x.SequenceId == this.curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToList();
                    while (recs.Count > 2)
                    {
                        this.DeleteRecordingData(recs[0]);
                        app.recordsList.Remove(recs[0].Id);
                        recs.RemoveAt(0);
                    }

                }
            }

            if (!res)
            {
                // we can't continue with automatic video trimming, so stop recording
                this.StopRecordingUI(false, false);
            }
        }
        #endregion Scheduler and AutoTrimming

        #region Blur Support
        /// <summary>
        /// An id of -1 means the area has not yet been registered with the recorder.
        /// </summary>
        private class BlurData
        {
            public int id;
            public FBWSDataRect rect;

            public BlurData(FBWSDataRect rect)
            {
                this.id = -1;
                this.rect = rect;
            }

        }

        /// <summary>
        /// A null or empty rect removes the blur for that XPath. Otherwise an entry is created or
        /// its rect replaced, then sent to the recorder and stored.
        /// </summary>
        private void UpdateBlurItem(string xpath, FBWSDataRect rect)
        {
            BlurData item = null;
            // If the lookup throws, for example on a missing key, item stays null and a new entry
            // is created below.
            try
            {
                item = wsBlurItems[xpath];
            }
            catch { }

            if ((rect == null) || (rect.IsEmpty))
            {
                // RemoveBlur accepts null, so removing an XPath that was never stored is harmless.
                RemoveBlur(item);
                wsBlurItems.Remove(xpath);
                return;
            }

            if (item == null)
            {
                item = new BlurData(rect);
            }
            else
            {
                item.rect = rect;
            }

            UpdateBlurItem(item);
            wsBlurItems[xpath] = item;
        }

        /// <summary>
        /// Sends the area only while recording unless mandatory is true. A stored id updates the
        /// existing area; otherwise the id returned by TestAndAddAreaToBeBlurred is kept. The rect
        /// is converted from position and size to corners: x 10 with width 100 gives left 10 and
        /// right 110. Fractions are truncated by the int casts.
        /// </summary>
        private void UpdateBlurItem(BlurData item, bool mandatory = false)
        {
            if (mandatory || pFBRecorder.IsRecording())
            {
                if (item.id >= 0)
                    pFBRecorder.UpdateAreaToBeBlurred(item.id, (int)item.rect.x, (int)item.rect.y, (int)(item.rect.x + item.rect.width), (int)(item.rect.y + item.rect.height));
                else
                    item.id = pFBRecorder.TestAndAddAreaToBeBlurred((int)item.rect.x, (int)item.rect.y, (int)(item.rect.x + item.rect.width), (int)(item.rect.y + item.rect.height));
            }
        }

        /// <summary>
        /// Sends every stored area again. With mandatory true this happens whether or not the
        /// recorder is recording.
        /// </summary>
        private void UpdateBlurItems(bool mandatory = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var item in wsBlurItems.Values)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"BlurItem: {(int)item.rect.x},{(int)item.rect.y}");
                UpdateBlurItem(item, mandatory);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Areas are removed from the recorder only while it records, but the stored items are
        /// cleared in every case.
        /// </summary>
        private void ClearBlurItems()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (var item in wsBlurItems.Values)
            {
                RemoveBlur(item);
            }
            wsBlurItems.Clear();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// When not recording, nothing is sent and the item keeps its id.
        /// </summary>
        private void RemoveBlur(BlurData blur)
        {
            if (pFBRecorder.IsRecording())
            {
                if (blur != null)
                {
                    if (blur.id >= 0)
                        pFBRecorder.RemoveAreaToBeBlurred(blur.id);
                }
            }
        }

        private void WsServer_DataReceived(object sender, object e)
        {
            var item = e as FBWSDataBase;
            switch (item.Type)
            {
                case FBWSDataType.Status:
                    {
                        // Replies with the current recording, paused and start/stop-in-progress
                        // flags.
                        var dataStatus = new FBWSDataStatus(this.IsRecording, this.IsPaused, this.startStopRecordingInProcess);
                        wsServer.SendDataAsync(dataStatus);
                        break;
                    }
                case FBWSDataType.Close:
                    break;
                case FBWSDataType.BlurElement:
                    {
                        var data = e as FBWSDataBlurElements;
                        // An empty or null list clears all blur areas. Otherwise each listed item
                        // is updated on its own, and stored items that are missing from the
                        // message stay.
                        if ((data.Items == null) || (data.Items.Length == 0))
                        {
                            ClearBlurItems();
                            break;
                        }
                        foreach (var dataItem in data.Items)
                        {
                            UpdateBlurItem(dataItem.XPath, dataItem.Rect);
                        }
                        break;
                    }
                case FBWSDataType.StartRecording:
                    {
                        var data = e as FBWSDataStartRecording;
                        BBLog.Info(MethodBase.GetCurrentMethod(), "StartRecording rect: {0}", data.Rect);

                        if (!pFBRecorder.IsRecording())
                        {
                            // The start is queued through the Dispatcher to run later on the
                            // window's thread, where CanStartRecording is checked again.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (this.CanStartRecording())
                                {
                                    // Selects the received rect as a Window area, then runs the
                                    // same handler as the start button.
                                    RegionFrame_SelectionChanged(null, new RegionFrame.SelectionChangedEventArgs(RegionFrame.SelectionChangedEvent, new Int32Rect((int)data.Rect.x, (int)data.Rect.y, (int)data.Rect.width, (int)data.Rect.height), FBRecordingAreaMode.Window));
                                    btnStartRecording_Click(null, null);
                                }
                            }), new object[] { });
                        }
                        else
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Already recording");
                        }
                        break;
                    }
                case FBWSDataType.StopRecording:
                    {
                        BBLog.Warning(MethodBase.GetCurrentMethod(), "StopRecording");
                        if (pFBRecorder.IsRecording())
                        {
                            // Stopping is queued through the Dispatcher in the same way as
                            // starting.
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                StopRecordingUI(false, false);

                            }), new object[] { });
                        }
                        else
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Not recording");
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// When the server connection closes, all blur areas are dropped.
        /// </summary>
        private void WsServer_Closed(object sender, EventArgs e)
        {
            ClearBlurItems();
        }
        #endregion Blur Support
    }
}
