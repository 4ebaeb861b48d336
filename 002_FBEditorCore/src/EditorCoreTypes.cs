/*
 * Declares callback delegates, an audio device record and int-backed enums for movie object kinds,
 * MP4 save modes, transitions and waveform sample types.
 */
using System.Runtime.InteropServices;

namespace FBEditorCore
{
    public delegate void TEndOfPlayEvent();

    public delegate void TFrameDisplayedEvent(long i64AudioSampleIndex);

    /// <summary>
    /// The returned bool crosses to unmanaged code as one byte rather than the default four-byte
    /// BOOL.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool TProgressorEvent(long i64Current, long i64Total);

    public class TFBAudioDeviceDescCore
    {
        public string Name;
        public string Id;
    }

    /// <summary>
    /// Values are explicit and not sequential, so int casts rely on these numbers, not member
    /// order.
    /// </summary>
    public enum TFBMovieObjectType : int
    {
        Unknown = 0,
        Video = 14,
        Audio = 11,
        Image = 21,
        ZoomPanEffect = 50,
    }

    public enum TFBSaveRawMP4EncodeModeCore : int
    {
        No = 0,
        UseNearestKeyframes = 1,
        Partial = 2,
        Full = 3,
    }

    public enum TFBTransitionEffectKindCore : int
    {
        Unknown = -1,
        FadeThroughWhite = 0,
        FadeThroughBlack = 1,
        CrossFade = 2,
    }

    public enum TWaveFormTypeCore : int
    {
        unknown = 0,
        int8 = 1,
        uint8 = 2,
        int16 = 3,
        uint16 = 4,
    }
}
