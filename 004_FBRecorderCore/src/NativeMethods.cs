/*
 * Turns the recorder's managed settings into the engine's records and passes a few calls through
 * to the engine. ToNative on the recorder settings flattens the encoder, audio, mouse cursor and
 * capture device settings into one FBEngine.RecorderSettings. For each nested list it calls the
 * device and filter overloads. Enums go over as their int values. Filter parameters and extended
 * parameters are copied into new dictionaries, so the record doesn't share those dictionaries with
 * the settings objects.
 */
using FBTypesCore;
using FBVideoCaptureDevices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FBRecorderCore
{
    /// <summary>
    /// Calls into the engine: enums go over as ints and the managed settings as the engine's
    /// plain records.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The graphics manager type is passed as its int value.
        /// </summary>
        public static bool AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore FBGraphicsManagerType)
        {
            return FBEngine.Engine.AreFeaturesOfGraphicsEngineSupported((int)FBGraphicsManagerType);
        }

        /// <summary>
        /// The previewer pointer goes to the engine as it is; the caller owns it and must keep it
        /// valid for the call.
        /// </summary>
        public static unsafe void DisplayFPS(TFBVideoCaptureDevicePreviewerD3D9* pPreviewer, bool bDisplayFPS)
        {
            FBEngine.Engine.PreviewDisplayFPS(pPreviewer, bDisplayFPS);
        }

        public static List<Dictionary<string, object>> ToNative(IEnumerable<TFBVideoFilterParametersCore> listFilters)
        {
            // Each filter becomes a copy of its parameter dictionary, in list order. ToList runs
            // this now, so later changes to a filter's dictionary don't reach the copy.
            return listFilters.Select(x => new Dictionary<string, object>(x.dictParameters)).ToList();
        }

        public static List<Dictionary<string, object>> ToNative(IEnumerable<TFBAudioFilterParametersCore> listFilters)
        {
            return listFilters.Select(x => new Dictionary<string, object>(x.dictParameters)).ToList();
        }

        /// <summary>
        /// Only the description's symbolic name is passed, not the whole description; the device's
        /// filters go through the video filter overload.
        /// </summary>
        public static FBEngine.CaptureDeviceSettings ToNative(TFBRecorderVideoCaptureDevice pDevice)
        {
            return new FBEngine.CaptureDeviceSettings
            {
                SymbolicName = pDevice.pFBVideoCaptureDeviceDescriptionCore.SymbolicName,
                StreamIndex = pDevice.i32StreamIndex,
                FormatIndex = pDevice.i32FormatIndex,
                LowLatency = pDevice.bLowLatency,
                ScreenVideoTrackIndexToDrawOn = pDevice.i32ScreenVideoTrackIndexToDrawOn,
                DrawAtX = pDevice.i32DrawAtX,
                DrawAtY = pDevice.i32DrawAtY,
                Filters = ToNative(pDevice.listFBVideoFilterParametersCore)
            };
        }

        /// <summary>
        /// s.FBVideoEncoderParametersCore and s.FBRecorderAudioSettingsCore are read without
        /// checks, so both must be set.
        /// </summary>
        public static FBEngine.RecorderSettings ToNative(TFBRecorderSettingsCore s)
        {
            TFBVideoEncoderParametersCore v = s.FBVideoEncoderParametersCore;
            TFBRecorderAudioSettingsCore a = s.FBRecorderAudioSettingsCore;
            // With no EncoderInfo the encoder type goes over as None's int value and the name as
            // null; a missing audio EncoderInfo also gives a null name. The frame rate is split
            // into a numerator and a denominator, e.g. (30000, 1001). The audio device, wave form
            // and capture device lists are each built as new lists here.
            return new FBEngine.RecorderSettings
            {
                RecordScreen = s.bRecordScreen,
                TrackPerVideoOutput = s.bCreateTrackPerVideoOutput,
                TrackPerAudioOutput = s.bCreateTrackPerAudioOutput,
                TrackPerVideoCaptureDevice = s.bCreateTrackPerVideoCaptureDevice,
                WriteRecoveryInfo = s.bWriteRecoveryInfo,
                CaptureMode = (int)s.FBCaptureModeCore,
                GraphicsEngine = (int)s.PreferableGraphicsEngineType,
                Filename = s.sRecordingFilename,
                RegionLeft = s.i32RegionLeft,
                RegionTop = s.i32RegionTop,
                RegionRight = s.i32RegionRight,
                RegionBottom = s.i32RegionBottom,
                ResizedWidth = s.i32ResizedRegionWidth,
                ResizedHeight = s.i32ResizedRegionHeight,
                FpsNum = v.tFPS.Item1,
                FpsDen = v.tFPS.Item2,
                EncoderType = v.EncoderInfo != null ? (int)v.EncoderInfo.FBVideoEncoderType : (int)TFBVideoEncoderTypeCore.None,
                EncoderName = v.EncoderInfo != null ? v.EncoderInfo.sName : null,
                QualityMode = (int)v.VideoBitrateQualityMode,
                Quality = v.i32QualityLevel_min_1_max_100,
                ExtendedParameters = new Dictionary<string, object>(v.ExtendedParameters),
                AudioEncoderName = a.FBAudioEncoderParametersCore.EncoderInfo != null ? a.FBAudioEncoderParametersCore.EncoderInfo.sName : null,
                AudioDevices = a.vecFBRecorderAudioDevices.Select(x => new FBEngine.AudioDeviceSettings { DeviceId = x.sDeviceId, Type = (int)x.FBAudioDeviceType, Filters = ToNative(x.listFBAudioFilterParametersCore) }).ToList(),
                WaveForms = a.vecWaveForms.Select(x => new FBEngine.WaveFormSettings { Filename = x.sFilename, EverySec = x.tEverySec }).ToList(),
                RecordMouseCursor = s.pMouseCursorCaptureParametersCore.bRecordMouseCursor,
                RecordMouseCursorAsTrack = s.pMouseCursorCaptureParametersCore.bRecordMouseCursorAsTrack,
                MouseCursorHighlightImageId = s.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId,
                CaptureDevices = s.listVideoCaptureDevices.Select(x => ToNative(x)).ToList()
            };
        }
    }
}
