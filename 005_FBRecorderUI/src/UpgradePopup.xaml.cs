/*
 * Upgrade popup that returns true on Continue and false from its close button. Go Unlimited asks
 * the main window to open the upgrade link and leaves the popup open.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBRecorderUI.Properties;
using System.Windows;

namespace FBRecorderUI
{
    public partial class UpgradePopup : BBDialogBase
    {
        public MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        App app = (App)Application.Current;
        public UpgradePopup()
        {
            InitializeComponent();
            // The note is replaced only when the license is not limited for HD video.
            if (!app.IsLicenseLimitedFor(FBLimitation.HDVideo))
                lblNote.Text = Properties.Resources.Record_PC_sounds_Record_Time_Limit;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += (sender, e) =>
            {
                DialogResult = false;
            };
        }
        private void btnGoUnlimited_Click(object sender, RoutedEventArgs e)
        {
            // Does not set DialogResult, so the popup stays open.
            mainWindow.GoToUpgradeLink("fb6popup");
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
