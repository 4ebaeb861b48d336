using System;

namespace FBRecorderCore
{
    /// <summary>
    /// The names used by the test bench, its preview window and the recorder are aliases of one
    /// value each. The recorder stores Blur, Mask and Image in its settings and reads them back
    /// as 1, 5 and 3. There is no -1: the recorder stores -1 for "no background" itself.
    /// </summary>
    public enum TFBBackgroundTypesCore : int
    {
        Color = 0,
        TFBBackgroundTypesCore_BigDot = 0,
        Blur = 1,
        TFBBackgroundTypesCore_Dynamic = 1,
        Video = 2,
        TFBBackgroundTypesCore_Transient = 2,
        Picture = 3,
        Image = 3,
        FRBnn_BT_Image = 3,
        TFBBackgroundTypesCore_Original = 3,
        None = 4,
        Transparent = 5,
        Mask = 5,
        TFBBackgroundTypesCore_Mask = 5
    }

    /// <summary>
    /// Same values as TFBFlipTypeCore; both go into the flip filter's flip type.
    /// </summary>
    public enum TFBFlipTypesCore : int
    {
        None = 0,
        TFBFlipTypesCore_Normal = 0,
        Horizontal = 1,
        Horz = 1,
        TFBFlipTypesCore_Horizontal = 1,
        Vertical = 2,
        Vert = 2,
        TFBFlipTypesCore_Vertical = 2,
        Both = 3,
        TFBFlipTypesCore_Both = 3
    }

    public enum TFBFlipTypeCore : int
    {
        FRBnn_FT_None = 0,
        FRBnn_FT_Horizontal = 1,
        FRBnn_FT_Vertical = 2,
        FRBnn_FT_Both = 3
    }

    public enum TFBAudioDeviceTypeCore : int
    {
        Render = FBEngine.Devices.AudioRender,
        MMDevice = FBEngine.Devices.AudioMMDevice,
        ASIODevice = 2,
        adtAsio = 2,
        BBAudioDeviceTypeASIO2 = 2
    }

    public enum TVideoCaptureProviderCore : int
    {
        FB_MediaFoundation = FBEngine.Devices.ProviderMediaFoundation,
        FB_DirectShow = 1
    }

    public enum TMouseInputTypesCore : int
    {
        LClick = 0,
        LeftMouseButton = 0,
        RClick = 1,
        RightMouseButton = 1
    }

    public enum TFBProviderTypeCore : int
    {
        ONNX = 0,
        FRBnn_PT_ONNX = 0,
        OpenVINO = 1,
        FRBnn_PT_OpenVINO = 1,
        MklDnn = 2,
        FRBnn_PT_MklDnn = 2
    }

    public enum TFBSubProviderTypeCore : int
    {
        MT_4x_CPU = 0,
        FBSubProviderType_CPU = 0,
        Intel_OpenCL_GPU = 1,
        Intel_OpenCL_iGPU = 2,
        Inte_OpenCL_FP16_GPU = 3,
        DirectML = 4,
        NVidiaCUDA = 5,
        NVidiaTensorRT = 6,
        None = 7
    }

    public enum TGaussianBlurSigmaCore : int
    {
        Sigma11 = 0,
        Sigma21 = 1,
        Sigma51 = 2,
        Sigma81 = 3,
        Sigma151 = 4,
        OpenCVDefault = 5,
        Overall = 6,
        PerMaskPart = 7,
        PerMaskPartFixed = 8,
        NotUsed = 9
    }

    public enum TBackgroundBlurEffectCore : int
    {
        MedianBlur = 0,
        GaussianBlur = 1,
        BoxBlur = 2
    }

    /// <summary>
    /// -1 means "not tested yet".
    /// </summary>
    public enum TMklDnnBackgroundRemovalCPUTypeCore : int
    {
        FRBnn_MBnnRCPU_None = -1,
        FRBnn_MBnnRCPU_Generic = 0
    }

    /// <summary>
    /// The video filter ids: resize 2, background separation 5, flip 7, face following 8, crop 9.
    /// </summary>
    public enum TFBVideoFilterIDCore : int
    {
        FRBnn_VF_BoxBlur = 4,
        FRBnn_VF_BackgroundSeparation = 5,
        FRBnn_VF_Flip = 7,
        FRBnn_VF_Crop = 9
    }

    /// <summary>
    /// The audio filter ids: noise reduction 1, volume 2, RNN noise reduction 3.
    /// </summary>
    public enum AudioFilterIdentifierCore : int
    {
        Volume = 2,
        NoiseReduction = 3
    }

    public enum TFBNNModelNameIDCore : int
    {
        FBR21VideoThreshold512Model = 0,
        Retina_05_100 = 1,
        FBR21VideoThreshold512ModelOpenVINOInt8 = 2,
        FBR21VideoThreshold512ModelOpenVINOInt64 = 3,
        FBR21VideoThreshold512ModelOpenVINOInt32 = 4,
        FBR21VideoThreshold512ModelOpenVINO64 = 5,
        FBR21VideoThreshold512ModelOpenVINO32 = 6,
        MODNet = 7,
        FBNNModelName_ModNet = 7,
        FaceMask = 8,
        FRBnnID_UNet512_2accs_2022_06_14_15_13_20 = 9,
        FRBnnID_UNet512_2accs_2022_06_14_15_49_46 = 10,
        FRBnnID_UNet512_2accs_2022_06_14_16_35_09 = 11,
        FRBnnID_UNet512_2accs_2022_06_14_18_47_17 = 12,
        FRBnnID_UNet512_2accs_2022_07_23_18_26_32 = 13,
        FRBnnID_HRResNet101_2021_05_25_11_52_08 = 14,
        Segment10MParsing512x512 = 15,
        Segment10MPortrait128x128 = 16,
        Segment10MPortrait128x128_fp16 = 17,
        Segment10MPortrait160x160 = 18,
        Segment10MPortrait224x224 = 19,
        Segment10MPortraitLandscape224x224 = 20,
        Segment10MPortraitLandscape320x320 = 21,
        Matting100M1920x1080 = 22
    }

    public enum FBLicenseStatus : int
    {
        Full = 1
    }
}
