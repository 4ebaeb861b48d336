/*
 * Shows saved recordings as a grid of tiles and lets the user open one in an embedded clip editor,
 * rename, copy, delete or reveal it, or import an outside video. UpdateRecordsList builds the
 * tiles from a records list. A tile click passes through CheckVideoExists before StartEditVideo
 * swaps gridMain for videoEditControl, and StopEditVideo swaps them back. While the window is
 * Normal, the size, location and state handlers keep the last* fields current.
 * SavePositionToSettings copies those fields into app.commonSettings, and SetPositionFromSetting
 * applies them after load. Close and hide are reported to listeners through the bubbling
 * FBWindowEvent, and visibility changes begin or end crash-statistics states.
 */
namespace FBRecorderUI {
    using PrideVex;
    using BBCustomControlsNew;
    using BBLogLibraryCore;
    using FBEditorCore;
    using FBMediaInfoCore;
    using FBRecorderCore;
    using FBStyleNew;
    using FBThirdPartyToolkit.MahApps;
    using FBTypesCore;
    using FBUtils;
    using MaterialDesignThemes.Wpf;
    using Microsoft.WindowsAPICodePack.Dialogs;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Management;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Threading;
    using Application = System.Windows.Application;
    using ContextMenu = System.Windows.Controls.ContextMenu;
    using DateTime = System.DateTime;
    using Debug = System.Diagnostics.Debug;
    using KeyEventArgs = System.Windows.Input.KeyEventArgs;
    using Keyboard = System.Windows.Input.Keyboard;
    using ListView = System.Windows.Controls.ListView;
    using MenuItem = System.Windows.Controls.MenuItem;
    using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
    using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
    using Screen = System.Windows.Forms.Screen;
    using TextBox = System.Windows.Controls.TextBox;

    /// <summary>
    /// Interaction logic for VideosWindow.xaml
    /// </summary>
    public partial class VideosWindow : MetroWindow {
        /// <summary>
        /// Bubbling routed event behind the FBWindowEvent accessors, so handlers on this window or
        /// its ancestors receive Close and Hide notifications.
        /// </summary>
        public static readonly RoutedEvent FBWindowEventEvent = EventManager.RegisterRoutedEvent("FBWindowEvent", RoutingStrategy.Bubble, typeof(FBWindowEventHandler), typeof(VideosWindow));

        public delegate void FBWindowEventHandler(object sender, FBWindowEventArgs e);
        public event FBWindowEventHandler FBWindowEvent {
            add {
                this.AddHandler(FBWindowEventEvent, value);
            }
            remove {
                this.RemoveHandler(FBWindowEventEvent, value);
            }
        }

        /// <summary>
        /// Raises FBWindowEvent with the kind and optional payload and returns args.Result after
        /// the handlers ran, so a handler can answer by setting Result. Both callers here ignore
        /// the returned value.
        /// </summary>
        bool RaiseFBWindowEvent(FBWindowEventKind kind, object data = null) {
            FBWindowEventArgs args = new FBWindowEventArgs(VideosWindow.FBWindowEventEvent, kind, data);
            this.RaiseEvent(args);
            return args.Result;
        }

        /// <summary>
        /// Looked up on every access; it is null if the application's main window is not a
        /// MainWindow, and every member below that uses it dereferences it directly.
        /// </summary>
        public MainWindow mainWindow => Application.Current.MainWindow as MainWindow;

        App app = (App)Application.Current;
        /// <summary>
        /// Last state other than Minimized, written by MetroWindow_StateChanged and saved on close;
        /// it starts as the enum default, Normal.
        /// </summary>
        internal WindowState lastWindowState;
        /// <summary>
        /// Last size seen while the state was Normal; together with lastWindowLeft and
        /// lastWindowTop it keeps the restore bounds while the window is maximized.
        /// </summary>
        double lastWindowWidth, lastWindowHeight;

        /// <summary>
        /// Tile height with a default of 200; the constructor reads it to size the list for two
        /// rows.
        /// </summary>
        public static readonly DependencyProperty TileHeightProperty = DependencyProperty.Register("TileHeight", typeof(double), typeof(VideosWindow), new PropertyMetadata((double)200));

        public double TileHeight {
            get { return (double)GetValue(TileHeightProperty); }
            set { SetValue(TileHeightProperty, value); }
        }

        /// <summary>
        /// Width each tile gets so that a whole number of columns fills the list; recomputed in
        /// MetroWindow_SizeChanged.
        /// </summary>
        public static readonly DependencyProperty CalculatedTileWidthProperty = DependencyProperty.Register("CalculatedTileWidth", typeof(double), typeof(VideosWindow));

