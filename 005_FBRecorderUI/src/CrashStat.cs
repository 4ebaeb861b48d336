/*
 * Keeps a JSON file listing which recorder states are active in the current run, so that entries
 * left in it by an earlier run can be reported and then removed. The file stream opened by the
 * constructor is held for the object's lifetime and also serves as the lock object. `UpdateState`,
 * `GetStat` and `ClearStat` each read the whole file, change the list, then truncate and rewrite
 * it. `lastCrashId` ties this run to a single entry: `BeginState` creates that entry on demand,
 * and `EndState` removes it once no states remain, so an entry that is never emptied survives into
 * the next run.
 */
using PrideVex;
using BBLogLibraryCore;
using FBUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace FBRecorderUI
{
    /// <summary>
    /// Fields shared by the stored and reported forms; `Time` is the UTC creation time of the
    /// entry.
    /// </summary>
    public class FBCrashItemBase
    {
        public Guid Id { get; set; }
        public string Version { get; set; }
        public DateTime Time { get; set; }

        public FBCrashItemBase()
        {
        }
    }

    public class FBCrashItemStored : FBCrashItemBase
    {
        /// <summary>
        /// States active in one run, with the most recently begun state last; `UpdateState` removes
        /// a state before adding it, so each state appears at most once.
        /// </summary>
        public List<FBRecorderState> StateStack { get; set; }

        public FBCrashItemStored()
        {
            StateStack = new List<FBRecorderState>();
        }
    }

    /// <summary>
    /// Reported form, where `GetStat` reduces the stack to a single state.
    /// </summary>
    public class FBCrashItem : FBCrashItemBase
    {
        public FBRecorderState State { get; set; }
    }

    public class CrashStat
    {
        /// <summary>
        /// `FileShare.Read` lets other processes read the file while it is open, but not write to
        /// it.
        /// </summary>
        FileStream crashStatFile;

        /// <summary>
        /// `Guid.Empty` means this run has no entry in the file.
        /// </summary>
        Guid lastCrashId = Guid.Empty;

        string ProductVersion = BBUtils.GetApplicationVersion();

        public CrashStat()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var path = FBSettings.GetPath(FBConst.CrashFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // `OpenOrCreate` keeps the content left by earlier runs so `GetStat` can still read
            // it.
            crashStatFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Depends on the enum's declaration order, so `Recording`, `WebcamInit` and
        /// `SettingsWindowActive` count as higher. Reordering the enum changes the result.
        /// </summary>
        public static bool IsHigherPriorityState(FBRecorderState state)
        {
            return state >= FBRecorderState.Recording;
        }

        public void BeginState(FBRecorderState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", state);
            UpdateState(state, true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void EndState(FBRecorderState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", state);
            UpdateState(state, false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateState(FBRecorderState state, bool add)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}, add: {1}", state, add);
            try
            {
                lock (crashStatFile)
                {
                    List<FBCrashItemStored> stat = null;
                    // Both a read or parse exception and a null result (for example an empty file)
                    // lead to an empty list below.
                    try
                    {
                        crashStatFile.Seek(0, SeekOrigin.Begin);
                        string json;
                        // `leaveOpen` is true so that disposing the reader or writer does not
                        // close the shared stream.
                        using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                        {
                            json = reader.ReadToEnd();
                        }
                        stat = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(json);
                    }
                    catch { }

                    if (stat == null)
                    {
                        stat = new List<FBCrashItemStored>();
                    }

                    // When no id is held, or the id is no longer in the file, adding creates a
                    // fresh entry with a new id and time.
                    var existingItem = lastCrashId != Guid.Empty ? stat.Where(x => x.Id == lastCrashId).FirstOrDefault() : null;
                    if (add)
                    {
                        if (existingItem == null)
                        {
                            lastCrashId = Guid.NewGuid();
                            existingItem = new FBCrashItemStored()
                            {
                                Id = lastCrashId,
                                Version = ProductVersion,
                                Time = DateTime.UtcNow
                            };
                            stat.Add(existingItem);
                        }
                        // Moves the state to the end of the stack. For example Begin(A), Begin(B),
                        // Begin(A) gives [B, A].
                        existingItem.StateStack.RemoveAll(x => x == state);
                        existingItem.StateStack.Add(state);
                    }
                    else
                    {
                        // Ending a state when there is no entry changes nothing but still rewrites
                        // the file.
                        if (existingItem != null)
                        {
                            existingItem.StateStack.RemoveAll(x => x == state);
                            if (existingItem.StateStack.Count == 0)
                            {
                                // Resetting the id means the next `BeginState` starts a new entry
                                // with a new time.
                                lastCrashId = Guid.Empty;
                                stat.Remove(existingItem);
                            }
                        }
                    }

                    // Truncating moves the position back to zero, so the write starts at the
                    // beginning. An empty list leaves a zero-length file.
                    crashStatFile.SetLength(0);

                    if (stat.Count > 0)
                    {
                        var json = JsonConvert.SerializeObject(stat);
                        using (var writer = new StreamWriter(crashStatFile, Encoding.UTF8, 4096, true))
                        {
                            writer.Write(json);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers never see a failure.
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block: {0}", ex.Message);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns entries from other runs, each with one state, or null when the file is empty,
        /// unparsable or unreadable.
        /// </summary>
        public List<FBCrashItem> GetStat()
        {
            try
            {
                lock (crashStatFile)
                {
                    crashStatFile.Seek(0, SeekOrigin.Begin);
                    string json;
                    using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        json = reader.ReadToEnd();
                    }
                    var stat = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(json);

                    if (stat != null)
                    {
                        if (lastCrashId != Guid.Empty)
                        {
                            // Leaves out this run's own entry, so only leftover entries are
                            // reported.
                            stat.RemoveAll(x => x.Id == lastCrashId);
                        }

                        foreach (var item in stat)
                        {
                            // Keeps only the higher-priority states if any exist, then keeps just
                            // the last one. For example [RecordWindowActive, Recording,
                            // VideosWindowActive] becomes [Recording], while [VideosWindowActive,
                            // ClipperWindowActive] becomes [ClipperWindowActive].
                            if (item.StateStack.Any(x => IsHigherPriorityState(x)))
                            {
                                item.StateStack.RemoveAll(x => !IsHigherPriorityState(x));
                            }
                            item.StateStack.RemoveRange(0, item.StateStack.Count - 1);
                        }

                        return stat.Where(x => x.StateStack.Count > 0).Select(x => new FBCrashItem
                        {
                            Id = x.Id,
                            Version = x.Version,
                            Time = x.Time,
                            State = x.StateStack[0]
                        }).ToList();
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Removes from the file every stored entry whose id appears in `stat`, typically the list
        /// `GetStat` returned. A null argument does nothing.
        /// </summary>
        public void ClearStat(List<FBCrashItem> stat)
        {
            if (stat == null)
            {
                return;
            }

            try
            {
                lock (crashStatFile)
                {
                    crashStatFile.Seek(0, SeekOrigin.Begin);

                    string json;
                    using (var reader = new StreamReader(crashStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        json = reader.ReadToEnd();
                    }
                    var storedStat = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(json);

                    // Matching is by `Id` only.
                    storedStat.RemoveAll(x => stat.Any(y => y.Id == x.Id));

                    crashStatFile.SetLength(0);

                    if (storedStat.Count > 0)
                    {
                        json = JsonConvert.SerializeObject(storedStat);
                        using (var writer = new StreamWriter(crashStatFile, Encoding.UTF8, 4096, true))
                        {
                            writer.Write(json);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
