/*
 * Wraps one native video capture device record from FBEngine.Engine. EnumerateVideoCaptureDevices
 * builds one wrapper per pointer the engine returns. Every property and format query reads the
 * device afresh through Device from that stored pointer. Formats are addressed by stream index
 * first and format index within that stream second. OnFinalize hands the pointer to
 * VideoCaptureDeviceDestroy and clears it, so a repeated call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BBLogLibraryCore;

namespace FBRecorderCore
{
    public partial class TFBVideoCaptureDeviceDescriptionCore
    {
        private unsafe TFBVideoCaptureDeviceDescriptionCore(TFBVideoCaptureDeviceDescriptionKeeper* pKeeper)
        {
            this.pFBVideoCaptureDeviceDescriptionKeeper = pKeeper;
        }

        ~TFBVideoCaptureDeviceDescriptionCore()
        {
            Dispose(false);
        }

        public static unsafe List<TFBVideoCaptureDeviceDescriptionCore> EnumerateVideoCaptureDevices()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            List<TFBVideoCaptureDeviceDescriptionCore> list = new List<TFBVideoCaptureDeviceDescriptionCore>();
            foreach (IntPtr pKeeper in FBEngine.Engine.EnumerateVideoCaptureDevices())
                list.Add(new TFBVideoCaptureDeviceDescriptionCore((TFBVideoCaptureDeviceDescriptionKeeper*)pKeeper));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} devices", list.Count);
            return list;
        }

        private unsafe FBEngine.CaptureDevice Device
        {
            // Nothing is cached here: each property read calls into the engine with the stored
            // pointer.
            get { return FBEngine.Engine.VideoCaptureDevice(this.pFBVideoCaptureDeviceDescriptionKeeper); }
        }

        public string FriendlyName
        {
            get { return this.Device.FriendlyName; }
        }

        /// <summary>
        /// Stays the same between enumerations, so settings can find the device again.
        /// </summary>
        public string SymbolicName
        {
            get { return this.Device.SymbolicName; }
        }

        public TVideoCaptureProviderCore Provider
        {
            get { return (TVideoCaptureProviderCore)this.Device.Provider; }
        }

        public int StreamsCount
        {
            get { return this.Device.Streams.Count; }
        }

        public int FormatsCount(int i32Stream)
        {
            return this.Device.Streams[i32Stream].Count;
        }

        public string FormatString(int i32Stream, int i32Format)
        {
            FBEngine.CaptureFormat f = this.Device.Streams[i32Stream][i32Format];
            // The cast to double keeps the fraction; integer division would turn 30000/1001 into
            // 29. Example: 1280, 720, "NV12", 30/1 gives "1280x720 NV12 30 fps".
            return string.Format("{0}x{1} {2} {3} fps", f.Width, f.Height, f.Subtype, (double)f.FpsNum / f.FpsDen);
        }

        public int FormatWidth(int i32Stream, int i32Format)
        {
            return this.Device.Streams[i32Stream][i32Format].Width;
        }

        public int FormatHeight(int i32Stream, int i32Format)
        {
            return this.Device.Streams[i32Stream][i32Format].Height;
        }

        /// <summary>
        /// The index in the returned array is the format index.
        /// </summary>
        public TFBVideoCaptureDeviceFormatDescriptionCore[] EnumerateFormats(int i32Stream)
        {
            List<FBEngine.CaptureFormat> listFormats = this.Device.Streams[i32Stream];
            // The array has exactly as many slots as the stream has formats, so each format keeps
            // its position as its index.
            TFBVideoCaptureDeviceFormatDescriptionCore[] arrResult = new TFBVideoCaptureDeviceFormatDescriptionCore[listFormats.Count];
            for (int i = 0; i < listFormats.Count; i++)
            {
                // Only the "MJPG" subtype is labelled compressed; every other subtype is labelled
                // uncompressed.
                arrResult[i] = new TFBVideoCaptureDeviceFormatDescriptionCore
                {
                    Width = listFormats[i].Width,
                    Height = listFormats[i].Height,
                    MF_MT_AM_FORMAT_TYPE = listFormats[i].AMFormatType,
                    MF_MT_SUBTYPE = listFormats[i].Subtype,
                    ImageType = listFormats[i].Subtype == "MJPG" ? "compressed" : "uncompressed",
                    MF_MT_FRAME_RATE = new Tuple<long, long>(listFormats[i].FpsNum, listFormats[i].FpsDen)
                };
            }
            return arrResult;
        }

        private void OnDispose()
        {
            this.OnFinalize();
        }

        private unsafe void OnFinalize()
        {
            // The null check and the reset after destroying make release happen at most once,
            // whether it comes from disposal or finalization.
            if (this.pFBVideoCaptureDeviceDescriptionKeeper != null)
            {
                FBEngine.Engine.VideoCaptureDeviceDestroy(this.pFBVideoCaptureDeviceDescriptionKeeper);
                this.pFBVideoCaptureDeviceDescriptionKeeper = null;
            }
        }
    }
}
