// Stand-in for the native engine's movie editor: saves a part of a recording, with images laid
// over it for a time (the subtitles), into a new file, or as a GIF of a given height and rate.
// A video saved as .avi is the stand-in's own container (AviFile.cs), its frames uncompressed;
// for any other extension (.mp4, .wmv, .mkv) that AVI is written to a temporary file and handed
// on to ffmpeg (FfmpegFile.cs), which writes the container the extension names. A source that is
// not the stand-in's AVI (a video imported from another program) is first decoded by ffmpeg into
// a temporary AVI.
using System;
using System.Collections.Generic;
using System.IO;

namespace FBEngine
{
    /// <summary>
    /// A top-down BGRA image drawn centred at the bottom of the frames from Start to End (seconds
    /// from the start of the saved part).
    /// </summary>
    public class EditorImage
    {
        public byte[] BGRA;
        public int Width;
        public int Height;
        public double Start;
        public double End;
    }

    public static class MovieEditor
    {
        /// <summary>
        /// The frames from floor(dStart * fps) up to floor(dEnd * fps) and the sound of the same
        /// time. The callback gets (frames done, frames) and cancels by returning false.
        /// </summary>
        public static bool SaveMovie(string sSource, string sDestination, double dStart, double dEnd, List<EditorImage> listImages, Func<long, long, bool> pProgress)
        {
            if (Path.GetExtension(sDestination).ToLowerInvariant() != ".avi")
            {
                string sTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
                try
                {
                    return SaveMovie(sSource, sTemp, dStart, dEnd, listImages, pProgress) && Ffmpeg.Convert(sTemp, sDestination);
                }
                finally
                {
                    File.Delete(sTemp);
                }
            }
            AviReader r = AviReader.Open(sSource);
            if (r == null)
            {
                string sTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
                try
                {
                    return Ffmpeg.ToAvi(sSource, sTemp) && SaveMovie(sTemp, sDestination, dStart, dEnd, listImages, pProgress);
                }
                finally
                {
                    File.Delete(sTemp);
                }
            }
            if (r.listVideo.Count == 0)
                return false;
            AviVideoFormat v = r.listVideo[0];
            int i32First = Math.Max(0, (int)Math.Floor(dStart * v.FPS));
            int i32Last = Math.Min(r.listVideoChunks[0].Count, (int)Math.Floor(dEnd * v.FPS));
            if (i32Last <= i32First)
                return false;
            using (AviWriter w = new AviWriter(sDestination, new List<AviVideoFormat> { v }, r.listAudio))
            {
                for (int i = i32First; i < i32Last; i++)
                {
                    if (pProgress != null && !pProgress(i - i32First, i32Last - i32First))
                        return false;
                    Frame f = new Frame(v.Width, v.Height);
                    f.BGRA = r.ReadVideoFrame(0, i);
                    DrawImages(f, listImages, (i - i32First) / v.FPS);
                    w.WriteVideoFrame(0, f.BGRA);
                }
                for (int a = 0; a < r.listAudio.Count; a++)
                {
                    long i64From = (long)(i32First / v.FPS * r.listAudio[a].SampleRate);
                    long i64To = (long)(i32Last / v.FPS * r.listAudio[a].SampleRate);
                    long i64Pos = 0;
                    int i32Channels = r.listAudio[a].Channels;
                    for (int c = 0; c < r.listAudioChunks[a].Count && i64Pos < i64To; c++)
                    {
                        short[] arrSamples = r.ReadAudio(a, c);
                        long i64Count = arrSamples.Length / i32Channels;
                        long i64CutFrom = Math.Max(i64From, i64Pos);
                        long i64CutTo = Math.Min(i64To, i64Pos + i64Count);
                        if (i64CutTo > i64CutFrom)
                        {
                            short[] arrPart = new short[(i64CutTo - i64CutFrom) * i32Channels];
                            Array.Copy(arrSamples, (i64CutFrom - i64Pos) * i32Channels, arrPart, 0, arrPart.Length);
                            w.WriteAudio(a, arrPart);
                        }
                        i64Pos += i64Count;
                    }
                }
            }
            return pProgress == null || pProgress(i32Last - i32First, i32Last - i32First);
        }

        /// <summary>
        /// A GIF i32Height pixels high (the width keeps the source's proportions) showing the part
        /// from dStart to dEnd at dFPS frames a second; 0 keeps the source's rate.
        /// </summary>
        public static bool SaveGIF(string sSource, string sDestination, double dStart, double dEnd, int i32Height, double dFPS, List<EditorImage> listImages, Func<long, long, bool> pProgress)
        {
            AviReader r = AviReader.Open(sSource);
            if (r == null)
            {
                string sTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
                try
                {
                    return Ffmpeg.ToAvi(sSource, sTemp) && SaveGIF(sTemp, sDestination, dStart, dEnd, i32Height, dFPS, listImages, pProgress);
                }
                finally
                {
                    File.Delete(sTemp);
                }
            }
            if (r.listVideo.Count == 0 || i32Height <= 0)
                return false;
            AviVideoFormat v = r.listVideo[0];
            if (dFPS <= 0)
                dFPS = v.FPS;
            int i32Width = Math.Max(1, (int)Math.Round((double)v.Width * i32Height / v.Height));
            long i64Frames = (long)Math.Floor((Math.Min(dEnd, r.VideoDuration(0)) - dStart) * dFPS);
            if (i64Frames <= 0)
                return false;
            int i32Delay = (int)Math.Round(100 / dFPS);
            using (GifWriter w = new GifWriter(sDestination, i32Width, i32Height))
            {
                for (long i = 0; i < i64Frames; i++)
                {
                    if (pProgress != null && !pProgress(i, i64Frames))
                        return false;
                    int i32Frame = Math.Min(r.listVideoChunks[0].Count - 1, (int)Math.Floor((dStart + i / dFPS) * v.FPS));
                    Frame f = new Frame(v.Width, v.Height);
                    f.BGRA = r.ReadVideoFrame(0, i32Frame);
                    DrawImages(f, listImages, i / dFPS);
                    w.WriteFrame(f.Resize(i32Width, i32Height).BGRA, i32Delay);
                }
            }
            return pProgress == null || pProgress(i64Frames, i64Frames);
        }

        private static void DrawImages(Frame f, List<EditorImage> listImages, double dTime)
        {
            if (listImages == null)
                return;
            foreach (EditorImage img in listImages)
            {
                if (dTime < img.Start || dTime >= img.End)
                    continue;
                Frame src = new Frame(img.Width, img.Height);
                src.BGRA = img.BGRA;
                f.DrawAt(src, (f.Width - img.Width) / 2, f.Height - img.Height);
            }
        }
    }
}
