/*
 * Copies recorded audio into timestamped packets, keeping at most three waiting for TryGetFrame.
 */
using Talnotro.AudioVideo;
using System;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace Talnotro.Common
{
    public class SoundRecorder: SoundBaseRecorder
    {
        ConcurrentQueue<DataPacket> frameQueue = new ConcurrentQueue<DataPacket>();
        double timeStamp = 0;

        public bool TryGetFrame(out DataPacket frame)
        {
            return frameQueue.TryDequeue(out frame);
        }

        protected override void OnFrameGrabbed(IntPtr buffer, int length)
        {
            if (frameQueue.Count < 3)
            {
                var packet = new DataPacket();
                packet.Type = DataType.AudioFrame;

                packet.TimeStamp = timeStamp;
                packet.Synchronize = false;

                packet.Data = new byte[length];
                Marshal.Copy(buffer, packet.Data, 0, length);

                frameQueue.Enqueue(packet);
            }

            // Advances even when a frame is dropped, so later timestamps stay aligned with the
            // recording; a buffer of 4410 bytes adds 0.1.
            timeStamp += (double)length / 44100;
        }
    }
}
