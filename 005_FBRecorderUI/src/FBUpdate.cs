using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using BBLogLibraryCore;
using Newtonsoft.Json.Linq;
using PrideVex;

namespace FBRecorderUI
{
    /// <summary>
    /// The update check of the recorder (App.CheckForUpdate). The update server answers
    /// GET {updateUrl}/manifest.json with {"Version", "Url"} of the newest setup; a version above
    /// the running one is offered, and its setup is downloaded into the updates folder, where it
    /// waits until the program is closed to install it.
    /// </summary>
    public class FBCheckForUpdate
    {
        private readonly string updateUrl;
        private readonly Version currentVersion;
        private string desiredVersion = "";
        private string desiredUrl = "";

        /// <summary>
        /// Raised while downloading, with the bytes received and the total (0 when unknown).
        /// </summary>
        public event Action<long, long> Progress;

        /// <summary>
        /// Raised when a download ends, true when the setup is in the updates folder.
        /// </summary>
        public event Action<bool> Complete;

        public string UpdatesPath { get; private set; }
        public bool IsDownloading { get; private set; }

        /// <summary>
        /// True when the setup of the desired version is downloaded and can be installed.
        /// </summary>
        public bool IsAvailableUpdate { get; private set; }

        public FBCheckForUpdate(string updateUrl, string updatesPath, string currentVersion)
        {
            this.updateUrl = updateUrl;
            this.UpdatesPath = updatesPath;
            this.currentVersion = NormalizeVersion(Version.Parse(currentVersion));
        }

        /// <summary>
        /// The downloaded setup of the desired version: the file name of its url in the updates
        /// folder, or null when no version is desired.
        /// </summary>
        public string UpdateFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(this.desiredUrl))
                {
                    return null;
                }
                return Path.Combine(this.UpdatesPath, Path.GetFileName(new Uri(this.desiredUrl).LocalPath));
            }
        }

        /// <summary>
        /// Missing parts count as 0, so "1.2" and "1.2.0.0" are the same version.
        /// </summary>
        private static Version NormalizeVersion(Version version)
        {
            return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        }

        /// <summary>
        /// Asks the update server for its newest version. True, with its version and setup url,
        /// when that version is above the running one; false, with empty strings, when it is not,
        /// when the server has none or cannot be reached.
        /// </summary>
        public bool IsNewVersionAvailable(out string version, out string url)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            version = "";
            url = "";
            try
            {
                string manifest;
                using (var client = new WebClient())
                {
                    manifest = client.DownloadString(this.updateUrl + "/manifest.json");
                }
                JObject json = JObject.Parse(manifest);
                string manifestVersion = (string)json["Version"];
                if (NormalizeVersion(Version.Parse(manifestVersion)) > this.currentVersion)
                {
                    version = manifestVersion;
                    url = (string)json["Url"];
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, version: {0}", version);
            return version != "";
        }

        /// <summary>
        /// Chooses the version to download; when its setup is already in the updates folder it is
        /// available at once.
        /// </summary>
        public void SetDesiredVersion(string version, string url)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, version: {0}, url: {1}", version, url);
            this.desiredVersion = version;
            this.desiredUrl = url;
            this.IsAvailableUpdate = this.UpdateFilePath != null && File.Exists(this.UpdateFilePath);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, available: {0}", this.IsAvailableUpdate);
        }

        /// <summary>
        /// Downloads the setup of the desired version on a worker thread. The file is written under
        /// a temporary name and renamed when complete, so a broken download is never installed.
        /// </summary>
        public void StartDownloadUpdate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, version: {0}", this.desiredVersion);
            this.IsDownloading = true;
            string url = this.desiredUrl;
            string filePath = this.UpdateFilePath;
            Task.Run(() =>
            {
                bool success = false;
                string partPath = filePath + ".part";
                try
                {
                    Directory.CreateDirectory(this.UpdatesPath);
                    var request = WebRequest.Create(url);
                    using (var response = request.GetResponse())
                    using (var input = response.GetResponseStream())
                    using (var output = File.Create(partPath))
                    {
                        long total = Math.Max(response.ContentLength, 0);
                        long current = 0;
                        byte[] buffer = new byte[65536];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            current += read;
                            this.Progress?.Invoke(current, total);
                        }
                    }
                    File.Delete(filePath);
                    File.Move(partPath, filePath);
                    success = true;
                }
                catch (Exception e)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                    BBUtils.TryDeleteFile(partPath);
                }
                this.IsAvailableUpdate = success;
                this.IsDownloading = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Download complete, success: {0}", success);
                this.Complete?.Invoke(success);
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
