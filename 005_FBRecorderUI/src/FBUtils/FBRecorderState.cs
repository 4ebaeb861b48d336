/*
 * Enumerates recorder states, from which window is active to recording and webcam setup, numbered
 * 0 to 5.
 */
namespace FBUtils
{
    public enum FBRecorderState
    {
        RecordWindowActive = 0,
        VideosWindowActive = 1,
        ClipperWindowActive = 2,
        Recording = 3,
        WebcamInit = 4,
        SettingsWindowActive = 5,
    }
}
