namespace PrideVex
{
    /// <summary>
    /// The tokens a sign-in gives: the access token for calls and the refresh token that gets new
    /// access tokens.
    /// </summary>
    public class RefreshTokenResult
    {
        public string AccessToken;
        public string RefreshToken;
    }
}
