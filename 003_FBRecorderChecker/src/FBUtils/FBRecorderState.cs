/*
 * Recorder states tracked by CrashStat; declaration order sets their priority there.
 */
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils {
    public enum FBRecorderState {
        RecordWindowActive,
        VideosWindowActive,
        ClipperWindowActive,
        Recording,
        WebcamInit,
        SettingsWindowActive
    }
}
