/*
 * Lets a managed progress delegate be called from native MP4 merge and recovery code. The proxy
 * keeps the delegate reachable with a GCHandle and places its function pointer in a stub allocated
 * with FBMediaInfo.Module1.@new, and Native() hands that stub to the engine. MergeMP4Files and
 * Recover each build a proxy in a using block around one engine call, so the stub and the handle
 * are released as soon as the call returns. A null callback gives a null stub.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using BBLogLibraryCore;

namespace FBTypesCore
{
    internal partial class TMP4ToolsProgressorCallbackProxy
    {
        public unsafe TMP4ToolsProgressorCallbackProxy(TMP4ToolsProgressorCallback pMP4ToolsProgressorCallback)
        {
            // The delegate is also stored in a field, so a managed reference to it exists
            // alongside the GCHandle.
            this.pMP4ToolsProgressorCallback = pMP4ToolsProgressorCallback;
            this.pMP4ToolsProgressorCallbackStub = null;

            if (pMP4ToolsProgressorCallback != null)
            {
                // The handle stops the garbage collector from collecting the delegate while native
                // code holds a function pointer to it.
                hProgressorEventHandle = GCHandle.Alloc(pMP4ToolsProgressorCallback);

                // The stub is allocated in unmanaged memory, which FBMediaInfo.Module1.@delete
                // frees later with the same size.
                FBMP4Tools.TMP4ToolsProgressorCallbackStub* pStubNew = (FBMP4Tools.TMP4ToolsProgressorCallbackStub*)FBMediaInfo.Module1.@new((ulong)sizeof(FBMP4Tools.TMP4ToolsProgressorCallbackStub));
                try
                {
                    if (pStubNew != null)
                    {
                        pStubNew->proc = Marshal.GetFunctionPointerForDelegate(pMP4ToolsProgressorCallback).ToPointer();
                        this.pMP4ToolsProgressorCallbackStub = pStubNew;
                        // Clearing the local after ownership passes to the field tells the finally
                        // block not to free the stub; if the line before throws, the local still
                        // holds it and the stub is deleted.
                        pStubNew = null;
                    }
                }
                finally
                {
                    if (pStubNew != null)
                    {
                        FBMediaInfo.Module1.@delete(pStubNew, (ulong)sizeof(FBMP4Tools.TMP4ToolsProgressorCallbackStub));
                    }
                }
            }
        }

        ~TMP4ToolsProgressorCallbackProxy()
        {
            Dispose(false);
        }

        /// <summary>
        /// This is null when no callback was given or the stub allocation failed, so the engine
        /// then gets no progress callback.
        /// </summary>
        internal unsafe FBMP4Tools.TMP4ToolsProgressorCallbackStub* Native()
        {
            return this.pMP4ToolsProgressorCallbackStub;
        }

        private void DisposeManaged()
        {
            // The managed and unmanaged paths both end in the same release of native memory and
            // the handle.
            DisposeUnmanaged();
        }

        private unsafe void DisposeUnmanaged()
        {
            if (this.pMP4ToolsProgressorCallbackStub != null)
            {
                // proc is cleared before the memory is deleted, so the stub never holds a live
                // function pointer after release.
                this.pMP4ToolsProgressorCallbackStub->proc = null;
                FBMediaInfo.Module1.@delete(this.pMP4ToolsProgressorCallbackStub, (ulong)sizeof(FBMP4Tools.TMP4ToolsProgressorCallbackStub));
                this.pMP4ToolsProgressorCallbackStub = null;
            }
            // IsAllocated is false when the callback was null (the handle was never allocated) or
            // after an earlier Free, so calling this twice is harmless.
            if (hProgressorEventHandle.IsAllocated)
            {
                hProgressorEventHandle.Free();
            }
        }
    }

    public static class TFBMP4ToolsCore
    {
        /// <summary>
        /// Joins recordings of the same format into one file, in list order. The callback gets
        /// (files done, files) and cancels by returning false.
        /// </summary>
        public static unsafe bool MergeMP4Files(List<string> listSourceFiles, string sDestinationFile, int i32Options, TMP4ToolsProgressorCallback pCallback)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult;
            using (TMP4ToolsProgressorCallbackProxy pProxy = new TMP4ToolsProgressorCallbackProxy(pCallback))
            {
                // The callback is only valid during this call: the using block disposes the proxy,
                // freeing the stub and the handle, as soon as the engine returns.
                bResult = FBEngine.Engine.MergeFiles(listSourceFiles, sDestinationFile, i32Options, pProxy.Native());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }
    }

    public static class TFBMP4RecoverCore
    {
        /// <summary>
        /// Writes what an unfinished recording holds into a finished file. bUseRecoveryInfo takes
        /// the formats from the recovery info written next to the recording.
        /// </summary>
        public static unsafe bool Recover(string sSourceFile, string sDestinationFile, bool bUseRecoveryInfo, TMP4ToolsProgressorCallback pCallback)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult;
            using (TMP4ToolsProgressorCallbackProxy pProxy = new TMP4ToolsProgressorCallbackProxy(pCallback))
            {
                // As with merging, the proxy lives only for the engine call.
                bResult = FBEngine.Engine.Recover(sSourceFile, sDestinationFile, bUseRecoveryInfo, pProxy.Native());
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }
    }
}
