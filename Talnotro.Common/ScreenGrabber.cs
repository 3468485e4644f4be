/*
 * Turns captured screen images and pointer updates into queued data packets for a consumer that
 * polls them. The base grabber's callbacks OnFrameGrabbed and OnMouseChanged build packets on the
 * producer side, and TryGetFrame drains them, handing out pointer packets before any video frame.
 * Pause stops both packet creation and delivery and halts the timestamp clock. Resume discards
 * everything queued and restarts the clock, so timestamps skip the paused span.
 */
using System;
using System.Collections.Generic;
using Talnotro.AudioVideo;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Talnotro.Common
{
    public class ScreenGrabber: ScreenBaseGrabber, IVideoSource, IVideoParameters
    {
        /// <summary>
        /// OnFrameGrabbed adds only while fewer than three video packets wait, so frames are
        /// dropped whenever the consumer falls behind.
        /// </summary>
        ConcurrentQueue<DataPacket> frameQueue = new ConcurrentQueue<DataPacket>();
        /// <summary>
        /// Has no size check: every pointer change made while not paused is added.
        /// </summary>
        ConcurrentQueue<DataPacket> mouseQueue = new ConcurrentQueue<DataPacket>();
        /// <summary>
        /// Supplies video timestamps and is started by the first grabbed frame or by Resume; Stop
        /// keeps the elapsed time, so time spent paused is left out of later timestamps.
        /// </summary>
        Stopwatch frameTimer = new Stopwatch();
        bool isPaused;
        public double Fps => 20;

        public PixelFormat PixelFormat => PixelFormats.Bgra32;

        public bool IsVerticallyFlipped => false;

        public bool TryGetFrame(out DataPacket frame)
        {
            // Pointer packets take priority, so a frame is taken only when the pointer queue is
            // empty; while paused nothing is returned even if packets are queued.
            if (!isPaused &&
                (mouseQueue.TryDequeue(out frame) || frameQueue.TryDequeue(out frame)))
                return true;

            frame = null;
            return false;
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
                // Fresh queues drop packets left over from before the pause, so the consumer never
                // receives images or positions captured before it.
                mouseQueue = new ConcurrentQueue<DataPacket>();
                frameQueue = new ConcurrentQueue<DataPacket>();
                frameTimer.Start();
                isPaused = false;
            }
        }

        void IVideoSource.Stop()
        {
            Stop();
        }

        int IVideoParameters.Width => Width;

        int IVideoParameters.Height => Height;

        protected override void OnFrameGrabbed(IntPtr buffer, int pitch, int length)
        {
            if (!isPaused && frameQueue.Count < 3)
            {
                var packet = new DataPacket();
                packet.Type = DataType.VideoFrame;

                if (frameTimer.IsRunning)
                {
                    // Converts to seconds, e.g. 1500 ms elapsed gives 1.5.
                    packet.TimeStamp = 0.001 * frameTimer.ElapsedMilliseconds;
                }
                else
                {
                    frameTimer.Start();
                    packet.TimeStamp = 0;
                }

                packet.Synchronize = false;

                // Four bytes per pixel, matching the Bgra32 format reported above; a width of 1366
                // gives a packed row of 5464 bytes.
                var packetPitch = Width * 4;
                packet.Data = new byte[Height * packetPitch];
                // When the source rows are already packed, one copy of length bytes is enough;
                // otherwise each row is copied from its padded offset i * pitch to the packed
                // offset i * packetPitch, which drops the padding.
                if (pitch == packetPitch)
                {
                    Marshal.Copy(buffer, packet.Data, 0, length);
                }
                else
                {
                    for (int i = 0; i < Height; i++)
                        Marshal.Copy(buffer + i * pitch, packet.Data, i * packetPitch, packetPitch);
                }

                frameQueue.Enqueue(packet);
            }
        }

        protected override void OnMouseChanged(bool visibile, int x, int y, PointerShape shape)
        {
            if (!isPaused)
            {
                var packet = new DataPacket();
                packet.Type = DataType.MouseChange;

                // Layout: a visibility byte, then when visible the relative x and y as doubles,
                // then either a zero byte or the shape type byte followed by the shape width,
                // height and height relative to the screen, and finally the shape's raw image
                // bytes.
                var data = new List<byte>();
                if (visibile)
                {
                    data.Add(1);

                    // Position is sent as a fraction of the screen size, e.g. x 960 on a width of
                    // 1920 gives 0.5.
                    var relX = (double)x / Width;
                    var relY = (double)y / Height;
                    data.AddRange(BitConverter.GetBytes(relX));
                    data.AddRange(BitConverter.GetBytes(relY));

                    if (shape != null)
                    {
                        data.Add((byte)shape.Type);

                        var relHeight = (double)shape.Height / Height;
                        data.AddRange(BitConverter.GetBytes(shape.Width));
                        data.AddRange(BitConverter.GetBytes(shape.Height));
                        data.AddRange(BitConverter.GetBytes(relHeight));
                    }
                    else
                        data.Add(0);//no icon samo koordinati
                }
                else
                    data.Add(0);                

                //ima vidima ikona
                if (visibile && shape != null)
                {
                    // The image bytes from shape.Buffer follow the header directly, starting at
                    // offset data.Count.
                    packet.Data = new byte[data.Count + shape.Length];
                    data.CopyTo(packet.Data, 0);
                    Marshal.Copy(shape.Buffer, packet.Data, data.Count, shape.Length);
                }
                else
                {
                    packet.Data = data.ToArray();
                }

                mouseQueue.Enqueue(packet);
            }
        }
    }
}
