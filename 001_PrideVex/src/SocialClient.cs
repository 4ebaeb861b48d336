using System;

namespace PrideVex.Social
{
    /// <summary>
    /// Base of the cloud clients: holds the access token the calls use and raises AuthUpdateEvent
    /// when that token needs renewing.
    /// </summary>
    public abstract class SocialClient : IDisposable
    {
        public event EventHandler<AuthUpdateEventArgs> AuthUpdateEvent;

        protected string clientId;
        protected string clientSecret;
        protected string accessToken;

        public void SetAccessToken(string clientId, string clientSecret, string accessToken)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.accessToken = accessToken;
        }

        protected void OnAuthUpdate(AuthUpdateEventArgs e)
        {
            AuthUpdateEvent?.Invoke(this, e);
        }

        public virtual void Dispose()
        {
        }
    }
}
