using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace BBLogLibraryCore
{
    /// <summary>
    /// Order of the log-level list in the settings dialog.
    /// </summary>
    public enum BBLogLevel
    {
        None,
        Error,
        Warning,
        Info,
        Debug
    }

    public enum BBLogNotify
    {
        SendLogManual,
        SendLogInfo
    }

    /// <summary>
    /// Order of the report period list in the settings dialog; LogsOnly sends the logs of the last
    /// session of each program without a dialog.
    /// </summary>
    public enum BBLogCollect
    {
        Current = 0,
        OneDay,
        TwoDays,
        FiveDays,
        LogsOnly
    }

    /// <summary>
    /// What the log server sends; handed to it as JSON by BBLog.Notify.
    /// </summary>
    public class BBSendLogParams
    {
        public bool Silent;
        public bool NoDialog;
        public bool NoProgress;
        public bool ErrorsOnly;
        public string Email;
        public string Subject;
        public string Text;
        public string TextBottom;
        public BBLogCollect LogCollect;
        public string[] AttachedFiles;
    }

    /// <summary>
    /// Writes the log of this process session to a file of its own in the log folder, and talks to
    /// the log server (FBLogServer.exe) through the Notify folder beside the logs: a file
    /// "pid.client" per process that uses the server, and a file "*.json" per request.
    /// </summary>
    public static class BBLog
    {
        public const string LogServerRunningMutexName = "FlashBack FBLogServer Running";
        public const string NotifyFolder = "Notify";

        static readonly object locker = new object();
        static BBLogLevel level = BBLogLevel.Info;
        static StreamWriter writer;
        static int serverId;

        [ThreadStatic]
        static string threadName;

        /// <summary>
        /// The log folder of the program: the local application data folder, then the company and
        /// product of the program that runs.
        /// </summary>
        public static string LogFolderPath
        {
            get
            {
                var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                var company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
                var product = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

                return GetLogFolderPath(string.IsNullOrEmpty(company) ? "FBRecorder" : company, string.IsNullOrEmpty(product) ? asm.GetName().Name : product, "Logs");
            }
        }

        public static string GetLogFolderPath(string company, string appNameNS, string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), company, appNameNS, folder);
        }

        /// <summary>
        /// The log files that a report of each BBLogCollect period takes: the last session of each
        /// program that writes into the log folder, or the sessions of the last one, two or five days.
        /// </summary>
        public static string[] GetLogFilesForCollect(string path, BBLogCollect collect)
        {
            if (!Directory.Exists(path))
                return new string[0];

            var files = new DirectoryInfo(path).GetFiles("*.log").OrderByDescending(x => x.LastWriteTimeUtc).ToArray();
            int days = collect == BBLogCollect.OneDay ? 1 : collect == BBLogCollect.TwoDays ? 2 : collect == BBLogCollect.FiveDays ? 5 : 0;

            // A log is named yyyyMMdd_HHmmss_program_pid.log; each program gives its last session.
            if (days == 0)
                return files.GroupBy(x => Regex.Replace(x.Name, @"^\d{8}_\d{6}_|_\d+\.log$", "")).Select(x => x.First().FullName).ToArray();

            return files.Where(x => x.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-days)).Select(x => x.FullName).ToArray();
        }

        /// <summary>
        /// Indexed by (int)BBLogCollect: how many sessions each period of a report takes.
        /// </summary>
        public static int[] GetLogSessionsCountPerCollect(string path)
        {
            return new[] { BBLogCollect.Current, BBLogCollect.OneDay, BBLogCollect.TwoDays, BBLogCollect.FiveDays }
                .Select(x => GetLogFilesForCollect(path, x).Length).ToArray();
        }

        public static void SetLevel(BBLogLevel logLevel)
        {
            level = logLevel;
        }

        public static void SetThreadName(string name)
        {
            threadName = name;
        }

        public static void SetUnhandledExceptionHandling()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Write(BBLogLevel.Error, null, "Unhandled exception: {0}", e.ExceptionObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MethodBase CurrentMethod()
        {
            return new StackFrame(1).GetMethod();
        }

        public static void Info(MethodBase method)
        {
            Write(BBLogLevel.Info, method, "");
        }

        public static void Info(MethodBase method, string format, params object[] args)
        {
            Write(BBLogLevel.Info, method, format, args);
        }

        public static void Info(string format, params object[] args)
        {
            Write(BBLogLevel.Info, null, format, args);
        }

        public static void InfoD(MethodBase method, string format, params object[] args)
        {
            Write(BBLogLevel.Debug, method, format, args);
        }

        public static void Warning(MethodBase method, string format, params object[] args)
        {
            Write(BBLogLevel.Warning, method, format, args);
        }

        public static void Error(MethodBase method, string format, params object[] args)
        {
            Write(BBLogLevel.Error, method, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            Write(BBLogLevel.Error, null, format, args);
        }

        public static void Exception(MethodBase method, Exception ex)
        {
            Write(BBLogLevel.Error, method, "{0}", ex);
        }

        public static void Exception(Exception ex)
        {
            Write(BBLogLevel.Error, null, "{0}", ex);
        }

        /// <summary>
        /// Starts the log server from the program's folder unless it runs already, and registers
        /// this process as its client, so the server stays while any client runs.
        /// </summary>
        public static void StartLogger(string serverExe)
        {
            var notifyPath = Path.Combine(LogFolderPath, NotifyFolder);
            Directory.CreateDirectory(notifyPath);
            File.WriteAllText(Path.Combine(notifyPath, Process.GetCurrentProcess().Id + ".client"), Process.GetCurrentProcess().ProcessName);

            Mutex running;
            if (Mutex.TryOpenExisting(LogServerRunningMutexName, out running))
            {
                running.Dispose();
                Info(MethodBase.GetCurrentMethod(), "Log server runs already");
                return;
            }

            var exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, serverExe);
            try
            {
                var process = Process.Start(new ProcessStartInfo(exePath, "\"" + LogFolderPath + "\"") { UseShellExecute = false });
                serverId = process.Id;
                Info(MethodBase.GetCurrentMethod(), "Log server {0} started, pid {1}", exePath, serverId);
            }
            catch (Exception ex)
            {
                Error(MethodBase.GetCurrentMethod(), "Log server {0} not started: {1}", exePath, ex.Message);
            }
        }

        /// <summary>
        /// The process id of the log server this process started, 0 when it started none.
        /// </summary>
        public static int GetServer()
        {
            return serverId;
        }

        /// <summary>
        /// Hands a request to the log server: a file in the Notify folder that it takes and deletes.
        /// </summary>
        public static void Notify(BBLogNotify notify, string json)
        {
            var notifyPath = Path.Combine(LogFolderPath, NotifyFolder);
            Directory.CreateDirectory(notifyPath);
            var name = Path.Combine(notifyPath, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "_" + notify + "_" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(name + ".tmp", json);
            File.Move(name + ".tmp", name + ".json");
            Info(MethodBase.GetCurrentMethod(), "Notify {0}: {1}", notify, Path.GetFileName(name));
        }

        static void Write(BBLogLevel lineLevel, MethodBase method, string format, params object[] args)
        {
            if (lineLevel > level || level == BBLogLevel.None)
                return;

            string text = args != null && args.Length > 0 ? string.Format(format, args) : format;
            string where = method == null ? "" : (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name + ": ";
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}{2}] {3} {4}{5}", DateTime.Now, Thread.CurrentThread.ManagedThreadId,
                threadName == null ? "" : "/" + threadName, lineLevel, where, text);

            lock (locker)
            {
                try
                {
                    if (writer == null)
                    {
                        var folder = LogFolderPath;
                        Directory.CreateDirectory(folder);
                        var process = Process.GetCurrentProcess();
                        writer = new StreamWriter(Path.Combine(folder, string.Format("{0:yyyyMMdd_HHmmss}_{1}_{2}.log", DateTime.Now, process.ProcessName, process.Id)), true) { AutoFlush = true };
                    }

                    writer.WriteLine(line);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
