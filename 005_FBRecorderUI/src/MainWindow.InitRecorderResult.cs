using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderCore;
using FBRecorderUI.Properties;
using FBStyleNew;
using FBThirdPartyToolkit.MahApps;

namespace FBRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        #region Private properties

        /// <summary>
        /// These are the outcomes of InitRecording. Only Success lets recording proceed, and each
        /// of the other results below, apart from the unused ones, maps to its own error dialog.
        /// </summary>
        private enum InitRecorderResult

        {

            Undefined = -1,

            Success = 0,

            AlreadyRecording = 1,

            NoVideoEncoder = 2,

            FileNotFound = 3,

            PathNotFound = 4,

            AccessDenied = 5,

            Win32Error = 6,

            FailedInit = 7

        }

        #endregion



        /// <summary>
        /// Opens the settings on the Help tab with the send-report page, for the report link of the
        /// start error dialogs.
        /// </summary>
        private void OpenBugReport()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ShowSettingsUI(4, SettingsDialogTabOption.SendReport);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        }

    }
