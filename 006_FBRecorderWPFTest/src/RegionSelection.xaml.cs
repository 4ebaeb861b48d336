/*
 * Lets the user mark a recording region on one screen and tracks the recording state for the
 * Record button. SetScreenAndRect must run before GetRect, because both read the screen that it
 * stores. Positions are kept as canvas coordinates in WPF units and are turned back into screen
 * pixels only when read. Dragging is blocked while recording, and the owner sets IsRecording to
 * switch the button between its two events.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using PrideVex;
using BBLogLibraryCore;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// Covers one screen; the user drags the region to record. The Record button raises
    /// StartRecord, and while recording it reads Stop and raises StopRecord. GetRect gives the
    /// region in screen pixels.
    /// </summary>
    public partial class RegionSelection : Window
    {
        public event RoutedEventHandler StartRecord;
        public event RoutedEventHandler StopRecord;

        /// <summary>
        /// Set by SetScreenAndRect; GetRect uses it both to convert back to pixels and to add the
        /// screen's origin.
        /// </summary>
        private System.Windows.Forms.Screen pScreen;
        private Point pDragStart;
        private bool bDragging = false;
        private bool bIsRecording = false;

        public RegionSelection(Window pOwner)
        {
            InitializeComponent();
            Owner = pOwner;
        }

        public bool IsRecordEnabled
        {
            // While recording, the button counts as enabled, so Stop stays available whatever
            // value the owner sets.
            get { return btnRecord.IsEnabled || bIsRecording; }
            set { btnRecord.IsEnabled = value || bIsRecording; }
        }

        public bool IsRecording
        {
            get { return bIsRecording; }
            set
            {
                bIsRecording = value;
                btnRecord.Content = value ? "Stop" : "Record";
                // Every state change re-enables the button, undoing any earlier IsRecordEnabled =
                // false.
                btnRecord.IsEnabled = true;
            }
        }

        /// <summary>
        /// Places the window over the screen. Without a rectangle the selection is the middle
        /// half of the screen.
        /// </summary>
        public void SetScreenAndRect(System.Windows.Forms.Screen pScreen, Rect? rect)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.pScreen = pScreen;
            // Screen bounds are in physical pixels and in absolute desktop coordinates.
            Rect pBounds = new Rect(pScreen.Bounds.X, pScreen.Bounds.Y, pScreen.Bounds.Width, pScreen.Bounds.Height);
            Rect pWindow = BBUtils.PixelsToWPF(pScreen, pBounds);
            Left = pWindow.X;
            Top = pWindow.Y;
            Width = pWindow.Width;
            Height = pWindow.Height;

            // Default example: for a 1920x1080 screen at (1920, 0), the selection is (2400, 270,
            // 960, 540) in desktop pixels.
            Rect pSelection = rect ?? new Rect(pBounds.X + pBounds.Width / 4, pBounds.Y + pBounds.Height / 4, pBounds.Width / 2, pBounds.Height / 2);
            // Moves the selection into window coordinates; the example becomes (480, 270, 960,
            // 540) before conversion to WPF units.
            pSelection.Offset(-pBounds.X, -pBounds.Y);
            ShowSelection(BBUtils.PixelsToWPF(pScreen, pSelection));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The selected region in screen pixels, rounded to whole pixels.
        /// </summary>
        public Rect GetRect()
        {
            Rect pSelection = new Rect(System.Windows.Controls.Canvas.GetLeft(rectSelection), System.Windows.Controls.Canvas.GetTop(rectSelection), rectSelection.Width, rectSelection.Height);
            Rect pPixels = BBUtils.WPFToPixels(pScreen, pSelection);
            // Reverses SetScreenAndRect: WPF units go back to pixels, are rounded, and are shifted
            // by the screen origin, so the example region comes back as (2400, 270, 960, 540).
            return new Rect(Math.Round(pPixels.X) + pScreen.Bounds.X, Math.Round(pPixels.Y) + pScreen.Bounds.Y, Math.Round(pPixels.Width), Math.Round(pPixels.Height));
        }

        private void ShowSelection(Rect pSelection)
        {
            System.Windows.Controls.Canvas.SetLeft(rectSelection, pSelection.X);
            System.Windows.Controls.Canvas.SetTop(rectSelection, pSelection.Y);
            rectSelection.Width = pSelection.Width;
            rectSelection.Height = pSelection.Height;
            rectSelection.Visibility = Visibility.Visible;
        }

        private void canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The region stays as it is while recording.
            if (bIsRecording)
                return;
            pDragStart = e.GetPosition(canvas);
            bDragging = true;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming even when the
            // pointer leaves the canvas.
            canvas.CaptureMouse();
        }

        private void canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (bDragging)
                ShowSelection(new Rect(pDragStart, e.GetPosition(canvas)));
        }

        private void canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (bDragging)
            {
                bDragging = false;
                canvas.ReleaseMouseCapture();
            }
        }

        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (bIsRecording)
                StopRecord?.Invoke(this, e);
            else
                StartRecord?.Invoke(this, e);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape is ignored while recording, so the window cannot be closed this way during a
            // recording.
            if (e.Key == Key.Escape && !bIsRecording)
                Close();
        }
    }
}
