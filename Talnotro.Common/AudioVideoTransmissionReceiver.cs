using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bribelia.Common;
using Talnotro.AudioVideo;

namespace Talnotro.Common
{
    // Receives H.264 video into ImageSource, with the sender's pointer drawn over it, and for a conference A-law sound.
    public class AudioVideoTransmissionReceiver : TransmissionReceiver
    {
        private AudioVideoFactory factory;
        private WriteableBitmap bitmap;
        private VideoDecoder decoder;
        private SoundPlayer soundPlayer;
        private bool isSynchronized;
        private byte[] mouseData;
        private byte[] shapeData;

        public AudioVideoTransmissionReceiver(TransmissionType type, AudioVideoFactory factory)
            : base(type)
        {
            this.factory = factory;
            SoundVolume = 100;
        }

        public event EventHandler FrameReceived;
        public event EventHandler<AmplitudeChangedEventArgs> AmplitudeChanged;

        public ImageSource ImageSource
        {
            get { return bitmap; }
        }

        // 0 to 100.
        public int SoundVolume { get; set; }

        protected override void OnStartup()
        {
            bitmap = factory.Dispatcher.Invoke(() => new WriteableBitmap(Width.Value, Height.Value, 96, 96, PixelFormats.Bgr24, null));
            decoder = new VideoDecoder();
            decoder.Start(Width.Value, Height.Value);
            isSynchronized = false;
            mouseData = null;
            shapeData = null;
            if (Type == TransmissionType.Conference)
                soundPlayer = factory.StartSoundPlayer();
            var task = ShowFramesAsync(decoder, bitmap);
        }

        protected override void OnShutdown()
        {
            var stopped = decoder;
            decoder = null;
            stopped.Stop();
            soundPlayer?.Stop();
            soundPlayer = null;
        }

        protected override async Task OnPacketReceivedAsync(DataPacket packet)
        {
            if (packet.Type == DataType.VideoFrame)
            {
                isSynchronized |= packet.Synchronize == true;
                if (isSynchronized)
                    await decoder.DecodeAsync(packet.Data);
                else
                    RequestSynchronization(packet.TimeStamp.Value);
            }
            else if (packet.Type == DataType.AudioFrame && soundPlayer != null)
                PlaySound(packet.Data);
            else if (packet.Type == DataType.MouseChange)
            {
                mouseData = packet.Data;
                // Visible, position, then the shape when it changed.
                if (packet.Data.Length > 18)
                    shapeData = packet.Data;
            }
        }

        private async Task ShowFramesAsync(VideoDecoder frameDecoder, WriteableBitmap frameBitmap)
        {
            var width = Width.Value;
            var height = Height.Value;
            try
            {
                byte[] frame;
                while ((frame = await frameDecoder.GetFrameAsync()) != null)
                {
                    DrawPointer(frame, width, height);
                    await factory.Dispatcher.InvokeAsync(() => frameBitmap.WritePixels(new Int32Rect(0, 0, width, height), frame, width * 3, 0));
                    FrameReceived?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                if (decoder == frameDecoder)
                    Log.Write(ex);
            }
        }

        private void PlaySound(byte[] data)
        {
            var pcm = new byte[data.Length * 2];
            var amplitude = 0;
            for (int i = 0; i < data.Length; i++)
            {
                var sample = DecodeALaw(data[i]);
                amplitude = Math.Max(amplitude, Math.Abs(sample));
                sample = sample * SoundVolume / 100;
                pcm[2 * i] = (byte)sample;
                pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            soundPlayer.AddFrame(pcm);
            // The amplitude as received, before the volume: echo cancellation must hear a muted side talk.
            AmplitudeChanged?.Invoke(this, new AmplitudeChangedEventArgs(amplitude, data.Length * 1000 / 22050));
        }

        // G.711 A-law to a 16-bit sample.
        private static int DecodeALaw(byte value)
        {
            var a = value ^ 0x55;
            var segment = (a & 0x70) >> 4;
            var sample = ((a & 0x0F) << 4) + (segment == 0 ? 8 : 0x108);
            if (segment > 1)
                sample <<= segment - 1;
            return (a & 0x80) != 0 ? sample : -sample;
        }

        // Draws the pointer over a Bgr24 frame, in ScreenGrabber's layout: visible (byte), x and y relative
        // to the screen (double), shape type (byte), width and height (int), height relative to the screen
        // (double), then the shape's rows (a monochrome shape holds its AND rows, then its XOR rows).
        private void DrawPointer(byte[] frame, int width, int height)
        {
            var mouse = mouseData;
            var shape = shapeData;
            if (mouse == null || mouse[0] == 0 || shape == null)
                return;

            const int offset = 34;
            var type = (PointerShapeType)shape[17];
            var shapeWidth = BitConverter.ToInt32(shape, 18);
            var shapeHeight = BitConverter.ToInt32(shape, 22);
            var scale = BitConverter.ToDouble(shape, 26) * height / shapeHeight;
            var pitch = (shape.Length - offset) / shapeHeight;
            var rows = type == PointerShapeType.Monochrome ? shapeHeight / 2 : shapeHeight;
            var left = (int)(BitConverter.ToDouble(mouse, 1) * width);
            var top = (int)(BitConverter.ToDouble(mouse, 9) * height);
            for (int y = Math.Max(top, 0); y < Math.Min(top + (int)(rows * scale), height); y++)
            {
                var row = offset + (int)((y - top) / scale) * pitch;
                for (int x = Math.Max(left, 0); x < Math.Min(left + (int)(shapeWidth * scale), width); x++)
                {
                    var column = (int)((x - left) / scale);
                    var p = (y * width + x) * 3;
                    if (type == PointerShapeType.Monochrome)
                    {
                        var bit = 0x80 >> (column & 7);
                        var andBit = (shape[row + column / 8] & bit) != 0;
                        var xorBit = (shape[row + rows * pitch + column / 8] & bit) != 0;
                        for (int c = 0; c < 3; c++)
                            frame[p + c] = (byte)((andBit ? frame[p + c] : 0) ^ (xorBit ? 255 : 0));
                        continue;
                    }
                    var s = row + column * 4;
                    var alpha = shape[s + 3];
                    for (int c = 0; c < 3; c++)
                    {
                        if (type == PointerShapeType.Color)
                            frame[p + c] = (byte)((shape[s + c] * alpha + frame[p + c] * (255 - alpha)) / 255);
                        else if (alpha == 0)
                            frame[p + c] = shape[s + c];
                        else
                            frame[p + c] ^= shape[s + c];
                    }
                }
            }
        }
    }
}
