// Stand-in for the native engine's entry points that the wrappers in 004_FBRecorderCore and
// 008_FBAudioDevicesCore call: global data, enumerations, recorder, capture preview, MP4 tools
// (merge, recover) and media information. Arguments are primitives, plain records and the
// native struct pointers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FBTypes;
using FBMP4Tools;
using FBMediaInfo;
using BBMedia;
using FBAudioDevices;
using FBVideoCaptureDevices;
using FBRecorderCore;

namespace FBEngine
{
    public class Preview
    {
        public CaptureDeviceSettings pDevice;
        public CaptureFormat pFormat;
        public int i32BackgroundType;
        public int i32FlipType;
        public bool bDisplayFPS;
        public Stopwatch swRunning = new Stopwatch();
    }

    public class MediaTrack
    {
        public int Width;
        public int Height;
        public double FPS;
        public long FramesCount;
        public double Duration;
        public int SampleRate;
        public int Channels;
    }

    public static unsafe class Engine
    {
        #region global data

        public static TFBGlobalData* GlobalDataCreate()
        {
            return (TFBGlobalData*)NativeHandle.Alloc(new GlobalData());
        }

        public static void GlobalDataDestroy(TFBGlobalData* p)
        {
            NativeHandle.Free(p);
        }

        private static Frame ImageFromBytes(byte[] arrBGRA, int i32Width, int i32Height, int i32Stride)
        {
            Frame f = new Frame(i32Width, i32Height);
            for (int y = 0; y < i32Height; y++)
                Buffer.BlockCopy(arrBGRA, y * i32Stride, f.BGRA, y * i32Width * 4, i32Width * 4);
            return f;
        }

        public static int GlobalDataAddImage(TFBGlobalData* p, byte[] arrBGRA, int i32Width, int i32Height, int i32Stride)
        {
            GlobalData g = NativeHandle.Get<GlobalData>(p);
            lock (g.dictImages)
            {
                int id = g.i32NextImageId++;
                g.dictImages[id] = ImageFromBytes(arrBGRA, i32Width, i32Height, i32Stride);
                return id;
            }
        }

        public static void GlobalDataReplaceImage(TFBGlobalData* p, int id, byte[] arrBGRA, int i32Width, int i32Height, int i32Stride)
        {
            GlobalData g = NativeHandle.Get<GlobalData>(p);
            lock (g.dictImages)
                g.dictImages[id] = ImageFromBytes(arrBGRA, i32Width, i32Height, i32Stride);
        }

        public static void GlobalDataRemoveImage(TFBGlobalData* p, int id)
        {
            GlobalData g = NativeHandle.Get<GlobalData>(p);
            lock (g.dictImages)
                g.dictImages.Remove(id);
        }

        public static void GlobalDataResetErrors(TFBGlobalData* p)
        {
            GlobalData g = NativeHandle.Get<GlobalData>(p);
            lock (g.listErrors)
                g.listErrors.Clear();
        }

        public static int[] GlobalDataGetErrors(TFBGlobalData* p)
        {
            GlobalData g = NativeHandle.Get<GlobalData>(p);
            lock (g.listErrors)
                return g.listErrors.ToArray();
        }

        public static void GlobalDataSetDebugParametersViewerEnabled(TFBGlobalData* p, bool bEnabled)
        {
            NativeHandle.Get<GlobalData>(p).bDebugParametersViewerEnabled = bEnabled;
        }

        #endregion

        #region enumerations and features

        /// <summary>
        /// The stand-in draws with managed code, so every known engine type is supported; 0 is
        /// the unset type.
        /// </summary>
        public static bool AreFeaturesOfGraphicsEngineSupported(int i32GraphicsManagerType)
        {
            return i32GraphicsManagerType != 0;
        }

        /// <summary>
        /// Background removal is not run by the stand-in, so the CPU type is the generic one (0).
        /// </summary>
        public static int TestMklDnnBackgroundRemovalCPUType()
        {
            return 0;
        }

        /// <summary>
        /// One keeper per device; the caller owns them and frees each with
        /// VideoCaptureDeviceDestroy.
        /// </summary>
        public static IntPtr[] EnumerateVideoCaptureDevices()
        {
            // This stub always returns one keeper for the single fixed webcam from
            // Devices.EnumerateCaptureDevices, not the system's capture devices.
            List<IntPtr> list = new List<IntPtr>();
            foreach (CaptureDevice d in Devices.EnumerateCaptureDevices())
                list.Add((IntPtr)NativeHandle.Alloc(d));
            return list.ToArray();
        }

