// Stand-in for the maker's Microsoft client (Microsoft sign-in, OneDrive upload into the app's
// folder): signs in, answers and stores through CloudStandIn, with no network. The sign-in
// completes at once from its inputs; uploads are copied into CloudStandIn\OneDrive, and a token
// without the Files.ReadWrite.AppFolder scope gets NoApplicationFolderRights.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PrideVex.Social
{
    public class MicrosoftClient : SocialClient
    {
        const string Service = "Microsoft";

        public enum ErrorCode
        {
            Success,
            Cancelled
        }

        public class AuthenticateInBrowserResult
        {
            public ErrorCode Result;
            public RefreshTokenResult Token;
        }

        public static AuthInBrowserData CreateAuthData(string clientId, string[] scopes)
        {
            return CloudStandIn.CreateAuthData(Service, clientId, scopes);
        }

        /// <summary>
        /// Opens no browser: signs in as if the user had agreed and the browser had come back to
        /// redirectUrl with the page's code. Cancelled, without a token, when cancelled.
        /// </summary>
        public static Task<AuthenticateInBrowserResult> AuthenticateInBrowser(string clientId, string clientSecret, string redirectUrl, AuthInBrowserData authData, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult(new AuthenticateInBrowserResult { Result = ErrorCode.Cancelled });
            return Task.FromResult(new AuthenticateInBrowserResult { Result = ErrorCode.Success, Token = CloudStandIn.SignIn(Service, clientId, clientSecret, authData, CloudStandIn.GetAuthCode(authData)) });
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

        /// <summary>
        /// The account, with its picture handed out as a stream rather than a URL.
        /// </summary>
        public UserInfoResult GetUserInfo(string clientId, string clientSecret, ref string refreshToken, ref string accessToken, out bool connectionError)
        {
            if (GetAccessTokenState(clientId, clientSecret, ref refreshToken, ref accessToken, out connectionError) == null)
                return null;
            UserInfoResult userInfo = CloudStandIn.GetUserInfo(Service, accessToken);
            userInfo.PictureStream = new MemoryStream(File.ReadAllBytes(new System.Uri(userInfo.PictureUrl).LocalPath));
            userInfo.PictureUrl = null;
            return userInfo;
        }

        public VideoUploadSession InitVideoUpload(string path, string title, string description, VideoPrivacy privacy)
        {
            if (!CheckAccessToken())
                return null;
            if (!CloudStandIn.HasScope(Service, accessToken, "Files.ReadWrite.AppFolder"))
                return new VideoUploadSession { State = VideoSessionState.Error, Error = VideoSessionError.NoApplicationFolderRights };
            return CloudStandIn.InitUpload("OneDrive", title ?? Path.GetFileName(path));
        }

        public VideoUploadSession VideoUpload(VideoUploadSession session, string path, out bool connectionError, CancellationToken cancellationToken)
        {
            connectionError = false;
            if (!CheckAccessToken())
            {
                session.State = VideoSessionState.Error;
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
