/*
 * Static helpers that wrap .NET and Win32 calls for the programs: they read the app version, open
 * a link, check an email's shape, convert between screen pixels and WPF units by a monitor's DPI,
 * and handle windows, the cursor, files, the clipboard, temporary paths, memory, sleep, shutdown
 * and key masking. The two conversions share GetScreenScale, which falls back to a scale of 1.0
 * when the DPI can't be read. Deleting a file and copying to the clipboard turn any exception into
 * false. The class holds no state, so the methods can be called in any order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;

namespace PrideVex
{
    /// <summary>
    /// Small helpers shared by the programs: version, web, files, clipboard, screen and power.
    /// </summary>
    public static class BBUtils
    {
        /// <summary>
        /// Sequential layout makes this match the two-int point that GetCursorPos fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct POINT
        {
            public int X;
            public int Y;
        }

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        static extern bool GetCursorPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        static extern IntPtr MonitorFromRect(ref RECT lprc, uint dwFlags);

        [DllImport("shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        [DllImport("powrprof.dll", EntryPoint = "SetSuspendState")]
        static extern bool win32SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

        /// <summary>
        /// Holds edges, not a width and height, in the sequential layout MonitorFromRect reads
        /// through its reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        public static string GetApplicationVersion()
        {
            // When GetEntryAssembly returns null, the version of this library's own assembly is
            // used instead.
            var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return asm.GetName().Version.ToString();
        }

        public static void NavigateWeb(string url)
        {
            try
            {
                // UseShellExecute lets the shell open the url with its default handler; a failure
                // to start is swallowed, so the caller learns nothing of it.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        /// <summary>
        /// Scales a rectangle in the pixels of a screen to WPF units by the screen's DPI.
        /// </summary>
        public static Rect PixelsToWPF(System.Windows.Forms.Screen screen, Rect rect)
        {
            double scale = GetScreenScale(screen);
            // Example: on a 144 DPI screen the scale is 1.5, so a rectangle 300 pixels wide
            // becomes 200 units wide.
            return new Rect(rect.X / scale, rect.Y / scale, rect.Width / scale, rect.Height / scale);
        }

        public static Rect WPFToPixels(System.Windows.Forms.Screen screen, Rect rect)
        {
            double scale = GetScreenScale(screen);
            // The inverse of PixelsToWPF: at scale 1.5, 200 units become 300 pixels.
            return new Rect(rect.X * scale, rect.Y * scale, rect.Width * scale, rect.Height * scale);
        }

        static double GetScreenScale(System.Windows.Forms.Screen screen)
        {
            var rc = new RECT { Left = screen.Bounds.Left, Top = screen.Bounds.Top, Right = screen.Bounds.Right, Bottom = screen.Bounds.Bottom };
            uint dpiX, dpiY;

            try
            {
                // The scale is the horizontal DPI over 96, so 96 DPI gives 1.0 and 120 DPI gives
                // 1.25. A failing result, a zero DPI or any exception from these calls falls
                // through to 1.0.
                if (GetDpiForMonitor(MonitorFromRect(ref rc, 2), 0, out dpiX, out dpiY) == 0 && dpiX > 0)
                    return dpiX / 96.0;
            }
            catch (Exception)
            {
            }

            return 1.0;
        }

        public static void ShowWindow(IntPtr hwnd, uint nCmdShow)
        {
            // The cast to int makes this call bind to the extern; without it, it would bind to
            // this method and recurse.
            ShowWindow(hwnd, (int)nCmdShow);
        }

        public static bool win32SetForegroundWindow(IntPtr hwnd)
        {
            return SetForegroundWindow(hwnd);
        }

        public static bool win32AllowSetForegroundWindow(int processId)
        {
            return AllowSetForegroundWindow(processId);
        }

        public static System.Drawing.Point GetMousePosition()
        {
            POINT pt;
            GetCursorPos(out pt);
            return new System.Drawing.Point(pt.X, pt.Y);
        }

        public static bool TryDeleteFile(string path)
        {
            try
            {
                // A missing file counts as deleted, since File.Delete doesn't throw for it; a file
                // in use or a bad path gives false.
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool TryCopyToClipboard(string text)
        {
            try
            {
                // Any exception, such as an empty text or a clipboard held elsewhere, gives false.
                System.Windows.Forms.Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A new path in the temporary folder with the file name and extension of srcPath.
        /// </summary>
        public static string GetTempFile(string srcPath)
        {
            // Every call makes a new folder named by a GUID in 32 hex digits, so copies with the
            // same file name don't collide. Only the folder is created, not the file.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Path.GetFileName(srcPath));
        }

        public static ulong GetTotalPhysicalMemory()
        {
            // The size is in bytes.
            return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
        }

        public static void SetSuspendState(bool hibernate, bool force, bool disableWake)
        {
            win32SetSuspendState(hibernate, force, disableWake);
        }

        public static void ShutdownPC()
        {
            Process.Start(new ProcessStartInfo("shutdown", "/s /t 0") { CreateNoWindow = true, UseShellExecute = false });
        }

        /// <summary>
        /// Shows the last n characters of a key and masks the rest.
        /// </summary>
        public static string SecureKey(string key, int n)
        {
            if (string.IsNullOrEmpty(key))
                return key;

            // Example: "abcdef" with n 2 gives "****ef". A key no longer than n comes back whole,
            // and a null or empty key comes back unchanged.
            return key.Length <= n ? key : new string('*', key.Length - n) + key.Substring(key.Length - n);
        }
    }
}
