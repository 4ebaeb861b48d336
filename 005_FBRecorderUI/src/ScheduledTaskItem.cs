/*
 * Wraps one scheduled task as a list row. IsEnabled is copied from the task when the row is built
 * and then kept apart from it, raising PropertyChanged on every set so a bound toggle redraws.
 * ToString gives the text of the row.
 */
using System.ComponentModel;
using FBUtils;

namespace FBRecorderUI
{
    /// <summary>
    /// A row of the scheduled tasks list: the task, and the state of its enable toggle.
    /// </summary>
    public class ScheduledTaskItem : INotifyPropertyChanged
    {
        private bool isEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public FBScheduledTask Task { get; private set; }

        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        public ScheduledTaskItem(FBScheduledTask task)
        {
            Task = task;
            // The field is set rather than the property, so no change event fires while the row is
            // built. Later changes to IsEnabled are not written back to Task here.
            isEnabled = task.IsEnabled;
        }

        public override string ToString()
        {
            return string.Format("{0}   {1:g} - {2:g}   {3}   {4}", Task.Name, Task.StartTime, Task.EndTime, Task.Repeat, Task.Status);
        }
    }
}
