using System.Collections.Generic;

namespace PrideVex
{
    /// <summary>
    /// The state of an access token as the service reports it: whether it is still good, and the
    /// scopes it was granted.
    /// </summary>
    public class GetAccessTokenStateResult
    {
        public bool Result;
        public List<string> Scopes = new List<string>();
    }
}
