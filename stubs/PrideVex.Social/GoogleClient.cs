// Stand-in for the maker's Google client (Google sign-in, YouTube upload, Google Drive upload):
// signs in, answers and stores through CloudStandIn, with no network. The sign-in completes at
// once from its inputs; uploads are copied into CloudStandIn\YouTube and CloudStandIn\GoogleDrive.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public class GoogleClient : SocialClient
    {
        const string Service = "Google";

        /// <summary>
        /// The tokens of the last renewal this client made; null until it renews.
        /// </summary>
        public RefreshTokenResult AuthResult { get; private set; }

        public string AccessToken
        {
            get { return AuthResult?.AccessToken; }
        }

        public string RefreshToken
        {
            get { return AuthResult?.RefreshToken; }
        }

        public static AuthInBrowserData CreateAuthData(string clientId, string[] scopes)
        {
            return CloudStandIn.CreateAuthData(Service, clientId, scopes);
        }

        /// <summary>
        /// Opens no browser: signs in as if the user had agreed and the browser had come back to
        /// redirectUrl with the page's code. Null when cancelled.
        /// </summary>
        public static Task<RefreshTokenResult> AuthenticateInBrowser(string clientId, string clientSecret, string redirectUrl, AuthInBrowserData authData, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult<RefreshTokenResult>(null);
            return Task.FromResult(CloudStandIn.SignIn(Service, clientId, clientSecret, authData, CloudStandIn.GetAuthCode(authData)));
        }

        /// <summary>
        /// An expired access token is renewed for its account, kept in AuthResult and announced
        /// through AuthUpdateEvent. False for a token the service does not know.
        /// </summary>
        bool CheckAccessToken()
        {
            if (CloudStandIn.IsAccessTokenValid(Service, accessToken))
                return true;
            AuthResult = CloudStandIn.RenewAccessToken(Service, accessToken);
            if (AuthResult == null)
                return false;
            accessToken = AuthResult.AccessToken;
            OnAuthUpdate(new AuthUpdateEventArgs { IsUpdated = true, AccessToken = accessToken });
            return true;
        }

        public UserInfoResult GetUserInfo(string clientId, string clientSecret, string accessToken)
        {
            SetAccessToken(clientId, clientSecret, accessToken);
            if (!CheckAccessToken())
                return null;
            return CloudStandIn.GetUserInfo(Service, this.accessToken);
        }

        public bool RevokePermissions(string clientId, string clientSecret, string refreshToken, string accessToken)
        {
            return CloudStandIn.Revoke(Service, refreshToken, accessToken);
        }

        public VideoUploadSession InitVideoUpload(string path, string title, string description, VideoPrivacy privacy)
        {
            if (!CheckAccessToken())
                return null;
            return CloudStandIn.InitUpload("YouTube", Path.GetFileName(path));
        }

        public VideoUploadSession VideoUpload(VideoUploadSession session, string path, out bool connectionError, CancellationToken cancellationToken)
        {
            connectionError = false;
            if (!CheckAccessToken())
            {
                session.State = VideoSessionState.None;
                return session;
            }
            return CloudStandIn.UploadChunk(session, path, VideoSessionState.Completed, out connectionError, cancellationToken);
        }

        public bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            return CloudStandIn.FinishUpload(session, title, description, privacy);
        }

        /// <summary>
        /// Stores the subtitles beside the copy as <copy>.<language>.srt.
        /// </summary>
        public bool VideoUploadSubtitles(VideoUploadSession session, string srt, string language, out bool connectionError)
        {
            connectionError = false;
            File.WriteAllText(new Uri(session.UploadUrl).LocalPath + "." + language + ".srt", srt);
            return true;
        }

        public void CancelVideoUpload(VideoUploadSession session)
        {
            CloudStandIn.CancelUpload(session);
        }

        public VideoUploadSession InitVideoUploadDrive(string path, string fileName)
        {
            if (!CheckAccessToken())
                return null;
            return CloudStandIn.InitUpload("GoogleDrive", fileName);
        }

        /// <summary>
        /// As VideoUpload, but the last chunk leaves the session Finishing.
        /// </summary>
        public VideoUploadSession VideoUploadDrive(VideoUploadSession session, string path, out bool connectionError, CancellationToken cancellationToken)
        {
            connectionError = false;
            if (!CheckAccessToken())
            {
                session.State = VideoSessionState.None;
                return session;
            }
            return CloudStandIn.UploadChunk(session, path, VideoSessionState.Finishing, out connectionError, cancellationToken);
        }

        /// <summary>
        /// Records the privacy as the file's sharing and gives the copy's file:// link; null when
        /// the copy is missing.
        /// </summary>
        public GoogleDriveFile FinishVideoUploadDrive(VideoUploadSession session, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            if (!CloudStandIn.FinishUpload(session, null, null, privacy))
                return null;
            return new GoogleDriveFile { webViewLink = session.UploadUrl, webContentLink = session.UploadUrl };
        }

        public void CancelVideoUploadDrive(VideoUploadSession session)
        {
            CloudStandIn.CancelUpload(session);
        }
    }
}
