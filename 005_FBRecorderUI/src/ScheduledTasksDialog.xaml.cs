/*
 * Shows the scheduler's task list in a dialog and lets the user add, edit, enable or delete tasks.
 * The dialog binds to the main window's scheduler, which also fills the list view. Adding or
 * editing hides this list and opens a single ScheduledTaskDialog, tracked in scheduledTaskDialog.
 * When that editor closes, the list comes back, and an OK result either creates or updates the
 * task in the scheduler. Enabling runs validation first, and deleting a running task asks for
 * confirmation.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBRecorderCore;
using FBRecorderUI.Properties;
using FBUtils;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MessageBox = BBCustomControlsNew.BBDialog;

namespace FBRecorderUI
{
    public partial class ScheduledTasksDialog : BBDialogBase
    {
        private MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        private ScheduledTaskDialog scheduledTaskDialog;
        /// <summary>
        /// Used only to pass the stored scheduled tasks to validation when a task is enabled.
        /// </summary>
        private App app = (App)Application.Current;

        public ScheduledTasksDialog(Window owner)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            InitializeComponent();
            Owner = owner;
            BaseOptions.Topmost = true;
            BaseOptions.KeepShowInTaskbar = true;
            DataContext = mainWindow.Scheduler;
            // Loads the scheduler's items into the list view once, when the dialog is built.
            mainWindow.Scheduler.UpdateItemCollection(lvTasks.Items);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += (sender, e) => Close();
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnAddTask_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            FBScheduledTask task = mainWindow.Scheduler.CreateNewTask();
            ShowScheduledTask(task, true);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void tbEnabled_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;
            // Enabling succeeds only if validation returns Ok. Unchecking, or a failed validation,
            // goes to the else branch.
            if ((sender as ToggleButton).IsChecked == true && Scheduler.ValidateTaskWithUI(this, item.Task, app.recorderSettings.ScheduledTasks) == BBDialogResult.Ok)
            {
                item.Task.IsEnabled = (sender as ToggleButton).IsChecked.Value;
            }
            else
            {
                // Sets both the row and its task to disabled, so a toggle whose validation failed
                // ends up unchecked.
                item.IsEnabled = item.Task.IsEnabled = false;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Null when no editor is open, because the Closed handler clears the field.
        /// </summary>
        public FBScheduledTask CurrentScheduledTaskEdit => scheduledTaskDialog?.Task;

        public ScheduledTaskDialog CurrentScheduledTaskDialog => scheduledTaskDialog;

        private void ShowScheduledTask(FBScheduledTask task, bool isNew)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Hides the list while the editor is open. The Closing handler uses this hidden state
            // to know it must restore the list.
            Visibility = Visibility.Hidden;
            mainWindow.regionFrame.SetVisible(true);
            scheduledTaskDialog = new ScheduledTaskDialog(this, task, isNew);
            scheduledTaskDialog.Closing += (snd, evt) =>
            {
                // On the first close, the list is still hidden, so the close is cancelled, the
                // list and region frame are restored, and Close is posted again. On that second
                // pass the list is Visible, so the editor really closes.
                if (Visibility != Visibility.Visible)
                {
                    evt.Cancel = true;
                    mainWindow.regionFrame.SetVisible(false);
                    Visibility = Visibility.Visible;
                    Dispatcher.BeginInvoke(new Action(() => scheduledTaskDialog.Close()));
                }
            };
            scheduledTaskDialog.Closed += (snd, evt) =>
            {
                // A cancelled editor leaves the scheduler unchanged. OK adds a new task's item or
                // updates an existing task.
                if (scheduledTaskDialog.IsDialogResultOk)
                {
                    if (isNew)
                    {
                        mainWindow.Scheduler.CreateTaskItem(task);
                    }
                    else
                    {
                        mainWindow.Scheduler.UpdateTask(task);
                    }
                }
                scheduledTaskDialog = null;
            };
            scheduledTaskDialog.Show();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;
            ShowScheduledTask(item.Task, false);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var item = (sender as FrameworkElement).DataContext as ScheduledTaskItem;
            // A task that isn't running is deleted at once. A running task is deleted only when
            // the user answers Yes.
            if (item.Task.Status != FBScheduledTaskStatus.Running || MessageBox.Show(Properties.Resources.Delete_the_task_q, Title, BBMessageBoxButtons.YesNo, BBMessageBoxIcon.Question, this) == BBDialogResult.Yes)
            {
                mainWindow.Scheduler.DeleteTask(item);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}
