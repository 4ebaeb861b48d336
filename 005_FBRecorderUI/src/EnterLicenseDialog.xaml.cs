/*
 * A modal dialog that accepts a license key, typed in or read from a file, checks it and, when it
 * is accepted, updates the application's license. Both input paths go through SaveLicense.
 * SaveLicense first runs the local CheckLicense. If that passes, CheckAndUpdateLicense asks the
 * server. Any failure shows an error message through ShowLicenseErrorMessage and leaves the dialog
 * open. DialogResult becomes true only when both checks pass, which closes the dialog and makes
 * the static Show return true.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBTypesCore;
using FBUtils;
using Microsoft.Win32;

namespace FBRecorderUI
{
	public partial class EnterLicenseDialog : BBDialogBase
	{
		/// <summary>
		/// Resolved on every access, so it is null when the application's main window is not a
		/// MainWindow. It is only used for message-box titles.
		/// </summary>
		private MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } }
		private App app = (App)Application.Current;

		public EnterLicenseDialog(Window owner)
		{
			InitializeComponent();
			Owner=owner;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Subscribed after the base template is applied, so the close button reuses the cancel
			// handler. It closes without setting DialogResult, which makes Show return false.
			btnClose.Click+=btnCancel_Click;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			Close();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void edtLicenseKey_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// OK is usable only while the key has some non-whitespace text; for example, "   "
			// disables it.
			btnOk.IsEnabled=!string.IsNullOrWhiteSpace(edtLicenseKey.Text);
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// On failure the error has already been shown, so DialogResult stays unset and the
			// user can try again.
			if(SaveLicense(edtLicenseKey.Text, false))
				DialogResult=true;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private bool SaveLicense(string license, bool isLicenseFile)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			string licenseKey;
			bool isOfflineLicense;
			// This check supplies the key and the offline flag that the server check needs. When
			// it fails, the server is not contacted.
			bool valid=CDSLicense.CheckLicense(license, out licenseKey, out isOfflineLicense);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Check license returned {0}", valid);
			if(valid)
				valid=CheckAndUpdateLicense(licenseKey, isOfflineLicense, isLicenseFile);
			else
				CDSLicense.ShowLicenseErrorMessage(this, CDSLicense.VerifyLicenseResult.Invalid, null, true, isLicenseFile);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", valid);
			return valid;
		}

		private bool CheckAndUpdateLicense(string licenseKey, bool isOfflineLicense, bool isLicenseFile)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			LicenceData licenseData;
			ExtraLicenceDetails extraLicenseDetails;
			CDSLicense.VerifyLicenseResult res=CDSLicense.CheckLicenseOnServer(licenseKey, isOfflineLicense, out licenseData, out extraLicenseDetails);
			// Keys are compared after UnformatLicenseKey, so the current key in another format is
			// not treated as new and is not saved again.
			if(res==CDSLicense.VerifyLicenseResult.Valid)
			{
				// Save/update license if user provided a new license key or
				// license was valid from license file
				if(isOfflineLicense || CDSLicense.UnformatLicenseKey(licenseKey)!=CDSLicense.UnformatLicenseKey(app.LicenseDetails?.LicenceInfo?.Key))
				{
					// Captured before UpdateLicense changes the status, so the message can tell a
					// changed license (previously Valid) from a first unlock.
					RegSysLicenceStatus oldStatus=app.LicenseStatus;
					app.UpdateLicense(licenseData, extraLicenseDetails, true);
					// Show dialog box if user has changed license (or unlocked/activated first time).
					BBDialog.Show(oldStatus==RegSysLicenceStatus.Valid? Properties.Resources.Thanks_Youve_changed_the_license : Properties.Resources.Thanks_Flashback_is_unlocked, mainWindow.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Info, this);
				}
				// Checked after any update, so the full-license message setting is turned off
				// whenever the status ends up Valid, even if the same key was entered again.
				if(app.LicenseStatus==RegSysLicenceStatus.Valid)
					app.commonSettings.MessageOnFullLicense=false;
			}
			else
			{
				CDSLicense.ShowLicenseErrorMessage(this, res, licenseData, true, isLicenseFile);
			}
			bool valid=res==CDSLicense.VerifyLicenseResult.Valid;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", valid);
			return valid;
		}

		private void Run_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{	// Open license file from disk
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			var ofd=new OpenFileDialog();
			ofd.Title=Properties.Resources.Select_license_file;
			ofd.Filter=Properties.Resources.License_file_filter;
			if(ofd.ShowDialog()==true)
			{
				try
				{
					// The catch below covers read errors and also anything thrown inside
					// SaveLicense. Both show the same "failed reading file" message.
					var content=File.ReadAllText(ofd.FileName);
					if(SaveLicense(content, true))
						DialogResult=true;
				}
				catch
				{
					BBDialog.Show(Properties.Resources.Failed_reading_file, mainWindow.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
				}
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// A non-empty licenseKey only switches the header and the OK button text; the key itself
		/// is not put into the text box.
		/// </summary>
		public static bool Show(Window owner, string licenseKey)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			var dlg=new EnterLicenseDialog(owner);
			if(!string.IsNullOrEmpty(licenseKey))
			{	// Change headline if license was not valid
				dlg.lblHeader.Text=Properties.Resources.Enter_your_license_key;
				dlg.btnOk.Content=Properties.Resources.OK;
			}
			bool ret=dlg.ShowDialog()==true;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);
			return ret;
		}
	}
}
