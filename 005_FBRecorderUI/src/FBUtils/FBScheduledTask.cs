using System;
using System.Windows;

namespace FBUtils
{
    /// <summary>
    /// What is done when a scheduled recording ends. CloseFlashBack only ends the recording and
    /// leaves the program running.
    /// </summary>
    public enum FBScheduledTaskEnd
    {
        CloseFlashBack = 0,
        ExitFlashBack = 1,
        SleepComputer = 2,
        ShutdownComputer = 3,
    }

    public enum FBScheduledTaskError
    {
        NoErrors = 0,
        NotificationProtection = 1,
    }

    public enum FBScheduledTaskRepeat
    {
        None = 0,
        Daily = 1,
        Weekly = 2,
    }

    /// <summary>
    /// Inactive: done or switched off; Active: waiting for its start time; Running: recording now;
    /// Error: the last run failed.
    /// </summary>
    public enum FBScheduledTaskStatus
    {
        Inactive = 0,
        Active = 1,
        Running = 2,
        Error = 3,
    }

    /// <summary>
    /// One scheduled recording, kept in FBRecorderSettings.ScheduledTasks: when it runs, what it
    /// records and what is done at its end.
    /// </summary>
    public class FBScheduledTask
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public FBScheduledTaskRepeat Repeat { get; set; }
        public bool IsEnabled { get; set; } = true;
        public FBScheduledTaskStatus Status { get; set; }
        public FBScheduledTaskError LastError { get; set; }
        public FBScheduledTaskEnd FinishAction { get; set; }
        public FBRecordingAreaMode RecordingAreaMode { get; set; }
        public string RecordingDisplay { get; set; }
        public Int32Rect RegionRect { get; set; }
        public bool AudioMicEnabled { get; set; }
        public bool AudioPCEnabled { get; set; }
    }
}
