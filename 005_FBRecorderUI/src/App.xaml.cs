using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using PrideVex;

namespace FBRecorderUI
{
    /// <summary>
    /// The recorder program: one instance per user session holding the running mutex, which the
    /// crash-report program watches; it loads the settings and the licence behind a splash and
    /// then shows the main window.
    /// </summary>
    public partial class App : Application
    {
        const UInt32 WM_FB_SHOW = 0x0400 + 101;
        const string AutostartArg = "-autostart";
        const string AutostartRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string LicenseFileName = "License.json";
        const string CheckerExeName = "FBRecorderChecker.exe";

        internal FBRecorderSettings recorderSettings;
        internal FBCommonSettings commonSettings;
        internal FBSecureSettings secureSettings;
        internal FBRecordsList recordsList;
        internal FBStats fbStats;
        internal CrashStat crashStat;

        Mutex runningMutex;
        bool runningMutexOwned;
        Process checkerProcess;

        /// <summary>
        /// Started by the autostart entry of Windows: the main window goes to the tray.
        /// </summary>
        internal bool IsAutostarted { get; private set; }

        public static string ExecutionFolderPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        [DllImport("user32.dll")]
        static extern bool PostThreadMessage(int threadId, UInt32 msg, IntPtr wParam, IntPtr lParam);

        #region Licence

        /// <summary>
        /// The stored licence and the details the server gave with it; kept in the data folder.
        /// </summary>
        class StoredLicense
        {
            public LicenceData Licence;
            public ExtraLicenceDetails ExtraDetails;
        }

        internal LicenceData LicenseDetails { get; private set; }
        internal RegSysLicenceStatus LicenseStatus { get; private set; } = RegSysLicenceStatus.Unknown;

        /// <summary>
        /// Limited unless the licence verified with the status Valid.
        /// </summary>
        internal bool IsLicenseLimited
        {
            get { return CDSLicense.IsLicenseLimited(LicenseStatus); }
        }

        internal bool IsLicenseLimitedFor(FBLimitation limitation)
        {
            return CDSLicense.IsLicenseLimited(LicenseStatus);
        }

        /// <summary>
        /// The key of the maintenance licence linked to this licence; empty without one.
        /// </summary>
        internal string MaintenanceId
        {
            get { return LicenseDetails?.LinkedLicences?.FirstOrDefault()?.Licence?.Key; }
        }

        /// <summary>
        /// Takes a licence that verified, stores it when save is set and updates the main window.
        /// </summary>
        internal void UpdateLicense(LicenceData licenseData, ExtraLicenceDetails extraDetails, bool save)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, save: {0}", save);

            RegSysLicenceStatus status;
            CDSLicense.VerifyLicense(licenseData, out status);
            LicenseDetails = licenseData;
            LicenseStatus = status;

            if (save)
            {
                try
                {
                    var path = FBSettings.GetPath(LicenseFileName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, JsonConvert.SerializeObject(new StoredLicense { Licence = licenseData, ExtraDetails = extraDetails }));
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            UpdateMainWindowLicenseState();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, status: {0}", LicenseStatus);
        }

        /// <summary>
        /// Verifies the stored licence again; with none stored a guest licence is asked for.
        /// Anything that does not verify leaves the program limited.
        /// </summary>
        void CheckStoredLicense()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StoredLicense stored = null;
            try
            {
                var path = FBSettings.GetPath(LicenseFileName);
                if (File.Exists(path))
                    stored = JsonConvert.DeserializeObject<StoredLicense>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            if (stored?.Licence != null)
            {
                RegSysLicenceStatus status;
                if (CDSLicense.VerifyLicense(stored.Licence, out status) == CDSLicense.VerifyLicenseResult.Valid)
                    UpdateLicense(stored.Licence, stored.ExtraDetails, false);
            }
            else
            {
                GuestLicenceResult guest;
                using (var cdsClient = new CDSRestClient())
                    guest = cdsClient.CreateGuestLicense();

                LicenceData licenseData;
                ExtraLicenceDetails extraDetails;
                if (guest != null && guest.Result == 0 && !string.IsNullOrEmpty(guest.LicenceKey)
                    && CDSLicense.CheckLicenseOnServer(guest.LicenceKey, false, out licenseData, out extraDetails) == CDSLicense.VerifyLicenseResult.Valid)
                    UpdateLicense(licenseData, extraDetails, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, status: {0}", LicenseStatus);
        }

        #endregion

        #region Start and exit

        void LoadLanguagePack()
        {
            // The culture is switched only when a folder named after it exists beside the
            // executable.
            if (!string.IsNullOrEmpty(commonSettings.LocalizationCulture) && Directory.Exists(Path.Combine(App.ExecutionFolderPath, commonSettings.LocalizationCulture)))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(commonSettings.LocalizationCulture);
        }

        void StartLogServer()
        {
            BBLog.StartLogger("FBLogServer.exe");
            Mutex logServerMutex;
            // Waits up to five seconds for the log server to take its mutex, then goes on.
            for (int i = 50; !Mutex.TryOpenExisting(BBLog.LogServerRunningMutexName, out logServerMutex) && i > 0; --i)
                Thread.Sleep(100);
            if (logServerMutex != null)
                logServerMutex.Dispose();
            BBLog.SetThreadName("main");
        }

        /// <summary>
        /// Runs the splash on a thread of its own, so it keeps drawing while this thread loads.
        /// </summary>
        Splash StartSplashThread()
        {
            Splash splash = null;
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                splash = new Splash();
                splash.SetVersion(BBUtils.GetApplicationVersion());
                splash.Show();
                shown.Set();
                System.Windows.Threading.Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "splash";
            thread.Start();
            shown.WaitOne();
            return splash;
        }

        /// <summary>
        /// Tells the running instance to show itself: a WM_FB_SHOW to its main thread.
        /// </summary>
        void ShowRunningInstance()
        {
            var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(current.ProcessName).Where(x => x.Id != current.Id))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Show running instance {0}", process.Id);
                PostThreadMessage(process.Threads[0].Id, WM_FB_SHOW, IntPtr.Zero, IntPtr.Zero);
            }
        }

        void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            if (msg.message == WM_FB_SHOW)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "WM_FB_SHOW");
                ShowMainWindow();
                handled = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            StartLogServer();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, version {0}", BBUtils.GetApplicationVersion());

