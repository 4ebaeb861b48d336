/*
 * Derives YouTube and Drive permission flags from the OAuth scope list inherited from the base
 * result, recomputing each flag from that list on every read.
 */
using System.Linq;

namespace PrideVex
{
    public class GetAccessTokenStateGoogleResult : GetAccessTokenStateResult
    {
        public bool IsVideoUploadAllowed
        {
            get
            {
                return Scopes.Contains("https://www.googleapis.com/auth/youtube") || Scopes.Contains("https://www.googleapis.com/auth/youtube.upload");
            }
        }

        public bool IsStreamingAllowed
        {
            get
            {
                // Streaming requires the full youtube scope; a token granted only the upload scope
                // allows uploads but reports streaming as not allowed.
                return Scopes.Contains("https://www.googleapis.com/auth/youtube");
            }
        }

        public bool IsVideoUploadDriveAllowed
        {
            get
            {
                return Scopes.Contains("https://www.googleapis.com/auth/drive") || Scopes.Contains("https://www.googleapis.com/auth/drive.file");
            }
        }
    }
}
