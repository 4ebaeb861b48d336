/*
 * Releases the native microphone manager through the engine. DisposeManaged ends in
 * DisposeUnmanaged, which clears the pointer so that repeat calls do nothing.
 */
using System;

namespace FBAudioDevicesCore
{
    public partial class TMicrophoneManagerCore
    {
        ~TMicrophoneManagerCore()
        {
            Dispose(false);
        }

        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }

        private unsafe void DisposeUnmanaged()
        {
            if (this.pMicrophoneManager != null)
            {
                FBEngine.Engine.MicrophoneManagerDestroy(this.pMicrophoneManager);
                this.pMicrophoneManager = null;
            }
        }
    }
}
