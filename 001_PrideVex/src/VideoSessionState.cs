namespace PrideVex
{
    /// <summary>
    /// Where a chunked upload stands. None: the service gave no usable session. Uploading: bytes
    /// remain to be sent. Finishing: all bytes sent, the file still to be finished (Drive).
    /// Completed: all bytes taken. Error: the service refused the upload (see VideoSessionError).
    /// </summary>
    public enum VideoSessionState
    {
        None,
        Uploading,
        Finishing,
        Completed,
        Error
    }
}
