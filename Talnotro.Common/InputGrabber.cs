using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Turns the input given to it into MouseInput and KeyboardInput packets for the remote device.
    // Data: the InputEventType as a byte, then for Move two doubles (x, y relative to the image, 0 to 1),
    // for a button Press/Release its byte (0 left, 1 middle, 2 right, 3 XButton1, 4 XButton2),
    // for Wheel the int delta, for a key Press/Release the int virtual-key code; Clear has nothing more.
    public class InputGrabber
    {
        private AsyncQueue<DataPacket> packetQueue = new AsyncQueue<DataPacket>();

        public void MouseMove(double x, double y)
        {
            var data = new List<byte> { (byte)InputEventType.Move };
            data.AddRange(BitConverter.GetBytes(Math.Max(0, Math.Min(1, x))));
            data.AddRange(BitConverter.GetBytes(Math.Max(0, Math.Min(1, y))));
            Enqueue(DataType.MouseInput, data.ToArray());
        }

        public void MousePress(int button)
        {
            Enqueue(DataType.MouseInput, new[] { (byte)InputEventType.Press, (byte)button });
        }

        public void MouseRelease(int button)
        {
            Enqueue(DataType.MouseInput, new[] { (byte)InputEventType.Release, (byte)button });
        }

        public void MouseWheel(int delta)
        {
            var data = new List<byte> { (byte)InputEventType.Wheel };
            data.AddRange(BitConverter.GetBytes(delta));
            Enqueue(DataType.MouseInput, data.ToArray());
        }

        public void KeyPress(int virtualKey)
        {
            EnqueueKey(InputEventType.Press, virtualKey);
        }

        public void KeyRelease(int virtualKey)
        {
            EnqueueKey(InputEventType.Release, virtualKey);
        }

        // Releases all buttons and keys: one MouseInput and one KeyboardInput packet.
        public void Clear()
        {
            Enqueue(DataType.MouseInput, new[] { (byte)InputEventType.Clear });
            Enqueue(DataType.KeyboardInput, new[] { (byte)InputEventType.Clear });
        }

        public Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
        {
            return packetQueue.DequeueAsync(cancellationToken);
        }

        private void EnqueueKey(InputEventType eventType, int virtualKey)
        {
            var data = new List<byte> { (byte)eventType };
            data.AddRange(BitConverter.GetBytes(virtualKey));
            Enqueue(DataType.KeyboardInput, data.ToArray());
        }

        private void Enqueue(DataType type, byte[] data)
        {
            packetQueue.Enqueue(new DataPacket { Type = type, Data = data });
        }
    }
}
