using System.Runtime.Serialization;

namespace Talnotro.Common
{
    // Device settings handed out by the server as JSON.
    [DataContract]
    public class BaseDeviceSettings
    {
        public static BaseDeviceSettings Instance { get; protected set; }

        [DataMember(Name = "proxyAddress")]
        public string ProxyAddress { get; set; }

        [DataMember(Name = "proxyPort")]
        public int ProxyPort { get; set; }

        // Period between pings to the proxy, in milliseconds.
        [DataMember(Name = "pingPeriod")]
        public int PingPeriod { get; set; }

        [DataMember(Name = "skin")]
        public Skin Skin { get; set; }
    }
}
