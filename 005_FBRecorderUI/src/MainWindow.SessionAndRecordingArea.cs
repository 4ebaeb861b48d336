/*
 * Handles microphone source selection and level syncing, session lock and unlock, display changes,
 * recording-area menus, switching between the main and videos windows, and upkeep of the records
 * list. Choosing a mic menu item goes through UpdateSoundSrcMic, which attaches a meter device
 * whose level events move the settings slider. The holdUpdatingMic flag, shared by
 * slMicVolume_ValueChanged and the level callback, keeps those two from feeding each other.
 * Session Lock stores topmost, recording and pause state in fields that the later Unlock reads
 * back, so the two must arrive in that order. Recording-area handlers write app.recorderSettings
 * first and then refresh the region frame, titles and UI from those settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;

using PrideVex;            // BBUtils
using BBLogLibraryCore;    // BBLog
using BBCustomControlsNew; // BBSoundMeter
using FBUtils;           // FBConst

using BBAudioCore;
using BBAudioControls;

using FBRecorderCore;      // TFBRecorderCore, TDisplayAdapterOutputCore
using FBRecorderUI.Properties;
using FBStyleNew;
using FBThirdPartyToolkit.MahApps; // BBTreeHelpers

using MaterialDesignThemes.Wpf;

using System.Net.Http;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using FBThirdPartyToolkit;

namespace FBRecorderUI
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : MetroWindow
  {
    /// <summary>
    /// With updateForSettings false the meter device is always reset and rebuilt when the mic
    /// toggle is on. With true, the method acts only when no device is attached yet, and it ignores
    /// the toggle. ASIO devices get no meter device: the slider takes the saved ASIO percent, and
    /// the ASIO meter starts only if the mic is enabled. Other devices get a meter device named by
    /// sDeviceId.
    /// </summary>
    internal void UpdateSoundSrcMic(bool updateForSettings = false)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      if (!updateForSettings || (smSoundSrcMic.Device == null))
      {
        // Clearing first means that no checked item, or an ASIO item, leaves the meter without a
        // device. slMicVolume_ValueChanged checks for that before writing a level.
        smSoundSrcMic.Device = null;
        if ((bool)tbAudioMicEnabled.IsChecked || updateForSettings)
        {
          var pCheckedMenuItem = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);
          if (pCheckedMenuItem != null)
          {
            if (pCheckedMenuItem.Header is TFBAudioDeviceDescriptionCore &&
              (pCheckedMenuItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.adtAsio)
            {
              // The settings dialog may not be open, so its slider is only set when the dialog
              // exists.
              if (currentSettingsDialog != null)
                currentSettingsDialog.slMicVolume.Value = app.recorderSettings.AudioAsioVolumePercents;
              if (tbAudioMicEnabled.IsChecked == true)
                StartASIOMeter();
            }
            else
            {
              var name = "";
              // If the header is not a device description the name stays empty.
              if (pCheckedMenuItem.Header is TFBAudioDeviceDescriptionCore)
                name = (pCheckedMenuItem.Header as TFBAudioDeviceDescriptionCore).sDeviceId;
              smSoundSrcMic.Device = new BBSoundMeterDevice { Name = name, Type = BBAudioInfoType.AudioInputSource };

              // Level is scaled by 100 here and divided by 100 in slMicVolume_ValueChanged, so a
              // level of 0.35 puts the slider at 35.
              SetMicSliderPositionUsingGain(smSoundSrcMic.AudioInfo.Level * 100);
              if (tbAudioMicEnabled.IsChecked == true)
                smSoundSrcMic.AudioInfo.OnLevel += AudioInfo_OnLevelMic;
            }
          }
        }
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Checks the clicked item and unchecks its siblings by hand, giving radio behaviour, and then
    /// rebuilds the meter and title.
    /// </summary>
    private void SoundSourceMicMenuItem_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      // While holdUpdateSound is set the selection is left untouched, but the popup still closes
      // below.
      if (!holdUpdateSound)
      {
        foreach (MenuItem mi in spSoundSrcMicItems.Children.Cast<MenuItem>())
          mi.IsChecked = mi == sender;
        UpdateSoundSrcMic();
        UpdateSoundSrcMicTitle();
      }

      //Close PopupBox
      var pPopupBox = (sender as DependencyObject).TryFindParent<PopupBox>();
      // TryFindParent yields null when the item is not hosted in a PopupBox, in which case nothing
      // is closed.
      if(pPopupBox!=null)
        pPopupBox.IsPopupOpen = false;

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Writes the slider's value back to the settings and the meter. ASIO stores the raw slider
    /// percent. Other devices store the gain from GetRealMicGain and apply GetRealMicLevel as a
    /// fraction. It reads currentSettingsDialog, so it must only run while that dialog exists.
    /// </summary>
    internal void slMicVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      // The guard stops re-entry when UpdateMicVolume or the level callback moves the slider while
      // this handler runs.
      if (!holdUpdatingMic)
      {
        holdUpdatingMic = true;

        var pCheckedMenuItem = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);
        if (pCheckedMenuItem != null && pCheckedMenuItem.Header is TFBAudioDeviceDescriptionCore &&
          (pCheckedMenuItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.adtAsio)
        {
          // The cast truncates, so a slider value of 42.7 is stored as 42.
          app.recorderSettings.AudioAsioVolumePercents = (int)currentSettingsDialog.slMicVolume.Value;
          if (smSoundSrcMic.Device != null)
            smSoundSrcMic.AudioInfo.Level = currentSettingsDialog.slMicVolume.Value / 100d;
        }
        else
        {
          app.recorderSettings.AudioMicVolumeGainPercents = (int)GetRealMicGain();
          if (smSoundSrcMic.Device != null)
            smSoundSrcMic.AudioInfo.Level = GetRealMicLevel() / 100d;
        }

        currentSettingsDialog.UpdateMicVolume();

        holdUpdatingMic = false;
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }
    
    /// <summary>
    /// Level events are marshalled to the window's Dispatcher, because WPF controls must be changed
    /// on their owning thread.
    /// </summary>
    private void AudioInfo_OnLevelMic(object sender, BBAudioLevelEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      Dispatcher.BeginInvoke((Action)(() =>
      {
        // Raising the flag around the move makes slMicVolume_ValueChanged ignore any ValueChanged
        // it causes, so the meter level is not written back from its own reading.
        holdUpdatingMic = true;
        SetMicSliderPositionUsingGain(e.Level * 100);
        holdUpdatingMic = false;
      }));

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Only logs the new power mode and takes no other action.
    /// </summary>
    private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", e.Mode);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Handles Lock by saving and clearing the Topmost flags and stopping any recording, and Unlock
    /// by restoring them and starting a fresh recording if one was interrupted.
    /// </summary>
    private void SessionNotificationUtil_SessionChanged(object sender, SessionNotificationEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", e.Notification);

      // A repeated notification with the same state is ignored, so two Locks in a row do not
      // overwrite the saved wakeup values.
      if (CurrentSessionState != e.Notification)
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "SessionState changed");
        CurrentSessionState = e.Notification;

        switch (e.Notification)
        {
          case SessionNotification.Lock:
            // Each Topmost value is saved before it is cleared so that Unlock can restore it. The
            // optional windows are saved only when they exist.
            topmostOnWakeup = Topmost;
            Topmost = false;
            topmostRegionFrameOnWakeup = regionFrame.Topmost;
            regionFrame.Topmost = false;
            if (sidePanel != null)
            {
              topmostSidePanelOnWakeup = sidePanel.Topmost;
              sidePanel.Topmost = false;
            }
            if (scheduledTasksDialog != null)
            {
              topmostScheduledTasksOnWakeup = scheduledTasksDialog.Topmost;
              scheduledTasksDialog.Topmost = false;
            }
            if (CurrentScheduledTaskDialog != null)
            {
              topmostScheduledTaskOnWakeup = CurrentScheduledTaskDialog.Topmost;
              CurrentScheduledTaskDialog.Topmost = false;
            }
            // Both states are read before StopRecording, which would otherwise change what they
            // report.
            bRecordOnWakeup = pFBRecorder.IsRecording();
            bPauseOnWakeup = pFBRecorder.IsRecordingPaused();
            if (bRecordOnWakeup)
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "In recording state, stop recording");
              StopRecording();
              // The interrupted file is marked Error and the list is saved at once. Unlock starts
              // a new file rather than continuing this one.
              curRecordInfo.Status = FBRecordStatus.Error;
              app.recordsList.Save(false);
            }
            regionFrame.StopWebcamPreview(false);
            break;
          case SessionNotification.Unlock:
            regionFrame.Topmost = topmostRegionFrameOnWakeup;
            Topmost = topmostOnWakeup;
            if (sidePanel != null)
              sidePanel.Topmost = topmostSidePanelOnWakeup;
            if (scheduledTasksDialog != null)
              scheduledTasksDialog.Topmost = topmostScheduledTasksOnWakeup;
            if (CurrentScheduledTaskDialog != null)
              CurrentScheduledTaskDialog.Topmost = topmostScheduledTaskOnWakeup;

            if (app.recorderSettings.VideoCaptureEnabled)
            {
              // Preview starts unless a recording will resume with the webcam as a separate track;
              // in that case the success path starts the preview from the core webcam instead.
              if (!bRecordOnWakeup || !IsVideoCaptureAsSeparateTrack)
                StartWebcamPreview();
            }

            if (bRecordOnWakeup)
            {
              BBLog.Info(MethodBase.GetCurrentMethod(), "Start recording after session unlock");

              // The interrupted record is kept so its SequenceId can be carried to the new file,
              // and so it can be restored as curRecordInfo if the restart fails.
              var recInfo = curRecordInfo;

              bRecordOnWakeup = false;
              // nextRecordInfo?.Path passes null when no next record was prepared.
              curRecordInfo = CreateNextRecordInfo(nextRecordInfo?.Path);

              // ContinueWith runs off the UI thread, so all window and UI work inside is sent back
              // through the Dispatcher.
              InitRecording(pFBRecorder, curRecordInfo).ContinueWith(t =>
              {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                  // StartRecording is only attempted when initialisation returned Success, because of
                  // the short-circuit.
                  if (t.Result == InitRecorderResult.Success && StartRecording())
                  {
                    if (IsVideoCaptureAsSeparateTrack)
                    {
                      regionFrame.StartPreviewFromCoreWebcam();
                      regionFrame.SetVisible(true);
                    }

                    // The shared SequenceId ties the resumed file to the one stopped at Lock.
                    curRecordInfo.SequenceId = recInfo.SequenceId;
                    app.recordsList.Files.Add(curRecordInfo);
                    app.recordsList.Save(false);
                    // A pause is re-applied only after the new recording has actually started.
                    if (bPauseOnWakeup)
                    {
                      BBLog.Info(MethodBase.GetCurrentMethod(), "Pause recording after session unlock");
                      PauseRecording();
                    }
                    // The second recorder is prepared for the next file. If its initialisation
                    // fails, nextRecordInfo is dropped so it is not used.
                    if (pFBRecorderSecond != null && nextRecordInfo != null)
                    {
                      BBLog.Info(MethodBase.GetCurrentMethod(), "Init second recorder");
                      InitRecording(pFBRecorderSecond, nextRecordInfo).ContinueWith(task =>
                      {
                        if (task.Result != InitRecorderResult.Success)
                          nextRecordInfo = null;
                      }).ConfigureAwait(false);
                    }
                  }
                  else
                  {
                    //Try start webcam preview second attempt
                    if (app.recorderSettings.VideoCaptureEnabled)
                      StartWebcamPreview();

                    // On a failed restart the previous record becomes current again and the UI
                    // returns to its non-recording state with the main window shown.
                    curRecordInfo = recInfo;

                    if (sidePanel != null)
                    {
                      sidePanel.DoClose();
                      sidePanel = null;
                    }

                    ShowMainUI(true);
                    UpdateUI();
                    StopRecordingUI(false, false);
                  }
                }));
              });
            }
            break;
        }

      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// After a display configuration change, the adapter list is rebuilt first. Then the region
    /// frame is resized and its selection recomputed from the current settings.
    /// </summary>
    private void WndProcUtil_DisplayChanged(object sender, EventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      UpdateDisplayAdaptersList();
      SetupDisplayAdapters();
      UpdateScreenTitle();
      SetWebcamSizeMode(app.recorderSettings.WebcamSizeMode);
      regionFrame.UpdateSize();
      regionFrame.SetSelectionRect(GetRecordingAreaRect());
      UpdateUI();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// True exactly when GetX264ExePath finds an executable.
    /// </summary>
    public bool IsX264ExeExists()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      var result = GetX264ExePath() != null;

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
      return result;
    }

    /// <summary>
    /// Returns the first *.exe in the x264 folder under the custom data path, or null when the
    /// folder is missing or has no executables. If there are several, which one is picked depends
    /// on enumeration order.
    /// </summary>
    public string GetX264ExePath()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      string result = null;

      var pFolder = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.VideolanX264Folder);
      if (Directory.Exists(pFolder))
      {
        var di = new DirectoryInfo(pFolder);
        result = di.GetFiles("*.exe").Select(x => x.FullName).FirstOrDefault();
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
      return result;
    }

    /// <summary>
    /// Edits width and height by ref in the dialog. On confirm the size is clamped to the desktop
    /// and the origin is moved left or up so the region still fits. Example: with a desktop at X 0
    /// and width 1920, a width of 800 at X 1500 moves X to min(1500, 1920-800) = 1120.
    /// </summary>
    internal void CustomSizeDialog()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      int nWidthValue = app.recorderSettings.RegionRect.Width;
      int nHeightValue = app.recorderSettings.RegionRect.Height;
      if (RegionFrameCustomSizeDialog.Show(regionFrame.GetCustomDialogPosition(), ref nWidthValue, ref nHeightValue))
      {
        var rect = GetDesktopRect();
        app.recorderSettings.RegionRect.Width = Math.Min(nWidthValue, rect.Width);
        app.recorderSettings.RegionRect.Height = Math.Min(nHeightValue, rect.Height);
        app.recorderSettings.RegionRect.X = Math.Min(app.recorderSettings.RegionRect.X, rect.X + rect.Width - app.recorderSettings.RegionRect.Width);
        app.recorderSettings.RegionRect.Y = Math.Min(app.recorderSettings.RegionRect.Y, rect.Y + rect.Height - app.recorderSettings.RegionRect.Height);
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.CustomSize;
        regionFrame.SetSelectionRect(GetRecordingAreaRect());
        regionFrame.CheckWebcamLocation();
      }
      // Selection, title and UI are refreshed even when the dialog is cancelled.
      SetFullscreenSelection();
      UpdateScreenTitle();
      UpdateUI();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Custom size and window items only switch mode. A child of the fullscreen submenu selects a
    /// specific display or the default one. Clicking fullscreen itself picks the first adapter only
    /// when the submenu is empty and at least one adapter exists; otherwise it changes no settings.
    /// </summary>
    private void RecordingAreaMenu_Item_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      if (sender == miCustomSize)
      {
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.CustomSize;
        regionFrame.SwitchMode(RegionFrame.Mode.CustomSize);
      }
      else if (sender == miWindow)
      {
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Window;
        regionFrame.SwitchMode(RegionFrame.Mode.Window);
      }
      else if ((sender as MenuItem).Parent == miFullscreen)
      {
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
        // An untagged child is the default fullscreen entry, stored as an empty display name.
        // SetFullscreenSelection matches on that empty name.
        if ((sender as MenuItem).Tag == null) //default full screen
          app.recorderSettings.RecordingDisplay = "";
        else
        {
          var displayAdapter = (sender as MenuItem).Tag as TDisplayAdapterOutputCore;
          app.recorderSettings.RecordingDisplay = displayAdapter.sName;
        }
        regionFrame.SwitchMode(RegionFrame.Mode.Normal);
        regionFrame.SetSelectionRect(GetRecordingAreaRect());
        UpdateUI();
      }
      else if (sender == miFullscreen && miFullscreen.Items.Count == 0 && displayAdaptersList.Length != 0)
      {
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
        app.recorderSettings.RecordingDisplay = displayAdaptersList[0].sName;
        regionFrame.SwitchMode(RegionFrame.Mode.Normal);
        regionFrame.SetSelectionRect(GetRecordingAreaRect());
        UpdateUI();
      }

      SetFullscreenSelection();
      UpdateScreenTitle();

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Hovering the untagged entry highlights every adapter under a formatted title. A tagged entry
    /// highlights only its own adapter, titled by the item header.
    /// </summary>
    private void RecordingAreaMenu_Item_MouseEnter(object sender, MouseEventArgs e)
    {
      TDisplayAdapterOutputCore[] displays;
      string title;
      if ((sender as MenuItem).Tag == null)
      {
        displays = displayAdaptersList;
        title = string.Format(Properties.Resources.Displays_n, (sender as MenuItem).Header);
      }
      else
      {
        var displayAdapter = (sender as MenuItem).Tag as TDisplayAdapterOutputCore;
        displays = new[] { displayAdapter };
        title = (sender as MenuItem).Header.ToString();
      }
      regionFrame.ShowMonitorTitle(displays, title);
    }

    private void RecordingAreaMenu_Item_MouseLeave(object sender, MouseEventArgs e)
    {
      regionFrame.HideMonitorTitle();
    }

    /// <summary>
    /// An item is checked only in fullscreen mode: a tagged item when its adapter name equals
    /// RecordingDisplay, the untagged item when RecordingDisplay is null or empty. In any other
    /// mode every item is unchecked.
    /// </summary>
    private void SetFullscreenSelection()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      foreach (MenuItem mi in miFullscreen.Items.Cast<MenuItem>())
        mi.IsChecked = (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.Fullscreen) &&
          (((mi.Tag != null) && ((mi.Tag as TDisplayAdapterOutputCore).sName == app.recorderSettings.RecordingDisplay))
           || ((mi.Tag == null) && string.IsNullOrEmpty(app.recorderSettings.RecordingDisplay)));

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Before content has rendered, a state change leaves the region frame as it is.
    /// </summary>
    private void MetroWindow_StateChanged(object sender, EventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, state: {0}", WindowState);

      if (contentRendered)
        regionFrame.SetVisible(true);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Stores the new selection and looks for an adapter whose bounds match it exactly. A match
    /// forces fullscreen mode unless the frame is in window mode. Example: a custom selection of
    /// 0,0,1920x1080 over a display of the same bounds becomes fullscreen on that display. Without
    /// a match RecordingDisplay becomes null.
    /// </summary>
    internal void RegionFrame_SelectionChanged(object sender, RegionFrame.SelectionChangedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, newRect: {0}", e.NewRect);

      app.recorderSettings.RegionRect = e.NewRect;
      var display = displayAdaptersList.Where(x => (x.Left == e.NewRect.X) && (x.Top == e.NewRect.Y) && (x.Width == e.NewRect.Width) && (x.Height == e.NewRect.Height)).FirstOrDefault();
      app.recorderSettings.RecordingDisplay = display != null ? display.sName : null;
      app.recorderSettings.RecordingAreaMode = e.Mode;
      if (display != null && e.Mode != FBRecordingAreaMode.Window)
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
      UpdateScreenTitle();

      //If webcam recording disabled, selection must not be changed
      if (!app.recorderSettings.VideoCaptureEnabled)
        app.recorderSettings.VideoCaptureRect = new Rect(0, 0, 0, 0);

      // With capture disabled the webcam rect has just been zeroed, before the location check
      // runs.
      regionFrame.CheckWebcamLocation();

      UpdateUI();

      // The selection is applied again from the updated settings, since mode and display may have
      // changed above.
      regionFrame.SetSelectionRect(GetRecordingAreaRect());

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Showing restores the normal window state and then shows the main window and the region
    /// frame, also through the native call. Hiding hides the region frame before the main window.
    /// </summary>
    public void ShowAllMainUI(bool show, bool doRefresh = false)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);

      if (show)
      {
        doRefresh = doRefresh && (WindowState == WindowState.Minimized);
        WindowState = WindowState.Normal;

        ShowMainUI(true);
        regionFrame.SetVisible(true);

        BBUtils.ShowWindow(new WindowInteropHelper(this).Handle, 1); //SW_SHOWNORMAL = 1
      }
      else
      {
        regionFrame.SetVisible(false);
        ShowMainUI(false);
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    public void ShowMainUI(bool show)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);

      Visibility = show ? Visibility.Visible : Visibility.Hidden;

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Removes every entry whose file is missing and returns whether any was removed. The index
    /// advances only for kept entries, so after a removal the same index is checked again.
    /// </summary>
    private bool ClearRecordingListAndCheckNewRecording()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      var result = false;

      //clear all not exists records
      for (var i = 0; i < app.recordsList.Files.Count;)
        if (!File.Exists(app.recordsList.Files[i].Path))
        {
          BBLog.Info(MethodBase.GetCurrentMethod(), "File doesn't exist: {0}", app.recordsList.Files[i].Path);
          app.recordsList.Remove(app.recordsList.Files[i].Id);
          result = true;
        }
        else
          i++;

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", result);
      return result;
    }

    /// <summary>
    /// The list is saved only when stale entries were removed. It is then pushed to the videos
    /// window if that window exists.
    /// </summary>
    internal void UpdateRecordsList()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      if (ClearRecordingListAndCheckNewRecording())
        app.recordsList.Save(false);
      if (videosWindow != null)
        videosWindow.UpdateRecordsList(app.recordsList);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    private void btnVideos_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());
      ShowVideos();
      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// If any edge of the window lies outside monRect, the window is centred on it. Example: a
    /// 400x300 window on a 1920x1080 monitor at 0,0 gets Left 760 and Top 390.
    /// </summary>
    internal void UpdatePositionOnMonitor(Rect monRect)
    {
      BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, monRect {0}", monRect);
      var rect = new Rect(Left, Top, ActualWidth, ActualHeight);
      BBLog.Info(MethodBase.GetCurrentMethod(), "Current window rect {0}", rect);
      if (!((rect.Left >= monRect.Left) && (rect.Top >= monRect.Top) && (rect.Right <= monRect.Right) && (rect.Bottom <= monRect.Bottom)))
      {
        BBLog.Info(MethodBase.GetCurrentMethod(), "Position not inside monitor");
        Left = monRect.Left + (monRect.Width - ActualWidth) / 2;
        Top = monRect.Top + (monRect.Height - ActualHeight) / 2;
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Creates the videos window on first use with its event handler; later calls re-show the
    /// existing one. Either way the main UI is hidden afterwards and a usage stat is recorded.
    /// </summary>
    internal void ShowVideos()
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      if (videosWindow == null)
      {
        videosWindow = new VideosWindow();
        videosWindow.FBWindowEvent += new VideosWindow.FBWindowEventHandler((_s, _e) =>
        {
          switch (_e.Kind)
          {
            // Hide from the videos window means the user is returning to the main UI.
            case FBWindowEventKind.Hide:
              // Hiding the videos window returns to the main UI on the monitor rect carried in the
              // event data.
              videosWindowVisible = false;
              UpdatePositionOnMonitor((Rect)_e.Data);
              ShowAllMainUI(true, true);

              // The list is refreshed only when some records had their new flag cleared.
              if (ClearRecordingsNewFlag() > 0)
                UpdateRecordsList();
              break;
            case FBWindowEventKind.Close:
              // Closing the videos window exits the application unless the main window is already
              // closing.
              videosWindow = null;
              if (!windowClosing)
                ExitApplication();
              break;
          }
        });
        // The list is filled before the first Show, so the window opens with current data.
        UpdateRecordsList();
        videosWindow.Show();
        videosWindowVisible = true;
      }
      else
      {
        videosWindow.Visibility = Visibility.Visible;
        videosWindow.SetPositionFromSetting();
        videosWindowVisible = true;
        // The window is reshown maximized if it was last maximized, and normal otherwise.
        BBUtils.ShowWindow(new WindowInteropHelper(videosWindow).Handle, (uint)(videosWindow.lastWindowState == WindowState.Maximized ? 3 : 1)); //SW_SHOWMAXIMIZED = 3, SW_SHOWNORMAL = 1
      }

      ShowAllMainUI(false, false);

      app.fbStats.AddUsageStat(UsageStatAction.VideosOpened);

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Copies a record into the save path and returns the result of Copy. It returns null for an
    /// unknown id or a failed copy, and saves and refreshes the list only on success.
    /// </summary>
    public string CopyRecording(string id)
    {
      BBLog.Info(MethodBase.GetCurrentMethod());

      string result = null;

      var rec = app.recordsList.Files.FirstOrDefault(x => x.Id == id);
      if (rec != null)
      {
        var title = rec.Title;
        // The suffix is added only when the title does not already end with what Copy_format gives
        // for an empty title, so copying a copy does not stack suffixes.
        if (!rec.Title.EndsWith(string.Format(Properties.Resources.Copy_format, "")))
          title = string.Format(Properties.Resources.Copy_format, rec.Title);

        result = app.recordsList.Copy(id, app.recorderSettings.SavePath, title);
        if (result != null)
        {
          app.recordsList.Save(false);
          UpdateRecordsList();
        }
      }

      BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", result);
      return result;
    }
  }
}
