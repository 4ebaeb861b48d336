/*
 * Fills the App's partial main-window hooks: creating and showing the window, refreshing its
 * licence state, and bringing it forward the way the tray's show item does.
 */
using System.Reflection;
using BBLogLibraryCore;

namespace FBRecorderUI
{
    /// <summary>
    /// The App's calls into the main window.
    /// </summary>
    public partial class App
    {
        partial void CreateMainWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainWindow = new FBRecorderUI.MainWindow();
            MainWindow.Show();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The conditional call does nothing while no main window exists, for example when a
        /// licence is updated during startup before CreateMainWindow runs.
        /// </summary>
        partial void UpdateMainWindowLicenseState()
        {
            (MainWindow as FBRecorderUI.MainWindow)?.UpdateLicenseState();
        }

        partial void ShowMainWindow()
        {
            (MainWindow as FBRecorderUI.MainWindow)?.trayShowFlashBack_Click(null, null);
        }
    }
}
