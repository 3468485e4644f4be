/*
 * Receiving side of a transmission: StartAsync connects and logs in as a receiver, then
 * ReceivePacketAsync yields data packets one at a time until the stream ends, returning null from
 * then on.
 */
using System.Threading.Tasks;

using Bribelia.Common;

namespace Talnotro.Common
{
    public class DataPacketReceiver : DataPacketBaseHandler
    {
        public async Task<bool> StartAsync(string address, System.Guid transmissionGuid)
        {
            var newHandler = new PacketHandler();
            if (await newHandler.ConnectAsync(address))
            {
                handler = newHandler;
                return await LoginAsync(transmissionGuid, PacketType.LoginReceiver);
            }
            return false;
        }

        public async Task<DataPacket> ReceivePacketAsync()
        {
            if (handler == null)
                return null;
            // Loops past unexpected packet types and, while closing, past data packets, so the
            // stream is drained without handing out more data.
            while (true)
            {
                var packet = await handler.ReceivePacketAsync();
                if (packet != null)
                {
                    if (packet.Type == PacketType.Data)
                    {
                        if (isClosing)
                            continue;

                        return DataPacket.FromPacket(packet);
                    }
                    else if (packet.Type == PacketType.LoginError)
                    {
                        // A LoginError closes the handler and falls through to the end-of-stream
                        // steps below.
                        handler.Close();
                    }
                    else
                    {
                        Log.Write(Severity.Warning, "Invalid transmission packet type: {0}.", packet.Type);
                        continue;
                    }
                }
                handler = null;
                // Setting the condition lets a pending CloseAsync go on at once instead of waiting
                // for its timeout.
                readyCondition.State = true;
                break;
            }
            return null;
        }

        public Task CloseAsync()
        {
            return CloseAsync(false);
        }
    }
}
