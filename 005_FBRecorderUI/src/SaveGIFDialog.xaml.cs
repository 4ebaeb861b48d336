/*
 * Dialog that offers GIF export presets, limited by the source video's height, and returns the
 * chosen height and frame rate. The constructor builds a table of four (height, fps) pairs indexed
 * by GIFFormat and labels the radio buttons from it. It then preselects the last choice, which is
 * kept in a static field shared by all instances, stepping down to the next lower preset when that
 * one is hidden. On save, the checked button updates the static field, and FormatResolution and
 * FormatFPS are read from the table.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace FBRecorderUI
{
    public partial class SaveGIFDialog : BBDialogBase
    {
        #region Types
        public enum GIFFormat
        {
            Low = 0,
            Medium = 1,
            High = 2,
            Original = 3
        }
        #endregion Types
        #region Properties
        MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        public int FormatResolution { get; private set; }
        public int FormatFPS { get; private set; }
        #endregion

        #region Fields
        Tuple<int, int>[] GIFFormats;
        App app = (App)Application.Current;
        /// <summary>
        /// Kept across dialog instances, so each new dialog opens on the previous choice.
        /// </summary>
        static GIFFormat LastGIFFormat = GIFFormat.Medium;
        #endregion Fields
        #region Constructor
        public SaveGIFDialog(Window owner, FBRecordInfo recInfo, double duration)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            Owner = owner;

            // set radio buttons availability based on source video resolution
            if (recInfo.Height >= 480) rbMedium.Visibility = Visibility.Visible;
            // The High and Original presets never both show: a source 720 or more high offers
            // High, and a shorter one offers Original instead. For example, a 600-high source
            // shows Medium and Original.
            if (recInfo.Height >= 720) rbHigh.Visibility = Visibility.Visible;
            else rbOriginal.Visibility = Visibility.Visible;

            pnlLargeGIF.Visibility = duration > 10 ? Visibility.Visible : Visibility.Collapsed;

            // 0 = use source fps
            GIFFormats = new Tuple<int, int>[] { new Tuple<int, int>(360, recInfo.FPS < 10 ? 0 : 10),
                                                new Tuple<int, int>(480, recInfo.FPS < 15 ? 0 : 15) ,
                                                new Tuple<int, int>(720, recInfo.FPS < 20 ? 0 : 20) ,
                                                new Tuple<int, int>(recInfo.Height, 0) };

            // A table fps of 0 means the source rate is kept, so the label shows the source fps
            // instead. For example, a 12 fps source labels Low at 10 and Medium at 12, because 12
            // is below 15.
            rbLow.Content = string.Format(Properties.Resources.GIF_format_low, GIFFormats[0].Item1, GIFFormats[0].Item2 > 0 ? GIFFormats[0].Item2 : (int)recInfo.FPS);
            rbMedium.Content = string.Format(Properties.Resources.GIF_format_medium, GIFFormats[1].Item1, GIFFormats[1].Item2 > 0 ? GIFFormats[1].Item2 : (int)recInfo.FPS);
            rbHigh.Content = string.Format(Properties.Resources.GIF_format_high, GIFFormats[2].Item1, GIFFormats[2].Item2 > 0 ? GIFFormats[2].Item2 : (int)recInfo.FPS);
            rbOriginal.Content = string.Format(Properties.Resources.GIF_format_original, GIFFormats[3].Item1, GIFFormats[3].Item2 > 0 ? GIFFormats[3].Item2 : (int)recInfo.FPS);

            // restore last choice
            if (LastGIFFormat == GIFFormat.Original)
            {
                if(rbOriginal.Visibility == Visibility.Visible)
                    rbOriginal.IsChecked = true;
                else LastGIFFormat = GIFFormat.High;
            }
                
            // These checks run from highest to lowest, so a step-down set in one block is handled
            // by the next. For example, Original on a 1080 source falls to High, which is visible
            // and gets checked. Low has no visibility check and is the last fallback. A step-down
            // also rewrites the static field, even if the dialog is later cancelled.
            if (LastGIFFormat == GIFFormat.High)
            {
                if (rbHigh.Visibility == Visibility.Visible)
                    rbHigh.IsChecked = true;
                else LastGIFFormat = GIFFormat.Medium;
            }
                
            if (LastGIFFormat == GIFFormat.Medium)
            {
                if (rbMedium.Visibility == Visibility.Visible)
                    rbMedium.IsChecked = true;
                else LastGIFFormat = GIFFormat.Low;
            }
            
            if (LastGIFFormat == GIFFormat.Low)
                rbLow.IsChecked = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Closes the window without setting DialogResult.
            btnClose.Click += (sender, e) => { this.Close(); };
        }
        #endregion Constructor

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cancelling leaves LastGIFFormat unchanged.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (rbLow.IsChecked == true) LastGIFFormat = GIFFormat.Low;
            if (rbMedium.IsChecked == true) LastGIFFormat = GIFFormat.Medium;
            if (rbHigh.IsChecked == true) LastGIFFormat = GIFFormat.High;
            if (rbOriginal.IsChecked == true) LastGIFFormat = GIFFormat.Original;

            // The enum values 0 to 3 match the table order, so the cast indexes the matching
            // preset. If no button is checked, the previous LastGIFFormat is used.
            FormatResolution = GIFFormats[(int)LastGIFFormat].Item1;
            FormatFPS = GIFFormats[(int)LastGIFFormat].Item2;

            DialogResult = true;
        }
    }
}
