/*
 * Shows the time recorded so far in a small window. A Stopwatch measures the time, and a
 * DispatcherTimer ticking every half second redraws it and checks the time limit. The main window
 * drives it by setting IsRecording and IsRecordingPaused, which together start or stop the
 * stopwatch, and by calling RestartTimer, PauseTimer and StartTimer directly. DoClose sets the
 * flag that lets the window really close; any other close is turned into minimizing.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using BBLogLibraryCore;

namespace FBRecorderUI
{
    /// <summary>
    /// The small window shown while recording: the recorded time, which stops at pauses. With a
    /// licence limited in recording time, the recording is stopped when MaxTimeForLimited is
    /// reached.
    /// </summary>
    public partial class SidePanel : Window
    {
        /// <summary>
        /// Public and static, so the value is shared by every panel. The label in the constructor
        /// and the check in Timer_Tick both read it, so a change applies to both.
        /// </summary>
        public static TimeSpan MaxTimeForLimited = TimeSpan.FromMinutes(5);

        private App app = (App)Application.Current;

        /// <summary>
        /// Keeps its elapsed value across Stop and Start, so paused spans are left out; only
        /// RestartTimer sets it back to zero.
        /// </summary>
        private Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Redraws the time whether or not the stopwatch runs. It is started in the constructor and
        /// stopped only in DoClose.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();

        private bool isRecording;

        private bool isRecordingPaused;

        /// <summary>
        /// Set by DoClose just before Close, so that Window_Closing lets that one close go through.
        /// </summary>
        private bool closing;

        public SidePanel()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            if (app.IsLicenseLimitedFor(FBLimitation.RecordingTime))
            {
                // The int cast truncates the minutes; with the 5-minute default the label shows 5.
                lblTimeLimit.Text = string.Format(Properties.Resources.p_min_limit_p, (int)MaxTimeForLimited.TotalMinutes);
                lblTimeLimit.Visibility = Visibility.Visible;
            }

            timer.Interval = TimeSpan.FromMilliseconds(500);
            timer.Tick += Timer_Tick;
            timer.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public bool IsRecording
        {
            set
            {
                isRecording = value;
                // Both setters go through UpdateTimer, so the stopwatch follows the pair of flags,
                // whichever one changes.
                UpdateTimer();
            }
        }

        public bool IsRecordingPaused
        {
            set
            {
                isRecordingPaused = value;
                UpdateTimer();
            }
        }

        public void RestartTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Restart zeroes the stopwatch and starts it even if recording is paused. ShowTime
            // draws the zero at once instead of waiting up to half a second for the next tick.
            stopwatch.Restart();
            ShowTime();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void PauseTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stopwatch.Stop();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartTimer()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stopwatch.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void SetVisible(bool visible)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, visible: {0}", visible);

            Visibility = visible ? Visibility.Visible : Visibility.Hidden;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Stopping the tick timer first keeps Timer_Tick from running against a closed window.
            timer.Stop();
            closing = true;
            Close();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The time runs only while recording and not paused; the main window reports both.
        /// </summary>
        private void UpdateTimer()
        {
            if (isRecording && !isRecordingPaused)
                stopwatch.Start();
            else
                stopwatch.Stop();
        }

        private void ShowTime()
        {
            lblTime.Text = stopwatch.Elapsed.ToString(@"hh\:mm\:ss");
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            ShowTime();

            if (isRecording && app.IsLicenseLimitedFor(FBLimitation.RecordingTime) && stopwatch.Elapsed >= MaxTimeForLimited)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Recording time limit reached");
                // Clearing the flag before stopping means later ticks, which keep running, do not
                // call StopRecordingUI again while the elapsed time stays over the limit. With a
                // limited licence and the 5-minute default, the first tick at or past 5:00 stops
                // the recording once.
                isRecording = false;
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                    mainWindow.StopRecordingUI(false, true);
            }
        }

        /// <summary>
        /// The panel is closed only by DoClose; closing it by hand minimizes it instead, since the
        /// recording goes on.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closing)
            {
                e.Cancel = true;
                // Minimizing keeps the window and its timer alive.
                WindowState = WindowState.Minimized;
            }
        }
    }
}
