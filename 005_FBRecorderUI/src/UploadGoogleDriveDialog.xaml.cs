/*
 * Exports the selected part of an edited video to a temporary file and uploads it to Google Drive
 * from a WPF dialog. A private Stage value holds the dialog state: each handler sets it and calls
 * UpdateUI, which shows the grids for that stage. Sign-in runs a browser auth flow and stores the
 * tokens in app.secureSettings, and Init checks them by fetching user info. Uploading runs
 * PrepareVideo to save the file, then DoUpload passes it to UploadVideo, which sends it in chunks
 * through a resumable session kept for retries. Background work runs on Task.Run and returns to
 * the UI thread through Dispatcher.Invoke, and closing the dialog cancels it through a shared
 * cancellationTokenSource.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using FBEditorCore;
using BBLogLibraryCore;
using PrideVex;
using System.IO;
using FBUtils;
using System.Windows.Media.Animation;
using PrideVex.Social;
using BBCustomControlsNew;
using System.Runtime.CompilerServices;
using FBRecorderUI.Properties;
using FBTypesCore;

namespace FBRecorderUI
{
	/// <summary>
	/// Interaction logic for UploadGoogleDriveDialog.xaml
	/// </summary>
	public partial class UploadGoogleDriveDialog : BBDialogBase
	{
		/// <summary>
		/// Source of the video path, the selection and the save routine used for export; its window
		/// also becomes the dialog owner.
		/// </summary>
		private VideoEditControl videoEditControl;

		/// <summary>
		/// UpdateUI maps each value to visible grids; the two retry stages keep the dialog open
		/// after a connection error instead of closing it.
		/// </summary>
		private enum Stage
		{
			Connect,
			Connecting,
			Init,
			InitRetry,
			Main,
			SavingVideo,
			Uploading,
			UploadingRetry,
			Complete
		}

		private Stage stage = Stage.Connect;

		/// <summary>
		/// StartAuthWithBrowser, PrepareVideo and UploadVideo each replace this with a new source,
		/// so CancelToken reaches only the operation started last.
		/// </summary>
		private System.Threading.CancellationTokenSource cancellationTokenSource;

		/// <summary>
		/// Set by UploadVideo before any network call, so a retry can resend the same file and
		/// DeleteTempFile can remove it.
		/// </summary>
		private string uploadFilePath = null;

		/// <summary>
		/// Kept between calls when DoUpload passes clearSession false, so a retry resumes from the
		/// last confirmed offset instead of starting over.
		/// </summary>
		private VideoUploadSession uploadSession = null;

		/// <summary>
		/// Drive file returned by FinishVideoUploadDrive; its webViewLink is shown in the Complete
		/// stage.
		/// </summary>
		private GoogleDriveFile uploadFileInfo = null;

		/// <summary>
		/// Written on the upload worker thread and read in the Dispatcher callback of DoUpload;
		/// true selects UploadingRetry and keeps the temp file.
		/// </summary>
		private bool uploadConnectionError = false;

		private MainWindow mainWindow
		{
			get
			{
				return Application.Current.MainWindow as MainWindow;
			}
		}

		/// <summary>
		/// Looked up from the edit control's visual tree on each access; the cast gives null if
		/// that window is not a VideosWindow.
		/// </summary>
		private VideosWindow videosWindow
		{
			get
			{
				return Window.GetWindow(videoEditControl) as VideosWindow;
			}
		}

		private App app = (App)Application.Current;

		public UploadGoogleDriveDialog(VideoEditControl videoEditControl)
		{
			InitializeComponent();
			this.videoEditControl = videoEditControl;
			// The owner is set before Init so the dialog is tied to the videos window; Init then
			// picks Connect or Init from the stored token.
			this.Owner = videosWindow;

			Init();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// The template's close button goes through the same path as Cancel. Every close then
			// reaches BBDialogBase_Closing, which cancels work and removes the temp file.
			btnClose.Click += (object sender, RoutedEventArgs e) => btnCancel_Click(sender, e);
		}

		private void BBDialogBase_Closing(object sender, CancelEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Cancelling before deleting asks a running save or upload to stop before its file is
			// removed.
			CancelToken();
			DeleteTempFile();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void DeleteTempFile()
		{
			try
			{
				// File.Exists returns false for a null path, so nothing happens before an upload
				// has started; any delete error is ignored.
				if (File.Exists(uploadFilePath))
				{
					File.Delete(uploadFilePath);
				}
			}
			catch
			{
				// ignored
			}
		}

		private void UpdateUI()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Two top-level panels: gridUploading covers saving, uploading, retry and completion,
			// and gridMain covers connect, init and options.
			bool savingUpload = stage == Stage.SavingVideo || stage == Stage.Uploading || stage == Stage.UploadingRetry || stage == Stage.Complete;
			gridMain.Visibility = !savingUpload ? Visibility.Visible : Visibility.Collapsed;
			gridUploading.Visibility = savingUpload ? Visibility.Visible : Visibility.Collapsed;

			// Inner grids use Hidden, which keeps reserving their layout space while they are not
			// shown.
			gridInit.Visibility = stage == Stage.Init ? Visibility.Visible : Visibility.Hidden;
			gridConnect.Visibility = stage == Stage.Connect ? Visibility.Visible : Visibility.Hidden;
			gridConnecting.Visibility = stage == Stage.Connecting ? Visibility.Visible : Visibility.Hidden;
			gridInitRetry.Visibility = stage == Stage.InitRetry ? Visibility.Visible : Visibility.Hidden;
			gridOptions.Visibility = stage == Stage.Main ? Visibility.Visible : Visibility.Hidden;
			gridProgress.Visibility = stage == Stage.SavingVideo || stage == Stage.Uploading ? Visibility.Visible : Visibility.Hidden;
			gridUploadingRetry.Visibility = stage == Stage.UploadingRetry ? Visibility.Visible : Visibility.Hidden;
			gridComplete.Visibility = stage == Stage.Complete ? Visibility.Visible : Visibility.Collapsed;

			// Each save or upload starts with the bar at zero; the Uploading stage clears the size
			// text, which UploadVideo fills in per chunk.
			switch (stage)
			{
				case Stage.SavingVideo:
					lblUpload.Text = Properties.Resources.Saving_video_d;
					// The title shows the source video's file name, not the temporary file's.
					lblVideoTitle.Text = Path.GetFileName(videoEditControl.VideoPath);
					lblProgressSize.Visibility = Visibility.Collapsed;
					pbProgress.Value = 0;
					break;
				case Stage.Uploading:
					lblUpload.Text = Properties.Resources.Uploading_d;
					lblProgressSize.Text = "";
					lblProgressSize.Visibility = Visibility.Visible;
					pbProgress.Value = 0;
					break;
				case Stage.Complete:
					lblUploadVideoUrl.Text = uploadFileInfo != null ? uploadFileInfo.webViewLink : "";
					break;
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			this.Close();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}
		private void btnConnect_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			StartAuthWithBrowser();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void StartAuthWithBrowser()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// New source for this sign-in, so closing the dialog while the browser flow is pending
			// cancels AuthenticateInBrowser.
			cancellationTokenSource = new System.Threading.CancellationTokenSource();

			stage = Stage.Connecting;
			UpdateUI();
			AuthInBrowserData authData = GoogleClient.CreateAuthData(FBUtils.FBConst.FBGoogleClientId,
											   new string[]{
												   "openid",
												   "https://www.googleapis.com/auth/userinfo.profile",
												   "https://www.googleapis.com/auth/userinfo.email",
												   "https://www.googleapis.com/auth/drive.file"
											   });
			// The authorization URL is shown so the user can copy it with btnCopyUrl.
			edtConnectUrl.Text = authData.url;

			// The wait for the browser flow runs off the UI thread; the continuation returns
			// through Dispatcher.Invoke because it changes settings and controls.
			Task.Run(() =>
			{
				return GoogleClient.AuthenticateInBrowser(FBUtils.FBConst.FBGoogleClientId, FBUtils.FBConst.FBGoogleClientSecret, FBUtils.FBConst.PrimeUrl + "/google-auth-success/", authData, cancellationTokenSource.Token).Result;
			}).ContinueWith(t =>
			{
				Dispatcher.Invoke(() =>
				{
					// A null result leaves any earlier stored token in place; only when no token
					// exists at all does the dialog go back to Connect.
					if (t.Result != null)
					{
						app.secureSettings.GoogleDriveAuth = new FBAuthToken { Access = t.Result.AccessToken, Refresh = t.Result.RefreshToken };
						app.secureSettings.Save(BBHardwareId.Value.ToString());
					}
					// Brings the dialog to the front again after the user has been in the browser.
					Activate();
					if (app.secureSettings.GoogleDriveAuth != null)
					{
						Init();
					}
					else
					{
						stage = Stage.Connect;
						UpdateUI();
					}
				});
			}).ConfigureAwait(false);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void CancelToken()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Cancel();
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void Init()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// With no stored token the user must sign in; otherwise the token is checked by
			// fetching user info on a worker thread.
			if (app.secureSettings.GoogleDriveAuth == null)
			{
				stage = Stage.Connect;
				UpdateUI();
			}
			else
			{
				stage = Stage.Init;
				UpdateUI();
				bool connectionError = false;
				Task.Run(() =>
				{
					using (var client = new GoogleClient())
					{
						// If the client renews the tokens during the call, the new pair is saved
						// so later calls and later sessions use it.
						client.AuthUpdateEvent += (sender, e) =>
						{
							if (client.AuthResult != null)
							{
								app.secureSettings.GoogleDriveAuth = new FBAuthToken { Access = client.AccessToken, Refresh = client.RefreshToken };
								app.secureSettings.Save(BBHardwareId.Value.ToString());
							}
						};
						return client.GetUserInfo(FBUtils.FBConst.FBGoogleClientId, FBUtils.FBConst.FBGoogleClientSecret, app.secureSettings.GoogleDriveAuth.Access);
					}
				}).ContinueWith(t =>
				{
					Dispatcher.Invoke(() =>
					{
						// User info means the token works and the options stage opens; a null
						// result falls back to InitRetry or Connect depending on connectionError.
						if (t.Result != null)
						{
							UpdateUserInfo(t.Result);
							stage = Stage.Main;
						}
						else
						{
							if (connectionError)
								stage = Stage.InitRetry;
							else
								stage = Stage.Connect;
						}
						UpdateUI();
					});
				}).ConfigureAwait(false);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void UpdateUserInfo(UserInfoResult userInfo)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Picture loading errors, such as a null or malformed URL, are logged and skipped so
			// the account name is still shown.
			try
			{
				BitmapImage imageSourceByUrl = new BitmapImage();
				imageSourceByUrl.BeginInit();
				imageSourceByUrl.UriSource = new Uri(userInfo.PictureUrl);
				imageSourceByUrl.EndInit();
				brushAccountImage.ImageSource = imageSourceByUrl;
			}
			catch (Exception e)
			{
				BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
			}
			lblAccountName.Text = userInfo.Name;
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnSignOut_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Tokens are revoked on the server synchronously on the UI thread, then cleared and
			// saved; Init then finds no token and shows Connect.
			if (app.secureSettings.GoogleDriveAuth != null)
			{
				using (var client = new GoogleClient())
				{
					client.RevokePermissions(FBUtils.FBConst.FBGoogleClientId, FBUtils.FBConst.FBGoogleClientSecret, app.secureSettings.GoogleDriveAuth.Refresh, app.secureSettings.GoogleDriveAuth.Access);
				}
			}
			app.secureSettings.GoogleDriveAuth = null;
			app.secureSettings.Save(BBHardwareId.Value.ToString());
			this.Init();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private VideoPrivacy GetPrivacy()
		{
			// Any index other than 1 or 2, including -1 with nothing selected, gives DrivePrivate.
			if (cbxPrivacy.SelectedIndex == 1)
				return VideoPrivacy.DriveLink;
			if (cbxPrivacy.SelectedIndex == 2)
				return VideoPrivacy.DrivePublic;
			return VideoPrivacy.DrivePrivate;
		}

		private void btnUpload_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			stage = Stage.SavingVideo;
			UpdateUI();
			var preferredEncoder = mainWindow.GetPreferredH264Encoder();
			// Subtitle images are generated for the selection range before saving, and only their
			// presence is passed on as a flag.
			var selectedSRTItems = videoEditControl.GetSubItemsInSelection();
			var srtImages = videoEditControl.Editor.GenerateSubtitleImages(selectedSRTItems, videoEditControl.SelectionStart, videoEditControl.SelectionEnd);
			PrepareVideo(preferredEncoder, srtImages.Length > 0).ContinueWith(t =>
			{
				Dispatcher.Invoke(() =>
				{
					// The subtitle images are removed whatever the outcome of the save.
					videoEditControl.Editor.DeleteSubtitlesImages(srtImages);
					// uploadFilePath is not yet set while saving, so Closing cannot remove this
					// file; a cancelled save deletes its own result here instead.
					if (string.IsNullOrEmpty(t.Result) && !cancellationTokenSource.IsCancellationRequested)
					{
						BBDialog.Show(Properties.Resources.Failed_saving_file, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Warning);
						this.Close();
					}
					else if (cancellationTokenSource.IsCancellationRequested)
						BBUtils.TryDeleteFile(t.Result);
					else
					{
						// A new save always starts with a fresh upload session.
						DoUpload(t.Result, true);
					}
				});
			}).ConfigureAwait(false);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnUploadingRetry_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Resends the kept temp file with clearSession false so the stored session resumes.
			DoUpload(uploadFilePath, false);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void DoUpload(string path, bool clearSession)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			stage = Stage.Uploading;
			UpdateUI();

			UploadVideo(path, GetPrivacy(), clearSession).ContinueWith(t =>
			{
				Dispatcher.Invoke(() =>
				{
					// A cancelled upload also returns false. The token check keeps a user close
					// from being reported as an error, and a connection error offers the retry stage.
					if (!t.Result && !cancellationTokenSource.IsCancellationRequested && !uploadConnectionError)
					{
						BBDialog.Show(Properties.Resources.Failed_uploading_video, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Warning);
						this.Close();
					}
					else
					{
						if (uploadConnectionError)
						{
							stage = Stage.UploadingRetry;
						}
						else if (t.Result)
						{
							stage = Stage.Complete;
							app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatGoogleDriveUpload(videoEditControl.VideoItem.RecordInfo.Id));
							app.fbStats.AddUsageStat(UsageStatAction.UploadGoogleDrive);
						}
						UpdateUI();
					}
					// The temp file is kept only in UploadingRetry, where the retry button still
					// needs it; after completion or failure it is removed.
					if (stage != Stage.UploadingRetry)
					{
						DeleteTempFile();
					}
				});
			}).ConfigureAwait(false);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Called during the save; once cancellation is requested it returns false and skips the
		/// progress update.
		/// </summary>
		private bool ProgressCallback(long current, long total)
		{
			if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
				return false;
			// BeginInvoke queues the update, so the worker does not wait for the UI thread.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				pbProgress.Maximum = total;
				pbProgress.Value = current;
			}));
			return true;
		}

		private async Task<string> PrepareVideo(TVideoEncoderInfoCore preferredEncoder, bool hasSubtitles)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// A new source before the save, so ProgressCallback and the checks in btnUpload_Click
			// see a close that happens during saving.
			cancellationTokenSource = new System.Threading.CancellationTokenSource();

			var ret = await Task.Run(() =>
			{
				string tempPath = BBUtils.GetTempFile(videoEditControl.VideoPath);
				bool saved = videoEditControl.SaveVideoAsNoUI(tempPath, preferredEncoder, hasSubtitles,  ProgressCallback);
				// On failure any partial file is deleted and null is returned, which
				// btnUpload_Click treats as a failed save unless cancelled.
				if (!saved)
				{
					if (File.Exists(tempPath))
						File.Delete(tempPath);
					tempPath = null;
					BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, failed saving video");
				}
				// The editor is refreshed after the save whether it succeeded or not.
				videoEditControl.Editor.Refresh();
				return tempPath;
			});
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", ret != null);
			return ret;
		}

		private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// One decimal place, e.g. Value 25 with Maximum 200 gives 100 × 25 / 200 = 12.5%.
			lblProgressPerc.Text = String.Format("{0:0.0}%", 100d * pbProgress.Value / pbProgress.Maximum);
		}

		private void btnInitRetry_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			this.Init();
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnCopyLink_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			if (!BBUtils.TryCopyToClipboard(lblUploadVideoUrl.Text))
			{
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, this.Title, BBMessageBoxButtons.Ok, BBMessageBoxIcon.Warning, owner: this);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void btnCopyUrl_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			if (!BBUtils.TryCopyToClipboard(edtConnectUrl.Text))
			{
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, this.Title, BBMessageBoxButtons.Ok, BBMessageBoxIcon.Warning, owner: this);
			}
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Returns true only when the session reaches Finishing and FinishVideoUploadDrive returns
		/// a file; on a connection error it returns false and keeps the session for a retry.
		/// </summary>
		private async Task<bool> UploadVideo(string path, VideoPrivacy privacy, bool clearSession = true)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			var fileInfo = new FileInfo(path);
			if (fileInfo == null)
			{
				BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit, file not found");
				return false;
			}
			uploadFilePath = path;
			// Reset per attempt, so an error from an earlier try does not decide this result.
			uploadConnectionError = false;
			cancellationTokenSource = new System.Threading.CancellationTokenSource();

			using (var client = new GoogleClient())
			{
				client.AuthUpdateEvent += (sender, e) =>
				{
					if (client.AuthResult != null)
					{
						app.secureSettings.GoogleDriveAuth = new FBAuthToken { Access = client.AccessToken, Refresh = client.RefreshToken };
						app.secureSettings.Save(BBHardwareId.Value.ToString());
					}
				};

				try
				{
					// Throws if no token is stored; the catch below then logs the exception and
					// the method returns false.
					client.SetAccessToken(null, null, app.secureSettings.GoogleDriveAuth.Access);

					// The total size text is computed once, outside the chunk loop.
					var totalLengthStr = VideoEditControl.GetSizeFormatted(fileInfo.Length, 0);

					if (clearSession)
						uploadSession = null;

					var ret = await Task.Run(() =>
					{
						BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "UploadVideo task enter");

						if (uploadSession == null)
							uploadSession = client.InitVideoUploadDrive(path, Path.GetFileName(videoEditControl.VideoPath));

						// Each pass sends one more part and receives the updated session; the loop
						// ends at Finishing, on cancellation, or when the session is lost.
						while ((uploadSession != null) && (uploadSession.State != VideoSessionState.Finishing) && !cancellationTokenSource.IsCancellationRequested)
						{

							VideoUploadSession session = client.VideoUploadDrive(uploadSession, path, out uploadConnectionError, cancellationTokenSource.Token);

							// On a connection error the returned session is discarded and the
							// previous one kept, so a retry resumes from the last confirmed
							// offset.
							if (uploadConnectionError) break;

							uploadSession = session;

							// A null session or State None ends the loop; None later makes the
							// result false.
							if (uploadSession == null || uploadSession.State == VideoSessionState.None)
								break;

							var uploadedLengthStr = VideoEditControl.GetSizeFormatted(uploadSession.StartOffset, fileInfo.Length);

							// Copied into a local so the queued UI update shows this chunk's
							// offset, not a later value of uploadSession.
							var completedLength = uploadSession.StartOffset;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								pbProgress.Maximum = fileInfo.Length;
								pbProgress.Value = completedLength;
								lblProgressSize.Text = uploadedLengthStr + " / " + totalLengthStr;
							}));

						}

						if (uploadSession != null && !uploadConnectionError)
						{
							bool result = (uploadSession.State != VideoSessionState.None);

							if (uploadSession.State == VideoSessionState.Finishing)
							{
								// Privacy is applied at this last step, and a null file means the
								// upload failed even though all data was sent.
								uploadFileInfo = client.FinishVideoUploadDrive(uploadSession, privacy, out uploadConnectionError);
								if (uploadFileInfo == null)
									result = false;
							}
							else
							{
								// Reached only when the loop stopped before Finishing, for example
								// on cancellation. The server-side session is then abandoned
								// explicitly, and the upload counts as not done.
								client.CancelVideoUploadDrive(uploadSession);
								result = false;
							}
							return result;
						}

						BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "UploadVideo task exit with false");
						return false;
					});

					BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", ret);
					return ret;
				}
				catch (Exception ex)
				{
					// Any exception leaves uploadConnectionError as it was, so DoUpload shows the
					// failure dialog unless a connection error was recorded.
					BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "In catch block");
					BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), ex);
				}
			}
			BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with false");
			return false;
		}

		private void btnViewOnDrive_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			// Opens the link of the uploaded file shown in the Complete stage.
			BBUtils.NavigateWeb(lblUploadVideoUrl.Text);
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}
	}
}
