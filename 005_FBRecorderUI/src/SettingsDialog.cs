/*
 * Backs the settings dialog. The constructor borrows the webcam preview control from the main
 * window's region frame and fills every option list. LoadSettings then copies the app's recorder,
 * common and main-window settings into the controls, and the Closed handler writes them back
 * through SaveSettings and returns the preview control. While lists are filled or loaded,
 * bHoldSettingsChange is true, so selection and click handlers do not write half-loaded values
 * back; the webcam device, background effect, flip, HD and update-check handlers apply their
 * change at once instead of waiting for close. Update checks and downloads run through the app's
 * CheckForUpdate object, whose events are subscribed in the constructor and released on close, and
 * each result is posted to the dispatcher before the Help tab panels are redrawn.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBRecorderCore;
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

//disable three compiler warnings.
#pragma warning disable 1591, 0108, 0067

namespace FBRecorderUI
{
	public partial class SettingsDialog : BBDialogBase
	{

        #region Helper property
        /// <summary>
        /// Resolved on every read with an as cast, so it yields null when the application's main
        /// window is not a MainWindow; the dialog reads encoders, webcams and background-removal
        /// options through it.
        /// </summary>
        public MainWindow mainWindow
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }

        /// <summary>
        /// Dereferences the result of the as cast directly, so unlike mainWindow it requires the
        /// main window to be a MainWindow; the constructor and the Closed handler use it to take
        /// and return the webcam preview control.
        /// </summary>
        private RegionFrame regionFrame
        {
            get { return (Application.Current.MainWindow as MainWindow).regionFrame; }
        }

        /// <summary>
        /// Captured once when the instance is created; every settings read and write in this dialog
        /// goes through app.recorderSettings or app.commonSettings.
        /// </summary>
        private App app = (App)Application.Current;
        /// <summary>
        /// Tells the caller why the dialog ended. It keeps its default unless the language prompt
        /// sets RestartApp or the download-complete prompt sets UpdateApp, each just before
        /// DialogResult is set to true.
        /// </summary>
        public OnSettingCloseMode closeMode { get; private set; }

        /// <summary>
        /// The preview control belongs to the region frame while the dialog is closed; the
        /// constructor moves it into gridWebcam and BBDialogBase_Closed moves it back, so the two
        /// steps must stay paired.
        /// </summary>
        private WebcamPreviewControl webcamPreviewControl;
        /// <summary>
        /// True while code fills or loads controls. The webcam, effect, flip, HD and language
        /// handlers test it so that programmatic selection changes are not taken as user edits.
        /// UpdateVideoCaptureDevicesList saves and restores it rather than clearing it, because it
        /// can run both during a load and outside one.
        /// </summary>
        private bool bHoldSettingsChange;
        /// <summary>
        /// Set in LoadSettings from the preview state at that moment. When true, the dialog neither
        /// starts the preview on the Video/Audio tab nor stops it on close, so the preview is left
        /// in the state the dialog found it.
        /// </summary>
        private bool bWebcamWasInPreview;
        /// <summary>
        /// Becomes true the first time the Video/Audio tab is shown. Until then, a webcam selection
        /// change only updates the stored device and does not restart a preview that was never
        /// started.
        /// </summary>
        private bool webcamInitialWebcamPreviewStarted;
        /// <summary>
        /// Guards lblCheckForUpdates_MouseLeftButtonUp against overlapping checks; it is set on the
        /// UI thread and cleared in the task continuation.
        /// </summary>
        private bool checkingForUpdate;
        /// <summary>
        /// Last byte counts reported by CheckForUpdate_Progress, kept so InitCheckForUpdates can
        /// redraw the downloading percentage when the Help tab is entered again.
        /// </summary>
        private long lastUpdateProgressCurrent;
        private long lastUpdateProgressTotal;
        /// <summary>
        /// Filled by the out arguments of IsNewVersionAvailable. A non-empty version makes the Help
        /// tab show the version-available panel, and it is passed to SetDesiredVersion when the
        /// user chooses to download.
        /// </summary>
        private string availableUpdateVersion = "";
        private string availableUpdateUrl = "";
        /// <summary>
        /// Last percentage written to the label. -1 matches no real percentage, so after
        /// InitCheckForUpdates resets it the next UpdateDownloadingLabel call posts a redraw, even
        /// at 0%.
        /// </summary>
        private long lastDownloadPerc = -1;
        #endregion

        #region dependencyProperty
        /// <summary>
        /// Set from the license in SetupLicenseDependent; as a dependency property it raises change
        /// notifications for any binding on the dialog.
        /// </summary>
        public bool IsTimeLimitedMode { get { return (bool)base.GetValue(IsTimeLimitedModeProperty); } set { base.SetValue(IsTimeLimitedModeProperty, value); } }
        public static readonly DependencyProperty IsTimeLimitedModeProperty = DependencyProperty.Register("IsTimeLimitedMode", typeof(bool), typeof(SettingsDialog));
        #endregion

        #region Laucnh settings
        /// <summary>
        /// Frame rates offered in cbxFPS, each stored as the item's Tag. A stored FPS not in this
        /// list is shown as the nearest entry by GetComboItemNearByTag and is saved back as that
        /// entry.
        /// </summary>
        private readonly int[] FPSValues = { 6, 12, 15, 24, 30, 60 };
        /// <summary>
        /// Minutes offered for automatic trimming, stored as item Tags; SetupUI labels 1 with the
        /// singular format and every larger value with the plural one.
        /// </summary>
        private readonly int[] AutoTrimmingValues = { 1, 2, 5, 10, 15, 20, 25 };
        #endregion

        #region Constructor and event handling
        /// <summary>
        /// Order matters here. InitializeComponent creates the named controls, and the preview
        /// control must be in place before SetupUI because SetupWebcam may collapse it. The update
        /// events are subscribed last and released in BBDialogBase_Closed. Inserting at index 0
        /// puts the preview beneath the grid's other children in drawing order.
        /// </summary>
        public SettingsDialog(Window owner)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.InitializeComponent();
            this.Owner = owner;

            this.webcamPreviewControl = this.regionFrame.ExcludeWebcamControl();
            this.gridWebcam.Children.Insert(0, this.webcamPreviewControl);
            SetupUI();
            this.app.CheckForUpdate.Progress += this.CheckForUpdate_Progress;
            this.app.CheckForUpdate.Complete += this.CheckForUpdate_Complete;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

        /// <summary>
        /// Hooks the close button once the template is applied. Setting DialogResult to true ends
        /// the dialog, and BBDialogBase_Closed then saves the settings, so every way of closing
        /// goes through the same save.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.btnClose.Click += (sender, e) => { this.DialogResult = true; };
        }

        /// <summary>
        /// Relabels the log-range combo items with session counts. Item i is read as BBLogCollect
        /// value i, so the items must follow the enum's order, and items beyond the length of the
        /// count array keep their text. Example: a count of 1 gives the singular text, while a
        /// count of 3 formats n_sessions with 3, and that text is then placed into the matching
        /// range label.
        /// </summary>
        private void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < this.cbxReportLogsFor.Items.Count; i++)
            {
                if (this.cbxReportLogsFor.Items[i] is ComboBoxItem cbxItem && i < logCollectCount.Length)
                {
                    var logValue = (BBLogCollect)i;
                    string sessionsText;
                    if (logCollectCount[i] == 1)
                    {
                        sessionsText = Properties.Resources.one_session;
                    }
                    else
                    {
                        sessionsText = string.Format(Properties.Resources.n_sessions, logCollectCount[i]);
                    }
                    // Values outside these four cases keep the content set in markup.
                    switch (logValue)
                    {
                        case BBLogCollect.Current:
                            cbxItem.Content = string.Format(Properties.Resources.Last_two_sessions_p, sessionsText);
                            break;
                        case BBLogCollect.OneDay:
                            cbxItem.Content = string.Format(Properties.Resources.Last_day_p, sessionsText);
                            break;
                        case BBLogCollect.TwoDays:
                            cbxItem.Content = string.Format(Properties.Resources.Last_2_days_p, sessionsText);
                            break;
                        case BBLogCollect.FiveDays:
                            cbxItem.Content = string.Format(Properties.Resources.Last_5_days_p, sessionsText);
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Builds every option list before any value is loaded, with bHoldSettingsChange true
        /// throughout so the Clear and Add calls cannot trigger the change handlers. It must run
        /// before LoadSettings, which selects items from these lists.
        /// </summary>
        private void SetupUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.bHoldSettingsChange = true;

            this.lblVersion.Text = string.Format(Properties.Resources.Version_p, BBUtils.GetApplicationVersion());
            this.lblCopyright.Text = string.Format(Properties.Resources.Copyright_year_p, DateTime.Now.Year);

            // Setup Automatic Trimming
            this.cbxAutoTrimming.Items.Clear();
            foreach (int i in this.AutoTrimmingValues)
            {
                // Example: 1 uses Min_p for the singular label, while 5 uses Mins_p; the number is
                // also kept as the Tag, so saving reads the Tag and does not parse the label.
                string s = string.Format(i > 1 ? Properties.Resources.Mins_p : Properties.Resources.Min_p, i);
                this.cbxAutoTrimming.Items.Add(new ComboBoxItem() { Content = s, Tag = i });
            }

            // Setup Video Encoders
            SetupVideoEncoders();

            this.SetupWebcam();
            this.SetupSupport();
            this.SetupLicenseDependent();

            this.cbxCaptureMode.Items.Clear();
            // D3D2 is offered only when the main window reports D3D11 support, and GDI is always
            // added, so the list is never empty.
            if (this.mainWindow.bD3D11Supported)
                this.cbxCaptureMode.Items.Add(TFBCaptureModeCore.D3D2);
            this.cbxCaptureMode.Items.Add(TFBCaptureModeCore.GDI);

            // Counts the sessions for each collect range in the log folder and feeds them to
            // UpdateLogCollect; UpdateLicenseUI runs last so the license panels match the license
            // state when the dialog opens.
            string logPath = BBLog.GetLogFolderPath(FBUtils.FBConst.CompanyName, FBUtils.FBConst.AppNameLongNS, FBUtils.FBConst.LogFolder);
            UpdateLogCollect(BBLog.GetLogSessionsCountPerCollect(logPath));
            UpdateLicenseUI();

            this.bHoldSettingsChange = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Refills the FPS list with integer Tags and stores whether the license limits recording
        /// time in IsTimeLimitedMode.
        /// </summary>
        private void SetupLicenseDependent()
		{
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.cbxFPS.Items.Clear();
            foreach (int i in FPSValues)
            {
                this.cbxFPS.Items.Add(new ComboBoxItem() { Content = $"{i} fps", Tag = i });
            }

            this.IsTimeLimitedMode = this.app.IsLicenseLimitedFor(FBLimitation.RecordingTime);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Lists the main window's capture devices. With none, the combo is disabled, the webcam
        /// area is greyed, the preview is hidden, and a placeholder string is added and selected.
        /// IsEnabled is decided before the placeholder is added, so it reflects real devices only.
        /// Callers test IsEnabled before casting items to TFBVideoCaptureDeviceDescriptionCore
        /// because the placeholder is a string.
        /// </summary>
        private void SetupWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.cbxWebcam.Items.Clear();
            foreach (var vc in this.mainWindow.videoCaptureDevices)
            {
                this.cbxWebcam.Items.Add(vc);
            }

            this.cbxWebcam.IsEnabled = this.cbxWebcam.Items.Count > 0;

            if (!this.cbxWebcam.IsEnabled)
            {
                this.brdWebcam.Background = this.app.Resources["FBGray1Brush"] as Brush;
                this.webcamPreviewControl.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!this.cbxWebcam.IsEnabled)
            {
                this.cbxWebcam.Items.Add(Properties.Resources.No_webcam_detected);
                this.cbxWebcam.SelectedIndex = 0;
            }

            // The background-removal options grid follows a static switch on MainWindow, whether
            // or not a device exists.
            this.gridWebcamBackground.Visibility = MainWindow.WebcamBackgroundRemovalEnabled ? Visibility.Visible : Visibility.Collapsed;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fills the installed-products text and the background-removal tuning lists.
        /// LoadSupportSettings later selects from these lists by equality, so each entry's type
        /// (enum, double or int) must match the type of the main-window field it is compared with;
        /// a boxed int never equals a boxed double.
        /// </summary>
        private void SetupSupport()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            List<FBInstalledInfoItem> FBinstalledInfo = FBStats.GetFBInstalledInfo();
            // Every installed-info entry except the first is listed by name, one per line.
            this.edtFBInstalled.Text = string.Join("\r\n", FBinstalledInfo.Skip(1).Select(x => x.Name));

            // Setup settings that support different license packs
            this.cbRemoveBackgroundModel.Items.Clear();
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MParsing512x512);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortrait128x128);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortrait128x128_fp16);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortrait160x160);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortrait224x224);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortraitLandscape224x224);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Segment10MPortraitLandscape320x320);
            this.cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.Matting100M1920x1080);

            this.cbNNSubProvider.Items.Clear();
            this.cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.DirectML);
            this.cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.NVidiaCUDA);
            this.cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.NVidiaTensorRT);
            this.cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.None);

            this.cbThreshold.Items.Clear();
            // Items appear in the order they are added, so 0.75 is listed first, ahead of the
            // ascending values.
            this.cbThreshold.Items.Add(0.75);
            this.cbThreshold.Items.Add(0.2);
            this.cbThreshold.Items.Add(0.3);
            this.cbThreshold.Items.Add(0.4);
            this.cbThreshold.Items.Add(0.5);
            this.cbThreshold.Items.Add(0.6);
            this.cbThreshold.Items.Add(0.8);
            this.cbThreshold.Items.Add(0.9);

            this.cbEachNFrame.Items.Clear();
            this.cbEachNFrame.Items.Add(1);
            this.cbEachNFrame.Items.Add(2);
            this.cbEachNFrame.Items.Add(3);
            this.cbEachNFrame.Items.Add(4);
            this.cbEachNFrame.Items.Add(5);
            this.cbEachNFrame.Items.Add(6);
            this.cbEachNFrame.Items.Add(7);
            this.cbEachNFrame.Items.Add(8);

            this.cbMaskBlurKernelSize.Items.Clear();
            this.cbMaskBlurKernelSize.Items.Add(3);
            this.cbMaskBlurKernelSize.Items.Add(5);
            this.cbMaskBlurKernelSize.Items.Add(7);
            this.cbMaskBlurKernelSize.Items.Add(9);
            this.cbMaskBlurKernelSize.Items.Add(11);
            this.cbMaskBlurKernelSize.Items.Add(15);
            this.cbMaskBlurKernelSize.Items.Add(19);
            this.cbMaskBlurKernelSize.Items.Add(25);
            this.cbMaskBlurKernelSize.Items.Add(31);
            this.cbMaskBlurKernelSize.Items.Add(37);
            this.cbMaskBlurKernelSize.Items.Add(45);
            this.cbMaskBlurKernelSize.Items.Add(55);

            this.cbBlurIterations.Items.Clear();
            this.cbBlurIterations.Items.Add(1);
            this.cbBlurIterations.Items.Add(2);
            this.cbBlurIterations.Items.Add(3);
            this.cbBlurIterations.Items.Add(4);
            this.cbBlurIterations.Items.Add(5);
            this.cbBlurIterations.Items.Add(6);
            this.cbBlurIterations.Items.Add(7);
            this.cbBlurIterations.Items.Add(8);

            this.cbBlurSigma.Items.Clear();
            this.cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.OpenCVDefault);
            this.cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Overall);
            this.cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.PerMaskPart);
            this.cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.PerMaskPartFixed);
            this.cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.NotUsed);

            this.cbBoxBlurKernelSize.Items.Clear();
            this.cbBoxBlurKernelSize.Items.Add(3);
            this.cbBoxBlurKernelSize.Items.Add(5);
            this.cbBoxBlurKernelSize.Items.Add(7);
            this.cbBoxBlurKernelSize.Items.Add(9);
            this.cbBoxBlurKernelSize.Items.Add(11);
            this.cbBoxBlurKernelSize.Items.Add(15);
            this.cbBoxBlurKernelSize.Items.Add(19);
            this.cbBoxBlurKernelSize.Items.Add(25);
            this.cbBoxBlurKernelSize.Items.Add(31);
            this.cbBoxBlurKernelSize.Items.Add(37);
            this.cbBoxBlurKernelSize.Items.Add(45);
            this.cbBoxBlurKernelSize.Items.Add(55);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Rebuilds the device list after the set of connected webcams changes, while trying to
        /// keep the current choice. The old selection is matched by SymbolicName against the
        /// rebuilt items; if it is gone, or no real device was selected, index 0 is chosen.
        /// bHoldSettingsChange is restored before the final selection, so outside a load
        /// cbxWebcam_SelectionChanged sees the result and can store the new device and restart the
        /// preview.
        /// </summary>
        internal void UpdateVideoCaptureDevicesList()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var bSavedHoldSettingsChange = this.bHoldSettingsChange;
            this.bHoldSettingsChange = true;
            var curItem = this.cbxWebcam.SelectedItem;
            this.SetupWebcam();
            // The placeholder string fails the type pattern, so it never carries over as the
            // selection.
            if (this.cbxWebcam.IsEnabled && curItem != null && curItem is TFBVideoCaptureDeviceDescriptionCore item)
            {
                curItem = this.cbxWebcam.Items.Cast<TFBVideoCaptureDeviceDescriptionCore>().FirstOrDefault(x => x.SymbolicName == item.SymbolicName);
            }
            else
            {
                curItem = null;
            }
            this.bHoldSettingsChange = bSavedHoldSettingsChange;
            if (curItem != null)
            {
                this.cbxWebcam.SelectedItem = curItem;
            }
            else
            {
                this.cbxWebcam.SelectedIndex = 0;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the codec list from the main window's encoders; LoadVideoEncoder then picks the
        /// preferred encoder from this filtered list.
        /// </summary>
        private void SetupVideoEncoders()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bX264Exe = this.mainWindow.IsX264ExeExists();

            this.cbxVideoCodec.Items.Clear();

            foreach (TVideoEncoderInfoCore encoder in this.mainWindow.videoEncoders)
            {
                // x264 is only listed when its executable exists
                if (encoder.FBVideoEncoderType == TFBVideoEncoderTypeCore.X264)
                {
                    if (bX264Exe)
                    {
                        this.cbxVideoCodec.Items.Add(encoder);
                    }
                }
                else
                {
                    this.cbxVideoCodec.Items.Add(encoder);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns the item whose numeric Tag is closest to value, and the strict less-than keeps
        /// the first of equally close items. Example with the FPS tags: a stored 25 picks 24
        /// (distance 1, against 5 for 30). A stored 27 also picks 24, because 24 and 30 tie at 3
        /// and 24 comes first. An empty list returns null, so nothing is selected.
        /// </summary>
        private ComboBoxItem GetComboItemNearByTag(ComboBox cbx, int value)
        {
            ComboBoxItem curItem = null;
            int curDist = int.MaxValue;
            foreach (var item in cbx.Items)
            {
                int numTag;
                // A hack to handle both int and string tags
                var tag = (item as ComboBoxItem).Tag;
                // Tags set in code are ints; a string Tag must parse as an integer, or int.Parse
                // throws.
                if (tag is int)
                {
                    numTag = (int)tag;
                }
                else
                {
                    numTag = int.Parse(tag as string);
                }
                int curTmpDist = Math.Abs(numTag - value);
                if (curTmpDist < curDist)
                {
                    curDist = curTmpDist;
                    curItem = item as ComboBoxItem;
                }
            }
            return curItem;
        }

        /// <summary>
        /// Image tiles are capped at 29 plus the number of predefined backgrounds; with 6
        /// predefined backgrounds, for instance, the cap would be 35. Only Image tiles count, so
        /// the NoEffect, Blur, Transparent and AddNew tiles do not.
        /// </summary>
        private bool MaxWebcamEffectsReached => this.lvWebcamEffects.Items.Cast<FBWebcamEffectItem>().Count(x => x.Kind == FBWebcamEffectKind.Image) >= 29 + MainWindow.PredefinedWebcamBackgrounds.Length;

        /// <summary>
        /// Inserts one effect tile before beforeEl, or at the end when beforeEl is null or not in
        /// the list, and returns the tile. Only Image tiles get a close button. If the cap is
        /// reached after the insert, the AddNew tile, when present, is disabled;
        /// CloseWebcamEffect_Click enables it again.
        /// </summary>
        private FBWebcamEffectItem AddWebcamEffect(FBWebcamEffectKind kind, string label = null, string background = null, FBWebcamEffectItem beforeEl = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            int itemAt = -1;
            if (beforeEl != null)
            {
                itemAt = this.lvWebcamEffects.Items.IndexOf(beforeEl);
            }

            if (itemAt == -1)
            {
                itemAt = this.lvWebcamEffects.Items.Count;
            }

            var item = new FBWebcamEffectItem()
            {
                Kind = kind,
                Label = label,
                BackgroundImageSource = background,
                ShowClose = kind == FBWebcamEffectKind.Image
            };

            this.lvWebcamEffects.Items.Insert(itemAt, item);

            // Automatic selection applies only to appended tiles, which are the ones LoadSettings
            // adds, so the last index is the tile just inserted. The stored background type must
            // equal the value each kind is paired with here. For an Image tile, the stored name
            // must equal the tile's full source when the stored background is predefined, and only
            // its file name otherwise, which mirrors how lvWebcamEffects_SelectionChanged stores
            // it.
            if (beforeEl == null)
            {
                if (kind == FBWebcamEffectKind.NoEffect && this.app.recorderSettings.VideoCaptureBackgroundType == -1 ||
                    kind == FBWebcamEffectKind.Blur && this.app.recorderSettings.VideoCaptureBackgroundType == 1 ||
                    kind == FBWebcamEffectKind.Transparent && this.app.recorderSettings.VideoCaptureBackgroundType == 5 ||
                    (kind == FBWebcamEffectKind.Image && this.app.recorderSettings.VideoCaptureBackgroundType == 3 &&
                    ((this.mainWindow.IsWebcamBackgroundPredefined && this.app.recorderSettings.VideoCaptureBackgroundImageFileName == background) ||
                    (!this.mainWindow.IsWebcamBackgroundPredefined && this.app.recorderSettings.VideoCaptureBackgroundImageFileName == Path.GetFileName(background)))))
                {
                    this.lvWebcamEffects.SelectedIndex = this.lvWebcamEffects.Items.Count - 1;
                }
            }

            // During LoadSettings the AddNew tile does not exist yet while the images are added,
            // so disabling it takes effect when AddNew itself is appended last and the check finds
            // it.
            if (MaxWebcamEffectsReached)
            {
                var addNewItem = this.lvWebcamEffects.Items.Cast<FBWebcamEffectItem>().FirstOrDefault(x => x.Kind == FBWebcamEffectKind.AddNew);
                if (addNewItem != null)
                {
                    addNewItem.IsEnabled = false;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return item;
        }


        /// <summary>
        /// Selects the listed encoder that equals the main window's preferred encoder on type, name
        /// and hardware flag. A preferred encoder that was filtered out, such as x264 without its
        /// executable, therefore falls back to the first listed encoder.
        /// </summary>
        private void LoadVideoEncoder()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            TVideoEncoderInfoCore preferredEncoder = this.mainWindow.GetPreferredH264Encoder();
            this.cbxVideoCodec.SelectedItem = this.cbxVideoCodec.Items.Cast<TVideoEncoderInfoCore>().FirstOrDefault(x => x.FBVideoEncoderType == preferredEncoder.FBVideoEncoderType &&
                x.sName == preferredEncoder.sName && x.bHardware == preferredEncoder.bHardware);
            
            if (this.cbxVideoCodec.Items.Count > 0 && this.cbxVideoCodec.SelectedIndex == -1)
            {
                //if no item matches, default to the first item.
                this.cbxVideoCodec.SelectedIndex = 0;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies stored settings into the controls with bHoldSettingsChange set, so the handlers
        /// ignore the resulting events; the option lists must already be filled by SetupUI. Besides
        /// reading settings, it also normalises the predefined-background flags in recorderSettings
        /// and builds the effect tiles.
        /// </summary>
        internal void LoadSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.bHoldSettingsChange = true;

            LoadVideoEncoder();

            // Language is loaded first because the radio state decides below whether the Blur and
            // Remove tiles get text labels.
            LoadLanguageSettings();
            this.cbxCaptureMode.SelectedItem = this.app.recorderSettings.ScreenCaptureMode;
            // Stored numbers select the nearest offered entry rather than needing an exact match.
            // For auto trimming, a stored 12 shows as 10 (distance 2, against 3 for 15), and
            // SaveSettings would then store 10.
            this.cbxFPS.SelectedItem = this.GetComboItemNearByTag(this.cbxFPS, this.app.recorderSettings.FPS);
            this.tbAutoTrimmingEnabled.IsChecked = this.app.recorderSettings.AutoTrimmingEnabled;
            this.cbxAutoTrimming.SelectedItem = this.GetComboItemNearByTag(this.cbxAutoTrimming, this.app.recorderSettings.AutoTrimmingMinutes);
            this.tbRecordCursor.IsChecked = this.app.recorderSettings.RecordMouseCursor;
            this.cbRecordCursorAsTrack.IsChecked = this.app.recorderSettings.RecordMouseCursorAsTrack;
            this.tbHighlightMouseClicks.IsChecked = this.app.recorderSettings.HighlightMouseClicks;
            this.tbHighlightMouseCursor.IsChecked = this.app.recorderSettings.HighlightMouseCursor;
            this.cbSeparateTrackPerMonitor.IsChecked = this.app.recorderSettings.ScreenCaptureTrackPerMonitor;
            // The checkbox shows separate tracks, which is the inverse of MixAudioEndpoints;
            // SaveSettings inverts it back.
            this.cbAudioInSeparateTracks.IsChecked = !this.app.recorderSettings.MixAudioEndpoints;
            this.cbWriteRecoveryInfo.IsChecked = this.app.recorderSettings.WriteRecoveryInfo;
            this.tbSnapRegionDragging.IsChecked = this.app.recorderSettings.SnapRegionDragging;
            this.cbVideoCaptureSeparateTrack.IsChecked = this.app.recorderSettings.VideoCaptureTrackPerDevice;

            this.tbWebcamFlipImage.IsChecked = this.app.recorderSettings.VideoCaptureFlipImageHorz;
            this.tbWebcamEnableHD.IsChecked = this.app.recorderSettings.VideoCaptureEnableHD;
            this.tbSoundMicRemoveNoise.IsChecked = this.app.recorderSettings.AudioMicRemoveNoise;
            this.cbxVideoQuality.SelectedItem = this.GetComboItemNearByTag(this.cbxVideoQuality, this.app.recorderSettings.VideoEncoderQuality);

            // The log level's numeric value is used as the combo index, so the items must follow
            // BBLogLevel's order.
            this.cbxLogLevel.SelectedIndex = (int)this.app.commonSettings.LogLevel;
            // An XCloseOption of 0 maps to minimize-to-tray; SaveSettings writes 0 or 1 from the
            // toggle.
            this.tbMinimizeToTray.IsChecked = (this.app.commonSettings.XCloseOption == 0);

            // The main window's mic slider is set from the current gain level scaled by 100, so a
            // level of 0.5 gives 50; the label is then refreshed from this dialog's slider.
            if (this.mainWindow.smSoundSrcMic.AudioInfo != null)
            {
                this.mainWindow.SetMicSliderPositionUsingGain(this.mainWindow.smSoundSrcMic.AudioInfo.Level * 100.0);
            }

            this.UpdateMicVolume();
            this.tbLaunchAtStartup.IsChecked = this.app.commonSettings.AutoStart;

            this.hkStartStop.Value = BBKeyGesture.StringToKeyGesture(this.app.recorderSettings.HotkeyStartStop);
            this.hkPauseResume.Value = BBKeyGesture.StringToKeyGesture(this.app.recorderSettings.HotkeyPauseResume);
            this.hkRestart.Value = BBKeyGesture.StringToKeyGesture(this.app.recorderSettings.HotkeyRestart);
            this.hkDiscard.Value = BBKeyGesture.StringToKeyGesture(this.app.recorderSettings.HotkeyDiscard);
            this.hkSwitchWebcam.Value = BBKeyGesture.StringToKeyGesture(this.app.recorderSettings.HotkeySwitchWebcamFullscreen);
            // Read before any webcam selection is made here, so it captures the preview state the
            // dialog found when it opened.
            this.bWebcamWasInPreview = this.webcamPreviewControl.PreviewState == WebcamPreviewState.Init;
            // Items are cast only when real devices exist, since the disabled list holds a
            // placeholder string; a stored device that is not found falls back to the first
            // device.
            if (this.cbxWebcam.IsEnabled)
            {
                var webcam = this.cbxWebcam.Items.Cast<TFBVideoCaptureDeviceDescriptionCore>().FirstOrDefault(x => x.SymbolicName == this.app.recorderSettings.VideoCaptureDevice);
                if (webcam != null)
                {
                    this.cbxWebcam.SelectedItem = webcam;
                }
                else
                {
                    this.cbxWebcam.SelectedIndex = 0;
                }
            }

            // The fixed tiles come first: NoEffect, then Blur and Remove, which carry text labels
            // only when English is selected.
            bool IsEnglish = this.rbEnglish.IsChecked.Value;
            //First add the fixed ones
            this.AddWebcamEffect(FBWebcamEffectKind.NoEffect);
            this.AddWebcamEffect(FBWebcamEffectKind.Blur, IsEnglish ? Properties.Resources.Blur : null, "/Images/settings-blur-image.png");
            this.AddWebcamEffect(FBWebcamEffectKind.Transparent, IsEnglish ? Properties.Resources.Remove : null, "/Images/webcam-cutout-girlimg.png");

            // The flags list is padded with true or trimmed so that flag i always belongs to
            // predefined background i. Example: 3 stored flags with 5 predefined backgrounds gain
            // two true flags, so the newly added backgrounds start enabled, and 7 stored flags are
            // cut to 5.
            if (this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.Count < MainWindow.PredefinedWebcamBackgrounds.Length)
            {
                this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.AddRange(Enumerable.Repeat(true, MainWindow.PredefinedWebcamBackgrounds.Length - this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.Count));
            }

            if (this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.Count > MainWindow.PredefinedWebcamBackgrounds.Length)
            {
                this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.RemoveRange(MainWindow.PredefinedWebcamBackgrounds.Length, this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable.Count - MainWindow.PredefinedWebcamBackgrounds.Length);
            }

            //Next add the enabled predefined images
            for (int i = 0; i < MainWindow.PredefinedWebcamBackgrounds.Length; ++i)
            {
                if (this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable[i])
                {
                    string s = MainWindow.PredefinedWebcamBackgrounds[i];
                    AddWebcamEffect(FBWebcamEffectKind.Image, null, s);
                }
            }

            //add the user background
            foreach (string item in this.app.recorderSettings.VideoCaptureBackgroundImages)
            {
                // Stored user backgrounds are names; the settings object resolves each one to a
                // full path, which becomes the tile's image source.
                string strFilename = this.app.recorderSettings.GetVideoCaptureBackgroundImagePath(item);
                AddWebcamEffect(FBWebcamEffectKind.Image, null, strFilename);
            }

            //Finally, the button to add new background
            this.AddWebcamEffect(FBWebcamEffectKind.AddNew);
            // If no tile matched the stored background, the NoEffect tile at index 0 is selected,
            // and the hold flag keeps this selection from rewriting the stored type.
            if (this.lvWebcamEffects.SelectedItem == null)
            {
                this.lvWebcamEffects.SelectedIndex = 0;
            }

            this.lblSaveFolder.Text = this.app.recorderSettings.SavePath;
            this.tbShowCountdown.IsChecked = this.app.recorderSettings.ShowCountdown;
            this.tbHideToolbarFullscreen.IsChecked = this.app.recorderSettings.HideToolbarFullscreen;

            this.tbCheckForUpdates.IsChecked = this.app.commonSettings.AutoUpdateAllowed;
            this.tbSendAnonymousData.IsChecked = this.app.commonSettings.UsageDataAllowed;
            this.cbDebugParametersViewerEnabled.IsChecked = this.app.recorderSettings.DebugParametersViewerEnabled;

            // Support options are loaded from main-window fields, not from recorderSettings.
            LoadSupportSettings();

            this.bHoldSettingsChange = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Writes the control state back into recorderSettings, commonSettings and main-window
        /// fields; it runs from BBDialogBase_Closed. The webcam device, background effect, flip, HD
        /// and update-check choices are not written here, because their handlers store them as soon
        /// as they change.
        /// </summary>
        private void SaveSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A null selection, possible when the list is empty, keeps the stored encoder.
            if (this.cbxVideoCodec.SelectedItem != null)
            {
                TVideoEncoderInfoCore encoder = this.cbxVideoCodec.SelectedItem as TVideoEncoderInfoCore;
                this.app.recorderSettings.VideoEncoderType = encoder.FBVideoEncoderType;
                this.app.recorderSettings.VideoEncoderName = encoder.sName;
                this.app.recorderSettings.IsVideoEncoderHardware = encoder.bHardware;
            }

            // A stored mode the list does not offer (e.g. WGC) leaves no selection and is kept.
            if (this.cbxCaptureMode.SelectedItem != null)
            {
                this.app.recorderSettings.ScreenCaptureMode = (TFBCaptureModeCore)this.cbxCaptureMode.SelectedItem;
            }

            if (this.cbxFPS.SelectedItem != null)
            {
                this.app.recorderSettings.FPS = (int)(this.cbxFPS.SelectedItem as ComboBoxItem).Tag;
            }

            this.app.recorderSettings.AutoTrimmingEnabled = (bool)this.tbAutoTrimmingEnabled.IsChecked;
            if (this.cbxAutoTrimming.SelectedItem != null)
            {
                this.app.recorderSettings.AutoTrimmingMinutes = (int)(this.cbxAutoTrimming.SelectedItem as ComboBoxItem).Tag;
            }

            this.app.recorderSettings.RecordMouseCursor = (bool)this.tbRecordCursor.IsChecked;
            this.app.recorderSettings.RecordMouseCursorAsTrack = (bool)this.cbRecordCursorAsTrack.IsChecked;
            this.app.recorderSettings.HighlightMouseClicks = (bool)this.tbHighlightMouseClicks.IsChecked;
            this.app.recorderSettings.HighlightMouseCursor = (bool)this.tbHighlightMouseCursor.IsChecked;
            this.app.recorderSettings.ScreenCaptureTrackPerMonitor = (bool)this.cbSeparateTrackPerMonitor.IsChecked;
            this.app.recorderSettings.MixAudioEndpoints = !(bool)this.cbAudioInSeparateTracks.IsChecked;
            this.app.recorderSettings.WriteRecoveryInfo = (bool)this.cbWriteRecoveryInfo.IsChecked;
            this.app.recorderSettings.SnapRegionDragging = (bool)this.tbSnapRegionDragging.IsChecked;
            this.app.recorderSettings.VideoCaptureTrackPerDevice = (bool)this.cbVideoCaptureSeparateTrack.IsChecked;

            this.app.recorderSettings.AudioMicRemoveNoise = (bool)this.tbSoundMicRemoveNoise.IsChecked;
            // Quality Tags in this combo are strings, so they are parsed, while the FPS and
            // trimming Tags are unboxed as ints.
            this.app.recorderSettings.VideoEncoderQuality = int.Parse((this.cbxVideoQuality.SelectedItem as ComboBoxItem).Tag as string);

            // The log level is applied at once through BBLog.SetLevel, and only when it changed.
            // The message is written before SetLevel, so the old level decides whether it appears.
            BBLogLevel oldLogLevel = this.app.commonSettings.LogLevel;
            BBLogLevel curLogLevel = (BBLogLevel)this.cbxLogLevel.SelectedIndex;
            if (oldLogLevel != curLogLevel)
            {
                this.app.commonSettings.LogLevel = curLogLevel;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set LogLevel to {0}", this.app.commonSettings.LogLevel);
                BBLog.SetLevel(this.app.commonSettings.LogLevel);
            }

            this.app.commonSettings.XCloseOption = ((bool)this.tbMinimizeToTray.IsChecked) ? 0 : 1;
            this.app.commonSettings.AutoStart = (bool)this.tbLaunchAtStartup.IsChecked;

            this.app.recorderSettings.HotkeyStartStop = BBKeyGesture.KeyGestureToString(this.hkStartStop.Value);
            this.app.recorderSettings.HotkeyPauseResume = BBKeyGesture.KeyGestureToString(this.hkPauseResume.Value);
            this.app.recorderSettings.HotkeyRestart = BBKeyGesture.KeyGestureToString(this.hkRestart.Value);
            this.app.recorderSettings.HotkeyDiscard = BBKeyGesture.KeyGestureToString(this.hkDiscard.Value);
            this.app.recorderSettings.HotkeySwitchWebcamFullscreen = BBKeyGesture.KeyGestureToString(this.hkSwitchWebcam.Value);

            // The file watcher is refreshed only when the folder actually changed.
            if (this.app.recorderSettings.SavePath != this.lblSaveFolder.Text)
            {
                this.app.recorderSettings.SavePath = this.lblSaveFolder.Text;
                mainWindow.UpdateFileWatcher();
            }

            this.app.recorderSettings.ShowCountdown = (bool)this.tbShowCountdown.IsChecked;
            this.app.recorderSettings.HideToolbarFullscreen = (bool)this.tbHideToolbarFullscreen.IsChecked;

            this.app.commonSettings.UsageDataAllowed = (bool)this.tbSendAnonymousData.IsChecked;
            this.app.recorderSettings.DebugParametersViewerEnabled = (bool)this.cbDebugParametersViewerEnabled.IsChecked;
            // The debug viewer flag is copied into the main window's pFBGlobalData as well as into
            // the settings.
            this.mainWindow.pFBGlobalData.DebugParametersViewerEnabled = this.app.recorderSettings.DebugParametersViewerEnabled;

            SaveSupportSettings();

            // LoadLanguageSettings reads the culture written here the next time the dialog loads;
            // any radio other than French or Japanese stores EN.
            if (this.rbFrench.IsChecked.Value)
            {
                this.app.commonSettings.LocalizationCulture = "FR";
            }
            else if (this.rbJapanese.IsChecked.Value)
            {
                this.app.commonSettings.LocalizationCulture = "JA";
            }
            else
            {
                this.app.commonSettings.LocalizationCulture = "EN";
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Selects each support list's entry that equals the main-window field. A value missing
        /// from the list leaves that combo without a selection, and SaveSupportSettings keeps the
        /// field for the guarded combos.
        /// </summary>
        private void LoadSupportSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.cbRemoveBackgroundModel.SelectedItem = this.mainWindow.removeBackgroundModel;
            this.cbNNSubProvider.SelectedItem = this.mainWindow.removeBackgroundSubProvider;
            this.cbThreshold.SelectedItem = this.mainWindow.removeBackgroundThreshold;
            this.cbEachNFrame.SelectedItem = this.mainWindow.removeBackgroundEachNFrame;
            this.cbMaskBlurKernelSize.SelectedItem = this.mainWindow.removeBackgroundMaskBlurKernelSize;
            this.cbBlurIterations.SelectedItem = this.mainWindow.removeBackgroundBlurIterations;
            this.cbBlurSigma.SelectedItem = this.mainWindow.removeBackgroundBlurSigma;
            this.cbBoxBlurKernelSize.SelectedItem = this.mainWindow.removeBackgroundBoxBlurKernelSize;
            this.cbBlurMask.IsChecked = this.mainWindow.removeBackgroundBlurMask;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// When no culture is stored, the current UI culture's two-letter code is stored instead.
        /// On a German system, for example, it stores "de", which matches neither FR nor JA, so
        /// English is checked. The comparison is upper-cased, so "fr" and "FR" both select French.
        /// </summary>
        private void LoadLanguageSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (string.IsNullOrEmpty(this.app.commonSettings.LocalizationCulture))
            {
                this.app.commonSettings.LocalizationCulture = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            }

            if (this.app.commonSettings.LocalizationCulture.ToUpper() == "FR")
            {
                this.rbFrench.IsChecked = true;
            }
            else if (this.app.commonSettings.LocalizationCulture.ToUpper() == "JA")
            {
                this.rbJapanese.IsChecked = true;
            }
            else
            {
                this.rbEnglish.IsChecked = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the support combos back into the main-window fields. btnApplyWebcamOptions_Click
        /// calls it before restarting the preview, so the restart sees the new values; SaveSettings
        /// calls it on close.
        /// </summary>
        private void SaveSupportSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A value the lists do not offer (e.g. the main window defaults) leaves no selection and is kept.
            if (this.cbRemoveBackgroundModel.SelectedItem != null)
                this.mainWindow.removeBackgroundModel = (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem;
            if (this.cbNNSubProvider.SelectedItem != null)
                this.mainWindow.removeBackgroundSubProvider = (TFBSubProviderTypeCore)this.cbNNSubProvider.SelectedItem;
            this.mainWindow.removeBackgroundThreshold = (double)this.cbThreshold.SelectedItem;
            this.mainWindow.removeBackgroundEachNFrame = (int)this.cbEachNFrame.SelectedItem;
            this.mainWindow.removeBackgroundMaskBlurKernelSize = (int)this.cbMaskBlurKernelSize.SelectedItem;
            this.mainWindow.removeBackgroundBlurIterations = (int)this.cbBlurIterations.SelectedItem;
            if (this.cbBlurSigma.SelectedItem != null)
                this.mainWindow.removeBackgroundBlurSigma = (TGaussianBlurSigmaCore)this.cbBlurSigma.SelectedItem;
            this.mainWindow.removeBackgroundBoxBlurKernelSize = (int)this.cbBoxBlurKernelSize.SelectedItem;
            this.mainWindow.removeBackgroundBlurMask = (bool)this.cbBlurMask.IsChecked;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion


        /// <summary>
        /// Shows the slider value divided by 1.5 with no decimals: a value of 150 reads 100% and 75
        /// reads 50%.
        /// </summary>
        internal void UpdateMicVolume()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.lblMicVolume.Text = $"{this.slMicVolume.Value / 1.5:0}%";
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Forwarded to the main window only after the dialog has loaded, so values assigned during
        /// initialisation are not passed on.
        /// </summary>
        private void slMicVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsLoaded)
            {
                this.mainWindow.slMicVolume_ValueChanged(sender, e);
            }
        }

        /// <summary>
        /// Keeps gestures unique. When the changed hotkey has a key, the first other hotkey with
        /// the same key and modifiers is cleared to an empty gesture; setting Restart to the
        /// Start/Stop combination, for example, empties Start/Stop. The break stops after one
        /// match, which is enough while no two hotkeys already share a gesture.
        /// </summary>
        private void CheckHotkeyValue(BBHotKey hotkey)
        {
            BBHotKey[] allHotkeys = { this.hkStartStop, this.hkPauseResume, this.hkRestart, this.hkDiscard, this.hkSwitchWebcam };
            // Clear the other hotkey when there is a conflict. A hotkey without a gesture is not checked.
            if (hotkey.Value.VKey != 0)
            {
                foreach (var h in allHotkeys)
                {
                    if (h != hotkey && h.Value.VKey == hotkey.Value.VKey && h.Value.Modifiers == hotkey.Value.Modifiers)
                    {
                        // If this assignment raises ValueChanged again, the cleared hotkey's key
                        // of 0 makes CheckHotkeyValue skip it.
                        h.Value = new BBKeyGesture(0, ModifierKeys.None, false);
                        break;
                    }
                }
            }
        }

        private void Hotkey_ValueChanged(object sender, RoutedEventArgs e)
        {
            CheckHotkeyValue(sender as BBHotKey);
        }

        /// <summary>
        /// Stores the chosen device's SymbolicName at once, or an empty string for the placeholder,
        /// and only when it differs from the stored value. The preview is restarted only if
        /// visiting the Video/Audio tab has already started it.
        /// </summary>
        private void cbxWebcam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.bHoldSettingsChange)
            {
                var device = this.cbxWebcam.SelectedItem as TFBVideoCaptureDeviceDescriptionCore;
                var newDevice = device != null ? device.SymbolicName : "";
                if (this.app.recorderSettings.VideoCaptureDevice != newDevice)
                {
                    this.app.recorderSettings.VideoCaptureDevice = newDevice;
                    if (this.webcamInitialWebcamPreviewStarted)
                    {
                        this.RestartPreviewWebcam();
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Restarts the preview for the selected device using this window's handle; EnsureHandle
        /// creates the handle if the window has none yet. Nothing happens unless a real device is
        /// selected.
        /// </summary>
        private void RestartPreviewWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.cbxWebcam.IsEnabled)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no video capture device available");
                return;
            }
            if (!(this.cbxWebcam.SelectedItem is TFBVideoCaptureDeviceDescriptionCore))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no video capture device is selected");
                return;
            }
            this.webcamPreviewControl.RestartPreview(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops any running preview first, then starts a fresh one under the same device checks as
        /// RestartPreviewWebcam.
        /// </summary>
        private void StartPreviewWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.StopPreviewWebcam();
            if (!this.cbxWebcam.IsEnabled)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no video capture device available");
                return;
            }
            if (!(this.cbxWebcam.SelectedItem is TFBVideoCaptureDeviceDescriptionCore))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no video capture device is selected");
                return;
            }
            this.webcamPreviewControl.StartPreview(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StopPreviewWebcam()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.webcamPreviewControl.StopPreview();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs on every close, and settings are saved first. The preview is stopped only if it was
        /// not running when the dialog opened. The control then goes back to the region frame with
        /// its visibility restored, since SetupWebcam may have collapsed it. Unsubscribing the
        /// update events keeps late progress or completion calls from reaching the closed dialog.
        /// </summary>
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SaveSettings();
            if (!this.bWebcamWasInPreview)
            {
                this.StopPreviewWebcam();
            }
            this.gridWebcam.Children.Remove(this.webcamPreviewControl);
            this.webcamPreviewControl.Visibility = Visibility.Visible;
            this.regionFrame.AddWebcamControl(this.webcamPreviewControl);

            this.app.CheckForUpdate.Progress -= this.CheckForUpdate_Progress;
            this.app.CheckForUpdate.Complete -= this.CheckForUpdate_Complete;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes an Image tile. A predefined background is disabled through its flag, found by
        /// its index in PredefinedWebcamBackgrounds, while a user background is removed from the
        /// settings by file name. The AddNew tile is enabled again because the count is now below
        /// the cap, and index 0 is selected if the removal left no selection.
        /// </summary>
        private void CloseWebcamEffect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as FBWebcamEffectItem;
            if (item.Kind == FBWebcamEffectKind.Image)
            {
                if (MainWindow.WebcamBackgroundPredefined(item.BackgroundImageSource))
                {
                    this.app.recorderSettings.VideoCaptureBackgroundPredfinedEnable[Array.IndexOf(MainWindow.PredefinedWebcamBackgrounds, item.BackgroundImageSource)] = false;
                }
                else
                {
                    this.app.recorderSettings.RemoveVideoCaptureBackgroundImage(System.IO.Path.GetFileName(item.BackgroundImageSource));
                }
                this.lvWebcamEffects.Items.Remove(item);
                if (this.lvWebcamEffects.SelectedItem == null)
                {
                    this.lvWebcamEffects.SelectedIndex = 0;
                }
                var itemEnd = this.lvWebcamEffects.Items.Cast<FBWebcamEffectItem>().FirstOrDefault(x => x.Kind == FBWebcamEffectKind.AddNew);
                if (itemEnd != null)
                {
                    itemEnd.IsEnabled = true;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handles clicks on the AddNew tile while below the cap. A chosen image is registered with
        /// the settings. On success, the first entry of VideoCaptureBackgroundImages is resolved to
        /// a path and a new tile is inserted before AddNew, so AddNew stays last; selecting the new
        /// tile applies it through lvWebcamEffects_SelectionChanged. A failed registration shows an
        /// error.
        /// </summary>
        private void AddWebcamEffect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as FBWebcamEffectItem;
            if (item.Kind == FBWebcamEffectKind.AddNew && !MaxWebcamEffectsReached)
            {

                // Configure open file dialog box 
                Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
                openFile.Title = Properties.Resources.Select_image;
                openFile.Filter = Properties.Resources.Dialog_image_filter;

                // Show open file dialog box 
                var ret = openFile.ShowDialog();
                if (ret == true)
                {
                    // Open document 
                    if (this.app.recorderSettings.AddVideoCaptureBackgroundImage(openFile.FileName))
                    {
                        var filePath = this.app.recorderSettings.GetVideoCaptureBackgroundImagePath(this.app.recorderSettings.VideoCaptureBackgroundImages.First());
                        var addNewItem = this.lvWebcamEffects.Items.Cast<FBWebcamEffectItem>().FirstOrDefault(x => x.Kind == FBWebcamEffectKind.AddNew);

                        var el = AddWebcamEffect(FBWebcamEffectKind.Image, null, filePath, addNewItem);
                        this.lvWebcamEffects.SelectedItem = el;
                    }
                    else
                    {
                        BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, owner: this);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #region background image related

        /// <summary>
        /// Shows a folder picker that starts at path. It returns the chosen folder, or path
        /// unchanged when the picker is cancelled or returns a blank name.
        /// </summary>
        private string SelectFolder(string path)
        {
            var folderDialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog()
            {
                IsFolderPicker = true,
                InitialDirectory = path
            };

            if (folderDialog.ShowDialog() == Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
            {
                if (!string.IsNullOrWhiteSpace(folderDialog.FileName))
                {
                    path = folderDialog.FileName;
                }                
            }
            return path;
        }
        #endregion

        #region help tab
        /// <summary>
        /// Only the label changes here; on close, SaveSettings compares it with SavePath and stores
        /// it.
        /// </summary>
        private void btnSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.lblSaveFolder.Text = this.SelectFolder(this.lblSaveFolder.Text);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnGoToFAQs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBUtils.NavigateWeb(MainWindow.HelpLink);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnSeeUpdateLog_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBUtils.NavigateWeb(MainWindow.ChangeLogLink);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A click on the Help tab with either Shift key held toggles the main window's DevMode;
        /// plain clicks do nothing.
        /// </summary>
        private void HelpTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Dev mode
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                this.mainWindow.DevMode = !this.mainWindow.DevMode;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region tab Control & tab Title
        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as combo boxes and list boxes, so
        /// events whose Source is not the tab control itself are ignored. The first visit to the
        /// Video/Audio tab starts the preview unless it was already running when the dialog opened.
        /// The flag is set either way, so later visits never start the preview again.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (e.Source != this.tabControl)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect e.Source");
                return;
            }

            this.ResetTabs();
            var tc = sender as TabControl;
            (tc.SelectedItem as TabItem)?.Focus();

            if (tc.SelectedItem == this.tabVideoAudio)
            {
                if (!this.webcamInitialWebcamPreviewStarted && !this.bWebcamWasInPreview)
                {
                    this.StartPreviewWebcam();
                }
                this.webcamInitialWebcamPreviewStarted = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns from the license, privacy or report sub-view by clearing their toggles.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.ResetTabs();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Clears the three sub-view toggles and refreshes the update panels when the Help tab is
        /// the one selected.
        /// </summary>
        private void ResetTabs()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.tbLicense.IsChecked = false;
            this.tbPrivacy.IsChecked = false;
            this.tbReportProblem.IsChecked = false;
            if (this.tabHelp.IsSelected)
            {
                this.InitCheckForUpdates();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region ReportAProblem
        /// <summary>
        /// Requires a non-blank, valid email and non-blank text before sending. The report is
        /// packed into BBSendLogParams, serialised to JSON and handed to the logging service
        /// through BBLog.Notify. The form is then reset, with the log range back at index 1 and the
        /// attachments cleared.
        /// </summary>
        private void btnReportSend_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (string.IsNullOrWhiteSpace(this.edtReportEmail.Text) || !BBUtils.IsValidEmail(this.edtReportEmail.Text) || string.IsNullOrEmpty(this.edtReportText.Text.Trim()))
            {
                BBDialog.Show(Properties.Resources.Your_report_is_incomplete, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, owner: this);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect data");
                return;
            }

            // Lets the process returned by BBLog.GetServer bring its window to the foreground; a
            // failure is only logged, and the send goes on.
            if (!BBUtils.win32AllowSetForegroundWindow(BBLog.GetServer()))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed win32AllowSetForegroundWindow");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Prepare log options");
            var logOpts = new BBSendLogParams();
            logOpts.NoDialog = true;
            logOpts.NoProgress = true;
            logOpts.ErrorsOnly = true;
            logOpts.Email = this.edtReportEmail.Text;
            logOpts.Subject = FBUtils.FBConst.AppNameLong + " report - " + this.edtReportEmail.Text;
            logOpts.Text = this.edtReportText.Text;
            // The combo index is read as the BBLogCollect value, the same item order
            // UpdateLogCollect relies on.
            logOpts.LogCollect = (BBLogCollect)this.cbxReportLogsFor.SelectedIndex;
            logOpts.AttachedFiles = this.ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Select(x => x.FilePath).ToArray();
            // Appended below the user text: the application version, the license key and owner
            // email, and whether the license is limited. The null-conditional reads make a missing
            // license give empty text after each label.
            logOpts.TextBottom = string.Concat("Sent from:",
                                                "\r\nFlashback Express: v" + BBUtils.GetApplicationVersion(),
                                                "\r\nLicenseId: " + this.app.LicenseDetails?.LicenceInfo?.Key,
                                                "\r\nLicense OwnerEmail: " + this.app.LicenseDetails?.LicenceInfo?.OwnerEmail,
                                                "\r\nIsGuest: " + this.app.IsLicenseLimited);

            var jsoLogOpts = Newtonsoft.Json.JsonConvert.SerializeObject(logOpts);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Send logs");
            BBLog.Notify(BBLogNotify.SendLogInfo, jsoLogOpts);

            // The button is disabled while the confirmation is shown and enabled again after the
            // form is reset.
            this.btnReportSend.IsEnabled = false;
            BBDialog.Show(Properties.Resources.Your_logs_have_been_sent, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information, owner: this);

            this.edtReportEmail.Text = "";
            this.edtReportText.Text = "";
            this.cbxReportLogsFor.SelectedIndex = 1;
            this.ctrlAttachedFiles.Items.Clear();
            this.UpdateAttachedFileUI();
            this.btnReportSend.IsEnabled = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region webcamTab
        /// <summary>
        /// Applies the chosen effect at once. If the selection became null because the selected
        /// tile was removed, the removed item is selected again. Otherwise the tile kind sets
        /// VideoCaptureBackgroundType, with NoEffect or no selection stored as -1, and the preview
        /// control is switched to the matching background type.
        /// </summary>
        private void lvWebcamEffects_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.bHoldSettingsChange)
            {
                if (lvWebcamEffects.SelectedItem == null && e.RemovedItems.Count > 0)
                {
                    //Keep the previously selected item selected
                    lvWebcamEffects.SelectedItem = e.RemovedItems[0];
                }
                else
                {
                    //Make sure the list box has a valid item selected
                    if (lvWebcamEffects.SelectedItem == null || (lvWebcamEffects.SelectedItem as FBWebcamEffectItem).Kind == FBWebcamEffectKind.NoEffect)
                    {
                        //set to none if we can't select one
                        this.app.recorderSettings.VideoCaptureBackgroundType = -1;
                    }
                    else if ((lvWebcamEffects.SelectedItem as FBWebcamEffectItem).Kind == FBWebcamEffectKind.Blur)
                    {
                        this.app.recorderSettings.VideoCaptureBackgroundType = (int)TFBBackgroundTypesCore.Blur;
                    }
                    else if ((lvWebcamEffects.SelectedItem as FBWebcamEffectItem).Kind == FBWebcamEffectKind.Transparent)
                    {
                        this.app.recorderSettings.VideoCaptureBackgroundType = (int)TFBBackgroundTypesCore.Mask;
                    }
                    else if ((lvWebcamEffects.SelectedItem as FBWebcamEffectItem).Kind == FBWebcamEffectKind.Image)
                    {
                        this.app.recorderSettings.VideoCaptureBackgroundType = (int)TFBBackgroundTypesCore.Image;
                        string imageFileName = (lvWebcamEffects.SelectedItem as FBWebcamEffectItem).BackgroundImageSource;
                        //predefined backgrounds keep their stored path, user backgrounds keep only their file name
                        if (!MainWindow.WebcamBackgroundPredefined(imageFileName))
                        {
                            imageFileName = System.IO.Path.GetFileName(imageFileName);//save just the filename and extension of the image in user's backgrounds folder
                        }
                        this.app.recorderSettings.VideoCaptureBackgroundImageFileName = imageFileName;
                        // For an image, the main window reloads the background and resizes it to
                        // the preview's current format width and height.
                        this.mainWindow.LoadWebcamBackgroundImage();
                        this.mainWindow.CheckAndResizeBackgroundImage(this.webcamPreviewControl.FormatWidth, this.webcamPreviewControl.FormatHeight);
                    }

                    // -1 has no enum counterpart here, so it is mapped to None before the preview
                    // is told.
                    var val = TFBBackgroundTypesCore.None;
                    if (this.app.recorderSettings.VideoCaptureBackgroundType != -1)
                    {
                        val = (TFBBackgroundTypesCore)this.app.recorderSettings.VideoCaptureBackgroundType;
                    }
                    this.webcamPreviewControl.ChangeBackgroundType(val);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stores the horizontal flip at once and combines it with the stored vertical flag: both
        /// set gives Both, vertical only gives Vert, horizontal only gives Horz, and neither gives
        /// None.
        /// </summary>
        private void tbWebcamFlipImage_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.bHoldSettingsChange)
            {
                this.app.recorderSettings.VideoCaptureFlipImageHorz = (bool)this.tbWebcamFlipImage.IsChecked;
                TFBFlipTypesCore flipType = TFBFlipTypesCore.None;
                if (this.app.recorderSettings.VideoCaptureFlipImageHorz && this.app.recorderSettings.VideoCaptureFlipImageVert)
                {
                    flipType = TFBFlipTypesCore.Both;
                }
                else if (this.app.recorderSettings.VideoCaptureFlipImageVert)
                {
                    flipType = TFBFlipTypesCore.Vert;
                }
                else if (this.app.recorderSettings.VideoCaptureFlipImageHorz)
                {
                    flipType = TFBFlipTypesCore.Horz;
                }
                this.webcamPreviewControl.ChangeFlipType(flipType);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region GeneralTab

        #region Update
        /// <summary>
        /// Stores the auto-update choice at once. Turning it on starts update checks; turning it
        /// off stops them and cleans downloaded updates from UpdatesPath.
        /// </summary>
        private void tbCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            app.commonSettings.AutoUpdateAllowed = this.tbCheckForUpdates.IsChecked.Value;
            if (this.app.commonSettings.AutoUpdateAllowed)
            {
                this.app.StartCheckForUpdates();
            }
            else
            {
                this.app.StopCheckForUpdates();
                BBUpdate.CleanDownloads(this.app.UpdatesPath);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Redraws the update area from the current state, showing one panel by priority. The order
        /// is a running check, then a running download with its percentage, then a downloaded
        /// update ready to install, then a known newer version, and otherwise the check button. The
        /// up-to-date banner is hidden on every call, so callers that want it make it visible
        /// afterwards.
        /// </summary>
        private void InitCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.pnlUpdateCheck.Visibility = Visibility.Collapsed;
            this.brdUpdateUpToDate.Visibility = Visibility.Collapsed;
            this.pnlUpdateChecking.Visibility = Visibility.Collapsed;
            this.pnlUpdateReady.Visibility = Visibility.Collapsed;
            this.pnlUpdateReady2.Visibility = Visibility.Collapsed;
            if (this.checkingForUpdate)
            {
                this.pnlUpdateChecking.Visibility = Visibility.Visible;
                this.lblUpdateChecking.Text = Properties.Resources.Checking_d;
            }
            else if (this.app.CheckForUpdate.IsDownloading)
            {
                // Resetting lastDownloadPerc makes the current percentage draw again after the
                // panel was hidden.
                this.pnlUpdateChecking.Visibility = Visibility.Visible;
                this.lastDownloadPerc = -1;
                UpdateDownloadingLabel();
            }
            else if (this.app.CheckForUpdate.IsAvailableUpdate)
            {
                this.pnlUpdateReady2.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrEmpty(this.availableUpdateVersion))
            {
                this.pnlUpdateReady.Visibility = Visibility.Visible;
                this.lblVersionAvailable.Text = string.Format(Properties.Resources.Version_n_is_available, this.availableUpdateVersion);
            }
            else
            {
                this.pnlUpdateCheck.Visibility = Visibility.Visible;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Computes the download percentage from the last progress values: 2,500,000 of 10,000,000
        /// bytes gives 25, and a total of 0 gives 0. The label is updated through the dispatcher,
        /// and posting is skipped when the percentage equals the last one drawn.
        /// </summary>
        private void UpdateDownloadingLabel()
        {
            var perc = 0L;
            if (this.lastUpdateProgressTotal > 0)
            {
                perc = this.lastUpdateProgressCurrent * 100 / this.lastUpdateProgressTotal;
            }
            //only update UI if needed
            if (this.lastDownloadPerc != perc)
            {
                base.Dispatcher.BeginInvoke(() =>
                {
                    this.lastDownloadPerc = perc;
                    lblUpdateChecking.Text = string.Format(Properties.Resources.Downloading_update_perc, perc);
                }, System.Windows.Threading.DispatcherPriority.Send);
            }
        }
        /// <summary>
        /// Runs when CheckForUpdate completes. On the UI thread it redraws the update panels and,
        /// if an update is ready and the Help grid is visible, offers a restart; accepting sets
        /// closeMode to UpdateApp and ends the dialog.
        /// </summary>
        private void CheckForUpdate_Complete(bool success)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.Dispatcher.BeginInvoke(() =>
            {
                this.InitCheckForUpdates();
                // When the Help grid is hidden no prompt appears, and the ready state stays for
                // InitCheckForUpdates to show as the ready panel later.
                if (this.app.CheckForUpdate.IsAvailableUpdate && this.gridHelp.IsVisible)
                {
                    var options = new BBDialogOptions();
                    options.Owner = this;
                    options.Caption = Properties.Resources.Download_complete;
                    options.Text = Properties.Resources.Restart_Flashback_to_install_updates;
                    options.Button1Name = Properties.Resources.Restart_Now;
                    options.Button2Name = Properties.Resources.Later;
                    options.Buttons = BBMessageBoxButtons.YesNo;
                    if (BBDialog.Show(options) == BBDialogResult.Yes)
                    {
                        closeMode = OnSettingCloseMode.UpdateApp;
                        this.DialogResult = true;
                    }
                }
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Stores the reported byte counts, which UpdateDownloadingLabel turns into a percentage.
        /// </summary>
        private void CheckForUpdate_Progress(long current, long total)
        {
            this.lastUpdateProgressCurrent = current;
            this.lastUpdateProgressTotal = total;
            this.UpdateDownloadingLabel();
        }

        /// <summary>
        /// Starts downloading the version found by the last check, unless a download is running or
        /// an update is already ready. The progress counters are reset first so the label starts at
        /// 0%. SetDesiredVersion may itself make an update available, in which case no download
        /// starts; the panels are redrawn in every case.
        /// </summary>
        private void btnUpdateDownload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.app.CheckForUpdate.IsDownloading && !this.app.CheckForUpdate.IsAvailableUpdate)
            {
                this.lastUpdateProgressCurrent = 0;
                this.lastUpdateProgressTotal = 0;

                // Start downloading update
                this.app.CheckForUpdate.SetDesiredVersion(this.availableUpdateVersion, this.availableUpdateUrl);
                if (!this.app.CheckForUpdate.IsAvailableUpdate)
                {
                    this.app.CheckForUpdate.StartDownloadUpdate();
                }
            }
            this.InitCheckForUpdates();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks for a newer version on a worker task, and the out arguments write straight into
        /// the available-update fields. The continuation clears the busy flag, then on the UI
        /// thread redraws the panels and shows the up-to-date banner when no version was found. The
        /// InitCheckForUpdates call right after Task.Run shows the checking panel because the flag
        /// is already set.
        /// </summary>
        private void lblCheckForUpdates_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.checkingForUpdate)
            {
                this.checkingForUpdate = true;
                Task.Run(() =>
                {
                    return this.app.IsNewVersionAvailable(out this.availableUpdateVersion, out this.availableUpdateUrl);
                }).ContinueWith((task) =>
                {
                    this.checkingForUpdate = false;
                    base.Dispatcher.BeginInvoke(() =>
                    {
                        this.InitCheckForUpdates();
                        // Show "up to date" when no update is available
                        if (!task.Result)
                        {
                            this.brdUpdateUpToDate.Visibility = Visibility.Visible;
                        }
                    });
                });
                this.InitCheckForUpdates(); // To show checking for updates progress
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Already check for update");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion


        #endregion

        #region attached images in report a problem
        /// <summary>
        /// Removes the attachment whose remove button was clicked, which enables attaching again
        /// when the list drops below the limit.
        /// </summary>
        private void CloseAttachedFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as AttachedFileItem;
            this.ctrlAttachedFiles.Items.Remove(item);
            this.UpdateAttachedFileUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Attaches an image to the report. Paths are compared in full form, so the same file
        /// cannot be attached twice. The file must load as a BitmapImage; otherwise the exception
        /// is logged and an error is shown.
        /// </summary>
        private void btnReportAttachFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Configure open file dialog box 
            Microsoft.Win32.OpenFileDialog openFile = new Microsoft.Win32.OpenFileDialog();
            openFile.Title = Properties.Resources.Select_image;
            openFile.Filter = Properties.Resources.Dialog_image_filter;

            // Show open file dialog box 
            var ret = openFile.ShowDialog();
            if (ret == true)
            {
                if (this.ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Any(x => x.FilePath == Path.GetFullPath(openFile.FileName)))
                {
                    BBDialog.Show(Properties.Resources.This_file_is_already_attached, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.None, owner: this);
                }
                else
                {
                    bool success = false;

                    try
                    {
                        //try to open as a bitmap to see if it is a valid image type
                        new System.Windows.Media.Imaging.BitmapImage(new Uri(openFile.FileName));
                        success = true;
                    }
                    catch (Exception e2)
                    { 
                        BBLog.Exception(MethodBase.GetCurrentMethod(), e2);
                        success = false;
                    }

                    if (success)
                    { 
                        var filePath = Path.GetFullPath(openFile.FileName);
                        this.ctrlAttachedFiles.Items.Add(new AttachedFileItem() { Title = Path.GetFileName(filePath), FilePath = filePath });
                        this.UpdateAttachedFileUI();
                    }
                    else
                    { 
                        BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, owner: this);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// At most three attachments: the attach button is disabled once the list holds three.
        /// </summary>
        private void UpdateAttachedFileUI()
        {
            this.btnReportAttachFile.IsEnabled = this.ctrlAttachedFiles.Items.Count < 3;
        }

        private class AttachedFileItem
        {
            public string Title { get; set; }
            public string FilePath { get; set; }
        }
        #endregion
        #region license
        /// <summary>
        /// Each sub-view button flips its own toggle; ResetTabs clears them all.
        /// </summary>
        internal void gridLicenseBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.tbLicense.IsChecked = !this.tbLicense.IsChecked;
        }
        internal void gridPrivacyBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.tbPrivacy.IsChecked = !this.tbPrivacy.IsChecked;
        }
        internal void gridReportProblemBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.tbReportProblem.IsChecked = !this.tbReportProblem.IsChecked;
        }


        private void tbPrivacy_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.UpdateGridGeneral();
        }

        private void tbLicense_CheckedChanged(object sender, RoutedEventArgs e)
        {
            this.UpdateGridGeneral();
        }

        /// <summary>
        /// The general grid is shown only when neither the license view nor the privacy view is
        /// toggled on; the report-problem toggle does not affect it.
        /// </summary>
        private void UpdateGridGeneral()
        {
            this.gridGeneral.Visibility = (false == this.tbLicense.IsChecked.Value && false == this.tbPrivacy.IsChecked.Value) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(MainWindow.LicenseFaqsLink);
        }

        /// <summary>
        /// Reuses the link handler, which does not read its arguments.
        /// </summary>
        private void FBPackIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Hyperlink_Click(null, null);
        }

        /// <summary>
        /// A company license shows its key through BBUtils.SecureKey with 4, and other licenses
        /// show the key as stored. The maintenance-ID row, its header and its separator appear only
        /// when an ID exists, and the add panel replaces the license panel while the status is
        /// Unknown.
        /// </summary>
        private void UpdateLicenseUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.app.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                this.lblLicenseKey.Text = BBUtils.SecureKey(this.app.LicenseDetails?.LicenceInfo?.Key, 4);
            }
            else
            {
                this.lblLicenseKey.Text = this.app.LicenseDetails?.LicenceInfo?.Key;
            }
            this.lblMaintenanceId.Text = this.app.MaintenanceId;
            this.sepMaintenanceId.Visibility = string.IsNullOrEmpty(this.app.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
            this.lblMaintenanceIdHeader.Visibility = string.IsNullOrEmpty(this.app.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
            this.pnlMaintenanceId.Visibility = string.IsNullOrEmpty(this.app.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
            gridLicenseAdd.Visibility = (this.app.LicenseStatus == RegSysLicenceStatus.Unknown) ? Visibility.Visible : Visibility.Collapsed;
            gridLicenseExists.Visibility = (this.app.LicenseStatus != RegSysLicenceStatus.Unknown) ? Visibility.Visible : Visibility.Collapsed;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the license key. A company key is unformatted first and, if longer than 12
        /// characters, shortened and formatted again; other keys are copied as stored. A blocked
        /// clipboard shows an error.
        /// </summary>
        private void btnLicenseCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var tmp = this.app.LicenseDetails?.LicenceInfo?.Key;
            if (this.app.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                tmp = CDSLicense.UnformatLicenseKey(this.app.LicenseDetails?.LicenceInfo?.Key);
                if (tmp.Length > 12)
                {
                    // only the first 12 chars are copied
                    tmp = CDSLicense.FormatLicenseKey(tmp.Substring(0, 12));
                }
            }
            else
            {
                tmp = this.app.LicenseDetails?.LicenceInfo?.Key;
            }
            if (!BBUtils.TryCopyToClipboard(tmp))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBUtils.FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, owner: this);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnMaintenanceIdCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!BBUtils.TryCopyToClipboard(this.app.MaintenanceId))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBUtils.FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, owner: this);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Refreshes the license panels only when the license dialog returns true; Add passes an
        /// empty key and Edit passes the current one.
        /// </summary>
        private void ShowLicenseDialog(string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (EnterLicenseDialog.Show(this, licenseKey))
            {
                this.UpdateLicenseUI();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnLicenseAdd_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ShowLicenseDialog("");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnLicenseEdit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            ShowLicenseDialog(this.app.LicenseDetails?.LicenceInfo?.Key);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Apply webcam change
        /// <summary>
        /// Pushes the support settings into the main window, restarts the preview so it picks them
        /// up, and shows an indeterminate progress dialog whose task waits for the preview control
        /// to finish its state change. The restart is issued before the dialog is shown, so the
        /// wait covers it.
        /// </summary>
        private void btnApplyWebcamOptions_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.SaveSupportSettings();
            var options = new BBProgressDialogOptions()
            {
                Caption = this.mainWindow.Title,
                Text = "Applying, please wait",
                InfiniteProgress = true,
                HideCancel = true,
            };
            var progressDialog = BBProgressDialog.Create(options);
            this.RestartPreviewWebcam();

            progressDialog.ShowWithAsyncTask((dlg, prm) =>
            {
                this.webcamPreviewControl.WaitForStateComplete(true);
                return true;
            }, null);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stores the HD choice at once and restarts the preview with the new value stored.
        /// </summary>
        private void tbWebcamEnableHD_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!this.bHoldSettingsChange)
            {
                this.app.recorderSettings.VideoCaptureEnableHD = (bool)this.tbWebcamEnableHD.IsChecked;
                this.RestartPreviewWebcam();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Ignored while loading, because LoadLanguageSettings checks a radio button. Asks for a
        /// restart, and on yes the dialog closes with closeMode set to RestartApp. The new culture
        /// itself is written by SaveSettings on close, so choosing Later still stores it.
        /// </summary>
        private void ToggleLanguage_Click(object sender, RoutedEventArgs e)
        {
            if (!this.bHoldSettingsChange)
            {
                var options = new BBDialogOptions()
                {
                    Owner = this,
                    Caption = Properties.Resources.Restart_Flashback,
                    Text = Properties.Resources.Restart_Flashback_to_apply_the_new_language,
                    Button1Name = Properties.Resources.Restart_Now,
                    Button2Name = Properties.Resources.Later,
                    Buttons = BBMessageBoxButtons.YesNo,
                };
                if (BBDialog.Show(options) == BBDialogResult.Yes)
                {
                    closeMode = OnSettingCloseMode.RestartApp;
                    this.DialogResult = true;
                }
            }
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(MainWindow.WebcamRequirementsHelpLink);
        }

        /// <summary>
        /// Opens the main window's upgrade link with a fixed tag string.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            this.mainWindow.GoToUpgradeLink("fb6autotrim");
        }
    }
}
