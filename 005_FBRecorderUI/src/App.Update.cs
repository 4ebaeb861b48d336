using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using BBLogLibraryCore;
using FBUtils;
using PrideVex;

namespace FBRecorderUI
{
    /// <summary>
    /// The update check of the recorder and what happens when the settings dialog closes with a
    /// restart or an update.
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// How often the automatic check asks the update server again while the program runs.
        /// </summary>
        private static readonly TimeSpan CheckForUpdatesInterval = TimeSpan.FromHours(24);

        private Timer checkForUpdatesTimer;
        private FBCheckForUpdate checkForUpdate;

        /// <summary>
        /// The folder the update setups are downloaded to.
        /// </summary>
        public string UpdatesPath
        {
            get { return FBSettings.GetPath("Updates"); }
        }

        public FBCheckForUpdate CheckForUpdate
        {
            get
            {
                if (this.checkForUpdate == null)
                {
                    this.checkForUpdate = new FBCheckForUpdate(FBConst.UpdateUrl, this.UpdatesPath, BBUtils.GetApplicationVersion());
                }
                return this.checkForUpdate;
            }
        }

        public bool IsNewVersionAvailable(out string version, out string url)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool available = this.CheckForUpdate.IsNewVersionAvailable(out version, out url);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, available: {0}", available);
            return available;
        }

        /// <summary>
        /// Checks now and then once per interval; a newer version is downloaded at once, so the
        /// settings dialog can offer to restart and install it.
        /// </summary>
        public void StartCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.checkForUpdatesTimer == null)
            {
                this.checkForUpdatesTimer = new Timer(this.CheckForUpdatesTimer_Tick, null, TimeSpan.Zero, CheckForUpdatesInterval);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StopCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.checkForUpdatesTimer != null)
            {
                this.checkForUpdatesTimer.Dispose();
                this.checkForUpdatesTimer = null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CheckForUpdatesTimer_Tick(object state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string version, url;
            if (!this.CheckForUpdate.IsDownloading && this.IsNewVersionAvailable(out version, out url))
            {
                this.CheckForUpdate.SetDesiredVersion(version, url);
                if (!this.CheckForUpdate.IsAvailableUpdate)
                {
                    this.CheckForUpdate.StartDownloadUpdate();
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// RestartApp starts the program again and UpdateApp starts the downloaded setup, each once
        /// this program has exited and released its running mutex; both end the program and return
        /// true. Normal returns false and changes nothing.
        /// </summary>
        public bool ProcessOnSettingsClose(OnSettingCloseMode closeMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, closeMode: {0}", closeMode);
            string startPath = null;
            if (closeMode == OnSettingCloseMode.RestartApp)
            {
                startPath = Process.GetCurrentProcess().MainModule.FileName;
            }
            else if (closeMode == OnSettingCloseMode.UpdateApp)
            {
                startPath = this.CheckForUpdate.UpdateFilePath;
            }

            if (startPath == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, nothing to do");
                return false;
            }

            this.Exit += (sender, e) =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Start {0}", startPath);
                Process.Start(startPath);
            };
            this.Shutdown();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, shutting down");
            return true;
        }
    }
}
