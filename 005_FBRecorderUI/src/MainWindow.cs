/*
 * Builds the microphone and webcam pick-lists from the devices found on the machine. It then
 * checks the saved recorder settings against what the machine offers: devices present, displays,
 * graphics engine support and license limits. Any value that cannot be honoured is corrected in
 * app.recorderSettings before the toggles and labels are updated from it. The Load* methods find
 * the saved device by matching it against menu item headers, so SetupAudio and SetupVideoCapture
 * must fill the menus first; with empty menus the matching feature is switched off. The file also
 * runs the modal settings dialog, saving changes only when it returns true, and recomputes the
 * Start button and overlay state in UpdateUI after every toggle.
 */
using FBRecorderCore;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using System.Windows.Resources;
using System.Windows.Media.Animation;
using FBUtils;
using BBCustomControlsNew;
using BBLogLibraryCore;
using System.Diagnostics.CodeAnalysis;
using System.Management;
using FBTypesCore;
using BBAudioCore;

namespace FBRecorderUI
{
  public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
  {
    /// <summary>
    /// Rebuilds the microphone menu from the enumerated endpoints and records whether any other
    /// endpoint type exists, which decides if PC audio can be enabled at all.
    /// </summary>
    private void SetupAudio()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // The flag is raised only while the old items are cleared and is dropped again before any
      // new item is added.
      holdUpdateSound = true;

      spSoundSrcMicItems.Children.Clear();

      holdUpdateSound = false;

      //----------------------------------------------------------------------------------
      //Microphone
      //----------------------------------------------------------------------------------
      List<TFBAudioDeviceDescriptionCore> aEndpoints = TFBRecorderCore.EnumerateAudioOutputs();

      // Every endpoint that is not ASIO or MM is counted as a render device here, and that is the
      // only thing the PC audio toggle depends on.
      bool bRenderDevicesExist = false;

      foreach (var Endpoint in aEndpoints)
      {
        if (Endpoint.FBAudioDeviceType == TFBAudioDeviceTypeCore.ASIODevice || Endpoint.FBAudioDeviceType == TFBAudioDeviceTypeCore.MMDevice)
        {
          MenuItem mi = new MenuItem();

          // The header holds the descriptor object itself, not text; later code casts Header back
          // to read sDeviceId and the type, and the label shows its ToString.
          mi.Header = Endpoint;
          mi.IsCheckable = true;
          mi.Click += new RoutedEventHandler(SoundSourceMicMenuItem_Click);

          mi.Style = app.Resources["FBMenuItemAlt"] as Style;

          spSoundSrcMicItems.Children.Add(mi);
        }
        else bRenderDevicesExist = true;
      }

      // With no ASIO or MM endpoints the microphone toggle is greyed out, and LoadAudioMicSettings
      // will then also switch the microphone off in the settings.
      tbAudioMicEnabled.IsEnabled = spSoundSrcMicItems.Children.Count > 0;

      tbAudioPCEnabled.IsEnabled = bRenderDevicesExist;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Same pattern as the microphone menu, for webcams. LoadVideoCaptureSettings and the click
    /// handler cast every Header to TFBVideoCaptureDeviceDescriptionCore without a type check, so
    /// videoCaptureDevices must hold only that type.
    /// </summary>
    private void SetupVideoCapture()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      spVideoCaptureDeviceItems.Children.Clear();

      foreach (var videoCaptureDevice in videoCaptureDevices)
      {
        MenuItem mi = new MenuItem();

        mi.Header = videoCaptureDevice;
        mi.IsCheckable = true;
        mi.Click += new RoutedEventHandler(VideoCaptureDeviceMenuItem_Click);

        mi.Style = app.Resources["FBMenuItemAlt"] as Style;

        spVideoCaptureDeviceItems.Children.Add(mi);
      }

      tbVideoCaptureEnabled.IsEnabled = spVideoCaptureDeviceItems.Children.Count > 0;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Only background type 3 is reset, to -1, when the image fails to load; any other saved type
    /// is kept even if loading fails.
    /// </summary>
    private void UpdateWebcamBackgroundImage()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      /* Load webcam background image: */
      if (!this.LoadWebcamBackgroundImage() && app.recorderSettings.VideoCaptureBackgroundType == 3)
      {
        app.recorderSettings.VideoCaptureBackgroundType = -1;
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Corrects and applies all saved settings in a fixed order: screen, microphone, PC audio,
    /// webcam, then the webcam background.
    /// </summary>
    private void LoadSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // Clamps the trim length into 1..60 minutes, e.g. a saved 0 becomes 1 and 90 becomes 60;
      // UpdateUISettings relies on this range when picking singular or plural text.
      app.recorderSettings.AutoTrimmingMinutes = Math.Min(60, Math.Max(1, app.recorderSettings.AutoTrimmingMinutes));

      LoadScreenVideoSettings();

      LoadAudioMicSettings();

      LoadAudioPCSettings();

      LoadVideoCaptureSettings();

      UpdateWebcamBackgroundImage();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Normalises screen capture settings, fills in defaults that depend on hardware and prepares
    /// the region frame and highlight images.
    /// </summary>
    private void LoadScreenVideoSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // A saved window selection is not restored; the session starts in region mode instead.
      if(app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.SelectWindow)
      {
        app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.SelectRegion;
      }

      // Enumerated here because the FPS default below depends on whether any encoder is hardware
      // based.
      videoEncoders = TFBVideoEncoderParametersCore.EnumerateH264Encoders(true);

      tbScreenCaptureEnabled.IsChecked = app.recorderSettings.ScreenCaptureEnabled;

      /* Verify recording display: */
      if(app.recorderSettings.RecordingDisplay == null && displayAdaptersList.Length > 0)
      {
        var Display = displayAdaptersList.FirstOrDefault(x => x.bPrimary);

        if (Display != null)
        {
          app.recorderSettings.RecordingDisplay = Display.sName;
        }
        else
        {
          app.recorderSettings.RecordingDisplay = displayAdaptersList[0].sName;
        }
      }

      // Order matters here: the fullscreen selection and title are set before the region frame is
      // given the rectangle computed for the current mode.
      SetFullscreenSelection();

      UpdateScreenTitle();

      regionFrame.SetSelectionRect(GetRecordingAreaRect());

      // Picks an engine only when none was chosen yet, trying D3D11, then D3D10, then falling back
      // to Regular.
      if(app.recorderSettings.PreferredD3DEngine == TFBGraphicsManagerTypeCore.Unknown)
      {
        if (bD3D11Supported)
        {
          app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.D3D11compatible;
        }
        else if (TFBRecorderCore.AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore.D3D10compatible))
        {
          app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.D3D10compatible;
        }
        else
        {
          app.recorderSettings.PreferredD3DEngine = TFBGraphicsManagerTypeCore.Regular;
        }
      }

      // Checked apart from the preferred engine: without D3D11 features the capture mode is forced
      // to WGC even if another mode was saved.
      if(!TFBRecorderCore.AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore.D3D11compatible))
      {
        app.recorderSettings.ScreenCaptureMode = TFBCaptureModeCore.WGC;
      }

