/*
 * Provides managed wrappers over native type data. TFBGlobalDataCore holds a pointer to native
 * global data, which Native() exposes, and offers a static helper that converts any BitmapSource
 * to the Bgra32 pixel format. TMP4ToolsProgressorCallbackProxy holds a progress callback, its
 * GCHandle and a native stub pointer. Both classes route Dispose() through the same dispatch
 * between managed and unmanaged cleanup.
 */
using System;
using FBTypes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Interop;

namespace FBTypesCore
{
    public partial class TFBGlobalDataCore : IDisposable
    {
        unsafe private FBTypes.TFBGlobalData* pFBGlobalData;

        /// <summary>
        /// The returned FormatConvertedBitmap uses the input image as its source. Source and
        /// DestinationFormat have to be set between BeginInit and EndInit, because a
        /// FormatConvertedBitmap cannot be changed after initialization ends.
        /// </summary>
        static public BitmapSource ConvertBitmapSourceToBGRA32(BitmapSource pImage)
        {
              FormatConvertedBitmap pConvertBitmapSource = new FormatConvertedBitmap();

              pConvertBitmapSource.BeginInit();
              pConvertBitmapSource.Source = pImage;
              pConvertBitmapSource.DestinationFormat = PixelFormats.Bgra32;
              pConvertBitmapSource.EndInit();
              
              return pConvertBitmapSource;
        }

        /// <summary>
        /// Returns the raw pointer without transferring ownership, so it must not be used after
        /// disposal.
        /// </summary>
        unsafe public FBTypes.TFBGlobalData* Native()
        {
            return this.pFBGlobalData;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal partial class TMP4ToolsProgressorCallbackProxy : IDisposable
    {
        private TMP4ToolsProgressorCallback pMP4ToolsProgressorCallback;
        /// <summary>
        /// This handle is paired with the callback so it can be released on disposal.
        /// </summary>
        private GCHandle hProgressorEventHandle;
        unsafe private FBMP4Tools.TMP4ToolsProgressorCallbackStub* pMP4ToolsProgressorCallbackStub;
  
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }
        }

        public void Dispose()
        {
            // Finalization is suppressed after managed disposal has run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
  }
}
