/*
 * Lists the recorder states; `CrashStat` ranks them by declaration order, with `Recording` and
 * later counting higher.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBTypesCore;
using FBUtils;
using System.Windows;
using System.Windows.Controls;

namespace FBRecorderUI
{
    public enum FBRecorderState
    {
        RecordWindowActive,
        VideosWindowActive,
        ClipperWindowActive,
        Recording,
        WebcamInit,
        SettingsWindowActive
    }
}
