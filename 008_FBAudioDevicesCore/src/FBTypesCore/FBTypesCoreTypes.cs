using System;

namespace FBTypesCore
{
    /// <summary>
    /// Unknown means "not chosen yet". Names used by different callers for the same engine are
    /// aliases.
    /// </summary>
    public enum TFBGraphicsManagerTypeCore : int
    {
        Unknown = 0,
        D3D9 = 1,
        Regular = 1,
        D3D10compatible = 2,
        D3D11 = 3,
        D3D11compatible = 3,
        GM_Direct3D11 = 3
    }

    public enum TFBCaptureModeCore : int
    {
        DisplayDuplication = 0,
        D3D2 = 0,
        GDI = 1,
        WGC = 2
    }

    /// <summary>
    /// None and Unknown both mean that no usable encoder was found.
    /// </summary>
    public enum TFBVideoEncoderTypeCore : int
    {
        None = 0,
        Unknown = 0,
        Microsoft = FBEngine.Devices.EncoderMicrosoft,
        x264 = FBEngine.Devices.EncoderX264,
        X264 = FBEngine.Devices.EncoderX264
    }

    public enum TFBBitrateQualityModeCore : int
    {
        QualityVBR = 0
    }

    /// <summary>
    /// The values are the engine's error codes.
    /// </summary>
    public enum TFBGlobalErrorCore : int
    {
        FRBnn_GE_FileNotFound = FBEngine.GlobalData.GE_FileNotFound,
        FRBnn_GE_PathNotFound = FBEngine.GlobalData.GE_PathNotFound,
        FRBnn_GE_AccessDenied = FBEngine.GlobalData.GE_AccessDenied,
        FRBnn_GE_Win32Error = FBEngine.GlobalData.GE_Win32Error,
        WebcamImageOverlay = FBEngine.GlobalData.GE_WebcamImageOverlay
    }

    public enum TFBVideoAudioExportTypeCore : int
    {
        fbMP4Type = 0,
        fbWMVType = 1,
        fbAVIType = 2,
        fbMKVType = 3
    }

    public delegate bool TMP4ToolsProgressorCallback(long i64Current, long i64Total);

    public class TVideoEncoderInfoCore
    {
        public string sName;
        public TFBVideoEncoderTypeCore FBVideoEncoderType;
        public bool bHardware;

        public override string ToString()
        {
            return this.bHardware ? this.sName + " (hardware)" : this.sName;
        }
    }

    public class TAudioEncoderInfoCore
    {
        public string sName;

        public override string ToString()
        {
            return this.sName;
        }
    }
}
