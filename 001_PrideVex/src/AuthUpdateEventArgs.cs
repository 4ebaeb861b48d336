using System;

namespace PrideVex.Social
{
    /// <summary>
    /// Raised by a client whose access token no longer works; a handler that gets a new one sets
    /// IsUpdated and AccessToken, and the client goes on with it.
    /// </summary>
    public class AuthUpdateEventArgs : EventArgs
    {
        public bool IsUpdated;
        public string AccessToken;
    }
}
