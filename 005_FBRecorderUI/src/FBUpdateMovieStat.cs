/*
 * Describes partial updates to a movie statistic. A base class carries the movie's id and the
 * running application version. Subclasses each add the fields for one kind of change: full
 * recording details, an upload flag per cloud service, an export count, or a clipped flag. The
 * upload subclasses set their flag to true in the constructor, so creating one already states that
 * the upload happened. FBIncrementAttribute marks a property, and here only MP4ExportCount carries
 * it.
 */
using System;

namespace FBRecorderUI
{
    /// <summary>
    /// The attribute has no members, so only its presence on a property carries meaning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class FBIncrementAttribute: Attribute
    {
    }

    public class FB_UpdateMovieStatBase
    {
        public Guid Id { get; set; }
        public String Version { get; set; }

        /// <summary>
        /// An id that is null or not a valid GUID, such as "abc", becomes Guid.Empty instead of
        /// throwing, so the empty value is the only sign of a bad id.
        /// </summary>
        public FB_UpdateMovieStatBase(String id)
        {
            Guid idVal;
            if (Guid.TryParse(id, out idVal))
            {
                Id = idVal;
            }
            else
            {
                Id = Guid.Empty;
            }

            // Version is filled in here from the running application for every subclass, so
            // callers never set it themselves.
            Version = PrideVex.BBUtils.GetApplicationVersion();
        }
    }

    public class FB_UpdateMovieStat: FB_UpdateMovieStatBase
    {
        public Int64 Duration { get; set; }
        public Int64 FileSize { get; set; }
        public Int32 Width { get; set; }
        public Int32 Height { get; set; }
        public Boolean HasWebcam { get; set; }
        public Boolean HasScreen { get; set; }
        public Boolean HasAudioMic { get; set; }
        public Boolean HasAudioPC { get; set; }
        public Int32 RecordMode { get; set; }
        public Boolean IsEncoderHardware { get; set; }
        public Int32 EncoderType { get; set; }
        public String EncoderName { get; set; }
        public Boolean TimeLimitReached { get; set; }
        public DateTime CreationTime { get; set; }

        public FB_UpdateMovieStat(String id): base(id)
        {
        }
    }

    public class FB_UpdateMovieStatYouTubeUpload : FB_UpdateMovieStatBase
    {
        public Boolean YouTubeUploaded { get; set; }

        public FB_UpdateMovieStatYouTubeUpload(String id): base(id)
        {
            YouTubeUploaded = true;
        }
    }

    public class FB_UpdateMovieStatGoogleDriveUpload : FB_UpdateMovieStatBase
    {
        public Boolean GoogleDriveUploaded { get; set; }

        public FB_UpdateMovieStatGoogleDriveUpload(String id): base(id)
        {
            GoogleDriveUploaded = true;
        }
    }

    public class FB_UpdateMovieStatDropboxUpload : FB_UpdateMovieStatBase
    {
        public Boolean DropboxUploaded { get; set; }

        public FB_UpdateMovieStatDropboxUpload(String id): base(id)
        {
            DropboxUploaded= true;
        }
    }

    public class FB_UpdateMovieStatOneDriveUpload : FB_UpdateMovieStatBase
    {
        public Boolean OneDriveUploaded { get; set; }

        public FB_UpdateMovieStatOneDriveUpload(String id): base(id)
        {
            OneDriveUploaded= true;
        }
    }

    public class FB_UpdateMovieStatMP4ExportCount : FB_UpdateMovieStatBase
    {
        [FBIncrement]
        public Int32 MP4ExportCount { get; set; }

        /// <summary>
        /// The value defaults to 1, so new FB_UpdateMovieStatMP4ExportCount(id) stands for a single
        /// export.
        /// </summary>
        public FB_UpdateMovieStatMP4ExportCount(String id, Int32 value = 1): base(id)
        {
            MP4ExportCount = value;
        }
    }

    public class FB_UpdateMovieStatClipped : FB_UpdateMovieStatBase
    {
        public Boolean Clipped { get; set; }

        /// <summary>
        /// Unlike the upload flags, Clipped takes its value from the caller, so it can also be set
        /// to false.
        /// </summary>
        public FB_UpdateMovieStatClipped(String id, Boolean value): base(id)
        {
            Clipped = value;
        }
    }
}
