/*
 * Wraps a native media information handle from the engine. ReadMediaInformation opens a file with
 * a progress callback and, on success, hands the handle to the private constructor, which copies
 * the video and audio track lists into managed objects at once. GetAudioPeaks works on the handle
 * kept by the instance, while GetVideoFrame is static and opens the file by name. DisposeManaged
 * ends in DisposeUnmanaged, which closes the handle.
 */
using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BBLogLibraryCore;

namespace FBMediaInfoCore
{
    /// <summary>
    /// Called while a file is opened; returning false cancels.
    /// </summary>
    public delegate bool TOpenMediaProgressorEvent(long i64Current, long i64Total);

    /// <summary>
    /// Holds the fields of both video and audio tracks in one type; ToTracks copies all of them for
    /// every track.
    /// </summary>
    public class TMediaTrackInfoCore
    {
        public int i32Width;
        public int i32Height;
        public double dFPS;
        public long i64FramesCount;
        public double dDurationSec;
        public int i32SampleRate;
        public int i32Channels;
    }

    public partial class TFBMediaInformationCore
    {
        private unsafe TFBMediaInformationCore(BBMedia.TMediaInformation* pMediaInformation)
        {
            // The track lists are read once here. VideoTracks and AudioTracks return the same
            // arrays on every call, so a change a caller makes to an element is seen by all other
            // callers.
            this.pMediaInformation = pMediaInformation;
            this.pVideoTracksArray = ToTracks(FBEngine.Engine.MediaInfoVideoTracks(pMediaInformation));
            this.pAudioTracksArray = ToTracks(FBEngine.Engine.MediaInfoAudioTracks(pMediaInformation));
        }

        ~TFBMediaInformationCore()
        {
            Dispose(false);
        }

        public TMediaTrackInfoCore[] VideoTracks
        {
            get { return this.pVideoTracksArray; }
        }

        public TMediaTrackInfoCore[] AudioTracks
        {
            get { return this.pAudioTracksArray; }
        }

        /// <summary>
        /// Returns null when the file cannot be read or the progress callback cancels.
        /// </summary>
        public static unsafe TFBMediaInformationCore ReadMediaInformation(string sFilename, TOpenMediaProgressorEvent pOpenMediaProgressorEvent)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", sFilename);
            BBMedia.TMediaInformation* p;
            // The proxy wraps the managed callback for the native open call. It is disposed as
            // soon as MediaInfoOpen returns, so the callback is only in use during opening.
            using (TOpenMediaProgressorCallbackProxyCore pProxy = new TOpenMediaProgressorCallbackProxyCore(pOpenMediaProgressorEvent))
            {
                p = FBEngine.Engine.MediaInfoOpen(sFilename, pProxy.Native());
            }
            // A null handle covers both an unreadable file and a cancel from the callback, so
            // callers cannot tell the two apart.
            if (p == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, unable to read media information");
                return null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return new TFBMediaInformationCore(p);
        }

        /// <summary>
        /// The frame of a video track shown at the given second; null when there is none.
        /// </summary>
        public static BitmapSource GetVideoFrame(string sFilename, int i32Track, float fSeconds)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            int i32Width, i32Height;
            byte[] arrBGRA = FBEngine.Engine.GetVideoFrame(sFilename, i32Track, fSeconds, out i32Width, out i32Height);
            if (arrBGRA == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, no frame");
                return null;
            }
            // Bgra32 uses 4 bytes per pixel, so the stride is width*4. A 1280x720 frame has
            // 5120-byte rows and needs 3686400 bytes. At 96 DPI, one pixel is one WPF unit.
            BitmapSource pFrame = BitmapSource.Create(i32Width, i32Height, 96.0, 96.0, PixelFormats.Bgra32, null, arrBGRA, i32Width * 4);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            pFrame.Freeze();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return pFrame;
        }

        /// <summary>
        /// The peaks (0..1) of an audio track, one per tEverySec seconds of its samples, as a
        /// recording writes its waveform; null when the track does not exist or cannot be read.
        /// </summary>
        public unsafe float[] GetAudioPeaks(int i32Track, double tEverySec)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Reads from the handle kept by this instance, so it needs an instance that has not
            // been disposed.
            float[] arrPeaks = FBEngine.Engine.MediaInfoAudioPeaks(this.pMediaInformation, i32Track, tEverySec);
            if (arrPeaks == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, no peaks");
                return null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return arrPeaks;
        }

        private static TMediaTrackInfoCore[] ToTracks(FBEngine.MediaTrack[] arrTracks)
        {
            // The result has the same length and order as the engine's array.
            TMediaTrackInfoCore[] arrResult = new TMediaTrackInfoCore[arrTracks.Length];
            for (int i = 0; i < arrTracks.Length; i++)
            {
                arrResult[i] = new TMediaTrackInfoCore
                {
                    i32Width = arrTracks[i].Width,
                    i32Height = arrTracks[i].Height,
                    dFPS = arrTracks[i].FPS,
                    i64FramesCount = arrTracks[i].FramesCount,
                    dDurationSec = arrTracks[i].Duration,
                    i32SampleRate = arrTracks[i].SampleRate,
                    i32Channels = arrTracks[i].Channels
                };
            }
            return arrResult;
        }

        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        private unsafe void DisposeUnmanaged()
        {
            if (this.pMediaInformation != null)
            {
                FBEngine.Engine.MediaInfoClose(this.pMediaInformation);
                // Clearing the pointer makes a second call skip MediaInfoClose.
                this.pMediaInformation = null;
            }
        }
    }
}
