/*
 * Walks a video from the editor through Microsoft account sign-in, rendering the current selection
 * to a temporary file and uploading that file to OneDrive, with one panel for each step. The
 * `stage` field holds the current step, and UpdateUI turns it into panel visibility; background
 * tasks return to the UI thread through the Dispatcher before they change it. Init checks the
 * stored token and loads the account, StartAuthWithBrowser gets a new token, and btnUpload_Click
 * runs PrepareVideo and then DoUpload, which calls UploadVideo. Each phase replaces
 * `cancellationTokenSource`, and closing cancels it, while the temp file path and upload session
 * stay in fields so a retry can continue where it stopped.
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
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBRecorderUI {
    public partial class UploadOneDriveDialog : BBDialogBase {
        /// <summary>
        /// Editor that supplies the video path, the selection range, the subtitle items and the
        /// save routine; it is also used to find the owning window.
        /// </summary>
        VideoEditControl videoEditControl;
        MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Resolved from the window that hosts videoEditControl, so it is only valid once that
        /// field has been set.
        /// </summary>
        VideosWindow videosWindow => Window.GetWindow(videoEditControl) as VideosWindow; 
        App app = (App)Application.Current;
        /// <summary>
        /// Current step of the dialog; it is changed only on the UI thread, and UpdateUI reads it
        /// to choose panels and texts.
        /// </summary>
        Stage stage;
        /// <summary>
        /// Replaced by StartAuthWithBrowser, PrepareVideo and UploadVideo, so CancelToken and every
        /// IsCancellationRequested check act on the source of the latest phase.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Set by UploadVideo to the rendered temp file and kept so the retry button can upload it
        /// again and DeleteTempFile can remove it.
        /// </summary>
        string uploadFilePath;
        /// <summary>
        /// Upload session state, kept between retries when clearSession is false so the next
        /// VideoUpload call continues from its StartOffset.
        /// </summary>
        VideoUploadSession uploadSession;
        /// <summary>
        /// Written through out arguments on the background thread and read by DoUpload to choose
        /// between the retry stage and a failure message.
        /// </summary>
        bool uploadConnectionError;

        public UploadOneDriveDialog(VideoEditControl videoEditControl) {
            InitializeComponent();
            this.videoEditControl = videoEditControl;
            // Owner must be assigned after videoEditControl, because videosWindow looks up the
            // window through it; Init then picks the first stage.
            base.Owner = videosWindow;
            Init();
        }

        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            // The template's close button shares the cancel handler, so every way of closing goes
            // through Close and the Closing handler.
            this.btnClose.Click += new RoutedEventHandler(this.btnCancel_Click);
        }

        /// <summary>
        /// Runs on every close, including the ones after failure messages: cancelling first tells
        /// running save and upload loops to stop, then the temp file is removed.
        /// </summary>
        private void BBDialogBase_Closing(object sender, CancelEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            CancelToken();
            DeleteTempFile();
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        void DeleteTempFile() {
            // File.Exists returns false for a null path, so this does nothing before UploadVideo
            // sets uploadFilePath; errors while deleting are ignored.
            try {
                if (File.Exists(uploadFilePath)) { 
                    File.Delete(uploadFilePath);
                }
            } catch {}
        }

        /// <summary>
        /// The first five stages are shown inside gridMain, and SavingVideo, Uploading,
        /// UploadingRetry and Complete are shown inside gridUploading.
        /// </summary>
        enum Stage { Connect, Connecting, Init, InitRetry, Main, SavingVideo, Uploading, UploadingRetry, Complete };

        void UpdateUI() {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            // Picks one of the two top-level panels; the grids below are switched inside whichever
            // panel is visible.
            bool uploadingPanel = stage == Stage.SavingVideo || stage == Stage.Uploading || stage == Stage.UploadingRetry || stage == Stage.Complete;
            gridMain.Visibility = !uploadingPanel ? Visibility.Visible : Visibility.Collapsed;
            gridUploading.Visibility = uploadingPanel ? Visibility.Visible : Visibility.Collapsed;

            // The inner grids use Hidden rather than Collapsed, so they keep their layout space
            // while switching; only gridComplete collapses.
            gridInit.Visibility = stage == Stage.Init ? Visibility.Visible : Visibility.Hidden;
            gridConnect.Visibility = stage == Stage.Connect ? Visibility.Visible : Visibility.Hidden;
            gridConnecting.Visibility = stage == Stage.Connecting ? Visibility.Visible : Visibility.Hidden;
            gridInitRetry.Visibility = stage == Stage.InitRetry ? Visibility.Visible : Visibility.Hidden;
            gridOptions.Visibility = stage == Stage.Main ? Visibility.Visible : Visibility.Hidden;

            // Saving and uploading share one progress grid, which is why both stages below reset
            // the bar to 0.
            gridProgress.Visibility = stage == Stage.SavingVideo || stage == Stage.Uploading ? Visibility.Visible : Visibility.Hidden;
            gridUploadingRetry.Visibility = stage == Stage.UploadingRetry ? Visibility.Visible : Visibility.Hidden;
            gridComplete.Visibility = stage == Stage.Complete ? Visibility.Visible : Visibility.Collapsed;


            // Saving shows the file name and hides the size label; Uploading clears that label for
            // UploadVideo to fill; Complete shows the session VideoId that the copy and view
            // buttons read.
            switch (stage) {
                case Stage.SavingVideo:
                    lblUpload.Text = Properties.Resources.Saving_video_d;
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
                    lblUploadVideoUrl.Text = uploadSession?.VideoId;
                    break;
            }
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            Close();
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            StartAuthWithBrowser();
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shows the Connecting stage, puts the sign-in URL in edtConnectUrl so the user can copy
        /// it, and waits in the background for the browser authentication on the new token source.
        /// The continuation runs on the UI thread, stores and saves the tokens on success, and then
        /// either runs Init or returns to Connect. Closing the dialog cancels that token and ends
        /// the wait.
        /// </summary>
        void StartAuthWithBrowser() {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");

            cancellationTokenSource = new CancellationTokenSource();
            stage = Stage.Connecting;
            UpdateUI();

            AuthInBrowserData authData = MicrosoftClient.CreateAuthData(FBConst.FBMicrosoftClientId, new string[] { "offline_access", "User.Read", "Files.ReadWrite.AppFolder" });

            this.edtConnectUrl.Text = authData.url;

            // The redirect URL is built from PrimeUrl; the authentication result is read in the
            // continuation as t.Result.
            Task.Run(() => MicrosoftClient.AuthenticateInBrowser(FBConst.FBMicrosoftClientId, FBConst.FBMicrosoftClientSecret, FBConst.PrimeUrl + "/microsoft-auth-success/", authData, cancellationTokenSource.Token).Result).ContinueWith(t => {
                Dispatcher.Invoke(() => {

                    if (t.Result.Result == MicrosoftClient.ErrorCode.Success) {
                        // Both access and refresh tokens are stored; the refresh token lets Init
                        // and UploadVideo renew access later without the browser.
                        app.secureSettings.MicrosoftAuth = new FBAuthToken() { Access = t.Result.Token.AccessToken, Refresh = t.Result.Token.RefreshToken };
                        // Settings are saved with the hardware id as the key argument, the same
                        // call used by sign-out.
                        app.secureSettings.Save(BBHardwareId.Value.ToString(), false);
                    }

                    // Called in both outcomes so the dialog comes back to the front after the
                    // browser step.
                    Activate();

                    // Tests the stored token, not this result, so a failed attempt still runs Init
                    // when an older token is present.
                    if (app.secureSettings.MicrosoftAuth != null) {
                        Init();
                    } else {
                        stage = Stage.Connect;
                        UpdateUI();
                    }
                });
            }).ConfigureAwait(false);

            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only cancels the current source; it is neither disposed nor cleared, so later checks in
        /// continuations still see the cancellation.
        /// </summary>
        private void CancelToken() {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            if (cancellationTokenSource != null) {
                cancellationTokenSource.Cancel();
            }
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs from the constructor, after sign-in, after sign-out and from the retry button. The
        /// refresh and access tokens are passed by ref into the settings fields, so a renewed token
        /// lands there directly. User info leads to Main, null with a connection error to
        /// InitRetry, and any other null to Connect, because the stored token was not accepted.
        /// </summary>
        void Init() {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            if (app.secureSettings.MicrosoftAuth == null) {
                stage = Stage.Connect;
                UpdateUI();
                BBLog.Info(BBLog.CurrentMethod(), "Exit");
                return;
            }

            stage = Stage.Init;
            UpdateUI();
            // Captured by both lambdas: the background call writes it through its out argument,
            // and the continuation reads it after that task has finished.
            bool connectionError = false;
            Task.Run(() => {
                using (MicrosoftClient client = new MicrosoftClient()) {
                    return client.GetUserInfo(FBConst.FBMicrosoftClientId, FBConst.FBMicrosoftClientSecret, ref app.secureSettings.MicrosoftAuth.Refresh, ref app.secureSettings.MicrosoftAuth.Access, out connectionError);
                }
            }).ContinueWith(t => {
                Dispatcher.Invoke(() => {
                    if (t.Result != null) {
                        UpdateUserInfo(t.Result);
                        stage = Stage.Main;
                    } else {
                        if (connectionError) {
                            stage = Stage.InitRetry;
                        } else {
                            stage = Stage.Connect;
                        }
                    }
                    UpdateUI();
                });
            }).ConfigureAwait(false);

            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Loads the avatar from the URL when one is given and from the stream otherwise. A failure
        /// clears the image and is logged, and the name is set in either case.
        /// </summary>
        void UpdateUserInfo(UserInfoResult userInfo) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            try {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                if (!string.IsNullOrEmpty(userInfo.PictureUrl)) {
                    bitmap.UriSource = new Uri(userInfo.PictureUrl);
                } else {
                    bitmap.StreamSource = userInfo.PictureStream;
                }
                bitmap.EndInit();
                brushAccountImage.ImageSource = bitmap;
            } catch (Exception e) {
                brushAccountImage.ImageSource = null;
                BBLog.Exception(BBLog.CurrentMethod(), e);
            }
            lblAccountName.Text = userInfo.Name;
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        private void btnSignOut_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            // Clearing and saving the token makes the following Init go straight to the Connect
            // stage.
            app.secureSettings.MicrosoftAuth = null;
            app.secureSettings.Save(BBHardwareId.Value.ToString(), false);
            Init();
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Index 1 gives Private and 2 gives Public; any other index, including 0 or -1 for no
        /// selection, gives Unlisted.
        /// </summary>
        private PrideVex.VideoPrivacy GetPrivacy() {
            if (cbxPrivacy.SelectedIndex == 1) {
                return VideoPrivacy.Private;
            }
            if (cbxPrivacy.SelectedIndex == 2) {
                return VideoPrivacy.Public;
            }
            return VideoPrivacy.Unlisted;
        }

        /// <summary>
        /// Subtitle images are generated for the selected range only, and the render includes
        /// subtitles when at least one image exists. The continuation always deletes those images,
        /// then closes with a message on a failed render, drops the file if the dialog was
        /// cancelled, or uploads with a fresh session.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            stage = Stage.SavingVideo;
            UpdateUI();

            TVideoEncoderInfoCore preferredEncoder = mainWindow.GetPreferredH264Encoder();
            SRTItemSimple[] srts = videoEditControl.GetSubItemsInSelection();
            TFBMovieObjectCore[] srtImages = videoEditControl.Editor.GenerateSubtitleImages(srts, videoEditControl.SelectionStart, videoEditControl.SelectionEnd);
            PrepareVideo(preferredEncoder, srtImages.Length > 0).ContinueWith(t => {
                Dispatcher.Invoke(() => {

                    videoEditControl.Editor.DeleteSubtitlesImages(srtImages);

                    // An empty path without cancellation means the render failed; Close then runs
                    // the Closing handler.
                    if (string.IsNullOrEmpty(t.Result) && !cancellationTokenSource.IsCancellationRequested) {
                        BBDialog.Show(Properties.Resources.Failed_saving_file, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Warning, null);
                        Close();
                        return;
                    }

                    // A render that ends after the dialog was closed is dropped, not uploaded.
                    if (cancellationTokenSource.IsCancellationRequested) {
                        BBUtils.TryDeleteFile(t.Result);
                        return;
                    }
                    // clearSession is true so a new upload session is created for the new file.
                    DoUpload(t.Result, true);
                });
            }).ConfigureAwait(false);

            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reuses the file DoUpload kept for UploadingRetry, and passes clearSession false so the
        /// kept session resumes from its offset.
        /// </summary>
        private void btnUploadingRetry_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            DoUpload(uploadFilePath, false);
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shows Uploading and runs UploadVideo, then decides on the UI thread. It closes with a
        /// message on a plain failure, goes to UploadingRetry on a connection error, or goes to
        /// Complete and records stats on success. A false result after cancellation only refreshes
        /// the UI.
        /// </summary>
        void DoUpload(string path, bool clearSession) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            stage = Stage.Uploading;
            UpdateUI();

            UploadVideo(path, GetPrivacy(), clearSession).ContinueWith(t => {
                Dispatcher.Invoke(() => {
                    // A false result after the user cancelled is not reported as a failure, and a
                    // connection error offers the retry stage.
                    if (!t.Result && !cancellationTokenSource.IsCancellationRequested && !uploadConnectionError) {
                        string msg = Properties.Resources.Failed_uploading_video;
                        if (uploadSession != null && uploadSession.Error == VideoSessionError.NoApplicationFolderRights) {
                            // happened when onedrive api returned an error saying that we don't have the right to create
                            // a folder in onedrive
                            msg = Properties.Resources.OneDrive_application_folder_error_text;
                        }
                        BBDialog.Show(msg, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Warning, null);
                        Close();
                    } else {
                        if (uploadConnectionError) {
                            stage = Stage.UploadingRetry;
                        } else if (t.Result) { 
                            stage = Stage.Complete;
                            // Records the upload against this recording's id and adds one usage
                            // count for OneDrive uploads.
                            app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatOneDriveUpload(videoEditControl.VideoItem.RecordInfo.Id), false);
                            app.fbStats.AddUsageStat(UsageStatAction.UploadOneDrive, "", 1);
                        }
                        UpdateUI();
                    }

                    // if user is retrying don't delete temp file
                    if (stage != Stage.UploadingRetry) { 
                        DeleteTempFile();
                    }
                });
            }).ConfigureAwait(false);
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Handed to SaveVideoAsNoUI. It returns false once the current token is cancelled;
        /// otherwise it posts the bar update with BeginInvoke, so the rendering thread does not
        /// wait for the UI.
        /// </summary>
        bool ProgressCallback(long current, long total) {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested) {
                return false;
            }
            Dispatcher.BeginInvoke((Action)(() => {
                pbProgress.Maximum = total;
                pbProgress.Value = current;
            }));
            return true;
        }

        /// <summary>
        /// Makes a new token source so closing during the render is seen by ProgressCallback. The
        /// temp path is derived from the video path. On failure any partial file is deleted and
        /// null is returned, and Editor.Refresh runs in both cases.
        /// </summary>
        async Task<string> PrepareVideo(TVideoEncoderInfoCore preferredEncoder, bool hasSubtitles) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");

            cancellationTokenSource = new CancellationTokenSource();

            string tempFile = await Task.Run(() => {
                // save video to temp file
                string dstPath = BBUtils.GetTempFile(videoEditControl.VideoPath);

                if (!videoEditControl.SaveVideoAsNoUI(dstPath, preferredEncoder, hasSubtitles, ProgressCallback)) {
                    if (File.Exists(dstPath)) {
                        File.Delete(dstPath);
                    }
                    dstPath = null;
                    BBLog.Error(BBLog.CurrentMethod(), "Exit, failed saving video");
                } 

                videoEditControl.Editor.Refresh();

                return dstPath;
            });

            BBLog.Info(BBLog.CurrentMethod(), $"Exit with {tempFile != null}");
            return tempFile;
        }

        /// <summary>
        /// Shows the bar as a percentage with one decimal; for example a value of 25 with a maximum
        /// of 200 shows 12.5%.
        /// </summary>
        private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            lblProgressPerc.Text = string.Format("{0:0.0}%", 100.0 * pbProgress.Value / pbProgress.Maximum);
        }

        private void btnInitRetry_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            Init();
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the VideoId text shown in the Complete stage.
        /// </summary>
        private void btnCopyLink_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            if (!BBUtils.TryCopyToClipboard(lblUploadVideoUrl.Text)) {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
            }
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the sign-in URL so the user can open it in a browser by hand.
        /// </summary>
        private void btnCopyUrl_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            if (!BBUtils.TryCopyToClipboard(edtConnectUrl.Text)) {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
            }
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }

        /// <summary>
        /// Records the path, resets the connection flag and creates a new token source before
        /// talking to the server. The upload loop runs on the thread pool, and each VideoUpload
        /// call returns the next session state. The client is disposed only after the awaited task
        /// ends, because the await sits inside the using block.
        /// </summary>
        async Task<bool> UploadVideo(string path, PrideVex.VideoPrivacy privacy, bool clearSession = true) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");

            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo == null) {
                BBLog.Error(BBLog.CurrentMethod(), "Exit, file not found");
                return false;
            }

            uploadFilePath = path;
            uploadConnectionError = false;

            cancellationTokenSource = new CancellationTokenSource();
            using (MicrosoftClient client = new MicrosoftClient()) {
                // every time client connects to the servers it will ask for access token, if the token was refreshed then we need to save that
                client.AuthUpdateEvent += (object sender, AuthUpdateEventArgs e) => {
                    if (client.GetAccessTokenState(FBConst.FBMicrosoftClientId, FBConst.FBMicrosoftClientSecret, ref app.secureSettings.MicrosoftAuth.Refresh, ref app.secureSettings.MicrosoftAuth.Access, out uploadConnectionError) != null) {
                        e.IsUpdated = true;
                        e.AccessToken = app.secureSettings.MicrosoftAuth.Access;
                    }
                };
                try {
                    client.SetAccessToken(null, null, app.secureSettings.MicrosoftAuth.Access);

                    // The total size text is formatted once and reused for every progress update.
                    string totalLengthStr = VideoEditControl.GetSizeFormatted(fileInfo.Length, 0);

                    if (clearSession) {
                        uploadSession = null;
                    }

                    bool res = await Task.Run(() => { 
                        BBLog.Info(BBLog.CurrentMethod(), "UploadVideo task enter");

                        // A session is created only when none exists, which is how a retry with
                        // the kept session skips creating a new one.
                        if (uploadSession == null) {
                            uploadSession = client.InitVideoUpload(path, Path.GetFileName(videoEditControl.VideoPath), null, privacy);
                        }

                        while (uploadSession != null && uploadSession.Error == VideoSessionError.None && uploadSession.State != VideoSessionState.Completed && !cancellationTokenSource.IsCancellationRequested) {
                            VideoUploadSession nextSession = client.VideoUpload(uploadSession, path, out uploadConnectionError, cancellationTokenSource.Token);
                            // Breaking before the assignment keeps the last good session, so a
                            // retry continues from its offset instead of from a failed state.
                            if (uploadConnectionError) { 
                                break;
                            }
                            uploadSession = nextSession;
                            if (uploadSession == null || uploadSession.State == VideoSessionState.Error) { 
                                break;
                            }

                            // The bar uses bytes, so for example a StartOffset of 50 MB in a 200
                            // MB file shows 25%.
                            string uploadedLengthStr = VideoEditControl.GetSizeFormatted(uploadSession.StartOffset, fileInfo.Length);

                            // Copied into a local before BeginInvoke so the posted action uses
                            // this loop pass's offset, not a later session's.
                            long completedLength = uploadSession.StartOffset;
                            Dispatcher.BeginInvoke((Action)(() => {
                                pbProgress.Maximum = fileInfo.Length;
                                pbProgress.Value = completedLength;
                                lblProgressSize.Text = uploadedLengthStr + " / " + totalLengthStr;
                            }));
                        }
                        // Only a session with no error and no connection problem reaches the
                        // finish or cancel step; every other path returns false.
                        if (uploadSession != null && uploadSession.Error == VideoSessionError.None && !uploadConnectionError) {
                            bool uploadRes = uploadSession.State != VideoSessionState.Error;
                            if (uploadSession.State == VideoSessionState.Completed) {
                                // The token is set again before finishing because AuthUpdateEvent
                                // may have renewed it during the loop.
                                client.SetAccessToken(null, null, app.secureSettings.MicrosoftAuth.Access);
                                uploadRes = client.FinishVideoUpload(uploadSession, null, null, privacy, out uploadConnectionError);
                            } else {
                                // This is reached when the loop stopped without completing, for
                                // example after cancellation, so the server-side session is
                                // cancelled instead of left open, and the upload counts as not done.
                                client.CancelVideoUpload(uploadSession);
                                uploadRes = false;
                            }

                            return uploadRes;
                        }
                        BBLog.Info(BBLog.CurrentMethod(), "UploadVideo task exit with false");
                        return false;
                    });
                    BBLog.Info(BBLog.CurrentMethod(), $"Exit with {res}");
                    return res;
                } catch (Exception e) {
                    BBLog.Error(BBLog.CurrentMethod(), "In catch block");
                    BBLog.Exception(BBLog.CurrentMethod(), e);
                }
            }
            BBLog.Warning(BBLog.CurrentMethod(), "Exit with false");
            return false;
        }

        /// <summary>
        /// Opens the VideoId text shown in the Complete stage in the web browser.
        /// </summary>
        private void btnViewOnDrive_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(BBLog.CurrentMethod(), "Enter");
            BBUtils.NavigateWeb(lblUploadVideoUrl.Text);
            BBLog.Info(BBLog.CurrentMethod(), "Exit");
        }
    }
}
