using System.IO;

namespace PrideVex
{
    /// <summary>
    /// Helpers for the update downloads kept in a program's updates folder.
    /// </summary>
    public static class BBUpdate
    {
        /// <summary>
        /// Deletes every downloaded file in the updates folder; files in use stay. A missing folder
        /// leaves nothing to do.
        /// </summary>
        public static void CleanDownloads(string updatesPath)
        {
            if (!Directory.Exists(updatesPath))
                return;
            foreach (string file in Directory.GetFiles(updatesPath))
                BBUtils.TryDeleteFile(file);
        }
    }
}
