/*
 * Encodes raw snapshots as JPEG packets. SendSnapshot queues a snapshot, and each GetPacketAsync
 * call awaits DequeueAsync for the next one, copies its pixels into a 96 DPI bitmap and saves that
 * bitmap with the current QualityLevel.
 */
using Talnotro.AudioVideo;
using Bribelia.Common;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

namespace Talnotro.Common
{
    public class SnaphotTransmissionSender: FileTransmissionSender
    {        
        AsyncQueue<SnapshotData> snapshotQueue = new AsyncQueue<SnapshotData>(); 

        public SnaphotTransmissionSender(): base(TransmissionType.PhotoSnapshot)
        {
        }

        /// <summary>
        /// Passed straight to the JPEG encoder, which accepts only values from 1 to 100, so it has
        /// to be set before any packet is produced.
        /// </summary>
        public int QualityLevel { get; set; }

        public void SendSnapshot(SnapshotData snapshot)
        {
            snapshotQueue.Enqueue(snapshot);
        }

        protected override void OnStartup()
        {            
        }

        protected override void OnShutdown()
        {
        }

        protected override async Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
        {
            var snapshot = await snapshotQueue.DequeueAsync(cancellationToken);
            var bitmap = new WriteableBitmap(
                snapshot.Width,
                snapshot.Height,
                96,
                96,
                snapshot.PixelFormat,
                null);

            bitmap.Lock();
            // Copies Data.Length bytes into the back buffer as they are, so Data must be packed
            // with the bitmap's own row stride and be no longer than stride times height.
            Marshal.Copy(snapshot.Data, 0, bitmap.BackBuffer, snapshot.Data.Length);
            bitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, (int)bitmap.Width, (int)bitmap.Height));
            bitmap.Unlock();

            var encoder = new JpegBitmapEncoder();
            encoder.QualityLevel = QualityLevel;
            encoder.FlipVertical = snapshot.IsVerticallyFlipped;            
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return new DataPacket { Type = DataType.JpegFile, Data =  stream.ToArray() };
            }
        }
    }
}
