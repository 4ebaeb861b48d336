// Stand-in for the native engine's encoders and readers of the usual containers (MP4, WMV, MKV
// and any other file that is not the stand-in's own AVI): handed on to the ffmpeg and ffprobe
// programs of Debian's ffmpeg package, found on PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace FBEngine
{
    /// <summary>
    /// The tracks ffprobe finds in a file, and when each video track starts after the file does
    /// (seconds).
    /// </summary>
    public class ProbedMedia
    {
        public string sPath;
        public List<MediaTrack> listVideo = new List<MediaTrack>();
        public List<MediaTrack> listAudio = new List<MediaTrack>();
        public List<double> listVideoStart = new List<double>();
    }

    public static class Ffmpeg
    {
        /// <summary>
        /// Writes the stand-in's AVI sSource into the container the extension of sDestination
        /// names: WMV with wmv2 and wmav2, the others with H.264 and AAC (sizes padded to even, as
        /// the encoders need).
        /// </summary>
        public static bool Convert(string sSource, string sDestination)
        {
            string sCodecs = Path.GetExtension(sDestination).ToLowerInvariant() == ".wmv" ? "-c:v wmv2 -c:a wmav2" : "-c:v libx264 -pix_fmt yuv420p -c:a aac";
            return Run("ffmpeg", "-v error -nostdin -y -i " + Quote(sSource) + " -vf pad=ceil(iw/2)*2:ceil(ih/2)*2 " + sCodecs + " " + Quote(sDestination)) != null;
        }

        /// <summary>
        /// Decodes sSource into the stand-in's AVI sDestination: its first video track as BGRA
        /// frames at the rate ffprobe gives (kept to thousandths), its first audio track as 16-bit
        /// PCM in one-second chunks.
        /// </summary>
        public static bool ToAvi(string sSource, string sDestination)
        {
            ProbedMedia m = Probe(sSource, false);
            if (m == null || m.listVideo.Count == 0)
                return false;
            AviVideoFormat v = new AviVideoFormat { Width = m.listVideo[0].Width, Height = m.listVideo[0].Height, FpsNum = (int)Math.Round(m.listVideo[0].FPS * 1000), FpsDen = 1000 };
            List<AviAudioFormat> listAudio = new List<AviAudioFormat>();
            byte[] arrPCM = null;
            if (m.listAudio.Count > 0)
            {
                listAudio.Add(new AviAudioFormat { SampleRate = m.listAudio[0].SampleRate, Channels = m.listAudio[0].Channels });
                arrPCM = Run("ffmpeg", string.Format("-v error -nostdin -i {0} -map 0:a:0 -f s16le -ar {1} -ac {2} -", Quote(sSource), listAudio[0].SampleRate, listAudio[0].Channels));
                if (arrPCM == null)
                    return false;
            }
            using (AviWriter w = new AviWriter(sDestination, new List<AviVideoFormat> { v }, listAudio))
            {
                if (Run("ffmpeg", string.Format("-v error -nostdin -i {0} -map 0:v:0 -r {1}/{2} -f rawvideo -pix_fmt bgra -", Quote(sSource), v.FpsNum, v.FpsDen), s =>
                {
                    BinaryReader br = new BinaryReader(s);
                    byte[] arrBGRA;
                    while ((arrBGRA = br.ReadBytes(v.Width * v.Height * 4)).Length == v.Width * v.Height * 4)
                        w.WriteVideoFrame(0, arrBGRA);
                }) == null)
                    return false;
                for (int i = 0; arrPCM != null && i < arrPCM.Length; i += 2 * listAudio[0].SampleRate * listAudio[0].Channels)
                {
                    short[] arrSamples = new short[Math.Min(listAudio[0].SampleRate * listAudio[0].Channels, (arrPCM.Length - i) / 2)];
                    Buffer.BlockCopy(arrPCM, i, arrSamples, 0, arrSamples.Length * 2);
                    w.WriteAudio(0, arrSamples);
                }
            }
            return true;
        }

        /// <summary>
        /// Null for a file ffprobe cannot read. A video track lasts its frames over its rate; the
        /// frames are counted only with bCountFrames, as that reads the whole file.
        /// </summary>
        public static ProbedMedia Probe(string sPath, bool bCountFrames)
        {
            byte[] arrOut = Run("ffprobe", (bCountFrames ? "-count_packets " : "") + "-v error -show_entries stream=codec_type,start_time,width,height,avg_frame_rate,nb_read_packets,duration,sample_rate,channels:format=start_time,duration " + Quote(sPath));
            if (arrOut == null)
                return null;
            List<Dictionary<string, string>> listStreams = new List<Dictionary<string, string>>();
            Dictionary<string, string> dictFormat = new Dictionary<string, string>();
            Dictionary<string, string> dict = null;
            foreach (string sLine in Encoding.UTF8.GetString(arrOut).Split('\n'))
            {
                string s = sLine.Trim();
                if (s == "[STREAM]")
                    listStreams.Add(dict = new Dictionary<string, string>());
                else if (s == "[FORMAT]")
                    dict = dictFormat;
                else if (s.Contains("=") && dict != null)
                    dict[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
            }
            ProbedMedia m = new ProbedMedia { sPath = sPath };
            foreach (Dictionary<string, string> d in listStreams)
            {
                if (d["codec_type"] == "video")
                {
                    MediaTrack t = new MediaTrack { Width = (int)Number(d, "width"), Height = (int)Number(d, "height"), FPS = Number(d, "avg_frame_rate"), FramesCount = (long)Number(d, "nb_read_packets") };
                    t.Duration = t.FramesCount / t.FPS;
                    m.listVideo.Add(t);
                    m.listVideoStart.Add(Number(d, "start_time") - Number(dictFormat, "start_time"));
                }
                else if (d["codec_type"] == "audio")
                {
                    double dDuration = Number(d, "duration");
                    m.listAudio.Add(new MediaTrack { SampleRate = (int)Number(d, "sample_rate"), Channels = (int)Number(d, "channels"), Duration = dDuration > 0 ? dDuration : Number(dictFormat, "duration") });
                }
            }
            return m;
        }

        /// <summary>
        /// Decodes frame floor(seconds * fps) of a video track as top-down BGRA; null when there is
        /// none. ffmpeg starts at the first frame at or after the time it seeks to (from the file's
        /// start), so it seeks to half a frame before the wanted one.
        /// </summary>
        public static byte[] GetVideoFrame(string sFile, int i32Track, float fSeconds, out int i32Width, out int i32Height)
        {
            i32Width = i32Height = 0;
            ProbedMedia m = Probe(sFile, false);
            if (m == null || i32Track < 0 || i32Track >= m.listVideo.Count || fSeconds < 0)
                return null;
            MediaTrack v = m.listVideo[i32Track];
            double dSeek = m.listVideoStart[i32Track] + Math.Max(0, Math.Floor(fSeconds * v.FPS) - 0.5) / v.FPS;
            byte[] arrBGRA = Run("ffmpeg", string.Format(CultureInfo.InvariantCulture, "-v error -nostdin -ss {0:R} -i {1} -map 0:v:{2} -frames:v 1 -f rawvideo -pix_fmt bgra -", dSeek, Quote(sFile), i32Track));
            if (arrBGRA == null || arrBGRA.Length != v.Width * v.Height * 4)
                return null;
            i32Width = v.Width;
            i32Height = v.Height;
            return arrBGRA;
        }

        /// <summary>
        /// Decodes an audio track as 16-bit PCM at the given rate and channels, handing the samples
        /// on in parts; false when ffmpeg fails.
        /// </summary>
        public static bool ReadAudio(string sPath, int i32Track, int i32SampleRate, int i32Channels, Action<short[]> pRead)
        {
            return Run("ffmpeg", string.Format("-v error -nostdin -i {0} -map 0:a:{1} -f s16le -ar {2} -ac {3} -", Quote(sPath), i32Track, i32SampleRate, i32Channels), s =>
            {
                BinaryReader br = new BinaryReader(s);
                byte[] arrPCM;
                while ((arrPCM = br.ReadBytes(65536)).Length > 0)
                {
                    short[] arrSamples = new short[arrPCM.Length / 2];
                    Buffer.BlockCopy(arrPCM, 0, arrSamples, 0, arrSamples.Length * 2);
                    pRead(arrSamples);
                }
            }) != null;
        }

        /// <summary>
        /// What the program wrote to its standard output; null when it failed or could not start.
        /// With pReadOutput the output goes to it instead (and an empty array stands for success).
        /// </summary>
        private static byte[] Run(string sProgram, string sArguments, Action<Stream> pReadOutput = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(sProgram, sArguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            Process pProcess;
            try
            {
                pProcess = Process.Start(psi);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The program is not on PATH.
                return null;
            }
            using (Process p = pProcess)
            using (MemoryStream ms = new MemoryStream())
            {
                if (pReadOutput != null)
                    pReadOutput(p.StandardOutput.BaseStream);
                else
                    p.StandardOutput.BaseStream.CopyTo(ms);
                p.WaitForExit();
                return p.ExitCode == 0 ? ms.ToArray() : null;
            }
        }

        private static string Quote(string sPath)
        {
            return "\"" + sPath + "\"";
        }

        /// <summary>
        /// A number or a ratio ("10/1") that ffprobe gave; 0 when it gave none ("N/A", "0/0").
        /// </summary>
        private static double Number(Dictionary<string, string> d, string sKey)
        {
            string s;
            double dNum, dDen = 1;
            if (!d.TryGetValue(sKey, out s))
                return 0;
            string[] arr = s.Split('/');
            if (!double.TryParse(arr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out dNum) || (arr.Length > 1 && !double.TryParse(arr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dDen)) || dDen == 0)
                return 0;
            return dNum / dDen;
        }
    }
}
