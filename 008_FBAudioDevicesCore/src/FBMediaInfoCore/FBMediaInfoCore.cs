/*
 * Wraps native media objects for managed callers. TFBMediaInformationCore holds a pointer to a
 * native media-information object, and CanUse asks the native module whether that object is still
 * active. TOpenMediaProgressorCallbackProxyCore lets native code call a managed progress delegate.
 * It keeps the delegate alive with a GCHandle and allocates a native proxy struct whose proc field
 * holds the delegate's function pointer. Callers hand Native() to native code and dispose the
 * proxy once native calls are finished, which clears proc, deletes the struct and frees the
 * handle.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using FBMediaInfo;
using FBTypes;

namespace FBMediaInfoCore
{
    public partial class TFBMediaInformationCore : IDisposable
    {
        unsafe private BBMedia.TMediaInformation* pMediaInformation;
        private TMediaTrackInfoCore[] pVideoTracksArray;
        private TMediaTrackInfoCore[] pAudioTracksArray;

        public unsafe Boolean CanUse
        {
            get
            {
                // A null pointer means there is no native object, so false is returned without
                // calling into the module.
                if (pMediaInformation != null)
                {
                    return FBMediaInfo.Module1.IsMediaInformationActive(pMediaInformation);
                }
                return false;
            }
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

    internal class TOpenMediaProgressorCallbackProxyCore : IDisposable
    {
        private TOpenMediaProgressorEvent pOpenMediaProgressorEvent;
        /// <summary>
        /// This handle keeps the delegate reachable, so the function pointer taken from it stays
        /// valid while native code may call it.
        /// </summary>
        private GCHandle hOpenMediaProgressorEvent;
        unsafe private TOpenMediaProgressorCallbackProxy* pOpenMediaProgressorCallbackProxy;
        public unsafe TOpenMediaProgressorCallbackProxyCore(TOpenMediaProgressorEvent pOpenMediaProgressorEvent)
        {
            this.pOpenMediaProgressorEvent = pOpenMediaProgressorEvent;
            this.pOpenMediaProgressorCallbackProxy = null;

            // With a null event nothing is allocated, so Native() returns null and disposal has
            // nothing to release.
            if (pOpenMediaProgressorEvent != null)
            {
                hOpenMediaProgressorEvent = GCHandle.Alloc(pOpenMediaProgressorEvent);

                // The struct is allocated with the module's own new so that it can be released
                // with the matching delete and the same size.
                TOpenMediaProgressorCallbackProxy* pOpenMediaProgressorCallbackProxyNew = (TOpenMediaProgressorCallbackProxy*)FBMediaInfo.Module1.@new((ulong)sizeof(TOpenMediaProgressorCallbackProxy));
                try
                {
                    if (pOpenMediaProgressorCallbackProxyNew != null)
                    {
                        pOpenMediaProgressorCallbackProxyNew->proc = Marshal.GetFunctionPointerForDelegate(pOpenMediaProgressorEvent).ToPointer();
                        this.pOpenMediaProgressorCallbackProxy = pOpenMediaProgressorCallbackProxyNew;
                        // Once the field owns the struct, the local is set to null so the finally
                        // block does not delete it.
                        pOpenMediaProgressorCallbackProxyNew = null;
                    }
                    else
                    {
                        this.pOpenMediaProgressorCallbackProxy = null;
                        pOpenMediaProgressorCallbackProxyNew = null;
                    }
                }
                finally
                {
                    // This only happens if an exception left the struct unowned, for example if
                    // getting the function pointer throws.
                    if (pOpenMediaProgressorCallbackProxyNew != null)
                    {
                        FBMediaInfo.Module1.@delete(pOpenMediaProgressorCallbackProxyNew, (ulong)sizeof(TOpenMediaProgressorCallbackProxy));
                    }
                }
            }
        }
  
        /// <summary>
        /// The finalizer takes the unmanaged-only path.
        /// </summary>
        ~TOpenMediaProgressorCallbackProxyCore()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns null if the event was null or native allocation failed, so callers must check
        /// the result before passing it on.
        /// </summary>
        internal unsafe TOpenMediaProgressorCallbackProxy* Native()
        {
            return this.pOpenMediaProgressorCallbackProxy;
        }

        /// <summary>
        /// Both resources held here are unmanaged, so managed disposal does the same work.
        /// </summary>
        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        private unsafe void DisposeUnmanaged()
        {
            TOpenMediaProgressorCallbackProxy* pOpenMediaProgressorCallbackProxyDelete = this.pOpenMediaProgressorCallbackProxy;
            if (pOpenMediaProgressorCallbackProxyDelete != null)
            {
                // The function pointer is cleared before the struct is freed.
                pOpenMediaProgressorCallbackProxyDelete->proc = null;
                FBMediaInfo.Module1.@delete(pOpenMediaProgressorCallbackProxyDelete, (ulong)sizeof(TOpenMediaProgressorCallbackProxy));
                // Setting the field to null makes a repeated Dispose call skip the delete.
                this.pOpenMediaProgressorCallbackProxy = null;
            }
            // IsAllocated is false for a null event or after an earlier Free, which prevents a
            // second release of the handle.
            if (hOpenMediaProgressorEvent.IsAllocated)
            {
                hOpenMediaProgressorEvent.Free();
            }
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
}