            IsAutostarted = e.Args.Contains(AutostartArg);

            runningMutex = new Mutex(false, FBConst.RecorderRunningMutexName);
            try
            {
                runningMutexOwned = runningMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // The last recorder ended without releasing it; the mutex is this one's now.
                runningMutexOwned = true;
            }
            if (!runningMutexOwned)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, already running");
                ShowRunningInstance();
                Shutdown();
                return;
            }

            commonSettings = FBCommonSettings.Load();
            BBLog.SetLevel(commonSettings.LogLevel);
            LoadLanguagePack();

            Splash splash = StartSplashThread();

            splash.di_SetState(SplashState.CheckUpdates);
            if (commonSettings.AutoUpdateAllowed)
                StartCheckForUpdates();

            splash.di_SetState(SplashState.CheckLicense);
            CheckStoredLicense();

            splash.di_SetState(SplashState.Load);
            recorderSettings = FBRecorderSettings.Load();
            recordsList = FBRecordsList.Load();
            secureSettings = FBSecureSettings.Load(BBHardwareId.Value.ToString());
            crashStat = new CrashStat();
            fbStats = new FBStats(crashStat, () => commonSettings.UsageDataAllowed, () => LicenseDetails?.LicenceInfo?.Key);
            fbStats.AddUsageStat(UsageStatAction.RecorderRun);

            // The checker watches the running mutex that this program now holds.
            try
            {
                checkerProcess = Process.Start(Path.Combine(ExecutionFolderPath, CheckerExeName));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;

            CreateMainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            splash.di_SetState(SplashState.Done);
            splash.di_Close();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// On a normal exit the checker is ended before the running mutex is released, so it
        /// does not take the release for a crash.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StopCheckForUpdates();

            if (checkerProcess != null)
            {
                try
                {
                    if (!checkerProcess.HasExited)
                        checkerProcess.Kill();
                    checkerProcess.WaitForExit(5000);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            if (runningMutex != null)
            {
                if (runningMutexOwned)
                    runningMutex.ReleaseMutex();
                runningMutex.Dispose();
            }

            base.OnExit(e);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        /// <summary>
        /// Adds or removes the autostart entry of this user as commonSettings.AutoStart says.
        /// </summary>
        internal void CheckAutostart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, AutoStart: {0}", commonSettings.AutoStart);
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(AutostartRegistryKey))
                {
                    if (commonSettings.AutoStart)
                        key.SetValue(FBConst.AppNameLongNS, "\"" + Assembly.GetExecutingAssembly().Location + "\" " + AutostartArg);
                    else
                        key.DeleteValue(FBConst.AppNameLongNS, false);
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Merge

        internal class MergeParams
        {
            public FBRecordInfo[] sequence;
            public IntPtr hWnd;
        }

        /// <summary>
        /// Joins the records of a sequence, oldest first, into the file of the first one; the
        /// others leave the list and the disk. Runs on the progress dialog's task (helper) or, with
        /// helper null, on the caller's thread.
        /// </summary>
        internal bool MergeRecordings(BBProgressDialog helper, object tag)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var sequence = ((MergeParams)tag).sequence;
            var first = sequence[0];
            string mergedPath = BBUtils.GetTempFile(first.Path);

            bool ok = TFBMP4ToolsCore.MergeMP4Files(sequence.Select(x => x.Path).ToList(), mergedPath, 0, (current, total) => true);
            if (ok)
            {
                try
                {
                    File.Copy(mergedPath, first.Path, true);
                    for (int i = 0; File.Exists(FBRecordInfo.GetWaveFormFilePath(i, first.Path)); i++)
                        BBUtils.TryDeleteFile(FBRecordInfo.GetWaveFormFilePath(i, first.Path));

                    foreach (var rec in sequence.Skip(1))
                    {
                        BBUtils.TryDeleteFile(rec.Path);
                        recordsList.Remove(rec.Id);
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    ok = false;
                }
            }
            BBUtils.TryDeleteFile(mergedPath);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ok);
            return ok;
        }

        #endregion

        #region Main window

        // The main window's part of the start, the licence update and WM_FB_SHOW. Written in
        // App.MainWindow.cs.

        partial void CreateMainWindow();
        partial void UpdateMainWindowLicenseState();
        partial void ShowMainWindow();

        #endregion
    }
}
