/*
 * Checks which of upload, streaming and Drive upload GetAccessTokenStateGoogleResult allows for a
 * given set of scope strings.
 */
using PrideVex;
using Xunit;

namespace FBRecorder.Tests
{
    public class GetAccessTokenStateGoogleResultTests
    {
        [Fact]
        public void ScopesDecideUploadStreamingAndDrive()
        {
            var uploadOnly = new GetAccessTokenStateGoogleResult { Result = true };
            uploadOnly.Scopes.Add("https://www.googleapis.com/auth/youtube.upload");
            Assert.True(uploadOnly.IsVideoUploadAllowed);
            Assert.False(uploadOnly.IsStreamingAllowed);
            Assert.False(uploadOnly.IsVideoUploadDriveAllowed);

            // The broad youtube scope covers both upload and streaming, and drive.file adds Drive
            // upload.
            var full = new GetAccessTokenStateGoogleResult { Result = true };
            full.Scopes.Add("https://www.googleapis.com/auth/youtube");
            full.Scopes.Add("https://www.googleapis.com/auth/drive.file");
            Assert.True(full.IsVideoUploadAllowed);
            Assert.True(full.IsStreamingAllowed);
            Assert.True(full.IsVideoUploadDriveAllowed);

            // Result is left unset, and a read-only Drive scope alone is expected to allow neither
            // upload nor Drive upload.
            var none = new GetAccessTokenStateGoogleResult();
            none.Scopes.Add("https://www.googleapis.com/auth/drive.readonly");
            Assert.False(none.IsVideoUploadAllowed);
            Assert.False(none.IsVideoUploadDriveAllowed);
        }
    }
}
