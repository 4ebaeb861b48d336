/*
 * Drives a live preview of one capture device through FBEngine.Engine. The constructor creates the
 * native previewer for a window handle, a graphics engine type and the device's recording
 * settings. Every other method passes the stored pointer back to the engine, and enums are sent as
 * their int values. Start and Stop bracket a run, and OnFinalize destroys the previewer once and
 * clears the pointer.
 */
using FBTypesCore;
using System;
using System.Reflection;
using BBLogLibraryCore;

namespace FBRecorderCore
{
    public partial class TVideoCaptureDevicePreview
    {
        public unsafe TVideoCaptureDevicePreview(IntPtr hWnd, TFBGraphicsManagerTypeCore FBGraphicsManagerType, TFBRecorderVideoCaptureDevice pFBRecorderVideoCaptureDevice, TFBGlobalDataCore pFBGlobalData)
        {
            // The device settings are converted by NativeMethods.ToNative and the global data by
            // Native() before the engine takes them.
            this.pFBVideoCaptureDevicePreviewerD3D9 = FBEngine.Engine.PreviewCreate(hWnd, (int)FBGraphicsManagerType, NativeMethods.ToNative(pFBRecorderVideoCaptureDevice), pFBGlobalData.Native());
        }

        ~TVideoCaptureDevicePreview()
        {
            Dispose(false);
        }

        public unsafe bool CanUse()
        {
            return FBEngine.Engine.PreviewCanUse(this.pFBVideoCaptureDevicePreviewerD3D9);
        }

        public unsafe bool Start()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult = FBEngine.Engine.PreviewStart(this.pFBVideoCaptureDevicePreviewerD3D9);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }

        public unsafe void Stop()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBEngine.Engine.PreviewStop(this.pFBVideoCaptureDevicePreviewerD3D9);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// There is no Direct3D 9 surface here, so this returns IntPtr.Zero; the frame size and
        /// time are filled in while the preview runs.
        /// </summary>
        public unsafe IntPtr GetD3D9SurfacePtr(ref System.Drawing.Size size, ref ulong u64Timestamp)
        {
            // Size exposes Width and Height as properties, which cannot be passed by ref, so they
            // are copied into locals first.
            int i32Width = size.Width, i32Height = size.Height;
            IntPtr pSurface = FBEngine.Engine.PreviewGetSurface(this.pFBVideoCaptureDevicePreviewerD3D9, ref i32Width, ref i32Height, ref u64Timestamp);
            // Rebuilds the caller's size from whatever width and height the engine wrote back.
            size = new System.Drawing.Size(i32Width, i32Height);
            return pSurface;
        }

        public unsafe void ChangeBackgroundType(TFBBackgroundTypesCore FBBackgroundType)
        {
            FBEngine.Engine.PreviewChangeBackgroundType(this.pFBVideoCaptureDevicePreviewerD3D9, (int)FBBackgroundType);
        }

        public unsafe void ChangeFlipType(TFBFlipTypesCore FBFlipType)
        {
            FBEngine.Engine.PreviewChangeFlipType(this.pFBVideoCaptureDevicePreviewerD3D9, (int)FBFlipType);
        }

        private void OnDispose()
        {
            this.OnFinalize();
        }

        private unsafe void OnFinalize()
        {
            if (this.pFBVideoCaptureDevicePreviewerD3D9 != null)
            {
                FBEngine.Engine.PreviewDestroy(this.pFBVideoCaptureDevicePreviewerD3D9);
                this.pFBVideoCaptureDevicePreviewerD3D9 = null;
            }
        }
    }
}
