using System;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using BBAudioControls;
using BBAudioCore;
using BBLogLibraryCore;
using FBRecorderCore;

namespace FBRecorderUI
{
    /// <summary>
    /// The microphone meter of the main window: a bar that shows the level (0..1) of the device it
    /// is given. A new device gets a new AudioInfo, whose level starts at the endpoint's volume
    /// (ASIO devices start at full level, their callers set it).
    /// </summary>
    public class BBSoundMeter : ProgressBar, IDisposable
    {
        private BBSoundMeterDevice device;

        public BBAudioInfo AudioInfo { get; private set; } = new BBAudioInfo();

        public BBSoundMeter()
        {
            Minimum = 0;
            Maximum = 1;
            Value = 0;
        }

        public BBSoundMeterDevice Device
        {
            get { return device; }
            set
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, device: {0}", value != null ? value.Name : "none");

                device = value;
                AudioInfo = new BBAudioInfo();
                if (device != null && device.Type == BBAudioInfoType.AudioInputSource)
                {
                    var endpoint = TFBRecorderCore.EnumerateAudioOutputs().FirstOrDefault(x => x.sDeviceId == device.Name);
                    if (endpoint != null)
                        AudioInfo.Level = endpoint.i32AudioEndpointVolumeLevelPercents / 100.0;
                }
                AudioInfo.OnLevel += (s, e) => Dispatcher.BeginInvoke((Action)(() => { Value = device != null ? e.Level : 0; }));
                Value = device != null ? AudioInfo.Level : 0;

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            }
        }

        public void Dispose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Device = null;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}
