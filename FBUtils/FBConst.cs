/*
 * Holds fixed names, client ids and the web addresses, all built from one base address that is
 * read from the environment once, during type initialization, so changing the variable later has
 * no effect on a running process.
 */
using System;

namespace FBUtils
{
    /// <summary>
    /// Names, URLs and ids the recorder and the checker share. The web addresses lead to the local
    /// stand-in server (stubs/FBCDSServer, port 8731), whose base address the environment variable
    /// FBRECORDER_SERVER_URL may set.
    /// </summary>
    public static class FBConst
    {
        public const string CompanyName = "FBRecorder";
        public const string AppNameLongNS = "FBRecorder";
        public const string AppNameLong = "FBRecorder";
        public const string AppNameFriendly = "FBRecorder";
        public const string ProductNameLong = "FBRecorder";
        public const string ProductNameShort = "FBRecorder";
        public const string AppVersion = "1.0";
        public const string AppLangFull = "English";
        public const string LogFolder = "Logs";
        public const string CrashFileName = "CrashStat.json";
        public const string RecorderRunningMutexName = "FBRecorder Running";
        public const string VideolanX264Folder = "x264";

        public const string FBDropboxClientId = "fbrecorder-dropbox";
        public const string FBDropboxClientSecret = "fbrecorder-dropbox-secret";
        public const string FBGoogleClientId = "fbrecorder-google";
        public const string FBGoogleClientSecret = "fbrecorder-google-secret";
        public const string FBMicrosoftClientId = "fbrecorder-microsoft";
        public const string FBMicrosoftClientSecret = "fbrecorder-microsoft-secret";

        /// <summary>
        /// TrimEnd removes every trailing slash, so the appended paths below get exactly one
        /// separator: a base ending in "/" plus "/update" gives ".../update", not "...//update".
        /// </summary>
        public static readonly string ServerUrl = (Environment.GetEnvironmentVariable("FBRECORDER_SERVER_URL") ?? "http://localhost:8731").TrimEnd('/');

        /// <summary>
        /// Both addresses are the bare base with no path; the update, help and prime addresses each
        /// add one segment.
        /// </summary>
        public static readonly string CDSUrl = ServerUrl;
        public static readonly string CDSStatUrl = ServerUrl;
        public static readonly string UpdateUrl = ServerUrl + "/update";
        public static readonly string HelpUrl = ServerUrl + "/help";
        public static readonly string PrimeUrl = ServerUrl + "/prime";

        /// <summary>
        /// The language code is appended unescaped and unchecked: "de" gives HelpUrl + "/l/de".
        /// </summary>
        public static string HelpUrlLang(string lang)
        {
            return HelpUrl + "/l/" + lang;
        }

        /// <summary>
        /// Builds the address the same way as HelpUrlLang, from PrimeUrl.
        /// </summary>
        public static string PrimeUrlLang(string lang)
        {
            return PrimeUrl + "/l/" + lang;
        }
    }
}
