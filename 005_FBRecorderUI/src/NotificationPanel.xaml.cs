using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BBLogLibraryCore;

namespace FBRecorderUI
{
    /// <summary>
    /// The note shown in the bottom-right corner of the work area after a recording is saved; it
    /// closes itself after a few seconds. brdUpgrade is shown when the licence's time limit ended
    /// the recording.
    /// </summary>
    public partial class NotificationPanel : Window
    {
        private DispatcherTimer timerClose = new DispatcherTimer();

        public NotificationPanel()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            timerClose.Interval = TimeSpan.FromSeconds(10);
            timerClose.Tick += (s, e) => DoClose();
            timerClose.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            timerClose.Stop();
            Close();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Left = SystemParameters.WorkArea.Right - ActualWidth;
            Top = SystemParameters.WorkArea.Bottom - ActualHeight;
        }

        private void TextBlockVideos_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            DoClose();
            if (mainWindow != null)
                mainWindow.ShowVideos();
        }

        private void brdUpgrade_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var mainWindow = Application.Current.MainWindow as MainWindow;
            DoClose();
            if (mainWindow != null)
                mainWindow.GoToUpgradeLink("fb6notify");
        }
    }
}
