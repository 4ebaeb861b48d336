/*
 * Watches another process through a named mutex and, when that process stops holding it, collects
 * a user problem report and sends logs. With "-t" as the first argument it only shows the report
 * window, echoes the entered email and text in a dialog, and exits. Otherwise, if the mutex is
 * free at startup, it exits at once. If the mutex is held elsewhere, a one-second timer keeps
 * trying to take it and treats success as a crash. While waiting, a custom window message brings
 * the topmost dialog to the front.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using FBRecorderChecker.Properties;
using FBUtils;
using Newtonsoft.Json;
using PrideVex;
using BBLogLibraryCore;
using System.Threading;
using System.Windows.Interop;
using System.Globalization;
using System.IO;
using BBCustomControlsNew;

namespace FBRecorderChecker
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        DispatcherTimer timer = null;
        Mutex runningMutex = null;
        /// <summary>
        /// Based on WM_USER (0x0400), so 0x0400 + 101 gives 0x0465, a value private to the
        /// application.
        /// </summary>
        const UInt32 WM_FB_SHOW = 0x0400 + 101;
        const UInt32 WM_FB_ENDSESSION = 0x0400 + 102;
        bool testMode = false;
        internal FBCommonSettings commonSettings = null;

        public static string ExecutionFolderPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        void LoadLanguagePack()
        {
            // The UI culture changes only if a folder with the culture's name (for example "de")
            // exists next to the executable. Otherwise the default culture stays.
            if (!string.IsNullOrEmpty(commonSettings.LocalizationCulture) && Directory.Exists(Path.Combine(App.ExecutionFolderPath, commonSettings.LocalizationCulture)))
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(commonSettings.LocalizationCulture);
        }

        protected override void OnStartup(StartupEventArgs sea)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            base.OnStartup(sea);

            testMode = (sea.Args.Length > 0 && sea.Args[0] == "-t");
            commonSettings = FBCommonSettings.Load();
            // Closing windows does not end the process, so every path below must call Shutdown
            // itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (testMode)
            {
                LoadLanguagePack();

                string email, text;

                if (FBRecorderChecker.MainWindow.Show(out email, out text))
                {
                    BBDialog.Show("From: " + email + "\r\n\r\nText: " + text, "Test");
                }

                Shutdown();
            }
            else
            {
                runningMutex = new Mutex(false, FBConst.RecorderRunningMutexName);

                // A zero timeout returns at once. False means another holder owns the mutex, so
                // this process stays alive to watch it. True means nothing is running to watch.
                if (!runningMutex.WaitOne(0, false))
                {
                    BBLog.StartLogger("FBLogServer.exe");

                    timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1.0);
                    timer.Tick += Timer_Tick;
                    timer.Start();

                    // Runs for each thread message so the show request can be answered while no
                    // window of ours is active.
                    ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;
                }
                else
                    Shutdown();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The timer is null in test mode and when the mutex was free at startup.
            if (timer != null)
                timer.Stop();

            if (runningMutex != null)
                runningMutex.Dispose();

            base.OnExit(e);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            if (msg.message == WM_FB_SHOW)
                BBDialogBase.HighlightTopmostDialog();
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            bool mutexAcquired = false;

            try
            {
                // The timer keeps calling this each second until the mutex is acquired.
                mutexAcquired = runningMutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // Windows reports a mutex whose owner ended without releasing it as abandoned, but
                // ownership still passes to this thread, so it counts as acquired.
                mutexAcquired = true;
            }

            if (mutexAcquired)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, crash detected");

                // Stopped first so later ticks cannot start a second report.
                timer.Stop();
                commonSettings = FBCommonSettings.Load();
                LoadLanguagePack();

                string email, text;

                if (FBRecorderChecker.MainWindow.Show(out email, out text))
                {
                    var crashStat = new CrashStat();
                    List<FBCrashItem> crashItems = crashStat.GetStat();

                    if (crashItems != null)
                    {
                        // The blank-line separator is added only after user text. For example,
                        // "hi" plus two items gives "hi", an empty line, then one "State: …, Id:
                        // …" line per item.
                        if (!string.IsNullOrEmpty(text))
                            text += "\r\n\r\n";

                        text += string.Join("\r\n", crashItems.Select(x => string.Format("State: {0}, Id: {1}", x.State, x.Id)));
                    }

                    var sendLogParams = new BBSendLogParams { Silent = true, Email = email, Subject = FBUtils.FBConst.AppNameLong + " report - " + email, Text = text, LogCollect = BBLogCollect.LogsOnly, TextBottom = "Sent from:\r\nFlashback Express: v" + BBUtils.GetApplicationVersion() };
                    string message = JsonConvert.SerializeObject(sendLogParams);
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Send logs");
                    // The serialized parameters go to the log server as a manual send-log
                    // notification.
                    BBLog.Notify(BBLogNotify.SendLogManual, message);
                    BBDialog.Show(FBRecorderChecker.Properties.Resources.Your_logs_have_been_sent, FBRecorderChecker.Properties.Resources.Report_a_problem, icon: BBMessageBoxIcon.Information);
                }

                Shutdown();

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }
    }
}
