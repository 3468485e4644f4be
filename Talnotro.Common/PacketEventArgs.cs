using System;

namespace Talnotro.Common
{
    public class PacketEventArgs : EventArgs
    {
        public PacketEventArgs(Packet packet)
        {
            Packet = packet;
        }

        public Packet Packet { get; private set; }
    }
}
