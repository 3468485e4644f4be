using System;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Sends one kind of transmission to another device through the proxy.
    public abstract class TransmissionSender
    {
        private TransmissionType type;
        private bool isActive;
        private Guid? transmissionGuid;
        private CancellationTokenSource cancellation;
        private Task transmissionTask;

        protected TransmissionSender(TransmissionType type)
        {
            this.type = type;
        }

        public event EventHandler<PacketEventArgs> TransmissionRequested;
        public event EventHandler TransmissionStarted;
        public event EventHandler TransmissionFinished;

        public TransmissionType Type
        {
            get { return type; }
        }

        // Started up and not shut down.
        public bool IsActive
        {
            get { return isActive; }
        }

        // Joined to a transmission.
        public bool IsStarted
        {
            get { return transmissionGuid != null; }
        }

        public Guid TransmissionGuid
        {
            get { return transmissionGuid ?? Guid.Empty; }
        }

        protected CancellationToken CancellationToken
        {
            get { return cancellation.Token; }
        }

        public void Startup(int receiverRoleId)
        {
            if (isActive)
                return;

            isActive = true;
            cancellation = new CancellationTokenSource();
            OnStartup();
            OnActivated(receiverRoleId);
        }

        public void StartTransmission(Guid transmissionGuid)
        {
            this.transmissionGuid = transmissionGuid;
            transmissionTask = RunTransmissionAsync(transmissionGuid, cancellation.Token);
        }

        // A receiver asks for a synchronization point.
        public virtual void SynchronizeData(double timeStamp)
        {
        }

        public async Task ShutdownAsync()
        {
            if (!isActive)
                return;

            isActive = false;
            cancellation.Cancel();
            if (transmissionTask != null)
                await transmissionTask;
            OnShutdown();
        }

        protected virtual void OnStartup()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        // Called once started up: asks for the transmission.
        protected virtual void OnActivated(int receiverRoleId)
        {
            RequestTransmission(receiverRoleId);
        }

        protected void RequestTransmission(int receiverRoleId)
        {
            var packet = new Packet(PacketType.StartTransmission);
            packet.Headers.ReceiverRoleId = receiverRoleId;
            packet.Headers.TransmissionType = type;
            SetTransmissionHeaders(packet.Headers);
            TransmissionRequested?.Invoke(this, new PacketEventArgs(packet));
        }

        // Fills the headers that the transmission type needs (Record, Width, Height, Fps).
        protected virtual void SetTransmissionHeaders(PacketHeaders headers)
        {
        }

        // Sends what the subclass produces until shut down or the transmission breaks.
        protected virtual async Task TransmitAsync(DataPacketSender sender, CancellationToken cancellationToken)
        {
            while (true)
            {
                var packet = await GetPacketAsync(cancellationToken);
                if (!await sender.SendPacketAsync(packet))
                    break;
            }
        }

        protected abstract Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken);

        // Called when a transmission has ended: a streaming sender is then shut down.
        protected virtual void OnTransmissionEnded()
        {
            if (isActive)
            {
                isActive = false;
                cancellation.Cancel();
                OnShutdown();
            }
        }

        private async Task RunTransmissionAsync(Guid transmissionGuid, CancellationToken cancellationToken)
        {
            var sender = new DataPacketSender();
            if (await sender.StartAsync(ConferenceManager.ProxyAddress, transmissionGuid))
            {
                TransmissionStarted?.Invoke(this, EventArgs.Empty);
                try
                {
                    await TransmitAsync(sender, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
                await sender.CloseAsync();
                TransmissionFinished?.Invoke(this, EventArgs.Empty);
            }
            this.transmissionGuid = null;
            transmissionTask = null;
            OnTransmissionEnded();
        }
    }
}
