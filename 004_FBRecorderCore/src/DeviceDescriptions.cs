/*
 * Plain descriptions of what the recorder can use: a display output's rectangle, an audio device
 * with its filter list, and a capture device format. The format's three Get...Order methods each
 * return a sort key where lower comes first. Together they rank a format by its format type, then
 * its pixel subtype, then a higher frame rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace FBRecorderCore
{
    public class TDisplayAdapterOutputCore
    {
        public string sName;
        public string sFriendlyName;
        public bool bPrimary;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Right and Bottom lie one past the last pixel, so Left 0 and Right 1920 give a Width of
        /// 1920.
        /// </summary>
        public int Width
        {
            get { return this.Right - this.Left; }
        }

        public int Height
        {
            get { return this.Bottom - this.Top; }
        }

        public Int32Rect AsInt32Rect
        {
            get { return new Int32Rect(this.Left, this.Top, this.Width, this.Height); }
        }

        public override string ToString()
        {
            // Example: "Main (0,0)-(1920,1080) primary"; a display that isn't primary gets no
            // suffix.
            return string.Format("{0} ({1},{2})-({3},{4}){5}", this.sFriendlyName, this.Left, this.Top, this.Right, this.Bottom, this.bPrimary ? " primary" : "");
        }
    }

    public class TFBAudioDeviceDescriptionCore
    {
        public TFBAudioDeviceTypeCore FBAudioDeviceType;
        public bool bDefault;
        public string sDeviceId;
        public string sName;
        public int i32AudioEndpointVolumeLevelPercents;
        public List<TFBAudioFilterParametersCore> listFBAudioFilterParametersCore = new List<TFBAudioFilterParametersCore>();

        /// <summary>
        /// The copy gets its own filter list, so filters added to it leave this one unchanged.
        /// </summary>
        public TFBAudioDeviceDescriptionCore Clone()
        {
            TFBAudioDeviceDescriptionCore pClone = (TFBAudioDeviceDescriptionCore)this.MemberwiseClone();
            // MemberwiseClone would share the list reference, so a new list is built. The filter
            // objects in it are still shared by the two descriptions.
            pClone.listFBAudioFilterParametersCore = new List<TFBAudioFilterParametersCore>(this.listFBAudioFilterParametersCore);
            return pClone;
        }

        public override string ToString()
        {
            return this.sName;
        }
    }

    public class TFBVideoCaptureDeviceFormatDescriptionCore
    {
        /// <summary>
        /// An earlier entry is preferred over a later one.
        /// </summary>
        private static readonly string[] arrAMFormatOrder = { "VideoInfo2", "VideoInfo" };
        private static readonly string[] arrSubtypeOrder = { "NV12", "YUY2", "MJPG", "RGB24" };

        public int Width;
        public int Height;
        public string MF_MT_AM_FORMAT_TYPE;
        public string MF_MT_SUBTYPE;
        public string ImageType;
        public Tuple<long, long> MF_MT_FRAME_RATE;

        /// <summary>
        /// Lower is preferred; an unknown type comes last.
        /// </summary>
        public int GetAMFormatOrder()
        {
            int i = Array.IndexOf(arrAMFormatOrder, this.MF_MT_AM_FORMAT_TYPE);
            // "VideoInfo2" gives 0 and "VideoInfo" gives 1; any other value, null included, gives
            // 2.
            return i < 0 ? arrAMFormatOrder.Length : i;
        }

        public int GetSubtypeOrder()
        {
            int i = Array.IndexOf(arrSubtypeOrder, this.MF_MT_SUBTYPE);
            // NV12 gives 0 through RGB24 at 3; any other subtype gives 4.
            return i < 0 ? arrSubtypeOrder.Length : i;
        }

        /// <summary>
        /// Higher frame rates get lower orders, so they come first.
        /// </summary>
        public int GetFPSOrder()
        {
            // Integer division drops the fraction: 30000/1001 gives 29, so the key is -29, the
            // same as for 29/1.
            return -(int)(this.MF_MT_FRAME_RATE.Item1 / this.MF_MT_FRAME_RATE.Item2);
        }
    }
}
