/*
 * Holds a native recorder through a raw pointer and answers, through NativeMethods, whether a
 * given graphics engine type's features are supported. Disposal follows the standard pattern: an
 * explicit Dispose call goes to OnDispose, and finalization goes to OnFinalize.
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
	public partial class TFBRecorderCore : IDisposable
	{
		private unsafe TFBRecorderBase* pFBRecorderBase;

		[return: MarshalAs(UnmanagedType.U1)]
		public static bool AreFeaturesOfGraphicsEngineSupported([In] TFBGraphicsManagerTypeCore FBGraphicsManagerType)
		{
			return NativeMethods.AreFeaturesOfGraphicsEngineSupported(FBGraphicsManagerType);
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
			// Stops the finalizer from later running OnFinalize on an object that has already been
			// disposed.
			GC.SuppressFinalize(this);
		}
	}
}
