/*
 * Plain data holders with public fields and no logic: export settings, a command callback paired
 * with a progress flag, and the audio position reported when a frame is displayed.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderCore;
using FBThirdPartyToolkit;
using FBTypesCore;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Windows;

namespace FBRecorderUI {
    public class VideoEditorExportOptions {
        public TFBVideoAudioExportTypeCore Format;
        public int Width;
        public int Height;
        public int Quality;
        public Tuple<long, long> FPS;
        public TVideoEncoderInfoCore videoEncoder;
        public TAudioEncoderInfoCore audioEncoder;

        public VideoEditorExportOptions()
        {
        }
    }

    /// <summary>
    /// Carries the same size, frame rate and encoder fields as VideoEditorExportOptions, but has no
    /// Format or Quality.
    /// </summary>
    public class VideoEditorExportMP4Options
    {
        public int Width;
        public int Height;
        public Tuple<long, long> FPS;
        public TVideoEncoderInfoCore videoEncoder;
        public TAudioEncoderInfoCore audioEncoder;
    }

    public class CommandItem
    {
        /// <summary>
        /// Nothing here calls Func, so the caller that runs the command decides what its bool
        /// result and DoProgress mean.
        /// </summary>
        public Func<bool> Func;
        public bool DoProgress;
    }

    public class FrameDisplayedEventArgs {
        /// <summary>
        /// Gives the displayed frame's position as an audio sample index, not as a frame number or
        /// a time.
        /// </summary>
        public long i64AudioSampleIndex;
    }
}
