/*
 * Wraps a native video capture device description held through a raw pointer. ToString shows its
 * FriendlyName, and disposal sends an explicit Dispose call to OnDispose and finalization to
 * OnFinalize.
 */
using FBTypesCore;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Windows;

namespace FBRecorderCore
{
	public partial class TFBVideoCaptureDeviceDescriptionCore : IDisposable
	{
		private unsafe TFBVideoCaptureDeviceDescriptionKeeper* pFBVideoCaptureDeviceDescriptionKeeper;

		/// <summary>
		/// Returns FriendlyName, so the device appears by that name wherever the object is turned
		/// into text.
		/// </summary>
		public override string ToString()
		{
			return this.FriendlyName;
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