        public double CalculatedTileWidth {
            get { return (double)GetValue(CalculatedTileWidthProperty); }
            set { SetValue(CalculatedTileWidthProperty, value); }
        }

        /// <summary>
        /// TileMargin is counted once per column and once per gap between rows in the size formulas
        /// below.
        /// </summary>
        public readonly double TileMinWidth = 260, TileMargin = 24;
        /// <summary>
        /// TilesDefCols sets the opening width, TilesMinCols the smallest width allowed after load
        /// and the item count at which tile widths start to stretch.
        /// </summary>
        public readonly int TilesDefCols = 4, TilesMinCols = 3, TilesMinRows = 2, ExtraMinHeight = 70;
        string videoNameValue;

        /// <summary>
        /// Min and max of the list are pinned to the same values, so its first layout is exactly
        /// 260·4 + 24·4 = 1136 wide and 200·2 + 24·1 + 70 = 494 high. MetroWindow_Loaded later
        /// lifts the max and lowers the min.
        /// </summary>
        public VideosWindow() {
            BBLog.Info("Enter");
            InitializeComponent();
            this.Title = FBUtils.FBConst.AppNameLong;
            this.lvRecordings.MinWidth = this.lvRecordings.MaxWidth = TileMinWidth * TilesDefCols + TileMargin * TilesDefCols;
            this.lvRecordings.MinHeight = this.lvRecordings.MaxHeight = TileHeight * TilesMinRows + TileMargin * (TilesMinRows - 1) + ExtraMinHeight;
            UpdateUI();
            BBLog.Info("Exit");
        }

        /// <summary>
        /// NaN until UpdatePositionValues first runs, which happens only in a Normal size or
        /// location change or after a saved rect is applied.
        /// </summary>
        double lastWindowLeft = Double.NaN;
        double lastWindowTop = Double.NaN;

        /// <summary>
        /// A saved rect with positive width and height is fitted to the main window's monitor. If
        /// it is larger than the monitor, the saved state becomes Maximized and the size is cut
        /// down. A top-left inside the monitor is shifted so the whole rect fits; for example,
        /// monitor 0,0,1920×1080 and saved 1800,100,400×300 give X = min(1800, 1520) = 1520. A
        /// top-left outside is centred instead. The fitted values are written back into settings.
        /// Without a saved size the window is only centred. The saved state is applied last in both
        /// cases.
        /// </summary>
        internal void SetPositionFromSetting() {
            BBLog.Info("Enter rect: {0}, state: {1}", app.commonSettings.VideosWindowRect, app.commonSettings.VideosWindowState);

            // The monitor comes from the main window, not from this window.
            var monitorRect = mainWindow.GetCurrentMonitorRectInWpf();
            if(app.commonSettings.VideosWindowRect.Width > 0 && app.commonSettings.VideosWindowRect.Height > 0) {
                BBLog.Info("Set size/position from settings");

                if(app.commonSettings.VideosWindowRect.Width > monitorRect.Width ||
                    app.commonSettings.VideosWindowRect.Height > monitorRect.Height) {
                    BBLog.Info("Size exceeds monitor size, maximize");
                    app.commonSettings.VideosWindowState = System.Windows.WindowState.Maximized;
                }

                app.commonSettings.VideosWindowRect.Width = Math.Min(app.commonSettings.VideosWindowRect.Width, monitorRect.Width);
                app.commonSettings.VideosWindowRect.Height = Math.Min(app.commonSettings.VideosWindowRect.Height, monitorRect.Height);
                if(monitorRect.Contains(app.commonSettings.VideosWindowRect.X, app.commonSettings.VideosWindowRect.Y)) {
                    BBLog.Info("Position inside monitor");
                    app.commonSettings.VideosWindowRect.X = Math.Min(app.commonSettings.VideosWindowRect.X, monitorRect.Right - app.commonSettings.VideosWindowRect.Width);
                    app.commonSettings.VideosWindowRect.Y = Math.Min(app.commonSettings.VideosWindowRect.Y, monitorRect.Bottom - app.commonSettings.VideosWindowRect.Height);

                    app.commonSettings.VideosWindowRect.X = Math.Max(app.commonSettings.VideosWindowRect.X, monitorRect.X);
                    app.commonSettings.VideosWindowRect.Y = Math.Max(app.commonSettings.VideosWindowRect.Y, monitorRect.Y);
                }
                else {
                    BBLog.Info("Position outside monitor, position to center");
                    app.commonSettings.VideosWindowRect.X = monitorRect.X + ((monitorRect.Width - app.commonSettings.VideosWindowRect.Width) / 2);
                    app.commonSettings.VideosWindowRect.Y = monitorRect.Y + ((monitorRect.Height - app.commonSettings.VideosWindowRect.Height) / 2);
                }
                this.Left = app.commonSettings.VideosWindowRect.Left;
                this.Top = app.commonSettings.VideosWindowRect.Top;
                this.Width = app.commonSettings.VideosWindowRect.Width;
                this.Height = app.commonSettings.VideosWindowRect.Height;
                // Records the applied bounds right away, so a close before any Normal size or
                // location event saves them instead of NaN.
                UpdatePositionValues();
            }
            else {
                this.Left = monitorRect.X + ((monitorRect.Width - this.ActualWidth) / 2);
                this.Top = monitorRect.Y + ((monitorRect.Height - this.ActualHeight) / 2);
            }
            this.WindowState = app.commonSettings.VideosWindowState;

            BBLog.Info("Exit");
        }

