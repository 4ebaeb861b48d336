/*
 * Runs a WPF test window around a screen recorder library. The constructor first stores generated
 * images in a shared TFBGlobalDataCore. It then builds a TFBRecorderCore on that same object,
 * enumerates displays, audio outputs, capture devices and H.264 encoders, and fills the option
 * combo boxes. Pressing Start, or starting from the region-selection window, runs CheckSettings
 * and then StartRecording. StartRecording turns the control values into a TFBRecorderSettingsCore
 * with webcam layout and audio and video filter chains, then calls InitRecording followed by
 * StartRecording on the recorder. UpdateGUI runs after each state change so the buttons match the
 * recorder's state, and the capture-device preview reuses the same filter setup as recording.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideVex;
using BBLogLibraryCore;
using FBRecorderCore;
using FBTypesCore;
using Microsoft.Win32;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point = System.Drawing.Point;

namespace FBRecorderWPFTest {
    public partial class MainWindow {
        #region variables

        /// <summary>
        /// Shared image and error store. The constructor creates it before the recorder, and it
        /// holds the ids of every image this window registers with AddImage.
        /// </summary>
        public TFBGlobalDataCore pFBGlobalData;
        /// <summary>
        /// Recorder built on pFBGlobalData. UpdateGUI and the start, stop, pause and continue paths
        /// all query or drive it, so it must exist before UpdateGUI first runs.
        /// </summary>
        public TFBRecorderCore pFBRecorder;

        /// <summary>
        /// Image ids shown in sequence for a left click. CreateMouseCursorHighlightImage fills this
        /// list, and StartRecording passes it to the recorder when click highlighting is checked.
        /// </summary>
        private List<int> listMouseLeftClickHighlightImagesIds;
        /// <summary>
        /// Image ids shown for a right click. They are built the same way as the left-click list
        /// but follow a different colour ramp.
        /// </summary>
        private List<int> listMouseRightClickHighlightImagesIds;

        /// <summary>
        /// Last enumeration of display outputs. FillVideoOutputsList refreshes it, and GetCoverage,
        /// CheckSettings and SetRegionToSelectedOutputs all read it.
        /// </summary>
        private List<TDisplayAdapterOutputCore> VideoOutputs = null;
        private List<TFBAudioDeviceDescriptionCore> AudioOutputs = null;
        /// <summary>
        /// Shared device list behind both capture-device combo boxes. FillVideoCaptureDevicesList
        /// re-enumerates it and then copies it into each box.
        /// </summary>
        private List<TFBVideoCaptureDeviceDescriptionCore> VideoCaptureDevices = null;
        private List<TVideoEncoderInfoCore> VideoEncoders;
        /// <summary>
        /// Open region-selection window, or null when none is open. RegionSelectionForm_Closed sets
        /// it back to null.
        /// </summary>
        private RegionSelection regionSelectionForm = null;
        /// <summary>
        /// True while the region-selection window is closing. Window_Closing reads it so it does
        /// not call Close on a window that is already closing.
        /// </summary>
        private bool regionSelectionFormClosing = false;

        #endregion

        #region P/Invoke
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap returns in
        /// CreateBitmapSourceFromBitmap; without this call each conversion would leave a GDI object
        /// behind.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteObject([In] IntPtr hObject);
        #endregion

        #region MP4Tools

        /// <summary>
        /// Progress callback given to the MP4 merge and recover calls. It returns true whatever the
        /// current and total values are.
        /// </summary>
        public bool MP4ToolsProgressorCallback(Int64 i64Current, Int64 i64Total) {
            return true;
        }

        /// <summary>
        /// Merges every file found in a fixed recordings folder into one MP4 at a fixed output
        /// path, reporting progress through MP4ToolsProgressorCallback.
        /// </summary>
        private void MergeTest() {
            TFBMP4ToolsCore.MergeMP4Files(Directory.GetFiles("C:/Documents and Settings/sampleuser/Videos/FlashBack 6/Recordings/").ToList(), "d:/merged.mp4", 3, MP4ToolsProgressorCallback);
        }

        /// <summary>
        /// Recovers one fixed recording into a new file at a fixed output path, using the same
        /// progress callback.
        /// </summary>
        private void RecoverTest() {
            TFBMP4RecoverCore.Recover("C:/Documents and Settings/sampleuser/Videos/FlashBack 6/Recordings/Recording 21-01-2021 16_35.mp4", "d:/recrest.mp4", false, MP4ToolsProgressorCallback);
        }

        #endregion

        #region mouse cursor highlight

        /// <summary>
        /// Id of the cursor highlight image, or -1 until CreateMouseCursorHighlightImage registers
        /// it.
        /// </summary>
        private int iMouseCursorHighlightImageId = -1;

        #endregion

        #region web cam

        /// <summary>
        /// Groups the device, stream and format combo boxes of one capture-device row. The row's
        /// position in VideoCaptureDevicesControls must equal the number stored in each of its
        /// controls' Tag, because the selection handlers and the preview button index the list with
        /// that value.
        /// </summary>
        public class TVideoCaptureDeviceControls {
            public ComboBox cbDevices;
            public ComboBox cbStreams;
            public ComboBox cbFormats;

            public TVideoCaptureDeviceControls(ComboBox cbDevices, ComboBox cbStreams, ComboBox cbFormats) {
                this.cbDevices = cbDevices;
                this.cbStreams = cbStreams;
                this.cbFormats = cbFormats;
            }
        }

        /// <summary>
        /// Id of the replaceable webcam background image. It is -1 until the constructor registers
        /// the random image, and btnSetImage_Click later swaps the picture under the same id.
        /// </summary>
        private int iWebcamTestBackgroundID = -1;
        /// <summary>
        /// Only two rows are added, in the constructor, so valid Tag values are 0 and 1.
        /// </summary>
        private List<TVideoCaptureDeviceControls> VideoCaptureDevicesControls = new List<TVideoCaptureDeviceControls>();

        /// <summary>
        /// Output size of the face mask built by CreateMaskImageForWebcam. The mask is first drawn
        /// at eight times this size.
        /// </summary>
        private int iWebCamMaskWidth = 300;
        private int iWebCamMaskHeight = 300;
        /// <summary>
        /// Id of that mask image, passed to the face-following filter. It is -1 until the
        /// constructor registers the mask.
        /// </summary>
        private int iWebcamMaskID = -1;

        #endregion

        #region memory status logging

        /// <summary>
        /// Ticks on the UI thread every five seconds once the constructor starts it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer timerLogMemoryStatus = new System.Windows.Threading.DispatcherTimer();

        #endregion

        /// <summary>
        /// The order of steps matters here: global data must exist before the images are
        /// registered, and the recorder must exist before UpdateGUI calls IsRecording on it.
        /// </summary>
        public MainWindow() {
            InitializeComponent();

            // Logging is configured before anything else so that failures during the rest of
            // construction are logged.
            BBLog.SetLevel(BBLogLevel.Info);
            BBLog.SetUnhandledExceptionHandling();

            // Rows are added in Tag order, so index 0 is the first device row and index 1 is the
            // second.
            VideoCaptureDevicesControls.Add(new TVideoCaptureDeviceControls(cbVideoCaptureDevices1, cbVideoCaptureStreams1, cbVideoCaptureFormats1));
            VideoCaptureDevicesControls.Add(new TVideoCaptureDeviceControls(cbVideoCaptureDevices2, cbVideoCaptureStreams2, cbVideoCaptureFormats2));

            pFBGlobalData = new TFBGlobalDataCore();

            {
                //add the webcam background image
                System.Windows.Media.PixelFormat PixelFormat = PixelFormats.Bgr32;
                int i32Width = 640;
                int i32Height = 480;
                // For Bgr32 the stride is (640 * 32 + 7) / 8 = 2560 bytes, which makes a 2560 *
                // 480 = 1,228,800-byte buffer.
                int i32Stride = (i32Width * PixelFormat.BitsPerPixel + 7) / 8;
                byte[] arraData = new byte[i32Stride * i32Height];
                BitmapSource btmapSrc;

                Random rnd = new Random();
                // Fills each byte with rnd.Next(255), which yields 0 to 254, giving random noise
                // as a placeholder background until a picture is chosen.
                for (int i = 0; i < i32Stride * i32Height; i++) {
                    arraData[i] = (byte)rnd.Next(255);
                }

                btmapSrc = BitmapSource.Create(i32Width, i32Height, 96.0, 96.0, PixelFormat, null, arraData, i32Stride);
                // The returned id is kept so SetupWebCamFilters can point the background filter at
                // it and btnSetImage_Click can replace it in place.
                iWebcamTestBackgroundID = pFBGlobalData.AddImage(btmapSrc);

                // Both helpers register images in pFBGlobalData, so they must run after it is
                // created. They run before the recorder is built from it.
                CreateMaskImageForWebcam();
                CreateMouseCursorHighlightImage();
            }

            pFBRecorder = new TFBRecorderCore(pFBGlobalData);

            // Also sets the region text boxes to the bounding box of all displays, through
            // SetRegionToOutputs.
            FillVideoOutputsList();

            FillAudioOutputsList();

            FillVideoCaptureDevicesList();

            FillVideoCodecsList();

            {
                //setup a capture mode combobox
                TFBCaptureModeCore[] arraCaptureModes = { TFBCaptureModeCore.DisplayDuplication, TFBCaptureModeCore.GDI };
                foreach (TFBCaptureModeCore fbCaptureMode in arraCaptureModes) {
                    cbCaptureMode.Items.Add(fbCaptureMode);
                }

                // Index 0 selects DisplayDuplication as the default capture mode.
                cbCaptureMode.SelectedIndex = 0;
            }

            {
                //setup FPS combobox
                int[] arraFPS = { 5, 10, 15, 20, 25, 30 };
                foreach (int iFPS in arraFPS) {
                    cbFPS.Items.Add(iFPS);
                }

                // Index 3 in { 5, 10, 15, 20, 25, 30 } makes 20 FPS the default.
                cbFPS.SelectedIndex = 3;
            }


            // The recorder is idle at this point, so Start and region selection are enabled and
            // Stop, Pause and Continue are disabled.
            UpdateGUI();

            // Sets the percent label to match the slider's starting value, because
            // slider_ValueChanged may not have set it yet.
            SetResizeRegionPercentsCaption(slResizeRegionPercents.Value);

            {
                //setup memory status timer
                timerLogMemoryStatus.Interval = TimeSpan.FromSeconds(5);
                // TimerLogMemoryStatus_Tick runs on each tick until the window is gone, since the
                // timer is never stopped.
                timerLogMemoryStatus.Tick += TimerLogMemoryStatus_Tick;
                timerLogMemoryStatus.Start();
            }


            TFBFlipTypesCore[] arraFlipTypes = {TFBFlipTypesCore.None, TFBFlipTypesCore.Vertical, TFBFlipTypesCore.Horizontal, TFBFlipTypesCore.Both};
            foreach (TFBFlipTypesCore fbFlipTypeCore in arraFlipTypes) {
                cbWebCamFlipMode.Items.Add(fbFlipTypeCore);
            }

            // Each option combo box is filled from a fixed array and preselected, so every
            // SelectedItem cast in StartRecording and SetupWebCamFilters finds a value.
            cbWebCamFlipMode.SelectedIndex = 0;

            TFBProviderTypeCore[] arraNNProviders = {TFBProviderTypeCore.ONNX, TFBProviderTypeCore.OpenVINO, TFBProviderTypeCore.MklDnn};

            foreach (TFBProviderTypeCore fbProviderTypeCore in arraNNProviders) {
                cbNNProvider.Items.Add(fbProviderTypeCore);
            }

            cbNNProvider.SelectedIndex = 0;

            TFBSubProviderTypeCore[] arraNNSubProviders = { TFBSubProviderTypeCore.MT_4x_CPU, TFBSubProviderTypeCore.Intel_OpenCL_GPU, TFBSubProviderTypeCore.Intel_OpenCL_iGPU, TFBSubProviderTypeCore.Inte_OpenCL_FP16_GPU};

            foreach (TFBSubProviderTypeCore fbSubProviderTypeCore in arraNNSubProviders) {
                cbNNSubProvider.Items.Add(fbSubProviderTypeCore);
            }

            cbNNSubProvider.SelectedIndex = 0;

            int[] arraEachNFrame = { 1, 2, 3, 4, 5, 6, 7, 8 };

            foreach (int iEachNFrame in arraEachNFrame) {
                cbEachNFrame.Items.Add(iEachNFrame);
            }

            cbEachNFrame.SelectedIndex = 0;

            TFBBackgroundTypesCore[] arraBackgroundTypes = {TFBBackgroundTypesCore.Picture, TFBBackgroundTypesCore.Color, TFBBackgroundTypesCore.Blur, TFBBackgroundTypesCore.Video, TFBBackgroundTypesCore.Transparent };

            foreach (TFBBackgroundTypesCore fbBackgroundTypeCore in arraBackgroundTypes) {
                cbBackgroundType.Items.Add(fbBackgroundTypeCore);
            }

            cbBackgroundType.SelectedIndex = 0;

            int[] arraBlurIterations = { 1, 2, 3, 4, 5, 6, 7, 8 };

            foreach (int iIteration in arraBlurIterations) {
                cbBlurIterations.Items.Add(iIteration);
            }

            cbBlurIterations.SelectedIndex = 0;

            TGaussianBlurSigmaCore[] arraBlurSigma = { TGaussianBlurSigmaCore.Sigma11, TGaussianBlurSigmaCore.Sigma21, TGaussianBlurSigmaCore.Sigma51, TGaussianBlurSigmaCore.Sigma81, TGaussianBlurSigmaCore.Sigma151 };

            foreach (TGaussianBlurSigmaCore fbGaussianBlurSigmaCore in arraBlurSigma){
                cbBlurSigma.Items.Add(fbGaussianBlurSigmaCore);
            }

            cbBlurSigma.SelectedIndex = 0;

            TFBNNModelNameIDCore[] arraRemoveBackgroundModels = { TFBNNModelNameIDCore.FBR21VideoThreshold512Model, TFBNNModelNameIDCore.Retina_05_100, TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt8, TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt64, TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt32, TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO64, TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO32, TFBNNModelNameIDCore.MODNet };

            foreach (TFBNNModelNameIDCore fbNNModelNameIDCore in arraRemoveBackgroundModels) {
                cbRemoveBackgroundModel.Items.Add(fbNNModelNameIDCore);
            }

            // Selecting the first model raises cbRemoveBackgroundModel_SelectionChanged. That
            // model is not one of the OpenVINO or MODNet ids, so the provider stays ONNX.
            cbRemoveBackgroundModel.SelectedIndex = 0;

            double[] arrayThresholds = { 0.75, 0.2, 0.3, 0.4, 0.5, 0.6, 0.8, 0.9 };

            foreach (double dThreshold in arrayThresholds) {
                cbThreshold.Items.Add(dThreshold);
            }

            // Index 0 makes 0.75 the default mask threshold, even though it is listed ahead of the
            // ascending values.
            cbThreshold.SelectedIndex = 0;

            TBackgroundBlurEffectCore[] arraBlurEffects = { TBackgroundBlurEffectCore.MedianBlur, TBackgroundBlurEffectCore.GaussianBlur, TBackgroundBlurEffectCore.BoxBlur };

            foreach (TBackgroundBlurEffectCore fbBlurMethodCore in arraBlurEffects) {
                cbBlurEffect.Items.Add(fbBlurMethodCore);
            }

            cbBlurEffect.SelectedIndex = 0;

            int[] arraBoxBlurKernelSize = { 3, 5, 7, 9, 11, 15, 19, 25, 31, 37, 45, 55 };

            foreach (int iKernelSize in arraBoxBlurKernelSize) {
                cbBoxBlurKernelSize.Items.Add(iKernelSize);
            }

            cbBoxBlurKernelSize.SelectedIndex = 0;

            int[] arraMaskBlurKernelSize = { 3, 5, 7, 9, 11, 15, 19, 25, 31, 37, 45, 55 };

            foreach (int iKernelSize in arraMaskBlurKernelSize) {
                cbMaskBlurKernelSize.Items.Add(iKernelSize);
            }

            // Index 1 makes 5 the default mask blur kernel size. The box blur kernel defaults to
            // 3.
            cbMaskBlurKernelSize.SelectedIndex = 1;

            TFBNNModelNameIDCore[] arraFaceFollowingModels = {TFBNNModelNameIDCore.FaceMask, TFBNNModelNameIDCore.Retina_05_100 };

            foreach (TFBNNModelNameIDCore fbNNModelNameIDCore in arraFaceFollowingModels) {
                cbFaceFollowingModel.Items.Add(fbNNModelNameIDCore);
            }

            cbFaceFollowingModel.SelectedIndex = 0;
        }

        #region memory status logging

        /// <summary>
        /// Refresh is called first so the Process object reports current memory values instead of
        /// the ones captured when it was created.
        /// </summary>
        private void TimerLogMemoryStatus_Tick(object sender, EventArgs e) {
            var process = System.Diagnostics.Process.GetCurrentProcess();
            process.Refresh();
            BBLog.Info("Memstat: working set: {0}, peak working set {1}, virtual memory {2}, peak virtual memory {3}", process.WorkingSet64, process.PeakWorkingSet64, process.VirtualMemorySize64, process.PeakVirtualMemorySize64);
        }

        #endregion

        private void btnRefreshOutputs_Click(object sender, RoutedEventArgs e) {
            FillVideoOutputsList();
        }

        private void btnRefreshAudioOutputs_Click(object sender, RoutedEventArgs e) {
            FillAudioOutputsList();
        }

        private void btnRefreshVideoCaptureDevices_Click(object sender, RoutedEventArgs e) {
            FillVideoCaptureDevicesList();
        }

        /// <summary>
        /// Rebuilds the output list from a fresh enumeration and then resets the region to cover
        /// all outputs. A refresh therefore replaces any region the user typed.
        /// </summary>
        private void FillVideoOutputsList() {
            lbVideoOutputs.Items.Clear();
            VideoOutputs = TFBRecorderCore.EnumerateDisplayAdapterOutputs();
            foreach (TDisplayAdapterOutputCore pDisplayAdapterOutputsCore in VideoOutputs) lbVideoOutputs.Items.Add(pDisplayAdapterOutputsCore);

            SetRegionToOutputs(VideoOutputs);
        }

        private void FillAudioOutputsList() {
            lbAudioOutputs.Items.Clear();
            AudioOutputs = TFBRecorderCore.EnumerateAudioOutputs();
            foreach (TFBAudioDeviceDescriptionCore fbAudioDeviceDescriptionCore in AudioOutputs) lbAudioOutputs.Items.Add(fbAudioDeviceDescriptionCore);
        }

        /// <summary>
        /// Copies the shared VideoCaptureDevices list into the device box of row i32Index. The list
        /// must already be filled, which the parameterless overload does first.
        /// </summary>
        private void FillVideoCaptureDevicesList(int i32Index) {
            VideoCaptureDevicesControls[i32Index].cbDevices.Items.Clear();
            foreach (TFBVideoCaptureDeviceDescriptionCore fbVideoCaptureDeviceDescriptionCore in VideoCaptureDevices)
                VideoCaptureDevicesControls[i32Index].cbDevices.Items.Add(fbVideoCaptureDeviceDescriptionCore);
        }

        /// <summary>
        /// Enumerates once and then fills each row, so both rows show the same device objects.
        /// CheckSettings relies on this to detect when the same device is picked twice.
        /// </summary>
        private void FillVideoCaptureDevicesList() {
            VideoCaptureDevices = TFBVideoCaptureDeviceDescriptionCore.EnumerateVideoCaptureDevices();

            for (int i = 0; i < VideoCaptureDevicesControls.Count; i++) {
                FillVideoCaptureDevicesList(i);
            }
        }

        /// <summary>
        /// Defaults to index 0 unless a non-hardware encoder of the checked type is found. If
        /// several qualify, the last one in enumeration order wins.
        /// </summary>
        private void FillVideoCodecsList() {
            VideoEncoders = TFBVideoEncoderParametersCore.EnumerateH264Encoders(false).ToList();
            cbVideoCodec.Items.Clear();
            int i32FoundIndex = 0;

            foreach (TVideoEncoderInfoCore pVideoEncoderInfo in VideoEncoders) {
                cbVideoCodec.Items.Add(pVideoEncoderInfo);
                if (pVideoEncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.Microsoft && !pVideoEncoderInfo.bHardware) i32FoundIndex = cbVideoCodec.Items.Count - 1;
            }

            cbVideoCodec.SelectedIndex = i32FoundIndex;
        }

        /// <summary>
        /// Returns the bounding box of the outputs. Width and Height first hold the largest Right
        /// and Bottom and are turned into sizes at the end. For example, outputs (0,0)-(1920,1080)
        /// and (1920,0)-(3200,1024) give X=0, Y=0, Width=3200, Height=1080.
        /// </summary>
        private Int32Rect GetCoverage(List<TDisplayAdapterOutputCore> Outputs) {
            // Starting at int.MaxValue and int.MinValue lets the first output set every bound.
            Int32Rect pCoverage = new Int32Rect(int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);

            foreach (TDisplayAdapterOutputCore pDisplayAdapterOutputsCore in Outputs) {
                pCoverage.X = Math.Min(pCoverage.X, pDisplayAdapterOutputsCore.Left);
                pCoverage.Y = Math.Min(pCoverage.Y, pDisplayAdapterOutputsCore.Top);
                pCoverage.Width = Math.Max(pCoverage.Width, pDisplayAdapterOutputsCore.Right);
                pCoverage.Height = Math.Max(pCoverage.Height, pDisplayAdapterOutputsCore.Bottom);
            }

            pCoverage.Width = pCoverage.Width - pCoverage.X;
            pCoverage.Height = pCoverage.Height - pCoverage.Y;
            return pCoverage;
        }

        /// <summary>
        /// Writes the bounding box of the given outputs into the four region text boxes, which
        /// StartRecording and CheckSettings later parse.
        /// </summary>
        private void SetRegionToOutputs(List<TDisplayAdapterOutputCore> selectedOutputs) {
            Int32Rect pCoverage = GetCoverage(selectedOutputs);
            tbRegionX.Text = pCoverage.X.ToString();
            tbRegionY.Text = pCoverage.Y.ToString();
            tbRegionWidth.Text = pCoverage.Width.ToString();
            tbRegionHeight.Text = pCoverage.Height.ToString();
        }

        private void SetRegionToSelectedOutputs() {
            // With nothing selected, the region covers all outputs instead of an empty set.
            if (lbVideoOutputs.SelectedItems.Count == 0) {
                SetRegionToOutputs(VideoOutputs);
                return;
            }

            List<TDisplayAdapterOutputCore> SelectedOutputs = new List<TDisplayAdapterOutputCore>();
            foreach (var Output in lbVideoOutputs.SelectedItems) SelectedOutputs.Add((TDisplayAdapterOutputCore)Output);
            SetRegionToOutputs(SelectedOutputs);
        }

        private void btnSetRegionToSelectedOutputs_Click(object sender, RoutedEventArgs e) {
            SetRegionToSelectedOutputs();
        }

        /// <summary>
        /// Enables only the buttons valid for the current state. While recording, Pause and
        /// Continue switch according to IsRecordingPaused; when idle, only Start and region
        /// selection are enabled.
        /// </summary>
        private void UpdateGUI() {
            if (pFBRecorder.IsRecording()) {
                btnStart.IsEnabled = false;
                btnSelectRegion.IsEnabled = false;
                btnStop.IsEnabled = true;

                if (pFBRecorder.IsRecordingPaused()) {
                    btnPause.IsEnabled = false;
                    btnContinue.IsEnabled = true;
                }
                else {
                    btnPause.IsEnabled = true;
                    btnContinue.IsEnabled = false;
                }
            }
            else {
                btnStart.IsEnabled = true;
                btnStop.IsEnabled = false;
                btnPause.IsEnabled = false;
                btnContinue.IsEnabled = false;
                btnSelectRegion.IsEnabled = true;
            }

            // The region window's record button is enabled only while no recording runs.
            if (regionSelectionForm != null) {
                regionSelectionForm.IsRecordEnabled = !pFBRecorder.IsRecording();
            }
        }

        /// <summary>
        /// D3D11 when its radio button is checked; any other state, including null, selects D3D9.
        /// </summary>
        private TFBGraphicsManagerTypeCore GetGraphicsEngineType() {
            return rbD3D11Engine.IsChecked == true ?  TFBGraphicsManagerTypeCore.D3D11 : TFBGraphicsManagerTypeCore.D3D9;
        }

        /// <summary>
        /// Builds a complete settings object from the controls and starts the recorder. It returns
        /// early, without changing the GUI, on a missing encoder or on a failure from InitRecording
        /// or StartRecording. Callers run CheckSettings first, so the region text boxes already
        /// hold valid, even integers.
        /// </summary>
        private void StartRecording() {
            TFBRecorderSettingsCore pFBRecorderSettings = new TFBRecorderSettingsCore();

            {
                //audio and video recording settings
                pFBRecorderSettings.bRecordScreen = cbRecordScreen.IsChecked == true;

                pFBRecorderSettings.FBCaptureModeCore = (TFBCaptureModeCore)cbCaptureMode.SelectedItem;

                pFBRecorderSettings.PreferableGraphicsEngineType = GetGraphicsEngineType();

                pFBRecorderSettings.sRecordingFilename = tbRecordingFilename.Text;

                // Odd sizes are rounded down to even. For example, a width of 1921 becomes 1920
                // and the right edge becomes X + 1920.
                int w = Int32.Parse(tbRegionWidth.Text);
                if (w % 2 > 0) {
                    w--;
                }
                int h = Int32.Parse(tbRegionHeight.Text);
                if (h % 2 > 0) {
                    h--;
                }

                // Right and bottom edges are built from the start position plus the even-rounded
                // size, so the region the recorder gets is always even-sized.
                pFBRecorderSettings.i32RegionLeft = Int32.Parse(tbRegionX.Text);
                pFBRecorderSettings.i32RegionTop = Int32.Parse(tbRegionY.Text);
                pFBRecorderSettings.i32RegionRight = Int32.Parse(tbRegionX.Text) + w;
                pFBRecorderSettings.i32RegionBottom = Int32.Parse(tbRegionY.Text) + h;
                // The slider percent scales the even size and the result is truncated. For
                // example, 1920 at 75% gives 1440, and 1366 at 50% gives 683, which the next check
                // lowers to 682.
                pFBRecorderSettings.i32ResizedRegionWidth = (int)(w * slResizeRegionPercents.Value / 100.0);
                pFBRecorderSettings.i32ResizedRegionHeight = (int)(h * slResizeRegionPercents.Value / 100.0);

                if (pFBRecorderSettings.i32ResizedRegionWidth % 2 > 0) {
                    pFBRecorderSettings.i32ResizedRegionWidth--;
                }
                if (pFBRecorderSettings.i32ResizedRegionHeight % 2 > 0) {
                    pFBRecorderSettings.i32ResizedRegionHeight--;
                }


                pFBRecorderSettings.bCreateTrackPerVideoOutput = cbTrackPerMonitor.IsChecked == true;

                // Frame rate is passed as a fraction with denominator 1, so 20 FPS becomes (20,
                // 1).
                pFBRecorderSettings.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>((int)cbFPS.SelectedItem, 1);

                TAudioEncoderInfoCore[] arrAACEncoders = TFBAudioEncoderParametersCore.EnumerateAACEncoders();

                // The encoder comes from the codec box, and the encoder-type checks below read it
                // back from here.
                pFBRecorderSettings.FBVideoEncoderParametersCore.EncoderInfo = (TVideoEncoderInfoCore)cbVideoCodec.SelectedItem;

                // Only the x264 encoder type gets a path to an external executable in its extended
                // parameters.
                if (pFBRecorderSettings.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.x264) {
                    //set the path to x264.exe
                    pFBRecorderSettings.FBVideoEncoderParametersCore.ExtendedParameters[TFBVideoEncoderParametersCore.key_x264exe_path_core] = "C:/dev/FBGames/FBv6/Final/x264.exe";
                }

                // Quality-based VBR at the highest quality level, 100.
                pFBRecorderSettings.FBVideoEncoderParametersCore.VideoBitrateQualityMode = TFBBitrateQualityModeCore.QualityVBR;
                pFBRecorderSettings.FBVideoEncoderParametersCore.i32QualityLevel_min_1_max_100 = 100;

                // Audio is configured only when at least one AAC encoder exists, and the first one
                // is used. If none exists, selected audio outputs are ignored and the
                // track-per-output option is left unset.
                if (arrAACEncoders.Length > 0) {
                    pFBRecorderSettings.FBRecorderAudioSettingsCore.FBAudioEncoderParametersCore.EncoderInfo = arrAACEncoders[0];
                    foreach (var AudioOutput in lbAudioOutputs.SelectedItems) {
                        // Clone is called so the filters below are added to the returned object
                        // rather than directly to the item shown in the list box.
                        TFBAudioDeviceDescriptionCore pFBRecorderAudioDeviceCore = ((TFBAudioDeviceDescriptionCore)AudioOutput).Clone();

                        TFBAudioFilterParametersCore pFBAudioFilterParameters = new TFBAudioFilterParametersCore();

                        //add a noise reduction filter
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 1;
                        pFBRecorderAudioDeviceCore.listFBAudioFilterParametersCore.Add(pFBAudioFilterParameters);

                        //add a volume correction filter
                        pFBAudioFilterParameters = new TFBAudioFilterParametersCore();
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = (int)AudioFilterIdentifierCore.Volume;
                        // A volume level of 400 percent is applied to each selected audio output.
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_volume_level_percents_core] = 400;
                        pFBRecorderAudioDeviceCore.listFBAudioFilterParametersCore.Add(pFBAudioFilterParameters);

                        //add another noise reduction filter
                        pFBAudioFilterParameters = new TFBAudioFilterParametersCore();
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = (int)AudioFilterIdentifierCore.NoiseReduction;
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_denoise_rnn_model_core] = 0;
                        pFBAudioFilterParameters.dictParameters[TFBAudioFilterParametersCore.key_noise_reduction_rate_core] = 100.0;
                        pFBRecorderAudioDeviceCore.listFBAudioFilterParametersCore.Add(pFBAudioFilterParameters);

                        // Each selected output becomes one device entry with its own three-filter
                        // chain, in list-box selection order.
                        pFBRecorderSettings.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(pFBRecorderAudioDeviceCore);
                    }

                    pFBRecorderSettings.bCreateTrackPerAudioOutput = cbTrackPerAudioOutput.IsChecked == true;
                }

                // This check comes after the settings above are built, so a None encoder aborts
                // only here, with a message and nothing started.
                if (pFBRecorderSettings.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.None) {
                    MessageBox.Show("Unable to find a video encoder", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            {
                //web cam settings
                pFBRecorderSettings.bCreateTrackPerVideoCaptureDevice = cbTrackPerVideoCaptureDevice.IsChecked == true;

                // A row is recorded only when its device, stream and format are all selected. The
                // format is passed by index, which matches the order FormatString filled the box.
                foreach (var d in VideoCaptureDevicesControls) {
                    if (d.cbDevices.SelectedItem != null && d.cbStreams.SelectedItem != null && d.cbFormats.SelectedItem != null) {
                        pFBRecorderSettings.listVideoCaptureDevices.Add(new TFBRecorderVideoCaptureDevice(
                            (TFBVideoCaptureDeviceDescriptionCore) d.cbDevices.SelectedItem,
                            (int) d.cbStreams.SelectedItem, d.cbFormats.SelectedIndex, cbLowLatency.IsChecked == true));
                    }
                }

                // Without a track per device, webcams are scaled and drawn side by side along the
                // bottom edge of screen track 0. The per-track block below runs only when that
                // option is on, so the two branches never both run.
                if (cbTrackPerVideoCaptureDevice.IsChecked != true && pFBRecorderSettings.listVideoCaptureDevices.Count > 0) {
                    int i32RelativeWebCamWidthPercents = 20;
                    int i32RegionWidth = pFBRecorderSettings.i32RegionRight - pFBRecorderSettings.i32RegionLeft;
                    int i32RegionHeight = pFBRecorderSettings.i32RegionBottom - pFBRecorderSettings.i32RegionTop;

                    // Each webcam slot is 20% of the region width, capped so all slots fit. For
                    // example, a 1920 width with 2 devices gives min(384, 960) = 384.
                    int i32RelativeWebCamWidth = i32RegionWidth * i32RelativeWebCamWidthPercents / 100;

                    i32RelativeWebCamWidth = Math.Min(i32RelativeWebCamWidth, i32RegionWidth / pFBRecorderSettings.listVideoCaptureDevices.Count);

                    int i32CurrentXOffset = 0;

                    foreach (TFBRecorderVideoCaptureDevice pFBVideoCaptureDeviceCore in pFBRecorderSettings.listVideoCaptureDevices) {
                        // Track 0 is the screen track that the webcam images are drawn onto.
                        pFBVideoCaptureDeviceCore.i32ScreenVideoTrackIndexToDrawOn = 0;

                        // The filters from SetupWebCamFilters are added before the resize filter
                        // appended below, so the resize entry comes last in the list.
                        SetupWebCamFilters(pFBVideoCaptureDeviceCore);

                        // The size comes from the device format itself, read before any crop is
                        // applied.
                        int i32WebCamWidth = pFBVideoCaptureDeviceCore.pFBVideoCaptureDeviceDescriptionCore.FormatWidth(pFBVideoCaptureDeviceCore.i32StreamIndex, pFBVideoCaptureDeviceCore.i32FormatIndex);
                        int i32WebCamHeight = pFBVideoCaptureDeviceCore.pFBVideoCaptureDeviceDescriptionCore.FormatHeight(pFBVideoCaptureDeviceCore.i32StreamIndex, pFBVideoCaptureDeviceCore.i32FormatIndex);

                        int i32DestWidth = i32RelativeWebCamWidth;
                        int i32DestHeight = i32RegionHeight;
                        // Picks the scale that fits both the slot width and the region height. For
                        // example, a 640x480 webcam in a 384x1080 slot gives min(384/640,
                        // 1080/480) = 0.6, so it is drawn at 384x288.
                        double d = (double) i32DestWidth / i32WebCamWidth;

                        if (d > (double) i32DestHeight / i32WebCamHeight) {
                            d = (double) i32DestHeight / i32WebCamHeight;
                        }

                        int i32DestWebCamWidth = (int) (d * i32WebCamWidth);
                        int i32DestWebCamHeight = (int) (d * i32WebCamHeight);

                        TFBVideoFilterParametersCore pFBVideoFilter = new TFBVideoFilterParametersCore();
                        pFBVideoFilter.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 2; //resize
                        pFBVideoFilter.dictParameters[TFBVideoFilterParametersCore.key_dst_format_core] = 1;
                        pFBVideoFilter.dictParameters[TFBVideoFilterParametersCore.key_dst_width_core] = i32DestWebCamWidth;
                        pFBVideoFilter.dictParameters[TFBVideoFilterParametersCore.key_dst_height_core] = i32DestWebCamHeight;

                        // The webcam is placed at the current offset with its bottom on the
                        // region's bottom. In the example above, Y = 1080 - 288 = 792.
                        pFBVideoCaptureDeviceCore.i32DrawAtX = i32CurrentXOffset;
                        pFBVideoCaptureDeviceCore.i32DrawAtY = i32RegionHeight - i32DestWebCamHeight;

                        pFBVideoCaptureDeviceCore.listFBVideoFilterParametersCore.Add(pFBVideoFilter);
                        // Each slot advances by the full slot width, even when the scaled webcam
                        // is narrower.
                        i32CurrentXOffset += i32RelativeWebCamWidth;
                    }
                }

                // With a track per device, no resize is added. A flip filter is added only when a
                // flip is chosen and background removal is off.
                if (cbTrackPerVideoCaptureDevice.IsChecked == true) {
                    //add a flip filter to the webcam; with background removal on, SetupWebCamFilters below adds it
                    if ((TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem != TFBFlipTypesCore.None && cbRemoveBackground.IsChecked != true) {
                        foreach(TFBRecorderVideoCaptureDevice pFBVideoCaptureDeviceCore in pFBRecorderSettings.listVideoCaptureDevices) {
                            TFBVideoFilterParametersCore pFBVideoFilterParameters = new TFBVideoFilterParametersCore();
                            pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_Flip;
                            pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)cbWebCamFlipMode.SelectedItem;

                            pFBVideoCaptureDeviceCore.listFBVideoFilterParametersCore.Add(pFBVideoFilterParameters);
                        }
                    }

                    // SetupWebCamFilters here also adds crop, face-following and flip filters,
                    // depending on their controls.
                    if (cbRemoveBackground.IsChecked == true) {
                        //add a background removal filter to the webcam
                        foreach(TFBRecorderVideoCaptureDevice pFBVideoCaptureDeviceCore in pFBRecorderSettings.listVideoCaptureDevices) {
                            SetupWebCamFilters(pFBVideoCaptureDeviceCore);
                        }
                    }
                }
            }

            {
                //mouse capture settings
                pFBRecorderSettings.pMouseCursorCaptureParametersCore.bRecordMouseCursor = cbRecordMouseCursor.IsChecked == true;
                pFBRecorderSettings.pMouseCursorCaptureParametersCore.bRecordMouseCursorAsTrack = cbRecordMouseCursorAsTrack.IsChecked == true;
                // -1 disables the cursor highlight image.
                if (cbHighlightMouseCursor.IsChecked == true) {
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = iMouseCursorHighlightImageId;
                }
                else {
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = -1;
                }

                // Click highlighting maps each mouse button to its image id list and uses a fixed
                // delay of 200 ms. When it is off, the map is emptied.
                if (cbHighlightMouseClicks.IsChecked == true) {
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.LClick] = listMouseLeftClickHighlightImagesIds;
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.RClick] = listMouseRightClickHighlightImagesIds;
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.i32MouseClickHighlightImageDelayMs = 200;
                }
                else {
                    pFBRecorderSettings.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds.Clear();
                }

                pFBRecorderSettings.pMouseCursorCaptureParametersCore.bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive = cbDrawMouseCursorHighlightWhenMouseClickHighlightIsActive.IsChecked == true;
            }

            // Recovery information is always requested for recordings started here.
            pFBRecorderSettings.bWriteRecoveryInfo = true;

            // Errors are cleared before each recorder call so the message lists only errors from
            // that call.
            pFBGlobalData.ResetGlobalErrors();

            // If initialisation fails, the errors are joined one per line into the message, with a
            // generic text when the list is empty.
            if (!pFBRecorder.InitRecording(pFBRecorderSettings)) {
                TFBGlobalErrorCore[] arrErrors = pFBGlobalData.GetGlobalErrors();
                if (arrErrors.Length > 0) {
                    string sMessage = "Unable to init a recording:";
                    foreach (TFBGlobalErrorCore fbGlobalErrorCore in arrErrors) sMessage += "\r\n" + fbGlobalErrorCore;
                    MessageBox.Show(sMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MessageBox.Show("Unable to init a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            pFBGlobalData.ResetGlobalErrors();

            // Starting follows the same error reporting as initialisation, with its own message
            // text.
            if (!pFBRecorder.StartRecording()) {
                TFBGlobalErrorCore[] arrErrors = pFBGlobalData.GetGlobalErrors();
                if (arrErrors.Length > 0) {
                    string sMessage = "Unable to start a recording:";
                    foreach (TFBGlobalErrorCore fbGlobalErrorCore in arrErrors) sMessage += "\r\n" + fbGlobalErrorCore;
                    MessageBox.Show(sMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MessageBox.Show("Unable to start a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return;
            }

            // One preview window opens per recorded capture device, passing its index in the
            // device list. StopRecording later closes these windows by type.
            if (cbTrackPerVideoCaptureDevice.IsChecked == true) {
                for(int j=0; j<pFBRecorderSettings.listVideoCaptureDevices.Count; j++) {
                    new VideoCaptureDeviceRecordingTimePreviewWindow(pFBRecorder, j).Show();
                }
            }
            
            UpdateGUI();
        }

        /// <summary>
        /// Closes the device preview windows, stops the recorder, refreshes the buttons and then
        /// offers to open the output file in an external editor.
        /// </summary>
        private void StopRecording() {
            //close all VideoCaptureDeviceRecordingTimePreviewWindow
            for (int i = Application.Current.Windows.Count - 1; i >= 0; i--) {
                if (Application.Current.Windows[i].GetType() == typeof(VideoCaptureDeviceRecordingTimePreviewWindow)) {
                    Application.Current.Windows[i].Close();
                }
            }

            // The preview windows are closed before StopRecording is called, so none of them is
            // left open on a stopped recorder.
            pFBRecorder.StopRecording();
            UpdateGUI();

            // The editor is offered only when the file named in the box exists after stopping.
            if (File.Exists(tbRecordingFilename.Text) && MessageBox.Show("Would you like to open the recording in the editor?", "FB v6 Recorder", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                try {
                    // The file name is wrapped in quotes so paths with spaces reach the editor as
                    // one argument. If the program cannot be started, the catch below shows the
                    // error message.
                    System.Diagnostics.Process.Start("FBEditor.exe", "\"" + tbRecordingFilename.Text + "\"");
                }
                catch (Exception ex) {
                    MessageBox.Show(string.Format("Unable to execute the editor: '{0}'.", ex.Message), "FB v6 Recorder", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// On failure, a message is shown and UpdateGUI is skipped, so the buttons keep their
        /// previous state.
        /// </summary>
        private void PauseRecording() {
            if (!pFBRecorder.PauseRecording()) {
                MessageBox.Show("Unable to pause a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UpdateGUI();
        }

        private void ContinueRecording() {
            if (!pFBRecorder.ContinueRecording()) {
                MessageBox.Show("Unable to continue a recording", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UpdateGUI();
        }

        /// <summary>
        /// Recording starts only after CheckSettings passes. If CheckSettings corrects the region
        /// or rejects it, the user must press Start again.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e) {
            if (CheckSettings()) StartRecording();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e) {
            StopRecording();
        }

        private void btnPause_Click(object sender, RoutedEventArgs e) {
            PauseRecording();
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e) {
            ContinueRecording();
        }

        /// <summary>
        /// Parses the four region boxes, using 0 for any value that is not a valid integer.
        /// </summary>
        private Int32Rect GetUserRect() {
            Int32Rect pUserRect = new Int32Rect();
            int v;

            // TryParse sets v to 0 on failure, and the branch stores that same 0 explicitly.
            if (!Int32.TryParse(tbRegionX.Text, out v))
                pUserRect.X = 0;
            else
                pUserRect.X = v;

            if (!Int32.TryParse(tbRegionY.Text, out v))
                pUserRect.Y = 0;
            else
                pUserRect.Y = v;

            if (!Int32.TryParse(tbRegionWidth.Text, out v))
                pUserRect.Width = 0;
            else
                pUserRect.Width = v;

            if (!Int32.TryParse(tbRegionHeight.Text, out v))
                pUserRect.Height = 0;
            else
                pUserRect.Height = v;
            return pUserRect;
        }

        /// <summary>
        /// Clamps the typed region into the bounding box of all outputs. If any value changes, the
        /// corrected values are written back and false is returned, so the user can review them.
        /// Otherwise it checks that the region overlaps at least one display, that its size is
        /// even, and that no device is picked twice.
        /// </summary>
        private bool CheckSettings() {
            // The check uses all outputs, not only the selected ones.
            Int32Rect pCoverage = GetCoverage(VideoOutputs);
            Int32Rect pUserRect = GetUserRect();
            Int32Rect pUserRectFixed = pUserRect;

            // A region starting left of the coverage is shifted right and shrunk by the same
            // amount. For example, X=-100 and Width=500 on coverage starting at 0 become X=0 and
            // Width=400.
            if (pUserRectFixed.X < pCoverage.X) {
                pUserRectFixed.Width -= (pCoverage.X - pUserRectFixed.X);
                pUserRectFixed.X = pCoverage.X;
            }

            if (pUserRectFixed.Y < pCoverage.Y) {
                pUserRectFixed.Height -= pCoverage.Y - pUserRectFixed.Y;
                pUserRectFixed.Y = pCoverage.Y;
            }

            // A region starting past the right edge is moved onto the last column with Width 1.
            if (pUserRectFixed.X >= pCoverage.X + pCoverage.Width) {
                pUserRectFixed.X = pCoverage.X + pCoverage.Width - 1;
                pUserRectFixed.Width = 1;
            }

            if (pUserRectFixed.Y >= pCoverage.Y + pCoverage.Height) {
                pUserRectFixed.Y = pCoverage.Y + pCoverage.Height - 1;
                pUserRectFixed.Height = 1;
            }

            // A region that runs past the right edge is cut to end there. For example, X=3000 and
            // Width=400 on a 3200-wide coverage become Width=200.
            if (pUserRectFixed.X + pUserRectFixed.Width > pCoverage.X + pCoverage.Width) {
                pUserRectFixed.Width = pCoverage.X + pCoverage.Width - pUserRectFixed.X;
            }

            if (pUserRectFixed.Y + pUserRectFixed.Height > pCoverage.Y + pCoverage.Height) {
                pUserRectFixed.Height = pCoverage.Y + pCoverage.Height - pUserRectFixed.Y;
            }

            // Int32Rect compares by value, so any change to a single field counts as a correction.
            if (pUserRect != pUserRectFixed) {
                tbRegionX.Text = pUserRectFixed.X.ToString();
                tbRegionY.Text = pUserRectFixed.Y.ToString();
                tbRegionWidth.Text = pUserRectFixed.Width.ToString();
                tbRegionHeight.Text = pUserRectFixed.Height.ToString();

                MessageBox.Show("The region values were fixed because they were outside the allowed boundaries.\r\nCheck the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                return false;
            }

            {
                //check if the region intersects a single display
                bool bIntersects = false;
                foreach (TDisplayAdapterOutputCore pDisplayAdapterOutputsCore in VideoOutputs) {
                    // This is a strict overlap test on both axes. A region that only touches a
                    // display's edge does not count, and a region lying in a gap between displays
                    // fails it.
                    if (pDisplayAdapterOutputsCore.AsInt32Rect.X + pDisplayAdapterOutputsCore.AsInt32Rect.Width > pUserRect.X && pDisplayAdapterOutputsCore.AsInt32Rect.X < pUserRect.X + pUserRect.Width && pDisplayAdapterOutputsCore.AsInt32Rect.Y + pDisplayAdapterOutputsCore.AsInt32Rect.Height > pUserRect.Y && pDisplayAdapterOutputsCore.AsInt32Rect.Y < pUserRect.Y + pUserRect.Height) {
                        bIntersects = true;
                        break;
                    }
                }

                if (!bIntersects) {
                    MessageBox.Show("The region doesn't intersect any display.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Reaching this point means no correction happened, so pUserRectFixed equals
                // pUserRect.
                if (pUserRectFixed.Width % 2 != 0) {
                    MessageBox.Show("The region has an odd Width but it must be even.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (pUserRectFixed.Height % 2 != 0) {
                    MessageBox.Show("The region has an odd Height but it must be even.\r\nFix the region settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            {
                //check that device is only used once
                Dictionary<object, int> dictDeviceUsedCount = new Dictionary<object, int>();

                // Counts each selected device object across the rows. Both rows hold the same
                // enumerated instances, so picking the same device twice gives a count of 2.
                foreach (var d in VideoCaptureDevicesControls) {
                    if (d.cbDevices.SelectedItem != null) {
                        int usedTimes;
                        if (dictDeviceUsedCount.TryGetValue(d.cbDevices.SelectedItem, out usedTimes)) {
                            usedTimes++;
                            dictDeviceUsedCount[d.cbDevices.SelectedItem] = usedTimes;
                        }
                        else {
                            dictDeviceUsedCount[d.cbDevices.SelectedItem] = 1;
                        }
                    }
                }

                foreach (var v in dictDeviceUsedCount) {
                    if (v.Value > 1) {
                        MessageBox.Show("A video capture device can be used only once.\r\nFix the video capture devices settings and press the Start again.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Refills this row's stream box with the numbers 0 up to StreamsCount - 1. The row is
        /// found by parsing the box's Tag as an index into VideoCaptureDevicesControls.
        /// </summary>
        private void cbVideoCaptureDevices_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            int iIndex = int.Parse((string)((ComboBox)sender).Tag);
            TVideoCaptureDeviceControls pControls = VideoCaptureDevicesControls[iIndex];

            var device = (TFBVideoCaptureDeviceDescriptionCore) ((ComboBox) sender).SelectedItem;

            // With no device selected, the stream list is emptied.
            if (device == null) {
                pControls.cbStreams.Items.Clear();
                return;
            }

            int i32StreamsCount = device.StreamsCount;

            pControls.cbStreams.Items.Clear();
            for (int i = 0; i < i32StreamsCount; i++) {
                pControls.cbStreams.Items.Add(i);
            }
        }

        /// <summary>
        /// Refills the format box of the same row with one text entry per format of the selected
        /// stream. The entry's position equals the format index used later through SelectedIndex.
        /// </summary>
        private void cbVideoCaptureStreams_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            int iIndex = int.Parse((string)((ComboBox)sender).Tag);
            TVideoCaptureDeviceControls pControls = VideoCaptureDevicesControls[iIndex];

            // With no stream selected, the format list is emptied.
            if (((ComboBox) sender).SelectedItem == null) {
                pControls.cbFormats.Items.Clear();
                return;
            }

            var device = (TFBVideoCaptureDeviceDescriptionCore) pControls.cbDevices.SelectedItem;
            var stream = (int) ((ComboBox) sender).SelectedItem;

            int i32FormatsCount = device.FormatsCount(stream);

            pControls.cbFormats.Items.Clear();
            for (int i = 0; i < i32FormatsCount; i++) {
                pControls.cbFormats.Items.Add(device.FormatString(stream, i));
            }
        }

        /// <summary>
        /// Builds a capture device with the same filter chain as recording and opens a modal
        /// preview window. After the window closes, it stops and disposes the preview and logs how
        /// long creation, start and stop took.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e) {
            int i = int.Parse((string)((Button)sender).Tag);
            TVideoCaptureDeviceControls pControls = VideoCaptureDevicesControls[i];

            if (pControls.cbDevices.SelectedItem == null) {
                MessageBox.Show("Device is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pControls.cbStreams.SelectedItem == null) {
                MessageBox.Show("Device stream is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (pControls.cbFormats.SelectedItem == null) {
                MessageBox.Show("Device format is not selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Tick counts measure three intervals: creation, Start, and Stop plus Dispose. They are
            // logged after the dialog closes.
            int i32CreateBegin = Environment.TickCount;

            var device = (TFBVideoCaptureDeviceDescriptionCore) pControls.cbDevices.SelectedItem;
            var stream = (int) pControls.cbStreams.SelectedItem;
            // The format is the index in the format box, which matches the order the formats were
            // listed.
            var format = pControls.cbFormats.SelectedIndex;

            TFBRecorderVideoCaptureDevice pFBRecorderVideoCaptureDevice = new TFBRecorderVideoCaptureDevice(device, stream, format, cbLowLatency.IsChecked == true);

            SetupWebCamFilters(pFBRecorderVideoCaptureDevice);

            // The preview is bound to the application's main window handle, which EnsureHandle
            // creates if needed, and uses the engine chosen by the radio buttons.
            TVideoCaptureDevicePreview pWebCamPreview = new TVideoCaptureDevicePreview(new WindowInteropHelper(System.Windows.Application.Current.MainWindow).EnsureHandle(), GetGraphicsEngineType(), pFBRecorderVideoCaptureDevice, pFBGlobalData);
            
            // When the preview cannot be used or started, it is disposed before returning so it is
            // not left open.
            if (!pWebCamPreview.CanUse()) {
                MessageBox.Show("Unable to preview a selected device.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                pWebCamPreview.Dispose();
                return;
            }

            int i32CreateEnd = Environment.TickCount;

            int i32StartBegin = Environment.TickCount;

            if (!pWebCamPreview.Start()) {
                MessageBox.Show("Unable to start a preview.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                pWebCamPreview.Dispose();
                return;
            }

            int i32StartEnd = Environment.TickCount;

            // btnSetImage_Click is passed in so the preview window can swap the background picture
            // using the same shared image id.
            VideoCaptureDevicePreviewWindow form = new VideoCaptureDevicePreviewWindow(pWebCamPreview, btnSetImage_Click, (TFBBackgroundTypesCore)cbBackgroundType.SelectedItem, (TFBFlipTypesCore)cbWebCamFlipMode.SelectedItem);
            
            // ShowDialog blocks until the window closes, so the Stop and Dispose below run only
            // after that.
            form.ShowDialog();

            int i32StopBegin = Environment.TickCount;

            pWebCamPreview.Stop();
            pWebCamPreview.Dispose();

            int i32StopEnd = Environment.TickCount;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Webcam create time {0}ms, start time: {1}ms, stop time {2}ms", i32CreateEnd - i32CreateBegin, i32StartEnd - i32StartBegin, i32StopEnd - i32StopBegin);
        }

        /// <summary>
        /// Stores the native library folder for the chosen provider in the filter parameters. ONNX
        /// and MklDnn use a subfolder next to the running assembly. For OpenVINO the local folder
        /// is used only if it contains inference_engine.dll; otherwise the default install folders
        /// are used, joined with semicolons.
        /// </summary>
        private void SetupNNProviderPaths(TFBVideoFilterParametersCore FBVideoFilterParametersCore, TFBProviderTypeCore FBProviderTypeCore) {
            switch (FBProviderTypeCore) {
                case TFBProviderTypeCore.ONNX:
                    // The folder is resolved from the assembly location rather than the working
                    // directory, so it does not depend on where the app was launched from.
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ONNX");
                    break;
                case TFBProviderTypeCore.OpenVINO:
                    string OPENVINO_PATH_DEFAULT = "C:\\Program Files (x86)\\Intel\\openvino_2021\\";
                    string sOpenVINOdllsPaths = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "OpenVINO");

                    if (System.IO.File.Exists(System.IO.Path.Combine(sOpenVINOdllsPaths, "inference_engine.dll"))) {
                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = sOpenVINOdllsPaths;
                    }
                    else if (System.IO.Directory.Exists(OPENVINO_PATH_DEFAULT)) {
                        sOpenVINOdllsPaths = "";

                        sOpenVINOdllsPaths += "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\bin\\intel64\\Release\\" + ";";
                        sOpenVINOdllsPaths += "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\external\\tbb\\bin\\" + ";";
                        sOpenVINOdllsPaths += "C:\\Program Files (x86)\\Intel\\openvino_2021\\deployment_tools\\ngraph\\lib\\";

                        FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = sOpenVINOdllsPaths;
                    }
                    else {
                        // When neither OpenVINO location is found, the user is told and the
                        // exception propagates out of SetupWebCamFilters to the preview or start
                        // call.
                        System.Windows.MessageBox.Show("Unable to find the OpenVINO dlls.", "Fatal error", MessageBoxButton.OK, MessageBoxImage.Error);
                        throw new Exception("Unable to find the OpenVINO dlls.");
                    }

                    // Shows the chosen OpenVINO folders in a dialog each time an OpenVINO filter
                    // is built.
                    System.Windows.MessageBox.Show("OpenVINO dlls folders:\r\n" + sOpenVINOdllsPaths, "Debug info", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case TFBProviderTypeCore.MklDnn:
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "MklDnn");
                    // MklDnn also stores the CPU type that TestMklDnnBackgroundRemovalCPUType
                    // reports.
                    FBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_MklDnnBackgroundRemovalCPUType_core] = (int)TFBRecorderCore.TestMklDnnBackgroundRemovalCPUType();
                    break;
                default:
                    throw new Exception("Unknown NN provider.");
            }
        }

        /// <summary>
        /// Appends filters to the device's list in this order, each only when its control asks for
        /// it: crop, background separation, face following, then a flip. The flip filter is
        /// appended every time, even when the flip type is None.
        /// </summary>
        private void SetupWebCamFilters(TFBRecorderVideoCaptureDevice pFBrecorderVideoCaptureDevice) {
            #region crop
            int i32CropWebcamX, i32CropWebcamY, i32CropWebcamWidth, i32CropWebcamHeight;

            // Text that does not parse leaves the value 0, which turns off the crop below.
            int.TryParse(this.tbCropWebcamX.Text, out i32CropWebcamX);
            int.TryParse(this.tbCropWebcamY.Text, out i32CropWebcamY);
            int.TryParse(this.tbCropWebcamWidth.Text, out i32CropWebcamWidth);
            int.TryParse(this.tbCropWebcamHeight.Text, out i32CropWebcamHeight);

            // Crop is added only when both width and height are positive. X and Y may be any
            // parsed value, including 0.
            if (i32CropWebcamWidth > 0 && i32CropWebcamHeight > 0) {
                TFBVideoFilterParametersCore pFBVideoFilterParameters = new TFBVideoFilterParametersCore();
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_Crop;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_crop_x_core] = i32CropWebcamX;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_crop_y_core] = i32CropWebcamY;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_crop_width_core] = i32CropWebcamWidth;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_crop_height_core] = i32CropWebcamHeight;

                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParameters);
            }
            #endregion

            TFBBackgroundTypesCore BackgroundType = (TFBBackgroundTypesCore) cbBackgroundType.SelectedItem;

            #region remove background
            if (cbRemoveBackground.IsChecked == true) {
                TFBVideoFilterParametersCore pFBVideoFilterParameters = new TFBVideoFilterParametersCore();
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_BackgroundSeparation;
                // The five OpenVINO model variants load from the OpenVINO models folder. All other
                // models load from the ONNX models folder.
                if ((TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt8 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt64 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt32 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO64 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO32) {
                    pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "OpenVINO\\Models");
                }
                else {
                    pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ONNX\\Models");
                }
                // The provider is stored as its integer value, and SetupNNProviderPaths then adds
                // the library folder for that provider.
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)this.cbNNProvider.SelectedItem;

                SetupNNProviderPaths(pFBVideoFilterParameters, (TFBProviderTypeCore) this.cbNNProvider.SelectedItem);

                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int) this.cbNNSubProvider.SelectedItem;
                // The three GPU sub-providers also get display adapter index 0. The CPU
                // sub-provider adds nothing.
                switch ((TFBSubProviderTypeCore) this.cbNNSubProvider.SelectedItem) {
                    case TFBSubProviderTypeCore.Intel_OpenCL_GPU:
                    case TFBSubProviderTypeCore.Intel_OpenCL_iGPU:
                    case TFBSubProviderTypeCore.Inte_OpenCL_FP16_GPU:
                        pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0;
                        break;
                    case TFBSubProviderTypeCore.MT_4x_CPU:
                        break;
                }
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)this.cbRemoveBackgroundModel.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = (double)this.cbThreshold.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = (int)this.cbEachNFrame.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_mask_kernel_size_core] = (int)this.cbMaskBlurKernelSize.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_blur_iterations_core] = (int)this.cbBlurIterations.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_gaussian_blur_sigma_core] = (int)this.cbBlurSigma.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_blur_effect_core] = (int)this.cbBlurEffect.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_blur_kernel_size_core] = (int)this.cbBoxBlurKernelSize.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_blur_mask_core] = this.cbBlurMask.IsChecked == true;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                // The background picture is referenced by its shared image id, so a picture chosen
                // later through btnSetImage_Click applies without rebuilding this filter.
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_image_id_core] = this.iWebcamTestBackgroundID;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_color_core] = 0xff000000;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)BackgroundType;

                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParameters);
            }
            #endregion

            #region follow face
            // Face following uses the ONNX models folder whatever the chosen provider, and
            // references the round mask image by id.
            if (cbFollowFace.IsChecked == true) {
                TFBVideoFilterParametersCore pFBVideoFilterParameters = new TFBVideoFilterParametersCore();
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = 8;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = System.IO.Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "ONNX\\Models");
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)this.cbNNProvider.SelectedItem;

                SetupNNProviderPaths(pFBVideoFilterParameters, (TFBProviderTypeCore)this.cbNNProvider.SelectedItem);

                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int)this.cbNNSubProvider.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = (int)this.cbEachNFrame.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_image_id_core] = this.iWebcamMaskID;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)this.cbFaceFollowingModel.SelectedItem;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = (double)this.cbThreshold.SelectedItem;

                // Only these two GPU sub-providers get adapter index 0 here.
                switch ((TFBSubProviderTypeCore) this.cbNNSubProvider.SelectedItem) {
                    case TFBSubProviderTypeCore.Intel_OpenCL_GPU:
                    case TFBSubProviderTypeCore.Intel_OpenCL_iGPU:
                        pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0;
                        break;
                    case TFBSubProviderTypeCore.MT_4x_CPU:
                        break;
                }
                
                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParameters);
            }
            #endregion

            {
                //flip
                TFBVideoFilterParametersCore pFBVideoFilterParameters = new TFBVideoFilterParametersCore();
                // The flip type is taken from the flip box as its integer value.
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_Flip;
                pFBVideoFilterParameters.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)cbWebCamFlipMode.SelectedItem;

                pFBrecorderVideoCaptureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParameters);
            }
        }

        #region close windows

        /// <summary>
        /// Closing the main window also closes the region window, unless that window is already
        /// closing.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (regionSelectionForm != null && !regionSelectionFormClosing) {
                regionSelectionForm.Close();
            }
        }
        
        private void Window_Closed(object sender, EventArgs e) {
            regionSelectionFormClosing = false;
        }

        private void Window_Activated(object sender, EventArgs e) {
        }

        #endregion

        #region region recording

        /// <summary>
        /// Re-enables and shows the main window, restores it if minimised, and brings it to the
        /// foreground.
        /// </summary>
        private void ShowMainWindow() {
            IsEnabled = true;
            Show();

            if (WindowState == WindowState.Minimized) {
                WindowState = WindowState.Normal;
            }

            BBUtils.win32SetForegroundWindow(new WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// Marks the region window as closing so Window_Closing does not close it a second time.
        /// </summary>
        private void RegionSelectionForm_Closing(object sender, CancelEventArgs e) {
            regionSelectionFormClosing = true;
        }

        /// <summary>
        /// If the region window was still tracked, its rectangle is copied into the region boxes,
        /// the main window is shown again and the field is cleared so a new selector can be opened.
        /// </summary>
        private void RegionSelectionForm_Closed(object sender, EventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm != null) {
                UpdateFullscreenSettings();
                ShowMainWindow();
                regionSelectionForm = null;
            }

            regionSelectionFormClosing = false;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the selector's rectangle into the four region text boxes; nothing happens when no
        /// selector is open. The setFullscreenRegion argument does not affect the result.
        /// </summary>
        private void UpdateFullscreenSettings(bool setFullscreenRegion = false) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm != null) {
                Rect selectRect = regionSelectionForm.GetRect();

                tbRegionX.Text = selectRect.Left.ToString();
                tbRegionY.Text = selectRect.Top.ToString();
                tbRegionWidth.Text = selectRect.Width.ToString();
                tbRegionHeight.Text = selectRect.Height.ToString();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens a single region selector and disables the main window until it closes. If one is
        /// already open, it is only brought to the front.
        /// </summary>
        private void btnRegionRecord_Click(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            if (regionSelectionForm == null) {
                regionSelectionForm = new RegionSelection(this);
                regionSelectionForm.Closing += RegionSelectionForm_Closing;
                regionSelectionForm.Closed += RegionSelectionForm_Closed;
                regionSelectionForm.StartRecord += RegionSelectionForm_StartRecord;
                regionSelectionForm.StopRecord += RegionSelectionForm_StopRecord;

                Rect? rect = null;

                System.Windows.Forms.Screen monitor = null;

                // monitor is always null at this point, so the selector always gets the primary
                // screen with no preset rectangle.
                if (monitor == null) {
                    monitor = System.Windows.Forms.Screen.PrimaryScreen;
                    rect = null;
                }

                regionSelectionForm.SetScreenAndRect(monitor, rect);

                IsEnabled = false;
                regionSelectionForm.Show();
            }

            BBUtils.win32SetForegroundWindow(new WindowInteropHelper(regionSelectionForm).Handle);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hides the main window while recording from the selector, copies the selected
        /// rectangle into the region boxes and starts the recording.
        /// </summary>
        private void RegionSelectionForm_StartRecord(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            Hide();

            UpdateFullscreenSettings(true);

            // The main window stays hidden whether or not CheckSettings passes.
            if (CheckSettings()) StartRecording();

            // The selector's recording flag is copied from the recorder, so it stays false when
            // checks or start fail.
            if (regionSelectionForm != null) {
                regionSelectionForm.IsRecording = pFBRecorder.IsRecording();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the recording and shows the selector again, ready for another region.
        /// </summary>
        private void RegionSelectionForm_StopRecord(object sender, RoutedEventArgs e) {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            StopRecording();
            if (regionSelectionForm != null) {
                regionSelectionForm.IsRecording = false;
                regionSelectionForm.Show();
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        /// <summary>
        /// Selects the first entry of each box in row one in turn. Each selection fills the next
        /// box, and the method stops at the first empty box.
        /// </summary>
        private void btnSelectFirstVideoCaptureDevice_Click(object sender, RoutedEventArgs e) {
            if (cbVideoCaptureDevices1.Items.Count == 0)
                return;
            cbVideoCaptureDevices1.SelectedIndex = 0;

            if (cbVideoCaptureStreams1.Items.Count == 0)
                return;
            cbVideoCaptureStreams1.SelectedIndex = 0;

            if (cbVideoCaptureFormats1.Items.Count == 0)
                return;

            cbVideoCaptureFormats1.SelectedIndex = 0;
        }

        private void SetResizeRegionPercentsCaption(double dvalue) {
            // Convert.ToInt32 rounds halves to the nearest even number, so 62.5 shows as 62% and
            // 63.5 shows as 64%.
            String sValue = Convert.ToInt32(dvalue).ToString();
            lbResizeRegionPercents.Content = "Resize region percents: " + sValue + "%";
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // The slider can raise this event before the label exists while the XAML is still
            // loading.
            if (lbResizeRegionPercents == null)
                return;

            SetResizeRegionPercentsCaption(e.NewValue);
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource through a GDI bitmap handle, and frees that
        /// handle in finally, even when the conversion throws.
        /// </summary>
        public static BitmapSource CreateBitmapSourceFromBitmap(Bitmap bitmap) {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");

            // The lock keeps other code that locks this bitmap from using it during the
            // conversion.
            lock (bitmap) {
                IntPtr hBitmap = bitmap.GetHbitmap();

                try {
                    return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally {
                    DeleteObject(hBitmap);
                }
            }
        }

        /// <summary>
        /// Builds a 300x300 mask with an opaque black background and a white filled ellipse, then
        /// registers it as the face-following mask. The shape is drawn at eight times the size
        /// (2400x2400) and scaled down, which smooths the ellipse edge.
        /// </summary>
        private void CreateMaskImageForWebcam() {
            Bitmap bitMask = new Bitmap(iWebCamMaskWidth*8, iWebCamMaskHeight*8, PixelFormat.Format32bppArgb);
            {
                Graphics g = System.Drawing.Graphics.FromImage(bitMask);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 0, 0, 0)), new System.Drawing.RectangleF(0, 0, iWebCamMaskWidth * 8, iWebCamMaskHeight * 8));

                g.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255, 255)), new RectangleF(0, 0, iWebCamMaskWidth * 8, iWebCamMaskHeight * 8));

                g.Dispose();
            }


            // Draws the large bitmap into the final size, so each output pixel comes from an 8x8
            // area of the large one.
            Bitmap bitMaskReal = new Bitmap(iWebCamMaskWidth, iWebCamMaskHeight, PixelFormat.Format32bppArgb);
            {
                Graphics g = System.Drawing.Graphics.FromImage(bitMaskReal);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(bitMask, new RectangleF(0, 0, iWebCamMaskWidth, iWebCamMaskHeight));
                g.Dispose();
            }
            bitMask.Dispose();

            // The GDI+ bitmaps are disposed once the WPF copy exists; only the registered
            // BitmapSource is kept.
            BitmapSource pMaskBitmapSource = CreateBitmapSourceFromBitmap(bitMaskReal);
            bitMaskReal.Dispose();

            iWebcamMaskID = pFBGlobalData.AddImage(pMaskBitmapSource);
        }

        /// <summary>
        /// Builds a settings file path under the roaming application-data folder.
        /// </summary>
        private String GetSettingsPath() {
            return System.IO.Path.Combine(new String[] { Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Contoso Studio", "FlashBack6", "FBRecorderWPFTest.settings" });
        }

        /// <summary>
        /// Walks the visual tree depth first and yields each descendant of type T, including nested
        /// ones, in tree order. A null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject {
            if (depObj != null) {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T) {
                        yield return (T)child;
                    }
                    // Recurses into every child, whether or not it matched, so matches nested
                    // inside matches are found too.
                    foreach (T childOfChild in FindVisualChildren<T>(child))
                        yield return childOfChild;
                }
            }
        }

        private void btnSaveSettings_Click(object sender, RoutedEventArgs e) {
            String sSettingsPath = GetSettingsPath();

            foreach (System.Windows.Controls.ComboBox child in FindVisualChildren<ComboBox>(gridVideoCaptureDevices)) {
            }
        }

        private void btnLoadSettings_Click(object sender, RoutedEventArgs e) {
            String sSettingsPath = GetSettingsPath();
        }

        /// <summary>
        /// Loads the chosen JPEG or PNG into the background image control and replaces the shared
        /// background image under the same id, which existing background filters already reference.
        /// </summary>
        private void btnSetImage_Click(object sender, RoutedEventArgs e) {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Select a picture";
            dlg.Filter = "All supported graphics|*.jpg;*.jpeg;*.png|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|Portable Network Graphic (*.png)|*.png";

            if (dlg.ShowDialog() == true) {
                imgBackground.Source = new BitmapImage(new Uri(dlg.FileName));
                pFBGlobalData.ReplaceImage(iWebcamTestBackgroundID, (BitmapSource)imgBackground.Source);
            }
        }

        /// <summary>
        /// Returns the id of a 128x128 opaque filled circle in the given colour on a transparent
        /// background. It is drawn at 1024x1024 and scaled down for smooth edges.
        /// </summary>
        private int CreateSingleHighlightImage(int rc, int gc, int bc) {
            int imageWidth = 128;
            Bitmap bitMask = new Bitmap(imageWidth * 8, imageWidth * 8, PixelFormat.Format32bppArgb);
            {
                Graphics g = System.Drawing.Graphics.FromImage(bitMask);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // A fully transparent fill makes the area outside the circle see-through.
                g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0, 0, 0, 0)), new RectangleF(0, 0, imageWidth * 8, imageWidth * 8));
                g.FillEllipse(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, rc, gc, bc)), new RectangleF(0, 0, imageWidth * 8, imageWidth * 8));
                g.Dispose();
            }

            Bitmap bitMaskReal = new Bitmap(imageWidth, imageWidth, PixelFormat.Format32bppArgb);
            {
                Graphics g = System.Drawing.Graphics.FromImage(bitMaskReal);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(bitMask, new RectangleF(0, 0, imageWidth, imageWidth));
                g.Dispose();
            }
            bitMask.Dispose();

            BitmapSource pMaskBitmapSource = CreateBitmapSourceFromBitmap(bitMaskReal);
            bitMaskReal.Dispose();

            return pFBGlobalData.AddImage(pMaskBitmapSource);
        }

        /// <summary>
        /// Registers a yellow cursor highlight image and two six-step click sequences. Left clicks
        /// step from red to yellow as green rises 0, 50, 100, 150, 200, 255; right clicks step from
        /// red to magenta as blue rises through the same values. pFBGlobalData must exist before
        /// this is called.
        /// </summary>
        private void CreateMouseCursorHighlightImage() {
            iMouseCursorHighlightImageId = CreateSingleHighlightImage(255, 255, 0);
            listMouseLeftClickHighlightImagesIds = new List<int>();
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 50, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 100, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 150, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 200, 0));
            listMouseLeftClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 255, 0));
            listMouseRightClickHighlightImagesIds = new List<int>();
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 0));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 50));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 100));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 150));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 200));
            listMouseRightClickHighlightImagesIds.Add(CreateSingleHighlightImage(255, 0, 255));
        }

        /// <summary>
        /// Keeps the provider matched to the chosen model. OpenVINO model variants select the
        /// OpenVINO provider, MODNet selects MklDnn, and other models leave the provider unchanged.
        /// </summary>
        private void cbRemoveBackgroundModel_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if ((TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt8 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt64 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINOInt32 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO64 || (TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.FBR21VideoThreshold512ModelOpenVINO32){
                this.cbNNProvider.SelectedItem = TFBProviderTypeCore.OpenVINO;
            }
            else if ((TFBNNModelNameIDCore)this.cbRemoveBackgroundModel.SelectedItem == TFBNNModelNameIDCore.MODNet) {
                this.cbNNProvider.SelectedItem = TFBProviderTypeCore.MklDnn;
            }
        }

        /// <summary>
        /// Choosing MklDnn forces MODNet. That selection sets the provider to MklDnn again, and
        /// since the provider is already MklDnn the cycle stops there.
        /// </summary>
        private void cbNNProvider_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if ((TFBProviderTypeCore)this.cbNNProvider.SelectedItem == TFBProviderTypeCore.MklDnn) {
                this.cbRemoveBackgroundModel.SelectedItem = TFBNNModelNameIDCore.MODNet;
            }
        }
    }
}
