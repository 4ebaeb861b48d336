/*
 * Drives a native capture device previewer through a raw pointer. DisplayFPS forwards an on or off
 * flag to NativeMethods, and disposal sends an explicit Dispose call to OnDispose and finalization
 * to OnFinalize.
 */
using FBVideoCaptureDevices;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace FBRecorderCore
{
	public partial class TVideoCaptureDevicePreview : IDisposable
	{
		private unsafe TFBVideoCaptureDevicePreviewerD3D9* pFBVideoCaptureDevicePreviewerD3D9;

		/// <summary>
		/// The flag crosses to native code as a one-byte bool, together with the stored previewer
		/// pointer.
		/// </summary>
		public unsafe void DisplayFPS([In][MarshalAs(UnmanagedType.U1)] bool bDisplayFPS)
		{
			NativeMethods.DisplayFPS(this.pFBVideoCaptureDevicePreviewerD3D9, bDisplayFPS);
		}

		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([In][MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.OnDispose();
			}
			else
			{
				this.OnFinalize();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
