namespace Talnotro.Common
{
    public class Packet
    {
        public Packet(PacketType type)
        {
            Type = type;
            Headers = new PacketHeaders();
        }

        public PacketType Type { get; set; }

        public PacketHeaders Headers { get; private set; }

        public byte[] Data { get; set; }
    }
}
