using System;

namespace Talnotro.Common
{
    public class PacketHeaders
    {
        public string DeviceId { get; set; }
        public Version Version { get; set; }
        public string SetName { get; set; }
        public int? RoleId { get; set; }
        public PacketErrorCode? ErrorCode { get; set; }
        public int? ReceiverRoleId { get; set; }
        public TransmissionType? TransmissionType { get; set; }
        public bool? Record { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public double? Fps { get; set; }
        public Guid? TransmissionGuid { get; set; }
        public DataType? DataType { get; set; }
        public double? TimeStamp { get; set; }
        public bool? Synchronize { get; set; }
        public ControlCommand? ControlCommand { get; set; }
        public int? FileId { get; set; }
        public double? Position { get; set; }
        public double? Volume { get; set; }
        public string Caption { get; set; }
        public EchoCancellationParameters EchoCancellationParameters { get; set; }
        public bool? Enabled { get; set; }
    }
}
