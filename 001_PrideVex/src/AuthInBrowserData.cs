namespace PrideVex
{
    /// <summary>
    /// A browser sign-in request: url is the sign-in page, with the client id and the scopes asked
    /// for in its query.
    /// </summary>
    public class AuthInBrowserData
    {
        public string url;
    }
}
