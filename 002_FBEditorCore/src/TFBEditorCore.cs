using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BBLogLibraryCore;
using FBMediaInfoCore;
using FBTypesCore;

namespace FBEditorCore
{
    /// <summary>
    /// The editor of one recording: its video values, the objects laid over it, and saving a part
    /// of it as a movie or a GIF through the engine.
    /// </summary>
    public class TFBEditorCore
    {
        string sSourcePath;
        List<TFBMovieObjectCore> listObjects = new List<TFBMovieObjectCore>();

        public int Width { get; private set; }
        public int Height { get; private set; }
        public double FPS { get; private set; }
        public double Duration { get; private set; }

        /// <summary>
        /// A size in the unit that fits i64UnitSize, or the size itself when that is 0, so that a
        /// part and its whole read in the same unit ("1.5 MB / 12.0 MB").
        /// </summary>
        public static string GetSizeFormatted(long i64Size, long i64UnitSize)
        {
            long i64Unit = Math.Max(i64Size, i64UnitSize);
            if (i64Unit >= 1L << 30)
                return string.Format("{0:0.0} GB", i64Size / (double)(1L << 30));
            if (i64Unit >= 1L << 20)
                return string.Format("{0:0.0} MB", i64Size / (double)(1L << 20));
            if (i64Unit >= 1L << 10)
                return string.Format("{0:0.0} KB", i64Size / (double)(1L << 10));
            return string.Format("{0} B", i64Size);
        }

        /// <summary>
        /// Reads the video values of the file; false when it has no video track.
        /// </summary>
        public bool Open(string sPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path: {0}", sPath);
            sSourcePath = sPath;
            bool rv = false;
            using (TFBMediaInformationCore info = TFBMediaInformationCore.ReadMediaInformation(sPath, null))
            {
                if (info != null && info.VideoTracks.Length > 0)
                {
                    Width = info.VideoTracks[0].i32Width;
                    Height = info.VideoTracks[0].i32Height;
                    FPS = info.VideoTracks[0].dFPS;
                    Duration = info.VideoTracks[0].dDurationSec;
                    rv = true;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        public void Close()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            listObjects.Clear();
            sSourcePath = null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reads the file again, after a save.
        /// </summary>
        public void Refresh()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (sSourcePath != null)
            {
                Open(sSourcePath);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// One image object per subtitle shown between dStart and dEnd, timed from dStart; the
        /// objects are laid over the movie until DeleteSubtitlesImages.
        /// </summary>
        public TFBMovieObjectCore[] GenerateSubtitleImages(SRTItemSimple[] arrItems, double dStart, double dEnd)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            List<TFBMovieObjectCore> listResult = new List<TFBMovieObjectCore>();
            foreach (SRTItemSimple item in arrItems)
            {
                if (item.End <= dStart || item.Start >= dEnd || string.IsNullOrEmpty(item.Text))
                    continue;
                TFBMovieObjectCore obj = new TFBMovieObjectCore
                {
                    ObjectType = TFBMovieObjectType.Image,
                    Start = Math.Max(item.Start, dStart) - dStart,
                    End = Math.Min(item.End, dEnd) - dStart,
                    Width = Math.Max(1, Width),
                    Height = Math.Max(1, Height / 8)
                };
                obj.BGRA = RenderText(item.Text, obj.Width, obj.Height);
                listResult.Add(obj);
            }
            listObjects.AddRange(listResult);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", listResult.Count);
            return listResult.ToArray();
        }

        public void DeleteSubtitlesImages(TFBMovieObjectCore[] arrObjects)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            foreach (TFBMovieObjectCore obj in arrObjects)
            {
                listObjects.Remove(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Saves the part from dStart to dEnd (seconds) to sPath, in the container its extension
        /// names; with bWithObjects the objects laid over the movie are drawn into it.
        /// </summary>
        public bool SaveMovie(string sPath, TVideoEncoderInfoCore pEncoder, double dStart, double dEnd, bool bWithObjects, TProgressorEvent pProgressor)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path: {0}, encoder: {1}, {2}-{3}", sPath, pEncoder, dStart, dEnd);
            bool rv = FBEngine.MovieEditor.SaveMovie(sSourcePath, sPath, dStart, dEnd, bWithObjects ? EngineImages() : null, Progressor(pProgressor));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        /// <summary>
        /// Saves the part from dStart to dEnd as a GIF i32Height pixels high at i32FPS frames a
        /// second (0 keeps the source's rate).
        /// </summary>
        public bool SaveGIF(string sPath, int i32Height, int i32FPS, double dStart, double dEnd, bool bWithObjects, TProgressorEvent pProgressor)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, path: {0}, {1}p {2} fps, {3}-{4}", sPath, i32Height, i32FPS, dStart, dEnd);
            bool rv = FBEngine.MovieEditor.SaveGIF(sSourcePath, sPath, dStart, dEnd, i32Height, i32FPS, bWithObjects ? EngineImages() : null, Progressor(pProgressor));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", rv);
            return rv;
        }

        List<FBEngine.EditorImage> EngineImages()
        {
            return listObjects.Select(x => new FBEngine.EditorImage { BGRA = x.BGRA, Width = x.Width, Height = x.Height, Start = x.Start, End = x.End }).ToList();
        }

        static Func<long, long, bool> Progressor(TProgressorEvent pProgressor)
        {
            if (pProgressor == null)
                return null;
            return (i64Current, i64Total) => pProgressor(i64Current, i64Total);
        }

        /// <summary>
        /// White text centred on a dark band, as top-down BGRA.
        /// </summary>
        static byte[] RenderText(string sText, int i32Width, int i32Height)
        {
            using (Bitmap bmp = new Bitmap(i32Width, i32Height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(1, i32Height / 3), GraphicsUnit.Pixel))
                using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.Clear(Color.FromArgb(255, 32, 32, 32));
                    g.DrawString(sText, font, Brushes.White, new RectangleF(0, 0, i32Width, i32Height), format);
                }
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, i32Width, i32Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] arrBGRA = new byte[i32Width * i32Height * 4];
                for (int y = 0; y < i32Height; y++)
                    Marshal.Copy(data.Scan0 + y * data.Stride, arrBGRA, y * i32Width * 4, i32Width * 4);
                bmp.UnlockBits(data);
                return arrBGRA;
            }
        }
    }
}
