using System;

namespace BBAudioCore
{
    public enum BBAudioNotifyKind : int
    {
        bbanDeviceState = 0,
        bbanDeviceAdded = 1,
        bbanDeviceRemoved = 2
    }

    public enum BBAudioInfoType : int
    {
        AudioInputSource = 0,
        ASIO2 = 1
    }

    public class BBAudioNotifyEventArgs : EventArgs
    {
        public BBAudioNotifyKind Kind;
        public string DeviceId;

        public override string ToString()
        {
            return string.Format("{0} {1}", Kind, DeviceId);
        }
    }

    public class BBAudioLevelEventArgs : EventArgs
    {
        /// <summary>
        /// 0..1
        /// </summary>
        public double Level;
    }

    /// <summary>
    /// Watches the audio devices; Notify is raised when one is added, removed or changes state.
    /// The engine's device list does not change while the program runs, so nothing raises it here.
    /// </summary>
    public class BBAudio : IDisposable
    {
        public event EventHandler<BBAudioNotifyEventArgs> Notify;

        public void Dispose()
        {
            Notify = null;
        }
    }

    /// <summary>
    /// The level (0..1) of one audio source; setting it raises OnLevel when it changes.
    /// </summary>
    public class BBAudioInfo
    {
        private double dLevel = 1.0;

        public event EventHandler<BBAudioLevelEventArgs> OnLevel;

        public double Level
        {
            get { return dLevel; }
            set
            {
                if (dLevel == value)
                    return;
                dLevel = value;
                OnLevel?.Invoke(this, new BBAudioLevelEventArgs { Level = value });
            }
        }
    }
}

namespace BBAudioControls
{
    using BBAudioCore;

    /// <summary>
    /// The device a sound meter shows: the endpoint id (or ASIO driver name), its kind and, for
    /// ASIO, the left and right channel numbers.
    /// </summary>
    public class BBSoundMeterDevice
    {
        public string Name;
        public BBAudioInfoType Type;
        public int LeftChannel;
        public int RightChannel;
    }
}
