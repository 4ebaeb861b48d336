using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Drawing;
using System.Reflection;
using BBLogLibraryCore;
using FBRecorderCore;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// Interaction logic for VideoCaptureDevicePreviewWindow.xaml
    /// </summary>
    public partial class VideoCaptureDevicePreviewWindow : Window
    {
        private TVideoCaptureDevicePreview pVideoCaptureDevicePreview;

        private RoutedEventHandler pChangeBackground;
        private Boolean renderAttached; // used to remove event handlers when we exit

        public VideoCaptureDevicePreviewWindow(TVideoCaptureDevicePreview pVideoCaptureDevicePreview,
                                               RoutedEventHandler pChangeBackground,
                                               TFBBackgroundTypesCore FBBackgroundTypesCore,
                                               TFBFlipTypesCore FBFlipTypesCore)
        {
            this.InitializeComponent();
            this.pVideoCaptureDevicePreview = pVideoCaptureDevicePreview;

            this.BeginRenderingScene();

            // Stored after rendering starts; it is only read when the button is clicked.
            this.pChangeBackground = pChangeBackground;

            // fill-in background types
            this.cbBackgroundType.Items.Add(TFBBackgroundTypesCore.TFBBackgroundTypesCore_Original);
            this.cbBackgroundType.Items.Add(TFBBackgroundTypesCore.TFBBackgroundTypesCore_Mask);
            this.cbBackgroundType.Items.Add(TFBBackgroundTypesCore.TFBBackgroundTypesCore_Dynamic);
            this.cbBackgroundType.Items.Add(TFBBackgroundTypesCore.TFBBackgroundTypesCore_BigDot);
            this.cbBackgroundType.Items.Add(TFBBackgroundTypesCore.TFBBackgroundTypesCore_Transient);            
            // Setting SelectedItem raises SelectionChanged, so the preview receives this initial
            // type right away; the items must be added first or the value is not found.
            this.cbBackgroundType.SelectedItem = FBBackgroundTypesCore;

            // fill-in flip types
            this.cbFlipType.Items.Add(TFBFlipTypesCore.TFBFlipTypesCore_Normal);
            this.cbFlipType.Items.Add(TFBFlipTypesCore.TFBFlipTypesCore_Horizontal);
            this.cbFlipType.Items.Add(TFBFlipTypesCore.TFBFlipTypesCore_Vertical);
            this.cbFlipType.Items.Add(TFBFlipTypesCore.TFBFlipTypesCore_Both);
            // As with the background list, this raises SelectionChanged and sends the initial flip
            // type to the preview.
            this.cbFlipType.SelectedItem = FBFlipTypesCore;
        }

        private Int64 i64LastDrawTime = -1;
        // i64LastDrawTime is used to determine whether the draw is new

        /// <summary>
        /// This draws the image onto the D3DImage surface.
        /// </summary>
        /// <returns>Draw time of the last frame shown; -1 when there is no source</returns>
        public Int64 RedrawD3DImage(D3DImage image, Int64 lastDrawTime)
        {
            // Returning -1 resets the stored draw time, so the first frame after a preview appears
            // is treated as new.
            if (this.pVideoCaptureDevicePreview == null) return -1;

            System.Drawing.Size size = new System.Drawing.Size();
            UInt64 u64DrawTime = 0;

            IntPtr scenePtr = this.pVideoCaptureDevicePreview.GetD3D9SurfacePtr(ref size, ref u64DrawTime);

            // A frame is handed to WPF only when a surface exists and its draw time differs from
            // the last one shown; otherwise the previous back buffer stays on screen.
            if (scenePtr != IntPtr.Zero && (Int64)u64DrawTime != lastDrawTime)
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
                // Only a missing surface is logged; an unchanged draw time is the normal case on
                // most refresh ticks.
                if (scenePtr == IntPtr.Zero)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "ScenePtr is null");
                }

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

        private void btnChangeBackground_Click(object sender, RoutedEventArgs e)
        {
            // The button and its event args are passed through unchanged, so the handler sees this
            // window's button as sender.
            this.pChangeBackground.Invoke(sender, e);
        }

        private void cbBackgroundType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected enum value is unboxed and forwarded on every selection change,
            // including the one raised by the constructor.
            this.pVideoCaptureDevicePreview.ChangeBackgroundType( (TFBBackgroundTypesCore)cbBackgroundType.SelectedItem );
        }

        private void cbFlipType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.pVideoCaptureDevicePreview.ChangeFlipType( (TFBFlipTypesCore)cbFlipType.SelectedItem );
        }
    }
}
