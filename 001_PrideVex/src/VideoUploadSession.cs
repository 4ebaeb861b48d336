namespace PrideVex
{
    /// <summary>
    /// One resumable upload: StartOffset is the number of bytes the service has taken so far, so a
    /// retry goes on from there. UploadUrl is where the service takes the bytes; VideoId names the
    /// upload, and after finishing it may hold the link to it.
    /// </summary>
    public class VideoUploadSession
    {
        public VideoSessionState State;
        public VideoSessionError Error;
        public long StartOffset;
        public string UploadUrl;
        public string VideoId;
    }
}
