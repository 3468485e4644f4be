// Stand-in for the native DirectSound player of Talnotro.AudioVideo: there is no sound card here.
// It pulls 100 ms frames of 16-bit mono PCM at 22050 Hz on a timer, as the device would play them.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talnotro.AudioVideo
{
    public abstract class SoundBasePlayer
    {
        private const int FrameLength = SoundDevice.BytesPerSecond / 10;

        private readonly object lockObject = new object();
        private Timer timer;
        private IntPtr buffer;

        protected SoundBasePlayer(SoundDevice device)
        {
        }

        public void Start()
        {
            lock (lockObject)
            {
                if (timer != null)
                    return;

                buffer = Marshal.AllocHGlobal(FrameLength);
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
                    OnFrameNeeded(buffer, FrameLength);
            }
        }

        protected abstract int OnFrameNeeded(IntPtr buffer, int length);
    }
}
