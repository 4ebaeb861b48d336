using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BBLogLibraryCore;

namespace BBCustomControlsNew
{
    public class BBProgressDialogOptions
    {
        public string Caption { get; set; }
        public string Text { get; set; }
        public bool InfiniteProgress { get; set; }
        public bool DisableCancel { get; set; }
        public bool HideCancel { get; set; }
        public TimeSpan VisibilityDelay { get; set; }
    }

    /// <summary>
    /// A modal progress window shown while a task runs off the UI thread. It appears only when
    /// the task outlasts VisibilityDelay, and closes when the task ends.
    /// </summary>
    public class BBProgressDialog : BBDialogBase
    {
        readonly BBProgressDialogOptions options;
        bool cancelled;
        DispatcherFrame frame;

        BBProgressDialog(BBProgressDialogOptions options)
        {
            this.options = options;
            Title = options.Caption ?? "";
            SizeToContent = SizeToContent.Height;
            Width = 400;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            BaseOptions.Topmost = true;

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock { Text = options.Text ?? "", TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new ProgressBar { Height = 16, Margin = new Thickness(0, 12, 0, 0), IsIndeterminate = options.InfiniteProgress });
            var cancel = new Button
            {
                Content = "Cancel",
                MinWidth = 90,
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsEnabled = !options.DisableCancel,
                Visibility = options.HideCancel ? Visibility.Collapsed : Visibility.Visible
            };
            cancel.Click += (s, e) => Cancel();
            panel.Children.Add(cancel);
            Content = panel;
        }

        public static BBProgressDialog Create(BBProgressDialogOptions options)
        {
            return new BBProgressDialog(options);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // btnClose comes from the base template, so it can only be wired once the template is
            // applied. It cancels like the Cancel button and obeys DisableCancel.
            btnClose.IsEnabled = !options.DisableCancel;
            btnClose.Click += (s, e) => Cancel();
        }

        /// <summary>
        /// Runs the task on a pool thread and keeps the UI thread pumping until it ends. Returns
        /// the task's result, or false when it failed or the user cancelled the wait.
        /// </summary>
        public bool ShowWithAsyncTask(Func<BBProgressDialog, object, bool> task, object tag = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool result = false;
            bool done = false;
            // PushFrame blocks this call but keeps the dispatcher pumping. The timer tick,
            // ShowDialog and the continuation below all run on this thread while the task is busy.
            frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = options.VisibilityDelay };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // A tick can already be queued when the task ends or the user cancels. Without
                // this check, the dialog could open after the wait is over.
                if (!done && !cancelled)
                    ShowDialog();
            };

            // ContinueWith runs on a pool thread. BeginInvoke moves the ending onto the UI thread,
            // so done, result and Close are only touched there.
            Task.Run(() => task(this, tag)).ContinueWith(t => Dispatcher.BeginInvoke((Action)(() =>
            {
                done = true;
                timer.Stop();
                // A faulted task yields false. A result that arrives after Cancel is dropped, so a
                // cancelled wait always returns false. Cancel only stops the waiting; the task
                // itself runs on.
                if (t.IsFaulted)
                    BBLog.Exception(MethodBase.GetCurrentMethod(), t.Exception.InnerException);
                else if (!cancelled)
                    result = t.Result;
                // The window may never have been shown if the task beat VisibilityDelay.
                if (IsVisible)
                    Close();
                // Ends the PushFrame loop. If Cancel already ended it, setting it again does
                // nothing.
                frame.Continue = false;
            })));

            timer.Start();
            Dispatcher.PushFrame(frame);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit {0}", result);
            return result;
        }

        void Cancel()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Set before Close, so a pending tick will not show the dialog and the continuation
            // discards the task's result.
            cancelled = true;
            Close();
            // frame is null when Cancel comes before ShowWithAsyncTask has run.
            if (frame != null)
                frame.Continue = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
