using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.Reflection;
using BBLogLibraryCore;
using FBRecorderCore;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// Interaction logic for VideoCaptureDeviceRecordingTimePreviewWindow.xaml
    /// </summary>
    public partial class VideoCaptureDeviceRecordingTimePreviewWindow : Window
    {
        private TFBRecorderCore pFBRecorderCore;
        private int i32CaptureDeviceIndex = -1;
        private Boolean renderAttached; // used to remove event handlers when we exit

        public VideoCaptureDeviceRecordingTimePreviewWindow(TFBRecorderCore pFBRecorderCore, int i32CaptureDeviceIndex)
        {
            this.InitializeComponent();

            this.pFBRecorderCore = pFBRecorderCore;
            this.i32CaptureDeviceIndex = i32CaptureDeviceIndex;

            this.BeginRenderingScene();
        }

        private Int64 i64LastDrawTime = -1;
        // i64LastDrawTime is used to determine whether the draw is new

        /// <summary>
        /// This draws the image onto the D3DImage surface.
        /// </summary>
        /// <returns>Draw time of the last frame shown; -1 when there is no source</returns>
        public Int64 RedrawD3DImage(D3DImage image, Int64 lastDrawTime)
        {
            // Returning -1 resets the stored draw time, so the first frame after a core appears is
            // treated as new.
            if (this.pFBRecorderCore == null) return -1;

            System.Drawing.Size size = new System.Drawing.Size();
            UInt64 u64DrawTime = 0;

            IntPtr scenePtr = this.pFBRecorderCore.GetCaptureDeviceImageAsD3D9SurfacePtr(this.i32CaptureDeviceIndex, ref size, ref u64DrawTime);

            // A frame is handed to WPF only when a surface exists and its draw time differs from
            // the last one shown; otherwise the D3DImage keeps showing the previous back buffer.
            if (scenePtr != IntPtr.Zero && (Int64)u64DrawTime!=lastDrawTime)
            {
                image.Lock();
                // Repeatedly call this method with different texture pointers
                image.SetBackBuffer(System.Windows.Interop.D3DResourceType.IDirect3DSurface9, scenePtr, true);
                // The dirty rect covers the whole surface, e.g. a 640x480 frame gives (0, 0, 640,
                // 480).
                image.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
                // Always unlock the image when finished
                image.Unlock();

                return (Int64)u64DrawTime;
            }
            else
            {
                // indicate to caller that we don't need to try again
                return lastDrawTime;
            }
        }

        // This should be called every time we dispose of the texture

        public void ClearD3DImage(D3DImage image)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            image.Lock();
            image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
            // Always unlock the image when finished
            image.Unlock();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void BeginRenderingScene()
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");

            // Reset to -1 so the first frame available after attaching counts as new and is drawn.
            i64LastDrawTime = -1;

            // Attaching our redraw method to the rendering loop
            if (!renderAttached)
            {
                CompositionTarget.Rendering += OnRendering;
                renderAttached = true;
            }

            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void StopRenderingScene()
        {
            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");

            // Dettaching our redraw method from the rendering loop
            if (renderAttached)
            {
                // Rendering is a static event, so it holds this window and keeps calling into it
                // after close unless it is detached here.
                CompositionTarget.Rendering -= OnRendering;
                renderAttached = false;
            }

            // Clearing after detaching ensures no later tick sets the back buffer again, and
            // releases the image's hold on the surface.
            ClearD3DImage(this.d3dImage);

            BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// This redraws the texture every time CompositionTarget renders.
        /// </summary>
        private void OnRendering(object sender, System.EventArgs e)
        {
            // Get a pointer to the back buffer of the d3d surface (pScene)
            // and tell the d3d image that's where you want it.

            i64LastDrawTime = this.RedrawD3DImage(this.d3dImage, i64LastDrawTime);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            StopRenderingScene();
        }
    }
}
