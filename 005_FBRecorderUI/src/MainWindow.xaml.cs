/*
 * Runs the recorder's main window: the constructor creates the shared global data and the recorder
 * core, builds the device lists, shows the region frame, hooks window-message events, loads
 * settings, configures timers and finally adds the tray icon. Display adapter and webcam lists are
 * gathered here, filtered and sorted, and then feed the fullscreen menu and the webcam setup.
 * Static link properties join a localized base address with the lower-cased interface language.
 * DoOnWindowClose runs the teardown once, guarded by closeEventCalled: it stops the server and the
 * watcher, clears new-video flags, saves settings and hides the tray icon.
 */
using BBAudioControls;
using PrideVex;
using FBRecorderCore;
using FBStyleNew;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using BBAudioCore;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System.Reflection;
using Microsoft.Win32;

namespace FBRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        #region Fields

        /// <summary>
        /// Read while the field initializers run, so the App instance must exist before the window
        /// is built; its settings and records list are shared with the rest of the program.
        /// </summary>
        private App app = (App)Application.Current;

        private int webcamBackgroundId = -1;
        private int cursorHighlightId = -1;

        private List<int> mouseClickHighlightIds = null;

        /// <summary>
        /// Drives the blinking tray icon once per second; UpdateTrayIcon starts it only while
        /// recording is active and not paused.
        /// </summary>
        private DispatcherTimer timerUpdateTrayIcon = new DispatcherTimer();

        private DispatcherTimer timerSchedulerAndAutoTrimming = new DispatcherTimer();

        /// <summary>
        /// Loaded once in SetupTrayIcon; the tick handler compares the current icon with iconNormal
        /// by reference, so these same instances must be the ones assigned.
        /// </summary>
        private System.Drawing.Icon iconNormal;
        private System.Drawing.Icon iconRecording;

        public FBCloseMode closeMode = FBCloseMode.Normal;

        internal RegionFrame regionFrame;

        private VideosWindow videosWindow;

        private SidePanel sidePanel;

        private BBAudio bbAudio;

        public SessionNotification CurrentSessionState { get; private set; } = SessionNotification.Active;

        /// <summary>
        /// Created in the constructor from pFBGlobalData; IsRecording and IsPaused report false
        /// while it is still null.
        /// </summary>
        internal TFBRecorderCore pFBRecorder { get; private set; }

        private TFBRecorderCore pFBRecorderSecond { get; set; }

        public TFBGlobalDataCore pFBGlobalData { get; private set; }

        private WndProcUtil wndProcUtil;

        private System.Windows.Forms.NotifyIcon trayIcon;

        private ContextMenu contextMenuTrayIcon;
        private MenuItem trayShowFlashBack;
        private MenuItem trayStartRecording;
        private MenuItem trayStopRecording;
        private MenuItem trayExit;

        private FileSystemWatcher fileWatcher;
        /// <summary>
        /// fileWatcher is replaced as a whole by UpdateFileWatcher, which always disposes the
        /// previous instance first.
        /// </summary>
        private bool fileWatcherUpdateFile = true;

        internal bool removeBackgroundBlurMask;

        internal WebSocketServer wsServer;

        #endregion

        #region Properties

        #region Own properties

        public bool DevMode
        {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }

        #endregion

        #region From FBRecorderView.xaml

        /// <summary>
        /// Also true while bRecordOnWakeup is set, even when the core itself is not recording at
        /// that moment.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return pFBRecorder != null && (pFBRecorder.IsRecording() || bRecordOnWakeup);
            }
        }

        public bool IsPaused
        {
            get
            {
                return pFBRecorder != null && pFBRecorder.IsRecordingPaused();
            }
        }
        #endregion

        #region From FBRecorderView.FBRecorder.cs

        internal bool bD3D11Supported;

        internal TFBNNModelNameIDCore removeBackgroundModel = TFBNNModelNameIDCore.FBNNModelName_ModNet;

        internal TFBSubProviderTypeCore removeBackgroundSubProvider = TFBSubProviderTypeCore.FBSubProviderType_CPU;

        internal double removeBackgroundThreshold = 0.5;

        internal int removeBackgroundEachNFrame = 1;

        internal int removeBackgroundMaskBlurKernelSize = 7;

        internal int removeBackgroundBlurIterations = 1;

        internal int removeBackgroundBoxBlurKernelSize = 25;

        internal TMklDnnBackgroundRemovalCPUTypeCore MklDnnBackgroundRemovalCPUTypeCore = TMklDnnBackgroundRemovalCPUTypeCore.FRBnn_MBnnRCPU_None;

        internal TDisplayAdapterOutputCore[] displayAdaptersList;

        internal TFBVideoCaptureDeviceDescriptionCore[] videoCaptureDevices;

        private bool holdUpdateSound;

        internal TVideoEncoderInfoCore[] videoEncoders;

        private SettingsDialog currentSettingsDialog;

        /// <summary>
        /// Falls back to "EN" when the setting is null or empty and always lower-cases the result,
        /// so "DE" becomes "de"; every link property below builds its address from this value.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                string lang = ((App)App.Current).commonSettings.LocalizationCulture;
                if (string.IsNullOrEmpty(lang))
                {
                    lang = "EN";
                }

                return lang.ToLower();
            }
        }

        /// <summary>
        /// windowClosing makes BBAudio_Notify skip its queued audio reload; closeEventCalled lets
        /// DoOnWindowClose do its work only once.
        /// </summary>
        private bool windowClosing;

        public bool closeEventCalled;

        private bool contentRendered;

        internal TGaussianBlurSigmaCore removeBackgroundBlurSigma;

        /// <summary>
        /// Integer division truncates whole gigabytes, so at least 5 GiB is needed: 4.9 GiB gives
        /// 4, which is not above 4, so false; 5 GiB gives 5, so true.
        /// </summary>
        public static bool WebcamBackgroundRemovalEnabled
        {
            get
            {
                const ulong gb = 1024 * 1024 * 1024;

                return BBUtils.GetTotalPhysicalMemory() / gb > 4;
            }
        }

        private FBRecordInfo curRecordInfo;
        private FBRecordInfo nextRecordInfo;

        private bool isCountdown = false;

        internal bool startStopRecordingInProcess = false;

        private bool holdUpdatingMic;

        private bool bRecordOnWakeup;

        private bool bPauseOnWakeup;

        private bool topmostOnWakeup;

        private bool topmostSidePanelOnWakeup;

        private bool topmostRegionFrameOnWakeup;

        private bool topmostScheduledTasksOnWakeup;

        private bool topmostScheduledTaskOnWakeup;

        internal bool videosWindowVisible;

        private Stopwatch recordStopwatch = new Stopwatch();

        private DateTime startASIOMeterTime = DateTime.Now;

        private bool hotkeysRegistered = false;

        private FBWebcamSizeMode prevWebcamSizeMode = FBWebcamSizeMode.Large;

        private bool processingHotkey = false;

        private BitmapSource lastWebcamBackgroundImage;

        #endregion

        #region From FBRecorderView.BackgroundRemoval.cs

        public static string HelpLink
        {
            get
            {
                return FBConst.HelpUrlLang(CurrentLanguage) + "/category/5zgsgu43uu";
            }
        }

        #endregion

        #region From FBRecorderView.FBGlobals.cs

        /// <summary>
        /// Help articles are built on the base from HelpUrlLang and store or support pages on the
        /// base from PrimeUrlLang, each taking CurrentLanguage.
        /// </summary>
        public static string LicenseFaqsLink
        {
            get
            {
                return FBConst.HelpUrlLang(CurrentLanguage) + "/article/jniaxc0uhm-license-faqs";
            }
        }

        public static string LicenseHelpLink
        {
            get
            {
                return FBConst.HelpUrlLang(CurrentLanguage) + "/article/jniaxc0uhm";
            }
        }

        public static string ChangeLogLink
        {
            get
            {
                return FBConst.PrimeUrlLang(CurrentLanguage) + "/express/changelog";
            }
        }

        public static string FirstRunLink
        {
            get
            {
                return FBConst.PrimeUrlLang(CurrentLanguage) + "/express/thanksforbuying";
            }
        }

        public static string WebcamRequirementsHelpLink
        {
            get
            {
                return FBConst.HelpUrlLang(CurrentLanguage) + "/article/x29n47sgpy";
            }
        }

        public static string SupportLink
        {
            get
            {
                return FBConst.PrimeUrlLang(CurrentLanguage) + "/contact-support/";
            }
        }

        public static string SalesLink
        {
            get
            {
                return FBConst.PrimeUrlLang(CurrentLanguage) + "/contact-sales/";
            }
        }

        public static string UpgradeLink
        {
            get
            {
                return FBConst.PrimeUrlLang(CurrentLanguage) + "/store/express/";
            }
        }

        #endregion

        #region From FBRecorderView.Notify.cs

        private bool hiddenToTray;

        private NotificationPanel notifyPanel;

        #endregion

        #region From FBRecorderView.ScheduledTasks.cs

        private ScheduledTasksDialog scheduledTasksDialog;

        private FBScheduledTask scheduledTaskRecording;

        public Scheduler Scheduler
        {
            get { return (Scheduler)GetValue(SchedulerProperty); }
            set { SetValue(SchedulerProperty, value); }
        }

        #endregion

        #region From FBRecorderView.NewVideos.cs

        public int NewVideosCount
        {
            get { return (int)GetValue(NewVideosCountProperty); }
            set { SetValue(NewVideosCountProperty, value); }
        }

        public bool HasNewVideos
        {
            get { return (bool)GetValue(HasNewVideosProperty); }
            set { SetValue(HasNewVideosProperty, value); }
        }

        #endregion

        #region From MainWindow.HighlightElements.cs

        private const string CursorHighlightColor = "#99FFDE38";
        private const int CursorHighlightSize = 44;

        #endregion
        #endregion

        #region Constructors

        /// <summary>
        /// Order matters here: the display adapter list must be filled before SetupUI, because
        /// SetupDisplayAdapters reads its Length, and the tray icon is made last. The timers are
        /// only configured here, not started.
        /// </summary>
        public MainWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            // The server is created here but only started when DevMode turns true in
            // DevModeChanged.
            wsServer = new WebSocketServer(new FBWSDataFactory());
            wsServer.Closed += WsServer_Closed;
            wsServer.DataReceived += WsServer_DataReceived;

            // Paired with StopStatThread in DoOnWindowClose.
            app.fbStats.StartStatThread();

            Title = FBConst.AppNameLong;

            pFBGlobalData = new TFBGlobalDataCore();
            pFBGlobalData.DebugParametersViewerEnabled = app.recorderSettings.DebugParametersViewerEnabled;

            pFBRecorder = new TFBRecorderCore(pFBGlobalData);

            // Needed before SetupUI, since SetupScreenVideo then builds the fullscreen menu from
            // displayAdaptersList.
            UpdateDisplayAdaptersList();

            // Passing false refreshes the list and reloads capture settings but never restarts the
            // webcam preview during construction.
            UpdateVideoCaptureDevicesList(false);

            // The region frame is shown right away, independently of this window.
            regionFrame = new RegionFrame();
            regionFrame.SelectionChanged += RegionFrame_SelectionChanged;
            regionFrame.Show();

            // The helper takes this window, and its events deliver session, display, hotkey and
            // video device changes to the handlers wired below.
            wndProcUtil = new WndProcUtil(this);

            wndProcUtil.SessionChanged += SessionNotificationUtil_SessionChanged;

            wndProcUtil.DisplayChanged += WndProcUtil_DisplayChanged;

            wndProcUtil.HotkeyPressed += WndProcUtil_HotkeyPressed;

            wndProcUtil.VideoCaptureDeviceNotification += WndProcUtil_VideoCaptureDeviceNotification;

            SetupUI();

            LoadSettings();

            UpdateUISettings();

            UpdateRecordsList();

            UpdateNewVideosProps();

            Scheduler = new Scheduler();

            bbAudio = new BBAudio();

            bbAudio.Notify += BBAudio_Notify;

            // Both timers tick once per second once started.
            timerUpdateTrayIcon.Interval = TimeSpan.FromSeconds(1.0);
            timerUpdateTrayIcon.Tick += TimerUpdateTrayIcon_Tick;

            timerSchedulerAndAutoTrimming.Interval = TimeSpan.FromSeconds(1);
            timerSchedulerAndAutoTrimming.Tick += TimerSchedulerAndAutoTrimming_Tick;

            UpdateFileWatcher();

            UpdateUI();

            // SystemEvents is static, so this subscription links the event source to this window.
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            RegisterHotkeys();

            SetupTrayIcon();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs the same teardown as a normal close; because DoOnWindowClose checks
        /// closeEventCalled, it does nothing if the close path already ran.
        /// </summary>
        ~MainWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            DoOnWindowClose();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        /// <summary>
        /// Property-changed callback for DevModeProperty: it starts the WebSocket server when
        /// DevMode becomes true and stops it when it becomes false.
        /// </summary>
        private static void DevModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MainWindow mainWndDev = d as MainWindow;

            if (mainWndDev.DevMode)
            {
                mainWndDev.wsServer.Start();
            }
            else
            {
                mainWndDev.wsServer.Stop();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region General Audio

        private Dictionary<string, BlurData> wsBlurItems = new Dictionary<string, BlurData>();

        #endregion

        #region MainWindow Handlers

        #region File watcher for ASIO

        /// <summary>
        /// Unsubscribes before disposing and then clears the field, so a second call finds null and
        /// does nothing.
        /// </summary>
        private void StopFileWatcher()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (fileWatcher != null)
            {
                fileWatcher.Deleted -= FileWatcher_Deleted;
                fileWatcher.Dispose();
                fileWatcher = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Rebuilds the watcher for the current SavePath, always dropping the old one first so that
        /// only one watcher exists at a time.
        /// </summary>
        internal void UpdateFileWatcher()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StopFileWatcher();

            try
            {
                // Only the top level of the save folder is watched; a missing folder is made
                // first, since the recorder needs it too. If the path is invalid, this throws; the
                // exception is only logged, and fileWatcher then stays null, so deletions go
                // unnoticed.
                Directory.CreateDirectory(app.recorderSettings.SavePath);
                // "*.*" matches every file in the folder; only deletions are handled.
                fileWatcher = new FileSystemWatcher(app.recorderSettings.SavePath, "*.*");
                fileWatcher.IncludeSubdirectories = false;

                fileWatcher.Deleted += FileWatcher_Deleted;

                // No events are raised until this is set, so the handler is attached first.
                fileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                BBLog.Exception(ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Clears New on every flagged record, refreshes the count properties and returns the
        /// number cleared; with three new records it returns 3 and NewVideosCount becomes 0.
        /// </summary>
        private int ClearRecordingsNewFlag()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int count = 0;

            foreach (var recordInfo in app.recordsList.Files.Where(x => x.New))
            {
                recordInfo.New = false;
                count++;
            }

            UpdateNewVideosProps();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", count);

            return count;
        }

        /// <summary>
        /// Recounts from the records list on every call, so the badge properties follow whatever
        /// flags are set right now.
        /// </summary>
        private void UpdateNewVideosProps()
        {
            NewVideosCount = app.recordsList.Files.Where(x => x.New).Count();
            HasNewVideos = NewVideosCount > 0;
        }

        /// <summary>
        /// The body runs only while closeEventCalled is false, and the flag is set at its end. The
        /// server and the watcher stop first, so no events arrive during teardown; new flags are
        /// cleared before SaveSettings, so the saved records no longer count as new.
        /// </summary>
        private void DoOnWindowClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);

            if (!closeEventCalled)
            {
                wsServer.Stop();

                StopFileWatcher();

                if (videosWindow != null)
                {
                    videosWindow.StopThumbnailGeneration();
                }

                ClearRecordingsNewFlag();
                SaveSettings(true);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Before recorder dispose");

                if (bbAudio != null)
                {
                    bbAudio.Dispose();
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Before smSoundSrcMic dispose");
                smSoundSrcMic.Dispose();

                BBLog.Info(MethodBase.GetCurrentMethod(), "Before smSoundSrcPC dispose");
                app.fbStats.StopStatThread();

                if (trayIcon != null)
                {
                    // Hiding the NotifyIcon removes it from the notification area, where it would
                    // otherwise stay visible after exit.
                    trayIcon.Visible = false;
                }

                closeEventCalled = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// checkLoad is passed to each store; the secure settings also receive the hardware id
        /// string.
        /// </summary>
        private void SaveSettings(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            app.recordsList.Save(checkLoad);
            app.recorderSettings.Save(checkLoad);
            app.commonSettings.Save(checkLoad);
            // The secure settings are saved with the hardware id as an extra argument.
            app.secureSettings.Save(BBHardwareId.Value.ToString(), checkLoad);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Tray Icon

        /// <summary>
        /// Both icons come from application resources; the tray tooltip uses the window title,
        /// which the constructor set earlier.
        /// </summary>
        private void SetupTrayIcon()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var stream = System.Windows.Application.GetResourceStream(new Uri("/Images/LogoTray.ico", UriKind.Relative));
            iconNormal = new System.Drawing.Icon(stream.Stream);

            stream = System.Windows.Application.GetResourceStream(new Uri("/Images/LogoTrayRecording.ico", UriKind.Relative));
            iconRecording = new System.Drawing.Icon(stream.Stream);

            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Icon = iconNormal;
            trayIcon.Text = Title;

            trayIcon.MouseClick += TrayIcon_MouseClick;
            trayIcon.Visible = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Blinking only happens while recording and not paused; in every other case the timer
        /// stops and the icon is reset, so it never stays on the recording image.
        /// </summary>
        private void UpdateTrayIcon()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (pFBRecorder.IsRecording() && (!pFBRecorder.IsRecordingPaused()))
            {
                timerUpdateTrayIcon.Start();
            }
            else
            {
                timerUpdateTrayIcon.Stop();
                trayIcon.Icon = iconNormal;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Swaps the two icons on each tick, so each image shows for one second.
        /// </summary>
        private void TimerUpdateTrayIcon_Tick(object sender, EventArgs e)
        {
            if (trayIcon.Icon == iconNormal)
            {
                trayIcon.Icon = iconRecording;
            }
            else
            {
                trayIcon.Icon = iconNormal;
            }
        }
        #endregion

        #region Session State

        /// <summary>
        /// Device-state events are ignored; any other kind queues a full audio reload onto the UI
        /// thread through BeginInvoke, unless the window is closing.
        /// </summary>
        private void BBAudio_Notify(object sender, BBAudioNotifyEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter event: {0}, windowClosing: {1}", e, windowClosing);

            if (e.Kind != BBAudioNotifyKind.bbanDeviceState)
            {
                if (!windowClosing)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetupAudio();
                        LoadAudioMicSettings();
                        LoadAudioPCSettings();
                    }));
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Besides setting up video, audio and capture, this applies license limits: a
        /// recording-time limit turns auto trimming off, and the limit-related controls are shown
        /// or hidden to match.
        /// </summary>
        private void SetupUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SetupScreenVideo();

            SetupAudio();

            SetupVideoCapture();

            if (app.IsLicenseLimitedFor(FBLimitation.RecordingTime))
            {
                app.recorderSettings.AutoTrimmingEnabled = false;
            }

            miUpgrade.Visibility = app.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;

            miEnterLicenseKey.Visibility = app.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;

            gridLimitedPCAudio.Visibility = app.IsLicenseLimitedFor(FBLimitation.PCAudio) ? Visibility.Visible : Visibility.Collapsed;

            gridLimitedVideoQuality.Visibility = app.IsLicenseLimitedFor(FBLimitation.HDVideo) ? Visibility.Visible : Visibility.Collapsed;
            
            lblTimeLimitNote.Visibility = app.IsLicenseLimitedFor(FBLimitation.RecordingTime) ? Visibility.Visible : Visibility.Collapsed;

            btnStartRecording.Padding = RecordButtonPadding;

            tbAudioPCEnabled.Visibility = app.IsLicenseLimitedFor(FBLimitation.PCAudio) ? Visibility.Collapsed : Visibility.Visible;

            pnlAudioPCEnabled.Visibility = app.IsLicenseLimitedFor(FBLimitation.PCAudio) ? Visibility.Collapsed : Visibility.Visible;

            // The cast to int drops any fractional minutes from the limit.
            lblTimeLimitNote.Text = string.Format(Properties.Resources.p_min_limit_p, (int)SidePanel.MaxTimeForLimited.TotalMinutes);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region From FBRecorderView.FBRecorder_Screen.cs

        private void SetupScreenVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The Direct3D 11 check result is kept in bD3D11Supported for use elsewhere.
            bD3D11Supported = TFBRecorderCore.AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore.GM_Direct3D11);

            SetupDisplayAdapters();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateDisplayAdaptersList()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Sorting by sName sets the order, and so the 1-based numbers, that the fullscreen
            // menu later shows.
            displayAdaptersList = TFBRecorderCore.EnumerateDisplayAdapterOutputs().OrderBy(x => x.sName).ToArray();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region From FBRecorderView.FBRecorder_Video.cs
        /// <summary>
        /// Keeps every Media Foundation device, and a DirectShow device only when no Media
        /// Foundation device has the same FriendlyName. For example, a camera listed under both
        /// providers stays once, as Media Foundation, while a camera listed only under DirectShow
        /// is kept.
        /// </summary>
        private TFBVideoCaptureDeviceDescriptionCore[] FilterVideoCaptureDevices()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var devices = TFBVideoCaptureDeviceDescriptionCore.EnumerateVideoCaptureDevices();

            TFBVideoCaptureDeviceDescriptionCore[] result = devices.Where(x => ((x.Provider == TVideoCaptureProviderCore.FB_MediaFoundation) || ((x.Provider == TVideoCaptureProviderCore.FB_DirectShow) && (!devices.Any(y => (y.Provider == TVideoCaptureProviderCore.FB_MediaFoundation) && (y.FriendlyName == x.FriendlyName)))))).ToArray();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

            return result;
        }

        /// <summary>
        /// If a settings dialog is open, it refreshes its own list and the saved device is not
        /// reloaded here. Otherwise capture settings are reloaded, and when updateWebcam is set and
        /// the chosen device changed, the preview restarts.
        /// </summary>
        private void UpdateVideoCaptureDevicesList(bool updateWebcam = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            videoCaptureDevices = FilterVideoCaptureDevices();
            SetupVideoCapture();

            if (currentSettingsDialog != null)
            {
                currentSettingsDialog.UpdateVideoCaptureDevicesList();
            }
            else
            {
                string prevVideoCaptureDevice = app.recorderSettings.VideoCaptureDevice;

                LoadVideoCaptureSettings();

                if (updateWebcam)
                {
                    // The preview is left alone when the chosen device name did not change.
                    if (prevVideoCaptureDevice != app.recorderSettings.VideoCaptureDevice)
                    {
                        // Stop preview if preview is enabled and preview source is the webcam
                        if (!IsVideoCaptureAsSeparateTrack)
                        {
                            regionFrame.StopWebcamPreview(false);

                            if (app.recorderSettings.VideoCaptureEnabled)
                            {
                                // Restarted only when capture is enabled, so a disabled webcam
                                // stays stopped after the device switch.
                                StartWebcamPreview();
                            }
                        }
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WndProcUtil_VideoCaptureDeviceNotification(object sender, VideoCaptureDeviceNotificationEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Runs with updateWebcam at its default of true, so a device change can restart the
            // preview.
            UpdateVideoCaptureDevicesList();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Clears the menu on every call, so it can be rebuilt after a display change; with one
        /// display the menu stays empty. Each item's Tag holds its adapter descriptor, while the
        /// combined all-displays item has no Tag.
        /// </summary>
        private void SetupDisplayAdapters()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            miFullscreen.Items.Clear();

            // If there is more than 1 display, add
            if (displayAdaptersList.Length > 1)
            {
                MenuItem allDisplaysItem = new MenuItem();
                // Header starts as an empty string and grows with each display; three displays
                // give "1 + 2 + 3".
                allDisplaysItem.Header = "";
                allDisplaysItem.Click += RecordingAreaMenu_Item_Click;
                allDisplaysItem.MouseEnter += RecordingAreaMenu_Item_MouseEnter;
                allDisplaysItem.MouseLeave += RecordingAreaMenu_Item_MouseLeave;

                for (int i = 0; i < displayAdaptersList.Length; i++)
                {
                    // Add item
                    MenuItem displayItem = new MenuItem();
                    // The count includes the item itself, so above 1 means another adapter shares
                    // the name, ignoring case; those items show only a number to avoid identical
                    // labels.
                    if (displayAdaptersList.Where(x => x.sFriendlyName.ToLower() == displayAdaptersList[i].sFriendlyName.ToLower()).Count() > 1)
                    {
                        displayItem.Header = string.Format(Properties.Resources.Display_n, i + 1);
                    }
                    else
                    {
                        displayItem.Header = string.Format(Properties.Resources.Display_n_name, i + 1, displayAdaptersList[i].sFriendlyName);
                    }
                    displayItem.Tag = displayAdaptersList[i];

                    displayItem.Click += RecordingAreaMenu_Item_Click;
                    displayItem.MouseEnter += RecordingAreaMenu_Item_MouseEnter;
                    displayItem.MouseLeave += RecordingAreaMenu_Item_MouseLeave;

                    miFullscreen.Items.Add(displayItem);

                    // Add to all screens item
                    if (i > 0)
                    {
                        allDisplaysItem.Header += " + ";
                    }
                    allDisplaysItem.Header += (i + 1).ToString();
                }

                // Add item for all screens
                miFullscreen.Items.Add(allDisplaysItem);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
