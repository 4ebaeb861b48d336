// Stand-in for the maker's log server FBLogServer.exe, which sends the programs' logs to the
// maker. It speaks the protocol of BBLog: it holds the mutex "FlashBack FBLogServer Running",
// takes each request file "*.json" (a BBSendLogParams) from the Notify folder of the log folder
// given as its argument, and, instead of sending it, writes it as a report into the folder Outbox
// beside the log folder: the request text plus copies of the log files its BBLogCollect selects
// and of its attached files. It exits when no client process ("<pid>.client") runs any more.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBLogServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: FBLogServer <log folder>");
                return 2;
            }

            string logFolder = Path.GetFullPath(args[0]);
            string notifyFolder = Path.Combine(logFolder, BBLog.NotifyFolder);
            string outbox = Path.Combine(Path.GetDirectoryName(logFolder), "Outbox");

            bool created;
            using (var running = new Mutex(true, BBLog.LogServerRunningMutexName, out created))
            {
                if (!created)
                    return 1;

                BBLog.SetThreadName("FBLogServer");
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, log folder {0}", logFolder);
                Directory.CreateDirectory(notifyFolder);

                while (true)
                {
                    foreach (var request in Directory.GetFiles(notifyFolder, "*.json").OrderBy(x => x))
                        WriteReport(request, logFolder, outbox);

                    if (!AnyClientAlive(notifyFolder))
                        break;

                    Thread.Sleep(500);
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no client left");
                running.ReleaseMutex();
            }
            return 0;
        }

        /// <summary>
        /// Removes the registration of each client process that ended; true while one still runs.
        /// </summary>
        static bool AnyClientAlive(string notifyFolder)
        {
            bool alive = false;
            foreach (var client in Directory.GetFiles(notifyFolder, "*.client"))
            {
                int pid;
                if (int.TryParse(Path.GetFileNameWithoutExtension(client), out pid) && IsRunning(pid))
                    alive = true;
                else
                    TryDelete(client);
            }
            return alive;
        }

        static bool IsRunning(int pid)
        {
            try
            {
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// The report of one request: a folder named after its time and kind, with the request as
        /// request.json and text.txt, the selected logs under logs/ and the attachments under
        /// attached/. The request file is deleted afterwards.
        /// </summary>
        static void WriteReport(string requestPath, string logFolder, string outbox)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", Path.GetFileName(requestPath));

            try
            {
                string json = File.ReadAllText(requestPath);
                var request = JsonConvert.DeserializeObject<BBSendLogParams>(json) ?? new BBSendLogParams();

                string report = Path.Combine(outbox, Path.GetFileNameWithoutExtension(requestPath));
                Directory.CreateDirectory(report);
                File.WriteAllText(Path.Combine(report, "request.json"), json);
                File.WriteAllText(Path.Combine(report, "text.txt"), string.Format("From: {0}\r\nSubject: {1}\r\nCollect: {2}\r\n\r\n{3}\r\n\r\n{4}\r\n",
                    request.Email, request.Subject, request.LogCollect, request.Text, request.TextBottom));

                CopyFiles(BBLog.GetLogFilesForCollect(logFolder, request.LogCollect), Path.Combine(report, "logs"));
                if (request.AttachedFiles != null)
                    CopyFiles(request.AttachedFiles.Where(File.Exists), Path.Combine(report, "attached"));

                File.Delete(requestPath);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, report {0}", report);
            }
            catch (IOException ex)
            {
                // A file still being written or locked: the request stays and is taken next time.
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, {0}", ex.Message);
            }
        }

        static void CopyFiles(System.Collections.Generic.IEnumerable<string> files, string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var file in files)
            {
                // The programs keep their own log open, so it is read with sharing.
                using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var dst = File.Create(Path.Combine(folder, Path.GetFileName(file))))
                    src.CopyTo(dst);
            }
        }

        static void TryDelete(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
    }
}