        public static CaptureDevice VideoCaptureDevice(TFBVideoCaptureDeviceDescriptionKeeper* p)
        {
            return NativeHandle.Get<CaptureDevice>(p);
        }

        public static void VideoCaptureDeviceDestroy(TFBVideoCaptureDeviceDescriptionKeeper* p)
        {
            NativeHandle.Free(p);
        }

        #endregion

        #region recorder

        public static TFBRecorderBase* RecorderCreate(TFBGlobalData* pGlobalData)
        {
            return (TFBRecorderBase*)NativeHandle.Alloc(new Recorder(NativeHandle.Get<GlobalData>(pGlobalData)));
        }

        public static void RecorderDestroy(TFBRecorderBase* p)
        {
            Recorder r = NativeHandle.Get<Recorder>(p);
            if (r != null)
                r.Stop();
            NativeHandle.Free(p);
        }

        public static Recorder Recorder(TFBRecorderBase* p)
        {
            return NativeHandle.Get<Recorder>(p);
        }

        #endregion

        #region preview

        public static TFBVideoCaptureDevicePreviewerD3D9* PreviewCreate(IntPtr hWnd, int i32GraphicsManagerType, CaptureDeviceSettings pDevice, TFBGlobalData* pGlobalData)
        {
            Preview pPreview = new Preview();
            pPreview.pDevice = pDevice;
            CaptureDevice d = Devices.FindCaptureDevice(pDevice.SymbolicName);
            if (d != null && pDevice.StreamIndex < d.Streams.Count && pDevice.FormatIndex < d.Streams[pDevice.StreamIndex].Count)
                pPreview.pFormat = d.Streams[pDevice.StreamIndex][pDevice.FormatIndex];
            return (TFBVideoCaptureDevicePreviewerD3D9*)NativeHandle.Alloc(pPreview);
        }

        public static void PreviewDestroy(TFBVideoCaptureDevicePreviewerD3D9* p)
        {
            NativeHandle.Free(p);
        }

        public static bool PreviewCanUse(TFBVideoCaptureDevicePreviewerD3D9* p)
        {
            return NativeHandle.Get<Preview>(p).pFormat != null;
        }

        public static bool PreviewStart(TFBVideoCaptureDevicePreviewerD3D9* p)
        {
            Preview pPreview = NativeHandle.Get<Preview>(p);
            if (pPreview.pFormat == null || pPreview.swRunning.IsRunning)
                return false;
            pPreview.swRunning.Restart();
            return true;
        }

        public static void PreviewStop(TFBVideoCaptureDevicePreviewerD3D9* p)
        {
            NativeHandle.Get<Preview>(p).swRunning.Stop();
        }

        public static void PreviewChangeBackgroundType(TFBVideoCaptureDevicePreviewerD3D9* p, int i32BackgroundType)
        {
            NativeHandle.Get<Preview>(p).i32BackgroundType = i32BackgroundType;
        }

        public static void PreviewChangeFlipType(TFBVideoCaptureDevicePreviewerD3D9* p, int i32FlipType)
        {
            NativeHandle.Get<Preview>(p).i32FlipType = i32FlipType;
        }

        public static void PreviewDisplayFPS(TFBVideoCaptureDevicePreviewerD3D9* p, bool bDisplayFPS)
        {
            NativeHandle.Get<Preview>(p).bDisplayFPS = bDisplayFPS;
        }

        /// <summary>
        /// There is no Direct3D 9 here, so no surface is returned; the size of the filtered frame
        /// and the time of the current frame (100 ns units) are filled in while the preview runs.
        /// </summary>
        public static IntPtr PreviewGetSurface(TFBVideoCaptureDevicePreviewerD3D9* p, ref int i32Width, ref int i32Height, ref ulong u64Timestamp)
        {
            Preview pPreview = NativeHandle.Get<Preview>(p);
            if (pPreview.pFormat == null || !pPreview.swRunning.IsRunning)
                return IntPtr.Zero;
            long i64Frame = (long)(pPreview.swRunning.Elapsed.TotalSeconds * pPreview.pFormat.FpsNum / pPreview.pFormat.FpsDen);
            Frame f = Frame.ApplyFilters(Frame.Camera(pPreview.pFormat.Width, pPreview.pFormat.Height, i64Frame), pPreview.pDevice.Filters).Flip(pPreview.i32FlipType);
            i32Width = f.Width;
            i32Height = f.Height;
            u64Timestamp = (ulong)(i64Frame * 10000000L * pPreview.pFormat.FpsDen / pPreview.pFormat.FpsNum);
            return IntPtr.Zero;
        }

