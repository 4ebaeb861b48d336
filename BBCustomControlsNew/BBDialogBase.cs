using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BBLogLibraryCore;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace BBCustomControlsNew
{
    /// <summary>
    /// How a dialog shows: on top of other windows, and in the taskbar even when it has an owner.
    /// </summary>
    public class BBDialogBaseOptions
    {
        public bool Topmost { get; set; }
        public bool KeepShowInTaskbar { get; set; }
    }

    /// <summary>
    /// The window every dialog derives from. Its default style (Themes/Generic.xaml) draws a
    /// title bar with a close button, which OnApplyTemplate hands to the dialog as btnClose.
    /// </summary>
    public class BBDialogBase : Window
    {
        static readonly List<BBDialogBase> shownDialogs = new List<BBDialogBase>();

        public Button btnClose;

        public BBDialogBaseOptions BaseOptions { get; private set; }

        static BBDialogBase()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BBDialogBase), new FrameworkPropertyMetadata(typeof(BBDialogBase)));
        }

        public BBDialogBase()
        {
            BaseOptions = new BBDialogBaseOptions();
        }

        /// <summary>
        /// True while any dialog is open.
        /// </summary>
        public static bool IsDialogShown
        {
            get
            {
                return shownDialogs.Count > 0;
            }
        }

        /// <summary>
        /// Brings the dialog opened last to the front; nothing happens when none is open.
        /// </summary>
        public static void HighlightTopmostDialog()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var dialog = shownDialogs.LastOrDefault();
            if (dialog != null)
            {
                if (dialog.WindowState == WindowState.Minimized)
                    dialog.WindowState = WindowState.Normal;

                dialog.Activate();
                if (!dialog.Topmost)
                {
                    dialog.Topmost = true;
                    dialog.Topmost = false;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose = GetTemplateChild("PART_Close") as Button;

            var titleBar = GetTemplateChild("PART_TitleBar") as FrameworkElement;
            if (titleBar != null)
                titleBar.MouseLeftButtonDown += TitleBar_MouseLeftButtonDown;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            Topmost = BaseOptions.Topmost;
            if (Owner != null && !BaseOptions.KeepShowInTaskbar)
                ShowInTaskbar = false;

            shownDialogs.Add(this);
        }

        protected override void OnClosed(EventArgs e)
        {
            shownDialogs.Remove(this);

            base.OnClosed(e);
        }

        void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
