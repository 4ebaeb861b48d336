/*
 * Plain data classes that together describe one recording: the encoders, audio devices and
 * waveform outputs, mouse cursor capture, capture devices with their filters, and the screen
 * region. TFBRecorderSettingsCore is the root and creates its nested settings objects and lists
 * with the instance, so on a new instance they are not null. Two static helpers ask
 * FBEngine.Devices for H.264 and AAC encoders and copy them into the core info types.
 * GetPreferredH264EncoderFromArray then chooses one from such an array using the type, name and
 * hardware flag the settings stored.
 */
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;

namespace FBRecorderCore
{
    /// <summary>
    /// Holds one video filter's settings as a loose string-to-object map whose key spellings are
    /// the constants below. Values are stored as object, so a reader must cast each one back to the
    /// type that was put in.
    /// </summary>
    public class TFBVideoFilterParametersCore
    {
        public const string key_video_filter_id_core = "video_filter_id";
        public const string key_dst_format_core = "dst_format";
        public const string key_dst_width_core = "dst_width";
        public const string key_dst_height_core = "dst_height";
        public const string key_flip_type_core = "flip_type";
        public const string key_crop_x_core = "crop_x";
        public const string key_crop_y_core = "crop_y";
        public const string key_crop_width_core = "crop_width";
        public const string key_crop_height_core = "crop_height";
        public const string key_nn_paths_core = "nn_paths";
        public const string key_nn_models_path_core = "nn_models_path";
        public const string key_nn_provider_type_core = "nn_provider_type";
        public const string key_nn_subprovider_type_core = "nn_subprovider_type";
        public const string key_nn_video_adapter_index_core = "nn_video_adapter_index";
        public const string key_nn_model_name_id_core = "nn_model_name_id";
        public const string key_nn_inference_every_nth_frame_core = "nn_inference_every_nth_frame";
        public const string key_onnx_mask_threshold_core = "onnx_mask_threshold";
        public const string key_onnx_mask_image_id_core = "onnx_mask_image_id";
        public const string key_mask_kernel_size_core = "mask_kernel_size";
        public const string key_background_type_core = "background_type";
        public const string key_background_image_id_core = "background_image_id";
        public const string key_background_color_core = "background_color";
        public const string key_background_blur_effect_core = "background_blur_effect";
        public const string key_blur_iterations_core = "blur_iterations";
        public const string key_gaussian_blur_sigma_core = "gaussian_blur_sigma";
        public const string key_blur_kernel_size_core = "blur_kernel_size";
        public const string key_blur_mask_core = "blur_mask";
        public const string key_MklDnnBackgroundRemovalCPUType_core = "MklDnnBackgroundRemovalCPUType";

        public IDictionary<string, object> dictParameters = new Dictionary<string, object>();
    }

    /// <summary>
    /// Uses the same scheme for an audio filter: a string-keyed map whose key spellings are the
    /// constants below.
    /// </summary>
    public class TFBAudioFilterParametersCore
    {
        public const string key_audio_filter_id_core = "audio_filter_id";
        public const string key_volume_level_percents_core = "volume_level_percents";
        public const string key_denoise_rnn_model_core = "denoise_rnn_model";
        public const string key_noise_reduction_rate_core = "noise_reduction_rate";

        public IDictionary<string, object> dictParameters = new Dictionary<string, object>();
    }

    public class TFBVideoEncoderParametersCore
    {
        public const string key_x264exe_path_core = "x264exe_path";

        /// <summary>
        /// Frame rate as a numerator and denominator pair, the same form EnumerateFormats uses for
        /// MF_MT_FRAME_RATE; the default 30/1 is 30 fps.
        /// </summary>
        public Tuple<long, long> tFPS = new Tuple<long, long>(30, 1);
        public TVideoEncoderInfoCore EncoderInfo;
        public Dictionary<string, object> ExtendedParameters = new Dictionary<string, object>();
        public TFBBitrateQualityModeCore VideoBitrateQualityMode = TFBBitrateQualityModeCore.QualityVBR;
        public int i32QualityLevel_min_1_max_100 = 100;

