/*
 * Persists, in a JSON file kept open for the object's lifetime, which recorder states the current
 * session has entered but not yet left, so that records left over after an abnormal exit can be
 * reported on the next run. BeginState and EndState go through UpdateState, which rereads the
 * whole file, edits the current session's record and rewrites it. GetStat reduces records from
 * other sessions to one state each, and ClearStat deletes reported records by Id. All three lock
 * on the same FileStream, and the current session's record is found through lastCrashId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils
{
    public class FBCrashItemBase
    {
        public Guid Id { get; set; }
        public string Version { get; set; }
        public DateTime Time { get; set; }
    }

    /// <summary>
    /// File form of a session record: StateStack holds the open states in the order they were last
    /// begun.
    /// </summary>
    public class FBCrashItemStored : FBCrashItemBase
    {
        public List<FBRecorderState> StateStack { get; set; }

        public FBCrashItemStored()
        {
            this.StateStack = new List<FBRecorderState>();
        }
    }

    /// <summary>
    /// Reported form produced by GetStat, reduced to the single state chosen for the session.
    /// </summary>
    public class FBCrashItem : FBCrashItemBase
    {
        public FBRecorderState State { get; set; }
    }

    public class CrashStat
    {
        private FileStream crashStatFile;
        /// <summary>
        /// Id of the current session's record; Guid.Empty means no record is open, and it is reset
        /// when the last open state ends.
        /// </summary>
        private Guid lastCrashId = Guid.Empty;
        private string ProductVersion = PrideVex.BBUtils.GetApplicationVersion();

        public CrashStat()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string filePath = FBSettings.GetPath(FBConst.CrashFileName);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            // FileShare.Read lets other processes read but not write the file while this instance
            // holds it open.
            crashStatFile = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool IsHigherPriorityState(FBRecorderState state)
        {
            // Relies on enum order: Recording and every member declared after it rank higher, so
            // reordering FBRecorderState changes which states GetStat keeps.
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
                lock (this.crashStatFile)
                {
                    List<FBCrashItemStored> list = null;
                    try
                    {
                        this.crashStatFile.Seek(0, SeekOrigin.Begin);
                        string str = null;
                        // leaveOpen is true so disposing the reader does not close the stream that
                        // later calls reuse.
                        using (var sr = new StreamReader(this.crashStatFile, Encoding.UTF8, false, 4096, true))
                        {
                            str = sr.ReadToEnd();
                        }
                        list = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(str);
                    }
                    catch
                    {
                    }
                    // Content that fails to read or parse is replaced by an empty list, so a
                    // corrupt file gets overwritten by the next update.
                    if (list == null)
                    {
                        list = new List<FBCrashItemStored>();
                    }
                    FBCrashItemStored crashItem = (this.lastCrashId != Guid.Empty) ? list.Where(x => x.Id == this.lastCrashId).FirstOrDefault() : null;
                    if (add)
                    {
                        if (crashItem == null)
                        {
                            this.lastCrashId = Guid.NewGuid();
                            crashItem = new FBCrashItemStored { Id = this.lastCrashId, Version = ProductVersion, Time = DateTime.UtcNow };
                            list.Add(crashItem);
                        }
                        // Removing before appending moves a repeated state to the end: beginning
                        // Recording, then RecordWindowActive, then Recording again gives
                        // [RecordWindowActive, Recording].
                        crashItem.StateStack.RemoveAll(x => x == state);
                        crashItem.StateStack.Add(state);
                    }
                    else
                    {
                        // Ending a state with no open record, or one not on the stack, changes
                        // nothing, yet the file is still rewritten.
                        if (crashItem != null)
                        {
                            crashItem.StateStack.RemoveAll(x => x == state);
                            if (crashItem.StateStack.Count == 0)
                            {
                                // all states were closed normally
                                this.lastCrashId = Guid.Empty;
                                list.Remove(crashItem);
                            }
                        }
                    }
                    // Truncating before writing keeps a shorter JSON from leaving a stale tail;
                    // with no records left the file stays empty.
                    this.crashStatFile.SetLength(0);
                    if (list.Count > 0)
                    {
                        var str = JsonConvert.SerializeObject(list);
                        using (var wr = new StreamWriter(this.crashStatFile, Encoding.UTF8, 4096, true))
                        {
                            wr.Write(str);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block: {0}", exc.Message);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public List<FBCrashItem> GetStat()
        {
            try
            {
                lock (this.crashStatFile)
                {
                    this.crashStatFile.Seek(0, SeekOrigin.Begin);
                    string str = null;
                    using (var sr = new StreamReader(this.crashStatFile, Encoding.UTF8, false, 4096, true))
                    {
                        str = sr.ReadToEnd();
                    }

                    var list = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(str);
                    if (list != null)
                    {
                        if (this.lastCrashId != Guid.Empty)
                        {
                            list.RemoveAll(x => x.Id == this.lastCrashId); // do not consider current session crashes
                        }
                        // remove lower priority states
                        foreach (var crashItem in list)
                        {
                            // Example: [RecordWindowActive, Recording, WebcamInit] drops
                            // RecordWindowActive, then only the last entry, WebcamInit, is kept;
                            // [RecordWindowActive, VideosWindowActive] has no higher state and
                            // reports VideosWindowActive.
                            if (crashItem.StateStack.Any(x => IsHigherPriorityState(x)))
                            {
                                crashItem.StateStack.RemoveAll(x => !IsHigherPriorityState(x));
                            }
                            crashItem.StateStack.RemoveRange(0, crashItem.StateStack.Count - 1);
                        }
                        return list.Where(x => x.StateStack.Count > 0).Select(x => new FBCrashItem { Id = x.Id, Version = x.Version, Time = x.Time, State = x.StateStack[0] }).ToList();
                    }
                }
            }
            catch
            {
            }
            // Reached when the content does not parse into a list or any step throws, so callers
            // must handle null as well as an empty list.
            return null;
        }

        public void ClearStat(List<FBCrashItem> stat)
        {
            if (stat != null)
            {
                try
                {
                    lock (this.crashStatFile)
                    {
                        this.crashStatFile.Seek(0, SeekOrigin.Begin);
                        string str = null;
                        using (var sr = new StreamReader(this.crashStatFile, Encoding.UTF8, false, 4096, true))
                        {
                            str = sr.ReadToEnd();
                        }
                        var storedList = JsonConvert.DeserializeObject<List<FBCrashItemStored>>(str);
                        // Only records whose Id appears in stat are deleted; anything written
                        // after the caller's GetStat stays in the file.
                        storedList.RemoveAll(x => stat.Any(y => y.Id == x.Id));
                        this.crashStatFile.SetLength(0);
                        if (storedList.Count > 0)
                        {
                            str = JsonConvert.SerializeObject(storedList);
                            using (var wr = new StreamWriter(this.crashStatFile, Encoding.UTF8, 4096, true))
                            {
                                wr.Write(str);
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
}
