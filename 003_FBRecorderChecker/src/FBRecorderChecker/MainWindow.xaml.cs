/*
 * Modal dialog that collects an email address and a text message and hands them back through the
 * static Show method. The OK button is enabled only while the email field holds a valid address,
 * Cancel and the close button return false, and a link opens a help article in the current
 * interface language.
 */
namespace FBRecorderChecker
{
    using System.Windows;
    using System.Windows.Input;
    using BBCustomControlsNew;
    using System.Windows.Controls;
    using PrideVex;
    using FBUtils;

    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : BBDialogBase
    {
        /// <summary>
        /// Falls back to "EN" when the app settings hold no culture and lowercases the result, so
        /// an unset culture yields "en" for use as a URL path segment.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                var language = ((App)Application.Current).commonSettings.LocalizationCulture;
                if (string.IsNullOrEmpty(language)) language = "EN";
                return language.ToLower();
            }
        }

        public MainWindow()
        {
            InitializeComponent();
            this.BaseOptions.Topmost = true;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Closing through this button returns false, the same as Cancel, so Show reports no
            // input.
            this.btnClose.Click += (s, e) =>
            {
                DialogResult = false;
            };
        }

        public static bool Show(out string Email, out string Text)
        {
            Email = "";
            Text = "";
            MainWindow request = new MainWindow();
            // Blocks until a button sets DialogResult; Email and Text stay empty unless OK was
            // pressed.
            bool result = request.ShowDialog().Value;
            if (result)
            {
                Email = request.edtEmail.Text;
                Text = request.edtText.Text;
            }
            return result; // DialogResult == true
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Run_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBUtils.NavigateWeb(FBConst.HelpUrl + "/l/" + CurrentLanguage + "/article/8hsnh2ysem");
        }

        private void edtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
           btnOk.IsEnabled = !string.IsNullOrWhiteSpace(edtEmail.Text) && BBUtils.IsValidEmail(edtEmail.Text);
        }
    }
}
