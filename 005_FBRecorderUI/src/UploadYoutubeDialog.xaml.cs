/*
 * Connects a Google account, renders the selected part of the edited video to a temporary file,
 * and uploads that file to YouTube through a resumable session. The single stage field decides
 * which grids UpdateUI shows, and each transition is followed by an UpdateUI call. Background work
 * runs on Task.Run, and the continuations marshal back through Dispatcher.Invoke before they
 * change stage. The cancellationTokenSource field is shared: authentication, saving and uploading
 * each replace it, and closing the dialog cancels whichever one is current. uploadFilePath and
 * uploadSession outlive a single attempt, so a retry after a connection error resumes the same
 * file and session.
 */
using PrideVex;
using PrideVex.Social;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderCore;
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
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBRecorderUI
{
    public partial class UploadYoutubeDialog : BBDialogBase
    {
        /// <summary>
        /// The stages fall into two groups in UpdateUI. Connect through Main show gridMain, and
        /// SavingVideo through Complete show gridUploading; inside each group exactly one inner
        /// grid is visible.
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
            Complete,
        }

        /// <summary>
        /// Supplies the video path, the selection range, the subtitles, the item metadata and the
        /// editor, and its window becomes the dialog's Owner.
        /// </summary>
        private VideoEditControl videoEditControl;
        /// <summary>
        /// Changing this has no visible effect until UpdateUI runs, so every assignment in this
        /// class is followed by an UpdateUI call, either directly or at the end of the same block.
        /// </summary>
        private Stage stage;
        /// <summary>
        /// Null until the first authentication, save or upload. Each of those creates a new source,
        /// so CancelToken can only reach the most recent one.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Path of the rendered temporary file. UploadVideo sets it, and it is deleted on close or
        /// after any upload outcome other than a connection error.
        /// </summary>
        private string uploadFilePath;
        /// <summary>
        /// Resumable upload state. It is discarded when clearSession is true and kept for a retry,
        /// so the next VideoUpload call continues from its StartOffset.
        /// </summary>
        private VideoUploadSession uploadSession;
        /// <summary>
        /// Filled through the out parameters of the client calls. It separates a retryable
        /// connection failure from an outright failure or a cancellation.
        /// </summary>
        private bool uploadConnectionError;

        /// <summary>
        /// Used only to ask for the preferred H.264 encoder. The cast yields null if the
        /// application's main window is not a MainWindow.
        /// </summary>
        private MainWindow mainWindow
        {
            get { return (Application.Current.MainWindow as MainWindow); }
        }

        /// <summary>
        /// The window that hosts the edit control. It is null if the control does not sit inside a
        /// VideosWindow.
        /// </summary>
        private VideosWindow videosWindow
        {
            get { return (Window.GetWindow(videoEditControl) as VideosWindow); }
        }

        private App app = (App)Application.Current;

        /// <summary>
        /// Owner is set from the edit control's window before Init runs, so the account check
        /// starts as soon as the dialog is constructed.
        /// </summary>
        public UploadYoutubeDialog(VideoEditControl videoEditControl)
        {
            InitializeComponent();

            this.videoEditControl = videoEditControl;
            Owner = videosWindow;
            Init();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The template's close button follows the same Close path as Cancel, so
            // BBDialogBase_Closing cleanup always runs.
            btnClose.Click += btnCancel_Click;
        }

        /// <summary>
        /// Cancellation is signalled first, so that a running render or upload loop sees it, and
        /// only then is the temporary file removed.
        /// </summary>
        private void BBDialogBase_Closing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            CancelToken();
            DeleteTempFile();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// File.Exists returns false for a null path, so calling this before any upload has set
        /// uploadFilePath does nothing. Delete errors are swallowed so that closing always
        /// completes.
        /// </summary>
        private void DeleteTempFile()
        {
            try
            {
                if (File.Exists(uploadFilePath))
                {
                    File.Delete(uploadFilePath);
                }
            }
            catch
            {
            }
        }

        private void UpdateUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Example: with stage UploadingRetry, isUploading is true. gridMain collapses,
            // gridUploading shows, and among the inner grids only gridUploadingRetry is visible.
            bool isUploading = (
                (stage == Stage.SavingVideo) || 
                (stage == Stage.Uploading) || 
                (stage == Stage.UploadingRetry) ||
                (stage == Stage.Complete)
            );

            gridMain.Visibility = (!isUploading ? Visibility.Visible : Visibility.Collapsed);
            gridUploading.Visibility = (isUploading ? Visibility.Visible : Visibility.Collapsed);

            // The inner grids use Hidden rather than Collapsed, so they keep their layout space
            // inside the outer grid.
            gridInit.Visibility = ((stage == Stage.Init) ? Visibility.Visible : Visibility.Hidden); 
            gridConnect.Visibility = ((stage == Stage.Connect) ? Visibility.Visible : Visibility.Hidden);
            gridConnecting.Visibility = ((stage == Stage.Connecting) ? Visibility.Visible : Visibility.Hidden);
            gridInitRetry.Visibility = ((stage == Stage.InitRetry) ? Visibility.Visible : Visibility.Hidden);
            gridOptions.Visibility = ((stage == Stage.Main) ? Visibility.Visible : Visibility.Hidden);
            gridProgress.Visibility = ((stage == Stage.SavingVideo || stage == Stage.Uploading) ? Visibility.Visible : Visibility.Hidden);
            gridUploadingRetry.Visibility = ((stage == Stage.UploadingRetry) ? Visibility.Visible : Visibility.Hidden);
            gridComplete.Visibility = ((stage == Stage.Complete) ? Visibility.Visible : Visibility.Hidden);

            // Entering Main always reloads the title and the default description. A pass through
            // Init, for example after signing out, therefore overwrites anything the user typed.
            switch (stage)
            {
                case Stage.Main:
                    edtTitle.Text = videoEditControl.VideoItem.Title;
                    edtDescription.Text = string.Format(Properties.Resources.Created_with_p, FBConst.AppNameLong);
                    break;
                case Stage.SavingVideo:
                    lblUpload.Text = Properties.Resources.Saving_video_d;
                    lblVideoTitle.Text = Path.GetFileName(videoEditControl.VideoPath);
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
                    // If uploadSession is null, the null-conditional leaves the URL ending at the
                    // bare watch prefix.
                    lblUploadVideoUrl.Text = "https://www.youtube.com/watch?v=" + uploadSession?.VideoId;
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Close();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            StartAuthWithBrowser();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The authorization URL is written to edtConnectUrl so the user can copy it if the browser
        /// does not open. The background task blocks on the browser round trip with the new token,
        /// and the continuation decides the next stage on the UI thread.
        /// </summary>
        private void StartAuthWithBrowser()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            cancellationTokenSource = new CancellationTokenSource();

            stage = Stage.Connecting;
            UpdateUI();

            // openid, profile and email cover the account lookup in Init; youtube.upload covers
            // UploadVideo.
            var scope = new string[] { "openid", "https://www.googleapis.com/auth/userinfo.profile", "https://www.googleapis.com/auth/userinfo.email", "https://www.googleapis.com/auth/youtube.upload" };

            var authData = GoogleClient.CreateAuthData(FBConst.FBGoogleClientId, scope);

            edtConnectUrl.Text = authData.url;

            Task.Run(() =>
            {
                return GoogleClient.AuthenticateInBrowser(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret, FBConst.PrimeUrl + "/google-auth-success/", authData, cancellationTokenSource.Token).Result;
            }).ContinueWith((t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A null result, from failure or cancellation, leaves any token that was
                    // already stored untouched. Only a stored token leads back to Init; without
                    // one the dialog returns to Connect.
                    if (t.Result != null)
                    {
                        app.secureSettings.GoogleYoutubeAuth = new FBAuthToken { Access = t.Result.AccessToken, Refresh = t.Result.RefreshToken };
                        app.secureSettings.Save(BBHardwareId.Value.ToString());
                    }
                    // Brings the dialog to the front again after the user has been working in the
                    // browser.
                    Activate();
                    if (app.secureSettings.GoogleYoutubeAuth != null)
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

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only the source currently held in the field is cancelled; sources that were replaced
        /// earlier are not touched.
        /// </summary>
        private void CancelToken()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// With no stored token this stops at Connect. Otherwise it shows Init and asks Google for
        /// the account in the background, using the stored access token.
        /// </summary>
        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (app.secureSettings.GoogleYoutubeAuth == null)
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
                        // A token the client refreshes while reading the account is saved at once.
                        client.AuthUpdateEvent += (sender, e) =>
                        {
                            if (client.AuthResult != null)
                            {
                                app.secureSettings.GoogleYoutubeAuth = new FBAuthToken { Access = client.AccessToken, Refresh = client.RefreshToken };
                                app.secureSettings.Save(BBHardwareId.Value.ToString());
                            }
                        };
                        // The returned user info is null on failure, which the continuation treats
                        // as a sign that the account must be reconnected.
                        return client.GetUserInfo(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret, app.secureSettings.GoogleYoutubeAuth.Access);
                    }
                }).ContinueWith((t) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A non-null result fills in the account picture and name before Main is
                        // shown, so the options grid appears already populated.
                        if (t.Result != null)
                        {
                            UpdateUserInfo(t.Result);
                            stage = Stage.Main;
                        }
                        else
                        {
                            // connectionError selects InitRetry, which offers btnInitRetry,
                            // instead of sending the user back to Connect.
                            if (connectionError)
                            {
                                stage = Stage.InitRetry;
                            }
                            else
                            {
                                stage = Stage.Connect;
                            }
                        }
                        UpdateUI();
                    });
                }).ConfigureAwait(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// new Uri throws on a null or malformed picture URL. The exception is logged and the
        /// account name is still shown.
        /// </summary>
        private void UpdateUserInfo(UserInfoResult userInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(userInfo.PictureUrl);
                bitmap.EndInit();
                brushAccountImage.ImageSource = bitmap;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);
            }

            lblAccountName.Text = userInfo.Name;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Revocation runs synchronously on the UI thread. The stored token is then cleared and
        /// saved, so the Init call that follows always lands on Connect.
        /// </summary>
        private void btnSignOut_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (app.secureSettings.GoogleYoutubeAuth != null)
            {
                using (var client = new GoogleClient())
                {
                    client.RevokePermissions(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret, app.secureSettings.GoogleYoutubeAuth.Refresh, app.secureSettings.GoogleYoutubeAuth.Access);
                }
            }

            app.secureSettings.GoogleYoutubeAuth = null;
            app.secureSettings.Save(BBHardwareId.Value.ToString());

            Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Maps the combo box index: 1 gives Unlisted, 2 gives Private, and any other index,
        /// including -1 when nothing is selected, gives Public.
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
        /// The dialog switches to SavingVideo before rendering. Subtitle images are generated for
        /// the current selection, and their count decides whether the render includes subtitles.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.SavingVideo;
            UpdateUI();

            var preferredEncoder = mainWindow.GetPreferredH264Encoder();

            SRTItemSimple[] subItems = videoEditControl.GetSubItemsInSelection();

            TFBMovieObjectCore[] srtImages = videoEditControl.Editor.GenerateSubtitleImages(subItems, videoEditControl.SelectionStart, videoEditControl.SelectionEnd);

            // PrepareVideo replaces cancellationTokenSource before its first await, so the checks
            // in this continuation read the token that belongs to this render.
            PrepareVideo(preferredEncoder, srtImages.Length > 0).ContinueWith((t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The subtitle images are removed whatever the render outcome, because they
                    // were only needed while saving.
                    videoEditControl.Editor.DeleteSubtitlesImages(srtImages);

                    // An empty path without cancellation is a save failure: an error is shown and
                    // the dialog closes. A cancellation deletes whatever was written, and a valid
                    // path starts a fresh upload with clearSession true.
                    if (string.IsNullOrEmpty(t.Result) && !cancellationTokenSource.IsCancellationRequested)
                    {
                        BBDialog.Show(Properties.Resources.Failed_saving_file, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                        Close();
                    }
                    else if (cancellationTokenSource.IsCancellationRequested)
                        BBUtils.TryDeleteFile(t.Result);
                    else
                    {
                        DoUpload(t.Result, true);
                    }
                });
            }).ConfigureAwait(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reuses the rendered file and passes clearSession false, so the kept uploadSession
        /// resumes where the connection dropped.
        /// </summary>
        private void btnUploadingRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            DoUpload(uploadFilePath, false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// srt stays null here, so UploadVideo skips the subtitle step. Only srtLang is read from
        /// the recording info.
        /// </summary>
        private void DoUpload(string path, bool clearSession)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            stage = Stage.Uploading;
            UpdateUI();

            string srt = null;
            string srtLang = videoEditControl.VideoItem.RecordInfo.SrtLang;

            UploadVideo(path, edtTitle.Text, edtDescription.Text, GetPrivacy(), srt, srtLang, clearSession).ContinueWith((t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The failure dialog appears only when the user did not cancel and the
                    // connection did not fail. Those fall through to the branches below.
                    if (!t.Result && !cancellationTokenSource.IsCancellationRequested && !uploadConnectionError)
                    {
                        BBDialog.Show(Properties.Resources.Failed_uploading_video, Title, BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                        Close();
                    }
                    else
                    {
						// A connection error keeps the file and offers a retry. Success records
						// the upload stats. A false result after cancellation leaves stage at
						// Uploading, and UpdateUI simply redraws it.
						if (uploadConnectionError)
						{
                            stage = Stage.UploadingRetry;
							
						}
						else if (t.Result)
						{
							stage = Stage.Complete;
							
							//update stats
							app.fbStats.UpdateMovieStat(new FB_UpdateMovieStatYouTubeUpload(videoEditControl.VideoItem.RecordInfo.Id), false);
							// Counts one YouTube upload in the usage stats, in addition to the
							// per-movie stat on the line above.
							app.fbStats.AddUsageStat(UsageStatAction.UploadYouTube, "", 1);
						}
                        UpdateUI();
                    }
                    // The temporary file is kept only while a retry is possible; every other
                    // outcome deletes it.
                    if (stage != Stage.UploadingRetry)
                    {
                        DeleteTempFile();
                    }
                });
            }).ConfigureAwait(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called from the render thread. It reports false once cancellation is requested.
        /// BeginInvoke posts the bar update without making the render wait for the UI thread.
        /// </summary>
        private bool ProgressCallback(long current, long total)
        {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                return false;
            }

            Dispatcher.BeginInvoke(new Action(() => {
                pbProgress.Maximum = total;
                pbProgress.Value = current;
            }));

			return true;
        }

        /// <summary>
        /// Renders to a temporary path derived from the video path. On failure any partial file is
        /// deleted and null is returned; the editor is refreshed in either case.
        /// </summary>
        private async Task<string> PrepareVideo(TVideoEncoderInfoCore preferredEncoder, bool hasSubtitles)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // A fresh token is created for each save so that BBDialogBase_Closing can cancel this
            // render. Earlier sources stay cancelled.
            this.cancellationTokenSource = new CancellationTokenSource();

            string path = await Task.Run(() =>
            {
                var tempPath = BBUtils.GetTempFile(videoEditControl.VideoPath);

                if (!videoEditControl.SaveVideoAsNoUI(tempPath, preferredEncoder, hasSubtitles, ProgressCallback))
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                    tempPath = null;
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed saving video");
                }
                videoEditControl.Editor.Refresh();
                return tempPath;
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", path!=null);

            return path;
        }

        private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Example: Value 250 with Maximum 1000 gives 100.0 × 250 / 1000 = 25, shown as
            // "25.0%".
            lblProgressPerc.Text = $"{100.0 * pbProgress.Value / pbProgress.Maximum:0.0}%";
        }

        /// <summary>
        /// Repeats the account lookup with the stored token, without a new browser authentication.
        /// </summary>
        private void btnInitRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the finished video's watch URL. An error is shown if another application holds
        /// the clipboard.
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

        /// <summary>
        /// Copies the authorization URL so the user can open it manually in a browser.
        /// </summary>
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
        /// The access token is set on the client, a session is created if none exists, and
        /// VideoUpload is called repeatedly until the session completes, is cancelled, fails or
        /// reaches state None. A completed session is then finished, and any other state is
        /// cancelled on the server.
        /// </summary>
        private async Task<bool> UploadVideo(string path, string title, string desc, VideoPrivacy privacy, string srt, string srtLang, bool clearSession = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var fileInfo = new FileInfo(path);
            if (fileInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
                return false;
            }

            // The path is remembered so that BBDialogBase_Closing can delete it and a retry can
            // reuse it.
            uploadFilePath = path;
            uploadConnectionError = false;
            cancellationTokenSource = new CancellationTokenSource();

            using (GoogleClient client = new GoogleClient())
            {
                client.AuthUpdateEvent += (sender, e) => 
                {
                    if (client.AuthResult != null)
                    {
                        app.secureSettings.GoogleYoutubeAuth = new FBAuthToken { Access = client.AccessToken, Refresh = client.RefreshToken };
                        app.secureSettings.Save(BBHardwareId.Value.ToString());
                    }
                };

                try
                {
                    client.SetAccessToken(null, null, app.secureSettings.GoogleYoutubeAuth.Access);

                    // Formatted once, because the file size does not change during the loop.
                    var totalLengthStr = VideoEditControl.GetSizeFormatted(fileInfo.Length, 0);

                    if (clearSession)
                    {
                        uploadSession = null;
                    }

                    bool ret = await Task.Run(() =>
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task enter");

                        if (uploadSession == null)
                        {
                            uploadSession = client.InitVideoUpload(path, title, desc, privacy);
                        }

                        // Each pass sends part of the file and returns the updated session. A null
                        // session, one already Completed, or a cancellation request skips the loop
                        // entirely.
                        while (uploadSession != null && uploadSession.State != VideoSessionState.Completed && !cancellationTokenSource.IsCancellationRequested)
                        {
                            VideoUploadSession session = client.VideoUpload(uploadSession, path, out uploadConnectionError, cancellationTokenSource.Token);
                            if (uploadConnectionError)
                            {
                                break;
                            }

                            uploadSession = session;

                            // A null session or state None means the server gave up. The loop
                            // stops, and the code after it reports failure.
                            if (uploadSession == null || uploadSession.State == VideoSessionState.None)
                            {
                                break;
                            }

                            // Example: a StartOffset of 5,000,000 in a 20,000,000-byte file puts
                            // the bar at a quarter.
                            var uploadedLengthStr = VideoEditControl.GetSizeFormatted(uploadSession.StartOffset, fileInfo.Length);
                            var completedLength = uploadSession.StartOffset;

                            // completedLength is copied into a local so that the posted action
                            // shows this pass's offset even if the loop has moved on.
                            Dispatcher.BeginInvoke(new Action(() => {
                                pbProgress.Maximum = fileInfo.Length;
                                pbProgress.Value = completedLength;
                                lblProgressSize.Text = uploadedLengthStr + " / " + totalLengthStr;
                            }));
                        }

                        // A connection error skips both finishing and cancelling, so the session
                        // stays intact for btnUploadingRetry_Click to resume.
                        if (uploadSession != null && !uploadConnectionError)
                        {
                            bool result = (uploadSession.State != VideoSessionState.None);

                            if (uploadSession.State == VideoSessionState.Completed)
                            {
                                // FinishVideoUpload can set uploadConnectionError too, which leads
                                // DoUpload to UploadingRetry even after every chunk was sent.
                                result = client.FinishVideoUpload(uploadSession, title, desc, privacy, out uploadConnectionError);

                                if (result && !string.IsNullOrEmpty(srt))
                                {
                                    if (!client.VideoUploadSubtitles(uploadSession, srt, srtLang, out uploadConnectionError))
                                    {
                                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed uploading subtitles");
                                    }
                                }
                            }
                            else
                            {
                                // The loop stopped before completion, normally through
                                // cancellation, so the partial upload is cancelled on the server
                                // and counts as not done.
                                client.CancelVideoUpload(uploadSession);
                                result = false;
                            }

                            return result;
                        }

                        BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task exit with false");

                        return false;
                    });

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);

                    return ret;
                }
                catch (Exception e)
                {
                    // Any exception, including one from a missing stored token, is logged and
                    // turned into a false result. uploadConnectionError keeps whatever value it
                    // had reached.
                    BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block");
                    BBLog.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }

            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false");
            return false;
        }
    }
}
