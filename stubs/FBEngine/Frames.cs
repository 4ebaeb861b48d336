// Stand-in for the native engine's capture and video filters: there is no screen or camera to
// read here, so frames are a deterministic pattern computed from the captured area and the frame
// index, and the filters (crop, flip, resize, drawing onto the screen track, blur areas) work on
// them as BGRA images.
using System;
using System.Collections.Generic;

namespace FBEngine
{
    public class Frame
    {
        public int Width;
        public int Height;
        public byte[] BGRA;

        public Frame(int i32Width, int i32Height)
        {
            Width = i32Width;
            Height = i32Height;
            BGRA = new byte[i32Width * i32Height * 4];
        }

        /// <summary>
        /// The screen pattern at absolute desktop coordinates: x and y become blue and green, and
        /// the frame index moves the red channel, so each frame differs from the one before.
        /// </summary>
        public static Frame Screen(int i32Left, int i32Top, int i32Right, int i32Bottom, int i32Width, int i32Height, long i64Index)
        {
            Frame f = new Frame(i32Width, i32Height);
            int i32SrcWidth = i32Right - i32Left;
            int i32SrcHeight = i32Bottom - i32Top;
            for (int y = 0; y < i32Height; y++)
            {
                int sy = i32Top + y * i32SrcHeight / i32Height;
                for (int x = 0; x < i32Width; x++)
                {
                    int sx = i32Left + x * i32SrcWidth / i32Width;
                    int o = (y * i32Width + x) * 4;
                    f.BGRA[o] = (byte)sx;
                    f.BGRA[o + 1] = (byte)sy;
                    f.BGRA[o + 2] = (byte)(i64Index * 8);
                    f.BGRA[o + 3] = 255;
                }
            }
            return f;
        }

        /// <summary>
        /// The camera pattern: a checkerboard whose squares move one pixel per frame.
        /// </summary>
        public static Frame Camera(int i32Width, int i32Height, long i64Index)
        {
            Frame f = new Frame(i32Width, i32Height);
            for (int y = 0; y < i32Height; y++)
            {
                for (int x = 0; x < i32Width; x++)
                {
                    byte c = (byte)((((x + i64Index) / 32 + y / 32) % 2) == 0 ? 200 : 60);
                    int o = (y * i32Width + x) * 4;
                    f.BGRA[o] = c;
                    f.BGRA[o + 1] = c;
                    f.BGRA[o + 2] = c;
                    f.BGRA[o + 3] = 255;
                }
            }
            return f;
        }

        public Frame Crop(int i32X, int i32Y, int i32Width, int i32Height)
        {
            i32X = Math.Max(0, Math.Min(i32X, Width - 1));
            i32Y = Math.Max(0, Math.Min(i32Y, Height - 1));
            i32Width = Math.Min(i32Width, Width - i32X);
            i32Height = Math.Min(i32Height, Height - i32Y);
            Frame f = new Frame(i32Width, i32Height);
            for (int y = 0; y < i32Height; y++)
                Buffer.BlockCopy(BGRA, ((i32Y + y) * Width + i32X) * 4, f.BGRA, y * i32Width * 4, i32Width * 4);
            return f;
        }

        /// <summary>
        /// Flip type 1 mirrors left to right, 2 turns upside down, 3 does both; 0 keeps the frame.
        /// </summary>
        public Frame Flip(int i32FlipType)
        {
            bool bHorizontal = i32FlipType == 1 || i32FlipType == 3;
            bool bVertical = i32FlipType == 2 || i32FlipType == 3;
            Frame f = new Frame(Width, Height);
            for (int y = 0; y < Height; y++)
            {
                int sy = bVertical ? Height - 1 - y : y;
                for (int x = 0; x < Width; x++)
                {
                    int sx = bHorizontal ? Width - 1 - x : x;
                    Buffer.BlockCopy(BGRA, (sy * Width + sx) * 4, f.BGRA, (y * Width + x) * 4, 4);
                }
            }
            return f;
        }

        public Frame Resize(int i32Width, int i32Height)
        {
            Frame f = new Frame(i32Width, i32Height);
            for (int y = 0; y < i32Height; y++)
                for (int x = 0; x < i32Width; x++)
                    Buffer.BlockCopy(BGRA, ((y * Height / i32Height) * Width + x * Width / i32Width) * 4, f.BGRA, (y * i32Width + x) * 4, 4);
            return f;
        }

        public void DrawAt(Frame src, int i32X, int i32Y)
        {
            for (int y = 0; y < src.Height; y++)
            {
                int dy = i32Y + y;
                if (dy < 0 || dy >= Height)
                    continue;
                for (int x = 0; x < src.Width; x++)
                {
                    int dx = i32X + x;
                    if (dx < 0 || dx >= Width)
                        continue;
                    Buffer.BlockCopy(src.BGRA, (y * src.Width + x) * 4, BGRA, (dy * Width + dx) * 4, 4);
                }
            }
        }

        /// <summary>
        /// Blurs a rectangle (frame coordinates, right and bottom exclusive) by filling it with its
        /// mean colour.
        /// </summary>
        public void BlurRect(int i32Left, int i32Top, int i32Right, int i32Bottom)
        {
            i32Left = Math.Max(0, i32Left);
            i32Top = Math.Max(0, i32Top);
            i32Right = Math.Min(Width, i32Right);
            i32Bottom = Math.Min(Height, i32Bottom);
            if (i32Right <= i32Left || i32Bottom <= i32Top)
                return;
            long[] arrSum = new long[4];
            for (int y = i32Top; y < i32Bottom; y++)
                for (int x = i32Left; x < i32Right; x++)
                    for (int c = 0; c < 4; c++)
                        arrSum[c] += BGRA[(y * Width + x) * 4 + c];
            long i64Count = (long)(i32Right - i32Left) * (i32Bottom - i32Top);
            for (int y = i32Top; y < i32Bottom; y++)
                for (int x = i32Left; x < i32Right; x++)
                    for (int c = 0; c < 4; c++)
                        BGRA[(y * Width + x) * 4 + c] = (byte)(arrSum[c] / i64Count);
        }

        /// <summary>
        /// Applies a device's filter list in order: 9 crop, 7 flip, 2 resize. Background
        /// separation (5) and face following (8) need the neural network runtimes and pass the
        /// frame through unchanged.
        /// </summary>
        public static Frame ApplyFilters(Frame f, List<Dictionary<string, object>> listFilters)
        {
            foreach (Dictionary<string, object> dictFilter in listFilters)
            {
                switch (Convert.ToInt32(dictFilter["video_filter_id"]))
                {
                    case 9:
                        f = f.Crop(Convert.ToInt32(dictFilter["crop_x"]), Convert.ToInt32(dictFilter["crop_y"]), Convert.ToInt32(dictFilter["crop_width"]), Convert.ToInt32(dictFilter["crop_height"]));
                        break;
                    case 7:
                        f = f.Flip(Convert.ToInt32(dictFilter["flip_type"]));
                        break;
                    case 2:
                        f = f.Resize(Convert.ToInt32(dictFilter["dst_width"]), Convert.ToInt32(dictFilter["dst_height"]));
                        break;
                }
            }
            return f;
        }
    }
}
