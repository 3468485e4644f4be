using System;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Receives one kind of transmission from another device through the proxy.
    public abstract class TransmissionReceiver
    {
        private TransmissionType type;
        private bool isStarted;
        private DataPacketReceiver receiver;
        private Task receiveTask;

        protected TransmissionReceiver(TransmissionType type)
        {
            this.type = type;
        }

        public event EventHandler TransmissionStarted;
        public event EventHandler TransmissionFinished;
        public event EventHandler<PacketEventArgs> SynchronizeData;

        public TransmissionType Type
        {
            get { return type; }
        }

        public bool IsStarted
        {
            get { return isStarted; }
        }

        protected Guid TransmissionGuid { get; private set; }

        protected int? Width { get; private set; }

        protected int? Height { get; private set; }

        public bool Startup(Guid transmissionGuid, int roleId, int? width, int? height)
        {
            if (isStarted)
                return false;

            isStarted = true;
            TransmissionGuid = transmissionGuid;
            Width = width;
            Height = height;
            receiver = new DataPacketReceiver();
            receiveTask = ReceiveAsync(receiver);
            return true;
        }

        public async Task ShutdownAsync()
        {
            var task = receiveTask;
            if (receiver != null)
                await receiver.CloseAsync();
            if (task != null)
                await task;
        }

        // Asks the sending device for a synchronization point.
        protected void RequestSynchronization(double timeStamp)
        {
            var packet = new Packet(PacketType.SynchronizeData);
            packet.Headers.TransmissionGuid = TransmissionGuid;
            packet.Headers.TimeStamp = timeStamp;
            SynchronizeData?.Invoke(this, new PacketEventArgs(packet));
        }

        protected abstract void OnStartup();

        protected abstract void OnShutdown();

        protected abstract Task OnPacketReceivedAsync(DataPacket packet);

        private async Task ReceiveAsync(DataPacketReceiver receiver)
        {
            if (await receiver.StartAsync(ConferenceManager.ProxyAddress, TransmissionGuid))
            {
                OnStartup();
                TransmissionStarted?.Invoke(this, EventArgs.Empty);
                while (true)
                {
                    var packet = await receiver.ReceivePacketAsync();
                    if (packet == null)
                        break;
                    try
                    {
                        await OnPacketReceivedAsync(packet);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex);
                    }
                }
                OnShutdown();
                TransmissionFinished?.Invoke(this, EventArgs.Empty);
            }
            this.receiver = null;
            receiveTask = null;
            isStarted = false;
        }
    }
}
