/*
 * Wraps one native recorder from FBEngine and exposes device enumeration, the recording lifecycle,
 * blur areas and capture-device frames to managed callers. The constructor creates the native
 * recorder from the global data's native handle and keeps the pointer in pFBRecorderBase; every
 * instance call reaches the engine through the Recorder property, which resolves that pointer
 * again on each access. InitRecording must succeed before StartRecording, and pause, continue and
 * stop act on the recording that Start began. The native recorder is destroyed once, from either
 * dispose or finalization, and the pointer is then nulled.
 */
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BBLogLibraryCore;

namespace FBRecorderCore
{
    public partial class TFBRecorderCore
    {
        public unsafe TFBRecorderCore(TFBGlobalDataCore pFBGlobalData)
        {
            // The native recorder is built against the global data's native side, so the global
            // data has to outlive this recorder.
            this.pFBRecorderBase = FBEngine.Engine.RecorderCreate(pFBGlobalData.Native());
        }

        /// <summary>
        /// Finalization goes through Dispose(false), which still reaches OnFinalize, so the native
        /// recorder is freed even when nobody calls Dispose.
        /// </summary>
        ~TFBRecorderCore()
        {
            Dispose(false);
        }

        private unsafe FBEngine.Recorder Recorder
        {
            // The view is rebuilt from the raw pointer on every access and is not cached, so each
            // call sees the engine's current state.
            get { return FBEngine.Engine.Recorder(this.pFBRecorderBase); }
        }

        public static List<TDisplayAdapterOutputCore> EnumerateDisplayAdapterOutputs()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Each engine output is copied field by field into a managed object, so the returned
            // list does not depend on the engine after it is built.
            List<TDisplayAdapterOutputCore> list = FBEngine.Devices.EnumerateDisplayOutputs().Select(x => new TDisplayAdapterOutputCore { sName = x.Name, sFriendlyName = x.FriendlyName, bPrimary = x.Primary, Left = x.Left, Top = x.Top, Right = x.Right, Bottom = x.Bottom }).ToList();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} outputs", list.Count);
            return list;
        }

        public static List<TFBAudioDeviceDescriptionCore> EnumerateAudioOutputs()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The device type is cast by numeric value, so TFBAudioDeviceTypeCore has to keep the
            // same values as the engine's type.
            List<TFBAudioDeviceDescriptionCore> list = FBEngine.Devices.EnumerateAudioEndpoints().Select(x => new TFBAudioDeviceDescriptionCore { sDeviceId = x.DeviceId, sName = x.Name, FBAudioDeviceType = (TFBAudioDeviceTypeCore)x.Type, bDefault = x.Default, i32AudioEndpointVolumeLevelPercents = x.VolumePercents }).ToList();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0} endpoints", list.Count);
            return list;
        }

        public static TMklDnnBackgroundRemovalCPUTypeCore TestMklDnnBackgroundRemovalCPUType()
        {
            // The engine's answer is cast by numeric value into
            // TMklDnnBackgroundRemovalCPUTypeCore.
            return (TMklDnnBackgroundRemovalCPUTypeCore)FBEngine.Engine.TestMklDnnBackgroundRemovalCPUType();
        }

        public bool IsRecording()
        {
            return this.Recorder.bRecording;
        }

        public bool IsRecordingPaused()
        {
            return this.Recorder.bPaused;
        }

        /// <summary>
        /// Checks the settings and creates the file. On failure the reasons the engine knows are
        /// among the global errors.
        /// </summary>
        public bool InitRecording(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The managed settings are converted with NativeMethods.ToNative before the engine
            // checks them.
            bool bResult = this.Recorder.Init(NativeMethods.ToNative(FBRecorderSettingsCore));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }

        public bool StartRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult = this.Recorder.Start();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }

        public void StopRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            this.Recorder.Stop();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// False unless recording and not paused.
        /// </summary>
        public bool PauseRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult = this.Recorder.Pause();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }

        /// <summary>
        /// False unless recording and paused.
        /// </summary>
        public bool ContinueRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool bResult = this.Recorder.Continue();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        }

        /// <summary>
        /// The rectangle is in desktop coordinates. Returns the area's id, or -1 for an empty
        /// rectangle.
        /// </summary>
        public int TestAndAddAreaToBeBlurred(int i32Left, int i32Top, int i32Right, int i32Bottom)
        {
            // The returned id is the handle that UpdateAreaToBeBlurred and RemoveAreaToBeBlurred
            // take later.
            return this.Recorder.AddBlurArea(i32Left, i32Top, i32Right, i32Bottom);
        }

        public void UpdateAreaToBeBlurred(int i32Id, int i32Left, int i32Top, int i32Right, int i32Bottom)
        {
            this.Recorder.UpdateBlurArea(i32Id, i32Left, i32Top, i32Right, i32Bottom);
        }

        public void RemoveAreaToBeBlurred(int i32Id)
        {
            this.Recorder.RemoveBlurArea(i32Id);
        }

        /// <summary>
        /// There is no Direct3D 9 surface here, so this returns IntPtr.Zero; the size and the
        /// time of the device's last frame are filled in while it records.
        /// </summary>
        public IntPtr GetCaptureDeviceImageAsD3D9SurfacePtr(int i32CaptureDeviceIndex, ref System.Drawing.Size size, ref ulong u64Timestamp)
        {
            // The size is copied into locals so that a failed call leaves the caller's size as it
            // was; the timestamp is passed by ref directly and is not copied.
            int i32Width = size.Width, i32Height = size.Height;
            if (this.Recorder.GetCaptureDeviceFrame(i32CaptureDeviceIndex, ref i32Width, ref i32Height, ref u64Timestamp))
                size = new System.Drawing.Size(i32Width, i32Height);
            return IntPtr.Zero;
        }

        private void OnDispose()
        {
            // Both dispose paths end here; OnFinalize is idempotent.
            this.OnFinalize();
        }

        private unsafe void OnFinalize()
        {
            // Because the pointer is nulled after RecorderDestroy, a second call (for example,
            // Dispose followed by the finalizer) does nothing.
            if (this.pFBRecorderBase != null)
            {
                FBEngine.Engine.RecorderDestroy(this.pFBRecorderBase);
                this.pFBRecorderBase = null;
            }
        }
    }
}