        /// <summary>
        /// EnsureHandle creates the Win32 handle if it does not exist yet, so the monitor can be
        /// found before the window is first shown.
        /// </summary>
        internal Screen CurrentMonitor {
            get {
                return System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle());
            }
        }

        /// <summary>
        /// Returns the monitor bounds converted by BBUtils.PixelsToWPF from screen pixels;
        /// btnRecord_Click passes this rect as the payload of the Hide event.
        /// </summary>
        public Rect GetCurrentMonitorRectInWpf() {
            BBLog.Info("Enter");

            var scr = CurrentMonitor;
            var monitorRectPixels = scr.Bounds;
            var pixelsRect = new Rect(monitorRectPixels.X, monitorRectPixels.Y, monitorRectPixels.Width, monitorRectPixels.Height);
            var rc = BBUtils.PixelsToWPF(scr, pixelsRect);

            BBLog.Info("Exit with {0}", rc);
            return rc;
        }

        /// <summary>
        /// When the last state is Maximized, the saved rect is left as it was so it keeps the
        /// restore bounds; the state itself is always stored.
        /// </summary>
        void SavePositionToSettings() {
            BBLog.Info("Enter");
            if(lastWindowState != WindowState.Maximized) {
                app.commonSettings.VideosWindowRect = new Rect(lastWindowLeft, lastWindowTop, lastWindowWidth, lastWindowHeight);
            }
            app.commonSettings.VideosWindowState = lastWindowState;
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Uses ActualWidth and ActualHeight, the rendered size, rather than the requested Width
        /// and Height.
        /// </summary>
        void UpdatePositionValues() {
            BBLog.Info("Enter");
            lastWindowLeft = this.Left;
            lastWindowTop = this.Top;
            lastWindowWidth = this.ActualWidth;
            lastWindowHeight = this.ActualHeight;
            BBLog.Info("Exit");
        }

        /// <summary>
        /// A null record produces a blank placeholder tile whose only set member is a null
        /// RecordInfo. For a real record it fills the display strings; SizeStr stays unset when the
        /// file is missing or cannot be read.
        /// </summary>
        FBVideoListItem CreateVideoInfo(FBRecordInfo file) {
            FBVideoListItem newItem = new FBVideoListItem() { RecordInfo = file };
            if(file != null) {
                newItem.Title = file.Title;
                newItem.New = file.New;
                // Month and day use a fixed pattern; "t" appends the time in the current culture's
                // short time format.
                newItem.DateStr = file.CreationTime.ToString("MMM d, yyyy") + " - " + file.CreationTime.ToString("t");
                // Duration is shown in the largest unit present. For example, 3725 s uses hh_mm_ss
                // with 1, 2, 5, and 90 s uses mm_ss with 1, 30. The hours are the total hours, so a
                // recording of 24 hours or more keeps its whole days.
                TimeSpan ts = TimeSpan.FromSeconds(file.Duration);
                if((int)ts.TotalHours >= 1) {
                    newItem.DurationStr = string.Format(Properties.Resources.hh_mm_ss, (int)ts.TotalHours, ts.Minutes, ts.Seconds);
                }
                else if((int)ts.TotalMinutes >= 1) {
                    newItem.DurationStr = string.Format(Properties.Resources.mm_ss, ts.Minutes, ts.Seconds);
                }
                else {
                    newItem.DurationStr = string.Format(Properties.Resources.ss, ts.Seconds);
                }
                newItem.DimensionsStr = string.Format(Properties.Resources.Dimensions_format, file.Width, file.Height);
                // A failure while reading the length is only logged, so one unreadable file does
                // not stop the list from being built.
                if(File.Exists(file.Path)) {
                    try {
                        FileInfo fi = new FileInfo(file.Path);
                        newItem.SizeStr = VideoEditControl.GetSizeFormatted(fi.Length, 0L);
                    }
                    catch(Exception ex) {
                        BBLog.Exception(ex);
                    }
                }
                // Frame rate is truncated to a whole number, so 29.97 shows as 29.
                newItem.FpsStr = string.Format(Properties.Resources.FPS_format, (int)file.FPS);
                // Age counts whole calendar days between the two dates, so a recording from 23:59
                // yesterday is already one day old at 00:01. A creation date in the future gives a
                // negative count and shows as today. Examples: 8 days gives weeks 1.14, one week;
                // 20 days gives weeks 2.86, 2 weeks; 40 days gives months 1.31, one month; 400
                // days gives years 1.10, one year.
                double days = (DateTime.Now.Date - file.CreationTime.Date).TotalDays;
                double weeks = (DateTime.Now.Date - file.CreationTime.Date).TotalDays / 7;
                double months = (DateTime.Now.Date - file.CreationTime.Date).TotalDays / 30.4375;
                double years = (DateTime.Now.Date - file.CreationTime.Date).TotalDays / 365.25;
                string ago;
                if(days < 1) {
                    ago = Properties.Resources.today;
                }
                else if(days < 2) {
                    ago = Properties.Resources.one_day_ago;
                }
                else if(days < 8) {
                    ago = string.Format(Properties.Resources.x_days_ago, (int)days);
                }
                else if(weeks < 2) {
                    ago = Properties.Resources.one_week_ago;
                }
                else if(weeks < 5) {
                    ago = string.Format(Properties.Resources.x_weeks_ago, (int)weeks);
                }
                else if(months < 2) {
                    ago = Properties.Resources.one_month_ago;
                }
                else if(months < 13) {
                    ago = string.Format(Properties.Resources.x_months_ago, (int)months);
                }
                else if(years < 2) {
                    ago = Properties.Resources.one_year_ago;
                }
                else {
                    ago = string.Format(Properties.Resources.x_years_ago, (int)years);
                }
                newItem.InfoStr = newItem.DurationStr + " • " + ago;
            }
            return newItem;
        }

        /// <summary>
        /// ItemsSource is cleared before rebuilding, then set to a new list of Saved records only,
        /// newest first.
        /// </summary>
        public void UpdateRecordsList(FBRecordsList recordsList) {
            BBLog.Info("Enter");
            this.lvRecordings.ItemsSource = null;
            List<FBVideoListItem> newFilesList = new List<FBVideoListItem>();
            foreach(var file in recordsList.Files.Where(x => x.Status == FBRecordStatus.Saved).OrderByDescending(x => x.CreationTime)) {
                newFilesList.Add(CreateVideoInfo(file));
            }
            // With no saved records, the empty-state border is shown and eight placeholder tiles
            // are added. This keeps the grid filled, and the count stays at or above TilesMinCols
            // in MetroWindow_SizeChanged.
            this.brdNoVideos.Visibility = newFilesList.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            if(newFilesList.Count == 0) {
                for(int i = 0; i < 8; i++) newFilesList.Add(CreateVideoInfo(null));
            }
            this.lvRecordings.ItemsSource = newFilesList;
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Asks each real record to stop cache generation; placeholder tiles have no record and are
        /// skipped.
        /// </summary>
        public void StopThumbnailGeneration() {
            BBLog.Info("Enter");
            if(lvRecordings.ItemsSource != null) {
                foreach(var item in lvRecordings.ItemsSource.Cast<FBVideoListItem>()) {
                    if(item.RecordInfo != null) {
                        item.RecordInfo.StopCacheGeneration();
                    }
                }
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// The main window can veto closing; the position is saved only when the close goes ahead.
        /// </summary>
        void MetroWindow_Closing(object sender, CancelEventArgs e) {
            BBLog.Info("Enter");
            if(!mainWindow.CanClose()) {
                e.Cancel = true;
                BBLog.Info("Exit, cancelled");
                return;
            }
            SavePositionToSettings();
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Closes any open video without refreshing the list, then tells listeners the window
        /// closed.
        /// </summary>
        void MetroWindow_Closed(object sender, EventArgs e) {
            BBLog.Info("Enter");
            StopEditVideo(false);
            RaiseFBWindowEvent(FBWindowEventKind.Close);
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Clears Topmost once content has been drawn, so the window stays on top only until its
        /// first render.
        /// </summary>
        private void MetroWindow_ContentRendered(object sender, EventArgs e) {
            BBLog.Info("Enter");
            this.Topmost = false;
            BBLog.Info("Exit");
        }

        /// <summary>
        /// After the first layout, the window and list minimums are lowered by one tile column,
        /// (260 + 24)·(4 − 3) = 284, and by ExtraMinHeight. This makes the list minimum 852×424.
        /// The list max bounds are lifted and sizing becomes manual. Saved placement is applied
        /// only now, after the natural size is known.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            var diff = (TileMinWidth + TileMargin) * (TilesDefCols - TilesMinCols);
            this.MinWidth = this.ActualWidth - diff;
            this.MinHeight = this.ActualHeight - ExtraMinHeight;
            this.SizeToContent = System.Windows.SizeToContent.Manual;
            this.lvRecordings.MaxWidth = double.PositiveInfinity;
            this.lvRecordings.MaxHeight = double.PositiveInfinity;
            this.lvRecordings.MinWidth -= diff;
            this.lvRecordings.MinHeight -= ExtraMinHeight;
            SetPositionFromSetting();
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Position is saved and the current monitor is sent with the Hide event before the window
        /// is hidden.
        /// </summary>
        private void btnRecord_Click(object sender, RoutedEventArgs e) {
            SavePositionToSettings();
            var monitorRect = GetCurrentMonitorRectInWpf();
            RaiseFBWindowEvent(FBWindowEventKind.Hide, monitorRect);
            // showing window has delay to find current monitor, so hide wrongly
            this.Dispatcher.BeginInvoke((Action)(() => { 
                this.Visibility = Visibility.Hidden;
            }));
        }

        /// <summary>
        /// Fewer than three tiles keep the minimum width. Otherwise the tile width is list width
        /// divided by the floored number of 284-unit columns, minus the margin: a 1300-wide list
        /// gives 4.58, so 4 columns and 1300/4 − 24 = 301. StopEditVideo also calls this with null
        /// arguments, which are not read.
        /// </summary>
        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e) {
            if(lvRecordings.ItemsSource.Cast<FBVideoListItem>().Count() < TilesMinCols) {
                CalculatedTileWidth = TileMinWidth;
            }
            else {
                var columns = lvRecordings.ActualWidth / (TileMinWidth + TileMargin);
                CalculatedTileWidth = lvRecordings.ActualWidth / Math.Floor(columns) - TileMargin;
            }
            if(this.WindowState == WindowState.Normal) UpdatePositionValues();
        }

        private void MetroWindow_LocationChanged(object sender, EventArgs e) {
            if(this.WindowState == WindowState.Normal) UpdatePositionValues();
        }

        /// <summary>
        /// Minimized is not stored, so a restore keeps the previous state. The main window mirrors
        /// this window's state, except that it becomes Normal while this window is maximized.
        /// </summary>
        private void MetroWindow_StateChanged(object sender, EventArgs e) {
            BBLog.Info("Enter");
            if(this.WindowState != System.Windows.WindowState.Minimized) {
                lastWindowState = this.WindowState;
            }
            if(this.WindowState == System.Windows.WindowState.Maximized) {
                mainWindow.WindowState = System.Windows.WindowState.Normal;
            }
            else {
                mainWindow.WindowState = this.WindowState;
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Opens settings owned by this window on the given tab and lets the app act on how the
        /// dialog was closed.
        /// </summary>
        void ShowSettingsUI(int tabIndex = 0, SettingsDialogTabOption tabOption = SettingsDialogTabOption.None) {
            BBLog.Info("Enter");
            mainWindow.ShowSettings(this, tabIndex, tabOption, out OnSettingCloseMode closeMode);
            app.ProcessOnSettingsClose(closeMode);
            BBLog.Info("Exit");
        }

        internal void btnSettings_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            ShowSettingsUI();
            BBLog.Info("Exit");
        }

        /// <summary>
        /// The tile's DataContext is the list item; placeholder tiles are rejected inside Edit by
        /// CheckVideoExists.
        /// </summary>
        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            BBLog.Info("Enter");
            var item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            Edit(item);
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Clears the New flag on both the tile and its record before the editor opens.
        /// </summary>
        void Edit(FBVideoListItem item) {
            BBLog.Info("Enter");
            if(this.CheckVideoExists(item)) {
                item.New = false;
                item.RecordInfo.New = false;
                StartEditVideo(item);
            }
            BBLog.Info("Exit");
        }

        private void miRename_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            var item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if(this.CheckVideoExists(item)) {
                // Walks from the menu item to its context menu, then to the menu button it opened
                // from, then to that button's parent, and finds the title TextBlock shown on the
                // same tile.
                var videoName = (((((sender as MenuItem).Parent as ContextMenu).PlacementTarget as FBToggleButtonWithPopup).Parent as UIElement).FindChild<TextBlock>("textBlockVideoName"));
                StartEditVideoName(videoName);
            }
            BBLog.Info("Exit");
        }

        private void miCopy_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            var item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if(this.CheckVideoExists(item)) {
                mainWindow.CopyRecording(item.RecordInfo.Id);
            }
            BBLog.Info("Exit");
        }

        private void miFileLocation_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            var item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if(this.CheckVideoExists(item)) {
                // The path is quoted so that Explorer opens its folder with the file selected even
                // when the path has spaces.
                System.Diagnostics.Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + item.RecordInfo.Path + "\""));
            }
            BBLog.Info("Exit");
        }

        private void miDelete_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            var item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if(this.CheckVideoExists(item)) {
                // Deletion, with any confirmation, is left to the main window, with this window
                // passed as owner.
                mainWindow.DeleteRecording(this, item.RecordInfo.Id, null);
            }
            BBLog.Info("Exit");
        }

