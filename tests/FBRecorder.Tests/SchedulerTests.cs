/*
 * Tests how the scheduler chooses the task to record at a given moment and how it checks for
 * overlap when a task is added. Every task is built on one fixed day with hours as offsets, and
 * each GetNextTaskToRecord call is given the current time, so the tests control the clock. Those
 * calls also change task state (Status, IsEnabled, StartTime), so the order of calls inside a test
 * matters.
 */
using System;
using System.Collections.Generic;
using FBRecorderUI;
using FBUtils;
using Xunit;

namespace FBRecorder.Tests
{
    public class SchedulerTests
    {
        /// <summary>
        /// AddHours takes fractions on this fixed day, so 10.5 means 10:30.
        /// </summary>
        static readonly DateTime Day = new DateTime(2030, 5, 6);

        static FBScheduledTask Task(string name, int startHour, int endHour, FBScheduledTaskRepeat repeat = FBScheduledTaskRepeat.None)
        {
            return new FBScheduledTask { Name = name, StartTime = Day.AddHours(startHour), EndTime = Day.AddHours(endHour), Repeat = repeat };
        }

        [Fact]
        public void PicksTheTaskDueAndRunsItOnce()
        {
            var later = Task("later", 12, 13);
            var due = Task("due", 10, 11);
            var tasks = new List<FBScheduledTask> { later, due };

            // At 9:00 neither task has started.
            Assert.Null(Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(9)));
            Assert.Same(due, Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(10.5)));
            // Picking a task marks it Running, while the one not yet due stays Active.
            Assert.Equal(FBScheduledTaskStatus.Running, due.Status);
            Assert.Equal(FBScheduledTaskStatus.Active, later.Status);

            // A one-time task stopped before its end does not start again.
            due.Status = FBScheduledTaskStatus.Inactive;
            Assert.Null(Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(10.6)));
        }

        [Fact]
        public void RepeatingTaskWaitsForItsNextOccurrenceAndMissedTaskIsSwitchedOff()
        {
            var daily = Task("daily", 10, 11, FBScheduledTaskRepeat.Daily);
            var missed = Task("missed", 8, 9);
            var tasks = new List<FBScheduledTask> { daily, missed };

            // The one-time task ended at 9:00, before this 10:30 call, so the same call turns it
            // off and sets it Inactive.
            Assert.Same(daily, Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(10.5)));
            Assert.False(missed.IsEnabled);
            Assert.Equal(FBScheduledTaskStatus.Inactive, missed.Status);

            // Stopped early, it is not picked again in the same occurrence, but on the next day.
            Assert.Null(Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(10.6)));
            Assert.Null(Scheduler.GetNextTaskToRecord(tasks, Day.AddHours(12)));
            // The call at 12:00, after the first occurrence ended, moved the daily task's
            // StartTime on by one day.
            Assert.Equal(Day.AddDays(1).AddHours(10), daily.StartTime);
            Assert.Same(daily, Scheduler.GetNextTaskToRecord(tasks, Day.AddDays(1).AddHours(10)));
        }

        [Fact]
        public void RefusesAnOverlappingTask()
        {
            var morning = Task("morning", 9, 11);
            var tasks = new List<FBScheduledTask> { morning };

            Assert.Same(morning, Scheduler.FindOverlappingTask(Task("new", 10, 12), tasks));
            // A task that starts exactly when another ends does not overlap it, and a task is
            // never reported as overlapping itself.
            Assert.Null(Scheduler.FindOverlappingTask(Task("new", 11, 12), tasks));
            Assert.Null(Scheduler.FindOverlappingTask(morning, tasks));

            // A daily task overlaps the same hours on a later day; a disabled one overlaps nothing.
            var daily = Task("daily", 9, 11, FBScheduledTaskRepeat.Daily);
            // Hours counted from Day: 7 * 24 + 10 is 10:00 a week later, inside the daily 9 to 11
            // window on that day.
            var nextWeek = Task("next week", 7 * 24 + 10, 7 * 24 + 12);
            Assert.Same(daily, Scheduler.FindOverlappingTask(nextWeek, new List<FBScheduledTask> { daily }));
            daily.IsEnabled = false;
            Assert.Null(Scheduler.FindOverlappingTask(nextWeek, new List<FBScheduledTask> { daily }));
        }
    }
}
