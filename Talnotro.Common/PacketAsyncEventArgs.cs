using System.Threading;
using Bribelia.Common;

namespace Talnotro.Common
{
    public class PacketAsyncEventArgs : AsyncEventArgs
    {
        public PacketAsyncEventArgs(Packet packet, CancellationToken cancellationToken) : base(cancellationToken)
        {
            Packet = packet;
        }

        public Packet Packet { get; private set; }
    }
}
