/*
 * Declares the application's plain enumerations, none with methods: result codes for stat, command
 * and send operations, close and tab options for windows and settings, splash-screen stages, undo
 * item kinds, webcam effect and preview states, feature limitations, FBWSDataType message kinds
 * and usage-stat actions. Every member has an explicit number, so reordering members or inserting
 * new ones does not change the numbers of the existing ones.
 */
namespace FBRecorderUI
{
    public enum AddCommonStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
        /// <summary>
        /// Only this stat result enum has an Error member; AddMovieStatResults and
        /// AddUsageStatResults end at LicenceNotFound.
        /// </summary>
        Error = 3,
    }

    public enum AddMovieStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
    }

    public enum AddUsageStatResults
    {
        Success = 0,
        InvalidData = 1,
        LicenceNotFound = 2,
    }

    public enum CommandResult
    {
        Success = 0,
        Cancelled = 1,
        Failed = 2,
    }

    public enum FBCloseMode
    {
        Normal = 0,
        Silent = 1,
    }

    public enum FBLimitation
    {
        PCAudio = 0,
        HDVideo = 1,
        RecordingTime = 2,
        ScheduleRecording = 3,
    }

    public enum FBWSDataType
    {
        Status = 0,
        Close = 1,
        BlurElement = 2,
        StartRecording = 3,
        StopRecording = 4,
    }

    public enum FBWebcamEffectKind
    {
        NoEffect = 0,
        Blur = 1,
        Transparent = 2,
        Image = 3,
        AddNew = 4,
    }

    public enum FBWindowEventKind
    {
        Hide = 0,
        Close = 1,
    }

    public enum OnSettingCloseMode
    {
        Normal = 0,
        RestartApp = 1,
        UpdateApp = 2,
    }

    public enum SendStatRes
    {
        Success = 0,
        NetworkError = 1,
        ParseError = 2,
    }

    public enum SettingsDialogTabOption
    {
        None = 0,
        SendReport = 1,
        License = 2,
        Privacy = 3,
    }

    public enum SplashState
    {
        Init = 0,
        CheckUpdates = 1,
        CheckLicense = 2,
        Load = 3,
        Done = 4,
    }

    public enum UndoItemKind
    {
        Insert = 0,
        Remove = 1,
        Change = 2,
        Update = 3,
    }

    public enum UsageStatAction
    {
        RecorderRun = 0,
        VideosOpened = 1,
        ClipperOpened = 2,
        Record = 3,
        MP4Export = 4,
        UploadYouTube = 5,
        UploadGoogleDrive = 6,
        UploadDropbox = 7,
        StopViaTray = 8,
        StopViaToolbar = 9,
        RecordWebcamFullscreen = 10,
        /// <summary>
        /// UploadOneDrive takes 11, after RecordWebcamFullscreen, so the numbering does not keep
        /// the upload actions together.
        /// </summary>
        UploadOneDrive = 11,
    }

    public enum WebcamPreviewState
    {
        /// <summary>
        /// Unknown is -1, outside the range of the other members, so default(WebcamPreviewState) is
        /// Dispose, not Unknown.
        /// </summary>
        Unknown = -1,
        Dispose = 0,
        Init = 1,
        Release = 2,
        Reset = 3,
    }
}
