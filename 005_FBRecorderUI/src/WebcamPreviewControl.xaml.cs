/*
 * Shows a live webcam picture through a WPF D3DImage. A dedicated worker thread runs a state
 * machine over PreviewState; the public Start, Restart, Stop and Dispose methods set that state
 * and then signal previewEvent. The worker creates or tears down the TVideoCaptureDevicePreview
 * off the UI thread. It uses Dispatcher.Invoke to attach or detach the per-frame Rendering handler
 * and to restyle the grid. On each frame, OnRendering calls RedrawD3DImage, which takes a D3D9
 * surface either from the preview object or from the recorder's capture device and pushes it into
 * the image when the frame timestamp has changed. When a state has been processed, the worker
 * raises PreviewStateChanged on the UI thread and sleeps. A still-signalled event therefore means
 * pending work, which WaitForStateComplete polls.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using BBLogLibraryCore;
using FBRecorderCore;
using FBTypesCore;
using FBUtils;

namespace FBRecorderUI
{
	public partial class WebcamPreviewControl
	{
		private App app = ((App)Application.Current);
		private MainWindow mainWindow;
		private TVideoCaptureDevicePreview pVideoCaptureDevicePreview;
		private Thread mainThread;
		/// <summary>
		/// Set means a requested state has not been fully processed yet. The worker resets it only
		/// when it goes idle or after Dispose.
		/// </summary>
		private ManualResetEvent previewEvent = new ManualResetEvent(false);
		/// <summary>
		/// Window handle for the next TVideoCaptureDevicePreview; StartPreview and RestartPreview
		/// store it before signalling the worker.
		/// </summary>
		private IntPtr curD3dWnd;
		/// <summary>
		/// Written on both the worker and the UI thread and read by the worker to decide whether
		/// there is anything to release.
		/// </summary>
		private volatile bool renderAttached = false;
		/// <summary>
		/// -1 means no frame has been drawn since the last BeginRenderingScene; OnRendering uses
		/// this to notice the first frame.
		/// </summary>
		private long i64LastDrawTime = -1;

		/// <summary>
		/// The 640x480 defaults are replaced by the size the capture device reports when a preview
		/// is built.
		/// </summary>
		public int FormatWidth { get; private set; }
		public int FormatHeight { get; private set; }

        /// <summary>
        /// Bubbles, so ancestor elements can handle the state announcement.
        /// </summary>
        public static readonly RoutedEvent PreviewStateChangedEvent = EventManager.RegisterRoutedEvent("PreviewStateChanged", RoutingStrategy.Bubble, typeof(PreviewStateChangedHandler), typeof(WebcamPreviewControl));

        public delegate void PreviewStateChangedHandler(object sender, PreviewStateChangedEventArgs e);

		public class PreviewStateChangedEventArgs: RoutedEventArgs
		{
			public WebcamPreviewState State { get; private set; }

			public PreviewStateChangedEventArgs(RoutedEvent id, WebcamPreviewState state) : base(id)
			{
				State=state;
			}
		}

        public event PreviewStateChangedHandler PreviewStateChanged
        {
            add { AddHandler(PreviewStateChangedEvent, value); }
            remove { RemoveHandler(PreviewStateChangedEvent, value); }
        }

        void RaisePreviewStateChangedEvent(WebcamPreviewState state)
        {
            RoutedEventArgs newArgs = new PreviewStateChangedEventArgs(PreviewStateChangedEvent, state);
            RaiseEvent(newArgs);
        }

		public WebcamPreviewState PreviewState { get; private set; }

		public WebcamPreviewControl()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			InitializeComponent();
			mainWindow=Application.Current.MainWindow as MainWindow;
			FormatWidth=640;
			FormatHeight=480;
			PreviewState=WebcamPreviewState.Unknown;
			// The worker starts here and idles in Unknown until a state is requested. It leaves
			// its loop only after processing Dispose.
			mainThread=new Thread(WebcamExec);
			mainThread.Start();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// Acts only if some state was ever requested. It waits by blocking, because the finalizer
		/// thread has no dispatcher frame to push.
		/// </summary>
		~WebcamPreviewControl()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(PreviewState!=WebcamPreviewState.Dispose && PreviewState!=WebcamPreviewState.Unknown)
			{
				DisposeWebcamExec();
				WaitForStateComplete(false);
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void ChangeBackgroundType(TFBBackgroundTypesCore background)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(pVideoCaptureDevicePreview!=null)
				pVideoCaptureDevicePreview.ChangeBackgroundType(background);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void ChangeFlipType(TFBFlipTypesCore flip)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(pVideoCaptureDevicePreview!=null)
				pVideoCaptureDevicePreview.ChangeFlipType(flip);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void DisposeWebcamExec()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// Dispose makes the worker release the preview like Release and then leave its loop.
			PreviewState=WebcamPreviewState.Dispose;
			previewEvent.Set();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void WebcamExec()
		{
			BBLog.SetThreadName("WPC_main");
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// Unknown matches the initial PreviewState, so the first pass waits without raising an
			// event.
			WebcamPreviewState curState=WebcamPreviewState.Unknown;
			do
			{
				BBLog.Info(MethodInfo.GetCurrentMethod(), "curState: {0}, PreviewState: {1}", curState, PreviewState);
				// When the requested state has already been processed, announce it on the UI
				// thread, then sleep until a caller sets the event. Reset before WaitOne so an old
				// signal does not wake the loop twice; a state requested since the compare sets it
				// again, so that request is not lost.
				if(curState==PreviewState)
				{
					var processedState=curState;
					if(curState!=WebcamPreviewState.Unknown)
						Dispatcher.BeginInvoke((Action)(() => {RaisePreviewStateChangedEvent(processedState);}));
					previewEvent.Reset();
					if(curState!=PreviewState)
						previewEvent.Set();
					previewEvent.WaitOne();
				}

				// Reset is rewritten to Init at once. Trace: curState is Reset, PreviewState is
				// Init. Reset tears down and rebuilds. The next pass sees Init, which differs from
				// Reset, so it processes Init without waiting and finds the preview already built.
				// The pass after that goes idle and announces Init, not Reset.
				curState=PreviewState;
				if(PreviewState==WebcamPreviewState.Reset)
					PreviewState=WebcamPreviewState.Init;

				BBLog.Info(MethodInfo.GetCurrentMethod(), "Process state: {0}", curState);
				// Release, Reset and Dispose tear down; Init and Reset build, so Reset does both
				// in one pass. The Rendering handler is detached and the image cleared before Stop
				// and Dispose, so no frame reads a surface from a stopping preview.
				if(curState==WebcamPreviewState.Release || curState==WebcamPreviewState.Reset || curState==WebcamPreviewState.Dispose)
				{
					if(renderAttached || pVideoCaptureDevicePreview!=null)
					{
						try
						{
							Dispatcher.Invoke(
								new Action(() =>
									{
										StopRenderingScene();
										gridNoWebcamOverlay.Visibility=Visibility.Collapsed;
										gridMain.Background=app.Resources["FBGray2Brush"] as Brush;
									}));
							if(pVideoCaptureDevicePreview!=null)
							{
								pVideoCaptureDevicePreview.Stop();
								pVideoCaptureDevicePreview.Dispose();
								pVideoCaptureDevicePreview=null;
							}
						}
						catch(Exception e)
						{
							BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
						}
					}
				}
				if(curState==WebcamPreviewState.Init || curState==WebcamPreviewState.Reset)
				{
					if(pVideoCaptureDevicePreview==null)
					{
						try
						{
							int width=FormatWidth;
							int height=FormatHeight;
							// Builds capture device 0; its reported size replaces FormatWidth and
							// FormatHeight even if creation fails.
							TFBRecorderVideoCaptureDevice videoCaptureDevice=mainWindow.CreateCaptureDeviceWithFilter(0, true, out width, out height);
							FormatWidth=width;
							FormatHeight=height;
							if(videoCaptureDevice!=null)
							{
								app.crashStat.BeginState(FBRecorderState.WebcamInit);
								mainWindow.pFBGlobalData.ResetGlobalErrors();	// Reset global errors
								pVideoCaptureDevicePreview=new TVideoCaptureDevicePreview(curD3dWnd, app.recorderSettings.PreferredD3DEngine, videoCaptureDevice, mainWindow.pFBGlobalData);
								// Start runs only when CanUse is true. If either fails, the object
								// is disposed and the field set to null, so a later Init or Reset
								// tries again.
								bool preview=pVideoCaptureDevicePreview.CanUse();
								bool previewStart=preview && pVideoCaptureDevicePreview.Start();
								app.crashStat.EndState(FBRecorderState.WebcamInit);
								if(!preview)
								{
									BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to preview selected video capture");
								}
								else if(!previewStart)
								{
									BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to start preview");
								}
								if(!preview || !previewStart)
								{
									pVideoCaptureDevicePreview.Dispose();
									pVideoCaptureDevicePreview=null;									
								}
								else
									Dispatcher.Invoke(new Action(() => BeginRenderingScene()));
							}
							else
								BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, failed creating capture device");
						}
						catch(Exception e)
						{
							BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
						}
					}
				}
			} while(curState!=WebcamPreviewState.Dispose);
			// After Dispose the loop never reaches the idle reset, so this clears the pending mark
			// that WaitForStateComplete checks.
			previewEvent.Reset();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void StartPreview(IntPtr d3dWnd)
		{		
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			curD3dWnd=d3dWnd;
			// The state is written before Set, so the woken worker reads the new request.
			PreviewState=WebcamPreviewState.Init;
			previewEvent.Set();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void RestartPreview(IntPtr d3dWnd)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			curD3dWnd=d3dWnd;
			PreviewState=WebcamPreviewState.Reset;
			previewEvent.Set();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		/// <summary>
		/// pVideoCaptureDevicePreview stays null on this path, so RedrawD3DImage pulls frames from
		/// the recorder's capture device.
		/// </summary>
		public void StartPreviewFromCoreWebcam()
		{	// Used to start preview using original core webcam.
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			BeginRenderingScene();
			gridMain.Background=Brushes.Transparent;
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");			
		}

		public void WaitForStateComplete(bool viaDispatcher=true)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// A zero timeout only tests the event; if no work is pending, this returns at once.
			if(previewEvent.WaitOne(0))
			{
				if(viaDispatcher)
				{	// Wait via push frame on dispatcher without blocking the main thread
					// A nested message loop keeps the UI thread pumping while waiting. The worker
					// uses Dispatcher.Invoke for UI work, so blocking this thread outright would
					// leave the worker stuck and the wait would never end.
					var frame=new System.Windows.Threading.DispatcherFrame();
					Task.Run(() =>
								{
									while(previewEvent.WaitOne(0))
										Thread.Sleep(10);
									frame.Continue=false;								
								});
					System.Windows.Threading.Dispatcher.PushFrame(frame);
				}
				else
				{	// Wait by blocking the thread
					// A plain polling loop every 10 ms; meant for callers that are not the UI
					// thread, such as the finalizer.
					while(previewEvent.WaitOne(0))
						Thread.Sleep(10);
				}
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public void StopPreview()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			PreviewState=WebcamPreviewState.Release;
			previewEvent.Set();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public long RedrawD3DImage(D3DImage image, long lastDrawTime)
		{
			// The overlay follows the WebcamImageOverlay global error. The visibility checks keep
			// the brush from being reassigned on every frame.
			if(mainWindow.pFBGlobalData.GetGlobalErrors().Any(x => x==TFBGlobalErrorCore.WebcamImageOverlay))
			{
				if(gridNoWebcamOverlay.Visibility!=Visibility.Visible)
				{
					gridNoWebcamOverlay.Visibility=Visibility.Visible;
					gridMain.Background=app.Resources["FBGray2Brush"] as Brush;
				}
			}
			else if(gridNoWebcamOverlay.Visibility==Visibility.Visible)
			{
				gridNoWebcamOverlay.Visibility=Visibility.Collapsed;
				gridMain.Background=Brushes.Transparent;
			}

			// Get the current scene
			System.Drawing.Size size=new System.Drawing.Size();
			ulong pui64FrameTimestamp=0;
			IntPtr curBuffer=IntPtr.Zero;

			if(pVideoCaptureDevicePreview!=null)
				curBuffer=pVideoCaptureDevicePreview.GetD3D9SurfacePtr(ref size, ref pui64FrameTimestamp);
			else
				curBuffer=mainWindow.pFBRecorder.GetCaptureDeviceImageAsD3D9SurfacePtr(0, ref size, ref pui64FrameTimestamp);

			// Now, set it in the d3d image level
			if(curBuffer!=IntPtr.Zero && (long)pui64FrameTimestamp!=lastDrawTime)
			{
				image.Lock();
				// Set the back buffer of d3dimage to this..
				image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, curBuffer, true);
				// Mark the entire image at dirty to get it rendered..
				image.AddDirtyRect(new Int32Rect(0, 0, size.Width, size.Height));
				image.Unlock();
				return (long)pui64FrameTimestamp;
			}
			else if(curBuffer==IntPtr.Zero)
				BBLog.Error(MethodInfo.GetCurrentMethod(), "ScenePtr is null");
			return lastDrawTime;
		}

		public void ClearD3DImage(D3DImage image)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			image.Lock();
			// A zero pointer detaches the surface, leaving the image empty.
			image.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
			image.Unlock();
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void BeginRenderingScene()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			// Reset even when already attached, so the next frame is always drawn and counts as a
			// first frame in OnRendering.
			i64LastDrawTime=-1;
			// The guard keeps OnRendering from being subscribed twice, which would make it run
			// twice per frame.
			if(!renderAttached)
			{
				CompositionTarget.Rendering+=OnRendering;
				renderAttached=true;
			}
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void StopRenderingScene()
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
			if(renderAttached)
			{
				CompositionTarget.Rendering-=OnRendering;
				renderAttached=false;
			}
			ClearD3DImage(d3dImage);
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
		}

		private void OnRendering(Object sender, EventArgs e)
		{
			// This ensures the D3DImage is automatically synced.
			long lastDrawTime=i64LastDrawTime;
			i64LastDrawTime=RedrawD3DImage(d3dImage, i64LastDrawTime);
			// The gray background is cleared on the first frame with a positive timestamp. For
			// example, going from -1 to 5000 makes it transparent, while 5000 to 5033 leaves it
			// alone.
			if(lastDrawTime<=0 && i64LastDrawTime>0)
				gridMain.Background=Brushes.Transparent;
		}
	}
}
