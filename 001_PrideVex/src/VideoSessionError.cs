namespace PrideVex
{
    /// <summary>
    /// Why the service refused an upload; NoApplicationFolderRights: the app may not create or
    /// write its own folder in the account.
    /// </summary>
    public enum VideoSessionError
    {
        None,
        NoApplicationFolderRights
    }
}
