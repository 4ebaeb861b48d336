/*
 * Dialog that embeds a Windows Forms browser in WPF and loads one fixed page with a unique query.
 * It shows a loading panel until the document completes, then either the page or a no-connection
 * panel, depending on an error flag set during navigation. Once the first document completes,
 * further navigation and dragging inside the page are blocked. Zoom is set once to the DPI scale,
 * and the host window is clipped to a rounded rectangle. The COM attributes make this object
 * reachable from page script through `ObjectForScripting`.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using FBTypesCore;
using FBUtils;
using System.Management;

namespace FBRecorderUI
{
    [System.Runtime.InteropServices.Guid("73F64F78-C38B-42C7-849D-B7E36BF219F1")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class HTMLTestDialog : BBDialogBase
    {
        /// <summary>
        /// Created in code and placed into the host only after a load without the error flag.
        /// </summary>
        BBWebBrowser webBrowser;
        /// <summary>
        /// Base URL without the query, used to skip a repeated navigation.
        /// </summary>
        string lastHomeTabUrl;
        /// <summary>
        /// Set when a document completes. From then on `WebBrowser_Navigating` cancels every
        /// navigation, and zoom may be applied.
        /// </summary>
        bool webBrowserNavigated;
        /// <summary>
        /// Set only by `WebBrowser_NavigateError` for one status code; decides which panel is
        /// shown.
        /// </summary>
        bool webBrowserError;

        public HTMLTestDialog()
        {
            InitializeComponent();
            Title = FBUtils.FBConst.AppNameLong;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before init web browser");

            webBrowser = new BBCustomControlsNew.BBWebBrowser
            {
                IsWebBrowserContextMenuEnabled = false,
                ScrollBarsEnabled = false,
                ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false,
                WebBrowserShortcutsEnabled = false,
                ObjectForScripting = this
            };
            webBrowser.NavigateError += WebBrowser_NavigateError;
            webBrowser.Navigating += WebBrowser_Navigating;
            webBrowser.DocumentCompleted += WebBrowser_DocumentCompleted;

            // On this first call `lastHomeTabUrl` is null, so navigation always happens.
            NavigateHomeTab();

            BBLog.Info(MethodBase.GetCurrentMethod(), "After init web browser");
        }

        private void NavigateHomeTab()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (webBrowser == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no webBrowser");
                return;
            }

            var url = "https://hometab.example/hometab-pro/";

            // A repeated call reloads only when the previous attempt both completed and set the
            // error flag; in every other case it returns.
            if (lastHomeTabUrl == url)
            {
                if (!webBrowserError || !webBrowserNavigated)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, same url");
                    return;
                }
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Reload, webBrowserError");
            }
            lastHomeTabUrl = url;

            // A new GUID per call makes each request URL unique, e.g. "...?refresh=" followed by a
            // fresh GUID.
            url += string.Format("?refresh={0}", Guid.NewGuid());

            // The flags must be reset before `Navigate`, or `WebBrowser_Navigating` would cancel a
            // reload because `webBrowserNavigated` is still true.
            webBrowserNavigated = false;
            webBrowserError = false;
            webBrowser.Navigate(new Uri(url));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += BtnClose_Click;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting `DialogResult` on a window shown with `ShowDialog` closes it.
            DialogResult = false;
        }

        [System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
        static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

        [System.Runtime.InteropServices.DllImport("Gdi32.dll", SetLastError = true)]
        static extern IntPtr CreateRoundRectRgn(
            int x1, int y1, int x2, int y2, int w, int h
        );

        [System.Runtime.InteropServices.DllImport("Gdi32.dll", SetLastError = true)]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Cleared after the first successful zoom so it is applied at most once.
        /// </summary>
        bool zoomOnce = true;

        /// <summary>
        /// Retries zoom on activation, since `SetWebBrowserZoom` does nothing until a document has
        /// completed and the window has a presentation source.
        /// </summary>
        private void BBDialogBase_Activated(object sender, EventArgs e)
        {
            SetWebBrowserZoom();
        }

        private void SetWebBrowserZoom()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Whichever comes last of `DocumentCompleted` or `Activated` applies the zoom.
            if (zoomOnce && webBrowserNavigated)
            {
                try
                {
                    var source = PresentationSource.FromVisual(this);
                    if (source != null)
                    {
                        // Zoom percent is the DPI scale; e.g. scale 1.5 gives 150.
                        webBrowser.Zoom((int)(source.CompositionTarget.TransformToDevice.M11 * 100));
                        zoomOnce = false;
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_NavigateError(object sender, BBCustomControlsNew.BBWebBrowserNavigateErrorEventArgs e)
        {
            BBLog.Warning(MethodBase.GetCurrentMethod(), "Enter error code {0}", e.StatusCode);
            // Other error codes leave the flag false, so the page is shown as usual.
            if (e.StatusCode == unchecked((int)0x800C0005))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Set webBrowserError = true");
                webBrowserError = true;
            }
            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_Navigating(object sender, System.Windows.Forms.WebBrowserNavigatingEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // After the first document completes, later navigations such as link clicks or script
            // redirects are cancelled, so the page stays put.
            if (webBrowserNavigated)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Already navigated, cancelling");
                e.Cancel = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                // Set first so that activation can still apply zoom if a later step throws.
                webBrowserNavigated = true;

                // Returning false cancels drags started inside the page.
                webBrowser.Document.Body.Drag += (ss, ee) =>
                {
                    ee.ReturnValue = false;
                };

                brdLoading.Visibility = Visibility.Collapsed;

                // On error the browser is never parented into the host; the host is hidden and the
                // no-connection panel shown.
                if (webBrowserError)
                {
                    brdNoInternet.Visibility = Visibility.Visible;
                    windowsFormsHostForBrowser.Visibility = Visibility.Hidden;
                }
                else
                {
                    brdNoInternet.Visibility = Visibility.Collapsed;
                    windowsFormsHostForBrowser.Visibility = Visibility.Visible;
                    windowsFormsHostForBrowser.Child = webBrowser;
                }

                SetWebBrowserZoom();
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the clipping region in device pixels by scaling WPF sizes by screen DPI / 96. At
        /// 144 DPI a width of 400 gives 1.5 × 400 + 1 = 601, and the corner ellipse is 4 × 1.5 = 6.
        /// </summary>
        private void windowsFormsHostForBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int w, h, elw, elh;
            using (var graphics = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero))
            {
                w = (int)(graphics.DpiX / 96 * windowsFormsHostForBrowser.ActualWidth + 1);
                h = (int)(graphics.DpiY / 96 * windowsFormsHostForBrowser.ActualHeight + 1);
                elw = (int)(graphics.DpiX / 96 * 4);
                elh = (int)(graphics.DpiY / 96 * 4);
            }
            var hRgn = CreateRoundRectRgn(0, 0, w, h, elw, elh);
            // SetWindowRgn takes ownership of the region only when it succeeds, so it is deleted
            // here only on failure.
            if (SetWindowRgn(windowsFormsHostForBrowser.Handle, hRgn, true) == 0)
                DeleteObject(hRgn);
        }
    }
}