        #endregion

        #region MP4 tools

        private static bool Progress(TMP4ToolsProgressorCallbackStub* pCallback, long i64Current, long i64Total)
        {
            if (pCallback == null || pCallback->proc == null)
                return true;
            return ((delegate* unmanaged[Stdcall]<long, long, int>)pCallback->proc)(i64Current, i64Total) != 0;
        }

        /// <summary>
        /// Joins files of the same formats one after the other. The callback gets (files done,
        /// files) and cancels the merge by returning false. i32Options is not used by the
        /// stand-in.
        /// </summary>
        public static bool MergeFiles(List<string> listFiles, string sDestination, int i32Options, TMP4ToolsProgressorCallbackStub* pCallback)
        {
            List<AviReader> listReaders = new List<AviReader>();
            foreach (string sFile in listFiles)
            {
                AviReader r = AviReader.Open(sFile);
                if (r == null || (listReaders.Count > 0 && !SameFormats(r, listReaders[0])))
                    return false;
                listReaders.Add(r);
            }
            if (listReaders.Count == 0)
                return false;
            using (AviWriter w = new AviWriter(sDestination, listReaders[0].listVideo, listReaders[0].listAudio))
            {
                for (int i = 0; i < listReaders.Count; i++)
                {
                    if (!Progress(pCallback, i, listReaders.Count))
                        return false;
                    CopyStreams(listReaders[i], w);
                }
            }
            return Progress(pCallback, listReaders.Count, listReaders.Count);
        }

        private static bool SameFormats(AviReader a, AviReader b)
        {
            if (a.listVideo.Count != b.listVideo.Count || a.listAudio.Count != b.listAudio.Count)
                return false;
            for (int i = 0; i < a.listVideo.Count; i++)
                if (a.listVideo[i].Width != b.listVideo[i].Width || a.listVideo[i].Height != b.listVideo[i].Height || a.listVideo[i].FPS != b.listVideo[i].FPS)
                    return false;
            for (int i = 0; i < a.listAudio.Count; i++)
                if (a.listAudio[i].SampleRate != b.listAudio[i].SampleRate || a.listAudio[i].Channels != b.listAudio[i].Channels)
                    return false;
            return true;
        }

        private static void CopyStreams(AviReader r, AviWriter w)
        {
            for (int v = 0; v < r.listVideo.Count; v++)
                for (int i = 0; i < r.listVideoChunks[v].Count; i++)
                    w.WriteVideoFrame(v, r.ReadVideoFrame(v, i));
            for (int a = 0; a < r.listAudio.Count; a++)
                for (int i = 0; i < r.listAudioChunks[a].Count; i++)
                    w.WriteAudio(a, r.ReadAudio(a, i));
        }

        /// <summary>
        /// Rewrites the data a recording left behind into a finished file. With bUseRecoveryInfo
        /// the formats come from the recovery file written next to the recording; otherwise from
        /// the recording's own header.
        /// </summary>
        public static bool Recover(string sSource, string sDestination, bool bUseRecoveryInfo, TMP4ToolsProgressorCallbackStub* pCallback)
        {
            AviReader r = AviReader.Open(sSource, bUseRecoveryInfo ? sSource + ".recovery" : null);
            if (r == null)
                return false;
            if (!Progress(pCallback, 0, 1))
                return false;
            using (AviWriter w = new AviWriter(sDestination, r.listVideo, r.listAudio))
                CopyStreams(r, w);
            return Progress(pCallback, 1, 1);
        }

        #endregion

        #region media information

        /// <summary>
        /// Returns null for a file that cannot be parsed, or when the callback cancels. A file that
        /// is not the stand-in's AVI is read by ffprobe.
        /// </summary>
        public static TMediaInformation* MediaInfoOpen(string sFile, TOpenMediaProgressorCallbackProxy* pCallback)
        {
            object pState = (object)AviReader.Open(sFile) ?? Ffmpeg.Probe(sFile, true);
            if (pState == null)
                return null;
            if (pCallback != null && pCallback->proc != null && ((delegate* unmanaged[Stdcall]<long, long, int>)pCallback->proc)(1, 1) == 0)
                return null;
            return (TMediaInformation*)NativeHandle.Alloc(pState);
        }

        public static void MediaInfoClose(TMediaInformation* p)
        {
            NativeHandle.Free(p);
        }

