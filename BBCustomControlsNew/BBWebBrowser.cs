using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BBCustomControlsNew
{
    public class BBWebBrowserNavigateErrorEventArgs : EventArgs
    {
        public string Url { get; private set; }
        public int StatusCode { get; private set; }

        public BBWebBrowserNavigateErrorEventArgs(string url, int statusCode)
        {
            Url = url;
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// The WinForms browser with the NavigateError event of the underlying control, and page zoom.
    /// </summary>
    public class BBWebBrowser : WebBrowser
    {
        /// <summary>
        /// Values of the command id and option arguments that the control's ExecWB takes.
        /// </summary>
        const int OLECMDID_OPTICAL_ZOOM = 63;
        const int OLECMDEXECOPT_DONTPROMPTUSER = 2;

        AxHost.ConnectionPointCookie cookie;
        BBWebBrowserEventSink sink;

        public event EventHandler<BBWebBrowserNavigateErrorEventArgs> NavigateError;

        /// <summary>
        /// Zooms the page, in percent of its normal size.
        /// </summary>
        public void Zoom(int percent)
        {
            // This is a late-bound call on the COM object. ActiveXInstance is null until the
            // control has been created, so calling Zoom before that throws.
            ActiveXInstance.GetType().InvokeMember("ExecWB", BindingFlags.InvokeMethod, null, ActiveXInstance,
                new object[] { OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT_DONTPROMPTUSER, percent, null });
        }

        protected override void CreateSink()
        {
            // The base call runs first, so ActiveXInstance exists. The base sink stays connected;
            // this second connection only adds NavigateError.
            base.CreateSink();

            sink = new BBWebBrowserEventSink(this);
            cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, sink, typeof(DWebBrowserEvents2));
        }

        protected override void DetachSink()
        {
            // DetachSink can run without a matching CreateSink. The cookie is cleared so that a
            // second detach does not disconnect again.
            if (cookie != null)
            {
                cookie.Disconnect();
                cookie = null;
            }

            base.DetachSink();
        }

        internal void OnNavigateError(string url, int statusCode)
        {
            if (NavigateError != null)
                NavigateError(this, new BBWebBrowserNavigateErrorEventArgs(url, statusCode));
        }

        /// <summary>
        /// The sink is called through IDispatch by DispId. The Guid and the id 271 must match the
        /// control's event interface, while the member's name does not matter.
        /// </summary>
        [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FHidden)]
        public interface DWebBrowserEvents2
        {
            [DispId(271)]
            void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);
        }

        /// <summary>
        /// StandardOleMarshalObject has the control's calls marshalled to the thread that created
        /// the sink, so NavigateError is raised on the UI thread.
        /// </summary>
        class BBWebBrowserEventSink : StandardOleMarshalObject, DWebBrowserEvents2
        {
            readonly BBWebBrowser browser;

            public BBWebBrowserEventSink(BBWebBrowser browser)
            {
                this.browser = browser;
            }

            public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
            {
                // The url arrives as a variant. "as string" gives null for any other type. The
                // cancel flag is left unchanged.
                browser.OnNavigateError(url as string, (int)statusCode);
            }
        }
    }
}