        private void MetroWindow_Activated(object sender, EventArgs e) {
            BBLog.Info("Enter");
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Switches between the title TextBlock and its TextBox inside the same parent; elements
        /// with any other name, or null, give null.
        /// </summary>
        FrameworkElement FindVideoNameSibling(FrameworkElement element) {
            if(element != null) {
                if(element.Name == "textBlockVideoName") {
                    return element.Parent.FindChild<TextBox>("textBoxVideoName");
                }
                else if(element.Name == "textBoxVideoName") {
                    return element.Parent.FindChild<TextBlock>("textBlockVideoName");
                }
            }
            return null;
        }

        /// <summary>
        /// Remembers the title when editing starts; Escape restores it, and StopEditVideoName
        /// compares against it to detect a change.
        /// </summary>
        private void textBoxVideoName_GotFocus(object sender, RoutedEventArgs e) {
            videoNameValue = (sender as TextBox).Text;
        }

        private void textBoxVideoName_LostFocus(object sender, RoutedEventArgs e) {
            StopEditVideoName(sender as TextBox);
        }

        /// <summary>
        /// Return commits the edit. Escape first puts the old text back, so StopEditVideoName finds
        /// no change and skips renaming.
        /// </summary>
        private void textBoxVideoName_KeyDown(object sender, KeyEventArgs e) {
            switch(e.Key) {
                case Key.Return:
                    StopEditVideoName(sender as TextBox);
                    break;
                case Key.Escape:
                    (sender as TextBox).Text = videoNameValue;
                    StopEditVideoName(sender as TextBox);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Swaps the title TextBlock for its TextBox and hides the tile's menu button during
        /// editing. Focus and caret placement are posted to the dispatcher because the TextBox has
        /// only just become visible.
        /// </summary>
        void StartEditVideoName(TextBlock videoName) {
            BBLog.Info("Enter");
            var edtVideoName = FindVideoNameSibling(videoName) as TextBox;
            if(edtVideoName != null) {
                edtVideoName.Text = videoName.Text;
                videoName.Visibility = Visibility.Hidden;
                edtVideoName.Visibility = Visibility.Visible;
                this.Dispatcher.BeginInvoke((Action)(() => {
                    edtVideoName.Focus();
                    edtVideoName.CaretIndex = edtVideoName.Text.Length;
                }));
                var btn = edtVideoName.Parent.FindChild<FBToggleButtonWithPopup>("btnMenu");
                if(btn != null) btn.Visibility = Visibility.Hidden;
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Runs on Return or Escape and again on the following LostFocus. By the second call
        /// videoNameValue already equals the text, so the rename and save happen at most once per
        /// change. A changed title goes to the record and the tile, the file is renamed with a
        /// failure only logged, and the records list is saved. The TextBlock and menu button are
        /// then shown again.
        /// </summary>
        void StopEditVideoName(TextBox edtVideoName) {
            BBLog.Info("Enter");
            if(edtVideoName == null) {
                BBLog.Error("Exit, edtVideoName == null");
                return;
            }
            if(videoNameValue != edtVideoName.Text) {
                videoNameValue = edtVideoName.Text;
                var rec = (edtVideoName.DataContext as FBVideoListItem);
                if(rec != null && rec.RecordInfo != null) {
                    rec.RecordInfo.Title = videoNameValue;
                    rec.Title = rec.RecordInfo.Title;
                    if(!rec.RecordInfo.RenameFile(rec.RecordInfo.Title)) {
                        BBLog.Error("Failed rename file to {0}", rec.RecordInfo.Title);
                    }
                    app.recordsList.Save(false);
                }
                else if(rec == null) {
                    BBLog.Error("Exit, rec == null");
                }
                else {
                    BBLog.Error("Exit, rec.RecordInfo == null");
                }
            }
            BBLog.Info("Update sibling");
            var videoName = FindVideoNameSibling(edtVideoName) as TextBlock;
            if(videoName != null) {
                videoName.Visibility = Visibility.Visible;
                edtVideoName.Visibility = Visibility.Hidden;
                var btn = edtVideoName.Parent.FindChild<FBToggleButtonWithPopup>("btnMenu");
                if(btn != null) btn.Visibility = Visibility.Visible;
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// The editor counts as open when its control is visible; key handling, the upgrade link
        /// and crash states branch on this.
        /// </summary>
        public bool IsClipperOpened => videoEditControl.Visibility == Visibility.Visible;

        /// <summary>
        /// Replaces the tile grid with the editor. OpenVideo's task is not awaited, so the method
        /// returns while loading may still run. The crash-stat state moves from the videos window
        /// to the clipper.
        /// </summary>
        void StartEditVideo(FBVideoListItem item) {
            BBLog.Info("Enter");
            this.gridMain.Visibility = Visibility.Hidden;
            this.videoEditControl.Visibility = Visibility.Visible;
            videoEditControl.OpenVideo(item).ConfigureAwait(false);
            app.fbStats.AddUsageStat(UsageStatAction.ClipperOpened, "", 1);
            app.crashStat.EndState(FBRecorderState.VideosWindowActive);
            app.crashStat.BeginState(FBRecorderState.ClipperWindowActive);
            BBLog.Info("Exit");
        }

        /// <summary>
        /// Closes the editor and shows the grid again. The videos-window crash state is begun only
        /// while the window is visible. With refreshList, tile widths are recomputed at Render
        /// priority, after the grid has been laid out again.
        /// </summary>
        internal void StopEditVideo(bool refreshList) {
            BBLog.Info("Enter");
            videoEditControl.CloseVideo();
            this.videoEditControl.Visibility = Visibility.Hidden;
            this.gridMain.Visibility = Visibility.Visible;
            app.crashStat.EndState(FBRecorderState.ClipperWindowActive);
            if(this.IsVisible) {
                app.crashStat.BeginState(FBRecorderState.VideosWindowActive);
            }
            if(refreshList) {
                this.Dispatcher.BeginInvoke((Action)(() => {
                    MetroWindow_SizeChanged(null, null);
                }), DispatcherPriority.Render);
            }

            BBLog.Info("Exit");
        }

        /// <summary>
        /// A placeholder tile quietly gives false. A record whose file is gone shows an error, asks
        /// the main window to rebuild the list and gives false.
        /// </summary>
        bool CheckVideoExists(FBVideoListItem item) {
            BBLog.Info("Enter");
            bool rv = item.RecordInfo != null;
            if(rv && !File.Exists(item.RecordInfo.Path)) {
                BBLog.Info("Video doesn't exists");
                BBDialog.Show(Properties.Resources.The_video_file_does_not_exist, this.Title,
                    BBMessageBoxButtons.OK, BBMessageBoxIcon.Stop, null);
                mainWindow.UpdateRecordsList();
                rv = false;
            }

            BBLog.Info("Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// Space toggles playback only while the editor is open and neither name nor subtitle
        /// editing is active. Marking it handled in the preview phase keeps it from reaching the
        /// focused control.
        /// </summary>
        private void MetroWindow_PreviewKeyDown(object sender, KeyEventArgs e) {
            if(!IsClipperOpened) {
                return;
            }
            if(videoEditControl.IsNameEditing || videoEditControl.IsSubEditing) {
                return;
            }
            if(e.Key == Key.Space) {
                BBLog.Info("Space pressed");
                videoEditControl.SwitchPlayback();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Playback is stopped before leaving for the upgrade link, which is tagged by whether the
        /// editor or the video list was showing.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter");
            if(videoEditControl.IsPlaying) {
                videoEditControl.Stop();
            }
            var source = IsClipperOpened ? "fb6premiumclipper" : "fb6premiumvideos";
            mainWindow.GoToUpgradeLink(source);
            BBLog.Info("Exit");
        }


        /// <summary>
        /// The upgrade button and the license-key menu item appear only for a limited license; the
        /// editor refreshes its own UI too.
        /// </summary>
        internal void UpdateUI() {
            BBLog.Info("Enter");
            this.btnUpgrade.Visibility = app.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;
            miEnterLicenseKey.Visibility = app.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;
            videoEditControl.UpdateUI();
            BBLog.Info("Exit");
        }

        /// <summary>
        /// A file is accepted only if media info can be read, it has a video track, and a frame at
        /// time 0 can be taken. Each failure or exception shows its own dialog. An accepted file is
        /// added as a new Saved record with a cache and the current time, the list is saved, and
        /// the main window rebuilds the tiles.
        /// </summary>
        private void btnImportVideo_Click(object sender, RoutedEventArgs e) {
            var dlg = new OpenFileDialog();
            dlg.Title = "Select video to import";
            dlg.Filter = "MP4|*.mp4|All files|*.*";
            if(dlg.ShowDialog() == true) {
                bool imported = false;
                try {
                    var info = TFBMediaInformationCore.ReadMediaInformation(dlg.FileName, null);
                    if(info != null) {
                        bool hasVideoTracks = info.VideoTracks.Length > 0;
                        // Info is disposed as soon as the track count is read; only the boolean is
                        // used afterwards.
                        info.Dispose();
                        if(hasVideoTracks) {
                            var bmp = TFBMediaInformationCore.GetVideoFrame(dlg.FileName, 0, 0f);
                            if(bmp == null) {
                                BBDialog.Show("Failed getting thumbnail",
                                    "Import video",
                                    BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                            }
                            else {
                                imported = true;
                            }
                        }
                        else {
                            BBDialog.Show("No video tracks found",
                                "Import video",
                                BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                        }
                    }
                    else {
                        BBDialog.Show("Cannot read media info",
                            "Import video",
                            BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                    }
                }
                catch(Exception ex) {
                    BBLog.Exception(ex);
                    BBDialog.Show(
                        "Exception: " + ex.Message + " (see logs for details)",
                        "Import video",
                        BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, null);
                }
                if(imported) {
                    var newRecord = new FBRecordInfo {
                        CreationTime = DateTime.Now,
                        Status = FBRecordStatus.Saved,
                        Path = dlg.FileName,
                        Title = Path.GetFileNameWithoutExtension(dlg.FileName),
                        New = true
                    };
                    newRecord.CreateCache();
                    app.recordsList.Files.Add(newRecord);
                    app.recordsList.Save(false);
                    mainWindow.UpdateRecordsList();
                }
            }
        }

        /// <summary>
        /// Closes the popup that holds the menu and stops playback before acting. Help and About
        /// both open settings tab 4, and license entry opens tab 1 on its License option.
        /// </summary>
        private void MainMenu_Item_Click(object sender, RoutedEventArgs e) {
            BBLog.Info("Enter, {0}", (sender as FrameworkElement).Name);
            var popup = TreeHelper.TryFindParent<PopupBox>(sender as DependencyObject);
            if(popup != null) {
                popup.IsPopupOpen = false;
            }
            if(videoEditControl.IsPlaying) {
                videoEditControl.Stop();
            }
            if(sender == miHelp || sender == miAbout) {
                ShowSettingsUI(4);
            }
            if(sender == miEnterLicenseKey) {
                ShowSettingsUI(1, SettingsDialogTabOption.License);
            }
            if(sender == miExit) {
                mainWindow.ExitApplication();
            }
            BBLog.Info("Exit");
        }

        /// <summary>
        /// The crash-stat state begun or ended depends on whether the editor is open when
        /// visibility changes.
        /// </summary>
        private void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            BBLog.Info("Enter");
            var state = IsClipperOpened ? FBRecorderState.ClipperWindowActive : FBRecorderState.VideosWindowActive;
            if(this.IsVisible) {
                app.crashStat.BeginState(state);
            }
            else {
                app.crashStat.EndState(state);
            }
            BBLog.Info("Exit");
        }
    }
}
