using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Sends the factory's video source, encoded to H.264, and for a conference the microphone in A-law.
    public class AudioVideoTransmissionSender : TransmissionSender
    {
        private AudioVideoFactory factory;
        private VideoEncoderParameters encoderParameters;
        private IVideoSource videoSource;
        private SoundRecorder soundRecorder;
        private VideoEncoder encoder;
        private AudioVideoWriter writer;
        private WriteableBitmap bitmap;
        private AsyncQueue<DataPacket> packetQueue;
        private DataPacket shapePacket;
        private bool isSyncRequested;
        private double syncTimeStamp;

        public AudioVideoTransmissionSender(TransmissionType type, AudioVideoFactory factory, VideoEncoderParameters encoderParameters)
            : base(type)
        {
            this.factory = factory;
            this.encoderParameters = encoderParameters;
        }

        public event EventHandler<AmplitudeChangedEventArgs> AmplitudeChanged;

        // Shows the raw frames in ImageSource.
        public bool IsPreviewEnabled { get; set; }

        // Records what is sent and converts it to MP4 at the end.
        public bool IsRecordingEnabled { get; set; }

        public ImageSource ImageSource
        {
            get { return bitmap; }
        }

        public bool IsVerticallyFlipped
        {
            get { return videoSource != null && videoSource.IsVerticallyFlipped; }
        }

        public void PauseVideo()
        {
            videoSource?.Pause();
        }

        public void ResumeVideo()
        {
            videoSource?.Resume();
        }

        // Makes the next encoded frame a sync point, unless one was sent after the asking frame.
        public override void SynchronizeData(double timeStamp)
        {
            if (timeStamp >= syncTimeStamp)
                isSyncRequested = true;
        }

        protected override void OnStartup()
        {
            videoSource = factory.StartVideoSource();
            if (Type == TransmissionType.Conference)
                soundRecorder = factory.StartSoundRecorder();
            encoder = new VideoEncoder();
            encoder.Start(videoSource, encoderParameters);
            if (IsPreviewEnabled)
                bitmap = factory.Dispatcher.Invoke(() => new WriteableBitmap(videoSource.Width, videoSource.Height, 96, 96, videoSource.PixelFormat, null));
            if (IsRecordingEnabled)
            {
                writer = new AudioVideoWriter();
                writer.Start(BaseApplication.GetDataPath("Records"), videoSource.Fps);
            }
            packetQueue = new AsyncQueue<DataPacket>();
            isSyncRequested = false;
            syncTimeStamp = 0;
            shapePacket = null;
            var task = ProduceAsync(CancellationToken);
        }

        protected override void OnShutdown()
        {
            videoSource.Stop();
            soundRecorder?.Stop();
            soundRecorder = null;
            encoder.Stop();
            if (writer != null)
            {
                writer.Stop();
                var task = writer.ConvertToMp4Async();
                writer = null;
            }
        }

        // The size and rate of the frames as sent: the encoder's target size, else the source's.
        protected override void SetTransmissionHeaders(PacketHeaders headers)
        {
            headers.Record = IsRecordingEnabled;
            headers.Width = encoder.Width;
            headers.Height = encoder.Height;
            headers.Fps = encoder.Fps;
        }

        protected override Task<DataPacket> GetPacketAsync(CancellationToken cancellationToken)
        {
            return packetQueue.DequeueAsync(cancellationToken);
        }

        // Takes the sources' frames from startup on: previews them, and once started queues them to send, first the
        // last pointer shape from before the start (the source reports a shape only when it changes).
        private async Task ProduceAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    DataPacket packet;
                    if (soundRecorder != null && soundRecorder.TryGetFrame(out packet))
                        EncodeSound(packet);
                    else if (videoSource.TryGetFrame(out packet))
                    {
                        if (packet.Type == DataType.VideoFrame && !await EncodeVideoAsync(packet))
                            continue;
                    }
                    else
                    {
                        await Task.Delay(10, cancellationToken);
                        continue;
                    }

                    if (IsStarted)
                    {
                        if (shapePacket != null)
                        {
                            packetQueue.Enqueue(shapePacket);
                            shapePacket = null;
                        }
                        packetQueue.Enqueue(packet);
                        if (writer != null && packet.Type == DataType.AudioFrame)
                            await writer.WriteAudioFrameAsync(packet.TimeStamp.Value, packet.Data);
                        else if (writer != null && packet.Type == DataType.VideoFrame)
                            await writer.WriteVideoFrameAsync(packet.TimeStamp.Value, packet.Data);
                    }
                    // Visible, position, then the shape: longer than 18 bytes.
                    else if (packet.Type == DataType.MouseChange && packet.Data.Length > 18)
                        shapePacket = packet;
                }
            }
            catch (Exception ex)
            {
                if (!cancellationToken.IsCancellationRequested)
                    Log.Write(ex);
            }
        }

        // Shows the raw frame, and once started encodes it in place; false when there is nothing to send.
        private async Task<bool> EncodeVideoAsync(DataPacket packet)
        {
            var preview = bitmap;
            var raw = packet.Data;
            if (preview != null)
                _ = factory.Dispatcher.BeginInvoke(new Action(() => preview.WritePixels(
                    new Int32Rect(0, 0, preview.PixelWidth, preview.PixelHeight), raw, raw.Length / preview.PixelHeight, 0)));

            if (!IsStarted)
                return false;
            // A new encoder starts with a key frame.
            if (isSyncRequested)
            {
                isSyncRequested = false;
                encoder.Stop();
                encoder.Start(videoSource, encoderParameters);
            }
            packet.Data = await encoder.EncodeAsync(raw);
            // An SPS starts a key frame.
            packet.Synchronize = packet.Data.Length > 4 && packet.Data[4] == 103;
            if (packet.Synchronize.Value)
                syncTimeStamp = packet.TimeStamp.Value;
            return packet.Data.Length > 0;
        }

        // Converts the recorder's 16-bit PCM to A-law in place.
        private void EncodeSound(DataPacket packet)
        {
            var data = new byte[packet.Data.Length / 2];
            var amplitude = 0;
            for (int i = 0; i < data.Length; i++)
            {
                int sample = BitConverter.ToInt16(packet.Data, 2 * i);
                amplitude = Math.Max(amplitude, Math.Abs(sample));
                data[i] = EncodeALaw(sample);
            }
            packet.Data = data;
            AmplitudeChanged?.Invoke(this, new AmplitudeChangedEventArgs(amplitude, data.Length * 1000 / 22050));
        }

        // G.711 A-law of a 16-bit sample.
        private static byte EncodeALaw(int sample)
        {
            var mask = 0xD5;
            sample >>= 3;
            if (sample < 0)
            {
                mask = 0x55;
                sample = -sample - 1;
            }
            var segment = 0;
            while (segment < 8 && sample >= (0x20 << segment))
                segment++;
            if (segment == 8)
                return (byte)(0x7F ^ mask);
            var value = (segment << 4) | ((sample >> (segment < 2 ? 1 : segment)) & 0x0F);
            return (byte)(value ^ mask);
        }
    }
}
