// Stand-in for the maker's Dropbox client (Dropbox sign-in by pasted code, upload, shared link):
// signs in, answers and stores through CloudStandIn, with no network. The "browser" sign-in
// writes CloudStandIn\Dropbox\signin.html with the code to paste and opens it; uploads are
// copied into CloudStandIn\Dropbox and the shared link is the copy's file:// URI.
using System.IO;
using System.Threading;

namespace PrideVex.Social
{
    public class DropboxClient : SocialClient
    {
        const string Service = "Dropbox";

        public static AuthInBrowserData CreateAuthData(string clientId, string[] scopes)
        {
            return CloudStandIn.CreateAuthData(Service, clientId, scopes);
        }

        public static void AuthenticateInBrowser(string clientId, string clientSecret, AuthInBrowserData authData)
        {
            BBUtils.NavigateWeb(CloudStandIn.WriteSignInPage(Service, authData));
        }

        /// <summary>
        /// Signs in with the code the sign-in page showed for this request; null for any other
        /// code.
        /// </summary>
        public static RefreshTokenResult ExchangeAuthCode(string clientId, string clientSecret, AuthInBrowserData authData, string code)
        {
            if (code == null || code.Trim() != CloudStandIn.GetAuthCode(authData))
                return null;
            return CloudStandIn.SignIn(Service, clientId, clientSecret, authData, code.Trim());
        }

        /// <summary>
        /// When the access token no longer works, AuthUpdateEvent is asked for a new one. False
        /// when none that works comes back.
        /// </summary>
        bool CheckAccessToken()
        {
            if (CloudStandIn.IsAccessTokenValid(Service, accessToken))
                return true;
            var e = new AuthUpdateEventArgs();
            OnAuthUpdate(e);
            if (e.IsUpdated)
                accessToken = e.AccessToken;
            return CloudStandIn.IsAccessTokenValid(Service, accessToken);
        }

        public GetAccessTokenStateResult GetAccessTokenState(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            connectionError = false;
            return CloudStandIn.GetAccessTokenState(Service, ref refreshToken, ref accessToken);
        }

        public UserInfoResult GetUserInfo(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            if (GetAccessTokenState(clientId, clientSecret, ref refreshToken, ref accessToken, out connectionError) == null)
                return null;
            return CloudStandIn.GetUserInfo(Service, accessToken);
        }

        /// <summary>
        /// Forgets the account; the last two arguments are passed null by the caller and not used.
        /// </summary>
        public bool RevokePermissions(string clientId, string clientSecret, string refreshToken, string accessToken, object arg5, object arg6)
        {
            return CloudStandIn.Revoke(Service, refreshToken, accessToken);
        }

        public VideoUploadSession InitVideoUpload(string path, string title, string description, VideoPrivacy privacy)
        {
            if (!CheckAccessToken())
                return null;
            return CloudStandIn.InitUpload(Service, Path.GetFileName(path));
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

        /// <summary>
        /// Shares the copy: VideoId becomes its file:// link.
        /// </summary>
        public bool FinishVideoUpload(VideoUploadSession session, string title, string description, VideoPrivacy privacy, out bool connectionError)
        {
            connectionError = false;
            if (!CloudStandIn.FinishUpload(session, title, description, privacy))
                return false;
            session.VideoId = session.UploadUrl;
            return true;
        }

        public void CancelVideoUpload(VideoUploadSession session)
        {
            CloudStandIn.CancelUpload(session);
        }
    }
}
