/*
 * Names the pack icons as enum members, and code elsewhere uses a member to pick an icon's
 * drawing. None of the members sets its own value, so C# numbers them from zero in the order they
 * are declared. Moving a member, or adding one anywhere but the end, changes the number of every
 * member after it. That matters for any stored or cast numeric values.
 */
using System.Collections.Generic;

namespace FBStyleNew
{
    /// <summary>
    /// Specifies a pack icon's vector data.
    /// </summary>
    public enum FBPackIconKind
    {
        /// <summary>
        /// Videos is the first member, so it has the value 0 and is also the value of
        /// default(FBPackIconKind).
        /// </summary>
        Videos,

        Cog,

        DotsHorizontal,

        DotsVertical,

        Close,

        CloseDialog,

        CloseAlt,

        Close2,

        ChevronLeft,

        ChevronRight,

        ChevronTop,

        ChevronBottom,

        Volume,

        Volume2,

        VolumeUp,

        VolumeOff,

        Unlocked,

        Locked,

        ArrowLeft,

        ArrowUpDown,

        ArrowLeftRight,

        ArrowRight2,

        Play,

        Play2,

        Play3,

        Pause,

        Stop,

        Restart,

        Trash,

        Trash2,

        Trash3,

        SidebarMinimize,

        Edit2,

        Crown,

        Crown2,

        Crown3,

        Tiles,

        List,

        ContentCut,

        ContentCut2,

        InfoCircle,

        InfoCircle2,

        InfoRect,

        Pencil,

        Copy,

        Folder,

        Disk,

        Waveform,

        Backward5,

        Forward5,

        YouTube,

        Private,

        Public,

        Unlisted,

        GoogleDrive,

        OneDrive,

        ViewExternal,

        Dropbox,

        TickRound,

        ExclamationCircle,

        Calc,

        StopSign,

        Plus,

        Speaker,

        Check,

        Circle,

        Target,

        TargetSmall,

        Image,

        QuestionCircle,

        QuestionCircle2,

        NoPhoto,

        Frame,

        Language,

        Clock,

        Clock2,

        Repeat,

        Edit,

        EmptyBox,

        MoveUp,

        SocialSharing,

        VideoCall,

        GIF,

        Warning,

        Stars,

        ClosedCaptioning,

        Undo,

        Redo,

        Bolt,

        NoEffect,

        Sticker,

        MagicLine,

        Film,

        Microphone,

        CloseOverlay,

        Cog2,

        LicenseKey,

        Pencil2,

        ViewExternal2,

        Display,

        Repeat2,

        WifiOff,

        Hide,

        TablerBlur,

        More,

        /// <summary>
        /// Crown4 is the 106th member, so its value is 105. New icons added after it keep the
        /// existing numbers unchanged.
        /// </summary>
        Crown4,
    }
}
