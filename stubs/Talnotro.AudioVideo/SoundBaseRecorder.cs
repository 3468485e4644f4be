// Stand-in for the native DirectSound capture of Talnotro.AudioVideo: there is no microphone here.
// It delivers 100 ms frames of silence, 16-bit mono PCM at 22050 Hz, on a timer.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talnotro.AudioVideo
{
    public abstract class SoundBaseRecorder
    {
        private const int FrameLength = SoundDevice.BytesPerSecond / 10;

        private readonly object lockObject = new object();
        private Timer timer;
        private IntPtr buffer;

        public static bool CheckDevice()
        {
            return true;
        }

        public void Start()
        {
            lock (lockObject)
            {
                if (timer != null)
                    return;

                buffer = Marshal.AllocHGlobal(FrameLength);
                Marshal.Copy(new byte[FrameLength], 0, buffer, FrameLength);
                timer = new Timer(OnTimer, null, 0, 100);
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (timer == null)
                    return;

                timer.Dispose();
                timer = null;
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }
        }

        private void OnTimer(object state)
        {
            lock (lockObject)
            {
                if (timer != null)
                    OnFrameGrabbed(buffer, FrameLength);
            }
        }

        protected abstract void OnFrameGrabbed(IntPtr buffer, int length);
    }
}
