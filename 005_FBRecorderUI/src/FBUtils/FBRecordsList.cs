using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;
using FBMediaInfoCore;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace FBUtils
{
    public enum FBRecordStatus
    {
        Recording = 0,
        Saved = 1,
        Error = 2,
    }

    /// <summary>
    /// One recording: its file, title and the values of its cache (duration, size, fps and a
    /// thumbnail read through the engine's media information).
    /// </summary>
    public class FBRecordInfo
    {
        /// <summary>
        /// Seconds of sound per value in a wave data file.
        /// </summary>
        public const double WaveFormFileRatio = 0.05;

        public string Id = Guid.NewGuid().ToString();
        /// <summary>
        /// Records cut from one recording (auto-trimming, resume) share the SequenceId of the
        /// first; every new record starts a sequence of its own.
        /// </summary>
        public string SequenceId = Guid.NewGuid().ToString();
        public string Path;
        public string Title;
        public string SrtLang;
        public bool New;
        public bool LimitedSDMode;
        public DateTime CreationTime;
        public FBRecordStatus Status;
        public double Duration;
        public double FPS;
        public int Width;
        public int Height;
        public int TrimLength;

        [JsonIgnore]
        volatile bool stopCacheGeneration;

        public static string GetWaveFormFilePath(int index, string videoPath)
        {
            return videoPath + "." + index + ".wave";
        }

        string GetThumbPath()
        {
            return FBSettings.GetPath(System.IO.Path.Combine("Cache", Id + ".png"));
        }

        /// <summary>
        /// The thumbnail file, or null while there is none.
        /// </summary>
        public string GetThumbImageSource()
        {
            var path = GetThumbPath();
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Reads duration, size and fps of the file and writes its first frame as the thumbnail.
        /// </summary>
        public void CreateCache()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path: {0}", Path);

            stopCacheGeneration = false;

            try
            {
                using (var info = TFBMediaInformationCore.ReadMediaInformation(Path, null))
                {
                    if (info != null && info.VideoTracks.Length > 0)
                    {
                        var track = info.VideoTracks[0];
                        Width = track.i32Width;
                        Height = track.i32Height;
                        FPS = track.dFPS;
                        Duration = track.dDurationSec;
                    }
                }

                if (!stopCacheGeneration)
                    SaveThumbnail();
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Writes the first frame as the thumbnail; a method of its own, as the only part of the
        /// cache that needs WPF's imaging.
        /// </summary>
        void SaveThumbnail()
        {
            var frame = TFBMediaInformationCore.GetVideoFrame(Path, 0, 0f);
            if (frame != null)
            {
                var thumbPath = GetThumbPath();
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(thumbPath));
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                using (var stream = File.Create(thumbPath))
                    encoder.Save(stream);
            }
        }

        /// <summary>
        /// Writes the wave data files (one float peak per WaveFormFileRatio seconds, as the
        /// recording writes them) of the audio tracks that have none, from the file's samples.
        /// </summary>
        public void CreateWaveDataFromFile()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path: {0}", Path);

            stopCacheGeneration = false;

            try
            {
                using (var info = TFBMediaInformationCore.ReadMediaInformation(Path, null))
                {
                    for (int i = 0; info != null && i < info.AudioTracks.Length && !stopCacheGeneration; i++)
                    {
                        var wavePath = GetWaveFormFilePath(i, Path);
                        if (!File.Exists(wavePath))
                        {
                            var peaks = info.GetAudioPeaks(i, WaveFormFileRatio);
                            if (peaks == null)
                                continue;
                            var data = new byte[sizeof(float) * peaks.Length];
                            Buffer.BlockCopy(peaks, 0, data, 0, data.Length);
                            File.WriteAllBytes(wavePath, data);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StopCacheGeneration()
        {
            stopCacheGeneration = true;
        }

        /// <summary>
        /// Renames the file, and its wave data files, to the title in the same folder.
        /// </summary>
        public bool RenameFile(string title)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, title: {0}", title);

            try
            {
                var newPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), title + System.IO.Path.GetExtension(Path));

                if (newPath != Path)
                {
                    File.Move(Path, newPath);

                    for (int i = 0; File.Exists(GetWaveFormFilePath(i, Path)); i++)
                        File.Move(GetWaveFormFilePath(i, Path), GetWaveFormFilePath(i, newPath));

                    Path = newPath;
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                return false;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return true;
        }
    }

    /// <summary>
    /// The recordings the videos window lists, stored as JSON in the settings folder.
    /// </summary>
    public class FBRecordsList
    {
        /// <summary>
        /// False when a stored file exists but could not be read, so Save(true) leaves it alone.
        /// </summary>
        bool loaded = true;

        const string FileName = "FBRecordsList.json";

        public List<FBRecordInfo> Files = new List<FBRecordInfo>();

        public static FBRecordsList Load()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FBRecordsList list = null;
            string path = FBSettings.GetPath(FileName);

            try
            {
                if (File.Exists(path))
                    list = JsonConvert.DeserializeObject<FBRecordsList>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                list = new FBRecordsList { loaded = false };
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return list ?? new FBRecordsList();
        }

        /// <summary>
        /// Writes the file. With checkLoad, a stored file that Load could not read is kept.
        /// </summary>
        public void Save(bool checkLoad = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, checkLoad: {0}", checkLoad);

            if (checkLoad && !loaded)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not loaded");
                return;
            }

            string path = FBSettings.GetPath(FileName);

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Takes the record out of the list and deletes its thumbnail and wave data files; the
        /// video file is the caller's to delete.
        /// </summary>
        public void Remove(string id)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}", id);

            var rec = Files.FirstOrDefault(x => x.Id == id);
            if (rec != null)
            {
                Files.Remove(rec);

                var thumb = rec.GetThumbImageSource();
                if (thumb != null)
                    PrideVex.BBUtils.TryDeleteFile(thumb);

                for (int i = 0; File.Exists(FBRecordInfo.GetWaveFormFilePath(i, rec.Path)); i++)
                    PrideVex.BBUtils.TryDeleteFile(FBRecordInfo.GetWaveFormFilePath(i, rec.Path));
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the file of the record into savePath under a free name made from the title and
        /// adds the copy as a new record. Returns its id, or null when nothing was copied.
        /// </summary>
        public string Copy(string id, string savePath, string title)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}", id);

            var rec = Files.FirstOrDefault(x => x.Id == id);
            if (rec == null || !File.Exists(rec.Path))
                return null;

            try
            {
                var ext = System.IO.Path.GetExtension(rec.Path);
                var dst = System.IO.Path.Combine(savePath, title + ext);
                for (int i = 2; File.Exists(dst); i++)
                    dst = System.IO.Path.Combine(savePath, title + " " + i + ext);

                Directory.CreateDirectory(savePath);
                File.Copy(rec.Path, dst);

                var copy = new FBRecordInfo { Path = dst, Title = System.IO.Path.GetFileNameWithoutExtension(dst), SrtLang = rec.SrtLang, New = true, LimitedSDMode = rec.LimitedSDMode,
                    CreationTime = DateTime.Now, Status = rec.Status, Duration = rec.Duration, FPS = rec.FPS, Width = rec.Width, Height = rec.Height, TrimLength = rec.TrimLength };

                for (int i = 0; File.Exists(FBRecordInfo.GetWaveFormFilePath(i, rec.Path)); i++)
                    File.Copy(FBRecordInfo.GetWaveFormFilePath(i, rec.Path), FBRecordInfo.GetWaveFormFilePath(i, dst));

                var thumb = rec.GetThumbImageSource();
                if (thumb != null)
                    File.Copy(thumb, FBSettings.GetPath(System.IO.Path.Combine("Cache", copy.Id + ".png")));

                Files.Add(copy);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                return copy.Id;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                return null;
            }
        }
    }
}
