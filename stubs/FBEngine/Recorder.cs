// Stand-in for the native recorder behind TFBRecorderCore and the global data behind
// TFBGlobalDataCore: checks the settings, then records the synthetic screen and camera frames and
// the audio in real time (while not paused) into an AVI file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FBEngine
{
    public class GlobalData
    {
        public const int GE_FileNotFound = 2;
        public const int GE_PathNotFound = 3;
        public const int GE_AccessDenied = 5;
        public const int GE_Win32Error = 31;
        public const int GE_WebcamImageOverlay = 1001;

        public Dictionary<int, Frame> dictImages = new Dictionary<int, Frame>();
        public int i32NextImageId = 0;
        public List<int> listErrors = new List<int>();
        public bool bDebugParametersViewerEnabled;

        public void AddError(int i32Error)
        {
            lock (listErrors)
                listErrors.Add(i32Error);
        }
    }

    public class CaptureDeviceSettings
    {
        public string SymbolicName;
        public int StreamIndex;
        public int FormatIndex;
        public bool LowLatency;
        public int ScreenVideoTrackIndexToDrawOn;
        public int DrawAtX;
        public int DrawAtY;
        public List<Dictionary<string, object>> Filters = new List<Dictionary<string, object>>();
    }

    public class AudioDeviceSettings
    {
        public string DeviceId;
        public int Type;
        public List<Dictionary<string, object>> Filters = new List<Dictionary<string, object>>();
    }

    public class WaveFormSettings
    {
        public string Filename;
        public double EverySec;
    }

    /// <summary>
    /// The plain copy of TFBRecorderSettingsCore that the wrapper hands over.
    /// </summary>
    public class RecorderSettings
    {
        public bool RecordScreen;
        public bool TrackPerVideoOutput;
        public bool TrackPerAudioOutput;
        public bool TrackPerVideoCaptureDevice;
        public bool WriteRecoveryInfo;
        public int CaptureMode;
        public int GraphicsEngine;
        public string Filename;
        public int RegionLeft, RegionTop, RegionRight, RegionBottom;
        public int ResizedWidth, ResizedHeight;
        public long FpsNum, FpsDen;
        public int EncoderType;
        public string EncoderName;
        public int QualityMode;
        public int Quality;
        public Dictionary<string, object> ExtendedParameters = new Dictionary<string, object>();
        public string AudioEncoderName;
        public List<AudioDeviceSettings> AudioDevices = new List<AudioDeviceSettings>();
        public List<WaveFormSettings> WaveForms = new List<WaveFormSettings>();
        public bool RecordMouseCursor;
        public bool RecordMouseCursorAsTrack;
        public int MouseCursorHighlightImageId;
        public List<CaptureDeviceSettings> CaptureDevices = new List<CaptureDeviceSettings>();
    }

    public class Recorder
    {
        public const int SampleRate = 44100;

        private GlobalData pGlobalData;
        private RecorderSettings s;
        private AviWriter pWriter;
        private Thread pThread;
        private volatile bool bStopping;
        private Stopwatch swActive = new Stopwatch();
        private long i64FramesWritten;
        private long i64SamplesWritten;
        private int i32Width, i32Height, i32Fps, i32FpsDen;
        private List<CaptureFormat> listCameraFormats = new List<CaptureFormat>();
        private Dictionary<int, int[]> dictBlurAreas = new Dictionary<int, int[]>();
        private int i32NextBlurId = 0;
        private Frame[] arrLastCameraFrames = new Frame[0];
        private List<List<float>> listWavePeaks = new List<List<float>>();
        private List<float> listWaveWindowPeak = new List<float>();
        private List<long> listWaveWindowCount = new List<long>();

        public bool bInitialized;
        public bool bRecording;
        public bool bPaused;

        public Recorder(GlobalData pGlobalData)
        {
            this.pGlobalData = pGlobalData;
        }

        public bool Init(RecorderSettings s)
        {
            lock (this)
            {
                if (bRecording)
                    return false;
                if (bInitialized)
                    CloseFile();

                if (string.IsNullOrEmpty(s.Filename) || !Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(s.Filename))))
                {
                    pGlobalData.AddError(GlobalData.GE_PathNotFound);
                    return false;
                }

                if (s.EncoderType != Devices.EncoderMicrosoft && s.EncoderType != Devices.EncoderX264)
                    return false;

                // The x264 encoder runs as an outside program, which must exist.
                if (s.EncoderType == Devices.EncoderX264)
                {
                    object oPath;
                    if (!s.ExtendedParameters.TryGetValue("x264exe_path", out oPath) || !File.Exists((string)oPath))
                    {
                        pGlobalData.AddError(GlobalData.GE_FileNotFound);
                        return false;
                    }
                }

                int w = s.RegionRight - s.RegionLeft;
                int h = s.RegionBottom - s.RegionTop;
                if (w <= 0 || h <= 0 || w % 2 != 0 || h % 2 != 0 || s.FpsNum <= 0 || s.FpsDen <= 0)
                    return false;

                // The resized size is used only when both sides are given.
                if (s.ResizedWidth > 0 && s.ResizedHeight > 0)
                {
                    w = s.ResizedWidth;
                    h = s.ResizedHeight;
                }

                listCameraFormats.Clear();
                foreach (CaptureDeviceSettings d in s.CaptureDevices)
                {
                    CaptureDevice pDevice = Devices.FindCaptureDevice(d.SymbolicName);
                    if (pDevice == null || d.StreamIndex >= pDevice.Streams.Count || d.FormatIndex >= pDevice.Streams[d.StreamIndex].Count)
                        return false;
                    listCameraFormats.Add(pDevice.Streams[d.StreamIndex][d.FormatIndex]);
                }

                this.s = s;
                i32Width = w;
                i32Height = h;
                i32Fps = (int)s.FpsNum;
                i32FpsDen = (int)s.FpsDen;

                List<AviVideoFormat> listVideo = new List<AviVideoFormat>();
                if (s.RecordScreen)
                    listVideo.Add(new AviVideoFormat { Width = w, Height = h, FpsNum = i32Fps, FpsDen = i32FpsDen });
                if (s.TrackPerVideoCaptureDevice)
                {
                    for (int i = 0; i < s.CaptureDevices.Count; i++)
                    {
                        Frame f = CameraFrame(i, 0);
                        listVideo.Add(new AviVideoFormat { Width = f.Width, Height = f.Height, FpsNum = i32Fps, FpsDen = i32FpsDen });
                    }
                }

                List<AviAudioFormat> listAudio = new List<AviAudioFormat>();
                if (s.AudioEncoderName != null && s.AudioDevices.Count > 0)
                {
                    int i32Tracks = s.TrackPerAudioOutput ? s.AudioDevices.Count : 1;
                    for (int i = 0; i < i32Tracks; i++)
                        listAudio.Add(new AviAudioFormat { SampleRate = SampleRate, Channels = 1 });
                }

                try
                {
                    pWriter = new AviWriter(s.Filename, listVideo, listAudio);
                }
                catch (UnauthorizedAccessException)
                {
                    pGlobalData.AddError(GlobalData.GE_AccessDenied);
                    return false;
                }
                catch (IOException)
                {
                    pGlobalData.AddError(GlobalData.GE_Win32Error);
                    return false;
                }

                if (s.WriteRecoveryInfo)
                    File.WriteAllBytes(s.Filename + ".recovery", pWriter.HeaderBytes);

                listWavePeaks.Clear();
                listWaveWindowPeak.Clear();
                listWaveWindowCount.Clear();
                foreach (AviAudioFormat a in listAudio)
                {
                    listWavePeaks.Add(new List<float>());
                    listWaveWindowPeak.Add(0);
                    listWaveWindowCount.Add(0);
                }

                arrLastCameraFrames = new Frame[s.CaptureDevices.Count];
                lock (dictBlurAreas)
                    dictBlurAreas.Clear();
                i64FramesWritten = 0;
                i64SamplesWritten = 0;
                swActive.Reset();
                bInitialized = true;
                return true;
            }
        }

        public bool Start()
        {
            lock (this)
            {
                if (!bInitialized || bRecording)
                    return false;
                bRecording = true;
                bPaused = false;
                bStopping = false;
                swActive.Start();
                pThread = new Thread(Run);
                pThread.IsBackground = true;
                pThread.Start();
                return true;
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (!bRecording)
                {
                    // A recording that was initialised but never started releases its file.
                    if (bInitialized)
                        CloseFile();
                    return;
                }
                bStopping = true;
            }
            pThread.Join();
            lock (this)
            {
                swActive.Stop();
                WriteUpTo(swActive.Elapsed.TotalSeconds);
                WriteWaveForms();
                CloseFile();
                bRecording = false;
                bPaused = false;
            }
        }

        private void CloseFile()
        {
            pWriter.Close();
            if (s.WriteRecoveryInfo)
                File.Delete(s.Filename + ".recovery");
            bInitialized = false;
        }

        public bool Pause()
        {
            lock (this)
            {
                if (!bRecording || bPaused)
                    return false;
                swActive.Stop();
                bPaused = true;
                return true;
            }
        }

        public bool Continue()
        {
            lock (this)
            {
                if (!bRecording || !bPaused)
                    return false;
                swActive.Start();
                bPaused = false;
                return true;
            }
        }

        /// <summary>
        /// Returns the new area's id, or -1 for an empty rectangle.
        /// </summary>
        public int AddBlurArea(int l, int t, int r, int b)
        {
            lock (dictBlurAreas)
            {
                if (r <= l || b <= t)
                    return -1;
                dictBlurAreas[i32NextBlurId] = new int[] { l, t, r, b };
                return i32NextBlurId++;
            }
        }

        public void UpdateBlurArea(int id, int l, int t, int r, int b)
        {
            lock (dictBlurAreas)
            {
                if (dictBlurAreas.ContainsKey(id))
                    dictBlurAreas[id] = new int[] { l, t, r, b };
            }
        }

        public void RemoveBlurArea(int id)
        {
            lock (dictBlurAreas)
                dictBlurAreas.Remove(id);
        }

        /// <summary>
        /// Size of the device's last frame and its time in 100 ns units; false when the device
        /// has no frame yet.
        /// </summary>
        public bool GetCaptureDeviceFrame(int i32Device, ref int i32FrameWidth, ref int i32FrameHeight, ref ulong u64Timestamp)
        {
            lock (this)
            {
                if (!bRecording || i32Device < 0 || i32Device >= arrLastCameraFrames.Length || arrLastCameraFrames[i32Device] == null)
                    return false;
                i32FrameWidth = arrLastCameraFrames[i32Device].Width;
                i32FrameHeight = arrLastCameraFrames[i32Device].Height;
                u64Timestamp = (ulong)((i64FramesWritten - 1) * 10000000L * i32FpsDen / i32Fps);
                return true;
            }
        }

        private void Run()
        {
            while (!bStopping)
            {
                lock (this)
                    WriteUpTo(swActive.Elapsed.TotalSeconds);
                Thread.Sleep(5);
            }
        }

        private Frame CameraFrame(int i32Device, long i64Index)
        {
            CaptureFormat fmt = listCameraFormats[i32Device];
            return Frame.ApplyFilters(Frame.Camera(fmt.Width, fmt.Height, i64Index), s.CaptureDevices[i32Device].Filters);
        }

        private void WriteUpTo(double dSeconds)
        {
            long i64Frames = (long)(dSeconds * i32Fps / i32FpsDen);
            for (; i64FramesWritten < i64Frames; i64FramesWritten++)
                WriteFrames(i64FramesWritten);

            long i64Samples = (long)(dSeconds * SampleRate);
            if (i64Samples > i64SamplesWritten)
            {
                WriteAudio(i64SamplesWritten, (int)(i64Samples - i64SamplesWritten));
                i64SamplesWritten = i64Samples;
            }
        }

        private void WriteFrames(long i64Index)
        {
            // Camera frames in this stub are a moving checkerboard sized by the chosen format, not
            // images read from the capture device.
            for (int i = 0; i < s.CaptureDevices.Count; i++)
                arrLastCameraFrames[i] = CameraFrame(i, i64Index);

            int i32Stream = 0;
            if (s.RecordScreen)
            {
                // Screen frames in this stub are a pattern computed from the region and the frame
                // index, not pixels read from the display as the native recorder captures them.
                Frame f = Frame.Screen(s.RegionLeft, s.RegionTop, s.RegionRight, s.RegionBottom, i32Width, i32Height, i64Index);
                // Blur areas are in desktop coordinates; they are moved into the region and scaled
                // like the frame.
                int w = s.RegionRight - s.RegionLeft;
                int h = s.RegionBottom - s.RegionTop;
                lock (dictBlurAreas)
                {
                    foreach (int[] a in dictBlurAreas.Values)
                        f.BlurRect((a[0] - s.RegionLeft) * i32Width / w, (a[1] - s.RegionTop) * i32Height / h, (a[2] - s.RegionLeft) * i32Width / w, (a[3] - s.RegionTop) * i32Height / h);
                }
                // Camera positions are in region coordinates; the camera is scaled like the frame.
                if (!s.TrackPerVideoCaptureDevice)
                {
                    for (int i = 0; i < s.CaptureDevices.Count; i++)
                        if (s.CaptureDevices[i].ScreenVideoTrackIndexToDrawOn == 0)
                            f.DrawAt(arrLastCameraFrames[i].Resize(Math.Max(1, arrLastCameraFrames[i].Width * i32Width / w), Math.Max(1, arrLastCameraFrames[i].Height * i32Height / h)),
                                s.CaptureDevices[i].DrawAtX * i32Width / w, s.CaptureDevices[i].DrawAtY * i32Height / h);
                }
                pWriter.WriteVideoFrame(i32Stream++, f.BGRA);
            }
            if (s.TrackPerVideoCaptureDevice)
            {
                for (int i = 0; i < s.CaptureDevices.Count; i++)
                    pWriter.WriteVideoFrame(i32Stream++, arrLastCameraFrames[i].BGRA);
            }
        }

        /// <summary>
        /// Each device gives a tone (440 Hz times its position in the list) scaled by its volume
        /// filter (id 2); the noise filters (1, 3) do nothing. Devices are mixed into one track
        /// unless each has its own.
        /// </summary>
        private void WriteAudio(long i64First, int i32Count)
        {
            if (s.AudioEncoderName == null || s.AudioDevices.Count == 0)
                return;
            int i32Tracks = s.TrackPerAudioOutput ? s.AudioDevices.Count : 1;
            double[][] arrTracks = new double[i32Tracks][];
            for (int t = 0; t < i32Tracks; t++)
                arrTracks[t] = new double[i32Count];
            for (int d = 0; d < s.AudioDevices.Count; d++)
            {
                double dVolume = 1.0;
                foreach (Dictionary<string, object> dictFilter in s.AudioDevices[d].Filters)
                    if (Convert.ToInt32(dictFilter["audio_filter_id"]) == 2)
                        dVolume = Convert.ToDouble(dictFilter["volume_level_percents"]) / 100.0;
                double[] arrTrack = arrTracks[s.TrackPerAudioOutput ? d : 0];
                for (int i = 0; i < i32Count; i++)
                    arrTrack[i] += 0.1 * dVolume * Math.Sin(2 * Math.PI * 440 * (d + 1) * (i64First + i) / SampleRate);
            }
            for (int t = 0; t < i32Tracks; t++)
            {
                short[] arrSamples = new short[i32Count];
                for (int i = 0; i < i32Count; i++)
                {
                    double v = Math.Max(-1.0, Math.Min(1.0, arrTracks[t][i]));
                    arrSamples[i] = (short)(v * short.MaxValue);
                    CollectWavePeak(t, (float)Math.Abs(v));
                }
                pWriter.WriteAudio(t, arrSamples);
            }
        }

        private void CollectWavePeak(int i32Track, float fPeak)
        {
            if (i32Track >= s.WaveForms.Count)
                return;
            listWaveWindowPeak[i32Track] = Math.Max(listWaveWindowPeak[i32Track], fPeak);
            listWaveWindowCount[i32Track]++;
            if (listWaveWindowCount[i32Track] >= (long)(s.WaveForms[i32Track].EverySec * SampleRate))
            {
                listWavePeaks[i32Track].Add(listWaveWindowPeak[i32Track]);
                listWaveWindowPeak[i32Track] = 0;
                listWaveWindowCount[i32Track] = 0;
            }
        }

        /// <summary>
        /// A waveform file holds one float peak (0..1) per tEverySec seconds of its audio track.
        /// </summary>
        private void WriteWaveForms()
        {
            for (int i = 0; i < s.WaveForms.Count && i < listWavePeaks.Count; i++)
            {
                using (BinaryWriter bw = new BinaryWriter(File.Create(s.WaveForms[i].Filename)))
                {
                    foreach (float f in listWavePeaks[i])
                        bw.Write(f);
                }
            }
        }
    }
}
