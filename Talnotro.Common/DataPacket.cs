/*
 * Holds one media packet and converts it to and from Packet. Type, TimeStamp and Synchronize map
 * onto the packet headers, and the same Data array reference is passed both ways.
 */
namespace Talnotro.Common
{
    public class DataPacket
    {
        public DataType Type { get; set; }
        public double? TimeStamp { get; set; }
        public bool? Synchronize { get; set; }
        public byte[] Data { get; set; }

        public Packet ToPacket()
        {
            return new Packet(PacketType.Data)
            {
                Headers =
                {
                    DataType = Type,
                    TimeStamp = TimeStamp,
                    Synchronize = Synchronize
                },
                Data = Data
            };
        }

        public static DataPacket FromPacket(Packet packet)
        {
            return new DataPacket
            {
                Type = packet.Headers.DataType.Value,
                TimeStamp = packet.Headers.TimeStamp,
                Synchronize = packet.Headers.Synchronize,
                Data = packet.Data
            };
        }
    }
}
