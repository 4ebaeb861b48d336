/*
 * Holds a pointer to a native microphone manager. Dispose() takes the managed cleanup path and
 * then suppresses finalization. A call with false runs only the unmanaged cleanup.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace FBAudioDevicesCore
{
      public partial class TMicrophoneManagerCore : IDisposable
      {
        unsafe private FBAudioDevices.TMicrophoneManager* pMicrophoneManager;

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
            // Finalization is suppressed only after cleanup has run, so the object's finalizer
            // does not repeat the release.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
  }
}
