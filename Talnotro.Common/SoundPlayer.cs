/*
 * Buffers incoming audio frames and hands them to the base player when it asks for data, keeping
 * at most three waiting.
 */
using System;
using Talnotro.AudioVideo;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Talnotro.Common
{
    public class SoundPlayer: SoundBasePlayer
    {
        ConcurrentQueue<byte[]> frameQueue = new ConcurrentQueue<byte[]>();

        public SoundPlayer(SoundDevice device) : base(device)
        {
        }

        public void AddFrame(byte[] frame)
        {
            if (frameQueue.Count < 3)
            {
                //drop frames, if buffer overflow
                frameQueue.Enqueue(frame);
            }
        }

        protected override int OnFrameNeeded(IntPtr buffer, int length)
        {
            if (frameQueue.TryDequeue(out var packet))
            {
                // A longer frame is cut to the requested length and its remaining bytes are lost,
                // e.g. 4096 queued for 2048 requested copies 2048; returning 0 means nothing was
                // queued.
                var l = Math.Min(packet.Length, length);
                Marshal.Copy(packet, 0, buffer, l);
                return l;
            }
            return 0;
        }
    }
}
