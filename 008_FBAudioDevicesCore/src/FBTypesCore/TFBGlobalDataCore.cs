/*
 * Owns a native global data object from the engine and forwards settings, images and error lists
 * to it. Images go in as tightly packed BGRA32 buffers made by GetBGRA32Bytes. They are referred
 * to afterwards by the id that AddImage returns. DisposeManaged ends in DisposeUnmanaged, which
 * destroys the object once.
 */
using System;
using System.Windows.Media.Imaging;

namespace FBTypesCore
{
    public partial class TFBGlobalDataCore
    {
        public unsafe TFBGlobalDataCore()
        {
            this.pFBGlobalData = FBEngine.Engine.GlobalDataCreate();
        }

        ~TFBGlobalDataCore()
        {
            Dispose(false);
        }

        /// <summary>
        /// Write-only: the value lives in the engine and is never read back here.
        /// </summary>
        public unsafe bool DebugParametersViewerEnabled
        {
            set
            {
                FBEngine.Engine.GlobalDataSetDebugParametersViewerEnabled(this.pFBGlobalData, value);
            }
        }

        /// <summary>
        /// Copies the image as BGRA32 into the engine; the id returned is 0 or above.
        /// </summary>
        public unsafe int AddImage(BitmapSource pImage)
        {
            int i32Width, i32Height, i32Stride;
            byte[] arrBGRA = GetBGRA32Bytes(pImage, out i32Width, out i32Height, out i32Stride);
            return FBEngine.Engine.GlobalDataAddImage(this.pFBGlobalData, arrBGRA, i32Width, i32Height, i32Stride);
        }

        /// <summary>
        /// The image keeps its id, so filters that refer to it see the new picture.
        /// </summary>
        public unsafe void ReplaceImage(int i32Id, BitmapSource pImage)
        {
            int i32Width, i32Height, i32Stride;
            byte[] arrBGRA = GetBGRA32Bytes(pImage, out i32Width, out i32Height, out i32Stride);
            FBEngine.Engine.GlobalDataReplaceImage(this.pFBGlobalData, i32Id, arrBGRA, i32Width, i32Height, i32Stride);
        }

        public unsafe void RemoveImage(int i32Id)
        {
            FBEngine.Engine.GlobalDataRemoveImage(this.pFBGlobalData, i32Id);
        }

        public unsafe void ResetGlobalErrors()
        {
            FBEngine.Engine.GlobalDataResetErrors(this.pFBGlobalData);
        }

        public unsafe TFBGlobalErrorCore[] GetGlobalErrors()
        {
            int[] arrErrors = FBEngine.Engine.GlobalDataGetErrors(this.pFBGlobalData);
            // Each engine code is cast straight to the enum, so a code with no named member keeps
            // its plain number.
            TFBGlobalErrorCore[] arrResult = new TFBGlobalErrorCore[arrErrors.Length];
            for (int i = 0; i < arrErrors.Length; i++)
                arrResult[i] = (TFBGlobalErrorCore)arrErrors[i];
            return arrResult;
        }

        private static byte[] GetBGRA32Bytes(BitmapSource pImage, out int i32Width, out int i32Height, out int i32Stride)
        {
            BitmapSource pBGRA = ConvertBitmapSourceToBGRA32(pImage);
            i32Width = pBGRA.PixelWidth;
            i32Height = pBGRA.PixelHeight;
            // Rows have no padding: a 200x100 image gets a stride of 800 and an 80000-byte buffer.
            i32Stride = i32Width * 4;
            byte[] arrBGRA = new byte[i32Stride * i32Height];
            pBGRA.CopyPixels(arrBGRA, i32Stride, 0);
            return arrBGRA;
        }

        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        private unsafe void DisposeUnmanaged()
        {
            if (this.pFBGlobalData != null)
            {
                FBEngine.Engine.GlobalDataDestroy(this.pFBGlobalData);
                // Cleared so that later calls skip GlobalDataDestroy.
                this.pFBGlobalData = null;
            }
        }
    }
}
