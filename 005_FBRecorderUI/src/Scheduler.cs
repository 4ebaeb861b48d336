using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;

namespace FBRecorderUI
{
    /// <summary>
    /// Keeps the scheduled recordings of recorderSettings.ScheduledTasks: arms them, finds the one
    /// due to record, and fills the list of the scheduled tasks dialog. The rules that pick and
    /// check tasks are the static methods taking the task list and the time; they touch no UI.
    /// </summary>
    public class Scheduler
    {
        // The dialog's ItemCollection, kept as IList so that no UI type is loaded with the class.
        private IList itemCollection;

        private List<FBScheduledTask> Tasks => ((App)Application.Current).recorderSettings.ScheduledTasks;

        public Scheduler()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void CheckTasks()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CheckTasks(Tasks, DateTime.Now);
            UpdateItems();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateTask(FBScheduledTask task)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, task: {0}", task.Name);
            CheckTasks();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public FBScheduledTask GetNextTaskToRecord()
        {
            return GetNextTaskToRecord(Tasks, DateTime.Now);
        }

        public void UpdateItemCollection(ItemCollection items)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            itemCollection = items;
            UpdateItems();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A new task starts at the next full hour and lasts an hour. It records the area and the
        /// audio sources set in the main window.
        /// </summary>
        public FBScheduledTask CreateNewTask()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var settings = ((App)Application.Current).recorderSettings;
            DateTime start = DateTime.Today.AddHours(DateTime.Now.Hour + 1);
            var task = new FBScheduledTask
            {
                Name = "Task " + (Tasks.Count + 1),
                StartTime = start,
                EndTime = start.AddHours(1),
                Repeat = FBScheduledTaskRepeat.None,
                FinishAction = FBScheduledTaskEnd.CloseFlashBack,
                RecordingAreaMode = settings.RecordingAreaMode,
                RecordingDisplay = settings.RecordingDisplay,
                RegionRect = settings.RegionRect,
                AudioMicEnabled = settings.AudioMicEnabled,
                AudioPCEnabled = settings.AudioPCEnabled,
            };
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return task;
        }

        public void CreateTaskItem(FBScheduledTask task)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, task: {0}", task.Name);
            Tasks.Add(task);
            CheckTasks();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void DeleteTask(ScheduledTaskItem item)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, task: {0}", item.Task.Name);
            Tasks.Remove(item.Task);
            itemCollection?.Remove(item);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shows why the task cannot be switched on (its end is not after its start, a one-time
        /// task whose time has passed, or a time that overlaps another enabled task) and returns
        /// Cancel then; Ok when it can.
        /// </summary>
        public static BBDialogResult ValidateTaskWithUI(Window owner, FBScheduledTask task, IEnumerable<FBScheduledTask> tasks)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, task: {0}", task.Name);
            string text = null;
            if (task.EndTime <= task.StartTime)
            {
                text = "The end time must be later than the start time.";
            }
            else if (task.Repeat == FBScheduledTaskRepeat.None && task.EndTime <= DateTime.Now)
            {
                text = "The time of this task has passed.";
            }
            else
            {
                var other = FindOverlappingTask(task, tasks);
                if (other != null)
                    text = string.Format("The time of this task overlaps the task \"{0}\".", other.Name);
            }

            if (text != null)
            {
                BBDialog.Show(text, owner.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, owner);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, {0}", text);
                return BBDialogResult.Cancel;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return BBDialogResult.Ok;
        }

        /// <summary>
        /// Brings each task up to date at the given time. The task being recorded is left alone
        /// until its end time. A repeating task moves on to its next occurrence once its end time
        /// has passed. An enabled task with its end time ahead waits for its start (Active); a
        /// one-time task whose time passed without a run is switched off; a disabled task is not
        /// Active, and keeps an Error of its last run.
        /// </summary>
        public static void CheckTasks(IEnumerable<FBScheduledTask> tasks, DateTime now)
        {
            foreach (var task in tasks)
            {
                if (task.Status == FBScheduledTaskStatus.Running && now < task.EndTime)
                    continue;

                TimeSpan period = GetRepeatPeriod(task.Repeat);
                if (period > TimeSpan.Zero)
                {
                    while (task.EndTime <= now)
                    {
                        task.StartTime += period;
                        task.EndTime += period;
                    }
                }
                else if (task.IsEnabled && task.EndTime <= now)
                {
                    task.IsEnabled = false;
                }

                if (task.IsEnabled)
                    task.Status = FBScheduledTaskStatus.Active;
                else if (task.Status != FBScheduledTaskStatus.Error)
                    task.Status = FBScheduledTaskStatus.Inactive;
            }
        }

        /// <summary>
        /// Returns the Active task whose time has come (the earliest start first) and marks it
        /// Running, or null. A one-time task is switched off as it starts, so it runs only once.
        /// </summary>
        public static FBScheduledTask GetNextTaskToRecord(IEnumerable<FBScheduledTask> tasks, DateTime now)
        {
            CheckTasks(tasks, now);
            var task = tasks.Where(x => x.Status == FBScheduledTaskStatus.Active && x.StartTime <= now && now < x.EndTime).OrderBy(x => x.StartTime).FirstOrDefault();
            if (task != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Task due: {0}", task.Name);
                task.Status = FBScheduledTaskStatus.Running;
                if (task.Repeat == FBScheduledTaskRepeat.None)
                    task.IsEnabled = false;
            }
            return task;
        }

        /// <summary>
        /// Returns an enabled task other than the given one whose time overlaps it, or null. A
        /// repeating task repeats forward from its start, so the earlier task of the two is moved
        /// up to the later one by whole periods (the shorter period when both repeat) before the
        /// two times are compared.
        /// </summary>
        public static FBScheduledTask FindOverlappingTask(FBScheduledTask task, IEnumerable<FBScheduledTask> tasks)
        {
            foreach (var other in tasks)
            {
                if (other == task || !other.IsEnabled)
                    continue;

                FBScheduledTask later = other.StartTime > task.StartTime ? other : task;
                FBScheduledTask earlier = later == other ? task : other;
                DateTime start = earlier.StartTime;
                DateTime end = earlier.EndTime;
                TimeSpan period = GetRepeatPeriod(earlier.Repeat);
                TimeSpan laterPeriod = GetRepeatPeriod(later.Repeat);
                if (period > TimeSpan.Zero && laterPeriod > TimeSpan.Zero && laterPeriod < period)
                    period = laterPeriod;
                if (period > TimeSpan.Zero)
                {
                    long n = (later.StartTime - start).Ticks / period.Ticks;
                    start += TimeSpan.FromTicks(n * period.Ticks);
                    end += TimeSpan.FromTicks(n * period.Ticks);
                }

                if (start < later.EndTime && later.StartTime < end)
                    return other;
                if (period > TimeSpan.Zero && start + period < later.EndTime && later.StartTime < end + period)
                    return other;
            }
            return null;
        }

        private static TimeSpan GetRepeatPeriod(FBScheduledTaskRepeat repeat)
        {
            switch (repeat)
            {
                case FBScheduledTaskRepeat.Daily:
                    return TimeSpan.FromDays(1);
                case FBScheduledTaskRepeat.Weekly:
                    return TimeSpan.FromDays(7);
                default:
                    return TimeSpan.Zero;
            }
        }

        private void UpdateItems()
        {
            if (itemCollection == null)
                return;
            itemCollection.Clear();
            foreach (var task in Tasks)
            {
                itemCollection.Add(new ScheduledTaskItem(task));
            }
        }
    }
}
