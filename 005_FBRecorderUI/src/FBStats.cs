/*
 * Keeps two lists of unsent stats, usage counts grouped by program version and movie stats kept as
 * name/value items. It rewrites both lists to JSON files after every change and hands them to a
 * REST client from a background thread. AddUsageStat and UpdateMovieStat change the lists under
 * statLock. SendStats swaps the lists out under the same lock, sends without holding it, and then
 * merges whatever failed back in. The stat thread makes a pass as soon as StartStatThread starts
 * it, then again each time sendEvent is set or the hour runs out, sending only while
 * isUsageDataAllowed returns true. StopStatThread ends the thread and does a final save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BBLogLibraryCore;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FBRecorderUI
{
    /// <summary>
    /// Collects usage counts and movie stats, keeps them in the data folder while they are unsent
    /// and sends them, with the common stat and the crash states of earlier runs, from a thread of
    /// its own while usage data is allowed.
    /// </summary>
    public class FBStats
    {
        /// <summary>
        /// Both files are read once by the constructor and rewritten whole by SaveStats.
        /// </summary>
        const string UsageStatsFileName = "UsageStats.json";
        const string MovieStatsFileName = "MovieStats.json";
        /// <summary>
        /// Longest wait of the stat thread between passes; a Set on sendEvent cuts it short.
        /// </summary>
        static readonly TimeSpan SendInterval = TimeSpan.FromHours(1);

        CrashStat crashStat;
        Func<bool> isUsageDataAllowed;
        Func<string> getLicenseKey;

        /// <summary>
        /// Guards usageStats, movieStats and the objects inside them, which caller threads and the
        /// stat thread both touch; SendStats swaps the list references under it.
        /// </summary>
        object statLock = new object();
        List<FB_UsageStatsStored> usageStats;
        List<RegSysMovieStat> movieStats;
        /// <summary>
        /// Set only after the server accepts the common stat, so a failed send is retried on each
        /// later pass; a new instance starts false, so each run sends it again.
        /// </summary>
        bool commonStatSent;

        Thread statThread;
        /// <summary>
        /// Auto-reset: one Set releases a single wait, and a Set made while a send is running makes
        /// the next WaitOne return at once, so one more pass follows.
        /// </summary>
        AutoResetEvent sendEvent = new AutoResetEvent(false);
        /// <summary>
        /// Written on the caller's thread by StartStatThread and StopStatThread and read by the
        /// loop in StatThreadProc, hence volatile.
        /// </summary>
        volatile bool stopStatThread;

        /// <summary>
        /// Version key for new usage entries and the version sent with the common stat and movie
        /// stats; stored entries of other versions keep their own.
        /// </summary>
        string ProductVersion = PrideVex.BBUtils.GetApplicationVersion();

        public FBStats(CrashStat crashStat, Func<bool> isUsageDataAllowed, Func<string> getLicenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.crashStat = crashStat;
            this.isUsageDataAllowed = isUsageDataAllowed;
            this.getLicenseKey = getLicenseKey;

            // A missing file, a read or parse error (logged by ReadFile) or a file holding JSON
            // null all give an empty list, so neither list starts null.
            usageStats = ReadFile<List<FB_UsageStatsStored>>(UsageStatsFileName) ?? new List<FB_UsageStatsStored>();
            movieStats = ReadFile<List<RegSysMovieStat>>(MovieStatsFileName) ?? new List<RegSysMovieStat>();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartStatThread()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stopStatThread = false;
            // Background, so it does not keep the process alive if StopStatThread is never called.
            statThread = new Thread(StatThreadProc) { IsBackground = true, Name = "FBStats" };
            statThread.Start();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StopStatThread()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (statThread != null)
            {
                // Flag first, then Set, so the loop woken from WaitOne sees the flag and exits
                // instead of waiting another hour; Join then blocks until a send in progress
                // finishes.
                stopStatThread = true;
                sendEvent.Set();
                statThread.Join();
                statThread = null;
            }
            // Runs even when no thread was started, so the in-memory lists are written on every
            // stop.
            SaveStats();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adds count to the action's count of this version; param, when given, is sent as a part
        /// of the action's name.
        /// </summary>
        public void AddUsageStat(UsageStatAction action, string param = "", long count = 1)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, action: {0}, param: {1}, count: {2}", action, param, count);

            // Example: action A with param "x" is counted as "A:x", and with "" or null as "A", so
            // each param value gets a counter of its own.
            string name = string.IsNullOrEmpty(param) ? action.ToString() : action + ":" + param;
            lock (statLock)
            {
                // One entry per version and one stat per action name within it; new counts always
                // go to the entry of the running version.
                var stored = usageStats.FirstOrDefault(x => x.Version == ProductVersion);
                if (stored == null)
                {
                    stored = new FB_UsageStatsStored { Version = ProductVersion, Stats = new List<RegSysUsageStat>() };
                    usageStats.Add(stored);
                }
                var stat = stored.Stats.FirstOrDefault(x => x.Action == name);
                if (stat == null)
                {
                    stat = new RegSysUsageStat { Action = name };
                    stored.Stats.Add(stat);
                }
                stat.Count += count;
                // Every call rewrites both files; SaveStats takes statLock again, which works
                // because Monitor locks are reentrant on the same thread.
                SaveStats();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Merges the update into the unsent stat of the same recording: properties marked
        /// [FBIncrement] are added to the stored value, the others replace it. sendNow wakes the
        /// stat thread, as for a new recording.
        /// </summary>
        public void UpdateMovieStat(FB_UpdateMovieStatBase update, bool sendNow = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}, type: {1}", update.Id, update.GetType().Name);

            string id = update.Id.ToString();
            lock (statLock)
            {
                // A recording is found by its item named "Id" whose value equals the update's Id
                // as text; with no match a new stat is started, and the loop below writes its Id
                // item.
                var stat = movieStats.FirstOrDefault(x => x.Items.Any(i => i.n == "Id" && i.v == id));
                if (stat == null)
                {
                    stat = new RegSysMovieStat { Items = new List<RegSysMovieStatItem>() };
                    movieStats.Add(stat);
                }

                // Every public property of the update's runtime type becomes an item, n holding
                // the property name and t its type name.
                foreach (var prop in update.GetType().GetProperties())
                {
                    object value = prop.GetValue(update);
                    var item = stat.Items.FirstOrDefault(x => x.n == prop.Name);
                    if (item == null)
                    {
                        item = new RegSysMovieStatItem { n = prop.Name, t = prop.PropertyType.Name };
                        stat.Items.Add(item);
                    }
                    else if (prop.GetCustomAttribute<FBIncrementAttribute>() != null)
                    {
                        // Increments apply only when the item already exists, so the first value
                        // is stored as is. Example: stored "3" plus an update of 2 gives "5".
                        value = Convert.ToInt64(item.v, CultureInfo.InvariantCulture) + Convert.ToInt64(value);
                    }
                    // DateTime uses the round-trip "o" format and everything else
                    // invariant-culture text, so stored values do not depend on the UI culture.
                    item.v = value is DateTime ? ((DateTime)value).ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
                SaveStats();
            }

            // Set after the lock is released and the files are saved, so the woken thread finds
            // the update already in the list.
            if (sendNow)
                sendEvent.Set();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// This program first, then the other programs of the company installed on this computer.
        /// </summary>
        public static List<FBInstalledInfoItem> GetFBInstalledInfo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var list = new List<FBInstalledInfoItem>();
            // The install date of this program is the creation time of the running assembly's
            // file, not a registry value.
            list.Add(new FBInstalledInfoItem
            {
                Name = FBConst.AppNameLong,
                Version = PrideVex.BBUtils.GetApplicationVersion(),
                InstallDate = File.GetCreationTimeUtc(Assembly.GetExecutingAssembly().Location)
            });

            try
            {
                // OpenSubKey returns null when the key is missing; the ?. and the empty array
                // below then skip the loop.
                using (var uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var key = uninstall.OpenSubKey(name))
                        {
                            // Only uninstall entries whose Publisher equals FBConst.CompanyName
                            // are listed; a subkey that cannot be opened gives null and is
                            // skipped.
                            if ((key?.GetValue("Publisher") as string) != FBConst.CompanyName)
                                continue;
                            DateTime installDate;
                            // When the value is missing or in another format, TryParseExact fails
                            // and installDate stays DateTime.MinValue, which is sent as is.
                            DateTime.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out installDate);
                            list.Add(new FBInstalledInfoItem
                            {
                                Name = key.GetValue("DisplayName") as string,
                                Version = key.GetValue("DisplayVersion") as string,
                                InstallDate = installDate
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry errors are only logged; the items gathered before the error, this
                // program at least, are still returned.
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} items", list.Count);
            return list;
        }

        void StatThreadProc()
        {
            BBLog.SetThreadName("stats");
            while (!stopStatThread)
            {
                // Checked before each pass, so turning usage data off stops sending at the next
                // wake without ending the thread, while stats keep collecting.
                if (isUsageDataAllowed())
                    SendStats();
                // Returns early when UpdateMovieStat with sendNow or StopStatThread sets
                // sendEvent.
                sendEvent.WaitOne(SendInterval);
            }
        }

        /// <summary>
        /// Sends the common stat once per run, then the unsent usage counts and movie stats; what
        /// the server took is dropped, the rest is kept for the next time.
        /// </summary>
        internal void SendStats()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Read once, so every request of this pass uses the same key.
            string licenseKey = getLicenseKey();

            // The unsent stats are taken out while they are sent, so counts added meanwhile start
            // new entries; what the server did not take is put back.
            List<FB_UsageStatsStored> usageToSend;
            List<RegSysMovieStat> moviesToSend;
            lock (statLock)
            {
                usageToSend = usageStats;
                usageStats = new List<FB_UsageStatsStored>();
                moviesToSend = movieStats;
                movieStats = new List<RegSysMovieStat>();
            }

            var usageUnsent = new List<FB_UsageStatsStored>();
            using (var client = new CDSStatRestClient())
            {
                if (!commonStatSent)
                {
                    var crashStats = crashStat.GetStat();
                    var commonStat = new RegSysCommonStat(new FBCommonStatBase
                    {
                        OSVersion = Environment.OSVersion.VersionString,
                        Is64BitOS = Environment.Is64BitOperatingSystem,
                        ProcessorCount = Environment.ProcessorCount,
                        CLRVersion = Environment.Version.ToString()
                    })
                    {
                        crashStats = crashStats,
                        FBInstalledInfo = GetFBInstalledInfo(),
                        LanguageCode = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                        ExtraInfoItems = new List<ExtraInfoItem>()
                    };
                    // A null response counts as failure: ?. gives null, which never equals
                    // Success.
                    if (client.AddCommonStat(licenseKey, ProductVersion, commonStat)?.Result == AddCommonStatResults.Success)
                    {
                        crashStat.ClearStat(crashStats);
                        commonStatSent = true;
                    }
                }

                foreach (var stored in usageToSend)
                {
                    // Each version goes in its own request; a failed or null result keeps only
                    // that version for a later pass.
                    if (client.AddUsageStat(licenseKey, stored.Version, stored.Stats)?.Result != AddUsageStatResults.Success)
                        usageUnsent.Add(stored);
                }

                // All movie stats go in one request under the running version; an empty list makes
                // no request, and on failure the whole list is put back below.
                if (moviesToSend.Count > 0 && client.AddMovieStat(licenseKey, ProductVersion, moviesToSend)?.Result == AddMovieStatResults.Success)
                    moviesToSend.Clear();
            }

            lock (statLock)
            {
                foreach (var stored in usageUnsent)
                {
                    // Example: 3 unsent counts of action "A" merged with 2 counted during the send
                    // give 5; a version with no entry added meanwhile is put back whole.
                    var current = usageStats.FirstOrDefault(x => x.Version == stored.Version);
                    if (current == null)
                    {
                        usageStats.Add(stored);
                        continue;
                    }
                    foreach (var stat in stored.Stats)
                    {
                        var currentStat = current.Stats.FirstOrDefault(x => x.Action == stat.Action);
                        if (currentStat == null)
                            current.Stats.Add(stat);
                        else
                            currentStat.Count += stat.Count;
                    }
                }
                // Put back before the updates made meanwhile, which UpdateMovieStat then merges
                // into them.
                movieStats.InsertRange(0, moviesToSend);
                // Saves even when everything was sent, so the files shrink to what remains unsent.
                SaveStats();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Writes both lists in full; it takes statLock itself so StopStatThread can call it
        /// without holding the lock.
        /// </summary>
        void SaveStats()
        {
            lock (statLock)
            {
                WriteFile(UsageStatsFileName, usageStats);
                WriteFile(MovieStatsFileName, movieStats);
            }
        }

        static T ReadFile<T>(string fileName) where T : class
        {
            try
            {
                var path = FBSettings.GetPath(fileName);
                if (File.Exists(path))
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            return null;
        }

        static void WriteFile(string fileName, object value)
        {
            try
            {
                var path = FBSettings.GetPath(fileName);
                // The data folder may not exist yet on first use; failures here are logged and not
                // passed on, so a failed save leaves the stats only in memory until the next save.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(value));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
