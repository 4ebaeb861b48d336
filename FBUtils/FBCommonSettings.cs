using System;
using System.IO;
using System.Reflection;
using System.Windows;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils
{
    /// <summary>
    /// The settings the recorder and the checker share, kept as JSON in the data folder.
    /// </summary>
    public class FBCommonSettings
    {
        const string FileName = "CommonSettings.json";

        public string LocalizationCulture = "";
        public bool AutoStart = false;
        public bool AutoUpdateAllowed = true;
        public bool UsageDataAllowed = true;
        public bool MessageOnFullLicense = true;
        public BBLogLevel LogLevel = BBLogLevel.Info;
        public int XCloseOption = 0;
        public Rect VideosWindowRect;
        public WindowState VideosWindowState = WindowState.Normal;

        /// <summary>
        /// False when a stored file exists but could not be read, so Save(true) leaves it alone.
        /// </summary>
        bool loaded = true;

        /// <summary>
        /// Reads the stored settings; defaults when there is no file or it cannot be read.
        /// </summary>
        public static FBCommonSettings Load()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var path = FBSettings.GetPath(FileName);
            FBCommonSettings settings = null;
            bool loaded = true;
            try
            {
                if (File.Exists(path))
                    settings = JsonConvert.DeserializeObject<FBCommonSettings>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Cannot read {0}: {1}", path, ex.Message);
                loaded = false;
            }
            if (settings == null)
                settings = new FBCommonSettings();
            settings.loaded = loaded;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return settings;
        }

        /// <summary>
        /// Writes the settings. With checkLoad, a stored file that Load could not read is kept.
        /// </summary>
        public void Save(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, checkLoad: {0}", checkLoad);

            if (checkLoad && !loaded)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, settings were not loaded");
                return;
            }

            var path = FBSettings.GetPath(FileName);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Cannot write {0}: {1}", path, ex.Message);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
