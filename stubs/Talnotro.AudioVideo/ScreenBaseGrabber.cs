// Stand-in for the native DXGI screen duplication grabber of Talnotro.AudioVideo: there is no screen here.
// It delivers Bgra32 frames of a fixed screen size on a timer and a pointer moving across it.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Talnotro.AudioVideo
{
    public abstract class ScreenBaseGrabber
    {
        private const int PointerSize = 16;

        private readonly object lockObject = new object();
        private Timer timer;
        private IntPtr buffer;
        private PointerShape shape;
        private bool grabMouse;
        private bool shapeSent;
        private int pointerX;

        public int Width { get; private set; }

        public int Height { get; private set; }

        public void Start(int screenIndex, bool grabMouse)
        {
            if (screenIndex != 0)
                throw new ArgumentOutOfRangeException("screenIndex");

            lock (lockObject)
            {
                if (timer != null)
                    throw new InvalidOperationException("The screen grabber is already started.");

                Width = 1280;
                Height = 720;
                this.grabMouse = grabMouse;
                shapeSent = false;
                buffer = Marshal.AllocHGlobal(Width * 4 * Height);
                Marshal.Copy(new byte[Width * 4 * Height], 0, buffer, Width * 4 * Height);
                shape = new PointerShape
                {
                    Type = PointerShapeType.Color,
                    Width = PointerSize,
                    Height = PointerSize,
                    Length = PointerSize * PointerSize * 4,
                    Buffer = Marshal.AllocHGlobal(PointerSize * PointerSize * 4)
                };
                Marshal.Copy(new byte[shape.Length], 0, shape.Buffer, shape.Length);
                timer = new Timer(OnTimer, null, 0, 50);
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
                Marshal.FreeHGlobal(shape.Buffer);
                buffer = IntPtr.Zero;
                shape = null;
            }
        }

        private void OnTimer(object state)
        {
            lock (lockObject)
            {
                if (timer == null)
                    return;

                if (grabMouse)
                {
                    pointerX = (pointerX + 8) % Width;
                    OnMouseChanged(true, pointerX, Height / 2, shapeSent ? null : shape);
                    shapeSent = true;
                }

                OnFrameGrabbed(buffer, Width * 4, Width * 4 * Height);
            }
        }

        protected abstract void OnFrameGrabbed(IntPtr buffer, int pitch, int length);

        protected abstract void OnMouseChanged(bool visible, int x, int y, PointerShape shape);
    }
}
