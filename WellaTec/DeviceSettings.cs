using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;
using Talnotro.Common;

namespace WellaTec
{
    // Device settings of WellaTec handed out by the server.
    [DataContract]
    public class DeviceSettings : BaseDeviceSettings
    {
        public static new DeviceSettings Instance
        {
            get { return (DeviceSettings)BaseDeviceSettings.Instance; }
        }

        // Fetches the device settings from the server.
        public static async Task Initialize(CommandManager commandManager, CancellationToken cancellationToken)
        {
            using (var command = new JsonCommand<DeviceSettings>(HttpMethod.Get, "json/device/settings"))
            {
                BaseDeviceSettings.Instance = await commandManager.ExecuteWithResultAsync(command, cancellationToken);
            }
        }

        [DataMember(Name = "displayLanguage")]
        public string DisplayLanguage { get; set; }

        [DataMember(Name = "touchRoleId")]
        public int TouchRoleId { get; set; }

        [DataMember(Name = "clientRoleId")]
        public int ClientRoleId { get; set; }

        [DataMember(Name = "conferenceWidth")]
        public int ConferenceWidth { get; set; }

        [DataMember(Name = "conferenceHeight")]
        public int ConferenceHeight { get; set; }

        [DataMember(Name = "conferenceVideoCbrKbps")]
        public int ConferenceVideoCbrKbps { get; set; }

        [DataMember(Name = "desktopVideoCbrKbps")]
        public int DesktopVideoCbrKbps { get; set; }

        [DataMember(Name = "desktopWidth")]
        public int? DesktopWidth { get; set; }

        [DataMember(Name = "desktopHeight")]
        public int? DesktopHeight { get; set; }

        [DataMember(Name = "virtualPrinterName")]
        public string VirtualPrinterName { get; set; }

        [DataMember(Name = "virtualPrinterPort")]
        public int VirtualPrinterPort { get; set; }

        [DataMember(Name = "echoSenderThreshold")]
        public int EchoSenderThreshold { get; set; }

        [DataMember(Name = "photoDirectory")]
        public string PhotoDirectory { get; set; }

        [DataMember(Name = "photoNamingPattern")]
        public string PhotoNamingPattern { get; set; }
    }
}
