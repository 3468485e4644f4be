/*
 * Generates synthetic video with no camera. A background thread draws a blue square bouncing over
 * black on a bitmap, copies its pixels into timestamped Bgr24 DataPackets, and queues them for
 * TryGetFrame. Start sets the size and launches the thread. Stop signals, joins and releases it.
 * Pause and Resume work the same way as in the camera source: the stopwatch is halted, and queued
 * frames are discarded on resume.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;

namespace Talnotro.Common
{
    public class FakeGrabber : IVideoSource, IVideoParameters
    {
        private int width;
        private int height;
        private Bitmap bitmap;
        private Thread thread;
        /// <summary>
        /// Manual-reset event used only as a stop signal. Worker waits on it with a 50 ms timeout,
        /// so the timeout paces the frames and a Set from Stop ends the loop.
        /// </summary>
        private EventWaitHandle waitHandle;
        private ConcurrentQueue<DataPacket> frameQueue = new ConcurrentQueue<DataPacket>();
        private Stopwatch frameTimer = new Stopwatch();
        private bool isPaused;

        public int Width
        {
            get { return this.width; }
        }

        public int Height
        {
            get { return this.height; }
        }

        /// <summary>
        /// Matches the 50 ms wait in Worker (1000 / 50 = 20); drawing time adds to each cycle, so
        /// the real rate is somewhat lower.
        /// </summary>
        public double Fps
        {
            get { return 20.0; }
        }

        public PixelFormat PixelFormat
        {
            get { return PixelFormats.Bgr24; }
        }

        public bool IsVerticallyFlipped
        {
            get { return false; }
        }

        /// <summary>
        /// Fixes the frame size and starts Worker on a new thread. Stop must be called later so
        /// that the thread ends.
        /// </summary>
        public void Start(int width, int height)
        {
            this.width = width;
            this.height = height;
            this.bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            this.waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.thread = new Thread(Worker);
            this.thread.Start();
        }

        public void Stop()
        {
            // The thread is signalled and joined before the handle is closed and the bitmap is
            // disposed, because Worker uses both until its loop exits.
            if (this.thread != null)
            {
                this.waitHandle.Set();
                this.thread.Join();
                this.thread = null;
            }
            if (this.waitHandle != null)
            {
                this.waitHandle.Close();
                this.waitHandle = null;
            }
            if (this.bitmap != null)
            {
                this.bitmap.Dispose();
                this.bitmap = null;
            }
        }

        public bool TryGetFrame(out DataPacket frame)
        {
            if (!isPaused)
            {
                return frameQueue.TryDequeue(out frame);
            }
            else
            {
                frame = null;
                return false;
            }
        }

        public void Pause()
        {
            if (!isPaused)
            {
                isPaused = true;
                frameTimer.Stop();
            }
        }

        public void Resume()
        {
            if (isPaused)
            {
                frameQueue = new ConcurrentQueue<DataPacket>();
                frameTimer.Start();
                isPaused = false;
            }
        }

        private void Worker()
        {
            // The square's side d is 5% of the height and the step d0 is 1%; for example, a height
            // of 480 gives a 24-pixel square moving 4.8 pixels per frame on each axis.
            float d = 0.05f * this.height;
            float d0 = 0.01f * this.height;
            float x = 0.5f * this.width;
            float y = 0.5f * this.height;
            float dx = d0;
            float dy = d0;
            // WaitOne returns false when the 50 ms timeout expires, which draws one frame; it
            // returns true once Stop sets the handle, which ends the loop.
            while (!this.waitHandle.WaitOne(50))
            {
                using (Graphics g = Graphics.FromImage(this.bitmap))
                {
                    g.Clear(System.Drawing.Color.Black);
                    g.FillRectangle(System.Drawing.Brushes.Blue, x - 0.5f * d, y - 0.5f * d, d, d);
                }
                Rectangle rectangle = new Rectangle(0, 0, this.width, this.height);
                System.Drawing.Imaging.BitmapData data = this.bitmap.LockBits(rectangle,
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, this.bitmap.PixelFormat);
                // The length is Height times Stride, so row padding is included; for example, a
                // width of 101 gives 303 bytes of pixels in a 304-byte row.
                this.OnFrameGrabbed(data.Scan0, data.Height * data.Stride);
                this.bitmap.UnlockBits(data);
                x += dx;
                y += dy;
                // The step is applied before the check, so the square's centre can pass up to one
                // step beyond half a side from an edge before its direction reverses.
                if (x < 0.5f * d)
                {
                    dx = d0;
                }
                else if (x > this.width - 0.5f * d)
                {
                    dx = -d0;
                }
                if (y < 0.5f * d)
                {
                    dy = d0;
                }
                else if (y > this.height - 0.5f * d)
                {
                    dy = -d0;
                }
            }
        }

        private void OnFrameGrabbed(IntPtr buffer, int length)
        {
            // Nothing is queued while paused, and a new frame is dropped when three are already
            // waiting.
            if (!isPaused && frameQueue.Count < 3)
            {
                var frame = new DataPacket();
                frame.Type = DataType.VideoFrame;
                // Время в секундах записываем первым словом в кадре.
                // Если таймер не запущен, то запускаем его.
                if (frameTimer.IsRunning)
                {
                    // Stamps the frame in seconds on the pausable stopwatch; for example, 2250 ms
                    // elapsed gives 2.25.
                    frame.TimeStamp = 0.001 * frameTimer.ElapsedMilliseconds;
                }
                else
                {
                    frameTimer.Start();
                    frame.TimeStamp = 0.0;
                }
                // ключевой кадр не является
                frame.Synchronize = false;
                // копируем кадр из буфера памяти
                frame.Data = new byte[length];
                Marshal.Copy(buffer, frame.Data, 0, length);
                // записываем кадр в очередь
                frameQueue.Enqueue(frame);
            }
        }
    }
}
