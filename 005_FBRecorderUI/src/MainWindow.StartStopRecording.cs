/*
 * Starts and stops screen recordings from the main window. A start hides the main UI, shows the
 * region frame and side panel, and builds a TFBRecorderSettingsCore (video, audio, webcam device
 * with its filter chain). The recorder is initialised on a worker thread while the countdown runs,
 * and a continuation on the UI thread either starts recording or rolls the UI back. A stop ends
 * the recorder, drops any pre-initialised second recorder, merges a multi-part sequence into its
 * first record, and saves and announces the result. startStopRecordingInProcess guards both paths
 * so they never overlap.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBRecorderCore;
using FBRecorderUI.Properties;
using FBTypesCore;
using FBUtils;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace FBRecorderUI
{
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        /// <summary>
        /// Returns the webcam from settings with its filter list filled in: a 4:3 crop, background
        /// separation and flip, appended in that order. Returns null when the device or a matching
        /// format is missing. formatWidth and formatHeight report the frame size after the crop,
        /// and are 0 when the result is null. With addUnusedFilters set, the background and flip
        /// filters are added even when settings leave them off, so the list has every slot.
        /// </summary>
        internal TFBRecorderVideoCaptureDevice CreateCaptureDeviceWithFilter(int preferredHeight, bool addUnusedFilters, out int formatWidth, out int formatHeight)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, preferredHeight {0}", preferredHeight);
            TFBRecorderVideoCaptureDevice captureDevice = null;
            // Out parameters must be assigned on every path, including the two null returns below.
            formatWidth = formatHeight = 0;
            TFBVideoCaptureDeviceDescriptionCore videoCaptureDevice = videoCaptureDevices.FirstOrDefault(x => x.SymbolicName == app.recorderSettings.VideoCaptureDevice);
            if (videoCaptureDevice != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Found video capture device {0}", videoCaptureDevice);
                // A preferredHeight of 0 means the caller has no size of its own, so the HD
                // setting picks 1080 or 480 rows.
                if (preferredHeight == 0)
                {
                    if (app.recorderSettings.VideoCaptureEnableHD)
                        preferredHeight = 1080;
                    else
                        preferredHeight = 480;
                }
                int preferredFormat = GetPreferredVideoCaptureFormat(videoCaptureDevice, app.recorderSettings.VideoCaptureStream, preferredHeight,
                    out formatWidth, out formatHeight);
                // -1 means GetPreferredVideoCaptureFormat found no format for this stream and
                // height, and the method then returns null.
                if (preferredFormat != -1)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found format preferredHeight: {0}, width: {1}, height: {2}",
                        preferredHeight, formatWidth, formatHeight);
                    captureDevice = new TFBRecorderVideoCaptureDevice(videoCaptureDevice, app.recorderSettings.VideoCaptureStream,
                        preferredFormat, true);

                    // webcam image cropping to 4:3
                    double cropDesiredRatio = 4.0 / 3.0;
                    // The 0.01 tolerance treats a format as already 4:3 despite small rounding.
                    // For example, 640x480 gives 1.3333 and is left as is, while 1920x1080 gives
                    // 1.7778 and is cropped.
                    if (Math.Abs(formatWidth / (double)formatHeight - cropDesiredRatio) > 0.01)
                    {
                        // The crop keeps the largest centred 4:3 window. For 1920x1080: newWidth =
                        // min(1440, 1920) = 1440 and newHeight = min(1440, 1080) = 1080, so x =
                        // 240 and y = 0. For a 480x640 portrait frame: newWidth = 480 and
                        // newHeight = min(360, 640) = 360, so y = 140.
                        int newWidth = Math.Min((int)(formatHeight * cropDesiredRatio), formatWidth);
                        int newHeight = Math.Min((int)(formatWidth / cropDesiredRatio), formatHeight);
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Crop webcam image to {0}x{1}", newWidth, newHeight);
                        TFBVideoFilterParametersCore pFBVideoFilterParametersCore = new TFBVideoFilterParametersCore();
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_Crop;
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_x_core] = (formatWidth - newWidth) / 2;
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_y_core] = (formatHeight - newHeight) / 2;
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_width_core] = newWidth;
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_crop_height_core] = newHeight;
                        captureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParametersCore);
                        // Later filters and the callers see the cropped size, not the raw format
                        // size.
                        formatWidth = newWidth;
                        formatHeight = newHeight;
                    }

                    if (WebcamBackgroundRemovalEnabled)
                    {
                        // A background type of -1 means none is chosen. The filter is then added
                        // only when addUnusedFilters asks for it, and it gets the Image type.
                        if (addUnusedFilters || (app.recorderSettings.VideoCaptureBackgroundType != -1))
                        {
                            TFBBackgroundTypesCore backgroundType = app.recorderSettings.VideoCaptureBackgroundType == -1 ? TFBBackgroundTypesCore.FRBnn_BT_Image :
                                (TFBBackgroundTypesCore)app.recorderSettings.VideoCaptureBackgroundType;
                            BBLog.Info(MethodBase.GetCurrentMethod(), "BackgroundType {0}", backgroundType);
                            string fbRecorderUIPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            TFBVideoFilterParametersCore pFBVideoFilterParametersCore = new TFBVideoFilterParametersCore();
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_type_core] = (int)backgroundType;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_BackgroundSeparation;
                            // The models folder follows the model family. The five UNet512 ids use
                            // OpenVINO\Models, HRResNet101 uses MklDnn\Models, and any other id
                            // falls to ONNX\Models.
                            switch (removeBackgroundModel)
                            {
                                case TFBNNModelNameIDCore.FRBnnID_UNet512_2accs_2022_06_14_15_13_20:
                                case TFBNNModelNameIDCore.FRBnnID_UNet512_2accs_2022_06_14_15_49_46:
                                case TFBNNModelNameIDCore.FRBnnID_UNet512_2accs_2022_06_14_16_35_09:
                                case TFBNNModelNameIDCore.FRBnnID_UNet512_2accs_2022_06_14_18_47_17:
                                case TFBNNModelNameIDCore.FRBnnID_UNet512_2accs_2022_07_23_18_26_32:
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(fbRecorderUIPath, @"OpenVINO\Models");
                                    break;
                                case TFBNNModelNameIDCore.FRBnnID_HRResNet101_2021_05_25_11_52_08:
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(fbRecorderUIPath, @"MklDnn\Models");
                                    break;
                                default:
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_models_path_core] = Path.Combine(fbRecorderUIPath, @"ONNX\Models");
                                    break;
                            }
                            // The provider type is written into the dictionary and read back, so
                            // the switch below branches on the value just stored, which here is
                            // MklDnn.
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core] = (int)TFBProviderTypeCore.FRBnn_PT_MklDnn;
                            TFBProviderTypeCore nnProviderTypeRequired = (TFBProviderTypeCore)pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_provider_type_core];
                            switch (nnProviderTypeRequired)
                            {
                                case TFBProviderTypeCore.FRBnn_PT_ONNX:
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = Path.Combine(fbRecorderUIPath, "ONNX");
                                    break;
                                case TFBProviderTypeCore.FRBnn_PT_MklDnn:
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = Path.Combine(fbRecorderUIPath, "MklDnn");
                                    // The CPU type test runs once; its result is cached in
                                    // MklDnnBackgroundRemovalCPUTypeCore, and None marks that no
                                    // test has run yet.
                                    if (MklDnnBackgroundRemovalCPUTypeCore == TMklDnnBackgroundRemovalCPUTypeCore.FRBnn_MBnnRCPU_None)
                                    {
                                        MklDnnBackgroundRemovalCPUTypeCore = TFBRecorderCore.TestMklDnnBackgroundRemovalCPUType();
                                    }
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_MklDnnBackgroundRemovalCPUType_core] = (int)MklDnnBackgroundRemovalCPUTypeCore;
                                    break;
                                case TFBProviderTypeCore.FRBnn_PT_OpenVINO:
                                    string providerPath = Path.Combine(fbRecorderUIPath, "OpenVINO");
                                    // When the application folder has no OpenVINO directory, the
                                    // provider path becomes a semicolon-separated list of fixed
                                    // install folders instead.
                                    if (!Directory.Exists(providerPath))
                                    {
                                        providerPath = "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\bin\\intel64\\Release\\;";
                                        providerPath += "C:\\Program Files (x86)\\Intel\\openvino_2021\\inference_engine\\external\\tbb\\bin\\;";
                                        providerPath += "C:\\Program Files (x86)\\Intel\\openvino_2021\\deployment_tools\\ngraph\\lib\\";
                                    }
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_paths_core] = providerPath;
                                    break;
                            }
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_subprovider_type_core] = (int)removeBackgroundSubProvider;
                            // The video adapter index is always 0 here, whatever hardware is
                            // present.
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_video_adapter_index_core] = 0;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_model_name_id_core] = (int)removeBackgroundModel;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_onnx_mask_threshold_core] = removeBackgroundThreshold;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_nn_inference_every_nth_frame_core] = removeBackgroundEachNFrame;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_mask_kernel_size_core] = removeBackgroundMaskBlurKernelSize;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_iterations_core] = removeBackgroundBlurIterations;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_gaussian_blur_sigma_core] = (int)removeBackgroundBlurSigma;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_blur_effect_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_BoxBlur;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_kernel_size_core] = removeBackgroundBoxBlurKernelSize;
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_blur_mask_core] = removeBackgroundBlurMask;
                            // A background image id of -1 means no image is chosen, and the resize
                            // below is skipped.
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_background_image_id_core] = webcamBackgroundId;

                            if (webcamBackgroundId != -1)
                            {
                                // Copies go into locals because C# does not let a lambda use an
                                // out parameter. They hold the cropped size, so the background
                                // image is resized to the frame the filter actually gets.
                                int width = formatWidth;
                                int height = formatHeight;
                                // Dispatcher.Invoke runs the resize on the UI thread and waits for
                                // it. If the caller is already on that thread, it runs at once.
                                Dispatcher.Invoke(() =>
                                {
                                    CheckAndResizeBackgroundImage(width, height);
                                });
                            }

                            captureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParametersCore);
                        }
                    }

                    if (addUnusedFilters || app.recorderSettings.VideoCaptureFlipImageHorz || app.recorderSettings.VideoCaptureFlipImageVert)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Flip horizontal {0}, flip vertical {1}",
                            app.recorderSettings.VideoCaptureFlipImageHorz, app.recorderSettings.VideoCaptureFlipImageVert);
                        TFBVideoFilterParametersCore pFBVideoFilterParametersCore = new TFBVideoFilterParametersCore();
                        pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_video_filter_id_core] = (int)TFBVideoFilterIDCore.FRBnn_VF_Flip;
                        // Both flags give Both, else vertical or horizontal alone. None is reached
                        // only when addUnusedFilters forced the filter in with both flags off.
                        if (app.recorderSettings.VideoCaptureFlipImageHorz && app.recorderSettings.VideoCaptureFlipImageVert)
                            pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypeCore.FRBnn_FT_Both;
                        else
                            if (app.recorderSettings.VideoCaptureFlipImageVert)
                                pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypeCore.FRBnn_FT_Vertical;
                            else
                                if (app.recorderSettings.VideoCaptureFlipImageHorz)
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypeCore.FRBnn_FT_Horizontal;
                                else
                                    pFBVideoFilterParametersCore.dictParameters[TFBVideoFilterParametersCore.key_flip_type_core] = (int)TFBFlipTypeCore.FRBnn_FT_None;
                        captureDevice.listFBVideoFilterParametersCore.Add(pFBVideoFilterParametersCore);
                    }
                }
                else
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to find preferred format");
            }
            else
                BBLog.Error(MethodBase.GetCurrentMethod(), "Unable to find video capture device");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with device: {0}", captureDevice);
            return captureDevice;
        }

        /// <summary>
        /// Adds the webcam as its own capture device only when IsVideoCaptureAsSeparateTrack is
        /// set, always passing 0 so the HD setting picks the height. It also copies the mouse
        /// cursor options from settings.
        /// </summary>
        private void InitRecorderSettingsCapture(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsVideoCaptureAsSeparateTrack)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Video capture is enabled (webcam)");
                TFBRecorderVideoCaptureDevice captureDevice = CreateCaptureDeviceWithFilter(0, false, out int formatWidth, out int formatHeight);
                if (captureDevice != null)
                {
                    // The frame rate is a rational number: a setting of 30 becomes 30/1.
                    captureDevice.rDesiredFPS = new Tuple<long, long>(app.recorderSettings.FPS, 1);
                    FBRecorderSettingsCore.listVideoCaptureDevices.Add(captureDevice);
                }
            }
            // The per-device track flag is set even when no device could be created above, in
            // which case the device list stays empty.
            FBRecorderSettingsCore.bCreateTrackPerVideoCaptureDevice = IsVideoCaptureAsSeparateTrack;
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bRecordMouseCursor = app.recorderSettings.RecordMouseCursor;
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bRecordMouseCursorAsTrack = app.recorderSettings.RecordMouseCursorAsTrack;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the record entry for a new file, marked Recording and given the placeholder
        /// title. StartRecordingUI replaces that title once recording really starts. excludePath is
        /// passed on to GetNextVideoPath.
        /// </summary>
        private FBRecordInfo CreateNextRecordInfo(string excludePath = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBRecordInfo recordInfo = new FBRecordInfo
            {
                CreationTime = DateTime.Now,
                Status = FBRecordStatus.Recording,
                Path = GetNextVideoPath(excludePath),
                Title = FBRecorderUI.Properties.Resources.Untitled
            };
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return recordInfo;
        }

        /// <summary>
        /// Fills a fresh settings object and initialises the given recorder. The video, audio and
        /// capture steps run on the calling thread up to the await, and only recorder.InitRecording
        /// runs on the thread pool. It returns AlreadyRecording without touching the recorder, or
        /// the video step's own failure, before any core call.
        /// </summary>
        private async Task<InitRecorderResult> InitRecording(TFBRecorderCore recorder, FBRecordInfo recordInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (recorder.IsRecording())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already recording");
                return InitRecorderResult.AlreadyRecording;
            }
            TFBRecorderSettingsCore FBRecorderSettingsCore = new TFBRecorderSettingsCore();
            FBRecorderSettingsCore.sRecordingFilename = recordInfo.Path;
            InitRecorderResult initVideoResult = InitRecorderSettingsVideo(FBRecorderSettingsCore, recordInfo);
            if (initVideoResult != InitRecorderResult.Success)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, InitRecorderSettingsVideo failed");
                return initVideoResult;
            }
            InitRecorderSettingsAudio(FBRecorderSettingsCore);
            InitRecorderSettingsCapture(FBRecorderSettingsCore);
            InitRecorderResult initResult = await Task.Run(() =>
            {
                // Errors are cleared first so a failure left over from an earlier attempt is not
                // read as this one's cause. pFBGlobalData is the same object the second recorder
                // is built with.
                pFBGlobalData.ResetGlobalErrors();
                if (!recorder.InitRecording(FBRecorderSettingsCore))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, unable to init recording");
                    TFBGlobalErrorCore[] errors = pFBGlobalData.GetGlobalErrors();
                    // The checks run in a fixed order, so the first match wins. For example, a
                    // list with both PathNotFound and AccessDenied maps to PathNotFound, and a
                    // list with none of the four maps to FailedInit.
                    if (errors.Any(x => x == TFBGlobalErrorCore.FRBnn_GE_FileNotFound))
                        return InitRecorderResult.FileNotFound;
                    if (errors.Any(x => x == TFBGlobalErrorCore.FRBnn_GE_PathNotFound))
                        return InitRecorderResult.PathNotFound;
                    if (errors.Any(x => x == TFBGlobalErrorCore.FRBnn_GE_AccessDenied))
                        return InitRecorderResult.AccessDenied;
                    if (errors.Any(x => x == TFBGlobalErrorCore.FRBnn_GE_Win32Error))
                        return InitRecorderResult.Win32Error;
                    return InitRecorderResult.FailedInit;
                }
                return InitRecorderResult.Success;
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", initResult);
            return initResult;
        }

        /// <summary>
        /// Starts a recording from the UI. noUI skips the upgrade popup, the countdown and the
        /// error dialogs; isRestart skips only the popup. The recorder is initialised while the
        /// countdown runs, and the continuation on the UI thread either starts capture or undoes
        /// the UI changes made here.
        /// </summary>
        internal void StartRecordingUI(bool noUI = false, bool isRestart = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A second start or stop while one is in progress is dropped. The flag is cleared in
            // the continuation below, or on the popup's early exit.
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            startStopRecordingInProcess = true;
            
            // An open videos window is closed out of editing and hidden so it is not in the
            // recording.
            if (videosWindowVisible)
            {
                videosWindow.StopEditVideo(true);
                videosWindow.Visibility = Visibility.Hidden;
                videosWindowVisible = false;
            }

            hiddenToTray = false;
            ShowMainUI(false);

            if (!noUI && !isRestart && app.IsLicenseLimited)
            {
                regionFrame.SetVisible(false);
                // ShowDialog returns a nullable bool, and only an explicit false aborts, so null
                // or true go on to record. The abort path restores the main UI, the frame and the
                // guard flag.
                bool? showDlgReult = new UpgradePopup().ShowDialog();
                if (showDlgReult != null && showDlgReult == false)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, upgrade popup closed by X");
                    ShowMainUI(true);
                    regionFrame.SetVisible(true);
                    startStopRecordingInProcess = false;
                    return;
                }
            }

            regionFrame.IsRecording = true;
            regionFrame.SetVisible(true);

            if (sidePanel == null)
            {
                sidePanel = new SidePanel();
            }
            // The timer is reset and paused, so it shows zero until StartTimer runs once capture
            // has really begun.
            sidePanel.RestartTimer();
            sidePanel.PauseTimer();
            sidePanel.SetVisible(true);
            sidePanel.Show();

            curRecordInfo = CreateNextRecordInfo();
            // Initialisation starts now so the worker-thread part overlaps the countdown. The task
            // is not awaited here; its result is read only in the continuation.
            Task<InitRecorderResult> taskInitRecord = InitRecording(pFBRecorder, curRecordInfo);
            bool proceed = true;
            if (!noUI)
            {
                isCountdown = true;

                // Countdown returns false when the user cancels. Then proceed is false, and the
                // continuation stops at once instead of recording. With ShowCountdown off, proceed
                // stays true.
                if (app.recorderSettings.ShowCountdown && !regionFrame.Countdown())
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Countdown cancelled");
                    proceed = false;
                }

                isCountdown = false;
            }
            else
            {
                // An empty Invoke at ContextIdle blocks until the dispatcher has handled work of
                // higher priority, such as the layout and rendering for the frame and side panel
                // shown above.
                Dispatcher.Invoke(() =>
                {
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }

            // The continuation runs on a pool thread; t.Result is already available there. It
            // clears the guard flag before switching to the UI thread, so the StopRecordingUI call
            // on the stop-at-once path below is not dropped by the guard.
            taskInitRecord.ContinueWith(t =>
            {
                startStopRecordingInProcess = false;
                Dispatcher.Invoke(() =>
                {
                    // Every failure, AlreadyRecording included, drops the pending record, closes
                    // the side panel and clears the scheduled stop. The result-specific checks
                    // below then restore the region frame.
                    if (t.Result != InitRecorderResult.Success)
                    {
                        // With noUI the failure is not shown, but the failure cleanup below still
                        // runs.
                        if (!noUI)
                        {
                            switch (t.Result)
                            {
                                case InitRecorderResult.FileNotFound:
                                    {
                                        BBDialog dlg = BBDialog.Create(new BBDialogOptions
                                        {
                                            Caption = Properties.Resources.Cannot_Create_Video_File,
                                            Text = string.Format(Properties.Resources.Flashback_could_not_create_your_video_file_p, app.recorderSettings.SavePath),
                                            Icon = BBMessageBoxIcon.Error
                                        });

                                        // Every navigation request from the dialog text is
                                        // cancelled. The send-report action also closes the dialog
                                        // and queues the bug report with BeginInvoke, so it opens
                                        // after ShowDialog returns.
                                        dlg.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
                                        {
                                            if (navigateAction == "fb://sendreport/")
                                            {
                                                dlg.ManualClose();

                                                Dispatcher.BeginInvoke((Action)(() =>
                                                {
                                                    OpenBugReport();
                                                }));
                                            }
                                            cancelAction = true;
                                        };

                                        dlg.ShowDialog();
                                        break;
                                    }

                                case InitRecorderResult.PathNotFound:
                                    {
                                        BBDialog dlg = BBDialog.Create(new BBDialogOptions
                                        {
                                            Caption = Properties.Resources.Recordings_Folder_Not_Found,
                                            Text = String.Format(Properties.Resources.Flashback_could_not_find_the_recordings_folder_p, app.recorderSettings.SavePath),
                                            Icon = BBMessageBoxIcon.Error
                                        });

                                        dlg.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
                                        {
                                            if (navigateAction == "fb://sendreport/")
                                            {
                                                dlg.ManualClose();
                                                Dispatcher.BeginInvoke((Action)(() =>
                                                {
                                                    OpenBugReport();
                                                }));
                                            }
                                            cancelAction = true;
                                        };

                                        dlg.ShowDialog();
                                        break;
                                    }

                                case InitRecorderResult.Win32Error:
                                    {
                                        BBDialog dlg = BBDialog.Create(new BBDialogOptions
                                        {
                                            Caption = Properties.Resources.Unable_to_start_recording,
                                            Text = Properties.Resources.Flashback_could_not_start_recording,
                                            Icon = BBMessageBoxIcon.Error
                                        });

                                        dlg.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
                                        {
                                            if (navigateAction == "fb://sendreport/")
                                            {
                                                dlg.ManualClose();
                                                Dispatcher.BeginInvoke((Action)(() =>
                                                {
                                                    OpenBugReport();
                                                }));
                                            }
                                            cancelAction = true;
                                        };

                                        dlg.ShowDialog();
                                        break;
                                    }

                                case InitRecorderResult.AccessDenied:
                                    // AccessDenied, FailedInit and NoVideoEncoder use a plain
                                    // message box with no report link. AlreadyRecording and
                                    // Undefined have no case and show nothing.
                                    BBDialog.Show(string.Format(Properties.Resources.Flashback_could_not_access_the_recordings_folder_p, app.recorderSettings.SavePath),
                                        Properties.Resources.Access_Denied, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                                    break;

                                case InitRecorderResult.FailedInit:
                                    BBDialog.Show(Properties.Resources.Unable_to_init_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                                    break;
                                case InitRecorderResult.NoVideoEncoder:
                                    BBDialog.Show(Properties.Resources.Unable_to_find_video_encoder, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                                    break;
                            }
                        }

                        curRecordInfo = null;

                        // Close the sidepanel
                        if (sidePanel != null)
                        {
                            sidePanel.DoClose();
                            sidePanel = null;
                        }

                        SetScheduledTaskStopRecording(false);
                    }
                    // The checks below each restore the main UI and put the frame back in normal,
                    // non-recording mode for one failure result.
                    if (t.Result == InitRecorderResult.AlreadyRecording)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                        return;
                    }
                    if (t.Result == InitRecorderResult.FileNotFound)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                        return;
                    }
                    if (t.Result == InitRecorderResult.PathNotFound)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                        return;
                    }
                    if (t.Result == InitRecorderResult.AccessDenied)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                        return;
                    }
                    if (t.Result == InitRecorderResult.Win32Error)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                        return;
                    }
                    // This branch has no return; it falls through to the Success check, which is
                    // false here. It also takes NoVideoEncoder and Undefined.
                    if (t.Result == InitRecorderResult.FailedInit || t.Result == InitRecorderResult.NoVideoEncoder || t.Result == InitRecorderResult.Undefined)
                    {
                        ShowMainUI(true);
                        if (regionFrame != null)
                        {
                            regionFrame.IsRecording = false;
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Normal);
                        }
                    }
                    if (t.Result == InitRecorderResult.Success)
                    {
                        // Settings are saved only once initialisation has succeeded, before
                        // capture starts.
                        app.recorderSettings.Save(false);
                        app.commonSettings.Save(false);

                        // When the webcam is recorded as its own track or a scheduled task drives
                        // the recording, the preview is stopped before StartRecording and reopened
                        // from the core webcam below.
                        if (IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null)
                            regionFrame.StopWebcamPreview(true);

                        // Short-circuit order matters: StartRecording is only tried for a start
                        // with no UI or when the countdown was not cancelled. Every other case,
                        // including a failed start or regionFrame.bRecording already set, goes to
                        // StopRecordingUI.
                        if ((noUI || proceed) && StartRecording() && !regionFrame.bRecording)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Starting recording.");

                            // The core webcam preview is skipped only for a scheduled recording
                            // that does not record a track per device.
                            if (IsVideoCaptureAsSeparateTrack || scheduledTaskRecording != null)
                            {
                                if (scheduledTaskRecording == null || app.recorderSettings.VideoCaptureTrackPerDevice)
                                    regionFrame.StartPreviewFromCoreWebcam();
                            }

                            // File watcher updates stay off while recording and are turned back on
                            // at the end of StopRecordingUI.
                            fileWatcherUpdateFile = false;

                            // Need to start the timer for the sidepanel
                            if (sidePanel != null)
                                sidePanel.StartTimer();

                            // The placeholder title from CreateNextRecordInfo is replaced only now
                            // that capture has begun.
                            curRecordInfo.Title = GetNextVideoTitle();

                            // We have to add the new file to the list here to be able to monitor the file size
                            app.recordsList.Files.Add(curRecordInfo);

                            // Auto trimming
                            if (app.recorderSettings.AutoTrimmingEnabled)
                                curRecordInfo.TrimLength = app.recorderSettings.AutoTrimmingMinutes * 60;

                            app.recordsList.Save(false);

                            UpdateTrayIcon();

                            if (app.recorderSettings.AutoTrimmingEnabled)
                            {
                                // Set up a second recorder in the background to speed up the display of the red recording icon.
                                pFBRecorderSecond = new TFBRecorderCore(pFBGlobalData);

                                // The second recorder gets its own record entry. It is initialised
                                // without being awaited, and a failed init clears nextRecordInfo,
                                // so StopRecordingUI then has no unused data to delete.
                                nextRecordInfo = CreateNextRecordInfo(null);

                                BBLog.Info(MethodBase.GetCurrentMethod(), "Init second recorder");

                                InitRecording(pFBRecorderSecond, nextRecordInfo).ContinueWith(task =>
                                {
                                    if (task.Result != InitRecorderResult.Success)
                                        nextRecordInfo = null;
                                }).ConfigureAwait(false);
                            }

                            // On success the frame switches to its recording toolbox and the main
                            // window is hidden again.
                            regionFrame.ExtendedRecordingUI();
                            ShowMainUI(false);
                            regionFrame.SetVisible(true);
                            regionFrame.SetMode(TRegionFrameMode.Toolbox);
                            // A full display recorded with HideToolbarFullscreen set shows no
                            // control panel; the tray, hotkeys and side panel still control it.
                            regionFrame.ShowControlPanel(!app.recorderSettings.HideToolbarFullscreen || (scheduledTaskRecording != null ? scheduledTaskRecording.RecordingAreaMode : app.recorderSettings.RecordingAreaMode) != FBRecordingAreaMode.Fullscreen);
                        }
                        else
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Stop recoriding at once");
                            // The record was never listed, so there is nothing to save for it.
                            curRecordInfo = null;
                            // This goes through the full stop path, including the side panel and
                            // webcam preview reset. The guard flag was already cleared in the
                            // continuation, so the call is not dropped.
                            StopRecordingUI();
                        }
                    }
                });
            });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Registers the blur items before the core starts. The stopwatch restarts only when the
        /// start succeeds; StopRecordingInternal is the counterpart that resets it and clears the
        /// items.
        /// </summary>
        private bool StartRecordingInternal()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            UpdateBlurItems(true);
            bool ret = pFBRecorder.StartRecording();
            if (ret)
                recordStopwatch.Restart();
            else
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, unable to start recording");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        /// <summary>
        /// A recorder that is already running gives false with no dialog. On a failed start the
        /// user sees an error box and crash stats do not enter the Recording state. UpdateUI runs
        /// in both cases.
        /// </summary>
        private bool StartRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (pFBRecorder.IsRecording())
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already recording");
                return false;
            }
            bool ret = StartRecordingInternal();
            if (ret)
            {
                app.crashStat.BeginState(FBRecorderState.Recording);
            }
            else
            {
                BBDialog.Show(FBRecorderUI.Properties.Resources.Unable_to_start_recording, FBRecorderUI.Properties.Resources.Error,
                    BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
            }
            UpdateUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }

        /// <summary>
        /// Stops the recording and finalises the file. deleteVideo discards it; otherwise the
        /// record is marked Saved, merged with any earlier parts of its sequence, cached and
        /// announced. stopOnTimeLimit only changes the stats and the notification. Shares the guard
        /// flag with StartRecordingUI, so a stop during a start is ignored.
        /// </summary>
        internal void StopRecordingUI(bool deleteVideo = false, bool stopOnTimeLimit = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            startStopRecordingInProcess = true;
            bRecordOnWakeup = false;

            StopRecording();

            // The spare recorder prepared for auto trimming is disposed, and the file data made
            // for its unused record entry is deleted.
            if (pFBRecorderSecond != null)
            {
                pFBRecorderSecond.Dispose();
                pFBRecorderSecond = null;
            }

            if (nextRecordInfo != null)
            {
                DeleteRecordingData(nextRecordInfo);
                nextRecordInfo = null;
            }
            UpdateTrayIcon();
            SetScheduledTaskStopRecording(true);

            // The panel is hidden now but closed later on the dispatcher. The queued action checks
            // for null again because the field may already be cleared by then.
            if (sidePanel != null)
                sidePanel.SetVisible(false);

            // While the window is closing, the main UI and webcam preview are not restored, but
            // the frame is still made visible below.
            if (!windowClosing)
            {
                ShowMainUI(true);

                if (IsVideoCaptureAsSeparateTrack || bRecordOnWakeup)
                {
                    regionFrame.StopWebcamPreview(false);
                    if (app.recorderSettings.VideoCaptureEnabled)
                        StartWebcamPreview();
                }
            }
            regionFrame.SetVisible(true);

            if (sidePanel != null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (sidePanel != null)
                    {
                        sidePanel.DoClose();
                    }
                    sidePanel = null;
                }));
            }

            bool mergeSucceeded = true;

            // With deleteVideo nothing is saved or merged; curRecordInfo is still cleared at the
            // end.
            if (deleteVideo)
            {
                DeleteCurrentRecording();
            }
            else
                if (curRecordInfo != null)
            {
                curRecordInfo.Status = FBRecordStatus.Saved;

                // Records sharing this record's SequenceId are sorted by CreationTime, so
                // sequence[0] is the earliest part. A single match means there is nothing to
                // merge.
                FBRecordInfo[] sequence = app.recordsList.Files.Where((x) => x.SequenceId == curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToArray();
                if (sequence.Count() > 1)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Sequence of {0} records, merge them", sequence.Count());
                    BBProgressDialogOptions progressDialogOptions = new BBProgressDialogOptions();
                    progressDialogOptions.Caption = Title;
                    progressDialogOptions.Text = FBRecorderUI.Properties.Resources.Finalising_recording_c;
                    progressDialogOptions.DisableCancel = true;
                    BBProgressDialog progressDialog = BBProgressDialog.Create(progressDialogOptions);
                    // EnsureHandle creates the window handle if it does not exist yet, so the
                    // merge always gets a valid handle.
                    App.MergeParams mergeParams = new App.MergeParams() { sequence = sequence, hWnd = new WindowInteropHelper(this).EnsureHandle() };
                    // The progress dialog is used only when CurrentSessionState is UserUnlock.
                    // Otherwise the merge runs directly on this thread with no dialog, and a
                    // failure is not reported to the user.
                    if (CurrentSessionState == PrideVex.SessionNotification.UserUnlock)
                    {
                        mergeSucceeded = progressDialog.ShowWithAsyncTask(app.MergeRecordings, mergeParams);
                    }
                    else
                    {
                        mergeSucceeded = app.MergeRecordings(null, mergeParams);
                    }
                    if (mergeSucceeded)
                    {
                        // After a merge the earliest record stands for the whole recording and is
                        // the one cached, saved and announced below.
                        curRecordInfo = sequence[0];
                        curRecordInfo.Status = FBRecordStatus.Saved;
                    }
                    else
                    if (CurrentSessionState == PrideVex.SessionNotification.UserUnlock)
                    {
                        BBDialog.Show(FBRecorderUI.Properties.Resources.Failed_merging_recordings, Title, BBMessageBoxButtons.Retry | BBMessageBoxButtons.Cancel, BBMessageBoxIcon.Error);
                    }
                }
                else
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Single recording");
                }

                // The record is flagged New, its cache and wave data are built from the file, and
                // the list is saved before the stats are sent.
                curRecordInfo.New = true;
                curRecordInfo.CreateCache();
                curRecordInfo.CreateWaveDataFromFile();
                app.recordsList.Save();
                UpdateNewVideosProps();

                CreateMovieStat(curRecordInfo, stopOnTimeLimit);
                app.fbStats.AddUsageStat(UsageStatAction.Record, "", 1);
                if (app.recorderSettings.VideoCaptureEnabled && app.recorderSettings.WebcamSizeMode == FBWebcamSizeMode.FullScreen)
                    app.fbStats.AddUsageStat(UsageStatAction.RecordWebcamFullscreen, "", 1);
            }

            // The list refresh and notifications need a successful merge and a file on disk, so a
            // deleted or failed recording produces none.
            if (mergeSucceeded && (curRecordInfo != null) && File.Exists(curRecordInfo.Path))
            {
                UpdateRecordsList();

                if (!windowClosing && (CurrentSessionState == PrideVex.SessionNotification.UserUnlock))
                {
                    ShowNotification(stopOnTimeLimit);
                }

                if (app.recorderSettings.ShowRecordNotification)
                {
                    // The popup is queued with BeginInvoke and opens only if the window is in the
                    // Normal state when the action runs.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (this.WindowState == WindowState.Normal)
                        {
                            popupVideosNewRecording.IsOpen = true;
                        }
                    }));
                }
            }

            // Resets the per-recording state and the guard flag, so the next start or stop is
            // accepted.
            curRecordInfo = null;
            fileWatcherUpdateFile = true;
            startStopRecordingInProcess = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the core recorder, then resets the stopwatch and clears the blur items that
        /// StartRecordingInternal registered.
        /// </summary>
        internal void StopRecordingInternal()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            pFBRecorder.StopRecording();
            recordStopwatch.Reset();
            ClearBlurItems();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
