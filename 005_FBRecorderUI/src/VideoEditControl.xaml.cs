/*
 * Edits one recording at a time. OpenVideo loads the file into the TFBEditorCore on a worker
 * thread, reads the SRT file beside it, and resets the selection to the whole duration. Playback
 * uses no player: a DispatcherTimer ticking at the frame rate adds the stopwatch time to the
 * starting second and fetches that frame as an image. The sliders set the position and the
 * selection, and the updatingSliders flag keeps their own change events from feeding back. Saving
 * and the upload dialogs read SelectionStart and SelectionEnd, and SaveWithProgress runs the
 * encoder off the UI thread with a cancel flag.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBTypesCore;
using FBUtils;
using Microsoft.Win32;
using PrideVex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace FBRecorderUI
{
    /// <summary>
    /// The video editor shown in the videos window: plays the opened recording, selects a part of
    /// it, and saves that part as a video or a GIF, or hands it to the upload dialogs.
    /// </summary>
    public partial class VideoEditControl : UserControl
    {
        /// <summary>
        /// Looked up on each read, so it follows Application.MainWindow; it is null when that
        /// window is not a MainWindow.
        /// </summary>
        MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        App app = (App)Application.Current;

        public FBVideoListItem VideoItem { get; private set; }
        public string VideoPath { get; private set; }
        /// <summary>
        /// Created with the control and reused for every video; OpenVideo opens it and CloseVideo
        /// closes it.
        /// </summary>
        public TFBEditorCore Editor { get; private set; } = new TFBEditorCore();
        /// <summary>
        /// Plain values (seconds), so the upload dialogs can read them off the UI thread while
        /// saving.
        /// </summary>
        public double SelectionStart { get; private set; }
        public double SelectionEnd { get; private set; }

        /// <summary>
        /// The playback state is the timer itself. It is enabled only between Play and Stop, so no
        /// separate flag has to be kept in step.
        /// </summary>
        public bool IsPlaying => playTimer.IsEnabled;
        public bool IsNameEditing => edtVideoName.IsKeyboardFocused;
        public bool IsSubEditing => edtSubtitle.IsKeyboardFocused;

        /// <summary>
        /// Subtitle cues in seconds, read from the SRT file next to the video. The list is replaced
        /// on each open and edited in place through currentSubItem.
        /// </summary>
        List<SRTItemSimple> subItems = new List<SRTItemSimple>();
        /// <summary>
        /// The cue shown at the current position, or null. edtSubtitle_LostFocus writes the edited
        /// text back into it.
        /// </summary>
        SRTItemSimple currentSubItem;
        DispatcherTimer playTimer = new DispatcherTimer();
        Stopwatch playWatch = new Stopwatch();
        /// <summary>
        /// The second at which the current playback began; each tick adds the stopwatch time to it.
        /// </summary>
        double playFrom;
        /// <summary>
        /// The last shown second. Play resumes from it when it lies inside the selection.
        /// </summary>
        double position;
        /// <summary>
        /// Set around code that moves sliders, so the ValueChanged handlers ignore those moves
        /// instead of stopping playback or seeking again.
        /// </summary>
        bool updatingSliders;
        /// <summary>
        /// Volatile because the UI thread sets it while the save's progress callback reads it on
        /// the worker thread.
        /// </summary>
        volatile bool cancelSaving;

        public VideoEditControl()
        {
            InitializeComponent();
            playTimer.Tick += PlayTimer_Tick;
        }

        public static string GetSizeFormatted(long size, long unitSize)
        {
            return TFBEditorCore.GetSizeFormatted(size, unitSize);
        }

        public async Task OpenVideo(FBVideoListItem item)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Stop();
            VideoItem = item;
            VideoPath = item.RecordInfo.Path;
            edtVideoName.Text = item.RecordInfo.Title;
            // Copied to a local so the worker lambda uses the path as it was when the open began.
            var path = VideoPath;
            bool opened = await Task.Run(() => Editor.Open(path));
            // A failed open reads no subtitles and leaves an empty list.
            subItems = opened ? ReadSubtitles(Path.ChangeExtension(path, ".srt")) : new List<SRTItemSimple>();
            SelectionStart = 0;
            SelectionEnd = Editor.Duration;
            // Guarded so that the ValueChanged handlers skip these updates made by code.
            updatingSliders = true;
            // Maximum is set before the values so that Value = Duration is not coerced down to the
            // old maximum.
            sldPosition.Maximum = sldSelectionStart.Maximum = sldSelectionEnd.Maximum = Editor.Duration;
            sldSelectionStart.Value = SelectionStart;
            sldSelectionEnd.Value = SelectionEnd;
            updatingSliders = false;
            ShowFrame(0);
            UpdateUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, opened: {0}", opened);
        }

        public void CloseVideo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Stop();
            Editor.Close();
            VideoItem = null;
            VideoPath = null;
            subItems.Clear();
            imgFrame.Source = null;
            UpdateUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateUI()
        {
            btnPlay.Content = IsPlaying ? "Stop" : "Play";
            lblTime.Text = FormatTime(position) + " / " + FormatTime(Editor.Duration);
            lblSelection.Text = FormatTime(SelectionStart) + " - " + FormatTime(SelectionEnd);
            // No video, or a selection of zero length, disables play, save and upload together.
            bool hasSelection = VideoItem != null && SelectionEnd > SelectionStart;
            btnPlay.IsEnabled = btnSaveVideo.IsEnabled = btnSaveGIF.IsEnabled = hasSelection;
            btnUploadYoutube.IsEnabled = btnUploadGoogleDrive.IsEnabled = btnUploadDropbox.IsEnabled = btnUploadOneDrive.IsEnabled = hasSelection;
        }

        static string FormatTime(double seconds)
        {
            // Minutes, seconds and truncated tenths; for example, 75.25 s shows as 1:15.2.
            return TimeSpan.FromSeconds(seconds).ToString(@"m\:ss\.f");
        }

        #region Playback
        public void SwitchPlayback()
        {
            if (IsPlaying) Stop();
            else Play();
        }

        /// <summary>
        /// Plays the selection from the current position, or from its start when the position lies
        /// outside it.
        /// </summary>
        void Play()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // FPS must be positive, since the tick interval is 1 / FPS.
            if (VideoItem == null || Editor.FPS <= 0) return;
            // Example: with a selection of 2–8 s, a position of 5 plays from 5, while a position
            // of 1 or 9 plays from 2.
            playFrom = position < SelectionStart || position >= SelectionEnd ? SelectionStart : position;
            playWatch.Restart();
            // One tick per frame, so 25 FPS gives 40 ms. The frame shown is chosen by elapsed time
            // rather than by counting ticks, so late ticks skip frames instead of slowing
            // playback.
            playTimer.Interval = TimeSpan.FromSeconds(1 / Editor.FPS);
            playTimer.Start();
            UpdateUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void Stop()
        {
            playTimer.Stop();
            // The stopwatch is stopped but not reset; Play restarts it.
            playWatch.Stop();
            UpdateUI();
        }

        private void PlayTimer_Tick(object sender, EventArgs e)
        {
            // Example: with playFrom at 2 s and 1.5 s elapsed, the frame at 3.5 s is shown. Once
            // the time reaches SelectionEnd, position is pinned there, so the next Play starts
            // again from SelectionStart.
            var pos = playFrom + playWatch.Elapsed.TotalSeconds;
            if (pos >= SelectionEnd)
            {
                position = SelectionEnd;
                Stop();
                return;
            }
            ShowFrame(pos);
        }

        /// <summary>
        /// Shows the frame at the given second through the engine's media information, and the
        /// subtitle shown at that time.
        /// </summary>
        void ShowFrame(double pos)
        {
            position = pos;
            if (VideoPath != null)
            {
                var frame = TFBMediaInformationCore.GetVideoFrame(VideoPath, 0, (float)pos);
                // A null frame leaves the previous image on screen.
                if (frame != null) imgFrame.Source = frame;
            }
            // Without the guard, moving the position slider here would enter
            // sldPosition_ValueChanged and stop playback on every tick.
            updatingSliders = true;
            sldPosition.Value = pos;
            updatingSliders = false;
            // A cue covers [Start, End). When cues overlap, the first one in file order wins.
            currentSubItem = subItems.FirstOrDefault(x => x.Start <= pos && pos < x.End);
            edtSubtitle.Text = currentSubItem?.Text;
            edtSubtitle.Visibility = currentSubItem != null ? Visibility.Visible : Visibility.Collapsed;
            lblTime.Text = FormatTime(position) + " / " + FormatTime(Editor.Duration);
        }

        private void btnPlay_Click(object sender, RoutedEventArgs e)
        {
            SwitchPlayback();
        }

        private void sldPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A drag by the user stops playback and seeks to the new second.
            if (updatingSliders) return;
            Stop();
            ShowFrame(e.NewValue);
        }

        private void sldSelection_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (updatingSliders) return;
            // The start never passes the end, nor the end the start.
            updatingSliders = true;
            // Example: with the end at 8 s, dragging the start to 10 s snaps it back to 8. The
            // selection is then empty, and the Stop below disables play and save.
            if (sender == sldSelectionStart) sldSelectionStart.Value = Math.Min(e.NewValue, SelectionEnd);
            else sldSelectionEnd.Value = Math.Max(e.NewValue, SelectionStart);
            updatingSliders = false;
            SelectionStart = sldSelectionStart.Value;
            SelectionEnd = sldSelectionEnd.Value;
            Stop();
            // Shows the frame at whichever edge was moved.
            ShowFrame(sender == sldSelectionStart ? SelectionStart : SelectionEnd);
        }
        #endregion

        #region Name and subtitles
        private void edtVideoName_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape restores the stored title. Both keys then move focus to the play button,
            // which fires LostFocus and so commits the new name or drops it.
            if (e.Key == Key.Escape && VideoItem != null) edtVideoName.Text = VideoItem.RecordInfo.Title;
            if (e.Key == Key.Return || e.Key == Key.Escape) Keyboard.Focus(btnPlay);
        }

        /// <summary>
        /// A changed name renames the recording and its file, as the videos list does.
        /// </summary>
        private void edtVideoName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Names that are empty, all whitespace or unchanged are ignored.
            if (VideoItem == null || string.IsNullOrWhiteSpace(edtVideoName.Text) || edtVideoName.Text == VideoItem.RecordInfo.Title) return;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Stop();
            VideoItem.RecordInfo.Title = edtVideoName.Text;
            VideoItem.Title = VideoItem.RecordInfo.Title;
            // A failed rename is only logged; the new title is still saved to the list.
            if (!VideoItem.RecordInfo.RenameFile(VideoItem.RecordInfo.Title))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed rename file to {0}", VideoItem.RecordInfo.Title);
            }
            app.recordsList.Save(false);
            // The rename may change the path, so the editor is opened again on it, here on the UI
            // thread, unlike in OpenVideo.
            VideoPath = VideoItem.RecordInfo.Path;
            Editor.Open(VideoPath);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void edtSubtitle_LostFocus(object sender, RoutedEventArgs e)
        {
            // The edit lives only in subItems. It reaches the output through
            // GetSubItemsInSelection when saving and is not written back to the SRT file here.
            if (currentSubItem != null) currentSubItem.Text = edtSubtitle.Text;
        }

        /// <summary>
        /// The subtitles kept next to the video as an SRT file; none when there is no such file.
        /// </summary>
        static List<SRTItemSimple> ReadSubtitles(string srtPath)
        {
            var items = new List<SRTItemSimple>();
            if (!File.Exists(srtPath)) return items;
            var lines = File.ReadAllLines(srtPath);
            for (int i = 0; i < lines.Length; i++)
            {
                // A cue header is any line holding exactly one "-->". Index lines and blank lines
                // fail this test and are skipped.
                var times = lines[i].Split(new[] { "-->" }, StringSplitOptions.None);
                if (times.Length != 2) continue;
                // SRT writes milliseconds after a comma, as in 00:01:02,500. Putting a dot there
                // lets TimeSpan.Parse read it, giving 62.5 s.
                var item = new SRTItemSimple
                {
                    Start = TimeSpan.Parse(times[0].Trim().Replace(',', '.')).TotalSeconds,
                    End = TimeSpan.Parse(times[1].Trim().Replace(',', '.')).TotalSeconds
                };
                var text = new List<string>();
                while (i + 1 < lines.Length && lines[i + 1].Trim().Length > 0) text.Add(lines[++i]);
                item.Text = string.Join("\n", text);
                items.Add(item);
            }
            return items;
        }

        public SRTItemSimple[] GetSubItemsInSelection()
        {
            // Keeps every cue that overlaps the selection at all, including cues cut by its edges:
            // with a selection of 2–8 s, a cue at 7–9 s is kept.
            return subItems.Where(x => x.End > SelectionStart && x.Start < SelectionEnd).ToArray();
        }
        #endregion

        #region Save
        /// <summary>
        /// Saves the selection to path, in the container its extension names, with the given
        /// encoder; with hasSubtitles the subtitle images generated for the selection are drawn
        /// into it.
        /// </summary>
        public bool SaveVideoAsNoUI(string path, TVideoEncoderInfoCore encoder, bool hasSubtitles, TProgressorEvent progress)
        {
            // Unlike the save buttons, this runs on the calling thread, with no progress panel and
            // no cleanup.
            return Editor.SaveMovie(path, encoder, SelectionStart, SelectionEnd, hasSubtitles, progress);
        }

        /// <summary>
        /// Runs save on a worker thread behind the progress panel, with the selection's subtitles
        /// laid over; a failed or cancelled save leaves no file.
        /// </summary>
        async Task<bool> SaveWithProgress(string path, Func<bool, TProgressorEvent, bool> save)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, {0}", path);
            Stop();
            cancelSaving = false;
            lblSaving.Text = Properties.Resources.Saving_video_d;
            pbSaving.Value = 0;
            gridSaving.Visibility = Visibility.Visible;
            // The subtitle images are made before the save and deleted after it, whether or not it
            // succeeded. The save is asked to draw subtitles only when at least one image was
            // made.
            var srtImages = Editor.GenerateSubtitleImages(GetSubItemsInSelection(), SelectionStart, SelectionEnd);
            TProgressorEvent progress = (current, total) => {
                // The callback runs on the worker, so the bar is set through the dispatcher, as a
                // fraction such as 30 of 120 = 0.25. Returning false once cancel is pressed tells
                // the engine to stop.
                Dispatcher.BeginInvoke((Action)(() => { pbSaving.Value = total > 0 ? (double)current / total : 0; }));
                return !cancelSaving;
            };
            bool saved = await Task.Run(() => save(srtImages.Length > 0, progress));
            Editor.DeleteSubtitlesImages(srtImages);
            Editor.Refresh();
            gridSaving.Visibility = Visibility.Collapsed;
            if (!saved)
            {
                // Any partial file is deleted; the error dialog is skipped when the user
                // cancelled.
                BBUtils.TryDeleteFile(path);
                if (!cancelSaving)
                {
                    BBDialog.Show(Properties.Resources.Failed_saving_file, Window.GetWindow(this).Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, Window.GetWindow(this));
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", saved);
            return saved;
        }

        private void btnCancelSaving_Click(object sender, RoutedEventArgs e)
        {
            cancelSaving = true;
        }

        private async void btnSaveVideo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Stop();
            var dlg = new SaveVideoDialog(Window.GetWindow(this), VideoItem.RecordInfo);
            if (dlg.ShowDialog() == true)
            {
                // Any format other than WMV, AVI or MKV gets .mp4.
                string ext = dlg.Format == TFBVideoAudioExportTypeCore.fbWMVType ? ".wmv"
                    : dlg.Format == TFBVideoAudioExportTypeCore.fbAVIType ? ".avi"
                    : dlg.Format == TFBVideoAudioExportTypeCore.fbMKVType ? ".mkv" : ".mp4";
                var sfd = new SaveFileDialog { FileName = VideoItem.RecordInfo.Title + ext, DefaultExt = ext, Filter = ext.Substring(1).ToUpper() + "|*" + ext };
                if (sfd.ShowDialog(Window.GetWindow(this)) == true)
                {
                    var encoder = mainWindow.GetPreferredH264Encoder();
                    var id = VideoItem.RecordInfo.Id;
                    // Worked out before saving: true when either edge was moved in, so 0–60 of a
                    // 60 s video is false and 5–60 is true.
                    bool clipped = SelectionStart > 0 || SelectionEnd < Editor.Duration;
                    if (await SaveWithProgress(sfd.FileName, (hasSubtitles, progress) => Editor.SaveMovie(sfd.FileName, encoder, SelectionStart, SelectionEnd, hasSubtitles, progress)))
                    {
                        // Statistics are recorded only after a successful save.
                        app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatMP4ExportCount(id));
                        app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatClipped(id, clipped));
                        app.fbStats.AddUsageStat(UsageStatAction.MP4Export);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private async void btnSaveGIF_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Stop();
            // The dialog is given the length of the selection in seconds.
            var dlg = new SaveGIFDialog(Window.GetWindow(this), VideoItem.RecordInfo, SelectionEnd - SelectionStart);
            if (dlg.ShowDialog() == true)
            {
                var sfd = new SaveFileDialog { FileName = VideoItem.RecordInfo.Title + ".gif", DefaultExt = ".gif", Filter = "GIF|*.gif" };
                if (sfd.ShowDialog(Window.GetWindow(this)) == true)
                {
                    await SaveWithProgress(sfd.FileName, (hasSubtitles, progress) => Editor.SaveGIF(sfd.FileName, dlg.FormatResolution, dlg.FormatFPS, SelectionStart, SelectionEnd, hasSubtitles, progress));
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion


        #region Upload
        private void btnUploadYoutube_Click(object sender, RoutedEventArgs e)
        {
            Stop();
            // Playback is stopped before each modal upload dialog, and the dialog is given this
            // control.
            new UploadYoutubeDialog(this).ShowDialog();
        }

        private void btnUploadGoogleDrive_Click(object sender, RoutedEventArgs e)
        {
            Stop();
            new UploadGoogleDriveDialog(this).ShowDialog();
        }

        private void btnUploadDropbox_Click(object sender, RoutedEventArgs e)
        {
            Stop();
            new UploadDropboxDialog(this).ShowDialog();
        }

        private void btnUploadOneDrive_Click(object sender, RoutedEventArgs e)
        {
            Stop();
            new UploadOneDriveDialog(this).ShowDialog();
        }
        #endregion

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            (Window.GetWindow(this) as VideosWindow)?.StopEditVideo(true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