      // Zero means unset; the default is 20 FPS if at least one hardware H.264 encoder exists,
      // otherwise 10.
      if (app.recorderSettings.FPS == 0)
      {
        if (videoEncoders.Any(x => x.bHardware))
        {
          app.recorderSettings.FPS = 20;
        }
        else
        {
          app.recorderSettings.FPS = 10;
        }
      }

      CreateCursorHighlightImage();
      CreateMouseClickHighlightImage();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void UpdateScreenTitle()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // Any mode other than region or window is shown as fullscreen.
      if (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.SelectRegion)
      {
        lblScreenResolution.Text = Properties.Resources.Region;
      }
      else if (app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.SelectWindow)
      {
        lblScreenResolution.Text = Properties.Resources.Window;
      }
      else
        lblScreenResolution.Text = Properties.Resources.Fullscreen;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Selects the saved microphone in the menu, falling back to the first item, and turns the
    /// microphone off when the menu is empty.
    /// </summary>
    private void LoadAudioMicSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      /* Verify audio input device: */
      var mi = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.Header is TFBAudioDeviceDescriptionCore ? (x.Header as TFBAudioDeviceDescriptionCore).sDeviceId == app.recorderSettings.AudioMicEndpoint : false);

      // The fallback writes the first item's ID and ASIO flag back into the settings, so the next
      // save keeps that device.
      if(spSoundSrcMicItems.Children.Count > 0 && mi == null)
      {
        mi = spSoundSrcMicItems.Children[0] as MenuItem;

        if (mi.Header is TFBAudioDeviceDescriptionCore)
        {
          app.recorderSettings.AudioMicEndpoint = ((TFBAudioDeviceDescriptionCore)mi.Header).sDeviceId;
          app.recorderSettings.AudioMicIsASIO = ((TFBAudioDeviceDescriptionCore)mi.Header).FBAudioDeviceType == TFBAudioDeviceTypeCore.ASIODevice;
        }
        else
        {
          app.recorderSettings.AudioMicEndpoint = "";
          app.recorderSettings.AudioMicIsASIO = false;
        }
      }

      // Still null only when the menu is empty; the enabled flag is then cleared regardless of its
      // saved value.
      if(mi == null)
      {
        app.recorderSettings.AudioMicEnabled = false;
      }

      /* Update WPF */
      foreach (MenuItem _mi in spSoundSrcMicItems.Children.Cast<MenuItem>())
      {
        _mi.IsChecked = (_mi == mi);
      }

      tbAudioMicEnabled.IsChecked = app.recorderSettings.AudioMicEnabled;

      UpdateSoundSrcMic(false);

      UpdateSoundSrcMicTitle();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Copies the checked menu item back into the settings; if nothing is checked the saved
    /// endpoint and ASIO flag are left unchanged.
    /// </summary>
    private void SaveAudioMicSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      MenuItem mi = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

      if(mi != null)
      {
        if (mi.Header is TFBAudioDeviceDescriptionCore)
        {
          app.recorderSettings.AudioMicEndpoint = ((TFBAudioDeviceDescriptionCore)mi.Header).sDeviceId;
          app.recorderSettings.AudioMicIsASIO = ((TFBAudioDeviceDescriptionCore)mi.Header).FBAudioDeviceType == TFBAudioDeviceTypeCore.ASIODevice;
        }
        else
        {
          app.recorderSettings.AudioMicEndpoint = "";
          app.recorderSettings.AudioMicIsASIO = false;
        }
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void UpdateSoundSrcMicTitle()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // Shows the checked device's text, or the None resource when nothing is checked.
      MenuItem mi = spSoundSrcMicItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

      lblSoundSrcMic.Text = mi != null ? mi.Header.ToString() : Properties.Resources.None;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Forces PC audio off when SetupAudio found no render devices or the license limits PC audio.
    /// </summary>
    private void LoadAudioPCSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      if(tbAudioPCEnabled.IsEnabled == false || app.IsLicenseLimitedFor(FBLimitation.PCAudio))
      {
        app.recorderSettings.AudioPCEnabled = false;
      }

      tbAudioPCEnabled.IsChecked = app.recorderSettings.AudioPCEnabled;

      // Every load clears the endpoint and resets volume to 100, whatever was saved before.
      app.recorderSettings.AudioPCEndpoint = "";
      app.recorderSettings.AudioPCVolumePercents = 100;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Same selection logic as the microphone, keyed on SymbolicName; also called after the
    /// settings dialog changes the webcam.
    /// </summary>
    private void LoadVideoCaptureSettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      MenuItem mi = spVideoCaptureDeviceItems.Children.Cast<MenuItem>().FirstOrDefault(x => ((TFBVideoCaptureDeviceDescriptionCore)x.Header).SymbolicName == app.recorderSettings.VideoCaptureDevice);

      // Falls back to the first webcam and stores its name, so a removed device is replaced rather
      // than left dangling.
      if(spVideoCaptureDeviceItems.Children.Count > 0 && mi == null)
      {
        mi = spVideoCaptureDeviceItems.Children[0] as MenuItem;
        app.recorderSettings.VideoCaptureDevice = ((TFBVideoCaptureDeviceDescriptionCore)mi.Header).SymbolicName;
      }

      if(mi == null)
      {
        app.recorderSettings.VideoCaptureEnabled = false;
      }

      foreach(MenuItem _mi in spVideoCaptureDeviceItems.Children.Cast<MenuItem>())
      {
        _mi.IsChecked = (_mi == mi);
      }

      tbVideoCaptureEnabled.IsChecked = app.recorderSettings.VideoCaptureEnabled;

      UpdateWebcamTitle();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void UpdateWebcamTitle()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      MenuItem mi = spVideoCaptureDeviceItems.Children.Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

      lblWebcam.Text = mi != null ? mi.Header.ToString() : Properties.Resources.None;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Returns the bounding box of all outputs. While looping, Width and Height temporarily hold
    /// the largest Right and Bottom, and are turned into sizes afterwards. Example: outputs
    /// (-1280,0)-(0,1024) and (0,0)-(1920,1080) give X -1280, Y 0, right 1920, bottom 1080, so the
    /// size is 3200x1080.
    /// </summary>
    private Int32Rect GetCoverage(TDisplayAdapterOutputCore[] Outputs)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // With no outputs these starting extremes are never replaced, so the result is only
      // meaningful for a non-empty array.
      Int32Rect IntRect = new Int32Rect(Int32.MaxValue, Int32.MaxValue, Int32.MinValue, Int32.MinValue);

      foreach (TDisplayAdapterOutputCore Output in Outputs)
      {
        IntRect.X = Math.Min(IntRect.X, Output.Left);

        IntRect.Y = Math.Min(IntRect.Y, Output.Top);

        IntRect.Width = Math.Max(IntRect.Width, Output.Right);

        IntRect.Height = Math.Max(IntRect.Height, Output.Bottom);
      }

      IntRect.Width = IntRect.Width - IntRect.X;

      IntRect.Height = IntRect.Height - IntRect.Y;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", IntRect);

      return IntRect;
    }

    /// <summary>
    /// Runs the settings dialog modally. Hotkeys are unregistered for its lifetime, and
    /// UpdateSoundSrcMic is called with true before and false after. Changes are saved only when
    /// the dialog returns true. The close mode is passed out in every case.
    /// </summary>
    public void ShowSettings(Window owner, int tabIndex, SettingsDialogTabOption tabOption, out OnSettingCloseMode closeMode)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      UnregisterHotkeys();

      UpdateSoundSrcMic(true);

      // Snapshots taken so that changes made by the dialog can be detected after it closes and
      // only the affected parts are reapplied.
      bool oldAutoStart = this.app.commonSettings.AutoStart;
      string oldVideoCaptureDevice = this.app.recorderSettings.VideoCaptureDevice;

      currentSettingsDialog = new SettingsDialog(owner);

      currentSettingsDialog.LoadSettings();

      currentSettingsDialog.tabControl.SelectedIndex = tabIndex;

      // The dialog's own button handlers are called with null arguments to open a sub-page; None
      // opens the tab only.
      switch(tabOption)
      {
        case SettingsDialogTabOption.SendReport:
          currentSettingsDialog.gridReportProblemBtn_MouseLeftButtonUp(null, null);
          break;
        case SettingsDialogTabOption.License:
          currentSettingsDialog.gridLicenseBtn_MouseLeftButtonUp(null, null);
          break;
        case SettingsDialogTabOption.Privacy:
          currentSettingsDialog.gridPrivacyBtn_MouseLeftButtonUp(null, null);
          break;
      }

      // Hooked before ShowDialog so that a close made while the main window is hidden is caught.
      currentSettingsDialog.Closing += CurrentSettingsDialog_Closing;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Before SettingsDialog show");

      app.crashStat.BeginState(FBRecorderState.SettingsWindowActive);

      // Autostart recheck, webcam reload, both settings saves and the UI refresh all happen only
      // on a true result; a cancelled dialog leaves them alone.
      if (currentSettingsDialog.ShowDialog() == true)
      {
        /* Check autostart settings changed? */
        if (oldAutoStart != this.app.commonSettings.AutoStart)
        {
          this.app.CheckAutostart();
        }

        /* Check video capture device changed? */
        if (oldVideoCaptureDevice != this.app.recorderSettings.VideoCaptureDevice)
        {
          LoadVideoCaptureSettings();
        }

        app.recorderSettings.Save(false);

        app.commonSettings.Save(false);

        UpdateUISettings();
      }

      app.crashStat.EndState(FBRecorderState.SettingsWindowActive);

      closeMode = currentSettingsDialog.closeMode;

      UpdateSoundSrcMic(false);

      BBLog.Info(MethodInfo.GetCurrentMethod(), "After SettingsDialog show, closeMode: {0}", currentSettingsDialog.closeMode);

      RegisterHotkeys();

      // Cleared so that the Closing handler and other code see that no dialog is open any more.
      currentSettingsDialog = null;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// When the owning main window is hidden and the dialog closes normally, the first close is
    /// cancelled and the main UI is shown. Setting DialogResult to true from a queued callback then
    /// closes the dialog, so ShowDialog returns true and the changes are saved.
    /// </summary>
    private void CurrentSettingsDialog_Closing(object sender, CancelEventArgs e)
    {
      if(currentSettingsDialog != null && currentSettingsDialog.Owner == this && this.Visibility != Visibility.Visible && currentSettingsDialog.closeMode == OnSettingCloseMode.Normal)
      {
        e.Cancel = true;

        ShowMainUI(true);

        this.Dispatcher.BeginInvoke((Action)(() =>
        {
          currentSettingsDialog.DialogResult = true;
        }));
      }
    }

    /// <summary>
    /// Hides the region frame, drops Topmost and hides the main UI before opening settings;
    /// afterwards it restores them only if ProcessOnSettingsClose returns false.
    /// </summary>
    private void ShowSettingsUI(int tabIndex = 0, SettingsDialogTabOption tabOption = SettingsDialogTabOption.None)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      regionFrame.SetVisible(false);

      this.Topmost = false;

      ShowMainUI(false);

      OnSettingCloseMode closeMode;

      ShowSettings(this, tabIndex, tabOption, out closeMode);

      if (!((App)App.Current).ProcessOnSettingsClose(closeMode))
      {
        this.Topmost = true;

        regionFrame.SetVisible(true);
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void btnSettings_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      ShowSettingsUI();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Closes the popup, leaves only the clicked webcam checked and updates the label. The settings
    /// and preview change only when a different device was chosen, so clicking the current device
    /// does not restart the preview.
    /// </summary>
    private void VideoCaptureDeviceMenuItem_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      PopupBox pb = FBThirdPartyToolkit.MahApps.TreeHelper.TryFindParent<PopupBox>(sender as DependencyObject);

      if(pb != null)
      {
        pb.IsPopupOpen = false;
      }

      foreach (MenuItem mi in spVideoCaptureDeviceItems.Children.Cast<MenuItem>())
      {
        mi.IsChecked = (mi == sender);
      }

      UpdateWebcamTitle();

      /* Save selected video source into settings: */
      string name = ((TFBVideoCaptureDeviceDescriptionCore)(sender as MenuItem).Header).SymbolicName;

      if (app.recorderSettings.VideoCaptureDevice != name)
      {
        app.recorderSettings.VideoCaptureDevice = name;

        if (app.recorderSettings.VideoCaptureEnabled)
        {
          // The preview is stopped before the new device is started, and only when webcam capture
          // is on.
          regionFrame.StopWebcamPreview(false);
          StartWebcamPreview();
        }
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// The microphone choice is written to the settings when its popup closes, not on each click.
    /// </summary>
    private void pbAudioMic_Closed(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      SaveAudioMicSettings();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void pbVideoCapture_Closed(object sender, RoutedEventArgs e)
    {
    }

    private void tbScreenCaptureEnabled_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // UpdateUI runs first so the Start button and warnings reflect the new state before the
      // webcam size mode is applied again.
      app.recorderSettings.ScreenCaptureEnabled = tbScreenCaptureEnabled.IsChecked.Value;

      UpdateUI();

      SetWebcamSizeMode(app.recorderSettings.WebcamSizeMode);

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void tbAudioMicEnabled_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      app.recorderSettings.AudioMicEnabled = tbAudioMicEnabled.IsChecked.Value;

      UpdateUI();

      UpdateSoundSrcMic(false);

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void tbAudioPCEnabled_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      app.recorderSettings.AudioPCEnabled = tbAudioPCEnabled.IsChecked.Value;

      UpdateUI();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void tbVideoCaptureEnabled_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // The preview is started or stopped to match the toggle before UpdateUI recomputes the
      // buttons.
      app.recorderSettings.VideoCaptureEnabled = tbVideoCaptureEnabled.IsChecked.Value;

      if(app.recorderSettings.VideoCaptureEnabled)
      {
        StartWebcamPreview();
      }
      else
      {
        regionFrame.StopWebcamPreview(false);
      }

      UpdateUI();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Closes the enclosing popup first, then acts on whichever menu item was clicked; each item
    /// matches at most one branch.
    /// </summary>
    private void MainMenu_Item_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, {0}", ((FrameworkElement)sender).Name);

      PopupBox pb = FBThirdPartyToolkit.MahApps.TreeHelper.TryFindParent<PopupBox>(sender as DependencyObject);

      if(pb != null)
      {
        pb.IsPopupOpen = false;
      }

      if(sender == miHelp || sender == miAbout)
      {
        // Help and About both open settings tab 4; the license key item opens tab 1 on its License
        // sub-page.
        ShowSettingsUI(4, SettingsDialogTabOption.None);
      }

      if(sender == miEnterLicenseKey)
      {
        ShowSettingsUI(1, SettingsDialogTabOption.License);
      }

      if(sender == miExit)
      {
        miExit_Click(sender, e);
      }

      if(sender == miUpgrade)
      {
        this.GoToUpgradeLink("fb6menu");
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void miAbout_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      // Shows the friendly app name and the running application version in a plain OK dialog.
      BBDialog.Show(FBConst.AppNameFriendly + "\r\nv" + PrideVex.BBUtils.GetApplicationVersion(),
                    "About " + FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.None, null);

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private void miExit_Click(object sender, RoutedEventArgs e)
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      ExitApplication();

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    /// <summary>
    /// Need to disable the Start button if record area is too large.
    /// </summary>
    bool IsLargeRecordArea
    {
      get
      {
        // Always false while screen capture is off; otherwise compares the region's pixel count,
        // width times height, with MaxRecordArea.
        return app.recorderSettings.ScreenCaptureEnabled &&
               app.recorderSettings.RegionRect.Width * app.recorderSettings.RegionRect.Height > MaxRecordArea;
      }
    }

    /// <summary>
    /// Recomputes the enabled and visible state of the controls from the toggles, the region size
    /// and the recorder's recording state.
    /// </summary>
    private void UpdateUI()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, IsLargeRecordArea: {0}", IsLargeRecordArea);

      // Start needs at least one of screen or webcam capture, and is then turned off again when
      // the region is too large.
      btnStartRecording.IsEnabled = tbScreenCaptureEnabled.IsChecked.Value || tbVideoCaptureEnabled.IsChecked.Value;

      if(IsLargeRecordArea)
      {
        btnStartRecording.IsEnabled = false;
      }

      // The two warnings never show together: the large-area one replaces the nothing-to-record
      // one.
      lblNothingToRecordWarning.Visibility = !IsLargeRecordArea ? Visibility.Visible : Visibility.Collapsed;
      lblLargeAreaWarning.Visibility = IsLargeRecordArea ? Visibility.Visible : Visibility.Collapsed;

      // The toolbar and main grid are locked while a recording is running.
      gridToolbar.IsEnabled = !pFBRecorder.IsRecording();
      gridMain.IsEnabled = !pFBRecorder.IsRecording();

      // The tray items are checked for null because they may not exist when this runs.
      if(trayStartRecording != null)
      {
        trayStartRecording.Visibility = !pFBRecorder.IsRecording() ? Visibility.Visible : Visibility.Collapsed;
      }

      if(trayStopRecording != null)
      {
        trayStopRecording.Visibility = pFBRecorder.IsRecording() ? Visibility.Visible : Visibility.Collapsed;
      }

      // While bRecordOnWakeup is set the region frame is left alone; it is shown only after the
      // window content has rendered.
      if(!bRecordOnWakeup)
      {
        regionFrame.IsRecording = pFBRecorder.IsRecording();
        regionFrame.IsRecordingPaused = pFBRecorder.IsRecordingPaused();

        if(contentRendered)
        {
          regionFrame.SetVisible(true);
        }
      }

      if(sidePanel != null)
      {
        sidePanel.IsRecording = pFBRecorder.IsRecording();
        sidePanel.IsRecordingPaused = pFBRecorder.IsRecordingPaused();
      }

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }

    private Thickness RecordButtonPadding
    {
      get
      {
        // The padding is halved, 8 instead of 16, when auto-trimming is on or the license limits
        // recording time.
        return new Thickness(app.recorderSettings.AutoTrimmingEnabled || app.IsLicenseLimitedFor(FBLimitation.RecordingTime) ? 8 : 16);
      }
    }

    private void UpdateUISettings()
    {
      BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

      lblTrimNote.Visibility = app.recorderSettings.AutoTrimmingEnabled ? Visibility.Visible : Visibility.Collapsed;

      if(app.recorderSettings.AutoTrimmingEnabled)
      {
        // Picks the plural text for more than one minute, e.g. 5 uses the mins text and 1 uses the
        // min text; load keeps the value within 1..60.
        lblTrimNote.Text = string.Format(app.recorderSettings.AutoTrimmingMinutes > 1 ? Properties.Resources.Trim_mode_note_mins_p : Properties.Resources.Trim_mode_note_min_p , app.recorderSettings.AutoTrimmingMinutes);
      }

      btnStartRecording.Padding = RecordButtonPadding;

      BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
    }
  }
}
