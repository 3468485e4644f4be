/*
 * Turns raw camera buffers from the base grabber into timestamped video DataPackets held in a
 * small queue that a consumer polls through TryGetFrame. Each stamp is in seconds from a stopwatch
 * that starts on the first captured frame. Pause halts that stopwatch, so after Resume the stamps
 * carry on from where they stopped. Frames are reported as Bgr24 and vertically flipped.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Talnotro.AudioVideo;

namespace Talnotro.Common
{
    public class CameraGrabber : CameraBaseGrabber, IVideoSource, IVideoParameters
    {
        /// <summary>
        /// Holds at most three pending frames. Resume swaps in an empty queue, which drops frames
        /// captured before the pause.
        /// </summary>
        private ConcurrentQueue<DataPacket> frameQueue = new ConcurrentQueue<DataPacket>();
        private Stopwatch frameTimer = new Stopwatch();
        private bool isPaused;

        public PixelFormat PixelFormat
        {
            get { return PixelFormats.Bgr24; }
        }

        public bool IsVerticallyFlipped
        {
            get { return true; }
        }

        int IVideoParameters.Width
        {
            get { return base.Width; }
        }

        int IVideoParameters.Height
        {
            get { return base.Height; }
        }

        double IVideoParameters.Fps
        {
            get { return base.Fps; }
        }

        void IVideoSource.Stop()
        {
            base.Stop();
        }

        /// <summary>
        /// While paused, no frame is handed out even if some are still queued; frame is set to null
        /// and false is returned.
        /// </summary>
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

        protected override void OnFrameGrabbed(IntPtr buffer, int length)
        {
            // When three frames are already waiting, the new frame is dropped rather than queued,
            // so a slow consumer sees gaps instead of growing lag.
            if (!isPaused && frameQueue.Count < 3)
            {
                var frame = new DataPacket();
                frame.Type = DataType.VideoFrame;
                // Время в секундах записываем первым словом в кадре.
                // Если таймер не запущен, то запускаем его.
                if (frameTimer.IsRunning)
                {
                    // ElapsedMilliseconds is converted to seconds; for example, 1534 ms gives
                    // 1.534.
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
                // The frame is copied into a managed array so the packet no longer depends on
                // buffer after this call.
                Marshal.Copy(buffer, frame.Data, 0, length);
                // записываем кадр в очередь
                frameQueue.Enqueue(frame);
            }
        }
    }
}
