/*
 * Shared connection logic for a packet sender and a packet receiver: a derived class connects a
 * PacketHandler, then LoginAsync sends a login packet and waits for acceptance, dropping the
 * handler on any failure. isClosing and readyCondition coordinate shutdown with an operation in
 * progress, so CloseAsync can wait for that operation before closing.
 */
using System;
using System.Threading.Tasks;

using Bribelia.Common;

namespace Talnotro.Common
{
    public class DataPacketBaseHandler
    {
        protected PacketHandler handler;
        /// <summary>
        /// Cleared while work is pending on the handler; CloseAsync waits for it to be set before
        /// it closes the connection.
        /// </summary>
        protected AsyncCondition readyCondition = new AsyncCondition();
        protected bool isClosing;

        public double BytesPerSecond
        {
            get
            {
                if (handler == null)
                    return 0;
                return handler.BytesPerSecond;
            }
        }

        /// <summary>
        /// A failed send, a null reply or any reply other than TransmissionAccepted ends with the
        /// handler closed and false returned.
        /// </summary>
        protected async Task<bool> LoginAsync(Guid transmissionGuid, PacketType loginPacketType)
        {
            var p = new Packet(loginPacketType);
            p.Headers.TransmissionGuid = transmissionGuid;
            if (await handler.SendPacketAsync(p))
            {
                var response = await handler.ReceivePacketAsync();
                if (response != null)
                {
                    if (response.Type == PacketType.TransmissionAccepted)
                    {
                        Log.Write(Severity.Information, "Transmission started: {0}.", transmissionGuid);
                        return true;
                    }
                    else if (response.Type == PacketType.LoginError)
                        Log.Write(Severity.Warning, "Transmission error: {0}.", response.Headers.ErrorCode);
                    else
                        Log.Write(Severity.Warning, "Invalid login response packet type: {0}.", response.Type);
                }
            }
            handler.Close();
            handler = null;
            return false;
        }

        protected async Task CloseAsync(bool sendEndPacket)
        {
            if (handler == null)
                return;
            isClosing = true;
            // Waits up to 3 seconds; on timeout the handler is closed without an End packet.
            if (!readyCondition.State)
            {
                var task = readyCondition.WhenTrue(System.Threading.CancellationToken.None);
                var delayTask = Task.Delay(TimeSpan.FromSeconds(3));
                if ((await Task.WhenAny(task, delayTask)) == delayTask && handler != null)
                {
                    handler.Close();
                    handler = null;
                    // closed: nothing pending is left to set the condition
                    readyCondition.State = true;
                    await task;
                }
            }
            // The handler may have been cleared by the timeout path or by the receive loop while
            // this method waited.
            if (handler != null)
            {
                if (sendEndPacket)
                {
                    await handler.SendPacketAsync(new Packet(PacketType.End));
                }
                handler.Close();
                handler = null;
            }
        }
    }
}
