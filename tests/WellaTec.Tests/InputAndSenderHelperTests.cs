using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talnotro.Common;
using Xunit;

namespace WellaTec.Tests
{
    public class InputAndSenderHelperTests
    {
        // Talnotro.Common's internal InputEventType.
        const byte Clear = 0, Press = 1, Release = 2, Move = 3, Wheel = 4;

        static async Task<DataPacket> Next(InputGrabber grabber)
        {
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                return await grabber.GetPacketAsync(timeout.Token);
        }

        [Fact]
        public async Task InputGrabberEncodesMouseAndKeyboardInput()
        {
            var grabber = new InputGrabber();
            grabber.MouseMove(0.25, 1.5);
            grabber.MousePress(2);
            grabber.MouseRelease(2);
            grabber.MouseWheel(-120);
            grabber.KeyPress(0x41);
            grabber.KeyRelease(0x41);
            grabber.Clear();

            var move = await Next(grabber);
            Assert.Equal(DataType.MouseInput, move.Type);
            Assert.Equal(Move, move.Data[0]);
            Assert.Equal(0.25, BitConverter.ToDouble(move.Data, 1));
            Assert.Equal(1.0, BitConverter.ToDouble(move.Data, 9)); // kept on the image
            Assert.Equal(new byte[] { Press, 2 }, (await Next(grabber)).Data);
            Assert.Equal(new byte[] { Release, 2 }, (await Next(grabber)).Data);
            var wheel = await Next(grabber);
            Assert.Equal(Wheel, wheel.Data[0]);
            Assert.Equal(-120, BitConverter.ToInt32(wheel.Data, 1));
            foreach (var eventType in new[] { Press, Release })
            {
                var key = await Next(grabber);
                Assert.Equal(DataType.KeyboardInput, key.Type);
                Assert.Equal(eventType, key.Data[0]);
                Assert.Equal(0x41, BitConverter.ToInt32(key.Data, 1));
            }
            var clearMouse = await Next(grabber);
            var clearKeys = await Next(grabber);
            Assert.Equal(new[] { DataType.MouseInput, DataType.KeyboardInput }, new[] { clearMouse.Type, clearKeys.Type });
            Assert.Equal(new[] { Clear }, clearMouse.Data);
            Assert.Equal(new[] { Clear }, clearKeys.Data);
        }

        class RecordingSender : TransmissionSender
        {
            public List<int> Requests = new List<int>();
            public int Shutdowns;

            public RecordingSender() : base(TransmissionType.DesktopInput)
            {
                TransmissionRequested += (s, e) => Requests.Add(e.Packet.Headers.ReceiverRoleId.Value);
            }

            protected override void OnShutdown()
            {
                Shutdowns++;
            }

            protected override Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
            {
                return Task.FromResult(new DataPacket());
            }
        }

        static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                await Task.Delay(20);
            Assert.True(condition());
        }

        [Fact]
        public async Task SenderHelperStartsTheSenderTowardsItsRoleAndShutsItDownWhenStopped()
        {
            var sender = new RecordingSender();
            var helper = new SenderHelper(sender, 3);
            var cancellation = new CancellationTokenSource();
            var task = helper.BackgroundTask(cancellation.Token);

            helper.ReceiverRoleId = 7;
            helper.Start();
            await WaitFor(() => sender.IsActive);
            Assert.Equal(new[] { 7 }, sender.Requests);

            helper.Stop();
            await WaitFor(() => !sender.IsActive);
            Assert.Equal(1, sender.Shutdowns);

            helper.Start();
            await WaitFor(() => sender.IsActive);
            Assert.Equal(new[] { 7, 7 }, sender.Requests);

            cancellation.Cancel();
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(5))));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
        }
    }
}
