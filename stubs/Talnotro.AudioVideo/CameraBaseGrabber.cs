// Stand-in for the native DirectShow camera grabber of Talnotro.AudioVideo: there is no camera here.
// It offers one camera and delivers Bgr24 frames of the asked size on a timer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talnotro.AudioVideo
{
    public abstract class CameraBaseGrabber
    {
        public const string StandInCameraName = "Stand-in Camera";

        private readonly object lockObject = new object();
        private Timer timer;
        private IntPtr buffer;
        private int length;

        public int Width { get; private set; }

        public int Height { get; private set; }

        public double Fps { get; private set; }

        public static List<string> GetCameraNames()
        {
            return new List<string> { StandInCameraName };
        }

        public void Start(string cameraName, int width, int height)
        {
            if (!GetCameraNames().Contains(cameraName))
                throw new ArgumentException("Camera not found: " + cameraName);

            lock (lockObject)
            {
                if (timer != null)
                    throw new InvalidOperationException("The camera is already started.");

                Width = width;
                Height = height;
                Fps = 25;
                length = width * height * 3;
                buffer = Marshal.AllocHGlobal(length);
                var black = new byte[length];
                Marshal.Copy(black, 0, buffer, length);
                timer = new Timer(OnTimer, null, 0, (int)(1000 / Fps));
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
                    OnFrameGrabbed(buffer, length);
            }
        }

        protected abstract void OnFrameGrabbed(IntPtr buffer, int length);
    }
}