        public static TVideoEncoderInfoCore[] EnumerateH264Encoders(bool bTestEncoders)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Asks the engine for its H.264 encoders, passing bTestEncoders through, and copies
            // the name, type and hardware flag of each. The enum cast keeps the engine's numeric
            // type value, so the mapping holds only while both enums number their members alike.
            TVideoEncoderInfoCore[] arrResult = FBEngine.Devices.EnumerateH264Encoders(bTestEncoders).Select(x => new TVideoEncoderInfoCore { sName = x.Name, FBVideoEncoderType = (TFBVideoEncoderTypeCore)x.Type, bHardware = x.Hardware }).ToArray();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} encoders", arrResult.Length);
            return arrResult;
        }

        /// <summary>
        /// Picks the encoder the settings name (type, name and hardware flag); failing that the
        /// first one of the wanted type, then the first software Microsoft encoder, then any.
        /// x264 is skipped when its executable is missing. Returns null for an empty choice.
        /// </summary>
        public static TVideoEncoderInfoCore GetPreferredH264EncoderFromArray(TVideoEncoderInfoCore[] arrEncoders, TFBVideoEncoderTypeCore FBVideoEncoderType, string sName, bool bHardware, bool bX264Exists)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Drops None entries, and drops x264 unless its executable exists. Example: [x264,
            // hardware Microsoft] with bX264Exists false and x264 wanted leaves only the hardware
            // Microsoft encoder. The exact and type-only steps then miss, and the
            // software-Microsoft step misses too, so the last step returns that hardware encoder.
            IEnumerable<TVideoEncoderInfoCore> usable = arrEncoders.Where(x => x.FBVideoEncoderType != TFBVideoEncoderTypeCore.None && (bX264Exists || x.FBVideoEncoderType != TFBVideoEncoderTypeCore.x264));
            // An exact match needs type, name and hardware flag together. Each later fallback
            // loosens this and searches only the filtered set.
            TVideoEncoderInfoCore pResult = usable.FirstOrDefault(x => x.FBVideoEncoderType == FBVideoEncoderType && x.sName == sName && x.bHardware == bHardware);
            if (pResult == null)
                pResult = usable.FirstOrDefault(x => x.FBVideoEncoderType == FBVideoEncoderType);
            if (pResult == null)
                pResult = usable.FirstOrDefault(x => x.FBVideoEncoderType == TFBVideoEncoderTypeCore.Microsoft && !x.bHardware);
            if (pResult == null)
                pResult = usable.FirstOrDefault();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", pResult);
            return pResult;
        }
    }

    public class TFBAudioEncoderParametersCore
    {
        public TAudioEncoderInfoCore EncoderInfo;

        public static TAudioEncoderInfoCore[] EnumerateAACEncoders()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Only the name is copied for each AAC encoder.
            TAudioEncoderInfoCore[] arrResult = FBEngine.Devices.EnumerateAACEncoders().Select(x => new TAudioEncoderInfoCore { sName = x.Name }).ToArray();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} encoders", arrResult.Length);
            return arrResult;
        }
    }

    public class TWaveFormCore
    {
        public string sFilename;
        /// <summary>
        /// Seconds of audio per waveform value.
        /// </summary>
        public double tEverySec;
    }

    public class TFBRecorderAudioSettingsCore
    {
        public TFBAudioEncoderParametersCore FBAudioEncoderParametersCore = new TFBAudioEncoderParametersCore();
        public List<TFBAudioDeviceDescriptionCore> vecFBRecorderAudioDevices = new List<TFBAudioDeviceDescriptionCore>();
        public List<TWaveFormCore> vecWaveForms = new List<TWaveFormCore>();
    }

    public class TFBMouseCursorCaptureParametersCore
    {
        public bool bRecordMouseCursor;
        public bool bRecordMouseCursorAsTrack;
        public bool bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive;
        /// <summary>
        /// -1 means no highlight image.
        /// </summary>
        public int i32MouseCursorHighlightImageId = -1;
        public int i32MouseClickHighlightImageDelayMs;
        /// <summary>
        /// Maps each mouse input type to a list of highlight image ids. It starts empty, so no type
        /// has images until an entry is added.
        /// </summary>
        public Dictionary<TMouseInputTypesCore, List<int>> dictMouseClickHighlightImagesIds = new Dictionary<TMouseInputTypesCore, List<int>>();
    }

    /// <summary>
    /// One capture device chosen for recording: which stream and format of it to use, the screen
    /// video track and position it is drawn at, its wanted frame rate and its video filter chain.
    /// </summary>
    public class TFBRecorderVideoCaptureDevice
    {
        public TFBVideoCaptureDeviceDescriptionCore pFBVideoCaptureDeviceDescriptionCore;
        public int i32StreamIndex;
        public int i32FormatIndex;
        public bool bLowLatency;
        public int i32ScreenVideoTrackIndexToDrawOn;
        public int i32DrawAtX;
        public int i32DrawAtY;
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public Tuple<long, long> rDesiredFPS;
        public List<TFBVideoFilterParametersCore> listFBVideoFilterParametersCore = new List<TFBVideoFilterParametersCore>();

        /// <summary>
        /// Sets only the device and its stream, format and latency choice. The track index and draw
        /// position stay 0 and the filter list starts empty.
        /// </summary>
        public TFBRecorderVideoCaptureDevice(TFBVideoCaptureDeviceDescriptionCore pFBVideoCaptureDeviceDescriptionCore, int i32StreamIndex, int i32FormatIndex, bool bLowLatency)
        {
            this.pFBVideoCaptureDeviceDescriptionCore = pFBVideoCaptureDeviceDescriptionCore;
            this.i32StreamIndex = i32StreamIndex;
            this.i32FormatIndex = i32FormatIndex;
            this.bLowLatency = bLowLatency;
        }
    }

    /// <summary>
    /// Root of one recording's settings. Strings stay null and region values stay 0 until they are
    /// set.
    /// </summary>
    public class TFBRecorderSettingsCore
    {
        public bool bRecordScreen;
        public bool bCreateTrackPerVideoOutput;
        public bool bCreateTrackPerAudioOutput;
        public bool bCreateTrackPerVideoCaptureDevice;
        public bool bWriteRecoveryInfo;
        public TFBCaptureModeCore FBCaptureModeCore;
        public TFBGraphicsManagerTypeCore PreferableGraphicsEngineType;
        public string sRecordingFilename;
        public int i32RegionLeft;
        public int i32RegionTop;
        public int i32RegionRight;
        public int i32RegionBottom;
        /// <summary>
        /// 0 means the region is recorded at its own size.
        /// </summary>
        public int i32ResizedRegionWidth;
        public int i32ResizedRegionHeight;
        public TFBVideoEncoderParametersCore FBVideoEncoderParametersCore = new TFBVideoEncoderParametersCore();
        public TFBRecorderAudioSettingsCore FBRecorderAudioSettingsCore = new TFBRecorderAudioSettingsCore();
        public TFBMouseCursorCaptureParametersCore pMouseCursorCaptureParametersCore = new TFBMouseCursorCaptureParametersCore();
        public List<TFBRecorderVideoCaptureDevice> listVideoCaptureDevices = new List<TFBRecorderVideoCaptureDevice>();
    }
}
