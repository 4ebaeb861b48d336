/*
 * Drives a dialog that connects the user's Dropbox account, renders the current video selection to
 * a temporary file and uploads it, stepping through the Stage values and showing the matching grid
 * through UpdateUI. Opening the dialog runs Init, which either asks for a browser sign-in or
 * checks the stored tokens on a background task; a pasted auth code is exchanged for tokens, saved
 * in app.secureSettings, and Init runs again. The Upload button renders with PrepareVideo, then
 * DoUpload calls UploadVideo, which sends the file in steps through a VideoUploadSession kept in a
 * field so a retry after a connection error can resume it. Background work returns to the UI
 * thread through Dispatcher, the shared cancellationTokenSource is cancelled when the dialog
 * closes, and the temporary file is deleted on close or once an upload ends in any stage but the
 * retry one.
 */
using PrideVex;
using PrideVex.Social;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderUI.Properties;
using FBTypesCore;
using FBUtils;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FBRecorderUI
{
    public partial class UploadDropboxDialog : BBDialogBase
    {
        /// <summary>
        /// Screens of the dialog; UpdateUI maps the current value to visible grids. Connect through
        /// Main belong to the account page, and SavingVideo onward belong to the progress page.
        /// </summary>
        private enum Stage
        {
            /// <summary>
            /// No stored token, or the stored tokens were rejected without a connection error.
            /// </summary>
            Connect,
            /// <summary>
            /// Browser sign-in has started; also returned to after a failed code exchange, keeping
            /// the same authData.
            /// </summary>
            Connecting,
            /// <summary>
            /// A token check or code exchange is running in the background.
            /// </summary>
            Init,
            /// <summary>
            /// The token check failed with a connection error; the retry button runs Init again.
            /// </summary>
            InitRetry,
            Main,
            SavingVideo,
            Uploading,
	        /// <summary>
	        /// The upload broke on a connection error; the session and temp file are kept so
	        /// btnUploadingRetry_Click can resume.
	        /// </summary>
	        UploadingRetry,
            Complete
        }

        private VideoEditControl videoEditControl;
        private Stage stage;
        /// <summary>
        /// Replaced by each PrepareVideo and UploadVideo call, so CancelToken and the continuations
        /// always see the latest one; it stays null until the first upload starts.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        private AuthInBrowserData authData;
        /// <summary>
        /// Temp render being uploaded; set by UploadVideo, reused by the retry button and removed
        /// by DeleteTempFile.
        /// </summary>
        private string uploadFilePath;
        /// <summary>
        /// Kept across calls so a retry with clearSession false continues from the session's
        /// StartOffset instead of starting over.
        /// </summary>
        private VideoUploadSession uploadSession;
        /// <summary>
        /// Written by UploadVideo and its token refresh handler on a worker thread, then read by
        /// DoUpload's continuation to choose the retry stage.
        /// </summary>
        private bool uploadConnectionError = false;

        private MainWindow mainWindow
        {
            get { return System.Windows.Application.Current.MainWindow as MainWindow; }
        }

        /// <summary>
        /// Window hosting the edit control; used as the dialog's Owner.
        /// </summary>
        private VideosWindow videosWindow
        {
            get { return Window.GetWindow(videoEditControl) as VideosWindow; }
        }

        /// <summary>
        /// Holds secureSettings with the Dropbox tokens and fbStats for usage counts.
        /// </summary>
        private App app = (App)System.Windows.Application.Current;

        public UploadDropboxDialog(VideoEditControl videoEditControl)
        {
            InitializeComponent();

            this.videoEditControl = videoEditControl;
            this.Owner = videosWindow;
            // Init starts straight away, so the dialog opens already checking any stored tokens.
            Init();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The template's close button goes through the same path as Cancel, so Closing still
            // cancels work and removes the temp file.
            btnClose.Click += btnCancel_Click;
        }

        /// <summary>
        /// Runs for every way of closing. Cancelling the token makes ProgressCallback return false
        /// and ends the upload loop; a render that finishes later deletes its own file in the
        /// btnUpload_Click continuation.
        /// </summary>
        private void BBDialogBase_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            CancelToken();

            DeleteTempFile();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void DeleteTempFile()
        {
            try
            {
                // Any IO error is swallowed so closing never fails; File.Exists returns false for
                // a null path, so nothing happens before the first upload.
                if (File.Exists(uploadFilePath))
                    File.Delete(uploadFilePath);
            }
            catch
            {
                // ignored
            }
        }

        private void UpdateUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Two levels: gridMain holds the account pages and gridUploading the progress pages,
            // and within each only the grid for the current stage is shown.
            bool isProgressPage = (stage == Stage.SavingVideo || stage == Stage.Uploading || stage == Stage.UploadingRetry || stage == Stage.Complete);
            gridMain.Visibility = !isProgressPage ? Visibility.Visible : Visibility.Collapsed;
            gridUploading.Visibility = isProgressPage ? Visibility.Visible : Visibility.Collapsed;

            // Hidden keeps each inner grid in layout, so a hidden grid still takes space on its
            // page.
            gridInit.Visibility = (stage == Stage.Init ? Visibility.Visible : Visibility.Hidden);
            gridConnect.Visibility = (stage == Stage.Connect ? Visibility.Visible : Visibility.Hidden);
            gridConnecting.Visibility = (stage == Stage.Connecting ? Visibility.Visible : Visibility.Hidden);
            gridInitRetry.Visibility = (stage == Stage.InitRetry ? Visibility.Visible : Visibility.Hidden);
            gridOptions.Visibility = (stage == Stage.Main ? Visibility.Visible : Visibility.Hidden);
            // SavingVideo and Uploading share one progress bar; the stage only changes the label
            // text.
            gridProgress.Visibility = (stage == Stage.SavingVideo || stage == Stage.Uploading ? Visibility.Visible : Visibility.Hidden);
            gridUploadingRetry.Visibility = (stage == Stage.UploadingRetry ? Visibility.Visible : Visibility.Hidden);
            gridComplete.Visibility = (stage == Stage.Complete ? Visibility.Visible : Visibility.Collapsed);

            switch (stage)
            {
                case Stage.SavingVideo:
                    lblUpload.Text = Properties.Resources.Saving_video_d;
                    lblVideoTitle.Text = Path.GetFileName(videoEditControl.VideoPath);
                    // The size text is hidden while rendering, since only the upload loop fills
                    // it.
                    lblProgressSize.Visibility = Visibility.Hidden;
                    pbProgress.Value = 0;
                    break;

                case Stage.Uploading:
                    lblUpload.Text = Properties.Resources.Uploading_d;
                    lblProgressSize.Text = "";
                    lblProgressSize.Visibility = Visibility.Visible;
                    pbProgress.Value = 0;
                    break;

                case Stage.Complete:
                    lblUploadVideoUrl.Text = uploadSession?.VideoId;
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Closing raises the Closing handler, which cancels running work.
            this.Close();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StartAuthWithBrowser();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnConfirmCode_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ProcessAuthCode(edtCode.Text);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The returned authData holds the sign-in URL and is kept for the later code exchange, so
        /// ProcessAuthCode must run after this.
        /// </summary>
        private void StartAuthWithBrowser()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.Connecting;
            UpdateUI();

            authData = DropboxClient.CreateAuthData(FBConst.FBDropboxClientId, new string[]
            {
                "account_info.read",
                "files.content.write",
                "sharing.write"
            });

            // Showing the URL lets btnCopyUrl_Click copy it.
            edtConnectUrl.Text = authData.url;

            DropboxClient.AuthenticateInBrowser(FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret, authData);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs the exchange on a worker thread and returns at once; the continuation comes back to
        /// the UI thread with Dispatcher.Invoke because it touches controls and settings. authData
        /// from StartAuthWithBrowser must already be set.
        /// </summary>
        private void ProcessAuthCode(string authCode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.Init;
            UpdateUI();

            Task.Run(() =>
            {
                return DropboxClient.ExchangeAuthCode(FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret, authData, authCode);
            })
            .ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A null result means the exchange failed.
                    if (t.Result != null)
                    {
                        app.secureSettings.DropboxAuth = new FBAuthToken
                        {
                            Access = t.Result.AccessToken,
                            Refresh = t.Result.RefreshToken
                        };

                        // Persists the new tokens; Init then validates them and loads the account
                        // name and picture.
                        app.secureSettings.Save(BBHardwareId.Value.ToString(), false);

                        Init();
                    }
                    else
                    {
                        BBDialog.Show(Properties.Resources.Failed_authenticate_Dropbox, this.Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);

                        // Back to Connecting rather than Connect, keeping the current authData for
                        // another code.
                        stage = Stage.Connecting;
                        UpdateUI();
                    }
                });
            })
            .ConfigureAwait(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Null before the first render or upload; cancelling affects only the most recent source.
        /// </summary>
        private void CancelToken()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (cancellationTokenSource != null)
                cancellationTokenSource.Cancel();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Every account state change goes through here: the constructor, a confirmed code,
        /// sign-out and the retry button. It returns before the background check finishes.
        /// </summary>
        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (app.secureSettings.DropboxAuth == null)
            {
                stage = Stage.Connect;
                UpdateUI();
            }
            else
            {
                stage = Stage.Init;
                UpdateUI();

                // Set by the worker through out and read only in the continuation, after the task
                // has finished.
                bool connectionError = false;
                Task.Run(() =>
                {
                    using (DropboxClient dropboxClient = new DropboxClient())
                    {
                        // Tokens are passed by ref so a refresh writes new values into
                        // app.secureSettings.DropboxAuth.
                        GetAccessTokenStateResult state = dropboxClient.GetAccessTokenState(
                            FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret,
                            ref app.secureSettings.DropboxAuth.Refresh,
                            ref app.secureSettings.DropboxAuth.Access, out connectionError);

                        // An invalid state skips the user query; connectionError from this call
                        // then decides the next stage.
                        if (state == null || !state.Result)
                            return null;

                        return dropboxClient.GetUserInfo(
                            FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret,
                            ref app.secureSettings.DropboxAuth.Refresh,
                            ref app.secureSettings.DropboxAuth.Access, out connectionError);
                    }
                }).
                ContinueWith(t =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // Example: valid tokens lead to Main with name and picture; a network
                        // failure leads to InitRetry; rejected tokens with no connection error
                        // lead to Connect and a new sign-in.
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
                })
                .ConfigureAwait(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A bad picture URL is logged and the name is still shown.
        /// </summary>
        private void UpdateUserInfo(UserInfoResult userInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(userInfo.PictureUrl);
                bitmap.EndInit();
                brushAccountImage.ImageSource = bitmap;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            lblAccountName.Text = userInfo.Name;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Revocation runs synchronously on the UI thread and its result is not checked; the local
        /// tokens are cleared either way, and Init then shows the Connect page.
        /// </summary>
        private void btnSignOut_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (app.secureSettings.DropboxAuth != null)
            {
                using (DropboxClient dropboxClient = new DropboxClient())
                {
                    dropboxClient.RevokePermissions(FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret, app.secureSettings.DropboxAuth.Refresh, app.secureSettings.DropboxAuth.Access, null, null);
                }
            }

            app.secureSettings.DropboxAuth = null;
            app.secureSettings.Save(BBHardwareId.Value.ToString(), false);

            Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Maps the combo box index: 1 gives Unlisted, 2 Private, and 0, -1 or any other index
        /// Public.
        /// </summary>
        private VideoPrivacy GetPrivacy()
        {
            if (cbxPrivacy.SelectedIndex == 1)
                return VideoPrivacy.Unlisted;
            if (cbxPrivacy.SelectedIndex == 2)
                return VideoPrivacy.Private;

            return VideoPrivacy.Public;
        }

        /// <summary>
        /// Subtitle images for the selected range are made before rendering and deleted in the
        /// continuation whatever the render result; their count tells PrepareVideo whether
        /// subtitles are present.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.SavingVideo;
            UpdateUI();

	        TVideoEncoderInfoCore preferredH264Encoder = mainWindow.GetPreferredH264Encoder();

	        SRTItemSimple[] subItemsInSelection = videoEditControl.GetSubItemsInSelection();
	        TFBMovieObjectCore[] srtImages = videoEditControl.Editor.GenerateSubtitleImages(subItemsInSelection, videoEditControl.SelectionStart, videoEditControl.SelectionEnd);

	        // PrepareVideo creates a new cancellationTokenSource before its first await, so the
	        // continuation can read it without a null check.
	        this.PrepareVideo(preferredH264Encoder, srtImages.Length > 0).ContinueWith(t =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        videoEditControl.Editor.DeleteSubtitlesImages(srtImages);

                        // A null or empty path means the render failed; if the dialog was closed
                        // meanwhile, the failure box is skipped.
                        if (string.IsNullOrEmpty(t.Result) && !cancellationTokenSource.IsCancellationRequested)
                        {
                            BBDialog.Show(Properties.Resources.Failed_saving_file, this.Title, BBMessageBoxButtons.Close,
                                BBMessageBoxIcon.Error);

                            Close();
                            return;
                        }

                        // A render that ends after the dialog was closed is dropped, not uploaded.
                        if (cancellationTokenSource.IsCancellationRequested)
                            BBUtils.TryDeleteFile(t.Result);
                        else
                            DoUpload(t.Result, true);
                    });
                })
                .ConfigureAwait(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUploadingRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // clearSession false keeps uploadSession, so the upload continues from the last offset
            // the service accepted.
            DoUpload(uploadFilePath, false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Outcomes: success gives Complete and records stats; a connection error gives
        /// UploadingRetry with the temp file kept; another failure shows an error box and closes;
        /// cancellation shows no box, as the dialog is already closing.
        /// </summary>
        private void DoUpload(string path, bool clearSession)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.Uploading;
            UpdateUI();

            UploadVideo(path, GetPrivacy(), clearSession).ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A connection error offers the retry stage instead of the failure box.
                    if (!t.Result && !cancellationTokenSource.IsCancellationRequested && !uploadConnectionError)
                    {
                        BBDialog.Show(Properties.Resources.Failed_uploading_video, this.Title, BBMessageBoxButtons.Close,
                            BBMessageBoxIcon.Error);
                        Close();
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

                            // Stats are recorded only for a finished upload.
                            app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatDropboxUpload(videoEditControl.VideoItem.RecordInfo.Id));
                            app.fbStats.AddUsageStat(UsageStatAction.UploadDropbox);
                        }

                        UpdateUI();
                    }

                    // The temp file is kept only for the retry stage; Complete, failure and
                    // cancellation all remove it.
                    if (stage != Stage.UploadingRetry)
                    {
                        DeleteTempFile();
                    }
                });
            })
            .ConfigureAwait(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called from the render on a worker thread. Returns false once cancellation is requested;
        /// otherwise it posts the values with BeginInvoke so the render does not wait for the UI
        /// thread.
        /// </summary>
        private bool ProgressCallback(long current, long total)
        {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                return false;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                pbProgress.Maximum = total;
                pbProgress.Value = current;
            }));

            return true;
        }

        /// <summary>
        /// Renders on a worker thread into a temp file named from the video path and returns its
        /// path, or null on failure after removing any partial file. Editor.Refresh runs whether or
        /// not the save succeeded.
        /// </summary>
        private async Task<string> PrepareVideo(TVideoEncoderInfoCore preferredEncoder, bool hasSubtitles)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            cancellationTokenSource = new CancellationTokenSource();
            string result = await Task.Run(() =>
            {
                string tempFilePath = BBUtils.GetTempFile(videoEditControl.VideoPath);

                if (!videoEditControl.SaveVideoAsNoUI(tempFilePath, preferredEncoder, hasSubtitles, ProgressCallback))
                {
                    if (File.Exists(tempFilePath))
                        File.Delete(tempFilePath);

                    tempFilePath = null;

                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed saving video");
                }

                videoEditControl.Editor.Refresh();

                return tempFilePath;
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result != null);
            return result;
        }

        private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Example: a value of 25 with a maximum of 200 shows 12.5%. The render callback and
            // the upload loop both set Maximum before Value.
            lblProgressPerc.Text = $"{100.0 * pbProgress.Value / pbProgress.Maximum:0.0}%";
        }

        /// <summary>
        /// Shown after a connection error during the token check.
        /// </summary>
        private void btnInitRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the shared link shown on the Complete page.
        /// </summary>
        private void btnCopyLink_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!BBUtils.TryCopyToClipboard(lblUploadVideoUrl.Text))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!BBUtils.TryCopyToClipboard(edtConnectUrl.Text))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sends the file in steps: each VideoUpload call returns an updated session whose
        /// StartOffset counts the bytes accepted so far. Returns false on failure, cancellation or
        /// exception, and leaves uploadConnectionError true when the caller should offer a retry.
        /// </summary>
        private async Task<bool> UploadVideo(string path, VideoPrivacy privacy, bool clearSession = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                return false;
            }

            // Recorded before any network call, so the retry button and DeleteTempFile know the
            // file even if this call fails.
            uploadFilePath = path;
            uploadConnectionError = false;

            // A fresh source for each attempt, so an earlier request does not cancel a retry;
            // CancelToken on close cancels this one.
            cancellationTokenSource = new CancellationTokenSource();
            using (DropboxClient dropboxClient = new DropboxClient())
            {
                // When the client raises this event, GetAccessTokenState refreshes the stored pair
                // and the new access token goes back through e; a connection error here also lands
                // in uploadConnectionError.
                dropboxClient.AuthUpdateEvent += (sender, e) =>
                {
                    GetAccessTokenStateResult state = dropboxClient.GetAccessTokenState(
                        FBConst.FBDropboxClientId, FBConst.FBDropboxClientSecret,
                        ref app.secureSettings.DropboxAuth.Refresh,
                        ref app.secureSettings.DropboxAuth.Access, out uploadConnectionError);

                    if (state != null && state.Result)
                    {
                        e.IsUpdated = true;
                        e.AccessToken = app.secureSettings.DropboxAuth.Access;
                    }
                };

                try
                {
                    dropboxClient.SetAccessToken(null, null, app.secureSettings.DropboxAuth.Access);

                    string totalLengthStr = VideoEditControl.GetSizeFormatted(fileInfo.Length, 0);

                    // With true, InitVideoUpload below makes a new session; with false, the kept
                    // one is resumed.
                    if (clearSession)
                        uploadSession = null;

                    bool uploadResult = await Task.Run(() =>
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task enter");

                        if (uploadSession == null)
                        {
                            // A null result here skips the loop, and the method returns false
                            // without a retry stage.
                            uploadSession = dropboxClient.InitVideoUpload(path, null, null, privacy);
                        }

                        while (uploadSession != null && uploadSession.State != VideoSessionState.Completed && !cancellationTokenSource.IsCancellationRequested)
                        {
                            VideoUploadSession newVideoUploadSession = dropboxClient.VideoUpload(uploadSession, path, out uploadConnectionError, cancellationTokenSource.Token);
                            // On a connection error the previous session is kept rather than the
                            // returned one, so a retry resumes from the last known offset.
                            if (uploadConnectionError)
                            {
                                break;
                            }

                            uploadSession = newVideoUploadSession;

                            // State None ends the loop; below, a session that is not completed is
                            // cancelled and false returned.
                            if (uploadSession == null || uploadSession.State == VideoSessionState.None)
                            {
                                break;
                            }

                            // Example: a 100 MB file with StartOffset at 40 MB sets the bar to 40%
                            // and the label to the formatted done and total sizes.
                            string uploadedLengthStr = VideoEditControl.GetSizeFormatted(uploadSession.StartOffset, fileInfo.Length);
                            long completedLength = uploadSession.StartOffset;

                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                pbProgress.Maximum = fileInfo.Length;
                                pbProgress.Value = completedLength;
                                lblProgressSize.Text = $"{uploadedLengthStr} / {totalLengthStr}";
                            }));

                        }

                        // A null session or a connection error skips finishing and returns false,
                        // leaving the session for a retry.
                        if (uploadSession != null && !uploadConnectionError)
                        {
                            // Leaving the loop by cancellation, with a live session, cancels that
                            // session on the service side, and the upload counts as not done.
                            bool result = uploadSession.State != VideoSessionState.None;
                            if (uploadSession.State == VideoSessionState.Completed)
                            {
                                // Finishing sets VideoId to the shared link. UpdateUI shows it in
                                // lblUploadVideoUrl, and the copy and view buttons use that text.
                                result = dropboxClient.FinishVideoUpload(uploadSession, null, null, privacy, out uploadConnectionError);
                            }
                            else
                            {
                                dropboxClient.CancelVideoUpload(uploadSession);
                                result = false;
                            }
                            return result;
                        }

                        BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task exit with false");
                        return false;
                    });

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", uploadResult);

                    return uploadResult;
                }
                catch (Exception ex)
                {
                    // Exceptions are logged and turned into false; uploadConnectionError keeps any
                    // value set before the throw.
                    BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false");

            return false;
        }

        /// <summary>
        /// Opens the shared link from the Complete page.
        /// </summary>
        private void btnViewOnDropbox_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBUtils.NavigateWeb(lblUploadVideoUrl.Text);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
