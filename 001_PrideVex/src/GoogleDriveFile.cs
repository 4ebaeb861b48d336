/*
 * Holds two link fields for a Google Drive file record.
 */
namespace PrideVex
{
    public class GoogleDriveFile
    {
        public string webContentLink;
        public string webViewLink;
    }
}
