/*
 * Receives photo snapshot packets and keeps both the raw bytes and a decoded image until
 * CloseSnapshot clears them; each new packet replaces the previous snapshot.
 */
using Talnotro.AudioVideo;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.IO;
using System.Threading.Tasks;

namespace Talnotro.Common
{
    public class SnaphotTransmissionReceiver: TransmissionReceiver
    {
        byte[] data = null;
        BitmapImage bitmap = null;

        public SnaphotTransmissionReceiver(): base(TransmissionType.PhotoSnapshot)
        {
        }

        public byte[] RawData => data;

        public ImageSource ImageSource => bitmap;

        public void CloseSnapshot()
        {
            data = null;
            bitmap = null;
        }

        protected override void OnStartup()
        {            
        }

        protected override void OnShutdown()
        {
        }

        protected override Task OnPacketReceivedAsync(DataPacket packet)
        {
            data = packet.Data;

            using (var stream = new MemoryStream(packet.Data))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad makes the image read the whole stream during EndInit, which is what lets
                // the stream be disposed right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                bitmap = image;
                // Decoding finishes synchronously, so an already completed task is returned.
                return Task.FromResult(true);
            }
        }
    }
}
