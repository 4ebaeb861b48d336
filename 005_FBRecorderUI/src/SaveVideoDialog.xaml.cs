/*
 * Dialog that chooses a video export format among MP4, WMV, AVI and MKV. A static field remembers
 * the last saved format across instances; it starts as MP4 and decides which radio button the
 * constructor checks. After save, the choice is exposed through Format.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBTypesCore;
using FBUtils;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace FBRecorderUI
{
    public partial class SaveVideoDialog : BBDialogBase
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
        public TFBVideoAudioExportTypeCore Format {get;private set;}
        #endregion

        #region Fields
        App app = (App)Application.Current;
        /// <summary>
        /// Shared by all instances, so the next dialog preselects the last saved format.
        /// </summary>
        static TFBVideoAudioExportTypeCore LastFormat = TFBVideoAudioExportTypeCore.fbMP4Type;
        #endregion Fields
        #region Constructor
        public SaveVideoDialog(Window owner, FBRecordInfo recInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Owner = owner;

            // set values
            if (LastFormat == TFBVideoAudioExportTypeCore.fbMP4Type) this.rbMP4.IsChecked = true;
            // Exactly one of these matches the stored value, so only that button starts checked.
            if (LastFormat == TFBVideoAudioExportTypeCore.fbWMVType) this.rbWMV.IsChecked = true;
            if (LastFormat == TFBVideoAudioExportTypeCore.fbAVIType) this.rbAVI.IsChecked = true;
            if (LastFormat == TFBVideoAudioExportTypeCore.fbMKVType) this.rbMKV.IsChecked = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += (sender, e) => { this.Close(); };
        }
        #endregion Constructor

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling leaves LastFormat untouched.
            DialogResult = false;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // If no button is checked, Format keeps its current value, and that value is what gets
            // stored.
            if(rbMP4.IsChecked == true) Format = TFBVideoAudioExportTypeCore.fbMP4Type;
            if (rbWMV.IsChecked == true) Format = TFBVideoAudioExportTypeCore.fbWMVType;
            if (rbAVI.IsChecked == true) Format = TFBVideoAudioExportTypeCore.fbAVIType;
            if (rbMKV.IsChecked == true) Format = TFBVideoAudioExportTypeCore.fbMKVType;
            // Saved only here, on Save, so the next dialog reopens on this format.
            LastFormat = Format;
            this.DialogResult = true;
        }
    }
}
