// Stand-in for the native engine's device and encoder enumeration (display outputs, audio
// endpoints, capture devices, H.264 and AAC encoders). The display list comes from the screens
// on Windows, or is one 1920x1080 display elsewhere; the rest is one of each kind.
using System;
using System.Collections.Generic;

namespace FBEngine
{
    public class DisplayOutput
    {
        public string Name;
        public string FriendlyName;
        public bool Primary;
        public int Left, Top, Right, Bottom;
    }

    public class AudioEndpoint
    {
        public string DeviceId;
        public string Name;
        public int Type;
        public bool Default;
        public int VolumePercents;
    }

    public class CaptureFormat
    {
        public int Width;
        public int Height;
        public int FpsNum;
        public int FpsDen;
        public string Subtype;
        public string AMFormatType;
    }

    public class CaptureDevice
    {
        public string FriendlyName;
        public string SymbolicName;
        public int Provider;
        public List<List<CaptureFormat>> Streams = new List<List<CaptureFormat>>();
    }

    public class EncoderInfo
    {
        public string Name;
        public int Type;
        public bool Hardware;
    }

    public static class Devices
    {
        public const int AudioRender = 0;
        public const int AudioMMDevice = 1;
        public const int ProviderMediaFoundation = 0;
        public const int EncoderMicrosoft = 1;
        public const int EncoderX264 = 2;

        public static List<DisplayOutput> EnumerateDisplayOutputs()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return EnumerateScreens();
            List<DisplayOutput> list = new List<DisplayOutput>();
            list.Add(new DisplayOutput { Name = "\\\\.\\DISPLAY1", FriendlyName = "Display 1920x1080", Primary = true, Left = 0, Top = 0, Right = 1920, Bottom = 1080 });
            return list;
        }

        private static List<DisplayOutput> EnumerateScreens()
        {
            List<DisplayOutput> list = new List<DisplayOutput>();
            foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens)
            {
                list.Add(new DisplayOutput { Name = s.DeviceName, FriendlyName = string.Format("Display {0}x{1}", s.Bounds.Width, s.Bounds.Height), Primary = s.Primary, Left = s.Bounds.Left, Top = s.Bounds.Top, Right = s.Bounds.Right, Bottom = s.Bounds.Bottom });
            }
            return list;
        }

        public static List<AudioEndpoint> EnumerateAudioEndpoints()
        {
            // This stub always returns one fixed speaker and one fixed microphone, both default at
            // 100 percent, whatever audio hardware is present. An enumeration of the real
            // endpoints would list the system's devices instead.
            List<AudioEndpoint> list = new List<AudioEndpoint>();
            list.Add(new AudioEndpoint { DeviceId = "render-0", Name = "Speakers", Type = AudioRender, Default = true, VolumePercents = 100 });
            list.Add(new AudioEndpoint { DeviceId = "capture-0", Name = "Microphone", Type = AudioMMDevice, Default = true, VolumePercents = 100 });
            return list;
        }

        public static List<CaptureDevice> EnumerateCaptureDevices()
        {
            CaptureDevice d = new CaptureDevice { FriendlyName = "Webcam", SymbolicName = "webcam-0", Provider = ProviderMediaFoundation };
            List<CaptureFormat> listFormats = new List<CaptureFormat>();
            listFormats.Add(new CaptureFormat { Width = 640, Height = 480, FpsNum = 30, FpsDen = 1, Subtype = "YUY2", AMFormatType = "VideoInfo2" });
            listFormats.Add(new CaptureFormat { Width = 1280, Height = 720, FpsNum = 30, FpsDen = 1, Subtype = "MJPG", AMFormatType = "VideoInfo2" });
            d.Streams.Add(listFormats);
            List<CaptureDevice> list = new List<CaptureDevice>();
            list.Add(d);
            return list;
        }

        public static CaptureDevice FindCaptureDevice(string sSymbolicName)
        {
            return EnumerateCaptureDevices().Find(x => x.SymbolicName == sSymbolicName);
        }

        /// <summary>
        /// The one encoder is managed code and needs no test, so bTestEncoders changes nothing.
        /// </summary>
        public static List<EncoderInfo> EnumerateH264Encoders(bool bTestEncoders)
        {
            List<EncoderInfo> list = new List<EncoderInfo>();
            list.Add(new EncoderInfo { Name = "H.264 software encoder", Type = EncoderMicrosoft, Hardware = false });
            return list;
        }

        public static List<EncoderInfo> EnumerateAACEncoders()
        {
            List<EncoderInfo> list = new List<EncoderInfo>();
            list.Add(new EncoderInfo { Name = "AAC software encoder", Type = 0, Hardware = false });
            return list;
        }
    }
}