        public static MediaTrack[] MediaInfoVideoTracks(TMediaInformation* p)
        {
            AviReader r = NativeHandle.Get<AviReader>(p);
            if (r == null)
                return NativeHandle.Get<ProbedMedia>(p).listVideo.ToArray();
            MediaTrack[] arr = new MediaTrack[r.listVideo.Count];
            for (int i = 0; i < arr.Length; i++)
                arr[i] = new MediaTrack { Width = r.listVideo[i].Width, Height = r.listVideo[i].Height, FPS = r.listVideo[i].FPS, FramesCount = r.FramesCount(i), Duration = r.VideoDuration(i) };
            return arr;
        }

        public static MediaTrack[] MediaInfoAudioTracks(TMediaInformation* p)
        {
            AviReader r = NativeHandle.Get<AviReader>(p);
            if (r == null)
                return NativeHandle.Get<ProbedMedia>(p).listAudio.ToArray();
            MediaTrack[] arr = new MediaTrack[r.listAudio.Count];
            for (int i = 0; i < arr.Length; i++)
            {
                long i64Samples = 0;
                for (int c = 0; c < r.listAudioChunks[i].Count; c++)
                    i64Samples += r.ReadAudio(i, c).Length / r.listAudio[i].Channels;
                arr[i] = new MediaTrack { SampleRate = r.listAudio[i].SampleRate, Channels = r.listAudio[i].Channels, Duration = (double)i64Samples / r.listAudio[i].SampleRate };
            }
            return arr;
        }

        /// <summary>
        /// The peaks (0..1, over all channels) of an audio track's samples, one per dEverySec
        /// seconds, as the recorder writes a waveform (a shorter last part gives none); null when
        /// the track does not exist. A file that is not the stand-in's AVI is decoded by ffmpeg.
        /// </summary>
        public static float[] MediaInfoAudioPeaks(TMediaInformation* p, int i32Track, double dEverySec)
        {
            AviReader r = NativeHandle.Get<AviReader>(p);
            ProbedMedia m = NativeHandle.Get<ProbedMedia>(p);
            if (i32Track < 0 || i32Track >= (r != null ? r.listAudio.Count : m.listAudio.Count))
                return null;
            int i32SampleRate = r != null ? r.listAudio[i32Track].SampleRate : m.listAudio[i32Track].SampleRate;
            int i32Channels = r != null ? r.listAudio[i32Track].Channels : m.listAudio[i32Track].Channels;
            List<float> listPeaks = new List<float>();
            long i64Window = (long)(dEverySec * i32SampleRate) * i32Channels;
            long i64Count = 0;
            float fPeak = 0;
            Action<short[]> pCollect = arrSamples =>
            {
                foreach (short v in arrSamples)
                {
                    fPeak = Math.Max(fPeak, Math.Min(1f, Math.Abs(v / (float)short.MaxValue)));
                    if (++i64Count >= i64Window)
                    {
                        listPeaks.Add(fPeak);
                        fPeak = 0;
                        i64Count = 0;
                    }
                }
            };
            if (r == null)
                return Ffmpeg.ReadAudio(m.sPath, i32Track, i32SampleRate, i32Channels, pCollect) ? listPeaks.ToArray() : null;
            for (int c = 0; c < r.listAudioChunks[i32Track].Count; c++)
                pCollect(r.ReadAudio(i32Track, c));
            return listPeaks.ToArray();
        }

        /// <summary>
        /// Decodes frame floor(seconds * fps) of a video track as top-down BGRA; null when the file,
        /// track or frame does not exist. A file that is not the stand-in's AVI is decoded by ffmpeg.
        /// </summary>
        public static byte[] GetVideoFrame(string sFile, int i32Track, float fSeconds, out int i32Width, out int i32Height)
        {
            i32Width = i32Height = 0;
            AviReader r = AviReader.Open(sFile);
            if (r == null)
                return Ffmpeg.GetVideoFrame(sFile, i32Track, fSeconds, out i32Width, out i32Height);
            if (i32Track < 0 || i32Track >= r.listVideo.Count)
                return null;
            int i32Frame = (int)Math.Floor(fSeconds * r.listVideo[i32Track].FPS);
            if (i32Frame < 0 || i32Frame >= r.listVideoChunks[i32Track].Count)
                return null;
            i32Width = r.listVideo[i32Track].Width;
            i32Height = r.listVideo[i32Track].Height;
            return r.ReadVideoFrame(i32Track, i32Frame);
        }

        #endregion

        #region microphone manager

        public static void MicrophoneManagerDestroy(TMicrophoneManager* p)
        {
            NativeHandle.Free(p);
        }

        #endregion
    }
}
