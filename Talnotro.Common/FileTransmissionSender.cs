using System;
using System.Threading;
using System.Threading.Tasks;

namespace Talnotro.Common
{
    // Sends each packet that GetPacketAsync yields in a transmission of its own.
    public abstract class FileTransmissionSender : TransmissionSender
    {
        private DataPacket pendingPacket;
        private TaskCompletionSource<bool> transmissionEnded;

        protected FileTransmissionSender(TransmissionType type) : base(type)
        {
        }

        protected override void OnActivated(int receiverRoleId)
        {
            var task = SendFilesAsync(receiverRoleId, CancellationToken);
        }

        protected override async Task TransmitAsync(DataPacketSender sender, CancellationToken cancellationToken)
        {
            await sender.SendPacketAsync(pendingPacket);
        }

        protected override void OnTransmissionEnded()
        {
            transmissionEnded?.TrySetResult(true);
        }

        private async Task SendFilesAsync(int receiverRoleId, CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    pendingPacket = await GetPacketAsync(cancellationToken);
                    transmissionEnded = new TaskCompletionSource<bool>();
                    RequestTransmission(receiverRoleId);
                    using (cancellationToken.Register(() => transmissionEnded.TrySetCanceled()))
                        await transmissionEnded.Task;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
