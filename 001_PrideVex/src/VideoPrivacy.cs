namespace PrideVex
{
    /// <summary>
    /// Who may see an uploaded video: the first three are the video services' levels, the Drive
    /// ones the sharing of a stored file (only the owner, anyone with the link, everyone).
    /// </summary>
    public enum VideoPrivacy
    {
        Public,
        Unlisted,
        Private,
        DrivePrivate,
        DriveLink,
        DrivePublic
    }
}
