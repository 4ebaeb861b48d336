/*
 * Connects a WPF window's native message loop to recorder events. The constructor forces the
 * window handle to exist, hooks WndProc into it and registers that handle for session change and
 * video device interface notifications. Hotkeys are registered on the same handle through
 * RegisterHotkey. WndProc maps the incoming Windows messages to SessionChanged, DisplayChanged,
 * HotkeyPressed and VideoCaptureDeviceNotification, raised on the window's thread. When the window
 * closes, the session registration, the device registration and the hook are removed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using BBCustomControlsNew;
using BBLogLibraryCore;
using PrideVex;

namespace FBRecorderUI
{
    public class VideoCaptureDeviceNotificationEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Hooks the window procedure of a window and turns the messages the recorder follows into
    /// events: session lock/unlock, display changes, global hotkeys and video capture devices
    /// plugged in or out.
    /// </summary>
    public class WndProcUtil
    {
        const int WM_DISPLAYCHANGE = 0x007E;
        const int WM_DEVICECHANGE = 0x0219;
        const int WM_WTSSESSION_CHANGE = 0x02B1;
        const int WM_HOTKEY = 0x0312;

        const int WTS_SESSION_LOCK = 0x7;
        const int WTS_SESSION_UNLOCK = 0x8;
        const int NOTIFY_FOR_THIS_SESSION = 0;

        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        const uint MOD_NOREPEAT = 0x4000;

        // KSCATEGORY_VIDEO: the device interface class of video capture devices.
        static readonly Guid KSCATEGORY_VIDEO = new Guid("6994AD05-93EF-11D0-A3CC-00A0C9223196");

        /// <summary>
        /// Mirrors the native device interface broadcast layout: size, type and reserved are ints
        /// at offsets 0, 4 and 8, followed by the 16-byte class GUID. dbcc_name holds only the
        /// first character of a variable-length name; it is never set, so for this filter it stays
        /// 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE notificationFilter, int flags);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// The window handle that every registration and every hotkey call uses.
        /// </summary>
        private IntPtr hwnd;
        private HwndSource hwndSource;
        /// <summary>
        /// Holds the handle from RegisterDeviceNotification, or IntPtr.Zero when registration
        /// failed; Window_Closed unregisters it only when it is non-zero.
        /// </summary>
        private IntPtr deviceNotification;

        public event EventHandler<SessionNotificationEventArgs> SessionChanged;
        public event EventHandler DisplayChanged;
        public event EventHandler<HotkeyEventArgs> HotkeyPressed;
        public event EventHandler<VideoCaptureDeviceNotificationEventArgs> VideoCaptureDeviceNotification;

        public WndProcUtil(Window window)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The window may not be shown yet, so its handle is created here: hotkeys are
            // registered right after this.
            hwnd = new WindowInteropHelper(window).EnsureHandle();
            // FromHwnd returns the HwndSource that WPF made for this window, so the hook sees the
            // same messages as the window itself.
            hwndSource = HwndSource.FromHwnd(hwnd);
            hwndSource.AddHook(WndProc);

            // Failures are logged but not thrown. The other notifications and the hotkeys still
            // work without session events.
            if (!WTSRegisterSessionNotification(hwnd, NOTIFY_FOR_THIS_SESSION))
                BBLog.Warning(MethodBase.GetCurrentMethod(), "WTSRegisterSessionNotification failed: {0}", Marshal.GetLastWin32Error());

            var filter = new DEV_BROADCAST_DEVICEINTERFACE();
            // Marshal.SizeOf gives the padded sequential layout: 4+4+4+16+2 = 30 bytes, rounded up
            // to 32 for 4-byte alignment. The filter carries its own size in its first field.
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = KSCATEGORY_VIDEO;
            deviceNotification = RegisterDeviceNotification(hwnd, ref filter, DEVICE_NOTIFY_WINDOW_HANDLE);
            if (deviceNotification == IntPtr.Zero)
                BBLog.Warning(MethodBase.GetCurrentMethod(), "RegisterDeviceNotification failed: {0}", Marshal.GetLastWin32Error());

            // Cleanup is tied to the window's Closed event rather than to a separate call on this
            // class.
            window.Closed += Window_Closed;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The results of these unregister calls are not checked.
            WTSUnRegisterSessionNotification(hwnd);
            if (deviceNotification != IntPtr.Zero)
                UnregisterDeviceNotification(deviceNotification);
            hwndSource.RemoveHook(WndProc);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void RegisterHotkey(int id, BBKeyGesture gesture)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}", id);
            // ModifierKeys Alt, Control, Shift and Windows have the values of MOD_ALT, MOD_CONTROL,
            // MOD_SHIFT and MOD_WIN.
            if (!RegisterHotKey(hwnd, id, (uint)gesture.Modifiers | (gesture.NoRepeat ? MOD_NOREPEAT : 0), (uint)gesture.VKey))
                BBLog.Warning(MethodBase.GetCurrentMethod(), "RegisterHotKey failed: {0}", Marshal.GetLastWin32Error());
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UnregisterHotkey(int id)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, id: {0}", id);
            // The result is ignored, so an id that was never registered passes silently.
            UnregisterHotKey(hwnd, id);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Every message returns IntPtr.Zero. Only WM_HOTKEY marks the message as handled, so all
        /// the others still reach the window's own processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_WTSSESSION_CHANGE:
                    // wParam carries the session event code. Only lock and unlock raise
                    // SessionChanged; any other code is ignored.
                    switch (wParam.ToInt32())
                    {
                        case WTS_SESSION_LOCK:
                            SessionChanged?.Invoke(this, new SessionNotificationEventArgs(SessionNotification.Lock));
                            break;
                        case WTS_SESSION_UNLOCK:
                            SessionChanged?.Invoke(this, new SessionNotificationEventArgs(SessionNotification.Unlock));
                            break;
                    }
                    break;
                case WM_DISPLAYCHANGE:
                    DisplayChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case WM_HOTKEY:
                    // wParam is the id that was passed to RegisterHotkey, so handlers tell hotkeys
                    // apart by it.
                    HotkeyPressed?.Invoke(this, new HotkeyEventArgs(wParam.ToInt32()));
                    handled = true;
                    break;
                case WM_DEVICECHANGE:
                    // Only device arrival and completed removal are reported; other device change
                    // codes fall through. For these two codes, lParam points to a broadcast header
                    // whose int at offset 4 is the device type, the same position as
                    // dbcc_devicetype in the struct above.
                    if (wParam.ToInt32() == DBT_DEVICEARRIVAL || wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
                    {
                        // Only video capture interfaces were registered, but other broadcasts
                        // (volumes, ports) come here too.
                        if (lParam != IntPtr.Zero && Marshal.ReadInt32(lParam, 4) == DBT_DEVTYP_DEVICEINTERFACE)
                            VideoCaptureDeviceNotification?.Invoke(this, new VideoCaptureDeviceNotificationEventArgs());
                    }
                    break;
            }
            return IntPtr.Zero;
        }
    }
}
