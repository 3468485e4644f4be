/*
 * Sending side of a transmission: it connects and logs in as a sender, sends data packets, and
 * sends an End packet when closed.
 */
using System.Threading.Tasks;

using Bribelia.Common;

namespace Talnotro.Common
{
    public class DataPacketSender : DataPacketBaseHandler
    {
        public async Task<bool> StartAsync(string address, System.Guid transmissionGuid)
        {
            var newHandler = new PacketHandler();
            if (await newHandler.ConnectAsync(address))
            {
                handler = newHandler;
                // Marks no send as pending, so CloseAsync does not wait unless a send is in
                // flight.
                readyCondition.State = true;
                return await LoginAsync(transmissionGuid, PacketType.LoginSender);
            }
            return false;
        }

        public async Task<bool> SendPacketAsync(DataPacket dataPacket)
        {
            if (handler == null || isClosing)
                return false;
            readyCondition.State = false;
            var valid = await handler.SendPacketAsync(dataPacket.ToPacket());
            // A failed send drops the handler, so later sends return false.
            if (!valid)
                handler = null;
            readyCondition.State = true;
            return valid;
        }

        public Task CloseAsync()
        {
            return CloseAsync(true);
        }
    }
}
