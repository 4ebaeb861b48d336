/*
 * Edits one scheduled recording. The constructor copies the task's fields into the controls. OK
 * parses the two times and checks an enabled task against the other tasks in the app settings. It
 * then writes the values back into the same task object and stamps it with the recording area
 * currently held in those settings. Cancel and any failed check leave the task untouched, and
 * callers read IsDialogResultOk rather than the window's DialogResult.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;

namespace FBRecorderUI
{
    /// <summary>
    /// Edits one scheduled recording. The area it records is the one the region frame shows while
    /// the dialog is open. The task is changed only on OK (IsDialogResultOk).
    /// </summary>
    public partial class ScheduledTaskDialog : Window
    {
        private App app = (App)Application.Current;

        public FBScheduledTask Task { get; private set; }

        public bool IsDialogResultOk { get; private set; }

        public ScheduledTaskDialog(Window owner, FBScheduledTask task, bool isNew)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, isNew: {0}", isNew);
            InitializeComponent();
            Owner = owner;
            Task = task;
            tbName.Text = task.Name;
            // The "g" format holds the date, hours and minutes but no seconds, so OK stores the
            // times with seconds at zero; both sides use the current culture, so the text parses
            // back.
            tbStartTime.Text = task.StartTime.ToString("g");
            tbEndTime.Text = task.EndTime.ToString("g");
            cbRepeat.ItemsSource = Enum.GetValues(typeof(FBScheduledTaskRepeat));
            cbRepeat.SelectedItem = task.Repeat;
            cbFinishAction.ItemsSource = Enum.GetValues(typeof(FBScheduledTaskEnd));
            cbFinishAction.SelectedItem = task.FinishAction;
            cbAudioMic.IsChecked = task.AudioMicEnabled;
            cbAudioPC.IsChecked = task.AudioPCEnabled;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DateTime start, end;
            if (!DateTime.TryParse(tbStartTime.Text, out start) || !DateTime.TryParse(tbEndTime.Text, out end))
            {
                BBDialog.Show("Enter the start and the end as a date and a time.", Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, wrong time");
                return;
            }

            // An enabled task is checked against the other tasks before it is changed.
            var edited = new FBScheduledTask
            {
                Name = tbName.Text,
                StartTime = start,
                EndTime = end,
                Repeat = (FBScheduledTaskRepeat)cbRepeat.SelectedItem,
                IsEnabled = Task.IsEnabled,
            };
            // The task itself is left out of the comparison so its old times cannot clash with its
            // new ones. A disabled task skips the check, and any result other than Ok keeps the
            // dialog open with nothing changed.
            if (Task.IsEnabled && Scheduler.ValidateTaskWithUI(this, edited, app.recorderSettings.ScheduledTasks.Where(x => x != Task)) != BBDialogResult.Ok)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, not valid");
                return;
            }

            Task.Name = edited.Name;
            Task.StartTime = edited.StartTime;
            Task.EndTime = edited.EndTime;
            Task.Repeat = edited.Repeat;
            Task.FinishAction = (FBScheduledTaskEnd)cbFinishAction.SelectedItem;
            Task.AudioMicEnabled = cbAudioMic.IsChecked == true;
            Task.AudioPCEnabled = cbAudioPC.IsChecked == true;
            // The area is read when OK is pressed, not when the dialog opened, so it matches what
            // the region frame shows at that moment.
            Task.RecordingAreaMode = app.recorderSettings.RecordingAreaMode;
            Task.RecordingDisplay = app.recorderSettings.RecordingDisplay;
            Task.RegionRect = app.recorderSettings.RegionRect;

            // This is set before Close so it is already true when the window closes; Cancel and
            // closing from the title bar leave it false.
            IsDialogResultOk = true;
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
