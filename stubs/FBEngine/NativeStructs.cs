// Stand-in for the native recording/media engine: the native structs that the wrappers in
// 004_FBRecorderCore and 008_FBAudioDevicesCore point at. Each struct holds one GCHandle to
// the stand-in's managed state object.
using System;
using System.Runtime.InteropServices;

namespace FBTypes
{
    public struct TFBGlobalData { public IntPtr hState; }
}

namespace FBMP4Tools
{
    public unsafe struct TMP4ToolsProgressorCallbackStub { public void* proc; }
}

namespace FBMediaInfo
{
    public unsafe struct TOpenMediaProgressorCallbackProxy { public void* proc; }

    public static unsafe class Module1
    {
        public static void* @new(ulong u64Size)
        {
            return Marshal.AllocHGlobal((IntPtr)(long)u64Size).ToPointer();
        }

        public static void @delete(void* p, ulong u64Size)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        public static bool IsMediaInformationActive(BBMedia.TMediaInformation* p)
        {
            return FBEngine.NativeHandle.Get<object>(p) != null;
        }
    }
}

namespace BBMedia
{
    public struct TMediaInformation { public IntPtr hState; }
}

namespace FBAudioDevices
{
    public struct TMicrophoneManager { public IntPtr hState; }
}

namespace FBVideoCaptureDevices
{
    public struct TFBVideoCaptureDevicePreviewerD3D9 { public IntPtr hState; }
}

namespace FBRecorderCore
{
    public struct TFBRecorderBase { public IntPtr hState; }

    public struct TFBVideoCaptureDeviceDescriptionKeeper { public IntPtr hState; }
}

namespace FBEngine
{
    /// <summary>
    /// Allocates a native block holding a GCHandle to a state object, and frees it again.
    /// </summary>
    public static unsafe class NativeHandle
    {
        public static void* Alloc(object state)
        {
            IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size).ToPointer();
            *p = GCHandle.ToIntPtr(GCHandle.Alloc(state));
            return p;
        }

        public static T Get<T>(void* p) where T : class
        {
            if (p == null)
                return null;
            return GCHandle.FromIntPtr(*(IntPtr*)p).Target as T;
        }

        public static void Free(void* p)
        {
            if (p == null)
                return;
            GCHandle.FromIntPtr(*(IntPtr*)p).Free();
            Marshal.FreeHGlobal((IntPtr)p);
        }
    }
}
